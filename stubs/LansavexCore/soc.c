/*
 * Stand-in for the native LansavexCore library and the JTAG hardware behind it (see lansavex.h).
 * This part: the processor of an FPGA-SoC (XCZU3EG) reached through its debug port, and the
 * QITOS firmware on it. The board boots QITOS 3.30; the SoC library holds QITOS 3.31, which
 * LoadQitos puts in its place. Behind the firmware: RAM (a data buffer of 256 KiB at
 * 0x01000000), a QSPI flash (Micron N25Q128: ID 0x20, 0xBA18, 16 MiB) and an MMC (16 MiB).
 * The firmware's TFTP commands fetch and put files from the server its "serverip" names.
 */
#include <arpa/inet.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <unistd.h>
#include "lansavex.h"

#define PAGE 0x10000
#define PAGES 512
#define STORE (16u << 20)
#define BUFFER_ADDRESS 0x01000000ull
#define BUFFER_SIZE 0x40000ull

static const char *BOOT_VERSION = "QITOS 3.30 (Mar 02 2023 - 16:40:11 +0000)";
static const char *LIBRARY_VERSION = "QITOS 3.31 (Jan 17 2024 - 10:21:05 +0000)";
static const char *FEATURES[] = { "CONFIG_CMD_QIS", "CONFIG_CMD_QIMMC", "CONFIG_ARM_DCC", "CONFIG_CMD_TFTPPUT", "CONFIG_CMD_TFTPBOOT" };

enum { RUNNING, HALTED, STOPPED };

typedef struct Soc {
    int booted, state, probed, reportLevel;
    const char *version;
    uint32_t registers[32];
    uint64_t pc;
    uint64_t pageBase[PAGES];
    uint8_t *pages[PAGES];
    uint8_t *qspi, *mmc;
    char library[256], serverip[64];
    char console[8192];
} Soc;

static Soc *soc(Host *host)
{
    Soc *s = ip_state(host, IP_EMU, sizeof(Soc));
    if (!s->booted) {
        s->booted = 1;
        s->version = BOOT_VERSION;
        s->state = RUNNING;
    }
    return s;
}

static uint8_t *ram(Soc *s, uint64_t address)
{
    uint64_t base = address & ~(uint64_t)(PAGE - 1);
    int i;
    for (i = 0; i < PAGES && s->pages[i] != NULL; i++)
        if (s->pageBase[i] == base)
            return s->pages[i] + (address - base);
    if (i == PAGES) {
        core_error("Emu", "RAM exhausted");
        return NULL;
    }
    s->pageBase[i] = base;
    s->pages[i] = calloc(1, PAGE);
    return s->pages[i] + (address - base);
}

static int ram_copy(Soc *s, uint64_t address, uint8_t *data, uint64_t length, int write)
{
    for (uint64_t i = 0; i < length; i++) {
        uint8_t *cell = ram(s, address + i);
        if (cell == NULL)
            return -1;
        if (write)
            *cell = data[i];
        else
            data[i] = *cell;
    }
    return 0;
}

static uint8_t *store(uint8_t **array)
{
    if (*array == NULL) {
        *array = malloc(STORE);
        memset(*array, 0xFF, STORE);
    }
    return *array;
}

Host *CreateQitosHost(ScanchainHandler *handler, int scanchainIndex, int targetIndex)
{
    Host *host = CreateLansavexHost(handler, scanchainIndex, targetIndex);
    if (host != NULL && strcmp(host_device(host)->name, "XCZU3EG") != 0) {
        core_error("Emu", "%s has no processor", host_device(host)->name);
        DisposeLansavexHost(host);
        return NULL;
    }
    return host;
}

void DisposeQitosHost(Host *host) { DisposeLansavexHost(host); }
void EmuInstrumentReadChipId(Host *host, uint32_t *chipId) { (void)host; *chipId = 0x5BA00477; }
void EmuInstrumentJtagCtrl(Host *host) { (void)host; }
void EmuInstrumentSetReportLevel(Host *host, int level) { soc(host)->reportLevel = level; }

