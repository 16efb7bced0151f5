/* Stands in for the camera itself: the Canon, Fujifilm or Leica that env KAMERA names in
 * kamery.txt, answering the PTP operations the program sends with answers computed from that
 * line (see kamera.h). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <libgen.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "kamera.h"

#define KOPIUJ(d, s) snprintf(d, sizeof d, "%s", s)
struct kamera kam;
static char klucz[600];                 /* KAMERA|KAMERA_STAN the camera was loaded for */
static int zerwana, sesja;              /* connection dropped; Leica session open */
static uint8_t kolejka[512], b[1024], *pdane; /* Canon event queue; answer being built; data of the last procedure */
static uint32_t nkol, n, npdane;
static const uint16_t opc[] = { 0x1001, 0x1002, 0x1003, 0x901F, 0x9050, 0x9051, 0x9052, 0x9053, 0x905B,
    0x9114, 0x9115, 0x9116, 0x9127, 0x91FE }, opf[] = { 0x1001, 0x1002, 0x1003, 0x1015 },
    opl[] = { 0x1001, 0x1002, 0x1003, 0x9005, 0x9006, 0x904D };

static int jest(const char *rodzaj) { return !strcmp(kam.rodzaj, rodzaj); }

uint16_t *kam_w(const char *s) {
    uint16_t *w = malloc(2 * strlen(s) + 2), *d = w;
    while ((*d++ = (uint8_t)*s++));
    return w;
}

void kam_a(char *d, int n, const uint16_t *s) {
    while (--n > 0 && *s) *d++ = *s++;
    *d = 0;
}

static const char *stan(void) {
    static char p[300];
    const char *e = getenv("KAMERA_STAN");
    if (e && *e) return e;
    snprintf(p, sizeof p, "/tmp/belteto-kamera-%s.stan", kam.nazwa);
    return p;
}

/* Line of kamery.txt: name|manufacturer|model|VID:PID|driver|kind|count|electronic|serial|drops|firmware
 * [|more VID:PIDs with WinUSB, or -[|service-log total]] */
static void wczytaj(const char *nazwa) {
    char plik[600], w[300], *p[13];
    const char *e = getenv("KAMERY");
    Dl_info i;
    FILE *f;
    memset(&kam, 0, sizeof kam);
    zerwana = sesja = nkol = 0;
    if (!nazwa || !*nazwa || !strcmp(nazwa, "brak")) return;
    dladdr((void *)wczytaj, &i);
    KOPIUJ(w, i.dli_fname);
    snprintf(plik, sizeof plik, "%s/../kamery.txt", dirname(w));
    if (!(f = fopen(e ? e : plik, "r"))) { perror(e ? e : plik); return; }
    while (fgets(w, sizeof w, f)) {
        int k = 0;
        w[strcspn(w, "\r\n")] = 0;
        for (char *s = strtok(w, "|"); s && k < 13; s = strtok(NULL, "|")) p[k++] = s;
        if (k < 11 || strcmp(p[0], nazwa)) continue;
        KOPIUJ(kam.nazwa, p[0]); KOPIUJ(kam.producent, p[1]); KOPIUJ(kam.model, p[2]);
        sscanf(p[3], "%hx:%hx", &kam.vid, &kam.pid0);
        kam.pid = kam.pid0;
        KOPIUJ(kam.sterownik, p[4]); KOPIUJ(kam.rodzaj, p[5]);
        kam.licznik = strtoul(p[6], 0, 10); kam.elektr = *p[7] == '-' ? -1 : strtol(p[7], 0, 10);
        KOPIUJ(kam.serial, p[8]); kam.zrywa = atoi(p[9]); KOPIUJ(kam.firmware, p[10]);
        if (!strcmp(kam.sterownik, "winusb")) sprintf(kam.winusb, "%04X:%04X ", kam.vid, kam.pid);
        if (k > 11 && *p[11] != '-') sprintf(kam.winusb + strlen(kam.winusb), "%.40s ", p[11]);
        kam.suma = k > 12 ? strtoul(p[12], 0, 10) : kam.licznik + kam.elektr;
        break;
    }
    fclose(f);
    if (!kam.model[0]) fprintf(stderr, "kamera: no camera %s in %s\n", nazwa, e ? e : plik);
}

