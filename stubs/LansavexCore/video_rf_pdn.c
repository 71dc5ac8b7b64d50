/*
 * Stand-in for the native LansavexCore library and the JTAG hardware behind it (see lansavex.h).
 * This part: the video generator/capture, the RF channel tester and the power distribution
 * network (PDN) tester.
 *   Video: a 64x32 frame, 24-bit data both ways. The output repeats the written lines (a set)
 *   for a superset, then starts the next superset and the next frame shifted by the configured
 *   offsets. The input captures from the output of the instrument it was initialized with
 *   (a VideoLink's other port), else from its own output: the first line of a frame, the last
 *   line of the first superset and the one after it, and the first line of the next frame.
 *   RF: 2.048 GS/s on every channel; ADC channel ADCn receives, as a 14-bit converter with a
 *   little noise, the pattern DAC channel DACn of the same device (else of the linked device)
 *   plays in a loop.
 *   PDN: 100 sensors whose droop grows with the stress level.
 */
#include <math.h>
#include <stdlib.h>
#include <string.h>
#include "lansavex.h"

/* ---- video ---- */

#define VIDEO_WIDTH 64
#define VIDEO_HEIGHT 32

typedef struct Video {
    int lines, loops, supersetOffset, frameOffset, outStarted;
    int captureSets, inStarted;
    uint32_t *data;
    int length;
} Video;

void VideoQueryInfo(Host *host, int index, uint8_t *videoIn, uint8_t *videoOut, int *bufferSize, int *width, int *height, int *dataWidthIn, int *dataWidthOut)
{
    (void)host; (void)index;
    *videoIn = *videoOut = 1;
    *bufferSize = 4 * VIDEO_WIDTH;
    *width = VIDEO_WIDTH;
    *height = VIDEO_HEIGHT;
    *dataWidthIn = *dataWidthOut = 24;
}

static Video *video(Host *host)
{
    return ip_state(host, IP_VIDEO, sizeof(Video));
}

int VideoResetIn(Host *host, int index) { (void)index; video(host)->inStarted = 0; return 0; }
int VideoResetOut(Host *host, int index) { (void)index; video(host)->outStarted = 0; return 0; }
int VideoStartIn(Host *host, int index) { (void)index; video(host)->inStarted = 1; return 0; }

int VideoStartOut(Host *host, int index)
{
    Video *v = video(host);
    (void)index;
    if (v->data == NULL || v->lines <= 0) {
        core_error("Video", "No video data to output");
        return -1;
    }
    v->outStarted = 1;
    return 0;
}

int VideoConfigureIn(Host *host, int index, int linesCntInSet, int setsCntInSuperset)
{
    (void)index;
    if (linesCntInSet < 1 || setsCntInSuperset < 1)
        return -1;
    video(host)->captureSets = setsCntInSuperset;
    return 0;
}

/* Offsets come in bytes: four per pixel. */
int VideoConfigureOut(Host *host, int index, int linesCntInSet, int setsCntInSuperset, int supersetOffset, int frameOffset)
{
    Video *v = video(host);
    (void)index;
    if (linesCntInSet < 1 || setsCntInSuperset < 1)
        return -1;
    v->lines = linesCntInSet;
    v->loops = setsCntInSuperset;
    v->supersetOffset = supersetOffset / 4;
    v->frameOffset = frameOffset / 4;
    return 0;
}

int VideoWriteData(Host *host, int index, const uint32_t *pixels, int length)
{
    Video *v = video(host);
    (void)index;
    free(v->data);
    v->data = malloc(sizeof(uint32_t) * (length > 0 ? length : 1));
    memcpy(v->data, pixels, sizeof(uint32_t) * length);
    v->length = length;
    return 0;
}

/* Line `line` of frame `frame` as the output sends it. */
static void output_line(const Video *v, int frame, int line, uint32_t *out)
{
    int superset = line / (v->lines * v->loops);
    int start = (line % v->lines) * VIDEO_WIDTH + frame * v->frameOffset + superset * v->supersetOffset;
    for (int i = 0; i < VIDEO_WIDTH; i++)
        out[i] = v->outStarted && start + i < v->length ? v->data[start + i] : 0;
}

