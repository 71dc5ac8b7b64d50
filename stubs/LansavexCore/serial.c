/*
 * Stand-in for the native LansavexCore library and the JTAG hardware behind it (see lansavex.h).
 * This part: the UART, I2C/SMBus, DirectComm, frequency counter and system monitor (ADC)
 * instruments.
 *   UART: what one port writes arrives at the port it was activated with (a UartLink's other
 *   port), else at itself; a receiver set up differently from the sender flags receive errors.
 *   I2C/SMBus: memories (256 bytes, one register-address byte) at 0x50 and 0x68.
 *   DirectComm: data sent with a command comes back when that command receives.
 *   Frequency: clocks on IO_60 (10 MHz), IO_61 (25 MHz), IO_62 (100 MHz), IO_63 (156.25 MHz)
 *   and, inside the FPGA, on the virtual ports SYSCLK (200 MHz) and REFCLK (50 MHz).
 *   System monitor: Xilinx devices only; PS voltages on Zynq UltraScale+ (XCZU) only.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "lansavex.h"

/* ---- UART ---- */

#define UART_FIFO 4096

typedef struct Uart {
    int baud, parity, even, stop2, configured, errors;
    int head, tail;
    uint8_t fifo[UART_FIFO];
} Uart;

void UartQueryInfo(Host *host, int index, int *maxMsgLength, int *defaultBaudRate, uint8_t *parityEnabled,
                   uint8_t *parityEven, uint8_t *stopBit2, uint8_t *parityConfigurable, uint8_t *stopConfigurable)
{
    (void)host; (void)index;
    *maxMsgLength = 256;
    *defaultBaudRate = 115200;
    *parityEnabled = *parityEven = *stopBit2 = 0;
    *parityConfigurable = *stopConfigurable = 1;
}

int UartReset(Host *host, int index)
{
    Uart *uart = ip_state(host, IP_UART, sizeof(Uart));
    (void)index;
    uart->head = uart->tail = uart->errors = 0;
    return 0;
}

int UartConfigure(Host *host, int index, int baudRate, uint8_t parityEnable, uint8_t parityEven, uint8_t stopBit2)
{
    Uart *uart = ip_state(host, IP_UART, sizeof(Uart));
    (void)index;
    if (baudRate < 300 || baudRate > 4000000) {
        core_error("Uart", "Baud rate %d out of range 300..4000000", baudRate);
        return -1;
    }
    uart->baud = baudRate;
    uart->parity = parityEnable;
    uart->even = parityEnable && parityEven;
    uart->stop2 = stopBit2;
    uart->configured = 1;
    return 0;
}

int UartStatus(Host *host, int index, uint8_t *receiveErrors)
{
    Uart *uart = ip_state(host, IP_UART, sizeof(Uart));
    (void)index;
    *receiveErrors = (uint8_t)uart->errors;
    return 0;
}

int UartWriteData(Host *host, int index, const uint8_t *data, int size)
{
    Uart *uart = ip_state(host, IP_UART, sizeof(Uart));
    Uart *peer = device_state(ip_peer(host), IP_UART, sizeof(Uart));
    (void)index;
    if (!uart->configured) {
        core_error("Uart", "The UART is not configured");
        return -1;
    }
    if (!peer->configured || peer->baud != uart->baud || peer->parity != uart->parity
        || peer->even != uart->even || peer->stop2 != uart->stop2) {
        peer->errors = 1;
        return 0;
    }
    for (int i = 0; i < size && (peer->tail + 1) % UART_FIFO != peer->head; i++) {
        peer->fifo[peer->tail] = data[i];
        peer->tail = (peer->tail + 1) % UART_FIFO;
    }
    return 0;
}

int UartReadData(Host *host, int index, int *dataCount, uint8_t *buffer, int bufferSize)
{
    Uart *uart = ip_state(host, IP_UART, sizeof(Uart));
    (void)index;
    *dataCount = 0;
    while (*dataCount < bufferSize && uart->head != uart->tail) {
        buffer[(*dataCount)++] = uart->fifo[uart->head];
        uart->head = (uart->head + 1) % UART_FIFO;
    }
    return 0;
}

/* ---- I2C/SMBus ---- */

#define I2C_COMMANDS 64
#define I2C_BUFFER 64

typedef struct I2cCommand {
    int read, address, size;
    uint8_t data[I2C_BUFFER];
} I2cCommand;

typedef struct I2cSmbus {
    uint8_t memory[2][256];
    uint8_t pointer[2];
    int initialized, count, baud, timeout;
    I2cCommand commands[I2C_COMMANDS];
} I2cSmbus;

static const int I2C_SLAVES[2] = { 0x50, 0x68 };

