/*
 * Stand-in for the scanner's native driver (bi300sdkdll) and the Bluetooth scanner behind it.
 * It is not the real driver: it exports the entry points that src/ declares so that BtBarcode and
 * its workers run here. The scanner of port n is the text file COM<n> in $COMPORT_DIR (else the
 * current folder), one line a thing the scanner does:
 *   STORE <symbology> <yymmddhhmmss> <data>   a record held in the scanner's memory
 *   SCAN <data>                                a live scan
 *   BATTERY <acline> <level>                   the battery status from now on
 *   DISCONNECT                                 the Bluetooth link drops
 * STORE and BATTERY take effect when read; SCAN and DISCONNECT are delivered in order, a SCAN once
 * the scan before it was taken. Lines appended while the port is open are read too.
 * The callbacks handed in are kept and never called: BtBarcode's workers deliver every event.
 *
 *   limit or setting            range                      default
 *   open ports (handles)        1..8
 *   stored records              100 (storage % = records)
 *   scan and record data        1023 bytes
 *   scan mode, time-out         0..2, 0..255 s             0, 30
 *   buzzer volume               0..3                       2
 *   sleep mode time             0..255 min                 5
 *   connect, disconnect beep    0..255                     0, 0
 *   prefix, suffix              0..10 bytes                none
 *   Bluetooth PIN               1..16 digits               0000
 *   symbology options           16 symbologies x 4 options, values 0..1   0
 *   battery (no BATTERY line)   AC line 0, level 100
 *   clock                       runs on from SetTime       UTC at connect
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

enum {
    SUCCESS = 0, FAIL = -1, PORT_NOT_FOUND = -3, ALREADY_CONNECTED = -7, COMMUNICATION_TIMEOUT_ERROR = -9,
    NO_RUN_COLLECTING = -13, NO_READ_DATA = -14, INVALID_BIHANDLE = -16, PORT_DISCONNECTED = -17,
    INVALID_ARGUMENT = -18, INVALID_SYMBOL = -20, INVALID_SYMBOL_OPTION = -21, INVALID_SYMBOL_VALUE = -22,
    MODULE_DEINIT_SUCCESS = 1, NO_MODULE_INIT = 2
};
enum { MAX_PORTS = 8, MAX_STORE = 100, MAX_DATA = 1023, MAX_FIX = 10, MAX_PIN = 16, SYMS = 16, OPTS = 4 };
enum { DECODE, DISCONNECT, COLLECT };   /* the events of a port */

typedef struct {
    int mode, timeout, volume, sleep, beep[2], nfix[2];   /* beep, fix: [0] connect/prefix, [1] disconnect/suffix */
    unsigned char fix[2][MAX_FIX];
    char pin[MAX_PIN + 1];
    int sym[SYMS][OPTS];
} settings;

static const settings defaults = { 0, 30, 2, 5, { 0, 0 }, { 0, 0 }, { { 0 } }, "0000", { { 0 } } };

typedef struct {
    int sym;
    unsigned char time[6];
    char data[MAX_DATA + 1];
} record;

typedef struct {
    int open;                   /* a serial number while open, 0 when closed */
    int port, disconnected, event[3];
    FILE *file;
    long off, qoff;             /* read cursor (STORE, BATTERY) and delivery cursor (SCAN, DISCONNECT) */
    void *callback[3];
    int pending;                /* a scan waits for GetDecodeData */
    unsigned char scan_time[6];
    char scan[MAX_DATA + 1];
    record store[MAX_STORE];
    int nstore, collected, total, present;   /* total: the records collected */
    int acline, battery;
    time_t skew;                /* the scanner's clock less the host's */
    settings s;
} port_t;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cv = PTHREAD_COND_INITIALIZER;
static port_t ports[MAX_PORTS + 1];
static int waiters[MAX_PORTS + 1][3];   /* outside port_t: a wait may outlive its port */
static int module, serial;
static pthread_t reader_thread;

static struct timespec deadline(uint32_t ms)
{
    struct timespec t;
    clock_gettime(CLOCK_REALTIME, &t);
    t.tv_sec += ms / 1000;
    t.tv_nsec += (long)(ms % 1000) * 1000000;
    if (t.tv_nsec >= 1000000000) {
        t.tv_sec++;
        t.tv_nsec -= 1000000000;
    }
    return t;
}

