/* Stands in for ole32's CoCreateInstance with the Windows Portable Devices classes that Wpd.cs and
 * Reader.ListCameras create (manager, device, values, prop-variant collection), every vtable slot
 * in the order of WpdInterop.cs (slots nobody calls give E_NOTIMPL), and the WPD driver's raw
 * MTP-extension commands (no data, read in chunks, write, end) carried to the camera's kam_ptp.
 * Objects are never freed: Release only counts. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include "kamera.h"

typedef int32_t HR;
#define E_NOTIMPL ((HR)0x80004001)
#define NIE_MA ((HR)0x80070490)         /* HRESULT_FROM_WIN32(ERROR_NOT_FOUND) */
#define ZERWANE ((HR)0x8007001F)        /* HRESULT_FROM_WIN32(ERROR_GEN_FAILURE): the camera stopped answering */
#define CAT "4d545058-1a2e-4106-a357-771e0819fc56"
#define COMMON "f0422a9c-5dc8-4440-b5bd-5df28835658a"

typedef struct { uint8_t g[16]; uint32_t pid; } Klucz;          /* PropertyKey */
typedef struct { uint16_t vt, r[3]; uint64_t p, p2; } PV;         /* PropVariant */
typedef struct { void **vt; const char *iid; uint32_t ref; } Glowa;
typedef struct { Klucz k; uint64_t u; void *p; uint32_t n; } Wpis;
typedef struct { Glowa h; int n; Wpis w[16]; } Wart;              /* IPortableDeviceValues */
typedef struct { Glowa h; uint32_t n; PV v[8]; } Kol;             /* IPortableDevicePropVariantCollection */

/* the one transfer in progress: Read fills dane at start, Write collects it until the end command */
static struct { uint16_t op, rc; int pisze, np, nrp; uint32_t p[5], rp[5], n, poz; uint8_t *dane; } tr;

