/* Stand-in for RiskOfRainUpscaling.Native.dll, the mod's native D3D11/D3D12, DLSS/FSR and Reflex
 * layer (a renderer and device layer that is not rebuilt here). It keeps the same exports and does
 * plain device work from its inputs: textures are the Unity stand-in's native texture pointers,
 * { int width; int height; float *rgba; } with row 0 at the bottom, read and written on the CPU. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <math.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <uchar.h>

#include "utf16.h"

#define EXPORT(type, name) __attribute__((visibility("default"))) type RiskOfRainUpscaling_##name
enum { OFF, ERROR, WARNING, INFO, DEBUG };
enum { AUTO, DLSS, FSR };
enum { MIN_RENDER = 32 };

typedef struct { int width, height; float *rgba; } Tex;
typedef struct { uint32_t Size, Version; int32_t Width, Height; Tex *Depth; } SceneInputsDescription;
typedef struct {
    uint32_t Size, Version; int32_t Width, Height;
    void *SceneInputs; Tex *Color, *Depth, *Motion, *Output;
    int32_t OutputWidth, OutputHeight, Quality, Placement;
} UpscalerDescription;
typedef struct {
    uint32_t Size, Version; int32_t Frame, Reset;
    float Projection[16], InverseProjection[16], ClipToPrevious[16], PreviousToClip[16];
    float JitterX, JitterY, MotionScaleX, MotionScaleY, Near, Far, Fov, Aspect;
    float Position[3], Up[3], Right[3], Forward[3];
    int32_t ReversedDepth;
} CameraFrame;
typedef struct {
    uint32_t Size, Version; int32_t InputWidth, InputHeight, OutputWidth, OutputHeight;
    float Near, Far, DepthRange, MotionGain; int32_t ReversedDepth, Reserved;
    Tex *Depth, *Motion, *DepthPreview, *MotionPreview, *FinalColor, *SceneColor, *SceneBeforeHud;
} DiagnosticsDescription;
typedef struct {
    uint32_t Size, Version; int32_t UnityFrame, Reserved;
    Tex *SceneColor, *SceneBeforeHud, *Depth, *Motion, *DepthPreview, *MotionPreview, *FinalColor;
} CaptureDescription;

typedef struct { SceneInputsDescription d; int state, frame; } SceneInputs;
typedef struct {
    UpscalerDescription d; int state, kind, frame, reset; float jitterX, jitterY; double lastLog;
    Tex *maskSource, *maskTarget;                  /* sharpened outline mask upscale */
    Tex *temporalMask, *composite;                 /* temporal outlines */
    Tex *fullMask, *occlusion, *fullSobel;         /* full-resolution outlines */
} Upscaler;
typedef struct { DiagnosticsDescription d; CaptureDescription capture; int state, captureState; } Diagnostics;
typedef struct { char *name; int count, instants; double started, total, max; } Label;

static pthread_mutex_t mutex = PTHREAD_MUTEX_INITIALIZER;
static FILE *logFile;
static char logDir[4096];
static int logLevel = INFO, initialized, hooks, devices, presentation;
static int backend, preset;
static float sharpness;
static int fgKind = FSR, fgEnabled, fgMultiplier = 2, presented;
static double fgLastLog, limiterLastLog;
static int reflexLimit, pacerInterval, guardWaits;
static int64_t lastStart;
static int profiling, labelCount, profileEvents;
static Label *labels;
static char *profileContext;
static double profileWritten;
static const char *const levelNames[] = { "OFF", "ERROR", "WARNING", "INFO", "DEBUG" };
static const char *const kindNames[] = { "Auto", "DLSS", "FSR" };

static void lock(void) { pthread_mutex_lock(&mutex); }
static void unlock(void) { pthread_mutex_unlock(&mutex); }
static int64_t nanos(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec * 1000000000LL + t.tv_nsec; }
static double millis(void) { return nanos() / 1e6; }
static int throttle(double *last) { double now = millis(); if (now - *last < 1000) return 0; *last = now; return 1; }

static void stamp(char *out, size_t size)
{
    struct timespec now; struct tm utc;
    clock_gettime(CLOCK_REALTIME, &now); gmtime_r(&now.tv_sec, &utc);
    size_t n = strftime(out, size, "%Y-%m-%dT%H:%M:%S", &utc);
    snprintf(out + n, size - n, ".%03dZ", (int)(now.tv_nsec / 1000000));
}