static port_t *find(int h)
{
    return h >= 1 && h <= MAX_PORTS && ports[h].open ? &ports[h] : NULL;
}

/* The six time bytes: year - 2000, month, day, hour, minute, second. */
static void tm_bytes(const struct tm *tm, unsigned char *t)
{
    t[0] = tm->tm_year - 100; t[1] = tm->tm_mon + 1; t[2] = tm->tm_mday;
    t[3] = tm->tm_hour; t[4] = tm->tm_min; t[5] = tm->tm_sec;
}

static void clock_bytes(port_t *p, unsigned char *t)
{
    time_t now = time(NULL) + p->skew;
    struct tm tm;
    tm_bytes(gmtime_r(&now, &tm), t);
}

/* Reads the next whole line at *off into line, without its end; 0 when there is none yet. */
static int next_line(port_t *p, long *off, char *line, int size)
{
    fseek(p->file, *off, SEEK_SET);
    if (!fgets(line, size, p->file) || !strchr(line, '\n'))
        return 0;
    *off = ftell(p->file);
    line[strcspn(line, "\r\n")] = 0;
    return 1;
}

/* Takes in what the scanner's file holds by now; called with mu held. */
static void poll_port(port_t *p)
{
    char line[MAX_DATA + 64];
    int n = 0;
    while (next_line(p, &p->off, line, sizeof line)) {
        record *r = &p->store[p->nstore];
        if (p->nstore < MAX_STORE && sscanf(line, "STORE %d %2hhu%2hhu%2hhu%2hhu%2hhu%2hhu %n", &r->sym, &r->time[0],
                &r->time[1], &r->time[2], &r->time[3], &r->time[4], &r->time[5], &n) == 7) {
            snprintf(r->data, sizeof r->data, "%.*s", MAX_DATA, line + n);
            p->nstore++;
        }
        else
            sscanf(line, "BATTERY %d %d", &p->acline, &p->battery);
    }
    while (!p->pending && !p->disconnected && next_line(p, &p->qoff, line, sizeof line)) {
        if (strncmp(line, "SCAN ", 5) == 0) {
            snprintf(p->scan, sizeof p->scan, "%.*s", MAX_DATA, line + 5);
            clock_bytes(p, p->scan_time);
            p->pending = p->event[DECODE] = 1;
        }
        else if (strcmp(line, "DISCONNECT") == 0)
            p->disconnected = p->event[DISCONNECT] = 1;
        pthread_cond_broadcast(&cv);
    }
}

/* The module's thread: delivers each open port's queue and reads what is appended to its file. */
static void *reader(void *unused)
{
    pthread_mutex_lock(&mu);
    while (module) {
        for (int h = 1; h <= MAX_PORTS; h++)
            if (ports[h].open)
                poll_port(&ports[h]);
        struct timespec t = deadline(20);
        pthread_cond_timedwait(&cv, &mu, &t);
    }
    pthread_mutex_unlock(&mu);
    return unused;
}

static void close_port(port_t *p)
{
    fclose(p->file);
    p->open = 0;
    pthread_cond_broadcast(&cv);
}

static int leave(int r)
{
    pthread_mutex_unlock(&mu);
    return r;
}

/* Locks the driver and finds the open, connected port of h for a setting, status or collect call. */
static int enter(int h, port_t **p)
{
    pthread_mutex_lock(&mu);
    *p = find(h);
    return !*p ? leave(INVALID_BIHANDLE) : (*p)->disconnected ? leave(PORT_DISCONNECTED) : SUCCESS;
}

#define ENTER(h) port_t *p; { int r_ = enter(h, &p); if (r_) return r_; }
#define RANGE(v, lo, hi) if ((v) < (lo) || (v) > (hi)) return leave(INVALID_ARGUMENT)

