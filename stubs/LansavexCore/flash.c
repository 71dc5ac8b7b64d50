/*
 * Stand-in for the native LansavexCore library and the JTAG hardware behind it (see lansavex.h).
 * This part: the basic LANSAVEX/SI command interface and, behind it, the FLASH_SPI IP core
 * with one SPI flash chip: a Micron N25Q128 (ID 0x20 0xBA 0x18, 16 MiB, 256-byte pages,
 * 4 KiB sub-sectors, 64 KiB blocks), erased (0xFF) at first. The core works at once: its
 * status reads ready (0xAA) whenever it is asked.
 */
#include <stdlib.h>
#include <string.h>
#include "lansavex.h"

#define FLASH_SIZE (16u << 20)
#define BUFFER_WORDS 4096

typedef struct FlashCore {
    uint32_t buffer[2][BUFFER_WORDS];
    uint32_t crc, crcMatched, byteCount;
    uint8_t *array;
    uint8_t status, registers[256];
    int writeEnabled, fourByte;
} FlashCore;

static FlashCore *flash_core(Host *host)
{
    FlashCore *core = ip_state(host, IP_FLASH, sizeof(FlashCore));
    if (core->array == NULL) {
        core->array = malloc(FLASH_SIZE);
        memset(core->array, 0xFF, FLASH_SIZE);
    }
    return core;
}

/* The CRC the programmer compares: reflected CRC-32 from all ones over every byte read, bytes swapped, inverted. */
static uint32_t crc_update(uint32_t crc, uint8_t value)
{
    crc ^= value;
    for (int bit = 0; bit < 8; bit++)
        crc = (crc & 1) ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
    return crc;
}

static uint8_t buffer_byte(FlashCore *core, int buffer, uint32_t index)
{
    return (uint8_t)(core->buffer[buffer][(index / 4) % BUFFER_WORDS] >> (8 * (index % 4)));
}

static void set_buffer_byte(FlashCore *core, uint32_t index, uint8_t value)
{
    uint32_t *word = &core->buffer[0][(index / 4) % BUFFER_WORDS];
    *word = (*word & ~(0xFFu << (8 * (index % 4)))) | ((uint32_t)value << (8 * (index % 4)));
}

static int is_read_opcode(uint8_t op)
{
    return op == 0x03 || op == 0x0B || op == 0x3B || op == 0x6B || op == 0x13 || op == 0x0C || op == 0x3C || op == 0x6C;
}

static int is_program_opcode(uint8_t op)
{
    return op == 0x02 || op == 0x32 || op == 0x12 || op == 0x34 || op == 0x38;
}

/* A register's value: ID, status, flag status and the rest as written (0 by default). */
static uint8_t read_register(FlashCore *core, uint8_t op, uint32_t index)
{
    static const uint8_t ID[] = { 0x20, 0xBA, 0x18, 0x10, 0x00 };
    if (op == 0x9F)
        return index < sizeof ID ? ID[index] : 0;
    if (op == 0x05)
        return core->status | (core->writeEnabled ? 0x02 : 0);
    if (op == 0x70)
        return 0x80 | (core->fourByte ? 0x01 : 0);
    return core->registers[op];
}

/* An erase takes its address from its data bytes (3 or 4, most significant first) when it carries some. */
static void erase(FlashCore *core, uint32_t address, uint32_t size, uint32_t count, int buffer, uint32_t offset)
{
    if (count >= 3) {
        address = 0;
        for (uint32_t i = 0; i < count && i < 4; i++)
            address = address << 8 | buffer_byte(core, buffer, offset + i);
    }
    address &= ~(size - 1) & (FLASH_SIZE - 1);
    memset(core->array + address, 0xFF, size);
}

