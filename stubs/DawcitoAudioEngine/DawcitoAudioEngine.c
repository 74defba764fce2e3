/*
 * DawcitoAudioEngine.c - a stand-in of the native DawcitoAudioEngine (the JUCE engine
 * DawcitoAudioEngine.dll that NativeBridge.cs and DawcitoNativeSamplerBridge.cs DllImport),
 * for running DAWCito without the JUCE engine. No sound device is opened and no audio is
 * rendered: the library keeps the engine's state (settings, transport, notes, instruments,
 * clips, VST3 plug-ins, mixer, test tone), reports it as JSON, and computes meter levels
 * from what would sound at the current position.
 *
 * Build: cc -shared -fPIC -O2 -o libDawcitoAudioEngine.so DawcitoAudioEngine.c -lm -lpthread
 *
 * Conventions: Cdecl exports with the names and C signatures the bridges import; every bool
 * is a 1-byte C bool; strings returned point into buffers this library owns (one per
 * function, valid until the next call of that same function). Every command clears the
 * last error first and a failing one sets it, so GetLastAudioEngineError describes the most
 * recent command ("" when it succeeded). Commands need InitAudioEngine first; getters and
 * the Stop* calls work at any time. One mutex serialises all calls.
 */
#define _POSIX_C_SOURCE 200809L
#define _FILE_OFFSET_BITS 64
#include <ctype.h>
#include <dirent.h>
#include <inttypes.h>
#include <math.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))
#define DEFAULT_DRIVER "Stand-in (no device)"
#define DEFAULT_DEVICE "Stand-in null output (no sound)"
#define VST_PARAM_COUNT 8
#define STATUS_NOTE_CAP 64

/* ---------- small helpers: growable strings and lists ---------- */

typedef struct { char *p; size_t n, cap; } Str;

static void s_reserve(Str *s, size_t extra) {
    if (s->n + extra + 1 <= s->cap) return;
    size_t cap = s->cap ? s->cap : 256;
    while (cap < s->n + extra + 1) cap *= 2;
    char *p = realloc(s->p, cap);
    if (!p) abort();
    s->p = p;
    s->cap = cap;
}

static void s_reset(Str *s) { s_reserve(s, 0); s->n = 0; s->p[0] = '\0'; }

static void s_add(Str *s, const char *t) {
    size_t len = strlen(t);
    s_reserve(s, len);
    memcpy(s->p + s->n, t, len + 1);
    s->n += len;
}

static void s_fmt(Str *s, const char *fmt, ...) {
    va_list ap;
    va_start(ap, fmt);
    int len = vsnprintf(NULL, 0, fmt, ap);
    va_end(ap);
    if (len <= 0) return;
    s_reserve(s, (size_t)len);
    va_start(ap, fmt);
    vsnprintf(s->p + s->n, (size_t)len + 1, fmt, ap);
    va_end(ap);
    s->n += (size_t)len;
}

/* A JSON number as text (%.6g, 0 for NaN/inf, '.' whatever the C locale says), in one of 16
   rotating buffers so that one s_fmt call can take several; only used under the mutex. */
static const char *N(double v) {
    static char ring[16][32];
    static unsigned next;
    char *b = ring[next++ % 16];
    snprintf(b, 32, "%.6g", isfinite(v) ? v : 0.0);
    for (char *c = b; *c; c++) if (*c == ',') *c = '.';
    return b;
}

static void s_jstr(Str *s, const char *t) {
    s_add(s, "\"");
    for (const unsigned char *c = (const unsigned char *)(t ? t : ""); *c; c++) {
        if (*c == '"') s_add(s, "\\\"");
        else if (*c == '\\') s_add(s, "\\\\");
        else if (*c == '\n') s_add(s, "\\n");
        else if (*c == '\r') s_add(s, "\\r");
        else if (*c == '\t') s_add(s, "\\t");
        else if (*c < 0x20) s_fmt(s, "\\u%04x", *c);
        else { char one[2] = { (char)*c, 0 }; s_add(s, one); }
    }
    s_add(s, "\"");
}

static const char *s_bool(bool b) { return b ? "true" : "false"; }

#define LIST(T) struct { T *v; size_t n, cap; }
#define PUSH(list, item) do { \
        if ((list).n == (list).cap) { \
            size_t nc_ = (list).cap ? (list).cap * 2 : 16; \
            void *np_ = realloc((list).v, nc_ * sizeof *(list).v); \
            if (!np_) abort(); \
            (list).v = np_; (list).cap = nc_; \
        } \
        (list).v[(list).n++] = (item); \
    } while (0)
#define REMOVE_AT(list, i) do { \
        memmove(&(list).v[(i)], &(list).v[(i) + 1], ((list).n - (i) - 1) * sizeof *(list).v); \
        (list).n--; \
    } while (0)

static char *dupstr(const char *s) {
    char *d = strdup(s ? s : "");
    if (!d) abort();
    return d;
}

/* ---------- state ---------- */

typedef struct { bool ok; int format, channels, bits, blockAlign; int64_t dataOffset, frames; } WavInfo;
typedef struct { int32_t track, channel, note; float velocity; } LiveNote;
typedef struct { int32_t track, channel, note; float velocity; int64_t start, duration; } SchedNote;
typedef struct { int32_t id; char *path; int32_t root; } Sampler;          /* path NULL: empty */
typedef struct { int32_t track; char *path; int32_t root; char format[4]; } TrackInstrument;
typedef struct { int32_t track; float attack, decay, sustain, release; } Envelope;
typedef struct { int32_t id, track; char *path; int64_t start, sourceStart, length; float gain; WavInfo wav; } Clip;
typedef struct { int32_t id, track; char *path, *name; bool editorOpen; float params[VST_PARAM_COUNT]; } Plugin;
typedef struct { int32_t id; float gain, pan; bool mute, solo; } Channel;
typedef struct { char *name, *path; } ScanEntry;