void SetSoCLibrary(Host *host, const char *libraryFilename, const char *boardName)
{
    (void)boardName;
    snprintf(soc(host)->library, sizeof soc(host)->library, "%s", libraryFilename ? libraryFilename : "");
}

void EmuInstrumentDeviceInfo(Host *host)
{
    Soc *s = soc(host);
    core_report(host->handler, 0, "%s: ARM Cortex-A53, core %s, firmware %s", host_device(host)->name,
                s->state == RUNNING ? "running" : s->state == HALTED ? "halted" : "stopped", s->version ? s->version : "none");
}

void EmuInstrumentDataBufferAddress(Host *host, uint64_t *address, uint64_t *bufSize)
{
    (void)host;
    *address = BUFFER_ADDRESS;
    *bufSize = BUFFER_SIZE;
}

int EmuInstrumentCoreInit(Host *host)
{
    Soc *s = soc(host);
    memset(s->registers, 0, sizeof s->registers);
    s->pc = 0;
    s->state = HALTED;
    s->version = NULL;
    s->probed = 0;
    return 0;
}

int EmuInstrumentLoadQitos(Host *host)
{
    Soc *s = soc(host);
    if (s->library[0] == '\0') {
        core_error("Emu", "No SoC library set");
        return -1;
    }
    s->version = LIBRARY_VERSION;
    s->state = RUNNING;
    return 0;
}

int EmuInstrumentCheckQitosFwFeatures(Host *host, const char *features)
{
    char list[1024];
    (void)host;
    snprintf(list, sizeof list, "%s", features ? features : "");
    for (char *item = strtok(list, ","); item != NULL; item = strtok(NULL, ",")) {
        size_t i;
        for (i = 0; i < sizeof FEATURES / sizeof FEATURES[0] && strcmp(FEATURES[i], item) != 0; i++)
            ;
        if (i == sizeof FEATURES / sizeof FEATURES[0]) {
            core_error("Emu", "QITOS lacks feature %s", item);
            return -1;
        }
    }
    return 0;
}

int EmuInstrumentGetQitosFwFeature(Host *host, const char *feature, char *value, int size)
{
    static const char *NAMES[] = { "PLAIN_VERSION", "U_BOOT_DATE", "U_BOOT_TIME", "U_BOOT_TZ" };
    static const char *VALUES[] = { "\"QITOS 3.31\"", "\"Jan 17 2024\"", "\"10:21:05\"", "\"+0000\"" };
    (void)host;
    for (int i = 0; i < 4; i++)
        if (strcmp(NAMES[i], feature) == 0) {
            copy_out(VALUES[i], value, size);
            return 0;
        }
    core_error("Emu", "Unknown firmware feature %s", feature);
    return -1;
}

static int set_state(Host *host, int from, int to)
{
    Soc *s = soc(host);
    if (from >= 0 && s->state != from) {
        core_error("Emu", "The core is not %s", from == HALTED ? "halted" : "running");
        return -1;
    }
    s->state = to;
    return 0;
}

int EmuInstrumentCoreHold(Host *host) { return set_state(host, -1, HALTED); }
int EmuInstrumentCoreContinue(Host *host) { return set_state(host, HALTED, RUNNING); }
int EmuInstrumentCoreStop(Host *host) { return set_state(host, -1, STOPPED); }

int EmuInstrumentCoreStart(Host *host, uint64_t address)
{
    soc(host)->pc = address;
    return set_state(host, -1, RUNNING);
}

/* Registers 0..31 while the core is halted; 32 is the program counter. */
int EmuInstrumentWriteRegister(Host *host, int reg, uint32_t value)
{
    Soc *s = soc(host);
    if (s->state != HALTED || reg < 0 || reg > 32) {
        core_error("Emu", "Register %d cannot be written now", reg);
        return -1;
    }
    if (reg == 32)
        s->pc = value;
    else
        s->registers[reg] = value;
    return 0;
}

