/*
 * Stand-in for the native LansavexCore library and the JTAG hardware behind it (see lansavex.h).
 * This part: the core's last error, reporting to the C# side, edition info and the JTAG
 * drivers. Only the null driver "Nul" exists here: a board with no cable to open.
 */
#include <ctype.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "lansavex.h"

static char lastError[512];
static char lastSource[64];

void core_error(const char *source, const char *fmt, ...)
{
    va_list args;
    va_start(args, fmt);
    vsnprintf(lastError, sizeof lastError, fmt, args);
    va_end(args);
    snprintf(lastSource, sizeof lastSource, "%s", source);
}

void core_report(ScanchainHandler *handler, int level, const char *fmt, ...)
{
    char message[1024];
    va_list args;
    if (handler == NULL || handler->callback == NULL)
        return;
    va_start(args, fmt);
    vsnprintf(message, sizeof message, fmt, args);
    va_end(args);
    handler->callback(level, message);
}

/* Copies text into a caller's buffer; returns the size the whole text needs. */
int copy_out(const char *text, char *buffer, int size)
{
    int needed = (int)strlen(text) + 1;
    if (buffer != NULL && size > 0) {
        strncpy(buffer, text, size - 1);
        buffer[size - 1] = '\0';
    }
    return needed;
}

int equals_ignore_case(const char *a, const char *b)
{
    while (*a && *b && toupper((unsigned char)*a) == toupper((unsigned char)*b)) {
        a++;
        b++;
    }
    return *a == '\0' && *b == '\0';
}

void GetUnmanagedExceptionInfo(char *msg, unsigned msgSize, char *src, unsigned srcSize)
{
    copy_out(lastError, msg, (int)msgSize);
    copy_out(lastSource, src, (int)srcSize);
}

void GetEditionInfo(uint8_t *isCustom, uint8_t *isDemo)
{
    *isCustom = 0;
    *isDemo = 0;
}

static const char *NUL_DRIVER = "DriverNul";
static const char *NUL_ID = "NUL0";

int EnumerateDriverDevices(const char *driverName, int maxNamesCount, int *deviceCount, char *names)
{
    if (driverName == NULL || strcmp(driverName, NUL_DRIVER) != 0) {
        core_error("JtagDriver", "Unknown JTAG driver '%s'", driverName ? driverName : "");
        return -1;
    }
    *deviceCount = 1;
    if (maxNamesCount >= 1)
        copy_out(NUL_ID, names, 65);
    return 0;
}

static Driver *new_driver(int tapCount)
{
    Driver *driver = calloc(1, sizeof(Driver));
    driver->open = 1;
    driver->tapCount = tapCount;
    for (int i = 0; i < MAX_TAPS; i++) {
        driver->taps[i].count = 1;
        driver->taps[i].devices[0] = library_find("XC7A35T");
        driver->taps[i].irLengths[0] = driver->taps[i].devices[0]->irLength;
    }
    board_taps(driver);
    return driver;
}

void *CreateDriver(const char *driverName, int tapCount, int paramCount, const char **parameters)
{
    if (driverName == NULL || strcmp(driverName, NUL_DRIVER) != 0) {
        core_error("JtagDriver", "Unknown JTAG driver '%s'", driverName ? driverName : "");
        return NULL;
    }
    if (paramCount > 0 && parameters[0] != NULL && strcmp(parameters[0], NUL_ID) != 0) {
        core_error("JtagDriver", "No device '%s' for driver '%s'", parameters[0], driverName);
        return NULL;
    }
    if (tapCount < 1 || tapCount > MAX_TAPS) {
        core_error("JtagDriver", "TAP count %d out of range 1..%d", tapCount, MAX_TAPS);
        return NULL;
    }
    return new_driver(tapCount);
}

void *CreateDriverNul(void)
{
    return new_driver(1);
}

void *CreateDriverComposite(int driverCount, Driver **drivers)
{
    int taps = 1;
    for (int i = 0; i < driverCount; i++) {
        if (drivers[i] == NULL || !drivers[i]->open) {
            core_error("JtagDriver", "Composite driver: driver %d is not open", i);
            return NULL;
        }
        for (int j = 0; j < i; j++) {
            if (drivers[j] == drivers[i]) {
                core_error("JtagDriver", "Composite driver: ambiguity of JTAG drivers (%d and %d)", j, i);
                return NULL;
            }
        }
        taps += drivers[i]->tapCount - 1;
    }
    Driver *composite = new_driver(taps < MAX_TAPS ? taps : MAX_TAPS);
    composite->subCount = driverCount;
    composite->subs = calloc(driverCount, sizeof(Driver *));
    memcpy(composite->subs, drivers, driverCount * sizeof(Driver *));
    return composite;
}

/* A driver is kept after disposal, closed, as handles made on it may still point at it. */
void DisposeDriver(Driver *driver)
{
    if (driver != NULL)
        driver->open = 0;
}

int driver_is_open(const Driver *driver)
{
    if (driver == NULL || !driver->open)
        return 0;
    for (int i = 0; i < driver->subCount; i++)
        if (!driver_is_open(driver->subs[i]))
            return 0;
    return 1;
}

void RegisterReporterCallback(ScanchainHandler *handler, ReporterCallback callback)
{
    if (handler != NULL)
        handler->callback = callback;
}

void UnregisterReporterCallback(ScanchainHandler *handler)
{
    if (handler != NULL)
        handler->callback = NULL;
}