static void say(int level, const char *format, ...)
{
    if (level > logLevel || !logFile) return;
    char line[2048], time[40]; va_list args;
    va_start(args, format); vsnprintf(line, sizeof line, format, args); va_end(args);
    stamp(time, sizeof time);
    fprintf(logFile, "%s %s %s\n", time, levelNames[level], line);
    fflush(logFile);
}

static void makeDirs(const char *path)
{
    char dir[4096];
    snprintf(dir, sizeof dir, "%s", path);
    for (char *p = dir + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(dir, 0755); *p = '/'; }
    mkdir(dir, 0755);
}

static char *trim(char *s)
{
    while (*s == ' ' || *s == '\t') s++;
    char *end = s + strlen(s);
    while (end > s && strchr(" \t\r\n", end[-1])) *--end = 0;
    return s;
}

/* Reads [Frame Generation] Enabled and Backend from BepInEx/config/<GUID>.cfg beside the logs folder. */
static void readConfig(const char *logs, int *enabled, int *kind)
{
    char path[4200], line[1024], section[256] = "";
    const char *slash = strrchr(logs, '/');
    snprintf(path, sizeof path, "%.*s/config/telvivex.riskofrainupscaling.cfg", slash ? (int)(slash - logs) : 1, slash ? logs : ".");
    FILE *file = fopen(path, "r");
    if (!file) { say(INFO, "No config at %s; Frame Generation defaults: Enabled=false Backend=Auto", path); return; }
    while (fgets(line, sizeof line, file)) {
        char *s = trim(line), *eq = strchr(s, '=');
        if (*s == '[') { snprintf(section, sizeof section, "%s", s + 1); *strchrnul(section, ']') = 0; continue; }
        if (*s == '#' || !eq || strcmp(section, "Frame Generation")) continue;
        *eq = 0;
        char *key = trim(s), *value = trim(eq + 1);
        if (!strcmp(key, "Enabled")) *enabled = !strcasecmp(value, "true");
        else if (!strcmp(key, "Backend")) *kind = !strcasecmp(value, "DLSS") ? DLSS : !strcasecmp(value, "FSR") ? FSR : AUTO;
    }
    fclose(file);
    say(INFO, "Config %s: [Frame Generation] Enabled=%s Backend=%s", path, *enabled ? "true" : "false", kindNames[*kind]);
}

/* ---- Texture work ---- */
static int valid(const Tex *t) { return t && t->rgba && t->width > 0 && t->height > 0; }
static float *texel(const Tex *t, int x, int y)
{
    x = x < 0 ? 0 : x >= t->width ? t->width - 1 : x;
    y = y < 0 ? 0 : y >= t->height ? t->height - 1 : y;
    return t->rgba + ((size_t)y * t->width + x) * 4;
}
static void sample(const Tex *t, float x, float y, float out[4])
{
    int x0 = (int)floorf(x), y0 = (int)floorf(y);
    float fx = x - x0, fy = y - y0;
    const float *a = texel(t, x0, y0), *b = texel(t, x0 + 1, y0), *c = texel(t, x0, y0 + 1), *d = texel(t, x0 + 1, y0 + 1);
    for (int i = 0; i < 4; i++) out[i] = (a[i] + (b[i] - a[i]) * fx) * (1 - fy) + (c[i] + (d[i] - c[i]) * fx) * fy;
}
typedef void (*PixelOp)(float *dst, const float *src, const void *arg);
/* Visits every dst pixel with the bilinear sample of src at the same normalised position. */
static void each(Tex *dst, const Tex *src, PixelOp op, const void *arg)
{
    if (!valid(dst) || !valid(src)) return;
    float sx = (float)src->width / dst->width, sy = (float)src->height / dst->height, s[4];
    for (int y = 0; y < dst->height; y++)
        for (int x = 0; x < dst->width; x++) {
            sample(src, (x + 0.5f) * sx - 0.5f, (y + 0.5f) * sy - 0.5f, s);
            op(texel(dst, x, y), s, arg);
        }
}
static void copyOp(float *d, const float *s, const void *arg) { memcpy(d, s, 4 * sizeof *d); }
static void blendOp(float *d, const float *s, const void *arg) { for (int i = 0; i < 3; i++) d[i] = d[i] * (1 - s[3]) + s[i] * s[3]; }
static void motionOp(float *d, const float *s, const void *arg)
{
    float gain = *(const float *)arg;
    d[0] = fminf(1, fabsf(s[0]) * gain); d[1] = fminf(1, fabsf(s[1]) * gain); d[2] = 0; d[3] = 1;
}
static void depthOp(float *d, const float *s, const void *arg)
{
    const DiagnosticsDescription *g = arg;
    float n = g->Near > 0 ? g->Near : 0.01f, f = g->Far > n ? g->Far : n + 1, z = g->ReversedDepth ? 1 - s[0] : s[0];
    float distance = n * f / (f - z * (f - n)); /* D3D depth 0..1 to eye distance */
    d[0] = d[1] = d[2] = 1 - fminf(1, logf(1 + distance - n) / logf(1 + fmaxf(g->DepthRange, 1))); d[3] = 1;
}
static void resample(Tex *dst, const Tex *src) { each(dst, src, copyOp, NULL); }