int kam_jest(void) {
    char k[600], w[128] = "";
    const char *nazwa = getenv("KAMERA"), *s = getenv("KAMERA_STAN");
    unsigned pid;
    FILE *f;
    snprintf(k, sizeof k, "%s|%s", nazwa ? nazwa : "", s ? s : "");
    if (strcmp(k, klucz)) { KOPIUJ(klucz, k); wczytaj(nazwa); }
    if (!kam.model[0]) return 0;
    if ((f = fopen(stan(), "r"))) {
        if (fscanf(f, "pid %x winusb %127[^\n]", &pid, w) >= 1) { kam.pid = pid; KOPIUJ(kam.winusb, w); }
        fclose(f);
    }
    return 1;
}

void kam_zapisz(void) {
    FILE *f = fopen(stan(), "w");
    if (f) { fprintf(f, "pid %04X\nwinusb %s\n", kam.pid, kam.winusb); fclose(f); }
}

int kam_winusb(uint16_t vid, uint16_t pid) {
    char s[12];
    sprintf(s, "%04X:%04X", vid, pid);
    return strstr(kam.winusb, s) != NULL;
}

void kam_wiaz(uint16_t vid, uint16_t pid) {
    if (!kam_jest()) return;
    if (!kam_winusb(vid, pid)) sprintf(kam.winusb + strlen(kam.winusb), "%04X:%04X ", vid, pid);
    kam_zapisz();
}

const char *kam_usluga(void) {
    if (kam_winusb(kam.vid, kam.pid)) return "WinUSB";
    return kam.pid == kam.pid0 && !strcmp(kam.sterownik, "wpd") ? "WUDFRd" : NULL;
}

const char *kam_sciezka(const char *guid) {
    static char s[160];
    snprintf(s, sizeof s, "\\\\?\\usb#vid_%04x&pid_%04x#%s#{%s}", kam.vid, kam.pid, kam.serial, guid);
    return s;
}

static void u16(uint32_t v) { le(b + n, v, 2); n += 2; }
static void u32(uint32_t v) { le(b + n, v, 4); n += 4; }
static void tab(const uint16_t *a, int k) { u32(k); while (k--) u16(*a++); }
/* PTP string: count of UTF-16 units with the terminator, then the units; empty is a single 0. */
static void str(const char *s) {
    int k = strlen(s);
    b[n++] = k ? k + 1 : 0;
    while (*s) u16(*s++);
    if (k) u16(0);
}

static const uint16_t *operacje(char m, int *k) {
    *k = m == 'C' ? 14 : m == 'F' ? 4 : 6;
    return m == 'C' ? opc : m == 'F' ? opf : opl;
}

/* PTP DeviceInfo dataset; a Canon gives its serial as 16 hex digits. */
static void info(char m) {
    static const uint16_t obr[] = { 0x3801 };
    uint16_t wl[2] = { 0xD1AF, jest("d167") ? 0xD167 : 0xD1AC };
    char sn[24];
    int k;
    const uint16_t *o = operacje(m, &k);
    u16(100); u32(m == 'C' ? 11 : m == 'F' ? 14 : 6); u16(100); str("microsoft.com: 1.0"); u16(0);
    tab(o, k); tab(NULL, 0);
    if (m == 'F') { wl[0] = 0xD154; tab(wl, 1); }
    else tab(wl, m != 'C' ? 0 : jest("d167") || jest("d1ac") ? 2 : 1);
    tab(NULL, 0); tab(obr, 1);
    if (m == 'C') snprintf(sn, sizeof sn, "%016llX", strtoull(kam.serial, 0, 10)); else KOPIUJ(sn, kam.serial);
    str(kam.producent); str(kam.model); str(kam.firmware); str(sn);
}

/* Queues a Canon 0xC189 record (size, type, code, value) for a property the camera has. */
static int zdarzenie(uint32_t kod) {
    uint8_t *z = kolejka + nkol + 12;
    uint32_t k = 0;
    if (kod == 0xD1AC && jest("d1ac")) { le(z, kam.licznik, 4); k = 4; }
    else if (kod == 0xD167 && jest("d167") && kam.elektr < 0) { le(z, kam.licznik, 4); k = 4; }
    else if (kod == 0xD167 && jest("d167")) {
        /* own length, then the total (electronic included) at 8 and the mechanical count at 12 */
        le(z, 16, 4); le(z + 4, 0, 4); le(z + 8, kam.licznik + kam.elektr, 4); le(z + 12, kam.licznik, 4); k = 16;
    } else if (kod == 0xD1AF) { k = strlen(kam.serial) + 1; memcpy(z, kam.serial, k); }
    if (!k) return 0;
    le(z - 12, 12 + k, 4); le(z - 8, 0xC189, 4); le(z - 4, kod, 4);
    nkol += 12 + k;
    return 1;
}