int EmuInstrumentReadRegister(Host *host, int reg, uint32_t *value)
{
    Soc *s = soc(host);
    if (s->state != HALTED || reg < 0 || reg > 32) {
        core_error("Emu", "Register %d cannot be read now", reg);
        return -1;
    }
    *value = reg == 32 ? (uint32_t)s->pc : s->registers[reg];
    return 0;
}

int EmuInstrumentWriteMemory(Host *host, uint64_t address, uint32_t data)
{
    return ram_copy(soc(host), address, (uint8_t *)&data, 4, 1);
}

int EmuInstrumentReadMemory(Host *host, uint64_t address, uint32_t *data)
{
    return ram_copy(soc(host), address, (uint8_t *)data, 4, 0);
}

int EmuInstrumentWriteMemoryFromFile(Host *host, uint64_t address, uint32_t bytes, const char *path, uint32_t fileOffset)
{
    FILE *file = fopen(path, "rb");
    uint8_t *data = malloc(bytes ? bytes : 1);
    size_t got = 0;
    if (file != NULL) {
        fseek(file, fileOffset, SEEK_SET);
        got = fread(data, 1, bytes, file);
        fclose(file);
    }
    int result = got == bytes ? ram_copy(soc(host), address, data, bytes, 1) : -1;
    if (got != bytes)
        core_error("Emu", "Cannot read %u bytes at %u from %s", bytes, fileOffset, path);
    free(data);
    return result;
}

int EmuInstrumentReadMemoryToFile(Host *host, uint64_t address, uint32_t bytes, const char *path)
{
    uint8_t *data = malloc(bytes ? bytes : 1);
    FILE *file = fopen(path, "wb");
    int result = file != NULL ? ram_copy(soc(host), address, data, bytes, 0) : -1;
    if (result == 0 && fwrite(data, 1, bytes, file) != bytes)
        result = -1;
    if (file != NULL)
        fclose(file);
    if (result != 0)
        core_error("Emu", "Cannot write %s", path);
    free(data);
    return result;
}

int EmuInstrumentReportUartOnJtag(Host *host)
{
    Soc *s = soc(host);
    if (s->console[0])
        core_report(host->handler, 0, "%s", s->console);
    s->console[0] = '\0';
    return 0;
}

/* ---- TFTP client of the firmware (RFC 1350, 512-byte blocks) ---- */

