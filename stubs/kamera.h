/* The stand-in camera on the USB cable, shared by the stand-ins of Windows' device stack.
 * One camera per run: env KAMERA names a line of stubs/kamery.txt (env KAMERY: another file);
 * no KAMERA or KAMERA=brak: no camera. What lasts across the program's restarts and the driver
 * installer's process (current PID, WinUSB bound per VID:PID) is kept in the state file
 * $KAMERA_STAN, by default /tmp/belteto-kamera-$KAMERA.stan; stubs/start.sh removes it. */
#include <stdint.h>

struct kamera {
    char nazwa[32], producent[24], model[48], sterownik[8], rodzaj[8], serial[24], firmware[16];
    uint16_t vid, pid, pid0;   /* pid: now (0x3086 after the switch to service mode); pid0: from kamery.txt */
    uint32_t licznik;          /* count */
    int64_t elektr;            /* electronic count; -1 where the kind has none */
    uint32_t suma;             /* Fujifilm service-log total: count + electronic unless kamery.txt gives it */
    int zrywa;                 /* drops the connection when asked for the count */
    char winusb[128];          /* VID:PID pairs with WinUSB bound, e.g. "04A9:3086 " */
};
extern struct kamera kam;

/* Reloads the state file (and kamery.txt when KAMERA or KAMERA_STAN changed); 1 when a camera is plugged in. */
int kam_jest(void);
int kam_winusb(uint16_t vid, uint16_t pid);   /* WinUSB is bound to VID:PID */
void kam_wiaz(uint16_t vid, uint16_t pid);    /* binds WinUSB to VID:PID (the driver installer) and saves */
void kam_zapisz(void);                        /* saves pid and winusb to the state file */
/* Driver service of the device now: "WinUSB", "WUDFRd" (Windows camera driver, listed by WPD) or NULL. */
const char *kam_usluga(void);
/* Device interface path of the device now for an interface class GUID ("dee824ef-..." WinUSB, "6ac27878-..." WPD). */
const char *kam_sciezka(const char *guid);
#define KAM_WINUSB "dee824ef-729b-4a0e-9c14-b7117d33a817"
#define KAM_WPD "6ac27878-a6fa-4155-ba85-f98f491d4f33"
/* One PTP transaction of the camera in normal mode, whatever carries it: operation op with np
 * parameters p, data out (out, nout) or none; gives data in as *in (malloc'ed, NULL when none) and
 * *nin, response parameters rp[0..*nrp) (room for 5), and returns the response code, or 0 when the
 * camera does not answer (it dropped the connection). */
uint16_t kam_ptp(uint16_t op, const uint32_t *p, int np, const uint8_t *out, uint32_t nout,
                 uint8_t **in, uint32_t *nin, uint32_t *rp, int *nrp);
int kam_uchwyt(void *h);                      /* h is CreateFileW's open handle of the camera's WinUSB path */
uint16_t *kam_w(const char *s);               /* malloc'ed UTF-16 copy of an ASCII string */
void kam_a(char *d, int n, const uint16_t *s); /* ASCII copy of a UTF-16 string into d[n] */
/* little-endian: writes the k low bytes of v at d; reads a u32 at d */
static inline void le(uint8_t *d, uint32_t v, int k) { while (k--) { *d++ = v; v >>= 8; } }
static inline uint32_t rd(const uint8_t *d) { return d[0] | d[1] << 8 | d[2] << 16 | (uint32_t)d[3] << 24; }
