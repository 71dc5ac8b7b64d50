/*
 * Stand-in for the native LansavexCore library and the JTAG hardware behind it (see lansavex.h).
 * This part: the boundary-scan pins of the board and the direct scans over them.
 *
 * Every device of the library with pins has the same pinout: pin k has its control cell at
 * 3k (1 = driver disabled), its output cell at 3k+1 and its input cell at 3k+2. A pin reads
 * the level it drives; a released pin reads high (pull-up). On each device:
 *   LOOP_A (#A1) and LOOP_B (#A2) are wired together;
 *   I2C_SCL (#A3), I2C_SDA (#A4) lead to an I2C memory (256 bytes) at address 0x50;
 *   SPI_SCK (#A5), SPI_MOSI (#A6), SPI_MISO (#A7), SPI_CS (#A8) lead to a SPI device that
 *   samples on the rising clock edge and shifts out the byte it last received;
 *   IO_0 .. IO_63 (#B1 .. #E16) lead nowhere.
 * A scan captures the inputs first, then updates the driven cells, as JTAG does.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "lansavex.h"

enum { LOOP_A, LOOP_B, SCL, SDA, SCK, MOSI, MISO, CS, IO_FIRST, PIN_COUNT = IO_FIRST + 64 };
static const char *SPECIAL_PORTS[IO_FIRST] = { "LOOP_A", "LOOP_B", "I2C_SCL", "I2C_SDA", "SPI_SCK", "SPI_MOSI", "SPI_MISO", "SPI_CS" };

typedef struct Board {
    int level[PIN_COUNT];
    /* I2C memory */
    uint8_t memory[256];
    int i2cState, i2cBits, i2cShift, i2cAck, i2cOut, i2cFirst, i2cTx;
    uint8_t pointer;
    /* SPI device */
    int spiCount, spiRx, spiTx, spiLast;
} Board;

enum { I2C_IDLE, I2C_ADDRESS, I2C_WRITE, I2C_READ, I2C_WAIT };
#define I2C_SLAVE 0x50

static void port_name(int pin, char *name)
{
    if (pin < IO_FIRST)
        strcpy(name, SPECIAL_PORTS[pin]);
    else
        sprintf(name, "IO_%d", pin - IO_FIRST);
}

static void pin_name(int pin, char *name)
{
    if (pin < IO_FIRST)
        sprintf(name, "A%d", pin + 1);
    else
        sprintf(name, "%c%d", 'B' + (pin - IO_FIRST) / 16, (pin - IO_FIRST) % 16 + 1);
}

int board_pin_index(const char *name, int byPort)
{
    char candidate[16];
    if (name == NULL)
        return -1;
    if (*name == '#')
        name++;
    for (int pin = 0; pin < PIN_COUNT; pin++) {
        if (byPort)
            port_name(pin, candidate);
        else
            pin_name(pin, candidate);
        if (equals_ignore_case(candidate, name))
            return pin;
    }
    return -1;
}

int board_cell_count(const ChainDevice *device)
{
    return device->def != NULL && device->def->hasPins ? 3 * PIN_COUNT : 0;
}

void board_device_init(ChainDevice *device)
{
    int cells = board_cell_count(device);
    if (cells == 0)
        return;
    device->cells = calloc(cells, 1);
    device->statics = malloc(cells);
    memset(device->statics, -1, cells);
    for (int pin = 0; pin < PIN_COUNT; pin++)
        device->cells[3 * pin] = 1;
    device->board = calloc(1, sizeof(Board));
    for (int pin = 0; pin < PIN_COUNT; pin++)
        device->board->level[pin] = 1;
    memset(device->board->memory, 0xFF, sizeof device->board->memory);
    device->board->i2cOut = 1;
}

static ChainDevice *device_at(Scanchain *scanchain, int index)
{
    return scanchain != NULL && index >= 0 && index < scanchain->count ? &scanchain->devices[index] : NULL;
}