static int tftp(Soc *s, int put, const char *filename, uint64_t address, uint32_t bytes, uint32_t *moved, char *error)
{
    struct sockaddr_in server = { 0 }, from;
    socklen_t fromLength = sizeof from;
    uint8_t packet[516];
    struct timeval timeout = { 3, 0 };
    int sock = socket(AF_INET, SOCK_DGRAM, 0);
    int length, block = put ? 0 : 1, tries = 0, tidKnown = 0;
    *moved = 0;
    server.sin_family = AF_INET;
    server.sin_port = htons(69);
    if (sock < 0 || inet_pton(AF_INET, s->serverip, &server.sin_addr) != 1) {
        sprintf(error, "ERROR: bad server address '%s'", s->serverip);
        if (sock >= 0)
            close(sock);
        return -1;
    }
    setsockopt(sock, SOL_SOCKET, SO_RCVTIMEO, &timeout, sizeof timeout);
    length = sprintf((char *)packet + 2, "%s", filename) + 3;
    packet[0] = 0;
    packet[1] = put ? 2 : 1;
    length += sprintf((char *)packet + length, "octet") + 1;
    sendto(sock, packet, length, 0, (struct sockaddr *)&server, sizeof server);
    for (;;) {
        uint8_t reply[516];
        int got = recvfrom(sock, reply, sizeof reply, 0, (struct sockaddr *)&from, &fromLength);
        if (got < 0) {
            if (++tries > 5) {
                sprintf(error, "ERROR: TFTP timeout");
                close(sock);
                return -1;
            }
            sendto(sock, packet, length, 0, (struct sockaddr *)&server, sizeof server);
            continue;
        }
        if (!tidKnown) {
            server = from;
            tidKnown = 1;
        }
        int opcode = reply[0] << 8 | reply[1], number = reply[2] << 8 | reply[3];
        if (opcode == 5) {
            sprintf(error, "ERROR: TFTP %d: %.80s", number, (char *)reply + 4);
            close(sock);
            return -1;
        }
        if (!put && opcode == 3 && number == block) {
            uint32_t size = (uint32_t)(got - 4);
            if (ram_copy(s, address + *moved, reply + 4, size, 1) != 0)
                break;
            *moved += size;
            packet[0] = 0; packet[1] = 4; packet[2] = reply[2]; packet[3] = reply[3];
            length = 4;
            sendto(sock, packet, length, 0, (struct sockaddr *)&server, sizeof server);
            block++;
            tries = 0;
            if (size < 512)
                break;
        } else if (!put && opcode == 3 && number == block - 1) {
            sendto(sock, packet, length, 0, (struct sockaddr *)&server, sizeof server);
        } else if (put && opcode == 4 && number == (block & 0xFFFF)) {
            if (block > 0 && length - 4 < 512)
                break;
            uint32_t size = bytes - *moved < 512 ? bytes - *moved : 512;
            block++;
            packet[0] = 0; packet[1] = 3; packet[2] = (uint8_t)(block >> 8); packet[3] = (uint8_t)block;
            ram_copy(s, address + *moved, packet + 4, size, 0);
            *moved += size;
            length = 4 + (int)size;
            sendto(sock, packet, length, 0, (struct sockaddr *)&server, sizeof server);
            tries = 0;
        }
    }
    close(sock);
    return 0;
}

/* ---- the firmware's commands ---- */

static int blank_check(const uint8_t *array, uint64_t offset, uint64_t bytes, char *response)
{
    for (uint64_t i = 0; i < bytes; i++)
        if (array[(offset + i) % STORE] != 0xFF) {
            sprintf(response, "ERROR: not blank at 0x%llx", (unsigned long long)(offset + i));
            return 0;
        }
    strcpy(response, "STATUS: SUCCESS!");
    return 0;
}

static int verify(Soc *s, const uint8_t *array, uint64_t buffer, uint64_t offset, uint64_t bytes, uint64_t data, char *response)
{
    for (uint64_t i = 0; i < bytes; i++) {
        uint8_t expected;
        ram_copy(s, data + i, &expected, 1, 0);
        ram_copy(s, buffer + i, (uint8_t *)&array[(offset + i) % STORE], 1, 1);
        if (array[(offset + i) % STORE] != expected) {
            sprintf(response, "ERROR: verify failed at 0x%llx", (unsigned long long)(offset + i));
            return 0;
        }
    }
    strcpy(response, "STATUS: SUCCESS!");
    return 0;
}