static void sharpen(Tex *t, float amount)
{
    if (!valid(t) || amount <= 0) return;
    size_t bytes = (size_t)t->width * t->height * 4 * sizeof(float);
    Tex copy = { t->width, t->height, malloc(bytes) };
    if (!copy.rgba) return;
    memcpy(copy.rgba, t->rgba, bytes);
    for (int y = 0; y < t->height; y++)
        for (int x = 0; x < t->width; x++)
            for (int i = 0; i < 3; i++) {
                float c = texel(&copy, x, y)[i];
                float around = (texel(&copy, x - 1, y)[i] + texel(&copy, x + 1, y)[i] + texel(&copy, x, y - 1)[i] + texel(&copy, x, y + 1)[i]) / 4;
                texel(t, x, y)[i] = fmaxf(0, c + amount * (c - around));
            }
    free(copy.rgba);
}

/* Sobel edge magnitude of the mask's alpha, written at the size of dst. */
static void sobel(Tex *dst, const Tex *mask)
{
    if (!valid(dst) || !valid(mask)) return;
    for (int y = 0; y < dst->height; y++)
        for (int x = 0; x < dst->width; x++) {
            int mx = x * mask->width / dst->width, my = y * mask->height / dst->height;
            float a[3][3];
            for (int j = 0; j < 3; j++)
                for (int i = 0; i < 3; i++) a[j][i] = texel(mask, mx + i - 1, my + j - 1)[3];
            float gx = a[0][2] + 2 * a[1][2] + a[2][2] - a[0][0] - 2 * a[1][0] - a[2][0];
            float gy = a[2][0] + 2 * a[2][1] + a[2][2] - a[0][0] - 2 * a[0][1] - a[0][2];
            float *d = texel(dst, x, y);
            d[0] = d[1] = d[2] = fminf(1, sqrtf(gx * gx + gy * gy)); d[3] = 1;
        }
}

/* ---- Startup and presentation ---- */
static int fgState(void) { return presentation != 2 ? 0 : fgEnabled ? 3 : 2; }

EXPORT(void, SetLoggingLevel)(int level)
{
    logLevel = level < OFF ? OFF : level > DEBUG ? DEBUG : level;
    say(INFO, "Logging level %s", levelNames[logLevel]);
}

EXPORT(int, Initialize)(const char16_t *logs, const char16_t *runtimes, const char16_t *stage)
{
    char logsDir[4096], runtimeDir[4096], stageName[64], path[4200];
    utf8(logsDir, sizeof logsDir, logs); utf8(runtimeDir, sizeof runtimeDir, runtimes); utf8(stageName, sizeof stageName, stage);
    lock();
    int first = !initialized, result;
    if (first) {
        initialized = 1;
        snprintf(logDir, sizeof logDir, "%s", logsDir);
        makeDirs(logDir);
        snprintf(path, sizeof path, "%s/native.log", logDir);
        logFile = fopen(path, "w");
    }
    say(INFO, "Initialize stage=%s logs=%s runtimes=%s level=%s", stageName, logsDir, runtimeDir, levelNames[logLevel]);
    if (first && !strcmp(stageName, "preloader")) {
        int enabled = 0, kind = AUTO;
        readConfig(logDir, &enabled, &kind);
        fgKind = kind == DLSS ? DLSS : FSR;
        presentation = enabled ? 2 : 0;
        result = hooks = 2;
        say(INFO, "Early hooks installed: D3D11CreateDevice, IDXGIFactory::CreateSwapChain (%d)", hooks);
        say(INFO, "Presentation state %d (%s); Frame Generation backend %s%s", presentation, enabled ? "D3D12 bridge" : "native D3D11",
            kindNames[fgKind], kind == AUTO ? " (Auto: no NVIDIA GPU)" : "");
    } else if (first) {
        presentation = result = -1;
        say(WARNING, "Early hooks missed startup: first Initialize at stage %s; presentation state -1 (bridge unavailable)", stageName);
    } else {
        result = hooks ? (devices = 1) : -1;
        say(INFO, "Observed D3D11 devices=%d; presentation state %d", devices, presentation);
    }
    unlock();
    return result;
}
EXPORT(int, GetObservedDeviceCount)(void) { return devices; }
EXPORT(int, GetPresentationState)(void) { return presentation; }

