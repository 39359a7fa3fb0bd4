/* Stand-in for the pulsemap engine, so that Gauge builds, starts and is tested without it. Only the
 * calls Gauge makes are here. It reads no sensors: each value is computed from the time since its
 * monitor started. Its views draw nothing: they keep their size, scene, options and theme, count
 * frames, and write a screenshot filled with the theme's background. History is kept in memory only. */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <threads.h>
#include <time.h>

#ifdef _WIN32
#define API __declspec(dllexport)
#else
#define API __attribute__((visibility("default")))
#endif

typedef struct { uint32_t abi_version; int log_level; uint32_t gfx_flags; } InitOptions;
typedef struct { int interval_ms, fake, history; const char *history_path, *trace_path; } MonitorOptions;
typedef struct { long long time; } Tick;
typedef struct { int id, unit; char name[32], label[32]; } MetricDesc;
typedef struct { long long time; double value; } Sample;
typedef struct { void *window; uint32_t width, height; float scale; } ViewDesc;
typedef struct { int span_seconds, three_d; } SceneOptions;
typedef struct { int low_power, network_bits, fahrenheit; } ViewOptions;
typedef struct { long long frames; double frame_ms; } ViewStatus;
typedef struct { uint32_t background, foreground, accent; } Theme;
typedef void (*TickCallback)(void *context);

enum { METRICS = 5 };
static const MetricDesc metrics[METRICS] = {
    {1, 0, "cpu", "CPU"}, {2, 1, "memory", "Memory"}, {3, 2, "disks", "Disks"},
    {4, 2, "network", "Network"}, {5, 3, "temperature", "Temperature"}};

typedef struct { long long time; double values[METRICS]; } Row;

typedef struct {
    int interval_ms, history, started, paused, stop, fresh, count, capacity;
    char *trace;
    long long since;
    Row *rows;
    TickCallback callback;
    void *context;
    mtx_t lock;
    cnd_t wake;
    thrd_t thread;
} Monitor;

typedef struct {
    ViewDesc desc;
    Monitor *monitor;
    int scene, visible;
    SceneOptions scene_options;
    ViewOptions options;
    Theme theme;
    long long frames;
    double frame_ms;
} View;

static char last_error[512];
static int initialised;

static int fail(const char *text, const char *detail) {
    snprintf(last_error, sizeof last_error, "%s%s", text, detail ? detail : "");
    return -1;
}

