/*
 * Stand-in for the native LansavexCore library and the JTAG hardware behind it (see lansavex.h).
 * This part: the instrument hosts' settings, the LANSAVEX/SI IP cores' set-up and debug
 * output, FPGA erase and the boot SPI port (a byte FIFO).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "lansavex.h"

typedef struct IpCore {
    char features[64];
    ChainDevice *peer;
    int level, uart, jtag, heartbeat;
    char debug[4096];
} IpCore;

static IpCore *ip_core(Host *host)
{
    return ip_state(host, IP_CORE, sizeof(IpCore));
}

static void debug_line(Host *host, const char *fmt, const char *text)
{
    IpCore *core = ip_core(host);
    size_t used = strlen(core->debug);
    snprintf(core->debug + used, sizeof core->debug - used, fmt, text);
}

void SetIpLibrary(Host *host, const char *libraryFilename)
{
    snprintf(host->ipLibrary, sizeof host->ipLibrary, "%s", libraryFilename ? libraryFilename : "");
}

void SetDebugMode(Host *host, int debugMode, int pifDebug)
{
    host->debugMode = debugMode;
    host->pifDebug = pifDebug;
}

void SetBscanStyleInstrumentInitializationMode(Host *host, int bscanStyle)
{
    host->bscanStyle = bscanStyle;
}

/* The target devices a licence grants: a comma list of device names, '*' ending a prefix. */
uint8_t CheckTargetDevice(Host *host, const char *targetDevs)
{
    char list[256];
    const char *name = host_device(host)->name;
    if (targetDevs == NULL || *targetDevs == '\0')
        return 1;
    snprintf(list, sizeof list, "%s", targetDevs);
    for (char *item = strtok(list, ","); item != NULL; item = strtok(NULL, ",")) {
        size_t n = strlen(item);
        if (n > 0 && item[n - 1] == '*' ? strncmp(item, name, n - 1) == 0 : equals_ignore_case(item, name))
            return 1;
    }
    return 0;
}

static int si_ready(Host *host, const char *features)
{
    ChainDevice *device = host_device(host);
    if (host->ipLibrary[0] == '\0') {
        core_error("LansavexSi", "No IP library set");
        return 0;
    }
    if (board_cell_count(device) == 0) {
        core_error("LansavexSi", "Device %s holds no LANSAVEX/SI instrument (%s)", device->name, features ? features : "");
        return 0;
    }
    return 1;
}

int InitializeLansavexSiInstrument(Host *host, const char *requestedFeatures, const char *json)
{
    (void)json;
    if (!si_ready(host, requestedFeatures))
        return -1;
    snprintf(ip_core(host)->features, sizeof ip_core(host)->features, "%s", requestedFeatures);
    host->siInitialized = 1;
    debug_line(host, "IP %s initialized from the IP library\n", requestedFeatures);
    core_report(host->handler, 0, "%s: IP %s initialized", host_device(host)->name, requestedFeatures);
    return 0;
}

int PreloadLansavexSiInstrumentStatics(Host *host, int otherCount, Host **others)
{
    (void)otherCount; (void)others;
    return host->siInitialized ? 0 : -1;
}

/* Instruments activated together are linked: each one's peer is the first of the others. */
int ActivateLansavexSiInstrument(Host *host, int otherCount, Host **others)
{
    ip_core(host)->peer = otherCount > 0 ? host_device(others[0]) : NULL;
    if (!host->siInitialized)
        return -1;
    debug_line(host, "IP %s active\n", ip_core(host)->features);
    return 0;
}

int GetLansavexSiInstrumentIndexByRequirements(Host *host, const char *requestedFeatures, const char *json)
{
    (void)json;
    return si_ready(host, requestedFeatures) ? 0 : -1;
}

int GetLansavexSiInstrumentIndexByTypeIndex(Host *host, const char *requestedFeatures, int typeIndex)
{
    return si_ready(host, requestedFeatures) && typeIndex >= 0 ? typeIndex : -1;
}

int ChangeLansavexSiIpConfig(Host *host, int maskLevel, int level, int maskUart, int uart, int maskJtag, int jtag, int maskHeartbeat, int heartbeat)
{
    IpCore *core = ip_core(host);
    if (maskLevel) core->level = level;
    if (maskUart) core->uart = uart;
    if (maskJtag) core->jtag = jtag;
    if (maskHeartbeat) core->heartbeat = heartbeat;
    return 0;
}