static void cell_info(Scanchain *scanchain, int deviceIdx, const char *name, int byPort,
                      int *inputCell, int *outputCell, int *controlCell, uint8_t *disableValue)
{
    ChainDevice *device = device_at(scanchain, deviceIdx);
    int pin = device != NULL && board_cell_count(device) ? board_pin_index(name, byPort) : -1;
    *inputCell = pin < 0 ? -1 : 3 * pin + 2;
    *outputCell = pin < 0 ? -1 : 3 * pin + 1;
    *controlCell = pin < 0 ? -1 : 3 * pin;
    *disableValue = 1;
    if (pin < 0)
        core_error("Scanchain", "Unknown %s '%s'", byPort ? "port" : "pin", name);
}

void ScanchainDeviceGetCellInfoByPin(Scanchain *scanchain, int deviceIdx, const char *pin, int *in, int *out, int *ctrl, uint8_t *disable)
{
    cell_info(scanchain, deviceIdx, pin, 0, in, out, ctrl, disable);
}

void ScanchainDeviceGetCellInfoByPort(Scanchain *scanchain, int deviceIdx, const char *port, int *in, int *out, int *ctrl, uint8_t *disable)
{
    cell_info(scanchain, deviceIdx, port, 1, in, out, ctrl, disable);
}

static int name_by_cell(Scanchain *scanchain, int deviceIdx, int cell, int byPort, char *buffer, int size)
{
    char name[16];
    ChainDevice *device = device_at(scanchain, deviceIdx);
    if (device == NULL || cell < 0 || cell >= board_cell_count(device))
        return -1;
    if (byPort)
        port_name(cell / 3, name);
    else
        pin_name(cell / 3, name);
    return copy_out(name, buffer, size);
}

int ScanchainDeviceGetPinNameByCell(Scanchain *scanchain, int deviceIdx, int cell, char *buffer, unsigned size)
{
    return name_by_cell(scanchain, deviceIdx, cell, 0, buffer, (int)size);
}

int ScanchainDeviceGetPortNameByCell(Scanchain *scanchain, int deviceIdx, int cell, char *buffer, unsigned size)
{
    return name_by_cell(scanchain, deviceIdx, cell, 1, buffer, (int)size);
}

static int translate(Scanchain *scanchain, int deviceIdx, const char *name, int fromPort, char *buffer, int size)
{
    ChainDevice *device = device_at(scanchain, deviceIdx);
    int pin = device != NULL && board_cell_count(device) ? board_pin_index(name, fromPort) : -1;
    if (pin < 0)
        return -1;
    return name_by_cell(scanchain, deviceIdx, 3 * pin, !fromPort, buffer, size);
}

int ScanchainDeviceGetPortNameByPin(Scanchain *scanchain, int deviceIdx, const char *pin, char *buffer, int size)
{
    return translate(scanchain, deviceIdx, pin, 0, buffer, size);
}

int ScanchainDeviceGetPinNameByPort(Scanchain *scanchain, int deviceIdx, const char *port, char *buffer, int size)
{
    return translate(scanchain, deviceIdx, port, 1, buffer, size);
}

/* ---- pin levels ---- */

static int cell_value(ScanchainHandler *handler, int scIdx, ChainDevice *device, int devIdx, int cell)
{
    int8_t *handlerStatics = handler != NULL ? handler->statics[scIdx][devIdx] : NULL;
    if (handlerStatics != NULL && handlerStatics[cell] >= 0)
        return handlerStatics[cell];
    if (device->statics[cell] >= 0)
        return device->statics[cell];
    return device->cells[cell];
}

/* -1 when the device's driver on the pin is off. */
static int driven(ScanchainHandler *handler, int scIdx, ChainDevice *device, int devIdx, int pin)
{
    if (cell_value(handler, scIdx, device, devIdx, 3 * pin) == 1)
        return -1;
    return cell_value(handler, scIdx, device, devIdx, 3 * pin + 1);
}

static int resolve(int a, int b)
{
    if (a == 0 || b == 0)
        return 0;
    return 1;
}