static struct {
    bool initialized, audioRunning, playing;
    char *driver, *device;
    double sampleRate, bpm;
    int32_t bufferSize;
    int64_t anchorPosition;   /* position at anchorTime */
    double anchorTime;        /* CLOCK_MONOTONIC seconds */
    float masterGain;
    bool toneOn;
    float toneFrequency, toneGain;
    LIST(LiveNote) live;
    LIST(SchedNote) sched;
    LIST(Sampler) samplers;
    LIST(TrackInstrument) trackInstruments;
    LIST(Envelope) envelopes;
    LIST(Clip) clips;
    LIST(Plugin) plugins;
    LIST(Channel) channels;
    char *scanPath;
    LIST(ScanEntry) scan;
} E;

static pthread_mutex_t g_mutex = PTHREAD_MUTEX_INITIALIZER;
static char g_error[4096];
#define LOCK() pthread_mutex_lock(&g_mutex)
#define UNLOCK() pthread_mutex_unlock(&g_mutex)
#define BEGIN() do { LOCK(); g_error[0] = '\0'; } while (0)

static bool fail(const char *fmt, ...) {
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(g_error, sizeof g_error, fmt, ap);
    va_end(ap);
    return false;
}

static bool need_init(const char *fn) {
    if (E.initialized) return true;
    return fail("%s: the engine is not initialised (call InitAudioEngine first)", fn);
}

static double now_seconds(void) {
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (double)ts.tv_sec + (double)ts.tv_nsec / 1e9;
}

/* The playhead moves only while the transport plays and audio runs. */
static int64_t position_now(void) {
    if (!(E.playing && E.audioRunning)) return E.anchorPosition;
    double elapsed = now_seconds() - E.anchorTime;
    if (elapsed < 0) elapsed = 0;
    return E.anchorPosition + (int64_t)floor(elapsed * E.sampleRate);
}

/* Fix the current position before anything that changes how it moves. */
static void reanchor(void) {
    E.anchorPosition = position_now();
    E.anchorTime = now_seconds();
}

static void free_state(void) {
    free(E.driver);
    free(E.device);
    free(E.live.v);
    free(E.sched.v);
    for (size_t i = 0; i < E.samplers.n; i++) free(E.samplers.v[i].path);
    free(E.samplers.v);
    for (size_t i = 0; i < E.trackInstruments.n; i++) free(E.trackInstruments.v[i].path);
    free(E.trackInstruments.v);
    free(E.envelopes.v);
    for (size_t i = 0; i < E.clips.n; i++) free(E.clips.v[i].path);
    free(E.clips.v);
    for (size_t i = 0; i < E.plugins.n; i++) { free(E.plugins.v[i].path); free(E.plugins.v[i].name); }
    free(E.plugins.v);
    free(E.channels.v);
    free(E.scanPath);
    for (size_t i = 0; i < E.scan.n; i++) { free(E.scan.v[i].name); free(E.scan.v[i].path); }
    free(E.scan.v);
}

static void reset_state(void) {
    free_state();
    memset(&E, 0, sizeof E);
    E.driver = dupstr(DEFAULT_DRIVER);
    E.device = dupstr(DEFAULT_DEVICE);
    E.sampleRate = 48000.0;
    E.bufferSize = 512;
    E.bpm = 120.0;
    E.masterGain = 1.0f;
    E.toneFrequency = 440.0f;
    E.anchorTime = now_seconds();
    E.scanPath = dupstr("");
}

/* The engine's state exists from load; InitAudioEngine and ShutdownAudioEngine reset it. */
__attribute__((constructor)) static void init_state(void) { reset_state(); }

/* ---------- lookups ---------- */

static Channel *channel_get(int32_t id) {
    for (size_t i = 0; i < E.channels.n; i++) if (E.channels.v[i].id == id) return &E.channels.v[i];
    Channel c = { id, 1.0f, 0.0f, false, false };
    PUSH(E.channels, c);
    return &E.channels.v[E.channels.n - 1];
}

static Sampler *sampler_get(int32_t id) {
    for (size_t i = 0; i < E.samplers.n; i++) if (E.samplers.v[i].id == id) return &E.samplers.v[i];
    return NULL;
}

static TrackInstrument *track_instrument_get(int32_t track) {
    for (size_t i = 0; i < E.trackInstruments.n; i++) if (E.trackInstruments.v[i].track == track) return &E.trackInstruments.v[i];
    return NULL;
}

static Clip *clip_get(int32_t id) {
    for (size_t i = 0; i < E.clips.n; i++) if (E.clips.v[i].id == id) return &E.clips.v[i];
    return NULL;
}

static Plugin *plugin_get(int32_t id) {
    for (size_t i = 0; i < E.plugins.n; i++) if (E.plugins.v[i].id == id) return &E.plugins.v[i];
    return NULL;
}

/* A track can play notes when a loaded sampler with its id, a track instrument or a VST3 serves it. */
static bool track_has_instrument(int32_t track) {
    Sampler *s = sampler_get(track);
    if (s && s->path) return true;
    if (track_instrument_get(track)) return true;
    for (size_t i = 0; i < E.plugins.n; i++) if (E.plugins.v[i].track == track) return true;
    return false;
}

/* ---------- files and WAV ---------- */

static bool is_file(const char *p) { struct stat st; return p && *p && stat(p, &st) == 0 && S_ISREG(st.st_mode); }
static bool is_dir(const char *p) { struct stat st; return p && *p && stat(p, &st) == 0 && S_ISDIR(st.st_mode); }
static bool exists(const char *p) { struct stat st; return p && *p && stat(p, &st) == 0; }

static bool ends_with_ci(const char *s, size_t len, const char *suffix) {
    size_t k = strlen(suffix);
    if (len < k) return false;
    for (size_t i = 0; i < k; i++)
        if (tolower((unsigned char)s[len - k + i]) != tolower((unsigned char)suffix[i])) return false;
    return true;
}

/* Length of a path without its trailing separators. */
static size_t trimmed_len(const char *p) {
    size_t n = strlen(p);
    while (n > 1 && (p[n - 1] == '/' || p[n - 1] == '\\')) n--;
    return n;
}

static uint32_t le16(const unsigned char *b) { return (uint32_t)b[0] | ((uint32_t)b[1] << 8); }
static uint32_t le32(const unsigned char *b) { return le16(b) | (le16(b + 2) << 16); }

/* Returns true when the file starts with RIFF....WAVE; w->ok tells whether its data can be read
   (PCM 8/16/24/32-bit, float 32/64-bit, plain or WAVE_FORMAT_EXTENSIBLE). */