static I2cSmbus *i2c_bus(Host *host)
{
    I2cSmbus *bus = ip_state(host, IP_I2C, sizeof(I2cSmbus));
    if (!bus->initialized) {
        memset(bus->memory, 0xFF, sizeof bus->memory);
        bus->baud = 100;
        bus->initialized = 1;
    }
    return bus;
}

void I2CSMBusQueryInfo(Host *host, int index, int *maxCmdDataLength)
{
    (void)host; (void)index;
    *maxCmdDataLength = I2C_BUFFER;
}

void I2CSMBusResetCmdSequence(Host *host, int index)
{
    (void)index;
    i2c_bus(host)->count = 0;
}

static void append(Host *host, int read, int address, const uint8_t *data, int size)
{
    I2cSmbus *bus = i2c_bus(host);
    if (bus->count >= I2C_COMMANDS || size > I2C_BUFFER) {
        core_error("I2cSmbus", "Command sequence full");
        return;
    }
    I2cCommand *cmd = &bus->commands[bus->count++];
    cmd->read = read;
    cmd->address = address;
    cmd->size = size;
    if (data != NULL)
        memcpy(cmd->data, data, size);
}

void I2CSMBusAppendWriteNoStopCmd(Host *h, int i, int a, const uint8_t *d, int n) { (void)i; append(h, 0, a, d, n); }
void I2CSMBusAppendWriteWithStopCmd(Host *h, int i, int a, const uint8_t *d, int n) { (void)i; append(h, 0, a, d, n); }
void I2CSMBusAppendWriteNoStopPollingCmd(Host *h, int i, int a, const uint8_t *d, int n) { (void)i; append(h, 0, a, d, n); }
void I2CSMBusAppendWriteWithStopPollingCmd(Host *h, int i, int a, const uint8_t *d, int n) { (void)i; append(h, 0, a, d, n); }
void I2CSMBusAppendReadNoStopCmd(Host *h, int i, int a, int n) { (void)i; append(h, 1, a, NULL, n); }
void I2CSMBusAppendReadWithStopCmd(Host *h, int i, int a, int n) { (void)i; append(h, 1, a, NULL, n); }
void I2CSMBusAppendReadNoStopPollingCmd(Host *h, int i, int a, int n) { (void)i; append(h, 1, a, NULL, n); }
void I2CSMBusAppendReadWithStopPollingCmd(Host *h, int i, int a, int n) { (void)i; append(h, 1, a, NULL, n); }

/* Status: error code in bits 0..7 (0x80 = no acknowledge), the failing command from bit 16. */
int I2CSMBusExecuteSequence(Host *host, int index, int *status)
{
    I2cSmbus *bus = i2c_bus(host);
    (void)index;
    *status = 0;
    for (int c = 0; c < bus->count; c++) {
        I2cCommand *cmd = &bus->commands[c];
        int slave = cmd->address == I2C_SLAVES[0] ? 0 : cmd->address == I2C_SLAVES[1] ? 1 : -1;
        if (slave < 0) {
            *status = 0x80 | (c << 16);
            return 0;
        }
        for (int i = 0; i < cmd->size; i++) {
            if (cmd->read)
                cmd->data[i] = bus->memory[slave][bus->pointer[slave]++];
            else if (i == 0)
                bus->pointer[slave] = cmd->data[0];
            else
                bus->memory[slave][bus->pointer[slave]++] = cmd->data[i];
        }
    }
    return 0;
}

int I2CSMBusGetReadData(Host *host, int index, int cmdIndex, int *dataCount, uint8_t *data, int bufferSize)
{
    I2cSmbus *bus = i2c_bus(host);
    (void)index;
    if (cmdIndex < 0 || cmdIndex >= bus->count || !bus->commands[cmdIndex].read) {
        core_error("I2cSmbus", "Command %d is no read command", cmdIndex);
        return -1;
    }
    *dataCount = bus->commands[cmdIndex].size;
    memcpy(data, bus->commands[cmdIndex].data, *dataCount < bufferSize ? *dataCount : bufferSize);
    return 0;
}

int I2CSMBusCheckBusStatus(Host *host, int index, int *status)
{
    (void)host; (void)index;
    *status = 0;
    return 0;
}

int I2CSMBusSetBaudRate(Host *host, int index, int baudRate)
{
    (void)index;
    if (baudRate < 1 || baudRate > 1000) {
        core_error("I2cSmbus", "Baud rate %d kHz out of range 1..1000", baudRate);
        return -1;
    }
    i2c_bus(host)->baud = baudRate;
    return 0;
}