/* Runs a command: 0 with the response text, -1 when the firmware does not answer. */
static int run_command(Soc *s, const char *cmd, char *response)
{
    unsigned long long a = 0, b = 0, c = 0, d = 0;
    char word[64] = "", name[256] = "";
    response[0] = '\0';
    if (s->state != RUNNING || s->version == NULL) {
        core_error("Emu", "QITOS does not answer");
        return -1;
    }
    int isQis = strncmp(cmd, "qis ", 4) == 0, isMmc = strncmp(cmd, "qimmc ", 6) == 0;
    uint8_t *array = isQis ? store(&s->qspi) : store(&s->mmc);
    const char *args = isQis ? cmd + 4 : isMmc ? cmd + 6 : cmd;
    if (strcmp(cmd, "version") == 0) {
        strcpy(response, s->version);
    } else if (strcmp(cmd, "dcache on") == 0 || strcmp(cmd, "dcache off") == 0) {
    } else if (sscanf(cmd, "setenv %63s %255s", word, name) == 2) {
        if (strcmp(word, "serverip") == 0)
            snprintf(s->serverip, sizeof s->serverip, "%s", name);
    } else if (sscanf(cmd, "qistftpb %llx %255s", &a, name) == 2) {
        uint32_t moved;
        if (tftp(s, 0, name, a, 0, &moved, response) == 0)
            sprintf(response, "Bytes transferred = %u", moved);
    } else if (sscanf(cmd, "qistftpp %llx %llx %255s", &a, &b, name) == 3) {
        uint32_t moved;
        if (tftp(s, 1, name, a, (uint32_t)b, &moved, response) == 0)
            sprintf(response, "Bytes transferred = %u", moved);
    } else if ((isQis || isMmc) && (sscanf(args, "report %63s", word) == 1 || strncmp(args, "dev", 3) == 0
               || strcmp(args, "info") == 0 || strcmp(args, "part") == 0 || strcmp(args, "rescan") == 0)) {
    } else if (isQis && strncmp(args, "probe", 5) == 0) {
        s->probed = 1;
        strcpy(response, "SF: Detected N25Q128 with page size 256 Bytes, erase size 64 KiB, total 16 MiB");
    } else if (isQis && !s->probed) {
        strcpy(response, "ERROR: no flash probed");
    } else if (isQis && sscanf(args, "id %llx", &a) == 1) {
        uint32_t manufacturer = 0x20, device = 0xBA18;
        ram_copy(s, a, (uint8_t *)&manufacturer, 4, 1);
        ram_copy(s, a + 4, (uint8_t *)&device, 4, 1);
    } else if (isQis && sscanf(args, "p unlock %llx %llx", &a, &b) == 2) {
        strcpy(response, "STATUS: SUCCESS!");
    } else if (sscanf(args, isQis ? "w %llx %llx %llx" : "write %llx %llx %llx", &a, &b, &c) == 3) {
        for (uint64_t i = 0; i < c; i++) {
            uint8_t value;
            ram_copy(s, a + i, &value, 1, 0);
            array[(b + i) % STORE] &= value;
        }
    } else if (sscanf(args, isQis ? "r %llx %llx %llx" : "read %llx %llx %llx", &a, &b, &c) == 3) {
        for (uint64_t i = 0; i < c; i++)
            ram_copy(s, a + i, &array[(b + i) % STORE], 1, 1);
    } else if (sscanf(args, isQis ? "e %llx %llx" : "erase %llx %llx", &a, &b) == 2) {
        uint64_t first = a & ~0xFFFFull, last = (a + b + 0xFFFF) & ~0xFFFFull;
        for (uint64_t at = first; at < last && at < STORE; at += 0x10000)
            memset(array + at, 0xFF, 0x10000);
    } else if (sscanf(args, isQis ? "b %llx %llx %llx" : "bc %llx %llx %llx", &a, &b, &c) == 3) {
        return blank_check(array, b, c, response);
    } else if (sscanf(args, isQis ? "v %llx %llx %llx %llx" : "verify %llx %llx %llx %llx", &a, &b, &c, &d) == 4) {
        return verify(s, array, a, b, c, d, response);
    } else {
        snprintf(response, 256, "ERROR: unknown command '%.200s'", cmd);
    }
    return 0;
}

/* status: -85 when the response holds successResponse, -238 when it holds failResponse, else 0. */
int EmuInstrumentExecTOSCmd(Host *host, const char *cmd, int *status, const char *failResponse, const char *successResponse)
{
    Soc *s = soc(host);
    char response[512];
    *status = 0;
    if (run_command(s, cmd, response) != 0)
        return -1;
    if (failResponse != NULL && *failResponse && strstr(response, failResponse))
        *status = -238;
    else if (successResponse != NULL && *successResponse && strstr(response, successResponse))
        *status = -85;
    size_t used = strlen(s->console);
    snprintf(s->console + used, sizeof s->console - used, "QITOS> %s\n%s%s", cmd, response, response[0] ? "\n" : "");
    if (s->reportLevel >= 3)
        core_report(host->handler, 0, "QITOS> %s: %s", cmd, response);
    return 0;
}