/* The targets bound on the device (the D3D11 stand-in that the Unity stand-in drives), or NULL. */
static void bound(Tex **color, Tex **depth)
{
    static void (*get)(void **, void **);
    *color = *depth = NULL;
    if (!get) {
        void *device = dlopen("libd3d11.so", RTLD_NOW | RTLD_NOLOAD);
        if (device) get = (void (*)(void **, void **))dlsym(device, "D3D11StandIn_GetTargets");
    }
    if (get) get((void **)color, (void **)depth);
}

/* ---- Scene inputs ---- */
static void sceneInputsEvent(int eventId, void *data)
{
    SceneInputs *s = data;
    if (!s) return;
    lock();
    if (eventId == 199) { s->state = -1; say(INFO, "Scene inputs %p shut down", (void *)s); }
    if (eventId == 90) { Tex *color, *depth; bound(&color, &depth); if (valid(depth)) resample(s->d.Depth, depth); }
    else if ((eventId == 90 || eventId == 100 || eventId == 102) && s->state == 0) {
        s->state = 1;
        say(INFO, "Scene inputs %p receiving depth and motion (%dx%d) from frame %d", (void *)s, s->d.Width, s->d.Height, s->frame);
    }
    unlock();
}
static void sceneFrameEvent(int eventId, void *data) { SceneInputs *s = data; if (s) { lock(); s->frame = eventId; unlock(); } }

EXPORT(void *, SceneInputsCreate)(const SceneInputsDescription *d)
{
    if (!d || d->Size != sizeof *d || d->Version != 4) {
        say(ERROR, "SceneInputsCreate rejected: Size=%u (expected %zu) Version=%u (expected 4)", d ? d->Size : 0, sizeof *d, d ? d->Version : 0);
        return NULL;
    }
    SceneInputs *s = calloc(1, sizeof *s);
    if (!s) return NULL;
    s->d = *d;
    say(INFO, "Scene inputs %p created %dx%d depth=%p", (void *)s, d->Width, d->Height, (void *)d->Depth);
    return s;
}
EXPORT(void *, SceneInputsGetEvent)(void) { return (void *)sceneInputsEvent; }
EXPORT(void *, SceneInputsGetFrameEvent)(void) { return (void *)sceneFrameEvent; }
EXPORT(int, SceneInputsState)(SceneInputs *s) { if (!s) return -1; lock(); int state = s->state; unlock(); return state; }
EXPORT(void, SceneInputsDestroy)(SceneInputs *s) { free(s); }

/* ---- Upscaler ---- */
EXPORT(int, SetUpscalerBackend)(int value)
{
    if (value < AUTO || value > FSR) { say(WARNING, "Upscaler backend %d rejected", value); return 1; }
    if (value != backend) say(INFO, "UPSCALER backend set to %s", kindNames[value]);
    backend = value;
    return 0;
}
EXPORT(int, SetDlssPreset)(int value)
{
    if (value != 0 && value != 5 && (value < 10 || value > 13)) { say(WARNING, "DLSS preset %d rejected", value); return 1; }
    if (value != preset) say(INFO, "DLSS preset set to %d (%c)", value, value ? 'A' + value - 1 : '-');
    preset = value;
    return 0;
}
EXPORT(int, SetSharpness)(float value)
{
    lock();
    sharpness = fminf(1, fmaxf(0, value));
    say(INFO, "SHARPNESS set to %.2f", sharpness);
    unlock();
    return 0;
}