/* Canon service procedure by name (EventProc): result in response parameter 1, data count in 2. */
static uint16_t procedura(const uint8_t *d, uint32_t nd, uint32_t *rp, int *nrp) {
    char nm[48];
    uint32_t w = 0;
    snprintf(nm, sizeof nm, "|%.*s|", (int)nd, (const char *)d);
    free(pdane); pdane = NULL; npdane = 0;
    if (!strcmp(nm, "|MonReadAndGetData|") && nd >= 70) {
        /* address at byte 46, length at 66; the count sits big-endian in 3 bytes at 0x1015 */
        uint32_t adr = rd(d + 46), len = rd(d + 66);
        if (!jest("proc")) {
            pdane = calloc(len, 1); npdane = len;
            if (adr == 0x1015 && len >= 3) { pdane[0] = kam.licznik >> 16; pdane[1] = kam.licznik >> 8; pdane[2] = kam.licznik; }
        }
    } else if (!strcmp(nm, "|FA_GetProperty|") && nd > 24) {
        if (d[23] == 6) {   /* CSC 6: the serial as two 32-bit halves, high first */
            uint64_t s = strtoull(kam.serial, 0, 10);
            pdane = malloc(8); npdane = 8;
            le(pdane, s >> 32, 4); le(pdane + 4, s, 4);
        }
    } else if (!strcmp(nm, "|GetTotalShootCount|")) w = kam.licznik;
    else if (!strstr("|MonOpen|MonClose|FA.Create|InitializeAdjustmentFunction|GetCameraInformationData|TerminateAdjustmentSystem|", nm))
        return 0x2005;
    rp[0] = w; rp[1] = npdane; *nrp = 2;
    return 0x2001;
}

uint16_t kam_ptp(uint16_t op, const uint32_t *p, int np, const uint8_t *out, uint32_t nout,
                 uint8_t **in, uint32_t *nin, uint32_t *rp, int *nrp) {
    uint32_t a = np > 0 ? p[0] : 0;
    uint16_t r = 0x2001;
    char m, t[32];
    int k;
    const uint16_t *o;
    *in = NULL; *nin = 0; *nrp = 0; n = 0;
    if (!kam_jest() || zerwana) return 0;
    m = kam.producent[0];
    for (o = operacje(m, &k); k && o[k - 1] != op; k--);
    if (!k) return 0x2005;
    switch (op) {
    case 0x1001: info(m); break;
    case 0x9115: if (a == 1 && jest("d167")) zdarzenie(0xD167); break;
    case 0x9116: memcpy(b, kolejka, nkol); n = nkol; nkol = 0; u32(8); u32(0); break;
    case 0x9127:
        if (kam.zrywa && (a == 0xD1AC || a == 0xD167)) { zerwana = 1; return 0; }
        if (!zdarzenie(a)) r = 0x200A;
        break;
    case 0x9052: r = procedura(out, nout, rp, nrp); break;
    case 0x9053: if (npdane) memcpy(b, pdane, npdane); n = npdane; break;
    case 0x905B:   /* GetProcData "CAMINFODATA" */
        n = sprintf((char *)b, "<?xml version=\"1.0\"?><CameraInformation><ModelName>%s</ModelName><Serial>%s</Serial>"
            "<Firmware>%s</Firmware><TotalShoot>%u</TotalShoot></CameraInformation>", kam.model, kam.serial, kam.firmware, kam.licznik) + 1;
        break;
    case 0x901F: case 0x91FE:   /* to service mode: back as 04A9:3086 */
        snprintf(t, sizeof t, "%.*s", (int)nout, out ? (const char *)out : "");
        if (op == 0x901F ? a != 3 : strcmp(t, "SetUSBToDCPMode") && strcmp(t, "FA_SetUSBToDCPMode")) r = 0x201D;
        else { kam.pid = 0x3086; kam_zapisz(); }
        break;
    case 0x1015: if (a == 0xD154) u32(kam.licznik); else r = 0x200A; break;
    case 0x9005: case 0x9006: sesja = op == 0x9005; break;
    case 0x904D:
        if (!sesja) { r = 0x2003; break; }
        n = sprintf((char *)b, "{\"Model\":\"%s\",\"SerialNumber\":\"%s\",\"FirmwareVersion\":\"%s\",\"ShutterCount\":%u}",
            kam.model, kam.serial, kam.firmware, kam.licznik);
        break;
    }
    if (n) { *in = malloc(n); memcpy(*in, b, n); *nin = n; }
    return r;
}