static long long now_ms(void) {
    struct timespec t;
    timespec_get(&t, TIME_UTC);
    return (long long)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

API int pm_last_error(char *text, size_t capacity) {
    if (capacity) snprintf(text, capacity, "%s", last_error);
    return (int)strlen(last_error);
}

API int pm_init(const InitOptions *options) {
    if (options->abi_version != 1) {
        char detail[16];
        snprintf(detail, sizeof detail, "%u", options->abi_version);
        return fail("pulsemap speaks ABI version 1, not ", detail);
    }
    initialised = 1;
    return 0;
}

API void pm_shutdown(void) { initialised = 0; }

static void scaled(char *out, size_t capacity, double value, double base, const char *const *units, int n) {
    int i = 0;
    for (; i < n - 1 && fabs(value) >= base; i++) value /= base;
    snprintf(out, capacity, i ? "%.1f %s" : "%.0f %s", value, units[i]);
}

API int pm_format_value(double value, int unit, uint32_t flags, const char *separator, char *text, size_t capacity) {
    static const char *const bytes[] = {"B", "KB", "MB", "GB", "TB"};
    static const char *const rates[] = {"B/s", "KB/s", "MB/s", "GB/s"};
    static const char *const bits[] = {"b/s", "Kb/s", "Mb/s", "Gb/s"};
    (void)separator;
    char out[64];
    switch (unit) {
    case 0: snprintf(out, sizeof out, "%.0f%%", value); break;
    case 1: scaled(out, sizeof out, value, 1024, bytes, 5); break;
    case 2:
        if (flags & 1) scaled(out, sizeof out, value * 8, 1000, bits, 4);
        else scaled(out, sizeof out, value, 1024, rates, 4);
        break;
    case 3:
        if (flags & 2) snprintf(out, sizeof out, "%.0f \xC2\xB0" "F", value * 9 / 5 + 32);
        else snprintf(out, sizeof out, "%.0f \xC2\xB0" "C", value);
        break;
    default: return fail("unknown unit", NULL);
    }
    if (capacity) snprintf(text, capacity, "%s", out);
    return (int)strlen(out);
}

static void measure(Monitor *m, Row *row) {
    double t = (row->time - m->since) / 1000.0;
    row->values[0] = 50 + 40 * sin(t / 10);
    row->values[1] = 8e9 + 1e9 * sin(t / 30);
    row->values[2] = 5e6 * (1 + sin(t / 7));
    row->values[3] = 2e6 * (1 + cos(t / 5));
    row->values[4] = 45 + 10 * sin(t / 60);
}

static int sampler(void *arg) {
    Monitor *m = arg;
    mtx_lock(&m->lock);
    while (!m->stop) {
        struct timespec until;
        timespec_get(&until, TIME_UTC);
        long long ns = until.tv_nsec + (long long)m->interval_ms * 1000000;
        until.tv_sec += ns / 1000000000;
        until.tv_nsec = ns % 1000000000;
        while (!m->stop && cnd_timedwait(&m->wake, &m->lock, &until) == thrd_success) {}
        if (m->stop || m->paused) continue;
        Row row = {now_ms()};
        measure(m, &row);
        if (!m->history) m->count = 0;
        if (m->count == m->capacity) {
            m->capacity = m->capacity ? m->capacity * 2 : 64;
            m->rows = realloc(m->rows, m->capacity * sizeof(Row));
        }
        m->rows[m->count++] = row;
        if (m->trace) {
            FILE *f = fopen(m->trace, "a");
            if (f) {
                fprintf(f, "%lld", row.time);
                for (int i = 0; i < METRICS; i++) fprintf(f, ",%g", row.values[i]);
                fputc('\n', f);
                fclose(f);
            }
        }
        m->fresh = 1;
        TickCallback callback = m->callback;
        void *context = m->context;
        mtx_unlock(&m->lock);
        if (callback) callback(context);
        mtx_lock(&m->lock);
    }
    mtx_unlock(&m->lock);
    return 0;
}

API Monitor *pm_monitor_create(const MonitorOptions *options) {
    if (!initialised) return fail("pm_init has not been called", NULL), NULL;
    if (options->interval_ms <= 0) return fail("the sampling interval must be positive", NULL), NULL;
    Monitor *m = calloc(1, sizeof *m);
    m->interval_ms = options->interval_ms;
    m->history = options->history;
    if (options->trace_path) m->trace = strcpy(malloc(strlen(options->trace_path) + 1), options->trace_path);
    mtx_init(&m->lock, mtx_plain);
    cnd_init(&m->wake);
    return m;
}

API int pm_monitor_set_tick_callback(Monitor *m, TickCallback callback, void *context) {
    mtx_lock(&m->lock);
    m->callback = callback;
    m->context = context;
    mtx_unlock(&m->lock);
    return 0;
}

API int pm_monitor_start(Monitor *m) {
    if (m->started) return fail("the monitor has already started", NULL);
    m->since = now_ms();
    m->started = thrd_create(&m->thread, sampler, m) == thrd_success;
    return m->started ? 0 : fail("cannot start the sampling thread", NULL);
}

API int pm_monitor_pause(Monitor *m, int paused) {
    mtx_lock(&m->lock);
    m->paused = paused;
    mtx_unlock(&m->lock);
    return 0;
}

API int pm_monitor_poll(Monitor *m, Tick *tick) {
    mtx_lock(&m->lock);
    int fresh = m->fresh;
    m->fresh = 0;
    tick->time = m->count ? m->rows[m->count - 1].time : 0;
    mtx_unlock(&m->lock);
    return fresh;
}

API uint32_t pm_monitor_generation(Monitor *m) { (void)m; return 1; }

API int pm_monitor_metrics(Monitor *m, MetricDesc *out, int capacity) {
    (void)m;
    int n = capacity < METRICS ? capacity : METRICS;
    memcpy(out, metrics, n * sizeof *out);
    return n;
}

static int metric_index(int id) { return id >= 1 && id <= METRICS ? id - 1 : -1; }

API int pm_monitor_read(Monitor *m, const int *ids, int count, Sample *values) {
    mtx_lock(&m->lock);
    int status = count;
    for (int i = 0; i < count; i++) {
        int k = metric_index(ids[i]);
        if (k < 0) { status = fail("unknown metric", NULL); break; }
        values[i].time = m->count ? m->rows[m->count - 1].time : 0;
        values[i].value = m->count ? m->rows[m->count - 1].values[k] : 0;
    }
    mtx_unlock(&m->lock);
    return status;
}

API int pm_export(Monitor *m, const int *ids, int count, int tier, long long from, long long to, int format, const char *path) {
    (void)tier;
    if (format != 0) return fail("unsupported export format", NULL);
    for (int i = 0; i < count; i++)
        if (metric_index(ids[i]) < 0) return fail("unknown metric", NULL);
    FILE *f = fopen(path, "w");
    if (!f) return fail("cannot write ", path);
    fputs("time", f);
    for (int i = 0; i < count; i++) fprintf(f, ",%s", metrics[metric_index(ids[i])].name);
    fputc('\n', f);
    int rows = 0;
    mtx_lock(&m->lock);
    for (int r = 0; r < m->count; r++) {
        if (m->rows[r].time < from || m->rows[r].time > to) continue;
        fprintf(f, "%lld", m->rows[r].time);
        for (int i = 0; i < count; i++) fprintf(f, ",%g", m->rows[r].values[metric_index(ids[i])]);
        fputc('\n', f);
        rows++;
    }
    mtx_unlock(&m->lock);
    return fclose(f) == 0 ? rows : fail("cannot write ", path);
}

API void pm_monitor_free(Monitor *m) {
    if (!m) return;
    mtx_lock(&m->lock);
    m->stop = 1;
    cnd_signal(&m->wake);
    mtx_unlock(&m->lock);
    if (m->started) thrd_join(m->thread, NULL);
    mtx_destroy(&m->lock);
    cnd_destroy(&m->wake);
    free(m->rows);
    free(m->trace);
    free(m);
}

API View *pm_view_create(const ViewDesc *desc) {
    if (!initialised) return fail("pm_init has not been called", NULL), NULL;
    if (!desc->width || !desc->height) return fail("a view needs a size", NULL), NULL;
    View *v = calloc(1, sizeof *v);
    v->desc = *desc;
    v->visible = 1;
    v->theme.background = 0xFFFFFFFF;
    return v;
}

API void pm_view_destroy(View *v) { free(v); }
API int pm_view_attach(View *v, Monitor *m) { v->monitor = m; return 0; }

/* The overview has no 3D form; every other scene has both. */
API int pm_view_kind_supported(int scene, int three_d) { return scene >= 0 && scene < 5 && !(three_d && scene == 0); }

API int pm_view_set_scene(View *v, int scene, const SceneOptions *options) {
    if (scene < 0 || scene >= 5) return fail("unknown scene", NULL);
    if (options->span_seconds <= 0) return fail("the span must be positive", NULL);
    v->scene = scene;
    v->scene_options = *options;
    return 0;
}

API int pm_view_set_options(View *v, const ViewOptions *options) { v->options = *options; return 0; }
API int pm_view_set_theme(View *v, const Theme *theme) { v->theme = *theme; return 0; }
API int pm_view_set_visible(View *v, int visible) { v->visible = visible; return 0; }
API int pm_view_release_resources(View *v) { (void)v; return 0; }
API int pm_view_pointer(View *v, const void *event) { (void)v; (void)event; return 0; }
API int pm_view_key(View *v, const void *event) { (void)v; (void)event; return 0; }

API int pm_view_resize(View *v, uint32_t width, uint32_t height, float scale) {
    if (!width || !height) return fail("a view needs a size", NULL);
    v->desc.width = width;
    v->desc.height = height;
    v->desc.scale = scale;
    return 0;
}

API double pm_view_frame_interval(View *v) { return v->options.low_power ? 0.1 : 1.0 / 60; }

API int pm_view_frame(View *v, double dt) {
    v->frame_ms += (dt * 1000 - v->frame_ms) / ++v->frames;
    return 0;
}

API int pm_view_get_status(View *v, ViewStatus *status) {
    status->frames = v->frames;
    status->frame_ms = v->frame_ms;
    return 0;
}

API int pm_theme_builtin(int index, Theme *theme) {
    static const Theme themes[] = {{0xFFFFFFFF, 0xFF1B1B1B, 0xFF0067C0}, {0xFF202020, 0xFFFFFFFF, 0xFF4CC2FF}};
    if (index < 0 || index > 1) return fail("unknown theme", NULL);
    *theme = themes[index];
    return 0;
}

static uint32_t crc32(const unsigned char *p, size_t n, uint32_t crc) {
    crc = ~crc;
    while (n--) {
        crc ^= *p++;
        for (int k = 0; k < 8; k++) crc = crc >> 1 ^ (0xEDB88320u & -(crc & 1));
    }
    return ~crc;
}

static void put32(unsigned char *p, uint32_t v) { p[0] = v >> 24; p[1] = v >> 16; p[2] = v >> 8; p[3] = v; }

static void chunk(FILE *f, const char *type, const unsigned char *data, size_t n) {
    unsigned char head[8];
    put32(head, (uint32_t)n);
    memcpy(head + 4, type, 4);
    uint32_t crc = crc32(data, n, crc32(head + 4, 4, 0));
    fwrite(head, 1, 8, f);
    fwrite(data, 1, n, f);
    put32(head, crc);
    fwrite(head, 1, 4, f);
}

/* A PNG of the view's size in the theme's background: RGB rows in stored (uncompressed) deflate blocks. */
API int pm_view_screenshot(View *v, const char *path) {
    uint32_t w = v->desc.width, h = v->desc.height, bg = v->theme.background;
    size_t stride = 1 + (size_t)w * 3, raw = stride * h, blocks = (raw + 65534) / 65535;
    unsigned char *z = malloc(2 + raw + blocks * 5 + 4), *p = z + 2;
    z[0] = 0x78; z[1] = 0x01;
    uint32_t a = 1, b = 0;
    for (size_t done = 0; done < raw;) {
        size_t n = raw - done < 65535 ? raw - done : 65535;
        *p++ = done + n == raw;
        p[0] = n; p[1] = n >> 8; p[2] = ~n; p[3] = ~n >> 8;
        p += 4;
        for (size_t i = 0; i < n; i++, done++) {
            size_t x = done % stride;
            *p = x == 0 ? 0 : bg >> (16 - 8 * ((x - 1) % 3)) & 0xFF;
            a = (a + *p) % 65521;
            b = (b + a) % 65521;
            p++;
        }
    }
    put32(p, b << 16 | a);
    p += 4;
    FILE *f = fopen(path, "wb");
    if (!f) return free(z), fail("cannot write ", path);
    unsigned char header[13] = {0};
    put32(header, w);
    put32(header + 4, h);
    header[8] = 8; header[9] = 2;
    fwrite("\x89PNG\r\n\x1a\n", 1, 8, f);
    chunk(f, "IHDR", header, 13);
    chunk(f, "IDAT", z, p - z);
    chunk(f, "IEND", NULL, 0);
    free(z);
    return fclose(f) == 0 ? 0 : fail("cannot write ", path);
}
