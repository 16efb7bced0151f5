/* Stands in for setupapi's SetupDi calls that SetupApi.cs makes: the present USB devices (a root
 * hub and the camera under its current VID:PID), their driver service, and the WinUSB device
 * interface path of the camera when WinUSB is bound to it. */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "kamera.h"

typedef struct { uint32_t cb; uint8_t klasa[16]; uint32_t inst; uintptr_t res; } DEVINFO;
typedef struct { uint32_t cb; uint8_t klasa[16]; uint32_t flagi; uintptr_t res; } IFACE;

static int blad(int e) { errno = e; return 0; }
/* ERROR_NO_MORE_ITEMS, ERROR_INVALID_DATA, ERROR_INSUFFICIENT_BUFFER */
#define KONIEC 259
#define BRAK 13
#define MALO 122

/* copies s as UTF-16 into buf (room for size characters or bytes), need says how much it takes */
static int daj(const char *s, void *buf, uint32_t size, uint32_t *need, int bajty) {
    uint32_t k = (strlen(s) + 1) * (bajty ? 2 : 1);
    uint16_t *w;
    if (need) *need = k;
    if (!buf || size < k) return blad(MALO);
    w = kam_w(s); memcpy(buf, w, 2 * (strlen(s) + 1)); free(w);
    return 1;
}

void *SetupDiGetClassDevsW(const void *klasa, const uint16_t *enumerator, void *okno, uint32_t flagi) {
    kam_jest();
    return (void *)1;
}

int SetupDiEnumDeviceInfo(void *z, uint32_t i, DEVINFO *d) {
    if (i > (uint32_t)(kam.model[0] != 0)) return blad(KONIEC);
    d->inst = i + 1;
    return 1;
}

int SetupDiGetDeviceInstanceIdW(void *z, DEVINFO *d, uint16_t *buf, uint32_t size, uint32_t *need) {
    char s[80];
    if (d->inst == 1) snprintf(s, sizeof s, "USB\\ROOT_HUB30\\4&2A2C3D1E&0&0");
    else snprintf(s, sizeof s, "USB\\VID_%04X&PID_%04X\\%s", kam.vid, kam.pid, kam.serial);
    return daj(s, buf, size, need, 0);
}

int SetupDiGetDeviceRegistryPropertyW(void *z, DEVINFO *d, uint32_t prop, uint32_t *typ, uint8_t *buf, uint32_t size, uint32_t *need) {
    const char *s = d->inst == 1 ? "USBHUB3" : kam_usluga();
    if (prop != 4 || !s) return blad(BRAK);   /* SPDRP_SERVICE; a device with no driver has none */
    if (typ) *typ = 1;                        /* REG_SZ */
    return daj(s, buf, size, need, 1);
}

int SetupDiEnumDeviceInterfaces(void *z, DEVINFO *d, const uint8_t *klasa, uint32_t i, IFACE *f) {
    char g[40];
    snprintf(g, sizeof g, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", klasa[0] | klasa[1] << 8 | klasa[2] << 16 | (uint32_t)klasa[3] << 24,
        klasa[4] | klasa[5] << 8, klasa[6] | klasa[7] << 8, klasa[8], klasa[9], klasa[10], klasa[11], klasa[12], klasa[13], klasa[14], klasa[15]);
    if (i || !d || d->inst != 2 || !kam_winusb(kam.vid, kam.pid) || strcmp(g, KAM_WINUSB)) return blad(KONIEC);
    memcpy(f->klasa, klasa, 16);
    f->flagi = 1;   /* SPINT_ACTIVE */
    return 1;
}

int SetupDiGetDeviceInterfaceDetailW(void *z, IFACE *f, uint8_t *det, uint32_t size, uint32_t *need, DEVINFO *d) {
    const char *s = kam_sciezka(KAM_WINUSB);
    uint32_t k = 4 + 2 * (strlen(s) + 1);
    if (need) *need = k;
    if (!det || size < k) return blad(MALO);
    return daj(s, det + 4, size - 4, NULL, 1);
}

int SetupDiDestroyDeviceInfoList(void *z) { return 1; }