int BBBtBarcodeInitialize(int nComPort, int *ErrorCode, void *Closefunc, void *Decodefunc)
{
    char path[4096];
    const char *dir = getenv("COMPORT_DIR");
    FILE *f = NULL;
    int h;
    snprintf(path, sizeof path, "%s/COM%d", dir ? dir : ".", nComPort);
    pthread_mutex_lock(&mu);
    if (!module && pthread_create(&reader_thread, NULL, reader, NULL) == 0)
        module = 1;
    *ErrorCode = SUCCESS;
    for (h = 1; h <= MAX_PORTS; h++)
        if (ports[h].open && ports[h].port == nComPort)
            *ErrorCode = ALREADY_CONNECTED;
    for (h = 1; h <= MAX_PORTS && ports[h].open; h++)
        ;
    if (*ErrorCode == SUCCESS && h > MAX_PORTS)
        *ErrorCode = FAIL;
    else if (*ErrorCode == SUCCESS && !(f = fopen(path, "r")))
        *ErrorCode = PORT_NOT_FOUND;
    if (f) {
        port_t *p = &ports[h];
        memset(p, 0, sizeof *p);
        p->open = ++serial;
        p->port = nComPort;
        p->file = f;
        p->callback[DECODE] = Decodefunc;
        p->callback[DISCONNECT] = Closefunc;
        p->battery = 100;
        p->s = defaults;
        poll_port(p);
    }
    return leave(*ErrorCode ? *ErrorCode : h);
}

int BBBtBarcodeDeinitialize(int h, int bModuleDeinit)
{
    int r = SUCCESS, stop = 0;
    pthread_mutex_lock(&mu);
    if (find(h))
        close_port(&ports[h]);
    else
        r = INVALID_BIHANDLE;
    if (bModuleDeinit) {
        r = module ? MODULE_DEINIT_SUCCESS : NO_MODULE_INIT;
        for (h = 1; h <= MAX_PORTS; h++)
            if (ports[h].open)
                close_port(&ports[h]);
        stop = module;
        module = 0;
    }
    pthread_mutex_unlock(&mu);
    if (stop)
        pthread_join(reader_thread, NULL);
    return r;
}

static int wait_event(int h, int k, uint32_t ms)
{
    struct timespec t = deadline(ms);
    int r = INVALID_BIHANDLE;
    port_t *p;
    pthread_mutex_lock(&mu);
    if ((p = find(h))) {
        int open = p->open;
        waiters[h][k]++;
        pthread_cond_broadcast(&cv);
        for (;;) {
            if (p->open != open) {
                r = INVALID_BIHANDLE;
                break;
            }
            if (p->event[k]) {
                p->event[k] = 0;
                r = SUCCESS;
                break;
            }
            if (ms == UINT32_MAX)
                pthread_cond_wait(&cv, &mu);
            else if (pthread_cond_timedwait(&cv, &mu, &t) == ETIMEDOUT) {
                r = COMMUNICATION_TIMEOUT_ERROR;
                break;
            }
        }
        waiters[h][k]--;
    }
    return leave(r);
}

static int set_event(int h, int k)
{
    pthread_mutex_lock(&mu);
    if (!find(h))
        return leave(INVALID_BIHANDLE);
    ports[h].event[k] = 1;
    pthread_cond_broadcast(&cv);
    return leave(SUCCESS);
}

int BBBtBarcodeWaitDecodeEvent(int h, uint32_t TimeOut) { return wait_event(h, DECODE, TimeOut); }
int BBBtBarcodeSetDecodeEvent(int h) { return set_event(h, DECODE); }
int BBBtBarcodeWaitDisconnectEvent(int h, uint32_t TimeOut) { return wait_event(h, DISCONNECT, TimeOut); }
int BBBtBarcodeSetDisconnectEvent(int h) { return set_event(h, DISCONNECT); }
int BBBtBarcodeWaitCollectNotiEvent(int h, uint32_t TimeOut) { return wait_event(h, COLLECT, TimeOut); }
int BBBtBarcodeSetCollectNotiEvent(int h) { return set_event(h, COLLECT); }

int BBBtBarcodeGetDecodeData(int h, unsigned char *OffsetNTime, char *DecodeData, int *nSize)
{
    port_t *p;
    pthread_mutex_lock(&mu);
    if (!(p = find(h)))
        return leave(INVALID_BIHANDLE);
    if (!p->pending)
        return leave(NO_READ_DATA);
    OffsetNTime[0] = OffsetNTime[1] = 0;
    memcpy(OffsetNTime + 2, p->scan_time, 6);
    strcpy(DecodeData, p->scan);
    *nSize = strlen(p->scan);
    p->pending = 0;
    pthread_cond_broadcast(&cv);
    return leave(SUCCESS);
}

