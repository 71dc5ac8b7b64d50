/*
 * Stand-in for the native LansavexCore library and the JTAG hardware behind it (see lansavex.h).
 * This part: the Ethernet basic tester and the Ethernet stress (real-time) tester.
 *   Basic tester: what a PHY sends arrives at the PHY its test connection names (itself for
 *   "A->A"); towards "PC" a request packet comes back to the sender as the PC's reply, the
 *   addresses swapped. PHY registers: a Micrel KSZ9031-like register file (ID 0x0022:0x1622);
 *   setting the power-down bit (0x0800) of register 0 takes the link down.
 *   Stress tester: the frames sent arrive at the instrument it was started with, at the link
 *   speed; MDIO reaches one PHY at address 0 whose reset bit clears itself and whose status
 *   shows the link up unless powered down.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include "lansavex.h"

#define PHYS 8
#define TEXT 4096

typedef struct Phy {
    char name[32];
    int defined, speed, phyAddress;
    char destination[32];
    uint16_t registers[32];
    char received[TEXT];
} Phy;

typedef struct Ethernet {
    Phy phys[PHYS];
} Ethernet;

static void phy_reset(uint16_t *registers)
{
    memset(registers, 0, 32 * sizeof(uint16_t));
    registers[0] = 0x1140;
    registers[1] = 0x796D;
    registers[2] = 0x0022;
    registers[3] = 0x1622;
}

static void phy_write(uint16_t *registers, int address, uint32_t value, uint32_t mask)
{
    registers[address] = (uint16_t)((registers[address] & ~mask) | (value & mask));
    if (address == 0 && (registers[0] & 0x8000))
        phy_reset(registers);
    registers[0] &= ~0x0200;
    registers[1] = (registers[0] & 0x0800) ? (registers[1] & ~0x0024) : (registers[1] | 0x0024);
}

static int link_up(const uint16_t *registers)
{
    return (registers[1] & 0x0004) != 0;
}

static Phy *find_phy(Host *host, const char *name, int create)
{
    Ethernet *eth = ip_state(host, IP_ETHERNET, sizeof(Ethernet));
    Phy *free = NULL;
    for (int i = 0; i < PHYS; i++) {
        if (eth->phys[i].defined && equals_ignore_case(eth->phys[i].name, name))
            return &eth->phys[i];
        if (!eth->phys[i].defined && free == NULL)
            free = &eth->phys[i];
    }
    if (!create || free == NULL) {
        core_error("Ethernet", "Unknown PHY '%s'", name);
        return NULL;
    }
    snprintf(free->name, sizeof free->name, "%s", name);
    free->defined = 1;
    phy_reset(free->registers);
    return free;
}

int EthernetDefinePHY(Host *host, const char *name, const char *type, const int *txCells, const int *rxCells, const int *ctrlCells)
{
    (void)txCells; (void)rxCells; (void)ctrlCells;
    if (strcmp(type, "MII") && strcmp(type, "RMII") && strcmp(type, "GMII") && strcmp(type, "RGMII")) {
        core_error("Ethernet", "Unknown PHY type '%s'", type);
        return -1;
    }
    return find_phy(host, name, 1) ? 0 : -1;
}

int EthernetTestInit(Host *host, const char *txName, const char *rxName)
{
    Phy *tx = find_phy(host, txName, 0);
    if (tx == NULL || (strcmp(rxName, "PC") && find_phy(host, rxName, 0) == NULL))
        return -1;
    snprintf(tx->destination, sizeof tx->destination, "%s", rxName);
    return 0;
}

int EthernetActivate(Host *host) { (void)host; return 0; }
int EthernetBIST(Host *host) { (void)host; return 0; }
int EthernetApplyOptions(Host *host, const char *name) { return find_phy(host, name, 0) ? 0 : -1; }
int EthernetReadbackPacket(Host *host, const char *name) { return find_phy(host, name, 0) ? 0 : -1; }

int EthernetSetOption(Host *host, const char *name, const char *option, int value)
{
    Phy *phy = find_phy(host, name, 0);
    if (phy == NULL)
        return -1;
    if (equals_ignore_case(option, "SPEED")) {
        if (value != 10 && value != 100 && value != 1000) {
            core_error("Ethernet", "Unsupported speed %d", value);
            return -1;
        }
        phy->speed = value;
    } else if (equals_ignore_case(option, "PhyAddr")) {
        phy->phyAddress = value;
    }
    return 0;
}

/* Empties the receiver; fails while the link is down. */
int EthernetReceiveData(Host *host, const char *name)
{
    Phy *phy = find_phy(host, name, 0);
    if (phy == NULL)
        return -1;
    phy->received[0] = '\0';
    if (!link_up(phy->registers)) {
        core_error("Ethernet", "PHY %s: link is down", name);
        return -1;
    }
    return 0;
}