EXPORT(void *, UpscalerCreate)(const UpscalerDescription *d)
{
    /* Like the SDKs, the upscaler needs a minimum render size to reconstruct from. */
    if (!d || d->Size != sizeof *d || d->Version != 2 || !d->Color || !d->Depth || !d->Motion || !d->Output ||
        d->Width < MIN_RENDER || d->Height < MIN_RENDER || d->OutputWidth <= 0 || d->OutputHeight <= 0 || d->Width > d->OutputWidth) {
        say(ERROR, "UpscalerCreate rejected: Size=%u (expected %zu) Version=%u (expected 2), textures must be set and sizes %dx%d -> %dx%d at least %dx%d",
            d ? d->Size : 0, sizeof *d, d ? d->Version : 0, d ? d->Width : 0, d ? d->Height : 0, d ? d->OutputWidth : 0, d ? d->OutputHeight : 0, MIN_RENDER, MIN_RENDER);
        return NULL;
    }
    Upscaler *u = calloc(1, sizeof *u);
    if (!u) return NULL;
    u->d = *d;
    u->kind = backend == DLSS ? DLSS : FSR;
    say(INFO, "Upscaler %p created: %s%s %dx%d -> %dx%d quality=%d placement=%s preset=%d", (void *)u, kindNames[u->kind],
        backend == AUTO ? " (Auto: no NVIDIA GPU)" : "", d->Width, d->Height, d->OutputWidth, d->OutputHeight, d->Quality,
        d->Placement ? "before post-processing" : "end of effects", preset);
    return u;
}

static void evaluateEvent(int eventId, void *data)
{
    Upscaler *u = data;
    if (!u) return;
    lock();
    if (eventId == -2) { u->state = 1; say(INFO, "Upscaler %p ready (%s)", (void *)u, kindNames[u->kind]); }
    else if (eventId == -1) { u->state = -1; say(INFO, "Upscaler %p shut down", (void *)u); }
    else if (u->state == 1) {
        /* Before post-processing the scene is read from the bound camera target, as the HDR scene after transparents. */
        Tex *color, *depth;
        bound(&color, &depth);
        resample(u->d.Output, u->d.Placement && valid(color) ? color : u->d.Color);
        if (throttle(&u->lastLog))
            say(DEBUG, "Upscaler %p evaluated frame %d (packet %d jitter=(%.4f, %.4f) reset=%d)", (void *)u, eventId, u->frame, u->jitterX, u->jitterY, u->reset);
        /* Before post-processing the sharpen event runs after the post stack instead. */
        if (!u->d.Placement) sharpen(u->d.Output, sharpness);
    }
    unlock();
}
static void sharpenEvent(int eventId, void *data) { Upscaler *u = data; if (u) { lock(); sharpen(u->d.Output, sharpness); unlock(); } }
static void fallbackEvent(int eventId, void *data) { Upscaler *u = data; if (u) { lock(); resample(u->d.Output, u->d.Color); unlock(); } }
static void outlineUpscaleEvent(int eventId, void *data) { Upscaler *u = data; if (u) { lock(); resample(u->maskTarget, u->maskSource); unlock(); } }
static void outlineCompositeEvent(int eventId, void *data) { Upscaler *u = data; if (u) { lock(); each(u->composite, u->temporalMask, blendOp, NULL); unlock(); } }
static void outlineOcclusionEvent(int eventId, void *data) { Upscaler *u = data; if (u) { lock(); resample(u->occlusion, u->d.Depth); unlock(); } }
static void outlineSobelEvent(int eventId, void *data) { Upscaler *u = data; if (u) { lock(); sobel(u->fullSobel, u->fullMask); unlock(); } }

EXPORT(int, UpscalerSubmitFrame)(Upscaler *u, const CameraFrame *f)
{
    if (!u || !f || f->Size != sizeof *f || f->Version != 1) {
        say(ERROR, "UpscalerSubmitFrame rejected: Size=%u (expected %zu) Version=%u (expected 1)", f ? f->Size : 0, sizeof *f, f ? f->Version : 0);
        return 1;
    }
    lock();
    u->frame = f->Frame; u->reset = f->Reset; u->jitterX = f->JitterX; u->jitterY = f->JitterY;
    if (f->Reset) say(DEBUG, "Upscaler %p history reset at frame %d", (void *)u, f->Frame);
    unlock();
    return 0;
}
EXPORT(void *, UpscalerGetEvaluateEvent)(void) { return (void *)evaluateEvent; }
EXPORT(void *, UpscalerGetSharpenEvent)(void) { return (void *)sharpenEvent; }
EXPORT(void *, UpscalerGetFallbackEvent)(void) { return (void *)fallbackEvent; }
EXPORT(void *, UpscalerGetOutlineUpscaleEvent)(void) { return (void *)outlineUpscaleEvent; }
EXPORT(void *, UpscalerGetOutlineCompositeEvent)(void) { return (void *)outlineCompositeEvent; }
EXPORT(void *, UpscalerGetOutlineOcclusionEvent)(void) { return (void *)outlineOcclusionEvent; }
EXPORT(void *, UpscalerGetOutlineSobelEvent)(void) { return (void *)outlineSobelEvent; }