static bool wav_probe(const char *path, WavInfo *w) {
    memset(w, 0, sizeof *w);
    FILE *f = fopen(path, "rb");
    if (!f) return false;
    unsigned char h[40];
    if (fread(h, 1, 12, f) != 12 || memcmp(h, "RIFF", 4) != 0 || memcmp(h + 8, "WAVE", 4) != 0) { fclose(f); return false; }
    fseeko(f, 0, SEEK_END);
    int64_t fileSize = (int64_t)ftello(f);
    int64_t at = 12, dataSize = -1;
    bool haveFmt = false;
    while (at + 8 <= fileSize && !(haveFmt && dataSize >= 0)) {
        fseeko(f, (off_t)at, SEEK_SET);
        if (fread(h, 1, 8, f) != 8) break;
        int64_t size = le32(h + 4);
        if (memcmp(h, "fmt ", 4) == 0 && size >= 16) {
            size_t want = size < 40 ? (size_t)size : 40;
            if (fread(h, 1, want, f) != want) break;
            w->format = (int)le16(h);
            w->channels = (int)le16(h + 2);
            w->blockAlign = (int)le16(h + 12);
            w->bits = (int)le16(h + 14);
            if (w->format == 0xFFFE && want >= 26) w->format = (int)le16(h + 24);
            haveFmt = true;
        } else if (memcmp(h, "data", 4) == 0) {
            w->dataOffset = at + 8;
            dataSize = size;
            if (dataSize > fileSize - w->dataOffset) dataSize = fileSize - w->dataOffset;
        }
        at += 8 + size + (size & 1);
    }
    fclose(f);
    bool pcm = w->format == 1 && (w->bits == 8 || w->bits == 16 || w->bits == 24 || w->bits == 32);
    bool flt = w->format == 3 && (w->bits == 32 || w->bits == 64);
    if (haveFmt && dataSize >= 0 && w->channels > 0 && (pcm || flt)) {
        w->blockAlign = w->channels * (w->bits / 8);
        w->frames = dataSize / w->blockAlign;
        w->ok = true;
    }
    return true;
}

static double wav_sample(const WavInfo *w, const unsigned char *b) {
    switch (w->bits) {
    case 8: return ((int)b[0] - 128) / 128.0;
    case 16: return (int16_t)le16(b) / 32768.0;
    case 24: { int32_t v = (int32_t)(b[0] | (b[1] << 8) | (b[2] << 16)); if (v & 0x800000) v -= 0x1000000; return v / 8388608.0; }
    case 32:
        if (w->format == 3) { float f; uint32_t u = le32(b); memcpy(&f, &u, 4); return f; }
        return (int32_t)le32(b) / 2147483648.0;
    default: {
        uint64_t u = (uint64_t)le32(b) | ((uint64_t)le32(b + 4) << 32);
        double d; memcpy(&d, &u, 8); return d;
    }
    }
}

/* Peak of |sample| per side over `count` frames from `frame`; a mono file gives both sides. */
static void wav_peak(const char *path, const WavInfo *w, int64_t frame, int64_t count, double *left, double *right) {
    *left = *right = 0.0;
    if (!w->ok || frame < 0 || frame >= w->frames || count <= 0) return;
    if (count > w->frames - frame) count = w->frames - frame;
    FILE *f = fopen(path, "rb");
    if (!f) return;
    size_t bytes = (size_t)count * (size_t)w->blockAlign;
    unsigned char *buf = malloc(bytes);
    if (buf && fseeko(f, (off_t)(w->dataOffset + frame * w->blockAlign), SEEK_SET) == 0) {
        size_t got = fread(buf, 1, bytes, f) / (size_t)w->blockAlign;
        int bps = w->bits / 8;
        for (size_t i = 0; i < got; i++) {
            const unsigned char *fr = buf + i * (size_t)w->blockAlign;
            double l = fabs(wav_sample(w, fr));
            double r = w->channels > 1 ? fabs(wav_sample(w, fr + bps)) : l;
            if (isfinite(l) && l > *left) *left = l;
            if (isfinite(r) && r > *right) *right = r;
        }
    }
    free(buf);
    fclose(f);
}

/* ---------- lifecycle and device settings ---------- */

EXPORT bool InitAudioEngine(void) {
    BEGIN();
    if (!E.initialized) { reset_state(); E.initialized = true; }
    UNLOCK();
    return true;
}

EXPORT void ShutdownAudioEngine(void) {
    BEGIN();
    reset_state();
    UNLOCK();
}

EXPORT bool StartAudio(void) {
    BEGIN();
    bool ok = need_init("StartAudio");
    if (ok && !E.audioRunning) { reanchor(); E.audioRunning = true; }
    UNLOCK();
    return ok;
}

EXPORT void StopAudio(void) {
    BEGIN();
    if (E.initialized && E.audioRunning) { reanchor(); E.audioRunning = false; }
    UNLOCK();
}

static bool set_name(char **field, const char *value, const char *fn, const char *what) {
    if (!need_init(fn)) return false;
    if (!value || !*value) return fail("%s: the %s name is empty", fn, what);
    free(*field);
    *field = dupstr(value);
    return true;
}

EXPORT bool SetDriverType(const char *driverType) {
    BEGIN();
    bool ok = set_name(&E.driver, driverType, "SetDriverType", "driver type");
    UNLOCK();
    return ok;
}

EXPORT bool SetOutputDevice(const char *deviceName) {
    BEGIN();
    bool ok = set_name(&E.device, deviceName, "SetOutputDevice", "output device");
    UNLOCK();
    return ok;
}

EXPORT bool SetSampleRate(double sampleRate) {
    BEGIN();
    bool ok = need_init("SetSampleRate");
    if (ok && !(sampleRate >= 8000.0 && sampleRate <= 384000.0))
        ok = fail("SetSampleRate: %g Hz is outside 8000..384000", sampleRate);
    if (ok) { reanchor(); E.sampleRate = sampleRate; }
    UNLOCK();
    return ok;
}

