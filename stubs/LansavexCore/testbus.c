/*
 * Stand-in for the native LansavexCore library and the JTAG hardware behind it (see lansavex.h).
 * This part: a small device library, scan chains as a Testbus describes them, the JTAG
 * manager, the chain check and the autodetection. Each TAP of the board answers with the
 * chain last described on it (one XC7A35T until then); the check fails once the driver
 * behind the TAP is closed. The setting LANSAVEX_BOARD names the devices on each TAP
 * instead (chains separated by ';', devices by ','): the TAPs then hold that board, a
 * description does not replace it, and the check compares the described chain with it.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "lansavex.h"

static const DeviceDef LIBRARY[] = {
    { "XC7A15T", 6, 0x0362D093, 1, { 0 } },
    { "XC7A35T", 6, 0x0362D093, 1, { 0 } },
    { "XC7A50T", 6, 0x0362C093, 1, { 0 } },
    { "XC7K325T", 6, 0x03651093, 1, { 0 } },
    { "EP4CE22", 10, 0x020F30DD, 1, { 0 } },
    { "LCMXO2_1200HC", 8, 0x012BA043, 1, { 0 } },
    { "ARM_DAP", 4, 0x5BA00477, 0, { 0 } },
    { "XCZU3EG", 12, 0x04710093, 1, { "ARM_DAP", "XCZU3EG", 0 } },
};
#define LIBRARY_SIZE (int)(sizeof LIBRARY / sizeof LIBRARY[0])

static char libraryPattern[256];
static int hostGlobalId;

const DeviceDef *library_find(const char *name)
{
    for (int i = 0; name != NULL && i < LIBRARY_SIZE; i++)
        if (equals_ignore_case(LIBRARY[i].name, name))
            return &LIBRARY[i];
    return NULL;
}

void DeviceLibraryInit(const char *pattern)
{
    snprintf(libraryPattern, sizeof libraryPattern, "%s", pattern ? pattern : "");
}

void SetLansavexHostGlobals(int cpId, const int *cpIds, int cpIdsLength)
{
    hostGlobalId = cpId;
    (void)cpIds;
    (void)cpIdsLength;
}

void DeviceLibraryCheckDeviceExists(const char *name, uint8_t *exists)
{
    *exists = library_find(name) != NULL;
}

void DeviceLibraryCheckDeviceSoc(const char *name, uint8_t *isSoc)
{
    const DeviceDef *def = library_find(name);
    *isSoc = def != NULL && def->socTaps[0] != NULL;
}

static int common_prefix(const char *a, const char *b)
{
    int n = 0;
    while (a[n] && b[n] && toupper((unsigned char)a[n]) == toupper((unsigned char)b[n]))
        n++;
    return n;
}

static int contains_ignore_case(const char *text, const char *part)
{
    for (; *text; text++)
        if (common_prefix(text, part) == (int)strlen(part))
            return 1;
    return 0;
}

/* Names that contain the given one, or share its first four characters. */
int DeviceLibraryFindSimilarDevices(const char *name, char *buffer, int size)
{
    char text[1024] = "";
    int found = 0;
    for (int i = 0; i < LIBRARY_SIZE; i++) {
        if (*name && (contains_ignore_case(LIBRARY[i].name, name) || common_prefix(LIBRARY[i].name, name) >= 4)) {
            strcat(text, found++ ? ", " : ". Similar devices: ");
            strcat(text, LIBRARY[i].name);
        }
    }
    return copy_out(found ? text : ". No similar devices in the library", buffer, size);
}

static void tap_add(TapChain *chain, const DeviceDef *def)
{
    if (def != NULL && chain->count < MAX_CHAIN) {
        chain->devices[chain->count] = def;
        chain->irLengths[chain->count++] = def->irLength;
    }
}

/* The TAPs hold the board that LANSAVEX_BOARD names, when it is set; an FPGA-SoC brings its TAPs. */
void board_taps(Driver *driver)
{
    const char *board = getenv("LANSAVEX_BOARD");
    char text[1024], *rest = text, *chain;
    TapChain *taps = driver->taps;
    if (board == NULL)
        return;
    driver->fixedBoard = 1;
    snprintf(text, sizeof text, "%s", board);
    memset(taps, 0, MAX_TAPS * sizeof *taps);
    for (int t = 0; t < MAX_TAPS && (chain = strsep(&rest, ";")) != NULL; t++) {
        for (char *name; (name = strsep(&chain, ",")) != NULL;) {
            const DeviceDef *def = library_find(name);
            for (int i = 0; def != NULL && i < 3 && def->socTaps[i] != NULL; i++)
                tap_add(&taps[t], library_find(def->socTaps[i]));
            if (def != NULL && def->socTaps[0] == NULL)
                tap_add(&taps[t], def);
        }
    }
}