EXPORT(int, UpscalerSetOutlineMasks)(Upscaler *u, Tex *source, Tex *target)
{
    if (!u) return 1;
    lock(); u->maskSource = source; u->maskTarget = target; unlock();
    say(INFO, "Upscaler %p outline mask upscale registered", (void *)u);
    return 0;
}
EXPORT(int, UpscalerSetTemporalOutlines)(Upscaler *u, Tex *mask, Tex *sobelEdges, Tex *composite)
{
    if (!u) return 1;
    lock(); u->temporalMask = mask; u->composite = composite; unlock();
    say(INFO, "Upscaler %p temporal outlines registered (%s)", (void *)u, u->kind == DLSS ? "DLSS alpha upscaling" : "inactive: needs DLSS");
    return 0;
}
EXPORT(int, UpscalerSetFullResolutionOutlines)(Upscaler *u, Tex *mask, Tex *objectDepth, Tex *occlusion, Tex *sobelEdges, int reversedDepth)
{
    if (!u) return 1;
    lock();
    u->fullMask = mask; u->occlusion = occlusion; u->fullSobel = sobelEdges;
    unlock();
    say(INFO, "Upscaler %p full-resolution outlines registered (reversed depth %d)", (void *)u, reversedDepth);
    return 0;
}
EXPORT(int, UpscalerState)(Upscaler *u) { if (!u) return -1; lock(); int state = u->state; unlock(); return state; }
EXPORT(int, UpscalerTemporalOutlinesActive)(Upscaler *u) { return u && u->temporalMask && u->composite && u->kind == DLSS; }
EXPORT(int, UpscalerFullResolutionOutlinesActive)(Upscaler *u) { return u && u->fullMask && u->occlusion && u->fullSobel; }
EXPORT(int, UpscalerKind)(Upscaler *u) { return u ? u->kind : 0; }
EXPORT(void, UpscalerDestroy)(Upscaler *u) { if (u) say(INFO, "Upscaler %p destroyed", (void *)u); free(u); }

/* ---- Diagnostics and capture ---- */
EXPORT(void *, DiagnosticsCreate)(const DiagnosticsDescription *d)
{
    if (!d || d->Size != sizeof *d || d->Version != 1 || !d->Depth || !d->Motion || !d->DepthPreview || !d->MotionPreview ||
        !d->FinalColor || !d->SceneColor || !d->SceneBeforeHud) {
        say(ERROR, "DiagnosticsCreate rejected: Size=%u (expected %zu) Version=%u (expected 1) or a texture missing", d ? d->Size : 0, sizeof *d, d ? d->Version : 0);
        return NULL;
    }
    Diagnostics *g = calloc(1, sizeof *g);
    if (!g) return NULL;
    g->d = *d;
    say(INFO, "Diagnostics %p created: input %dx%d output %dx%d", (void *)g, d->InputWidth, d->InputHeight, d->OutputWidth, d->OutputHeight);
    return g;
}

static void diagnosticsEvent(int eventId, void *data)
{
    Diagnostics *g = data;
    if (!g) return;
    lock();
    if (eventId == 1) {
        each(g->d.DepthPreview, g->d.Depth, depthOp, &g->d);
        each(g->d.MotionPreview, g->d.Motion, motionOp, &g->d.MotionGain);
        g->state = 1;
    } else if (eventId == -1) { g->state = -1; say(INFO, "Diagnostics %p shut down", (void *)g); }
    unlock();
}

static void finalCopyEvent(int eventId, void *data)
{
    static const char *const names[] = { "SceneColor", "SceneBeforeHud", "Depth", "Motion", "DepthPreview", "MotionPreview", "FinalColor" };
    Diagnostics *g = data;
    if (!g) return;
    lock();
    Tex *color, *depth;
    bound(&color, &depth);
    resample(g->d.FinalColor, valid(color) ? color : g->d.SceneBeforeHud);
    if (g->captureState == 1 && eventId >= g->capture.UnityFrame) {
        CaptureDescription *c = &g->capture;
        Tex *sources[] = { g->d.SceneColor, g->d.SceneBeforeHud, g->d.Depth, g->d.Motion, g->d.DepthPreview, g->d.MotionPreview, g->d.FinalColor };
        Tex *targets[] = { c->SceneColor, c->SceneBeforeHud, c->Depth, c->Motion, c->DepthPreview, c->MotionPreview, c->FinalColor };
        for (int i = 0; i < 7; i++) {
            resample(targets[i], sources[i]);
            say(DEBUG, "Capture %s %dx%d -> %dx%d", names[i], sources[i]->width, sources[i]->height, targets[i]->width, targets[i]->height);
        }
        g->captureState = 3;
        say(INFO, "Capture completed at frame %d (armed for %d): 7 textures frozen", eventId, c->UnityFrame);
    }
    unlock();
}