static void compute_levels(ScanchainHandler *handler, int scIdx, ChainDevice *device, int devIdx)
{
    Board *board = device->board;
    int drive[PIN_COUNT];
    for (int pin = 0; pin < PIN_COUNT; pin++)
        drive[pin] = driven(handler, scIdx, device, devIdx, pin);
    for (int pin = 0; pin < PIN_COUNT; pin++)
        board->level[pin] = drive[pin] < 0 ? 1 : drive[pin];
    board->level[LOOP_A] = board->level[LOOP_B] = resolve(board->level[LOOP_A], board->level[LOOP_B]);
    board->level[SDA] = resolve(board->level[SDA], board->i2cOut);
    if (drive[MISO] < 0 && board->level[CS] == 0)
        board->level[MISO] = (board->spiTx >> (7 - board->spiCount)) & 1;
}

/* ---- I2C memory ---- */

static void i2c_step(Board *board, int oldScl, int oldSda)
{
    int scl = board->level[SCL], sda = board->level[SDA];
    if (oldScl && scl && oldSda != sda) {
        board->i2cState = sda ? I2C_IDLE : I2C_ADDRESS;
        board->i2cBits = board->i2cShift = board->i2cAck = 0;
        board->i2cOut = 1;
        return;
    }
    if (!oldScl && scl) {
        if (board->i2cAck) {
            if (board->i2cState == I2C_READ && sda)
                board->i2cState = I2C_WAIT;
        } else if (board->i2cState == I2C_ADDRESS || board->i2cState == I2C_WRITE) {
            board->i2cShift = (board->i2cShift << 1) | sda;
            board->i2cBits++;
        } else if (board->i2cState == I2C_READ) {
            board->i2cBits++;
        }
    } else if (oldScl && !scl) {
        if (board->i2cAck) {
            board->i2cAck = 0;
            board->i2cOut = 1;
            if (board->i2cState == I2C_READ) {
                board->i2cTx = board->memory[board->pointer++];
                board->i2cBits = 0;
                board->i2cOut = (board->i2cTx >> 7) & 1;
            }
        } else if ((board->i2cState == I2C_ADDRESS || board->i2cState == I2C_WRITE) && board->i2cBits == 8) {
            if (board->i2cState == I2C_ADDRESS) {
                if ((board->i2cShift >> 1) != I2C_SLAVE) {
                    board->i2cState = I2C_WAIT;
                    return;
                }
                board->i2cState = (board->i2cShift & 1) ? I2C_READ : I2C_WRITE;
                board->i2cFirst = 1;
            } else if (board->i2cFirst) {
                board->pointer = (uint8_t)board->i2cShift;
                board->i2cFirst = 0;
            } else {
                board->memory[board->pointer++] = (uint8_t)board->i2cShift;
            }
            board->i2cBits = board->i2cShift = 0;
            board->i2cAck = 1;
            board->i2cOut = 0;
        } else if (board->i2cState == I2C_READ) {
            if (board->i2cBits == 8) {
                board->i2cAck = 1;
                board->i2cOut = 1;
            } else {
                board->i2cOut = (board->i2cTx >> (7 - board->i2cBits)) & 1;
            }
        }
    }
}

/* ---- SPI device ---- */

static void spi_step(Board *board, int oldSck, int oldCs)
{
    if (board->level[CS]) {
        board->spiCount = board->spiRx = 0;
        return;
    }
    if (oldCs)
        board->spiTx = board->spiLast;
    if (!oldSck && board->level[SCK]) {
        board->spiRx = (board->spiRx << 1) | board->level[MOSI];
        if (++board->spiCount == 8) {
            board->spiLast = board->spiRx & 0xFF;
            board->spiTx = board->spiLast;
            board->spiCount = board->spiRx = 0;
        }
    }
}

static void settle(ScanchainHandler *handler, int scIdx, ChainDevice *device, int devIdx)
{
    Board *board = device->board;
    int oldScl = board->level[SCL], oldSda = board->level[SDA], oldSck = board->level[SCK], oldCs = board->level[CS];
    compute_levels(handler, scIdx, device, devIdx);
    i2c_step(board, oldScl, oldSda);
    spi_step(board, oldSck, oldCs);
    compute_levels(handler, scIdx, device, devIdx);
}

void board_settle(ChainDevice *device)
{
    if (board_cell_count(device))
        settle(NULL, 0, device, 0);
}

/* ---- scanchain handlers and hosts ---- */