Scanchain *CreateScanchain(void)
{
    return calloc(1, sizeof(Scanchain));
}

/* Kept: instruments may still hold the chain. */
void DisposeScanchain(Scanchain *scanchain)
{
    (void)scanchain;
}

static ChainDevice *add_device(Scanchain *scanchain, const char *name, const DeviceDef *def, int irLength)
{
    if (scanchain->count >= MAX_CHAIN) {
        core_error("Scanchain", "Too many devices in the scan chain");
        return NULL;
    }
    ChainDevice *device = &scanchain->devices[scanchain->count++];
    snprintf(device->name, sizeof device->name, "%s", name);
    device->def = def;
    device->irLength = irLength;
    board_device_init(device);
    return device;
}

void ScanchainAddDeviceByName(Scanchain *scanchain, const char *name)
{
    const DeviceDef *def = library_find(name);
    if (def == NULL) {
        core_error("DeviceLibrary", "Unknown device '%s'", name);
        return;
    }
    add_device(scanchain, def->name, def, def->irLength);
}

void ScanchainAddDeviceByIrLength(Scanchain *scanchain, int length)
{
    char name[16];
    snprintf(name, sizeof name, "%d", length);
    add_device(scanchain, name, NULL, length);
}

void ScanchainAddSocDeviceByName(Scanchain *scanchain, const char *name, int *embeddedTapCount, uint8_t *isSocTap)
{
    const DeviceDef *def = library_find(name);
    *embeddedTapCount = 0;
    *isSocTap = 0;
    if (def == NULL) {
        core_error("DeviceLibrary", "Unknown device '%s'", name);
        return;
    }
    for (int i = 0; i < 3 && def->socTaps[i] != NULL; i++) {
        const DeviceDef *tap = library_find(def->socTaps[i]);
        add_device(scanchain, tap->name, tap, tap->irLength);
        (*embeddedTapCount)++;
    }
}

int ScanchainGetDeviceCount(Scanchain *scanchain)
{
    return scanchain->count;
}

static ChainDevice *chain_device(Scanchain *scanchain, int index)
{
    if (scanchain == NULL || index < 0 || index >= scanchain->count) {
        core_error("Scanchain", "Device index %d out of range", index);
        return NULL;
    }
    return &scanchain->devices[index];
}

int ScanchainDeviceGetName(Scanchain *scanchain, int deviceIdx, char *buffer, int size)
{
    ChainDevice *device = chain_device(scanchain, deviceIdx);
    return device ? copy_out(device->name, buffer, size) : -1;
}

uint8_t ScanchainDeviceIsInstrumentCapable(Scanchain *scanchain, int deviceIdx)
{
    ChainDevice *device = chain_device(scanchain, deviceIdx);
    return device != NULL && device->def != NULL && device->def->hasPins;
}

void ScanchainDeviceSetStaticValue(Scanchain *scanchain, int deviceIdx, int cellIdx, int value)
{
    ChainDevice *device = chain_device(scanchain, deviceIdx);
    if (device == NULL || cellIdx < 0 || cellIdx >= board_cell_count(device)) {
        core_error("Scanchain", "Cell %d out of range", cellIdx);
        return;
    }
    device->statics[cellIdx] = value ? 1 : 0;
    board_settle(device);
}

JtagManager *CreateJtagManager(void)
{
    return calloc(1, sizeof(JtagManager));
}

void DisposeJtagManager(JtagManager *manager)
{
    (void)manager;
}

void JtagManagerAddDriverTap(JtagManager *manager, Driver *driver, int driverTapIndex)
{
    if (manager->tapCount < MAX_TAPS) {
        manager->drivers[manager->tapCount] = driver;
        manager->driverTaps[manager->tapCount++] = driverTapIndex;
    }
}

Driver *driver_of(JtagManager *manager, int tap, int *driverTap)
{
    if (manager == NULL || tap < 0 || tap >= manager->tapCount)
        return NULL;
    *driverTap = manager->driverTaps[tap];
    return manager->drivers[tap];
}

void *CreateJtagLink(Driver *driver, int tapNr)
{
    int *link = malloc(2 * sizeof(int));
    link[0] = driver != NULL;
    link[1] = tapNr;
    return link;
}