static Klucz K(const char *s, uint32_t pid) {
    Klucz k;
    unsigned a, b, c, d[8];
    sscanf(s, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", &a, &b, &c, d, d + 1, d + 2, d + 3, d + 4, d + 5, d + 6, d + 7);
    memcpy(k.g, &a, 4); k.g[4] = b; k.g[5] = b >> 8; k.g[6] = c; k.g[7] = c >> 8;
    for (int i = 0; i < 8; i++) k.g[8 + i] = d[i];
    k.pid = pid;
    return k;
}
static int rowne(const void *g, const char *s) { Klucz k = K(s, 0); return !memcmp(g, k.g, 16); }

static HR nie(void) { return E_NOTIMPL; }
static HR qi(Glowa *o, const void *iid, void **pp) {
    if (rowne(iid, "00000000-0000-0000-c000-000000000046") || rowne(iid, o->iid)) { o->ref++; *pp = o; return 0; }
    *pp = NULL;
    return (HR)0x80004002;
}
static uint32_t addref(Glowa *o) { return ++o->ref; }
static uint32_t release(Glowa *o) { return --o->ref; }

/* IPortableDeviceValues */
static Wpis *szukaj(Wart *w, const Klucz *k, int nowy) {
    for (int i = 0; i < w->n; i++) if (!memcmp(&w->w[i].k, k, sizeof *k)) return &w->w[i];
    if (!nowy || w->n == 16) return NULL;
    memset(&w->w[w->n], 0, sizeof(Wpis)); w->w[w->n].k = *k;
    return &w->w[w->n++];
}
static HR ustaw(Wart *w, Klucz k, uint64_t u, const void *p, uint32_t n) {
    Wpis *e = szukaj(w, &k, 1);
    e->u = u; e->n = n; e->p = NULL;
    if (p && n) { e->p = malloc(n); memcpy(e->p, p, n); }
    return 0;
}
static uint64_t wez(Wart *w, Klucz k) { Wpis *e = szukaj(w, &k, 0); return e ? e->u : 0; }
static HR set_str(Wart *w, const Klucz *k, const uint16_t *s) { int n = 0; while (s[n++]); return ustaw(w, *k, 0, s, 2 * n); }
static HR get_str(Wart *w, const Klucz *k, uint16_t **s) {
    Wpis *e = szukaj(w, k, 0);
    if (!e || !e->p) return NIE_MA;
    *s = malloc(e->n); memcpy(*s, e->p, e->n);
    return 0;
}
static HR set_u(Wart *w, const Klucz *k, uint32_t v) { return ustaw(w, *k, v, NULL, 0); }
static HR get_u(Wart *w, const Klucz *k, uint32_t *v) { Wpis *e = szukaj(w, k, 0); if (!e) return NIE_MA; *v = e->u; return 0; }
static HR set_ul(Wart *w, const Klucz *k, uint64_t v) { return ustaw(w, *k, v, NULL, 0); }
static HR get_ul(Wart *w, const Klucz *k, uint64_t *v) { Wpis *e = szukaj(w, k, 0); if (!e) return NIE_MA; *v = e->u; return 0; }
static HR get_err(Wart *w, const Klucz *k, int32_t *v) { Wpis *e = szukaj(w, k, 0); if (!e) return NIE_MA; *v = e->u; return 0; }
static HR set_guid(Wart *w, const Klucz *k, const uint8_t *g) { return ustaw(w, *k, 0, g, 16); }
static HR set_buf(Wart *w, const Klucz *k, const uint8_t *b, uint32_t n) { return ustaw(w, *k, 0, b, n); }
static HR get_buf(Wart *w, const Klucz *k, uint8_t **b, uint32_t *n) {
    Wpis *e = szukaj(w, k, 0);
    if (!e) return NIE_MA;
    *n = e->n; *b = malloc(e->n + 1); memcpy(*b, e->p, e->n);
    return 0;
}
static HR set_kol(Wart *w, const Klucz *k, Kol *c) { ustaw(w, *k, 0, NULL, 0); szukaj(w, k, 0)->p = c; return 0; }
static HR get_kol(Wart *w, const Klucz *k, Kol **c) {
    Wpis *e = szukaj(w, k, 0);
    if (!e || !e->p) return NIE_MA;
    *c = e->p; (*c)->h.ref++;
    return 0;
}
/* slots as WpdInterop.cs declares them, IUnknown's three first */
static void *vt_wart[3 + 40] = { [3 ... 42] = nie, [0] = qi, [1] = addref, [2] = release,
    [3 + 4] = set_str, [3 + 5] = get_str, [3 + 6] = set_u, [3 + 7] = get_u, [3 + 10] = set_ul, [3 + 11] = get_ul,
    [3 + 17] = get_err, [3 + 24] = set_guid, [3 + 26] = set_buf, [3 + 27] = get_buf, [3 + 30] = set_kol, [3 + 31] = get_kol };

/* IPortableDevicePropVariantCollection */
static HR k_count(Kol *c, uint32_t *n) { *n = c->n; return 0; }
static HR k_getat(Kol *c, uint32_t i, PV *v) { if (i >= c->n) return NIE_MA; *v = c->v[i]; return 0; }
static HR k_add(Kol *c, const PV *v) { if (c->n == 8) return E_NOTIMPL; c->v[c->n++] = *v; return 0; }
static void *vt_kol[3 + 7] = { [3 ... 9] = nie, [0] = qi, [1] = addref, [2] = release, [3] = k_count, [4] = k_getat, [5] = k_add };

#define IID_WART "6848f6f2-3155-4f86-b6f5-263eeeab3143"
#define IID_KOL "89b2e422-4f1b-4316-bcef-a44afea83eb3"
static void *nowy(size_t n, void **vt, const char *iid) {
    Glowa *o = calloc(1, n);
    o->vt = vt; o->iid = iid;
    return o;
}

/* IPortableDeviceManager: lists the camera while Windows' camera driver (WPD) has it */
static int wpd(void) { const char *u = kam_jest() ? kam_usluga() : NULL; return u && !strcmp(u, "WUDFRd"); }
static int nasze(const uint16_t *id) { char s[200]; kam_a(s, sizeof s, id); return wpd() && !strcasecmp(s, kam_sciezka(KAM_WPD)); }
static HR m_devices(Glowa *m, uint16_t **ids, uint32_t *n) {
    uint32_t k = wpd();
    if (ids && k) ids[0] = kam_w(kam_sciezka(KAM_WPD));
    *n = k;
    return 0;
}
static HR m_refresh(Glowa *m) { return 0; }
static HR napis(const uint16_t *id, uint16_t *buf, uint32_t *size, const char *s) {
    uint32_t k = strlen(s) + 1;
    if (!nasze(id)) return NIE_MA;
    if (buf) { uint16_t *w = kam_w(s); memcpy(buf, w, 2 * (*size < k ? *size : k)); free(w); }
    *size = k;
    return 0;
}
static HR m_name(Glowa *m, const uint16_t *id, uint16_t *buf, uint32_t *size) { return napis(id, buf, size, kam.model); }
static HR m_maker(Glowa *m, const uint16_t *id, uint16_t *buf, uint32_t *size) { return napis(id, buf, size, kam.producent); }
static void *vt_man[3 + 7] = { [3 ... 9] = nie, [0] = qi, [1] = addref, [2] = release,
    [3] = m_devices, [4] = m_refresh, [5] = m_name, [6] = m_name, [7] = m_maker };

/* IPortableDevice: the raw MTP-extension commands (WPD_COMMAND_MTP_EXT_*) */
static HR d_open(Glowa *d, const uint16_t *id, Wart *klient) { return nasze(id) ? 0 : NIE_MA; }
static HR d_close(Glowa *d) { return 0; }

static void odpowiedz(Wart *r) {
    Kol *c = nowy(sizeof(Kol), vt_kol, IID_KOL);
    Klucz k = K(CAT, 1004);
    for (int i = 0; i < tr.nrp; i++) { c->v[i].vt = 19; c->v[i].p = tr.rp[i]; }
    c->n = tr.nrp;
    ustaw(r, K(CAT, 1003), tr.rc, NULL, 0);
    set_kol(r, &k, c);
}

static HR d_send(Glowa *d, uint32_t fl, Wart *p, Wart **wyn) {
    Wart *r = nowy(sizeof(Wart), vt_wart, IID_WART);
    uint32_t cmd = wez(p, K(COMMON, 1002)), k, nin;
    uint8_t *in;
    Wpis *e;
    r->h.ref = 1;
    *wyn = r;
    if (!wpd()) return ZERWANE;
    if (cmd >= 12 && cmd <= 14) {   /* start: opcode and parameters */
        Klucz kp = K(CAT, 1002);
        Kol *c = (e = szukaj(p, &kp, 0)) ? e->p : NULL;
        free(tr.dane);
        memset(&tr, 0, sizeof tr);
        tr.op = wez(p, K(CAT, 1001));
        for (; c && tr.np < (int)c->n && tr.np < 5; tr.np++) tr.p[tr.np] = c->v[tr.np].p;
        tr.pisze = cmd == 14;
        if (cmd > 12) ustaw(r, K(CAT, 1006), 0, u"1", 4);   /* transfer context */
    }
    if (cmd == 12 || cmd == 13) {
        if (!(tr.rc = kam_ptp(tr.op, tr.p, tr.np, NULL, 0, &tr.dane, &tr.n, tr.rp, &tr.nrp))) return ZERWANE;
        if (cmd == 12) odpowiedz(r);
        else {
            ustaw(r, K(CAT, 1007), tr.n, NULL, 0);
            ustaw(r, K(CAT, 1013), 128, NULL, 0);   /* optimal transfer size: reads come in chunks */
        }
    } else if (cmd == 14) {
        tr.n = wez(p, K(CAT, 1007));
        tr.dane = malloc(tr.n + 1);
    } else if (cmd == 15) {
        k = wez(p, K(CAT, 1008));
        if (k > tr.n - tr.poz) k = tr.n - tr.poz;
        ustaw(r, K(CAT, 1009), k, NULL, 0);
        ustaw(r, K(CAT, 1012), 0, tr.dane + tr.poz, k);
        tr.poz += k;
    } else if (cmd == 16) {
        Klucz kd = K(CAT, 1012);
        e = szukaj(p, &kd, 0);
        k = e && e->n < tr.n - tr.poz ? e->n : tr.n - tr.poz;
        if (k) memcpy(tr.dane + tr.poz, e->p, k);
        tr.poz += k;
    } else if (cmd == 17) {
        if (tr.pisze && !(tr.rc = kam_ptp(tr.op, tr.p, tr.np, tr.dane, tr.n, &in, &nin, tr.rp, &tr.nrp))) return ZERWANE;
        if (tr.pisze) free(in);
        odpowiedz(r);
    } else return E_NOTIMPL;
    ustaw(r, K(COMMON, 1003), 0, NULL, 0);   /* the driver's HRESULT: S_OK */
    return 0;
}
static void *vt_urz[3 + 9] = { [3 ... 11] = nie, [0] = qi, [1] = addref, [2] = release, [3] = d_open, [4] = d_send, [8] = d_close };

HR CoCreateInstance(const void *clsid, void *outer, uint32_t ctx, const void *iid, void **pp) {
    if (rowne(clsid, "0af10cec-2ecd-4b92-9581-34f6ae0637f3")) return qi(nowy(sizeof(Glowa), vt_man, "a1567595-4c2f-4574-a6fa-ecef917b9a40"), iid, pp);
    if (rowne(clsid, "728a21c5-3d9e-48d7-9810-864848f0f404")) return qi(nowy(sizeof(Glowa), vt_urz, "625e2df8-6392-4cf0-9ad1-3cfa5f17775c"), iid, pp);
    if (rowne(clsid, "0c15d503-d017-47ce-9016-7b3f978721cc")) return qi(nowy(sizeof(Wart), vt_wart, IID_WART), iid, pp);
    if (rowne(clsid, "08a99e2f-6d6d-4b80-af5a-baf2bcbe4cb9")) return qi(nowy(sizeof(Kol), vt_kol, IID_KOL), iid, pp);
    *pp = NULL;
    return (HR)0x80040154;   /* REGDB_E_CLASSNOTREG */
}