/* Hands each stored record to the collect worker in turn: before each, and once after the last,
 * waits (at most a second) until the worker has taken the one before and waits on the event again. */
int BBBtBarcodePrepareCollecting(int h, int *CollectingNum, void *CollectNotifunc)
{
    ENTER(h);
    int open = p->open;
    p->callback[COLLECT] = CollectNotifunc;
    p->collected = 1;
    p->total = p->nstore;
    for (int i = 1; i <= p->total + 1 && p->open == open; i++) {
        struct timespec t = deadline(1000);
        while (p->open == open && !(waiters[h][COLLECT] && !p->event[COLLECT]) && pthread_cond_timedwait(&cv, &mu, &t) != ETIMEDOUT)
            ;
        if (i <= p->total) {
            p->present = i;
            p->event[COLLECT] = 1;
            pthread_cond_broadcast(&cv);
        }
    }
    *CollectingNum = p->total;
    return leave(p->open == open ? SUCCESS : INVALID_BIHANDLE);
}

int BBBtBarcodeGetCollectData(int h, int *nTotalCollectSize, int *nPresentCollectCnt)
{
    ENTER(h);
    *nTotalCollectSize = p->total;
    *nPresentCollectCnt = p->present;
    return leave(SUCCESS);
}

int BBBtBarcodeCollectingOnce(int h, int nIndex, int *Symbology, unsigned char *Time, char *DecodeData, int *DecodeDataSize)
{
    ENTER(h);
    if (!p->collected)
        return leave(NO_RUN_COLLECTING);
    RANGE(nIndex, 0, p->total - 1);
    *Symbology = p->store[nIndex].sym;
    memcpy(Time, p->store[nIndex].time, 6);
    strcpy(DecodeData, p->store[nIndex].data);
    *DecodeDataSize = strlen(DecodeData);
    return leave(SUCCESS);
}

int BBBtBarcodeClearAllData(int h) { ENTER(h); p->nstore = 0; return leave(SUCCESS); }
int BBBtBarcodeGetStorageStatus(int h, int *nStoragePercent) { ENTER(h); *nStoragePercent = p->nstore * 100 / MAX_STORE; return leave(SUCCESS); }

int BBBtBarcodeGetBatteryStatus(int h, int *nACLineStatus, int *nBatteryStatus)
{
    ENTER(h);
    *nACLineStatus = p->acline;
    *nBatteryStatus = p->battery;
    return leave(SUCCESS);
}

int BBBtBarcodeGetImageVersion(int h, char *ImageVersion) { ENTER(h); strcpy(ImageVersion, "STAND-IN 1.0"); return leave(SUCCESS); }
int BBBtBarcodeGetTime(int h, unsigned char *Time) { ENTER(h); clock_bytes(p, Time); return leave(SUCCESS); }

int BBBtBarcodeSetTime(int h, const unsigned char *Time)
{
    ENTER(h);
    struct tm tm = { .tm_year = Time[0] + 100, .tm_mon = Time[1] - 1, .tm_mday = Time[2],
                     .tm_hour = Time[3], .tm_min = Time[4], .tm_sec = Time[5] };
    time_t t = timegm(&tm);   /* normalizes tm: an impossible date comes back changed */
    unsigned char back[6];
    tm_bytes(&tm, back);
    if (memcmp(back, Time, 6) != 0)
        return leave(INVALID_ARGUMENT);
    p->skew = t - time(NULL);
    return leave(SUCCESS);
}

int BBBtBarcodeSetScanMode(int h, int nMode, int nContinuousTimeOut)
{
    ENTER(h);
    RANGE(nMode, 0, 2);
    RANGE(nContinuousTimeOut, 0, 255);
    p->s.mode = nMode;
    p->s.timeout = nContinuousTimeOut;
    return leave(SUCCESS);
}

int BBBtBarcodeGetScanMode(int h, int *nMode, int *nContinuousTimeOut)
{
    ENTER(h);
    *nMode = p->s.mode;
    *nContinuousTimeOut = p->s.timeout;
    return leave(SUCCESS);
}