EXPORT bool SetBufferSize(int32_t bufferSize) {
    BEGIN();
    bool ok = need_init("SetBufferSize");
    if (ok && (bufferSize < 16 || bufferSize > 8192))
        ok = fail("SetBufferSize: %d samples is outside 16..8192", (int)bufferSize);
    if (ok) E.bufferSize = bufferSize;
    UNLOCK();
    return ok;
}

EXPORT double GetCurrentSampleRate(void) { LOCK(); double v = E.sampleRate; UNLOCK(); return v; }
EXPORT int32_t GetCurrentBufferSize(void) { LOCK(); int32_t v = E.bufferSize; UNLOCK(); return v; }

EXPORT double GetCurrentLatencyMs(void) {
    LOCK();
    double v = E.bufferSize * 1000.0 / E.sampleRate;
    UNLOCK();
    return v;
}

static Str r_driver, r_device, r_meters, r_status, r_plugins, r_error;

EXPORT const char *GetCurrentDriverType(void) {
    LOCK(); s_reset(&r_driver); s_add(&r_driver, E.driver); UNLOCK();
    return r_driver.p;
}

EXPORT const char *GetCurrentOutputDeviceName(void) {
    LOCK(); s_reset(&r_device); s_add(&r_device, E.device); UNLOCK();
    return r_device.p;
}

/* ---------- transport ---------- */

EXPORT void PlayTransport(void) {
    BEGIN();
    if (need_init("PlayTransport") && !E.playing) { reanchor(); E.playing = true; }
    UNLOCK();
}

/* Stops where it is and drops every scheduled note (callers re-schedule before each play). */
EXPORT void StopTransport(void) {
    BEGIN();
    if (E.initialized) {
        reanchor();
        E.playing = false;
        E.sched.n = 0;
    }
    UNLOCK();
}

EXPORT void SetBpm(double bpm) {
    BEGIN();
    if (need_init("SetBpm")) {
        if (!(bpm > 0.0 && bpm <= 1000.0)) fail("SetBpm: %g is not a tempo in 0..1000", bpm);
        else E.bpm = bpm;
    }
    UNLOCK();
}

EXPORT double GetBpm(void) { LOCK(); double v = E.bpm; UNLOCK(); return v; }

EXPORT void SetTimelinePositionSamples(int64_t samplePosition) {
    BEGIN();
    if (need_init("SetTimelinePositionSamples")) {
        E.anchorPosition = samplePosition < 0 ? 0 : samplePosition;
        E.anchorTime = now_seconds();
    }
    UNLOCK();
}

EXPORT int64_t GetTimelinePositionSamples(void) { LOCK(); int64_t v = position_now(); UNLOCK(); return v; }
EXPORT bool IsTransportPlaying(void) { LOCK(); bool v = E.playing; UNLOCK(); return v; }

/* ---------- MIDI ---------- */

static bool check_note(const char *fn, int32_t channel, int32_t note) {
    if (!need_init(fn)) return false;
    if (channel < 0 || channel > 16) return fail("%s: channel %d is outside 0..16", fn, (int)channel);
    if (note < 0 || note > 127) return fail("%s: note %d is outside 0..127", fn, (int)note);
    return true;
}

static float clamp01(float v) { return v < 0.0f ? 0.0f : (v > 1.0f ? 1.0f : v); }

static void note_off(int32_t track, int32_t channel, int32_t note) {
    for (size_t i = 0; i < E.live.n; i++) {
        LiveNote *l = &E.live.v[i];
        if (l->track == track && l->channel == channel && l->note == note) { REMOVE_AT(E.live, i); return; }
    }
}

/* Velocity 0 is a note off, as in MIDI. A repeated note on updates the held note's velocity. */
EXPORT void SendMidiNoteOn(int32_t trackId, int32_t channel, int32_t note, float velocity) {
    BEGIN();
    if (check_note("SendMidiNoteOn", channel, note)) {
        if (isnan(velocity)) fail("SendMidiNoteOn: velocity is not a number");
        else if (clamp01(velocity) == 0.0f) note_off(trackId, channel, note);
        else {
            note_off(trackId, channel, note);
            LiveNote l = { trackId, channel, note, clamp01(velocity) };
            PUSH(E.live, l);
        }
    }
    UNLOCK();
}

EXPORT void SendMidiNoteOff(int32_t trackId, int32_t channel, int32_t note) {
    BEGIN();
    if (check_note("SendMidiNoteOff", channel, note)) note_off(trackId, channel, note);
    UNLOCK();
}

static void schedule(const char *fn, int32_t track, int32_t channel, int32_t note, float velocity, int64_t start, int64_t duration) {
    if (!check_note(fn, channel, note)) return;
    if (isnan(velocity)) { fail("%s: velocity is not a number", fn); return; }
    if (start < 0) { fail("%s: the start is negative", fn); return; }
    if (duration <= 0) { fail("%s: the duration must be positive", fn); return; }
    SchedNote s = { track, channel, note, clamp01(velocity), start, duration };
    PUSH(E.sched, s);
}

EXPORT void ScheduleMidiNoteSamples(int32_t trackId, int32_t channel, int32_t note, float velocity, int64_t startSample, int64_t durationSamples) {
    BEGIN();
    schedule("ScheduleMidiNoteSamples", trackId, channel, note, velocity, startSample, durationSamples);
    UNLOCK();
}

/* Beats become samples at the bpm and sample rate current at the call; later tempo changes
   do not move notes already scheduled. */
EXPORT void ScheduleMidiNoteBeats(int32_t trackId, int32_t channel, int32_t note, float velocity, double startBeat, double durationBeats) {
    BEGIN();
    double perBeat = E.initialized ? 60.0 / E.bpm * E.sampleRate : 0.0;
    if (!need_init("ScheduleMidiNoteBeats")) { /* error set */ }
    else if (!isfinite(startBeat) || !isfinite(durationBeats) || fabs(startBeat) > 1e9 || fabs(durationBeats) > 1e9)
        fail("ScheduleMidiNoteBeats: the beats are not finite numbers in range");
    else schedule("ScheduleMidiNoteBeats", trackId, channel, note, velocity,
                  (int64_t)llround(startBeat * perBeat), (int64_t)llround(durationBeats * perBeat));
    UNLOCK();
}

/* ---------- instruments ---------- */