/* Runs one flash instruction; data bytes come from (and reads go to) the buffers. */
static void flash_instruction(FlashCore *core, uint8_t op, int isRead, uint32_t address, uint32_t count, int buffer, uint32_t offset)
{
    int enabled = core->writeEnabled;
    if (isRead) {
        for (uint32_t i = 0; i < count; i++) {
            uint8_t value = is_read_opcode(op) ? core->array[(address + i) % FLASH_SIZE] : read_register(core, op, i);
            set_buffer_byte(core, offset + i, value);
            core->crc = crc_update(core->crc, value);
        }
        return;
    }
    core->writeEnabled = 0;
    switch (op) {
    case 0x06: core->writeEnabled = 1; break;
    case 0x04: case 0x98: break;
    case 0xB7: core->fourByte = 1; break;
    case 0xE9: core->fourByte = 0; break;
    case 0xD8: case 0xDC: if (enabled) erase(core, address, 0x10000, count, buffer, offset); break;
    case 0x20: case 0x21: if (enabled) erase(core, address, 0x1000, count, buffer, offset); break;
    case 0xC7: case 0x60: if (enabled) memset(core->array, 0xFF, FLASH_SIZE); break;
    default:
        if (is_program_opcode(op) && enabled) {
            for (uint32_t i = 0; i < count; i++) {
                uint32_t at = (address & ~0xFFu) | ((address + i) & 0xFF);
                core->array[at % FLASH_SIZE] &= buffer_byte(core, buffer, offset + i);
            }
        } else if (count > 0 && enabled) {
            /* write status (0x01) and Micron's configuration registers: read back at opcode + 4 */
            uint8_t read = op == 0x01 ? 0x05 : (op == 0xB1 || op == 0x81 || op == 0x61) ? op + 4 : op;
            if (read == 0x05)
                core->status = buffer_byte(core, buffer, offset) & 0xFC;
            else
                core->registers[read] = buffer_byte(core, buffer, offset);
        } else {
            core->writeEnabled = enabled;
        }
    }
}

/* The 8-word command of the FLASH_SPI core (see SpiFlashCmdBuilder). */
static void flash_command(FlashCore *core, const uint32_t *cmd)
{
    int buffer = (cmd[0] >> 1) & 1;
    if (cmd[0] & 4) {
        core->writeEnabled = 0;
        return;
    }
    uint8_t op = cmd[1] & 0xFF;
    int isRead = (cmd[1] >> 8) & 1;
    int wren = (cmd[1] >> 27) & 1;
    uint32_t address = cmd[2], count = cmd[3], repeat = cmd[5] ? cmd[5] : 1, increment = cmd[6];
    if (isRead)
        core->crc = 0xFFFFFFFFu;
    for (uint32_t r = 0; r < repeat; r++) {
        if (wren)
            flash_instruction(core, 0x06, 0, 0, 0, 0, 0);
        flash_instruction(core, op, isRead, address + r * increment, count, buffer, r * count);
    }
    core->byteCount = count * repeat;
    if (isRead) {
        core->crc = ~__builtin_bswap32(core->crc);
        core->crcMatched = core->crc == cmd[7];
    }
}

static int flash_exchange(Host *host, int command, int words, const uint32_t *send, uint32_t *receive)
{
    FlashCore *core = flash_core(host);
    if (!host->siInitialized) {
        core_error("BasicSi", "The instrument is not initialized");
        return -1;
    }
    if (words < 0 || words > BUFFER_WORDS) {
        core_error("BasicSi", "%d data words out of range", words);
        return -1;
    }
    switch (command) {
    case 0x90:
        if (send == NULL || words < 8)
            return -1;
        flash_command(core, send);
        return 0;
    case 0x91:
        if (receive != NULL && words >= 4) {
            receive[0] = 0xAA;
            receive[1] = core->crcMatched;
            receive[2] = core->crc;
            receive[3] = core->byteCount;
        }
        return 0;
    case 0x92: case 0x93:
        if (send != NULL)
            memcpy(core->buffer[command - 0x92], send, words * sizeof(uint32_t));
        return 0;
    case 0x94: case 0x95:
        if (receive != NULL)
            memcpy(receive, core->buffer[command - 0x94], words * sizeof(uint32_t));
        return 0;
    }
    core_error("BasicSi", "Unknown command 0x%X", command);
    return -1;
}

int BasicSiSendCommand(Host *host, int instrumentIndex, int command)
{
    (void)instrumentIndex;
    return flash_exchange(host, command, 0, NULL, NULL);
}

int BasicSiSendCommandGetStatus(Host *host, int instrumentIndex, int command, uint8_t *statusBusy, int *statusErrorCode)
{
    uint32_t status[4];
    (void)instrumentIndex;
    *statusBusy = 0;
    *statusErrorCode = 0;
    if (flash_exchange(host, command, 4, NULL, status) != 0)
        return -1;
    *statusErrorCode = command == 0x91 ? (int)status[0] : 0;
    return 0;
}

int BasicSiSendCommandData(Host *host, int instrumentIndex, int command, int words, const uint32_t *send, uint32_t *receive)
{
    (void)instrumentIndex;
    return flash_exchange(host, command, words, send, receive);
}

int BasicSiSendCommandDataLong(Host *host, int instrumentIndex, int command, int words, const uint32_t *send)
{
    (void)instrumentIndex;
    return flash_exchange(host, command, words, send, NULL);
}