int I2CSMBusSetPollTimeout(Host *host, int index, int timeout)
{
    (void)index;
    i2c_bus(host)->timeout = timeout;
    return 0;
}

/* data[0] = number of slaves found, then their addresses. */
int I2CSMBusScanBus(Host *host, int index, int *data, int bufferSize)
{
    (void)host; (void)index;
    if (bufferSize < 3)
        return -1;
    data[0] = 2;
    data[1] = I2C_SLAVES[0];
    data[2] = I2C_SLAVES[1];
    return 0;
}

int I2CSMBusRecover(Host *host, int index)
{
    (void)index;
    i2c_bus(host)->count = 0;
    return 0;
}

/* ---- DirectComm ---- */

#define DC_COMMANDS 256
#define DC_WORDS 1024

typedef struct DirectComm {
    int configured;
    uint32_t data[DC_COMMANDS][DC_WORDS];
    uint32_t longData[16 * DC_WORDS];
} DirectComm;

void DirectCommInit(Host *host, int modeOpcode, int dataOpcode, int auxLength, int auxMode, int auxData)
{
    DirectComm *dc = ip_state(host, IP_DIRECTCOMM, sizeof(DirectComm));
    (void)auxLength; (void)auxMode; (void)auxData;
    dc->configured = modeOpcode > 0 && dataOpcode > 0;
}

static DirectComm *direct_comm(Host *host, int command)
{
    DirectComm *dc = ip_state(host, IP_DIRECTCOMM, sizeof(DirectComm));
    if (!dc->configured) {
        core_error("DirectComm", "DirectComm access is not configured");
        return NULL;
    }
    if (command < 0 || command >= DC_COMMANDS) {
        core_error("DirectComm", "Command %d out of range", command);
        return NULL;
    }
    return dc;
}

int DirectCommSendCommand(Host *host, int command)
{
    return direct_comm(host, command) ? 0 : -1;
}

int DirectCommSendCommandGetStatus(Host *host, int command, uint8_t *statusBusy, int *statusErrorCode)
{
    if (!direct_comm(host, command))
        return -1;
    *statusBusy = 0;
    *statusErrorCode = 0xAA;
    return 0;
}

int DirectCommSendCommandData(Host *host, int command, int words, const uint32_t *sendData, uint32_t *receiveData)
{
    DirectComm *dc = direct_comm(host, command);
    if (dc == NULL || words < 0 || words > DC_WORDS)
        return -1;
    if (sendData != NULL)
        memcpy(dc->data[command], sendData, words * sizeof(uint32_t));
    if (receiveData != NULL)
        memcpy(receiveData, dc->data[command], words * sizeof(uint32_t));
    return 0;
}

int DirectCommSendRecvLongData(Host *host, int words, const uint32_t *sendData, uint32_t *receiveData, int chunk)
{
    DirectComm *dc = direct_comm(host, 0);
    if (dc == NULL || words < 0 || words > 16 * DC_WORDS || chunk < 0 || chunk > 127)
        return -1;
    if (sendData != NULL)
        memcpy(dc->longData, sendData, words * sizeof(uint32_t));
    if (receiveData != NULL)
        memcpy(receiveData, dc->longData, words * sizeof(uint32_t));
    return 0;
}

/* ---- frequency counter ---- */

static const struct { const char *port; const char *pin; int virtualCell; long long hz; } CLOCKS[] = {
    { "IO_60", "E13", -1, 10000000 }, { "IO_61", "E14", -1, 25000000 },
    { "IO_62", "E15", -1, 100000000 }, { "IO_63", "E16", -1, 156250000 },
    { "SYSCLK", "V1", 1000, 200000000 }, { "REFCLK", "V2", 1001, 50000000 },
};
#define CLOCK_COUNT (int)(sizeof CLOCKS / sizeof CLOCKS[0])

static int clock_cell(int c)
{
    return CLOCKS[c].virtualCell >= 0 ? CLOCKS[c].virtualCell : 3 * board_pin_index(CLOCKS[c].port, 1) + 2;
}

int FrequencyMeasure(Host *host, int cellIndex, long long *measuredValue)
{
    (void)host;
    *measuredValue = 0;
    for (int c = 0; c < CLOCK_COUNT; c++)
        if (clock_cell(c) == cellIndex)
            *measuredValue = CLOCKS[c].hz;
    return 0;
}

int FrequencyScan(Host *host, int *cells, double *frequencies, int length)
{
    int found = 0;
    (void)host;
    memset(frequencies, 0, length * sizeof(double));
    for (int c = 0; c < CLOCK_COUNT && found < length; c++) {
        if (CLOCKS[c].virtualCell < 0) {
            cells[found] = clock_cell(c);
            frequencies[found++] = (double)CLOCKS[c].hz;
        }
    }
    return 0;
}