/* Creating an id that exists replaces it with an empty sampler. */
EXPORT bool CreateSamplerInstrument(int32_t instrumentId) {
    BEGIN();
    bool ok = need_init("CreateSamplerInstrument");
    if (ok && instrumentId < 0) ok = fail("CreateSamplerInstrument: id %d is negative", (int)instrumentId);
    if (ok) {
        Sampler *s = sampler_get(instrumentId);
        if (s) { free(s->path); s->path = NULL; s->root = 60; }
        else { Sampler n = { instrumentId, NULL, 60 }; PUSH(E.samplers, n); }
    }
    UNLOCK();
    return ok;
}

EXPORT bool LoadSampleToInstrument(int32_t instrumentId, const char *path, int32_t rootNote) {
    BEGIN();
    bool ok = need_init("LoadSampleToInstrument");
    Sampler *s = ok ? sampler_get(instrumentId) : NULL;
    WavInfo w;
    if (ok && !s) ok = fail("LoadSampleToInstrument: no sampler instrument %d (call CreateSamplerInstrument first)", (int)instrumentId);
    if (ok && (rootNote < 0 || rootNote > 127)) ok = fail("LoadSampleToInstrument: root note %d is outside 0..127", (int)rootNote);
    if (ok && !is_file(path)) ok = fail("LoadSampleToInstrument: file not found: %s", path ? path : "(null)");
    if (ok && !wav_probe(path, &w)) ok = fail("LoadSampleToInstrument: not a RIFF/WAVE file: %s", path);
    if (ok) {
        free(s->path);
        s->path = dupstr(path);
        s->root = rootNote;
        channel_get(instrumentId);
    }
    UNLOCK();
    return ok;
}

/* Replaces whatever track instrument the track had. */
EXPORT bool LoadInstrumentToTrack(int32_t trackId, const char *path, int32_t rootNote) {
    static const char *formats[] = { "wav", "sf2", "sfz", "pat" };
    BEGIN();
    bool ok = need_init("LoadInstrumentToTrack");
    const char *format = NULL;
    WavInfo w;
    if (ok && (rootNote < 0 || rootNote > 127)) ok = fail("LoadInstrumentToTrack: root note %d is outside 0..127", (int)rootNote);
    if (ok && !is_file(path)) ok = fail("LoadInstrumentToTrack: file not found: %s", path ? path : "(null)");
    if (ok) {
        for (int i = 0; i < 4; i++) {
            char ext[6] = ".";
            strcat(ext, formats[i]);
            if (ends_with_ci(path, strlen(path), ext)) format = formats[i];
        }
        if (!format) ok = fail("LoadInstrumentToTrack: unsupported instrument format (need .wav, .sf2, .sfz or .pat): %s", path);
    }
    if (ok && strcmp(format, "wav") == 0 && !wav_probe(path, &w))
        ok = fail("LoadInstrumentToTrack: not a RIFF/WAVE file: %s", path);
    if (ok) {
        TrackInstrument *t = track_instrument_get(trackId);
        if (!t) { TrackInstrument n = { trackId, NULL, 0, "" }; PUSH(E.trackInstruments, n); t = &E.trackInstruments.v[E.trackInstruments.n - 1]; }
        free(t->path);
        t->path = dupstr(path);
        t->root = rootNote;
        strcpy(t->format, format);
        channel_get(trackId);
    }
    UNLOCK();
    return ok;
}

/* Removes the track instrument and the sampler with the track's id (it serves that track).
   Returns true whenever the engine is initialised: afterwards the track has neither, which is
   what callers check before loading another instrument. */
EXPORT bool ClearTrackInstrument(int32_t trackId) {
    BEGIN();
    bool ok = need_init("ClearTrackInstrument");
    if (ok) {
        TrackInstrument *t = track_instrument_get(trackId);
        if (t) { free(t->path); REMOVE_AT(E.trackInstruments, (size_t)(t - E.trackInstruments.v)); }
        Sampler *sm = sampler_get(trackId);
        if (sm) { free(sm->path); REMOVE_AT(E.samplers, (size_t)(sm - E.samplers.v)); }
    }
    UNLOCK();
    return ok;
}

EXPORT bool SetSamplerEnvelope(int32_t trackId, float attackSeconds, float decaySeconds, float sustainLevel, float releaseSeconds) {
    BEGIN();
    bool ok = need_init("SetSamplerEnvelope");
    if (ok && !(attackSeconds >= 0 && decaySeconds >= 0 && releaseSeconds >= 0 && isfinite(attackSeconds)
                && isfinite(decaySeconds) && isfinite(releaseSeconds) && !isnan(sustainLevel)))
        ok = fail("SetSamplerEnvelope: times must be finite and not negative");
    if (ok) {
        Envelope *e = NULL;
        for (size_t i = 0; i < E.envelopes.n; i++) if (E.envelopes.v[i].track == trackId) e = &E.envelopes.v[i];
        if (!e) { Envelope n = { trackId, 0, 0, 0, 0 }; PUSH(E.envelopes, n); e = &E.envelopes.v[E.envelopes.n - 1]; }
        e->attack = attackSeconds;
        e->decay = decaySeconds;
        e->sustain = clamp01(sustainLevel);
        e->release = releaseSeconds;
    }
    UNLOCK();
    return ok;
}

/* ---------- mixer and test tone ---------- */

static bool check_level(const char *fn, float v) {
    if (!need_init(fn)) return false;
    if (!isfinite(v)) return fail("%s: the value is not a finite number", fn);
    return true;
}

static float clamp_pan(float p) { return p < -1.0f ? -1.0f : (p > 1.0f ? 1.0f : p); }

EXPORT void SetTrackVolume(int32_t trackId, float volume) {
    BEGIN();
    if (check_level("SetTrackVolume", volume)) channel_get(trackId)->gain = volume < 0 ? 0 : volume;
    UNLOCK();
}

EXPORT void SetTrackPan(int32_t trackId, float pan) {
    BEGIN();
    if (check_level("SetTrackPan", pan)) channel_get(trackId)->pan = clamp_pan(pan);
    UNLOCK();
}

