/*
 * Stand-in for the native LansavexCore library and the JTAG hardware behind it (see lansavex.h).
 * This part: the BER tester (BERT) and the memory interconnect and margin tester.
 *   BERT: 10 Gb/s lanes; each receiver lane is cabled to the transmitter lane of the same name
 *   (e.g. GTX:0 of U1 to GTX:0 of U2). Bits count for the time waited; a receiver whose lane
 *   transmits nothing, or checks another PATTERN than its transmitter sends, counts errors.
 *   The eye scan (32x32 points) of a good link is open: no errors in the middle, more towards
 *   the edges; checking another pattern narrows it, and with no transmitter it is nearly closed.
 *   Memory: 32-bit data bus, calibration passes, the interconnect test passes, the margin
 *   scan (64 phase points) passes in a window around the middle of each bit.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "lansavex.h"

#define LANES 32
#define EYE 32
#define EYE_MAX 100
#define BITS_PER_MS 10000000LL

typedef struct Lane {
    char id[32];
    int tx, rx;
    char txPattern[32], rxPattern[32];
    long long activatedAt;
} Lane;

typedef struct Bert {
    int count;
    Lane lanes[LANES];
} Bert;

static long long bertClockMs;

static Bert *bert(Host *host)
{
    return ip_state(host, IP_BERT, sizeof(Bert));
}

static Lane *lane(Host *host, const char *id, int create)
{
    Bert *b = bert(host);
    for (int i = 0; i < b->count; i++)
        if (strcmp(b->lanes[i].id, id) == 0)
            return &b->lanes[i];
    if (!create || b->count >= LANES) {
        core_error("Bert", "Unknown transceiver %s", id);
        return NULL;
    }
    Lane *l = &b->lanes[b->count++];
    memset(l, 0, sizeof *l);
    snprintf(l->id, sizeof l->id, "%s", id);
    strcpy(l->txPattern, "PRBS31");
    strcpy(l->rxPattern, "PRBS31");
    return l;
}

int BertInit(Host *host, int count, const char **ids)
{
    for (int i = 0; i < count; i++)
        if (lane(host, ids[i], 1) == NULL)
            return -1;
    return 0;
}

int BertReset(Host *host)
{
    bert(host)->count = 0;
    return 0;
}

int BertWait(Host *host, int timeoutMilliseconds)
{
    (void)host;
    bertClockMs += timeoutMilliseconds > 0 ? timeoutMilliseconds : 0;
    return 0;
}

/* Options read "{lane}:{TX|RX|...}#{name}"; PATTERN sets what a lane sends or checks. */
int BertSetOption(Host *host, const char *option, const char *value)
{
    char id[32];
    const char *hash = strchr(option, '#');
    const char *colon = hash ? hash : option;
    while (colon > option && *colon != ':')
        colon--;
    if (hash == NULL || colon == option) {
        core_error("Bert", "Malformed option %s", option);
        return -1;
    }
    snprintf(id, sizeof id, "%.*s", (int)(colon - option), option);
    Lane *l = lane(host, id, 0);
    if (l == NULL)
        return -1;
    if (equals_ignore_case(hash + 1, "PATTERN")) {
        if (strstr(colon, ":TX") == colon || strstr(colon, ":BERTTX") == colon || strstr(colon, ":TR") == colon)
            snprintf(l->txPattern, sizeof l->txPattern, "%s", value);
        if (strstr(colon, ":RX") == colon || strstr(colon, ":BERTRX") == colon || strstr(colon, ":TR") == colon)
            snprintf(l->rxPattern, sizeof l->rxPattern, "%s", value);
    }
    return 0;
}

int BertApply(Host *host) { (void)host; return 0; }

int BertActivate(Host *host, int count, const char **ids)
{
    for (int i = 0; i < count; i++) {
        Lane *l = lane(host, ids[i], 0);
        if (l == NULL)
            return -1;
        l->rx = 1;
        l->activatedAt = bertClockMs;
    }
    return 0;
}

int BertStart(Host *host, int count, const char **ids)
{
    for (int i = 0; i < count; i++) {
        Lane *l = lane(host, ids[i], 0);
        if (l == NULL)
            return -1;
        l->tx = 1;
    }
    return 0;
}

/* The transmitter lane of the same name on this scan chain, if any sends. */
static Lane *transmitter(Host *host, const char *id)
{
    Scanchain *scanchain = host->handler->scanchains[host->scanchainIndex];
    for (int d = 0; d < scanchain->count; d++) {
        Bert *b = scanchain->devices[d].ip[IP_BERT];
        for (int i = 0; b != NULL && i < b->count; i++)
            if (b->lanes[i].tx && strcmp(b->lanes[i].id, id) == 0)
                return &b->lanes[i];
    }
    return NULL;
}