static void virtual_cell(const char *name, int byPin, int *virtualCellIdx)
{
    *virtualCellIdx = -1;
    for (int c = 0; c < CLOCK_COUNT; c++)
        if (CLOCKS[c].virtualCell >= 0 && equals_ignore_case(byPin ? CLOCKS[c].pin : CLOCKS[c].port, name))
            *virtualCellIdx = CLOCKS[c].virtualCell;
}

void FrequencyGetVirtualCellIndexByPinName(Host *host, const char *pinName, int *virtualCellIdx)
{
    (void)host;
    virtual_cell(pinName, 1, virtualCellIdx);
}

void FrequencyGetVirtualCellIndexByPortName(Host *host, const char *portName, int *virtualCellIdx)
{
    (void)host;
    virtual_cell(portName, 0, virtualCellIdx);
}

int FrequencyGetVirtualCellPortNameByIndex(Host *host, int virtualCellIndex, char *buffer, int size)
{
    (void)host;
    for (int c = 0; c < CLOCK_COUNT; c++)
        if (CLOCKS[c].virtualCell >= 0 && CLOCKS[c].virtualCell == virtualCellIndex)
            return copy_out(CLOCKS[c].port, buffer, size);
    return -1;
}

/* ---- system monitor (ADC) ---- */

static const struct { const char *type; double value; int ps; } ADC[] = {
    { "TEMP", 45.2, 0 }, { "MAXTEMP", 51.8, 0 }, { "MINTEMP", 38.4, 0 },
    { "VCCINT", 1.002, 0 }, { "MAXVCCINT", 1.011, 0 }, { "MINVCCINT", 0.994, 0 },
    { "VCCAUX", 1.801, 0 }, { "MAXVCCAUX", 1.812, 0 }, { "MINVCCAUX", 1.790, 0 },
    { "VCCBRAM", 1.001, 0 }, { "MAXVCCBRAM", 1.009, 0 }, { "MINVCCBRAM", 0.993, 0 },
    { "VCC_PSINTLP", 0.851, 1 }, { "MAXVCC_PSINTLP", 0.858, 1 }, { "MINVCC_PSINTLP", 0.845, 1 },
    { "VCC_PSINTFP", 0.850, 1 }, { "MAXVCC_PSINTFP", 0.857, 1 }, { "MINVCC_PSINTFP", 0.844, 1 },
    { "VCC_PSAUX", 1.799, 1 }, { "MAXVCC_PSAUX", 1.806, 1 }, { "MINVCC_PSAUX", 1.792, 1 },
};
#define ADC_COUNT (int)(sizeof ADC / sizeof ADC[0])

static const char *ADC_PARAMS[] = { "AVERAGING", "ALARM_LOW", "ALARM_HIGH" };

static int adc_index(Host *host, const char *type)
{
    const char *device = host_device(host)->name;
    for (int i = 0; i < ADC_COUNT; i++)
        if (equals_ignore_case(ADC[i].type, type) && strncmp(device, "XC", 2) == 0 && (!ADC[i].ps || strncmp(device, "XCZU", 4) == 0))
            return i;
    core_error("SystemMonitor", "No measurement '%s' on %s", type, device);
    return -1;
}

int AdcRead(Host *host, const char *measurementType, double *measuredValue)
{
    int i = adc_index(host, measurementType);
    *measuredValue = i >= 0 ? ADC[i].value : 0;
    return i >= 0 ? 0 : -1;
}

static int adc_param(const char *param)
{
    for (size_t i = 0; i < sizeof ADC_PARAMS / sizeof ADC_PARAMS[0]; i++)
        if (equals_ignore_case(ADC_PARAMS[i], param))
            return 0;
    core_error("SystemMonitor", "Unknown parameter '%s'", param);
    return -1;
}

int AdcConfigure(Host *host, const char *param, const char *value)
{
    (void)value;
    return strncmp(host_device(host)->name, "XC", 2) == 0 ? adc_param(param) : -1;
}

int AdcConfigureChannel(Host *host, const char *channel, const char *param, const char *value)
{
    (void)value;
    return adc_index(host, channel) >= 0 ? adc_param(param) : -1;
}

int AdcHelp(Host *host)
{
    char text[1024] = "System monitor measurements:";
    for (int i = 0; i < ADC_COUNT; i++) {
        strcat(text, i ? ", " : " ");
        strcat(text, ADC[i].type);
    }
    strcat(text, "; parameters: AVERAGING, ALARM_LOW, ALARM_HIGH");
    core_report(host->handler, 0, "%s", text);
    return 0;
}