EXPORT void SetMixerChannel(int32_t channelId, float gain, float pan, bool mute, bool solo) {
    BEGIN();
    if (check_level("SetMixerChannel", gain) && check_level("SetMixerChannel", pan)) {
        Channel *c = channel_get(channelId);
        c->gain = gain < 0 ? 0 : gain;
        c->pan = clamp_pan(pan);
        c->mute = mute;
        c->solo = solo;
    }
    UNLOCK();
}

EXPORT void SetMasterGain(float gain) {
    BEGIN();
    if (check_level("SetMasterGain", gain)) E.masterGain = gain < 0 ? 0 : gain;
    UNLOCK();
}

EXPORT bool PlayTestTone(float frequency, float gain) {
    BEGIN();
    bool ok = need_init("PlayTestTone");
    if (ok && !(frequency > 0 && frequency <= 24000)) ok = fail("PlayTestTone: frequency %g Hz is outside (0, 24000]", (double)frequency);
    if (ok && isnan(gain)) ok = fail("PlayTestTone: gain is not a number");
    if (ok) { E.toneOn = true; E.toneFrequency = frequency; E.toneGain = clamp01(gain); }
    UNLOCK();
    return ok;
}

EXPORT void StopTestTone(void) {
    BEGIN();
    E.toneOn = false;
    UNLOCK();
}

/* ---------- audio clips ---------- */

/* Length 0 means "to the end of the file" when the WAV data can be read; for a file that is not
   a readable WAV it stays 0 and the clip is kept but never sounds. Positions are file frames. */
EXPORT bool AddAudioClip(int32_t clipId, int32_t trackId, const char *filePath, int64_t timelineStartSample, int64_t sourceStartSample, int64_t lengthSamples) {
    BEGIN();
    bool ok = need_init("AddAudioClip");
    if (ok && !is_file(filePath)) ok = fail("AddAudioClip: file not found: %s", filePath ? filePath : "(null)");
    if (ok && (timelineStartSample < 0 || sourceStartSample < 0 || lengthSamples < 0))
        ok = fail("AddAudioClip: timeline start, source start and length must not be negative");
    if (ok) {
        Clip c = { clipId, trackId, dupstr(filePath), timelineStartSample, sourceStartSample, lengthSamples, 1.0f, { 0 } };
        wav_probe(filePath, &c.wav);
        if (c.length == 0 && c.wav.ok) c.length = c.wav.frames > c.sourceStart ? c.wav.frames - c.sourceStart : 0;
        Clip *old = clip_get(clipId);
        if (old) { free(old->path); *old = c; }
        else PUSH(E.clips, c);
        channel_get(trackId);
    }
    UNLOCK();
    return ok;
}

EXPORT bool RemoveAudioClip(int32_t clipId) {
    BEGIN();
    bool ok = need_init("RemoveAudioClip");
    Clip *c = ok ? clip_get(clipId) : NULL;
    if (ok && !c) ok = fail("RemoveAudioClip: no clip %d", (int)clipId);
    if (ok) { free(c->path); REMOVE_AT(E.clips, (size_t)(c - E.clips.v)); }
    UNLOCK();
    return ok;
}

EXPORT bool SetAudioClipGain(int32_t clipId, float gain) {
    BEGIN();
    bool ok = check_level("SetAudioClipGain", gain);
    Clip *c = ok ? clip_get(clipId) : NULL;
    if (ok && !c) ok = fail("SetAudioClipGain: no clip %d", (int)clipId);
    if (ok) c->gain = gain < 0 ? 0 : gain;
    UNLOCK();
    return ok;
}

/* ---------- VST3 ---------- */

static char *vst3_name(const char *path) {
    size_t end = trimmed_len(path), start = end;
    while (start > 0 && path[start - 1] != '/' && path[start - 1] != '\\') start--;
    size_t len = end - start;
    if (ends_with_ci(path + start, len, ".vst3")) len -= 5;
    char *name = malloc(len + 1);
    if (!name) abort();
    memcpy(name, path + start, len);
    name[len] = '\0';
    return name;
}

/* Every file or folder named *.vst3 is a plug-in; folders not so named are walked, bundles are
   not entered, and symbolic links to folders are not followed (no loops). */
static void scan_dir(const char *dir, int depth) {
    DIR *d = opendir(dir);
    if (!d) return;
    struct dirent *ent;
    size_t dlen = strlen(dir);
    bool slash = dlen > 0 && dir[dlen - 1] == '/';
    while ((ent = readdir(d)) != NULL) {
        const char *nm = ent->d_name;
        if (strcmp(nm, ".") == 0 || strcmp(nm, "..") == 0) continue;
        char *full = malloc(dlen + strlen(nm) + 2);
        if (!full) abort();
        sprintf(full, "%s%s%s", dir, slash ? "" : "/", nm);
        struct stat st;
        if (ends_with_ci(nm, strlen(nm), ".vst3")) {
            ScanEntry e = { vst3_name(full), full };
            PUSH(E.scan, e);
            continue;
        }
        if (depth < 64 && lstat(full, &st) == 0 && S_ISDIR(st.st_mode)) scan_dir(full, depth + 1);
        free(full);
    }
    closedir(d);
}

static int scan_cmp(const void *a, const void *b) { return strcmp(((const ScanEntry *)a)->path, ((const ScanEntry *)b)->path); }

/* A failed scan leaves the previous scan's list in place. */
EXPORT bool ScanVST3Path(const char *path) {
    BEGIN();
    bool ok = need_init("ScanVST3Path");
    if (ok && !is_dir(path)) ok = fail("ScanVST3Path: not an existing folder: %s", path ? path : "(null)");
    if (ok) {
        for (size_t i = 0; i < E.scan.n; i++) { free(E.scan.v[i].name); free(E.scan.v[i].path); }
        E.scan.n = 0;
        free(E.scanPath);
        E.scanPath = dupstr(path);
        scan_dir(path, 0);
        if (E.scan.n > 1) qsort(E.scan.v, E.scan.n, sizeof *E.scan.v, scan_cmp);
    }
    UNLOCK();
    return ok;
}