int BertGetResult(Host *host, const char *rxId, long long *errors, long long *received)
{
    Lane *rx = lane(host, rxId, 0);
    if (rx == NULL || !rx->rx)
        return -1;
    Lane *tx = transmitter(host, rxId);
    *received = (bertClockMs - rx->activatedAt) * BITS_PER_MS;
    *errors = tx == NULL ? *received : strcmp(tx->txPattern, rx->rxPattern) ? *received / 2 : 0;
    return 0;
}

int BertEyeInfo(Host *host, int *width, int *height, int32_t *isBertEye)
{
    (void)host;
    *width = EYE;
    *height = EYE;
    *isBertEye = 1;
    return 0;
}

int BertEyeStart(Host *host, const char *rxId) { return lane(host, rxId, 0) ? 0 : -1; }
int BertEyeWait(Host *host, const char *rxId, int timeout) { (void)timeout; return lane(host, rxId, 0) ? 0 : -1; }

/* points[x * EYE + y]: errors grow with the distance from the eye's centre, past a diamond
   whose size follows the link as BertGetResult counts it. */
int BertEyeFetch(Host *host, const char *rxId, uint32_t *maxPointValue, uint32_t *points)
{
    Lane *rx = lane(host, rxId, 0);
    if (rx == NULL)
        return -1;
    Lane *tx = transmitter(host, rxId);
    double open = tx == NULL ? 0.05 : strcmp(tx->txPattern, rx->rxPattern) ? 0.2 : 0.6;
    *maxPointValue = EYE_MAX;
    for (int x = 0; x < EYE; x++) {
        for (int y = 0; y < EYE; y++) {
            double d = abs(2 * x - (EYE - 1)) / (double)(EYE - 1) + abs(2 * y - (EYE - 1)) / (double)(EYE - 1);
            double e = (d - open) / open * EYE_MAX;
            points[x * EYE + y] = e <= 0 ? 0 : e >= EYE_MAX ? EYE_MAX : (uint32_t)e;
        }
    }
    return 0;
}

/* ---- memory tester ---- */

#define DATA_BITS 32
#define PHASES 64

void MemTestQueryMemoryInfo(Host *host, int index, int *dataBusWidth, int *addressBusWidth, int *addressBusWidthFull)
{
    (void)host; (void)index;
    *dataBusWidth = DATA_BITS;
    *addressBusWidth = 16;
    *addressBusWidthFull = 17;
}

void MemTestQueryMemoryTestInfo(Host *host, int index, int *testSpeedPs)
{
    (void)host; (void)index;
    *testSpeedPs = 1250;
}

void MemTestQueryMarginTestInfo(Host *host, int index, int *phaseOffsetPointsCount, int *voltageOffsetPointsCount)
{
    (void)host; (void)index;
    *phaseOffsetPointsCount = PHASES;
    *voltageOffsetPointsCount = 1;
}

void MemTestSetDumpPatternsOptions(Host *host, int index, int dumpPatterns, int dumpMappedPatterns)
{
    (void)host; (void)index; (void)dumpPatterns; (void)dumpMappedPatterns;
}

int MemTestRunInterconnect(Host *host, int index, int algorithmType, uint8_t *testResult)
{
    (void)index; (void)algorithmType;
    *testResult = host->siInitialized != 0;
    return 0;
}

/* points[bit * PHASES + phase]: 0 (pass) inside each bit's window, errors outside. */
int MemTestRunMarginTest(Host *host, int index, int *points, int iterations)
{
    (void)host; (void)index;
    for (int bit = 0; bit < DATA_BITS; bit++) {
        int centre = PHASES / 2 + (bit / 8) * 2 - 3 + bit % 3;
        int half = 14 + bit % 4;
        for (int phase = 0; phase < PHASES; phase++) {
            int distance = abs(phase - centre) - half;
            points[bit * PHASES + phase] = distance <= 0 ? 0 : distance * iterations / 8;
        }
    }
    return 0;
}

int32_t MemTestRetrieveCalibrationInfo(Host *host, int index, uint8_t retrieveMargins)
{
    (void)host; (void)index; (void)retrieveMargins;
    return 1;
}

void MemTestGetCalibrationResults(Host *host, int index, uint8_t *success, uint8_t *diagAvailable, char *failedStage,
                                  uint8_t *suspectedCtrl, uint32_t *suspectedAddress, uint64_t *suspectedData, uint32_t *suspectedDqs)
{
    (void)host; (void)index;
    *success = 1;
    *diagAvailable = 0;
    *failedStage = 'S';
    *suspectedCtrl = 0;
    *suspectedAddress = 0;
    *suspectedData = 0;
    *suspectedDqs = 0;
}

void MemTestGetCalibrationResultsRaw(Host *host, int index, uint64_t *statusMsb, uint64_t *statusLsb,
                                     uint64_t *stageMsb, uint64_t *stageLsb, uint64_t *bytegroupMsb, uint64_t *bytegroupLsb)
{
    (void)host; (void)index;
    *statusMsb = *statusLsb = *stageMsb = *stageLsb = *bytegroupMsb = *bytegroupLsb = 0;
}