int QueryLansavexSiIpConfig(Host *host, int *levelsMask, int *levels, int32_t *uartCapable, int32_t *uart,
                            int32_t *jtagCapable, int32_t *jtag, int32_t *heartbeatCapable, int32_t *heartbeat)
{
    IpCore *core = ip_core(host);
    *levelsMask = 3;
    *levels = core->level;
    *uartCapable = *jtagCapable = *heartbeatCapable = 1;
    *uart = core->uart;
    *jtag = core->jtag;
    *heartbeat = core->heartbeat;
    return 0;
}

ChainDevice *ip_peer(Host *host)
{
    ChainDevice *peer = ip_core(host)->peer;
    return peer != NULL ? peer : host_device(host);
}

/* Hands out the debug output in pieces; an empty string when all is read. */
int FetchLansavexSiDebugJtagOutput(Host *host, char *buffer, int maxLength)
{
    IpCore *core = ip_core(host);
    int length = (int)strlen(core->debug);
    int piece = length < maxLength - 1 ? length : maxLength - 1;
    memcpy(buffer, core->debug, piece);
    buffer[piece] = '\0';
    memmove(core->debug, core->debug + piece, length - piece + 1);
    return 0;
}

/* ---- FPGA erase ---- */

static const struct { const char *type; const char *prefix; } ERASE_TYPES[] = {
    { "XILINX", "XC7" }, { "XILINX_KINTEXULTRASCALE", "XCKU" }, { "XILINX_VIRTEXULTRASCALE", "XCVU" },
    { "XILINX_ZYNQULTRASCALE", "XCZU" }, { "INTEL", "EP" }, { "LATTICE_MACHXO2_3", "LCMXO" },
};

/* Erasing the FPGA removes the IP cores configured in it. */
int UtilsEraseFpga(Host *host, const char *eraseType)
{
    ChainDevice *device = host_device(host);
    for (size_t i = 0; i < sizeof ERASE_TYPES / sizeof ERASE_TYPES[0]; i++) {
        if (strcmp(ERASE_TYPES[i].type, eraseType) == 0 && strncmp(ERASE_TYPES[i].prefix, device->name, strlen(ERASE_TYPES[i].prefix)) == 0) {
            for (int slot = 0; slot < 16; slot++) {
                free(device->ip[slot]);
                device->ip[slot] = NULL;
            }
            core_report(host->handler, 0, "%s erased", device->name);
            return 0;
        }
    }
    core_error("Utils", "Erase type %s does not fit device %s", eraseType, device->name);
    core_report(host->handler, 512, "Erase type %s does not fit device %s", eraseType, device->name);
    return -1;
}

/* ---- boot SPI ---- */

typedef struct BootSpi {
    int started;
    int head, tail;
    uint8_t fifo[4096];
} BootSpi;

int BootSpiInit(Host *host)
{
    BootSpi *spi = ip_state(host, IP_BOOTSPI, sizeof(BootSpi));
    spi->started = 1;
    spi->head = spi->tail = 0;
    return 0;
}

int BootSpiWriteByte(Host *host, int data)
{
    BootSpi *spi = ip_state(host, IP_BOOTSPI, sizeof(BootSpi));
    if (!spi->started || (spi->tail + 1) % 4096 == spi->head) {
        core_error("BootSpi", spi->started ? "FIFO full" : "Not started");
        return -1;
    }
    spi->fifo[spi->tail] = (uint8_t)data;
    spi->tail = (spi->tail + 1) % 4096;
    return 0;
}

/* An empty FIFO reads 0xFF, the idle level of the data line. */
int BootSpiReadByte(Host *host, int *data)
{
    BootSpi *spi = ip_state(host, IP_BOOTSPI, sizeof(BootSpi));
    if (!spi->started) {
        core_error("BootSpi", "Not started");
        return -1;
    }
    *data = 0xFF;
    if (spi->head != spi->tail) {
        *data = spi->fifo[spi->head];
        spi->head = (spi->head + 1) % 4096;
    }
    return 0;
}

int BootSpiStop(Host *host)
{
    BootSpi *spi = ip_state(host, IP_BOOTSPI, sizeof(BootSpi));
    spi->started = 0;
    return 0;
}