EXPORT const char *GetVST3PluginsJson(void) {
    LOCK();
    s_reset(&r_plugins);
    s_add(&r_plugins, "{\"scanPath\":");
    s_jstr(&r_plugins, E.scanPath);
    s_fmt(&r_plugins, ",\"count\":%zu,\"plugins\":[", E.scan.n);
    for (size_t i = 0; i < E.scan.n; i++) {
        s_add(&r_plugins, i ? ",{\"name\":" : "{\"name\":");
        s_jstr(&r_plugins, E.scan.v[i].name);
        s_add(&r_plugins, ",\"path\":");
        s_jstr(&r_plugins, E.scan.v[i].path);
        s_add(&r_plugins, "}");
    }
    s_add(&r_plugins, "]}");
    UNLOCK();
    return r_plugins.p;
}

/* A plug-in gets VST_PARAM_COUNT parameters at 0.0; loading an id that exists replaces it. */
EXPORT bool LoadVST3(int32_t pluginId, const char *path, int32_t trackId) {
    BEGIN();
    bool ok = need_init("LoadVST3");
    if (ok && !exists(path)) ok = fail("LoadVST3: plug-in not found: %s", path ? path : "(null)");
    if (ok && !ends_with_ci(path, trimmed_len(path), ".vst3")) ok = fail("LoadVST3: not a .vst3 plug-in: %s", path);
    if (ok) {
        Plugin p = { pluginId, trackId, dupstr(path), vst3_name(path), false, { 0 } };
        Plugin *old = plugin_get(pluginId);
        if (old) { free(old->path); free(old->name); *old = p; }
        else PUSH(E.plugins, p);
        channel_get(trackId);
    }
    UNLOCK();
    return ok;
}

EXPORT bool SetVST3Parameter(int32_t pluginId, int32_t parameterIndex, float normalizedValue) {
    BEGIN();
    bool ok = need_init("SetVST3Parameter");
    Plugin *p = ok ? plugin_get(pluginId) : NULL;
    if (ok && !p) ok = fail("SetVST3Parameter: no plug-in %d is loaded", (int)pluginId);
    if (ok && (parameterIndex < 0 || parameterIndex >= VST_PARAM_COUNT))
        ok = fail("SetVST3Parameter: parameter %d is outside 0..%d", (int)parameterIndex, VST_PARAM_COUNT - 1);
    if (ok && isnan(normalizedValue)) ok = fail("SetVST3Parameter: value is not a number");
    if (ok) p->params[parameterIndex] = clamp01(normalizedValue);
    UNLOCK();
    return ok;
}

EXPORT bool OpenVST3Editor(int32_t pluginId) {
    BEGIN();
    bool ok = need_init("OpenVST3Editor");
    Plugin *p = ok ? plugin_get(pluginId) : NULL;
    if (ok && !p) ok = fail("OpenVST3Editor: no plug-in %d is loaded", (int)pluginId);
    if (ok) p->editorOpen = true;
    UNLOCK();
    return ok;
}

/* Returns true whenever the engine is initialised (the track then has no plug-in), like
   ClearTrackInstrument. */
EXPORT bool UnloadVST3ForTrack(int32_t trackId) {
    BEGIN();
    bool ok = need_init("UnloadVST3ForTrack");
    for (size_t i = 0; ok && i < E.plugins.n;) {
        if (E.plugins.v[i].track == trackId) { free(E.plugins.v[i].path); free(E.plugins.v[i].name); REMOVE_AT(E.plugins, i); }
        else i++;
    }
    UNLOCK();
    return ok;
}

/* ---------- meters ---------- */

/* Level of one channel before its gain: held notes, and (while the transport plays) scheduled
   notes covering the position, give their highest velocity on both sides when the track has an
   instrument; clips covering the position add their peak over one buffer times the clip gain. */
static void source_levels(int32_t track, int64_t pos, double *left, double *right) {
    double v = 0.0;
    *left = *right = 0.0;
    if (track_has_instrument(track)) {
        for (size_t i = 0; i < E.live.n; i++)
            if (E.live.v[i].track == track && E.live.v[i].velocity > v) v = E.live.v[i].velocity;
        for (size_t i = 0; E.playing && i < E.sched.n; i++) {
            SchedNote *s = &E.sched.v[i];
            if (s->track == track && pos >= s->start && pos < s->start + s->duration && s->velocity > v) v = s->velocity;
        }
    }
    *left = *right = v;
    for (size_t i = 0; E.playing && i < E.clips.n; i++) {
        Clip *c = &E.clips.v[i];
        if (c->track != track || pos < c->start || pos >= c->start + c->length) continue;
        int64_t count = c->start + c->length - pos;
        if (count > E.bufferSize) count = E.bufferSize;
        double l, r;
        wav_peak(c->path, &c->wav, c->sourceStart + (pos - c->start), count, &l, &r);
        *left += l * c->gain;
        *right += r * c->gain;
    }
}

EXPORT const char *GetMixerMetersJson(void) {
    LOCK();
    bool live = E.initialized && E.audioRunning, anySolo = false;
    int64_t pos = position_now();
    double masterL = 0.0, masterR = 0.0;
    double *levels = calloc(E.channels.n * 2 + 1, sizeof(double));
    if (!levels) abort();
    for (size_t i = 0; i < E.channels.n; i++) anySolo = anySolo || E.channels.v[i].solo;
    for (size_t i = 0; live && i < E.channels.n; i++) {
        Channel *c = &E.channels.v[i];
        if (c->mute || (anySolo && !c->solo)) continue;
        double l, r;
        source_levels(c->id, pos, &l, &r);
        /* balance pan law: the centre keeps both sides at unity, a side pan attenuates the other */
        levels[2 * i] = l * c->gain * (c->pan > 0 ? 1.0 - c->pan : 1.0);
        levels[2 * i + 1] = r * c->gain * (c->pan < 0 ? 1.0 + c->pan : 1.0);
        masterL += levels[2 * i];
        masterR += levels[2 * i + 1];
    }
    if (live && E.toneOn) { masterL += E.toneGain; masterR += E.toneGain; }
    s_reset(&r_meters);
    s_fmt(&r_meters, "{\"master\":{\"left\":%s,\"right\":%s},\"channels\":[", N(masterL * E.masterGain), N(masterR * E.masterGain));
    for (size_t i = 0; i < E.channels.n; i++)
        s_fmt(&r_meters, "%s{\"id\":%d,\"left\":%s,\"right\":%s}", i ? "," : "", (int)E.channels.v[i].id, N(levels[2 * i]), N(levels[2 * i + 1]));
    s_add(&r_meters, "]}");
    free(levels);
    UNLOCK();
    return r_meters.p;
}