void DisposeJtagLink(void *link)
{
    free(link);
}

Checker *CreateTestbusChecker(Scanchain *scanchain, JtagManager *manager, int tapIndex)
{
    Checker *checker = calloc(1, sizeof(Checker));
    checker->scanchain = scanchain;
    checker->manager = manager;
    checker->tapIndex = tapIndex;
    int driverTap;
    Driver *driver = driver_of(manager, tapIndex, &driverTap);
    if (driver != NULL && scanchain->count > 0 && !driver->fixedBoard) {
        TapChain *chain = &driver->taps[driverTap];
        chain->count = scanchain->count;
        for (int i = 0; i < scanchain->count; i++) {
            chain->devices[i] = scanchain->devices[i].def;
            chain->irLengths[i] = scanchain->devices[i].irLength;
        }
    }
    return checker;
}

void DisposeTestbusChecker(Checker *checker)
{
    free(checker);
}

static Driver *open_driver(Checker *checker, int *driverTap)
{
    Driver *driver = driver_of(checker->manager, checker->tapIndex, driverTap);
    if (!driver_is_open(driver)) {
        snprintf(checker->failure, sizeof checker->failure,
                 "TAP %d: no response on TDO, the JTAG driver is closed", checker->tapIndex);
        core_error("TestbusChecker", "%s", checker->failure);
        return NULL;
    }
    return driver;
}

/* The described chain against the board's: device count, IR lengths, IDCODEs (version bits left out). */
uint8_t TestbusCheck(Checker *checker, int tckFrequency)
{
    int driverTap;
    (void)tckFrequency;
    checker->failure[0] = '\0';
    Driver *driver = open_driver(checker, &driverTap);
    if (driver == NULL || !driver->fixedBoard)
        return driver != NULL;
    const TapChain *board = &driver->taps[driverTap];
    const Scanchain *described = checker->scanchain;
    if (described->count != board->count)
        snprintf(checker->failure, sizeof checker->failure, "TAP %d: %d devices described, %d found",
                 checker->tapIndex, described->count, board->count);
    for (int i = 0; !checker->failure[0] && i < described->count; i++) {
        const ChainDevice *device = &described->devices[i];
        if (device->irLength != board->irLengths[i])
            snprintf(checker->failure, sizeof checker->failure, "TAP %d: device %d (%s): IR length %d described, %d found",
                     checker->tapIndex, i, device->name, device->irLength, board->irLengths[i]);
        else if (device->def != NULL && ((device->def->idcode ^ board->devices[i]->idcode) & 0x0FFFFFFF) != 0)
            snprintf(checker->failure, sizeof checker->failure, "TAP %d: device %d (%s): IDCODE 0x%08X described, 0x%08X (%s) found",
                     checker->tapIndex, i, device->name, device->def->idcode, board->devices[i]->idcode, board->devices[i]->name);
    }
    return !checker->failure[0];
}

int TestbusGetFailureInfoText(Checker *checker, char *buffer, int size)
{
    return copy_out(checker->failure, buffer, size);
}

int TestbusAutodetect(Checker *checker, int tckFrequency)
{
    int driverTap;
    (void)tckFrequency;
    Driver *driver = open_driver(checker, &driverTap);
    if (driver == NULL)
        return -1;
    checker->detected = driver->taps[driverTap];
    return checker->detected.count;
}

void TestbusAutodetectGetDeviceCount(Checker *checker, int *deviceCount)
{
    *deviceCount = checker->detected.count;
}

void TestbusAutodetectGetDeviceIdcode(Checker *checker, int index, uint32_t *idcode)
{
    const DeviceDef *def = index >= 0 && index < checker->detected.count ? checker->detected.devices[index] : NULL;
    *idcode = def != NULL ? def->idcode : 0;
}

/* The library's devices with the same IDCODE, version bits left out. */
int TestbusAutodetectGetGuessedDevicesNames(Checker *checker, int index, char *buffer, int size)
{
    uint32_t idcode;
    char names[512] = "";
    TestbusAutodetectGetDeviceIdcode(checker, index, &idcode);
    for (int i = 0; idcode != 0 && i < LIBRARY_SIZE; i++) {
        if (((LIBRARY[i].idcode ^ idcode) & 0x0FFFFFFF) == 0) {
            if (names[0])
                strcat(names, ",");
            strcat(names, LIBRARY[i].name);
        }
    }
    return names[0] ? copy_out(names, buffer, size) : -1;
}