EXPORT(void *, DiagnosticsGetEvent)(void) { return (void *)diagnosticsEvent; }
EXPORT(void *, DiagnosticsGetFinalCopyEvent)(void) { return (void *)finalCopyEvent; }
EXPORT(int, DiagnosticsState)(Diagnostics *g) { if (!g) return -1; lock(); int state = g->state; unlock(); return state; }
EXPORT(void, DiagnosticsDestroy)(Diagnostics *g) { if (g) say(INFO, "Diagnostics %p destroyed", (void *)g); free(g); }

EXPORT(int, CaptureArm)(Diagnostics *g, const CaptureDescription *c)
{
    if (!g) return 1;
    lock();
    int ok = c && c->Size == sizeof *c && c->Version == 1 && c->SceneColor && c->SceneBeforeHud && c->Depth && c->Motion &&
             c->DepthPreview && c->MotionPreview && c->FinalColor;
    if (ok) { g->capture = *c; g->captureState = 1; say(INFO, "Capture armed for frame %d", c->UnityFrame); }
    else { g->captureState = -1; say(ERROR, "CaptureArm rejected: Size=%u (expected %zu) Version=%u (expected 1) or a target missing", c ? c->Size : 0, sizeof *c, c ? c->Version : 0); }
    unlock();
    return !ok;
}
EXPORT(int, CaptureState)(Diagnostics *g) { if (!g) return -1; lock(); int state = g->captureState; unlock(); return state; }
EXPORT(void, CaptureCancel)(Diagnostics *g) { if (!g) return; lock(); g->captureState = 0; unlock(); say(INFO, "Capture cancelled"); }

/* ---- Frame generation and frame limiting ---- */
/* The frame id is negated (or data is 1) when the HUD is not safe to interpolate. */
static void fgEvent(int eventId, void *data, const char *where)
{
    lock();
    if (throttle(&fgLastLog)) say(DEBUG, "Frame Generation %s event frame=%d data=%p state=%d", where, eventId, data, fgState());
    unlock();
}
static void beforeHudEvent(int eventId, void *data) { fgEvent(eventId, data, "before-HUD"); }
static void afterHudEvent(int eventId, void *data) { fgEvent(eventId, data, "after-HUD"); }

static void setFrameGeneration(int enabled, int multiplier)
{
    int changed = enabled != fgEnabled || multiplier != fgMultiplier;
    fgEnabled = enabled; fgMultiplier = multiplier;
    if (changed) say(INFO, "Frame Generation %s: %s %dx (state %d)", enabled ? "enabled" : "disabled", kindNames[fgKind], multiplier, fgState());
}
EXPORT(void, FrameGenerationSetEnabled)(int enabled) { lock(); setFrameGeneration(enabled != 0, fgMultiplier); unlock(); }
EXPORT(int, FrameGenerationSetMultiplier)(int requested)
{
    lock();
    int maximum = fgKind == DLSS ? 6 : 2, accepted = requested < 2 ? 2 : requested > maximum ? maximum : requested;
    if (accepted != requested) say(INFO, "Frame Generation multiplier %dx requested; %s accepts %dx", requested, kindNames[fgKind], accepted);
    setFrameGeneration(1, accepted);
    unlock();
    return accepted;
}
EXPORT(int, FrameGenerationState)(void) { lock(); int state = fgState(); unlock(); return state; }
EXPORT(int, FrameGenerationMultiplier)(void) { return fgMultiplier; }
EXPORT(int, FrameGenerationKind)(void) { return fgKind; }
EXPORT(int, FrameGenerationPresentedFrames)(void) { return presented; }
EXPORT(void *, FrameGenerationGetBeforeHudEvent)(void) { return (void *)beforeHudEvent; }
EXPORT(void *, FrameGenerationGetAfterHudEvent)(void) { return (void *)afterHudEvent; }