/* ---------- status ---------- */

static void status_notes(Str *s, const char *key, bool scheduled) {
    size_t n = scheduled ? E.sched.n : E.live.n;
    s_fmt(s, ",\"%sCount\":%zu,\"%s\":[", key, n, key);
    for (size_t i = 0; i < n && i < STATUS_NOTE_CAP; i++) {
        if (scheduled) {
            const SchedNote *k = &E.sched.v[i];
            s_fmt(s, "%s{\"track\":%d,\"channel\":%d,\"note\":%d,\"velocity\":%s,\"startSample\":%" PRId64 ",\"durationSamples\":%" PRId64 "}",
                  i ? "," : "", (int)k->track, (int)k->channel, (int)k->note, N(k->velocity), k->start, k->duration);
        } else {
            const LiveNote *l = &E.live.v[i];
            s_fmt(s, "%s{\"track\":%d,\"channel\":%d,\"note\":%d,\"velocity\":%s}",
                  i ? "," : "", (int)l->track, (int)l->channel, (int)l->note, N(l->velocity));
        }
    }
    s_add(s, "]");
}

EXPORT const char *GetEngineStatusJson(void) {
    LOCK();
    Str *s = &r_status;
    s_reset(s);
    s_fmt(s, "{\"initialized\":%s,\"audioRunning\":%s,\"playing\":%s,\"positionSamples\":%" PRId64
          ",\"sampleRate\":%s,\"bufferSize\":%d,\"latencyMs\":%s,\"bpm\":%s,\"driver\":",
          s_bool(E.initialized), s_bool(E.audioRunning), s_bool(E.playing), position_now(),
          N(E.sampleRate), (int)E.bufferSize, N(E.bufferSize * 1000.0 / E.sampleRate), N(E.bpm));
    s_jstr(s, E.driver);
    s_add(s, ",\"outputDevice\":");
    s_jstr(s, E.device);
    s_fmt(s, ",\"masterGain\":%s,\"testTone\":{\"on\":%s,\"frequency\":%s,\"gain\":%s}",
          N(E.masterGain), s_bool(E.toneOn), N(E.toneFrequency), N(E.toneGain));
    status_notes(s, "scheduledNotes", true);
    status_notes(s, "liveNotes", false);
    s_add(s, ",\"samplers\":[");
    for (size_t i = 0; i < E.samplers.n; i++) {
        Sampler *x = &E.samplers.v[i];
        s_fmt(s, "%s{\"id\":%d,\"samplePath\":", i ? "," : "", (int)x->id);
        s_jstr(s, x->path ? x->path : "");
        s_fmt(s, ",\"rootNote\":%d,\"loaded\":%s}", (int)x->root, s_bool(x->path != NULL));
    }
    s_add(s, "],\"trackInstruments\":[");
    for (size_t i = 0; i < E.trackInstruments.n; i++) {
        TrackInstrument *t = &E.trackInstruments.v[i];
        s_fmt(s, "%s{\"track\":%d,\"path\":", i ? "," : "", (int)t->track);
        s_jstr(s, t->path);
        s_fmt(s, ",\"rootNote\":%d,\"format\":\"%s\"}", (int)t->root, t->format);
    }
    s_add(s, "],\"envelopes\":[");
    for (size_t i = 0; i < E.envelopes.n; i++) {
        Envelope *e = &E.envelopes.v[i];
        s_fmt(s, "%s{\"track\":%d,\"attack\":%s,\"decay\":%s,\"sustain\":%s,\"release\":%s}", i ? "," : "",
              (int)e->track, N(e->attack), N(e->decay), N(e->sustain), N(e->release));
    }
    s_add(s, "],\"clips\":[");
    for (size_t i = 0; i < E.clips.n; i++) {
        Clip *c = &E.clips.v[i];
        s_fmt(s, "%s{\"id\":%d,\"track\":%d,\"path\":", i ? "," : "", (int)c->id, (int)c->track);
        s_jstr(s, c->path);
        s_fmt(s, ",\"timelineStartSample\":%" PRId64 ",\"sourceStartSample\":%" PRId64 ",\"lengthSamples\":%" PRId64
              ",\"gain\":%s,\"readable\":%s}", c->start, c->sourceStart, c->length, N(c->gain), s_bool(c->wav.ok));
    }
    s_add(s, "],\"vst3\":[");
    for (size_t i = 0; i < E.plugins.n; i++) {
        Plugin *p = &E.plugins.v[i];
        s_fmt(s, "%s{\"id\":%d,\"track\":%d,\"name\":", i ? "," : "", (int)p->id, (int)p->track);
        s_jstr(s, p->name);
        s_add(s, ",\"path\":");
        s_jstr(s, p->path);
        s_fmt(s, ",\"editorOpen\":%s,\"parameters\":[", s_bool(p->editorOpen));
        for (int k = 0; k < VST_PARAM_COUNT; k++) s_fmt(s, "%s%s", k ? "," : "", N(p->params[k]));
        s_add(s, "]}");
    }
    s_add(s, "],\"mixer\":[");
    for (size_t i = 0; i < E.channels.n; i++) {
        Channel *c = &E.channels.v[i];
        s_fmt(s, "%s{\"id\":%d,\"gain\":%s,\"pan\":%s,\"mute\":%s,\"solo\":%s}", i ? "," : "",
              (int)c->id, N(c->gain), N(c->pan), s_bool(c->mute), s_bool(c->solo));
    }
    s_fmt(s, "],\"lastScan\":{\"done\":%s,\"path\":", s_bool(E.scanPath[0] != '\0'));
    s_jstr(s, E.scanPath);
    s_fmt(s, ",\"count\":%zu},\"lastError\":", E.scan.n);
    s_jstr(s, g_error);
    s_add(s, "}");
    UNLOCK();
    return s->p;
}

EXPORT const char *GetLastAudioEngineError(void) {
    LOCK();
    s_reset(&r_error);
    s_add(&r_error, g_error);
    UNLOCK();
    return r_error.p;
}