void *CreateScanchainHandler(JtagManager *manager, int scanchainsCount, Scanchain **scanchains, const char *targetDevs)
{
    ScanchainHandler *handler = calloc(1, sizeof(ScanchainHandler));
    handler->manager = manager;
    handler->count = scanchainsCount < MAX_SCANCHAINS ? scanchainsCount : MAX_SCANCHAINS;
    for (int i = 0; i < handler->count; i++)
        handler->scanchains[i] = scanchains[i];
    snprintf(handler->targetDevs, sizeof handler->targetDevs, "%s", targetDevs ? targetDevs : "");
    return handler;
}

void DisposeScanchainHandler(ScanchainHandler *handler)
{
    if (handler != NULL)
        handler->callback = NULL;
}

void ScanchainHandlerSetStaticValue(ScanchainHandler *handler, int scIdx, int devIdx, int cell, int value)
{
    ChainDevice *device = scIdx >= 0 && scIdx < handler->count ? device_at(handler->scanchains[scIdx], devIdx) : NULL;
    int cells = device != NULL ? board_cell_count(device) : 0;
    if (cell < 0 || cell >= cells) {
        core_error("ScanchainHandler", "Cell %d out of range", cell);
        return;
    }
    if (handler->statics[scIdx][devIdx] == NULL) {
        handler->statics[scIdx][devIdx] = malloc(cells);
        memset(handler->statics[scIdx][devIdx], -1, cells);
    }
    handler->statics[scIdx][devIdx][cell] = value ? 1 : 0;
    settle(handler, scIdx, device, devIdx);
}

void ScanchainHandlerSetDebugMode(ScanchainHandler *handler, int debugMode) { handler->debugMode = debugMode; }
void ScanchainHandlerSetTraceMode(ScanchainHandler *handler, int traceMode, int errorsOnly, int polling, int readout)
{
    (void)errorsOnly; (void)polling; (void)readout;
    handler->traceMode = traceMode;
}
void ScanchainHandlerSetTestbyteState(ScanchainHandler *handler, int enable) { handler->testbyte = enable; }
void ScanchainHandlerSetTckFrequency(ScanchainHandler *handler, int tckFreq) { handler->tckFrequency = tckFreq; }

Host *CreateLansavexHost(ScanchainHandler *handler, int scanchainIndex, int targetIndex)
{
    if (handler == NULL || scanchainIndex < 0 || scanchainIndex >= handler->count
        || device_at(handler->scanchains[scanchainIndex], targetIndex) == NULL) {
        core_error("LansavexHost", "No device %d in scan chain %d", targetIndex, scanchainIndex);
        return NULL;
    }
    Host *host = calloc(1, sizeof(Host));
    host->handler = handler;
    host->scanchainIndex = scanchainIndex;
    host->deviceIndex = targetIndex;
    return host;
}

void DisposeLansavexHost(Host *host)
{
    free(host);
}

ChainDevice *host_device(Host *host)
{
    return device_at(host->handler->scanchains[host->scanchainIndex], host->deviceIndex);
}

void *device_state(ChainDevice *device, int slot, int size)
{
    if (device->ip[slot] == NULL)
        device->ip[slot] = calloc(1, size);
    return device->ip[slot];
}

void *ip_state(Host *host, int slot, int size)
{
    return device_state(host_device(host), slot, size);
}

/* ---- direct scans ---- */

typedef struct { int deviceIndex; int cellIndex; } ScanCellAddress;

static int scan_step(ScanchainHandler *handler, int scIdx, int count, const ScanCellAddress *cells,
                     const int *write, int *read)
{
    Scanchain *scanchain = handler->scanchains[scIdx];
    for (int j = 0; j < count; j++) {
        ChainDevice *device = device_at(scanchain, cells[j].deviceIndex);
        int cell = cells[j].cellIndex;
        if (device == NULL || cell < 0 || cell >= board_cell_count(device)) {
            core_error("DirectScan", "Cell %d of device %d out of range", cell, cells[j].deviceIndex);
            return -1;
        }
        if (read != NULL)
            read[j] = cell % 3 == 2 ? device->board->level[cell / 3] : cell_value(handler, scIdx, device, cells[j].deviceIndex, cell);
    }
    for (int j = 0; j < count; j++) {
        if (write != NULL && write[j] != -1)
            device_at(scanchain, cells[j].deviceIndex)->cells[cells[j].cellIndex] = write[j] ? 1 : 0;
    }
    for (int d = 0; d < scanchain->count; d++)
        if (board_cell_count(&scanchain->devices[d]))
            settle(handler, scIdx, &scanchain->devices[d], d);
    return 0;
}

