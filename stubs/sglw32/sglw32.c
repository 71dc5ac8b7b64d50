/*
 * Stand-in for the dongle library sglw32 (SG-Lock USB key). It is not the vendor's library:
 * no dongle is present here, so every call answers SGL_DGL_NOT_FOUND and changes nothing.
 */
#include <stdint.h>

#define SGL_DGL_NOT_FOUND 1u

uint32_t SglAuthentA(uint32_t *key1, uint32_t *random, const uint32_t *key2) { (void)key1; (void)random; (void)key2; return SGL_DGL_NOT_FOUND; }
uint32_t SglAuthentB(uint32_t *key) { (void)key; return SGL_DGL_NOT_FOUND; }
uint32_t SglSearchLock(uint32_t seconds) { (void)seconds; return SGL_DGL_NOT_FOUND; }
uint32_t SglReadSerialNumber(uint32_t index, uint32_t *serial) { (void)index; (void)serial; return SGL_DGL_NOT_FOUND; }
uint32_t SglReadProductId(uint32_t *productId) { (void)productId; return SGL_DGL_NOT_FOUND; }
uint32_t SglWriteProductId(uint32_t low, uint32_t high) { (void)low; (void)high; return SGL_DGL_NOT_FOUND; }
uint32_t SglReadConfig(uint32_t versions, uint32_t bits, uint32_t *tag) { (void)versions; (void)bits; (void)tag; return SGL_DGL_NOT_FOUND; }
uint32_t SglReadData(uint32_t index, uint32_t type, uint32_t count, uint32_t *data) { (void)index; (void)type; (void)count; (void)data; return SGL_DGL_NOT_FOUND; }
uint32_t SglWriteData(uint32_t index, uint32_t type, uint32_t count, uint32_t *data) { (void)index; (void)type; (void)count; (void)data; return SGL_DGL_NOT_FOUND; }
uint32_t SglReadCounter(uint32_t counter, uint32_t increment, uint32_t *value) { (void)counter; (void)increment; (void)value; return SGL_DGL_NOT_FOUND; }
uint32_t SglWriteCounter(uint32_t counter, uint32_t value, uint32_t increment) { (void)counter; (void)value; (void)increment; return SGL_DGL_NOT_FOUND; }
uint32_t SglCryptLock(uint32_t action, uint32_t index, uint32_t seed, uint32_t param, uint32_t *data) { (void)action; (void)index; (void)seed; (void)param; (void)data; return SGL_DGL_NOT_FOUND; }
uint32_t SglWriteKey(uint32_t index, uint32_t control, uint32_t *key) { (void)index; (void)control; (void)key; return SGL_DGL_NOT_FOUND; }
