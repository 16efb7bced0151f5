/* Stands in for winusb.dll: the WinUsb_ calls WinUsb.cs makes, on the handle CreateFileW gave for the
 * camera's WinUSB path. Pipes: 0x81 bulk IN, 0x02 bulk OUT, 0x83 interrupt. In normal mode the bulk
 * pipes carry PTP in USB containers to kam_ptp; at a service PID (04A9:3086, 04A9:3083, 04CB:FF80)
 * they carry the service exchange of Serwis.cs: the PID as a u32 request, then one answer. */
#include <errno.h>
#include <stdlib.h>
#include <string.h>
#include "kamera.h"

#define WUSB ((void *)0x575553)
static void *dev;                                 /* CreateFileW's handle */
static uint8_t *q;                                /* what bulk IN gives next */
static uint32_t nq, pos, gr[2], tid, prm[5];      /* gr: end of each container (answer) in q */
static int ng, ig, np, czeka;                     /* czeka: a command waits for its data phase */
static uint16_t op;

static int ok(void *h) { if (h == WUSB && kam_uchwyt(dev) && kam_jest()) return 1; errno = 6; return 0; }
static void tekst(uint8_t *d, const char *s, int k) { int n = strlen(s); memcpy(d, s, n < k ? n : k); }   /* zero-padded field */
static int serwis(void) { return kam.pid == 0x3086 || kam.pid == 0x3083 || kam.pid == 0xFF80; }

static uint8_t *dodaj(uint32_t k) { q = realloc(q, nq + k); memset(q + nq, 0, k); nq += k; gr[ng++] = nq; return q + nq - k; }

static void kontener(uint16_t typ, uint16_t kod, const uint32_t *p, int n, const uint8_t *d, uint32_t nd) {
    uint8_t *c = dodaj(12 + 4 * n + nd);
    le(c, 12 + 4 * n + nd, 4); le(c + 4, typ, 2); le(c + 6, kod, 2); le(c + 8, tid, 4);
    for (int i = 0; i < n; i++) le(c + 12 + 4 * i, p[i], 4);
    if (nd) memcpy(c + 12 + 4 * n, d, nd);
}

/* Runs the waiting command with data out (d, nd) or none; queues data in and the response. */
static void wykonaj(const uint8_t *d, uint32_t nd) {
    uint8_t *in; uint32_t nin, rp[5]; int nrp;
    uint16_t r = kam_ptp(op, prm, np, d, nd, &in, &nin, rp, &nrp);
    czeka = 0;
    if (!r) return;   /* the camera stopped answering */
    if (nin) kontener(2, op, NULL, 0, in, nin);
    kontener(3, r, rp, nrp, NULL, 0);
    free(in);
}

int WinUsb_Initialize(void *h, void **w) {
    if (!kam_uchwyt(h)) { errno = 6; return 0; }
    dev = h; *w = WUSB; nq = pos = ng = ig = czeka = 0;
    return 1;
}

int WinUsb_Free(void *h) { return h == WUSB; }

int WinUsb_QueryInterfaceSettings(void *h, uint8_t alt, uint8_t *d) {
    if (!ok(h)) return 0;
    memset(d, 0, 9); d[0] = 9; d[1] = 4; d[4] = 3;
    d[5] = serwis() ? 0xFF : 6; d[6] = d[7] = serwis() ? 0 : 1;   /* vendor class; still image, PTP */
    return 1;
}

int WinUsb_QueryPipe(void *h, uint8_t alt, uint8_t i, uint8_t *p) {
    if (!ok(h)) return 0;
    if (alt || i > 2) { errno = 259; return 0; }   /* ERROR_NO_MORE_ITEMS */
    memset(p, 0, 12);
    le(p, i < 2 ? 2 : 3, 4); p[4] = "\x81\x02\x83"[i]; le(p + 6, i < 2 ? 512 : 8, 2);
    return 1;
}

int WinUsb_SetPipePolicy(void *h, uint8_t pipe, uint32_t pol, uint32_t n, void *v) { return ok(h); }

int WinUsb_WritePipe(void *h, uint8_t pipe, const uint8_t *b, uint32_t n, uint32_t *done, void *ov) {
    if (!ok(h)) return 0;
    if (pipe != 0x02) { errno = 87; return 0; }   /* ERROR_INVALID_PARAMETER */
    *done = n;
    if (serwis()) {   /* the request is the PID; the answer is computed from the camera */
        uint8_t *a;
        nq = pos = ng = ig = 0;
        if (n != 4 || rd(b) != kam.pid) return 1;
        if (kam.pid == 0xFF80) {
            int bez = kam.elektr < 0;   /* model keeps no electronic count, so no total */
            a = dodaj(112);
            tekst(a, kam.model, 32); tekst(a + 32, kam.serial, 32);
            le(a + 100, kam.licznik, 4); le(a + 104, kam.elektr, 4); le(a + 108, bez ? 0xFFFFFFFF : kam.suma, 4);
        } else {
            a = dodaj(kam.pid == 0x3083 ? 56 : 24);
            le(a, kam.licznik, 4); tekst(a + 4, kam.serial, 20);
            if (kam.pid == 0x3083) tekst(a + 24, kam.model, 32);
        }
        return 1;
    }
    if (n < 12 || rd(b) != n) { errno = 87; return 0; }
    if (b[4] == 1) {   /* command: runs at the data phase or the first read */
        nq = pos = ng = ig = 0;
        op = b[6] | b[7] << 8; tid = rd(b + 8); np = (n - 12) / 4 > 5 ? 5 : (n - 12) / 4;
        for (int i = 0; i < np; i++) prm[i] = rd(b + 12 + 4 * i);
        czeka = 1;
    } else if (b[4] == 2 && czeka) wykonaj(b + 12, n - 12);
    return 1;
}

int WinUsb_ReadPipe(void *h, uint8_t pipe, uint8_t *b, uint32_t n, uint32_t *done, void *ov) {
    uint32_t k;
    if (!ok(h)) return 0;
    if (pipe != 0x81) { errno = 87; return 0; }
    if (czeka && !serwis()) wykonaj(NULL, 0);
    if (ig >= ng) { *done = 0; errno = 121; return 0; }   /* ERROR_SEM_TIMEOUT: nothing to send */
    k = gr[ig] - pos < n ? gr[ig] - pos : n;
    memcpy(b, q + pos, k); pos += k; *done = k;
    if (pos == gr[ig]) ig++;
    return 1;
}