int VideoReadData(Host *host, int index, int *dataCount, uint32_t *buffer, int bufferSize)
{
    Video *in = video(host);
    Video *source = device_state(ip_peer(host), IP_VIDEO, sizeof(Video));
    uint32_t line[VIDEO_WIDTH];
    const int frames[4] = { 0, 0, 0, 1 };
    const int lines[4] = { 0, in->captureSets - 1, in->captureSets, 0 };
    (void)index;
    *dataCount = 0;
    if (!in->inStarted)
        return -1;
    if (source->data == NULL)
        source = in;
    for (int k = 0; k < 4 && *dataCount + VIDEO_WIDTH <= bufferSize; k++) {
        if (source->data != NULL)
            output_line(source, frames[k], lines[k] % VIDEO_HEIGHT, line);
        else
            memset(line, 0, sizeof line);
        memcpy(buffer + *dataCount, line, sizeof line);
        *dataCount += VIDEO_WIDTH;
    }
    return 0;
}

/* ---- RF channel tester ---- */

#define RF_CHANNELS 8
#define RF_MAX 8192

typedef struct Rf {
    int length[RF_CHANNELS];
    int data[RF_CHANNELS][RF_MAX];
} Rf;

static int rf_channel(const char *pin, const char *prefix)
{
    size_t n = strlen(prefix);
    if (pin == NULL || strncmp(pin, prefix, n) != 0 || pin[n] < '0' || pin[n] > '9' || pin[n + 1] != '\0')
        return -1;
    return pin[n] - '0' < RF_CHANNELS ? pin[n] - '0' : -1;
}

void RfTesterGetSampleData(Host *host, int index, const char *pin, int *sampleRateKhz)
{
    (void)host; (void)index; (void)pin;
    *sampleRateKhz = 2048000;
}

void RfTesterSendDacData(Host *host, int index, const char *pin, const int *dacData, int length)
{
    Rf *rf = ip_state(host, IP_RF, sizeof(Rf));
    int channel = rf_channel(pin, "DAC");
    (void)index;
    if (channel < 0 || length < 0 || length > RF_MAX) {
        core_error("RfTester", "No DAC channel %s", pin);
        return;
    }
    memcpy(rf->data[channel], dacData, sizeof(int) * length);
    rf->length[channel] = length;
}

/* The ADC adds a little noise (up to one of its steps) and keeps the 14 upper bits of the
   16-bit two's complement samples. */
void RfTesterReceiveAdcData(Host *host, int index, const char *pin, int *adcData, int length)
{
    Rf *rf = ip_state(host, IP_RF, sizeof(Rf));
    int channel = rf_channel(pin, "ADC");
    uint32_t noise = 12345;
    (void)index;
    memset(adcData, 0, sizeof(int) * length);
    if (channel < 0) {
        core_error("RfTester", "No ADC channel %s", pin);
        return;
    }
    if (rf->length[channel] == 0)
        rf = device_state(ip_peer(host), IP_RF, sizeof(Rf));
    for (int i = 0; i < length && rf->length[channel] > 0; i++) {
        int sample = (int16_t)rf->data[channel][i % rf->length[channel]];
        noise = noise * 1103515245u + 12345u;
        sample += (int)((noise >> 16) % 9) - 4;
        sample = sample > 32767 ? 32767 : sample < -32768 ? -32768 : sample;
        adcData[i] = (sample & 0xFFFF) & 0xFFFC;
    }
}

/* ---- PDN tester ---- */

int PdnInit(Host *host)
{
    *(int *)ip_state(host, IP_PDN, sizeof(int)) = 1;
    return 0;
}

/* Droop per sensor in mV: a base growing with the stress level, varying over the die. */
int PdnRunTest(Host *host, int stressLevel, int switchDir, int iterNum, int steps, const char *boardId, const char *defId, const char *path, int *points)
{
    (void)switchDir; (void)iterNum; (void)steps; (void)boardId; (void)defId; (void)path;
    if (!*(int *)ip_state(host, IP_PDN, sizeof(int))) {
        core_error("PdnTester", "Not initialized");
        return -1;
    }
    for (int i = 0; i < 100; i++)
        points[i] = 20 + 4 * stressLevel + (int)lround(8 * sin(i / 7.0) + 4 * cos(i / 3.0));
    return 0;
}