/* Marker 0 = simulation start (paced to the frame interval), 1 = simulation end, 2 = render start. */
EXPORT(void, FrameGenerationMarker)(int marker, int frame)
{
    int64_t wait = 0;
    int logWait;
    lock();
    if (marker == 0) {
        int64_t interval = (int64_t)(reflexLimit > pacerInterval ? reflexLimit : pacerInterval) * 1000, now = nanos();
        if (interval > 0 && lastStart && now < lastStart + interval) { wait = lastStart + interval - now; lastStart += interval; guardWaits++; }
        else lastStart = now;
    } else if (marker == 2) presented += fgState() == 3 ? fgMultiplier : 1;
    logWait = wait && throttle(&limiterLastLog);
    unlock();
    if (logWait) say(DEBUG, "Frame %d simulation start waits %.3f ms (guard waits %d)", frame, wait / 1e6, guardWaits);
    if (wait) {
        struct timespec t = { wait / 1000000000, wait % 1000000000 };
        while (nanosleep(&t, &t) && errno == EINTR) {}
    }
}

static int setInterval(int *target, int us, const char *what)
{
    lock();
    us = us < 0 ? 0 : us;
    if (us != *target) say(INFO, "%s set to %d us%s", what, us, us ? "" : " (none)");
    *target = us;
    unlock();
    return us;
}
EXPORT(int, ReflexSetFrameLimit)(int us) { return setInterval(&reflexLimit, us, "Reflex frame limit"); }
EXPORT(int, FramePacerWait)(int us) { return setInterval(&pacerInterval, us, "Frame pacer interval"); }
EXPORT(int, ReflexFrameLimit)(void) { return reflexLimit; }
EXPORT(int, ReflexGuardWaits)(void) { return guardWaits; }

/* ---- Profiler ---- */
static void writeProfile(void)
{
    char path[4200], time[40];
    snprintf(path, sizeof path, "%s/profile.log", logDir);
    FILE *file = initialized ? fopen(path, "w") : NULL;
    if (!file) return;
    stamp(time, sizeof time);
    fprintf(file, "RiskOfRainUpscaling profile %s\nContext: %s\n%10s %10s %10s %9s  %s\n", time, profileContext ? profileContext : "",
            "count", "avg ms", "max ms", "instants", "label");
    for (int i = 0; i < labelCount; i++) {
        Label *l = &labels[i];
        if (l->count || l->instants)
            fprintf(file, "%10d %10.3f %10.3f %9d  %s\n", l->count, l->count ? l->total / l->count : 0, l->max, l->instants, l->name);
    }
    fclose(file);
    profileWritten = millis();
}

static void profilerEvent(int eventId, void *data)
{
    int id = eventId >> 2, kind = eventId & 3;
    lock();
    if (profiling && id >= 0 && id < labelCount) {
        Label *l = &labels[id];
        double now = millis();
        if (kind == 0) l->started = now;
        else if (kind == 1 && l->started > 0) {
            double ms = now - l->started;
            l->count++; l->total += ms; l->max = fmax(l->max, ms); l->started = 0;
        } else if (kind == 2) l->instants++;
        profileEvents++;
        if (now - profileWritten >= 2000) writeProfile();
    }
    unlock();
}

EXPORT(void, ProfilerSetEnabled)(int enabled)
{
    lock();
    enabled = enabled != 0;
    if (enabled != profiling) {
        if (!enabled && profileEvents) writeProfile();
        if (enabled)
            for (int i = 0; i < labelCount; i++) labels[i] = (Label) { .name = labels[i].name };
        profiling = enabled; profileEvents = 0; profileWritten = millis();
        say(INFO, "Profiler %s", enabled ? "on; profile.log every 2 s" : "off");
    }
    unlock();
}
EXPORT(int, ProfilerRegister)(const char *name)
{
    if (!name) return -1;
    lock();
    int id = 0;
    while (id < labelCount && strcmp(labels[id].name, name)) id++;
    if (id == labelCount) {
        Label *grown = realloc(labels, (labelCount + 1) * sizeof *labels);
        char *copy = strdup(name);
        if (grown) labels = grown;
        if (!grown || !copy) { free(copy); id = -1; }
        else { labels[labelCount++] = (Label) { .name = copy }; say(DEBUG, "Profiler label %d: %s", id, name); }
    }
    unlock();
    return id;
}
EXPORT(void, ProfilerSetContext)(const char *text)
{
    lock();
    free(profileContext);
    profileContext = text ? strdup(text) : NULL;
    unlock();
}
EXPORT(void *, ProfilerGetEvent)(void) { return (void *)profilerEvent; }