int BBBtBarcodeSetBuzzerVolume(int h, int nVolume) { ENTER(h); RANGE(nVolume, 0, 3); p->s.volume = nVolume; return leave(SUCCESS); }
int BBBtBarcodeGetBuzzerVolume(int h, int *nVolume) { ENTER(h); *nVolume = p->s.volume; return leave(SUCCESS); }
int BBBtBarcodeSetSleepModeTime(int h, int nCount) { ENTER(h); RANGE(nCount, 0, 255); p->s.sleep = nCount; return leave(SUCCESS); }
int BBBtBarcodeGetSleepModeTime(int h, int *nCount) { ENTER(h); *nCount = p->s.sleep; return leave(SUCCESS); }

static int set_beep(int h, int k, int n) { ENTER(h); RANGE(n, 0, 255); p->s.beep[k] = n; return leave(SUCCESS); }
static int get_beep(int h, int k, int *n) { ENTER(h); *n = p->s.beep[k]; return leave(SUCCESS); }
int BBBtBarcodeSetConnectBeepDelayTime(int h, int n) { return set_beep(h, 0, n); }
int BBBtBarcodeGetConnectBeepDelayTime(int h, int *n) { return get_beep(h, 0, n); }
int BBBtBarcodeSetDisconnectBeepDelayTime(int h, int n) { return set_beep(h, 1, n); }
int BBBtBarcodeGetDisconnectBeepDelayTime(int h, int *n) { return get_beep(h, 1, n); }

static int set_fix(int h, int k, const unsigned char *b, int *n)
{
    ENTER(h);
    RANGE(*n, 0, MAX_FIX);
    memcpy(p->s.fix[k], b, p->s.nfix[k] = *n);
    return leave(SUCCESS);
}

static int get_fix(int h, int k, unsigned char *b, int *n)
{
    ENTER(h);
    memcpy(b, p->s.fix[k], *n = p->s.nfix[k]);
    return leave(SUCCESS);
}

int BBBtBarcodeSetPrefix(int h, const unsigned char *b, int *n) { return set_fix(h, 0, b, n); }
int BBBtBarcodeGetPrefix(int h, unsigned char *b, int *n) { return get_fix(h, 0, b, n); }
int BBBtBarcodeSetSuffix(int h, const unsigned char *b, int *n) { return set_fix(h, 1, b, n); }
int BBBtBarcodeGetSuffix(int h, unsigned char *b, int *n) { return get_fix(h, 1, b, n); }

int BBBtBarcodeSetBluetoothPin(int h, const char *BtPin)
{
    ENTER(h);
    size_t n = strnlen(BtPin, MAX_PIN + 1);
    RANGE(n, 1, MAX_PIN);
    if (strspn(BtPin, "0123456789") != n)
        return leave(INVALID_ARGUMENT);
    strcpy(p->s.pin, BtPin);
    return leave(SUCCESS);
}

int BBBtBarcodeGetBluetoothPin(int h, char *BtPin) { ENTER(h); strcpy(BtPin, p->s.pin); return leave(SUCCESS); }

static int symbol(int nSym, int nOption)
{
    return nSym < 0 || nSym >= SYMS ? INVALID_SYMBOL : nOption < 0 || nOption >= OPTS ? INVALID_SYMBOL_OPTION : SUCCESS;
}

int BBBtBarcodeSetSymbologyOption(int h, int nSym, int nOption, int nValue)
{
    ENTER(h);
    int r = symbol(nSym, nOption);
    if (r == SUCCESS && (nValue < 0 || nValue > 1))
        r = INVALID_SYMBOL_VALUE;
    if (r == SUCCESS)
        p->s.sym[nSym][nOption] = nValue;
    return leave(r);
}

int BBBtBarcodeGetSymbologyOption(int h, int nSym, int nOption, int *nValue)
{
    ENTER(h);
    int r = symbol(nSym, nOption);
    if (r == SUCCESS)
        *nValue = p->s.sym[nSym][nOption];
    return leave(r);
}

int BBBtBarcodeSetDefault(int h) { ENTER(h); p->s = defaults; return leave(SUCCESS); }
