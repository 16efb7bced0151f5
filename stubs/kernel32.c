/* Stands in for kernel32's CreateFileW and CloseHandle (reached through LD_PRELOAD): the only file
 * the program opens this way is the camera's WinUSB device path; kam_uchwyt tells winusb.c the
 * handle is that one. */
#include <errno.h>
#include <strings.h>
#include "kamera.h"

#define UCHWYT ((void *)0x4B414D)
static int otwarty;

void *CreateFileW(const uint16_t *nazwa, uint32_t dostep, uint32_t wspolny, void *atr, uint32_t jak, uint32_t flagi, void *wzor) {
    char s[200];
    kam_a(s, sizeof s, nazwa);
    if (!kam_jest() || !kam_winusb(kam.vid, kam.pid) || strcasecmp(s, kam_sciezka(KAM_WINUSB))) { errno = 2; return (void *)-1; }
    otwarty = 1;
    return UCHWYT;
}

int CloseHandle(void *h) {
    if (!kam_uchwyt(h)) { errno = 6; return 0; }   /* ERROR_INVALID_HANDLE */
    otwarty = 0;
    return 1;
}

int kam_uchwyt(void *h) { return h == UCHWYT && otwarty; }