static void upper(char *text)
{
    for (; *text; text++)
        if (*text >= 'a' && *text <= 'z')
            *text -= 32;
}

static int deliver(Host *host, const char *txName, const char *text)
{
    Phy *tx = find_phy(host, txName, 0);
    if (tx == NULL)
        return -1;
    Phy *rx = strcmp(tx->destination, "PC") ? find_phy(host, tx->destination, 0) : NULL;
    if (rx != NULL && link_up(tx->registers) && link_up(rx->registers)) {
        snprintf(rx->received, TEXT, "%s", text);
        upper(rx->received);
    }
    return 0;
}

int EthernetSendRawData(Host *host, const char *name, const char *rawData)
{
    const char *preamble = "55555555555555D5";
    size_t n = strlen(preamble);
    return deliver(host, name, strncmp(rawData, preamble, n) == 0 ? rawData + n : rawData);
}

int EthernetSendFrame(Host *host, const char *name, const char *macDest, const char *macSource, const char *etherType, const char *payload)
{
    char frame[TEXT];
    snprintf(frame, sizeof frame, "%s%s%s%s", macDest, macSource, etherType, payload);
    return deliver(host, name, frame);
}

static void packet_text(char *text, int type, const char *macDest, const char *macSource, const char *ipDest, const char *ipSource, const char *extra)
{
    snprintf(text, TEXT, "%d|%s|%s|%s|%s|%s", type, macDest, macSource, ipDest, ipSource, extra ? extra : "");
    upper(text);
}

/* Packet types: 1 ARP request, 2 ARP reply, 3 ping request, 4 ping reply. */
int EthernetSendPacket(Host *host, const char *name, int type, const char *macDest, const char *macSource, const char *ipDest, const char *ipSource, const char *extra)
{
    char text[TEXT];
    Phy *tx = find_phy(host, name, 0);
    if (tx == NULL || type < 1 || type > 4)
        return -1;
    if (strcmp(tx->destination, "PC") == 0) {
        if (type == 1 || type == 3) {
            packet_text(text, type + 1, macSource, macDest, ipSource, ipDest, extra);
            if (link_up(tx->registers))
                snprintf(tx->received, TEXT, "%s", text);
        }
        return 0;
    }
    packet_text(text, type, macDest, macSource, ipDest, ipSource, extra);
    return deliver(host, name, text);
}

static int hex_value(char c)
{
    return c >= '0' && c <= '9' ? c - '0' : c >= 'A' && c <= 'F' ? c - 'A' + 10 : c >= 'a' && c <= 'f' ? c - 'a' + 10 : 0;
}

/* 0 when the received text equals the expected one; from maskFrom on, hex digits are compared
   under the mask (an empty mask compares them all). */
static int compare_masked(const char *received, const char *expected, const char *mask, size_t maskFrom)
{
    size_t length = strlen(expected), maskLength = mask != NULL ? strlen(mask) : 0;
    if (strlen(received) != length)
        return -1;
    for (size_t i = 0; i < length; i++) {
        if (i >= maskFrom && i - maskFrom < maskLength) {
            int m = hex_value(mask[i - maskFrom]);
            if ((hex_value(received[i]) & m) != (hex_value(expected[i]) & m))
                return -1;
        } else if (toupper((unsigned char)received[i]) != toupper((unsigned char)expected[i])) {
            return -1;
        }
    }
    return 0;
}

int EthernetVerifyReceivedData(Host *host, const char *name, const char *rawData, const char *mask)
{
    Phy *phy = find_phy(host, name, 0);
    return phy != NULL ? compare_masked(phy->received, rawData, mask, 0) : -1;
}

int EthernetVerifyReceivedFrame(Host *host, const char *name, const char *macDest, const char *macSource, const char *etherType, const char *payload, const char *mask)
{
    char frame[TEXT];
    Phy *phy = find_phy(host, name, 0);
    snprintf(frame, sizeof frame, "%s%s%s%s", macDest, macSource, etherType, payload);
    return phy != NULL ? compare_masked(phy->received, frame, mask, strlen(macDest) + strlen(macSource) + strlen(etherType)) : -1;
}

int EthernetVerifyReceivedPacket(Host *host, const char *name, int type, const char *macDest, const char *macSource, const char *ipDest, const char *ipSource, const char *extra, const char *mask)
{
    char text[TEXT];
    Phy *phy = find_phy(host, name, 0);
    packet_text(text, type, macDest, macSource, ipDest, ipSource, extra);
    return phy != NULL ? compare_masked(phy->received, text, mask, strlen(text) - strlen(extra ? extra : "")) : -1;
}

