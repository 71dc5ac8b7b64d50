/*
 * Stand-in for the native LansavexCore library and the JTAG hardware behind it.
 * It is not the product's core: it lets the Lansavex C# code run without hardware and
 * answers like a simple board, so that what the code writes comes back where it reads.
 * Shared declarations of the stand-in's parts.
 */
#ifndef LANSAVEX_STANDIN_H
#define LANSAVEX_STANDIN_H

#include <stdint.h>

#define MAX_TAPS 16
#define MAX_CHAIN 32
#define MAX_SCANCHAINS 16

typedef void (*ReporterCallback)(int level, const char *message);

/* A device of the stand-in's library. */
typedef struct DeviceDef {
    const char *name;
    int irLength;
    uint32_t idcode;
    int hasPins;            /* boundary-scan pins of the stand-in board (see board.c) */
    const char *socTaps[3]; /* FPGA-SoC: the TAPs it holds, in chain order */
} DeviceDef;

/* The devices one TAP of the board answers with (what was last described on it). */
typedef struct TapChain {
    int count;
    const DeviceDef *devices[MAX_CHAIN];
    int irLengths[MAX_CHAIN];
} TapChain;

typedef struct Driver {
    int open;
    int tapCount;
    int subCount;
    struct Driver **subs;
    TapChain taps[MAX_TAPS];
    int fixedBoard;         /* the TAPs hold the board LANSAVEX_BOARD names */
} Driver;

typedef struct ChainDevice {
    char name[64];
    const DeviceDef *def; /* NULL for a device known only by its IR length */
    int irLength;
    uint8_t *cells;       /* boundary register as driven (0/1) */
    int8_t *statics;      /* hold values of the Testbus, -1 = none */
    void *ip[16];         /* state of the IP cores the instruments reach on this device */
    struct Board *board;  /* pin-level model behind the device's pins */
} ChainDevice;

typedef struct Scanchain {
    int count;
    ChainDevice devices[MAX_CHAIN];
} Scanchain;

typedef struct JtagManager {
    int tapCount;
    Driver *drivers[MAX_TAPS];
    int driverTaps[MAX_TAPS];
} JtagManager;

typedef struct Checker {
    Scanchain *scanchain;
    JtagManager *manager;
    int tapIndex;
    char failure[256];
    TapChain detected;
} Checker;

typedef struct ScanchainHandler {
    JtagManager *manager;
    int count;
    Scanchain *scanchains[MAX_SCANCHAINS];
    int8_t *statics[MAX_SCANCHAINS][MAX_CHAIN];
    ReporterCallback callback;
    int debugMode, traceMode, testbyte, tckFrequency;
    char targetDevs[256];
} ScanchainHandler;

typedef struct Host {
    ScanchainHandler *handler;
    int scanchainIndex;
    int deviceIndex;
    char ipLibrary[512];
    int debugMode, pifDebug, bscanStyle;
    int siInitialized;
    int debugLines;
} Host;

/* core.c */
void core_error(const char *source, const char *fmt, ...);
void core_report(ScanchainHandler *handler, int level, const char *fmt, ...);
int copy_out(const char *text, char *buffer, int size);
int equals_ignore_case(const char *a, const char *b);

/* core.c */
int driver_is_open(const Driver *driver);

/* testbus.c */
const DeviceDef *library_find(const char *name);
Driver *driver_of(JtagManager *manager, int tap, int *driverTap);
void board_taps(Driver *driver);

/* board.c */
int board_cell_count(const ChainDevice *device);
int board_pin_index(const char *name, int byPort);
void board_device_init(ChainDevice *device);
void board_settle(ChainDevice *device);
ChainDevice *host_device(Host *host);
Host *CreateLansavexHost(ScanchainHandler *handler, int scanchainIndex, int targetIndex);
void DisposeLansavexHost(Host *host);

/* One IP core slot of a device: the state an instrument keeps on it. */
enum { IP_CORE, IP_UART, IP_I2C, IP_DIRECTCOMM, IP_FLASH, IP_VIDEO, IP_ETHERNET, IP_STRESS, IP_BERT,
       IP_MEMTEST, IP_RF, IP_PDN, IP_EMU, IP_BOOTSPI, IP_ADC };
void *ip_state(Host *host, int slot, int size);
/* instrument.c: the device whose instrument was activated together with the host's, else its own */
ChainDevice *ip_peer(Host *host);
void *device_state(ChainDevice *device, int slot, int size);

#endif