static int valid_chain(ScanchainHandler *handler, int scIdx)
{
    if (handler == NULL || scIdx < 0 || scIdx >= handler->count) {
        core_error("DirectScan", "Scan chain %d out of range", scIdx);
        return 0;
    }
    return 1;
}

void DirectScanchainReadWriteBurst(ScanchainHandler *handler, int scIdx, int length, int cellsCount,
                                   const ScanCellAddress *cells, const int *writeValues, int *readValues, int consecutive)
{
    (void)consecutive;
    if (!valid_chain(handler, scIdx))
        return;
    for (int s = 0; s < length; s++)
        if (scan_step(handler, scIdx, cellsCount, cells, writeValues + s * cellsCount,
                      readValues ? readValues + s * cellsCount : NULL) < 0)
            return;
}

void DirectScanchainWriteBurst(ScanchainHandler *handler, int scIdx, int length, int cellsCount,
                               const ScanCellAddress *cells, const int *writeValues, int consecutive)
{
    DirectScanchainReadWriteBurst(handler, scIdx, length, cellsCount, cells, writeValues, NULL, consecutive);
}

uint8_t DirectScanchainPoll(ScanchainHandler *handler, int scIdx, int cellsCount, const ScanCellAddress *cells,
                            const int *writeValues, const int *expectValues, int loops, int usWait)
{
    int *read = malloc(sizeof(int) * (cellsCount > 0 ? cellsCount : 1));
    int match = 0;
    (void)usWait;
    for (int l = 0; valid_chain(handler, scIdx) && l < loops && !match; l++) {
        if (scan_step(handler, scIdx, cellsCount, cells, writeValues, read) < 0)
            break;
        match = 1;
        for (int j = 0; j < cellsCount; j++)
            if (expectValues[j] != -1 && expectValues[j] != read[j])
                match = 0;
    }
    free(read);
    return (uint8_t)match;
}

uint8_t DirectScanchainRunIdle(ScanchainHandler *handler, int scIdx, int cycles)
{
    (void)cycles;
    return (uint8_t)valid_chain(handler, scIdx);
}

/* Test-logic reset: the pins go back to their functions, their drivers off. */
void DirectScanchainReset(ScanchainHandler *handler)
{
    for (int sc = 0; handler != NULL && sc < handler->count; sc++) {
        Scanchain *scanchain = handler->scanchains[sc];
        for (int d = 0; d < scanchain->count; d++) {
            ChainDevice *device = &scanchain->devices[d];
            for (int pin = 0; pin < board_cell_count(device) / 3; pin++)
                device->cells[3 * pin] = 1;
            if (board_cell_count(device))
                settle(handler, sc, device, d);
        }
    }
}

/* Raw scans: the board's bypass path returns what was shifted in. */
static void raw_scan(int shiftLength, const char *dataHex, char *buffer, int size)
{
    if (buffer != NULL && size > 0)
        copy_out(dataHex ? dataHex : "", buffer, size < shiftLength / 4 + 2 ? size : shiftLength / 4 + 2);
}

void DirectScanchainRawDrScan(ScanchainHandler *handler, int scIdx, int shiftLength, const char *dataHex, char *buffer, int size)
{
    if (valid_chain(handler, scIdx))
        raw_scan(shiftLength, dataHex, buffer, size);
}

void DirectScanchainRawIrScan(ScanchainHandler *handler, int scIdx, int shiftLength, const char *dataHex, char *buffer, int size)
{
    if (valid_chain(handler, scIdx))
        raw_scan(shiftLength, dataHex, buffer, size);
}

void DirectScanchainFlush(ScanchainHandler *handler, int scIdx)
{
    (void)valid_chain(handler, scIdx);
}