int EthernetWriteRegister(Host *host, const char *name, int address, int value, int mask)
{
    Phy *phy = find_phy(host, name, 0);
    if (phy == NULL || address < 0 || address > 31)
        return -1;
    phy_write(phy->registers, address, (uint32_t)value, (uint32_t)mask);
    return 0;
}

int EthernetReadRegister(Host *host, const char *name, int address, uint32_t *value)
{
    Phy *phy = find_phy(host, name, 0);
    if (phy == NULL || address < 0 || address > 31)
        return -1;
    *value = phy->registers[address];
    return 0;
}

/* ---- stress (real-time) tester ---- */

typedef struct Stress {
    int initialized, speed, listening;
    uint16_t registers[32];
    /* transmitter */
    struct Stress *target;
    double started, duration;
    uint32_t frames, corrupt;
    /* receiver */
    uint32_t received, errors;
} Stress;

static double now_seconds(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static Stress *stress(Host *host)
{
    Stress *s = ip_state(host, IP_STRESS, sizeof(Stress));
    if (!s->initialized) {
        phy_reset(s->registers);
        s->speed = 100;
        s->initialized = 1;
    }
    return s;
}

/* Frames of the transmission so far land in the receiver. */
static void progress(Stress *tx)
{
    if (tx->target == NULL)
        return;
    double share = tx->duration <= 0 ? 1 : (now_seconds() - tx->started) / tx->duration;
    uint32_t due = share >= 1 ? tx->frames : (uint32_t)(tx->frames * share);
    uint32_t arrived = tx->target->received;
    if (due > arrived) {
        tx->target->received = due;
        tx->target->errors = tx->corrupt ? due : 0;
    }
}

int EthernetRealTimeInit(Host *host)
{
    stress(host);
    return 0;
}

int EthernetRealTimeReset(Host *host, int index)
{
    Stress *s = stress(host);
    (void)index;
    s->target = NULL;
    s->listening = 0;
    s->received = s->errors = s->frames = 0;
    return 0;
}

int EthernetRealTimeSetLinkSpeed(Host *host, int index, int mbps)
{
    (void)index;
    if (mbps != 10 && mbps != 100 && mbps != 1000) {
        core_error("EthernetStress", "Unsupported link speed %d", mbps);
        return -1;
    }
    stress(host)->speed = mbps;
    return 0;
}

int EthernetRealTimeStartRx(Host *host, int index)
{
    Stress *s = stress(host);
    (void)index;
    s->listening = 1;
    s->received = s->errors = 0;
    return 0;
}

/* Frames reach the linked instrument while both links are up and it listens; at another
   link speed they arrive corrupted. */
int EthernetRealTimeStartTx(Host *host, int index, uint32_t frameCount, uint32_t frameSize)
{
    Stress *tx = stress(host);
    Stress *rx = device_state(ip_peer(host), IP_STRESS, sizeof(Stress));
    (void)index;
    if (!rx->initialized)
        rx = tx;
    tx->frames = frameCount;
    tx->started = now_seconds();
    tx->duration = (double)frameCount * (frameSize + 38) * 8 / (tx->speed * 1e6);
    tx->target = rx->listening && link_up(tx->registers) && link_up(rx->registers) ? rx : NULL;
    tx->corrupt = rx->speed != tx->speed;
    return 0;
}

uint8_t EthernetRealTimePollStatus(Host *host, int index)
{
    Stress *tx = stress(host);
    (void)index;
    progress(tx);
    return now_seconds() - tx->started >= tx->duration;
}

int EthernetRealTimeGetResults(Host *host, int index, uint32_t *received, uint32_t *errors)
{
    Stress *rx = stress(host);
    Stress *peer = device_state(ip_peer(host), IP_STRESS, sizeof(Stress));
    (void)index;
    progress(peer);
    progress(rx);
    *received = rx->received;
    *errors = rx->errors;
    return 0;
}

int EthernetRealTimeMdioWrite(Host *host, int index, int phyAddress, int regAddress, uint32_t value, uint32_t mask)
{
    (void)index;
    if (regAddress < 0 || regAddress > 31)
        return -1;
    if (phyAddress == 0)
        phy_write(stress(host)->registers, regAddress, value, mask);
    return 0;
}

int EthernetRealTimeMdioRead(Host *host, int index, int phyAddress, int regAddress, uint32_t *value)
{
    (void)index;
    if (regAddress < 0 || regAddress > 31)
        return -1;
    *value = phyAddress == 0 ? stress(host)->registers[regAddress] : 0xFFFF;
    return 0;
}
