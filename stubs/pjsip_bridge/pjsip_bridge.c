/*
 * Stand-in for the native pjsip_bridge engine (the flat C layer over PJSUA that
 * 002_NorroLor/src/Native/PjsipBridge.cs calls). It exports the same entry points with the
 * struct layouts of Native/PJSIPInterop.cs and keeps the engine's state in memory without a
 * network: accounts register, calls go CALLING -> EARLY -> CONFIRMED and end DISCONNECTED,
 * hold/resume, DTMF, blind and attended transfer, BLF subscriptions, MWI, call recording to a
 * WAV file, a small audio device table, codecs with priorities, signal levels and RTP stream
 * statistics. Callbacks fire from a worker thread, a few milliseconds after the call that
 * caused them has returned, as PJSUA's own worker does.
 * Build: cc -shared -fPIC -o libpjsip_bridge.so pjsip_bridge.c -lpthread
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))
#define MAX_ACC 32
#define MAX_CALLS 32
#define MAX_BUDDIES 64
#define TXT 256

/* ---- layouts of Native/PJSIPInterop.cs (LPStr = char*, I1 bool = 1 byte) ---- */
typedef struct {
    const char *username, *auth_username, *password, *domain;
    int port;
    const char *transport, *display_name, *outbound_proxy;
    int outbound_proxy_port;
    uint8_t enabled;
    int srtp_mode;
} account_config;

typedef struct {
    const char *stun_server;
    uint8_t stun_enabled;
    int local_port, rtp_port_min, rtp_port_max, keep_alive_interval;
    int ice_enabled, rport_enabled, tls_verify;
} network_config;

typedef struct {
    uint32_t rx_pkt, rx_loss, rx_discard, rx_jitter_ms, rx_jitter_avg_ms, rx_jitter_max_ms, rtt_ms;
} stream_stat;

typedef void (*reg_cb)(int acc, int code, const char *reason);
typedef void (*call_state_cb)(int call, int state, const char *text);
typedef void (*incoming_cb)(int call, const char *uri, const char *name, const char *pai_uri,
                            const char *pai_name, const char *diversion);
typedef void (*blf_cb)(const char *uri, int state);
typedef void (*mwi_cb)(int acc, int has_messages, int count);

enum { ST_NULL, ST_CALLING, ST_INCOMING, ST_EARLY, ST_CONNECTING, ST_CONFIRMED, ST_DISCONNECTED };
static const char *state_text[] = {"NULL", "CALLING", "INCOMING", "EARLY", "CONNECTING", "CONFIRMED", "DISCONNCTD"};
enum { BLF_AVAILABLE = 1, BLF_BUSY, BLF_RINGING, BLF_OFFLINE };

typedef struct {
    int used, registered;
    char user[TXT], domain[TXT], transport[8];
    int port;
} account;

typedef struct {
    int used, acc, state, held, ending;
    char uri[TXT];
    double confirmed_at, held_since, held_total;
    FILE *rec;          /* open WAV while recording */
    double rec_written; /* seconds of audio written so far */
    char dtmf[TXT];
} call;

typedef struct {
    int used, acc, state;
    char ext[TXT];
} buddy;

/* queued callback; fired by the worker when due */
typedef enum { EV_REG, EV_CALL, EV_BLF, EV_MWI } ev_kind;
typedef struct event {
    ev_kind kind;
    double due;
    int a, b, c;
    char text[TXT];
    struct event *next;
} event;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cv = PTHREAD_COND_INITIALIZER;
static pthread_t worker;
static int running, stopping;
static event *queue;
static char last_error[TXT];
static char user_agent[TXT];
static network_config net;
static char acl_ext[1024], acl_ip[1024];
static account accounts[MAX_ACC];
static call calls[MAX_CALLS];
static int next_call; /* call ids are handed out in rotation, so an ended call's id is not reused at once */
static buddy buddies[MAX_BUDDIES];
static int muted, capture_dev, playback_dev, in_volume = 100, out_volume = 100, echo_cancel = 1;

static reg_cb on_reg;
static call_state_cb on_call_state;
static incoming_cb on_incoming;
static blf_cb on_blf;
static mwi_cb on_mwi;

static const struct { const char *name; int in, out; } devices[] = {
    {"Stand-in Microphone", 1, 0},
    {"Stand-in Speakers", 0, 2},
    {"Stand-in Headset", 1, 2},
    {"Stand-in Null Device", 0, 0},
};
#define DEVICE_COUNT ((int)(sizeof devices / sizeof devices[0]))

static struct { const char *id; int def, priority; } codecs[] = {
    {"opus/48000/2", 130, 0}, {"G722/16000/1", 129, 0}, {"PCMU/8000/1", 128, 0},
    {"PCMA/8000/1", 128, 0},  {"G729/8000/1", 127, 0},  {"GSM/8000/1", 126, 0},
};
#define CODEC_COUNT ((int)(sizeof codecs / sizeof codecs[0]))

static double now(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static int fail(const char *msg) {
    snprintf(last_error, sizeof last_error, "%s", msg);
    return -1;
}

/* caller holds mu */
static void push(ev_kind kind, double delay, int a, int b, int c, const char *text) {
    event *e = calloc(1, sizeof *e), **p = &queue;
    e->kind = kind; e->due = now() + delay; e->a = a; e->b = b; e->c = c;
    snprintf(e->text, sizeof e->text, "%s", text ? text : "");
    while (*p && (*p)->due <= e->due) p = &(*p)->next;
    e->next = *p;
    *p = e;
    pthread_cond_signal(&cv);
}

static void drop_events(int call_id, int acc_id) {
    for (event **p = &queue; *p;) {
        event *e = *p;
        if ((e->kind == EV_CALL && e->a == call_id) || ((e->kind == EV_REG || e->kind == EV_MWI) && e->a == acc_id)) {
            *p = e->next;
            free(e);
        } else p = &e->next;
    }
}
static void drop_call_events(int id) { drop_events(id, -1); }

static int valid_acc(int id) { return id >= 0 && id < MAX_ACC && accounts[id].used; }
static int valid_call(int id) { return id >= 0 && id < MAX_CALLS && calls[id].used && !calls[id].ending; }

/* user part of "sip:user@host..." */
static void uri_user(const char *uri, char *out, size_t n) {
    const char *s = strncasecmp(uri, "sip:", 4) == 0 ? uri + 4 : uri;
    size_t i = 0;
    while (s[i] && s[i] != '@' && s[i] != ';' && i + 1 < n) { out[i] = s[i]; i++; }
    out[i] = 0;
}

/* "sip:EXT@domain[:port][;transport=x]" as the account would address it */
static void buddy_uri(const buddy *b, char *out, size_t n) {
    const account *a = &accounts[b->acc];
    char port[16] = "", tp[32] = "";
    if (a->port && a->port != 5060) snprintf(port, sizeof port, ":%d", a->port);
    if (strcasecmp(a->transport, "udp") != 0) snprintf(tp, sizeof tp, ";transport=%s", a->transport);
    snprintf(out, n, "sip:%s@%s%s%s", b->ext, a->domain, port, tp);
}

/* dialog state of an extension seen from our own calls and the account's registration */
static int extension_state(const buddy *b) {
    if (!valid_acc(b->acc) || !accounts[b->acc].registered) return BLF_OFFLINE;
    int st = BLF_AVAILABLE;
    for (int i = 0; i < MAX_CALLS; i++) {
        char user[TXT];
        if (!calls[i].used || calls[i].ending) continue;
        uri_user(calls[i].uri, user, sizeof user);
        if (strcmp(user, b->ext) != 0) continue;
        if (calls[i].state == ST_CONFIRMED) return BLF_BUSY;
        if (calls[i].state >= ST_CALLING) st = BLF_RINGING;
    }
    return st;
}

/* caller holds mu: queue a NOTIFY for every buddy whose state changed (or all when force) */
static void notify_buddies(int force) {
    for (int i = 0; i < MAX_BUDDIES; i++) {
        if (!buddies[i].used) continue;
        int st = extension_state(&buddies[i]);
        if (!force && st == buddies[i].state) continue;
        buddies[i].state = st;
        char uri[TXT];
        buddy_uri(&buddies[i], uri, sizeof uri);
        push(EV_BLF, 0.005, st, 0, 0, uri);
    }
}

/* ---- call recording: 16-bit mono 8 kHz PCM ---- */
static void put32(unsigned char *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }

static void wav_header(FILE *f, uint32_t data_bytes) {
    unsigned char h[44];
    memcpy(h, "RIFF", 4); put32(h + 4, 36 + data_bytes); memcpy(h + 8, "WAVEfmt ", 8);
    put32(h + 16, 16); h[20] = 1; h[21] = 0; h[22] = 1; h[23] = 0; /* PCM, mono */
    put32(h + 24, 8000); put32(h + 28, 16000); h[32] = 2; h[33] = 0; h[34] = 16; h[35] = 0;
    memcpy(h + 36, "data", 4); put32(h + 40, data_bytes);
    fseek(f, 0, SEEK_SET);
    fwrite(h, 1, sizeof h, f);
    fseek(f, 0, SEEK_END);
}

/* append the call's audio up to now: the far end is a quiet 444 Hz square tone, silence while
 * the call is held */
static void record_until_now(call *c) {
    if (!c->rec) return;
    double t = now();
    if (c->rec_written == 0) c->rec_written = t;
    long samples = (long)((t - c->rec_written) * 8000);
    for (long i = 0; i < samples; i++) {
        int16_t s = c->held ? 0 : (int16_t)(((i / 9) % 2) ? 1200 : -1200);
        fwrite(&s, 2, 1, c->rec);
    }
    c->rec_written += samples / 8000.0;
}

static void finish_recording(call *c) {
    if (!c->rec) return;
    record_until_now(c);
    long end = ftell(c->rec);
    wav_header(c->rec, (uint32_t)(end - 44));
    fclose(c->rec);
    c->rec = NULL;
}

/* ---- worker ---- */
static void *work(void *arg) {
    (void)arg;
    pthread_mutex_lock(&mu);
    while (!stopping) {
        if (!queue) { pthread_cond_wait(&cv, &mu); continue; }
        double wait = queue->due - now();
        if (wait > 0) {
            struct timespec ts;
            clock_gettime(CLOCK_REALTIME, &ts);
            long ns = ts.tv_nsec + (long)(wait * 1e9);
            ts.tv_sec += ns / 1000000000L; ts.tv_nsec = ns % 1000000000L;
            pthread_cond_timedwait(&cv, &mu, &ts);
            continue;
        }
        event *e = queue;
        queue = e->next;
        reg_cb r = on_reg; call_state_cb cs = on_call_state; blf_cb bl = on_blf; mwi_cb mw = on_mwi;
        if (e->kind == EV_REG && valid_acc(e->a)) {
            accounts[e->a].registered = e->b / 100 == 2;
            notify_buddies(0);
        } else if (e->kind == EV_CALL && e->a >= 0 && e->a < MAX_CALLS && calls[e->a].used) {
            call *c = &calls[e->a];
            c->state = e->b;
            if (e->b == ST_CONFIRMED) c->confirmed_at = now();
            if (e->b == ST_DISCONNECTED) { finish_recording(c); memset(c, 0, sizeof *c); }
            notify_buddies(0);
        }
        pthread_mutex_unlock(&mu);
        switch (e->kind) {
            case EV_REG:  if (r) r(e->a, e->b, e->text); break;
            case EV_CALL: if (cs) cs(e->a, e->b, e->text); break;
            case EV_BLF:  if (bl) bl(e->text, e->a); break;
            case EV_MWI:  if (mw) mw(e->a, e->b, e->c); break;
        }
        free(e);
        pthread_mutex_lock(&mu);
    }
    pthread_mutex_unlock(&mu);
    return NULL;
}

static void push_call(int id, int state, double delay) { push(EV_CALL, delay, id, state, 0, state_text[state]); }

/* ---- setup ---- */
EXPORT void pjsip_bridge_set_registration_callback(reg_cb cb) { pthread_mutex_lock(&mu); on_reg = cb; pthread_mutex_unlock(&mu); }
EXPORT void pjsip_bridge_set_call_state_callback(call_state_cb cb) { pthread_mutex_lock(&mu); on_call_state = cb; pthread_mutex_unlock(&mu); }
EXPORT void pjsip_bridge_set_incoming_call_callback(incoming_cb cb) { pthread_mutex_lock(&mu); on_incoming = cb; pthread_mutex_unlock(&mu); }
EXPORT void pjsip_bridge_set_blf_callback(blf_cb cb) { pthread_mutex_lock(&mu); on_blf = cb; pthread_mutex_unlock(&mu); }
EXPORT void pjsip_bridge_set_mwi_callback(mwi_cb cb) { pthread_mutex_lock(&mu); on_mwi = cb; pthread_mutex_unlock(&mu); }

EXPORT void pjsip_bridge_configure_network(const network_config *cfg) {
    pthread_mutex_lock(&mu);
    net = *cfg;
    net.stun_server = NULL; /* the marshalled string is freed after the call */
    pthread_mutex_unlock(&mu);
}

EXPORT void pjsip_bridge_set_user_agent(const char *ua) {
    pthread_mutex_lock(&mu);
    snprintf(user_agent, sizeof user_agent, "%s", ua ? ua : "");
    pthread_mutex_unlock(&mu);
}

EXPORT int pjsip_bridge_init(void) {
    pthread_mutex_lock(&mu);
    if (running) { pthread_mutex_unlock(&mu); return 0; }
    if (net.rtp_port_min > 0 && net.rtp_port_max > 0 && net.rtp_port_min > net.rtp_port_max) {
        pthread_mutex_unlock(&mu);
        return fail("Invalid RTP port range");
    }
    stopping = 0;
    if (pthread_create(&worker, NULL, work, NULL) != 0) { pthread_mutex_unlock(&mu); return fail("Cannot start worker thread"); }
    running = 1;
    for (int i = 0; i < CODEC_COUNT; i++) codecs[i].priority = codecs[i].def;
    pthread_mutex_unlock(&mu);
    return 0;
}

EXPORT void pjsip_bridge_shutdown(void) {
    pthread_mutex_lock(&mu);
    if (!running) { pthread_mutex_unlock(&mu); return; }
    stopping = 1;
    pthread_cond_signal(&cv);
    pthread_mutex_unlock(&mu);
    pthread_join(worker, NULL);
    pthread_mutex_lock(&mu);
    while (queue) { event *e = queue; queue = e->next; free(e); }
    for (int i = 0; i < MAX_CALLS; i++) { finish_recording(&calls[i]); }
    memset(accounts, 0, sizeof accounts);
    memset(calls, 0, sizeof calls);
    memset(buddies, 0, sizeof buddies);
    running = 0;
    muted = 0;
    pthread_mutex_unlock(&mu);
}

EXPORT int pjsip_bridge_is_running(void) { return running; }
EXPORT const char *pjsip_bridge_get_error(void) { return last_error; }

/* ---- accounts ---- */
EXPORT int pjsip_bridge_add_account(const account_config *cfg) {
    pthread_mutex_lock(&mu);
    int id = -1;
    if (!running) { fail("PJSUA not initialized"); goto out; }
    if (!cfg->username || !*cfg->username || !cfg->domain || !*cfg->domain) { fail("Invalid SIP URI (username or domain empty)"); goto out; }
    const char *tp = cfg->transport && *cfg->transport ? cfg->transport : "udp";
    if (strcasecmp(tp, "udp") && strcasecmp(tp, "tcp") && strcasecmp(tp, "tls")) { fail("Unsupported transport"); goto out; }
    if (cfg->port < 0 || cfg->port > 65535) { fail("Invalid port"); goto out; }
    for (int i = 0; i < MAX_ACC; i++) if (!accounts[i].used) { id = i; break; }
    if (id < 0) { fail("Too many accounts"); goto out; }
    account *a = &accounts[id];
    memset(a, 0, sizeof *a);
    a->used = 1;
    a->port = cfg->port;
    snprintf(a->user, sizeof a->user, "%s", cfg->username);
    snprintf(a->domain, sizeof a->domain, "%s", cfg->domain);
    for (int i = 0; tp[i] && i < 7; i++) a->transport[i] = (char)(tp[i] | 0x20);
    if (cfg->enabled) {
        push(EV_REG, 0.01, id, 200, 0, "OK");
        push(EV_MWI, 0.02, id, 0, 0, NULL);
    }
out:
    pthread_mutex_unlock(&mu);
    return id;
}

EXPORT void pjsip_bridge_remove_account(int id) {
    pthread_mutex_lock(&mu);
    if (valid_acc(id)) {
        for (int i = 0; i < MAX_CALLS; i++)
            if (valid_call(i) && calls[i].acc == id) { drop_call_events(i); calls[i].ending = 1; push_call(i, ST_DISCONNECTED, 0.005); }
        drop_events(-1, id);
        memset(&accounts[id], 0, sizeof accounts[id]);
        notify_buddies(0);
    }
    pthread_mutex_unlock(&mu);
}

EXPORT int pjsip_bridge_is_account_valid(int id) { pthread_mutex_lock(&mu); int v = valid_acc(id); pthread_mutex_unlock(&mu); return v; }

EXPORT void pjsip_bridge_refresh_registration(int id) {
    pthread_mutex_lock(&mu);
    if (valid_acc(id)) push(EV_REG, 0.01, id, 200, 0, "OK");
    pthread_mutex_unlock(&mu);
}

EXPORT void pjsip_bridge_set_invite_acl(const char *ext_csv, const char *ip_csv) {
    pthread_mutex_lock(&mu);
    snprintf(acl_ext, sizeof acl_ext, "%s", ext_csv ? ext_csv : "");
    snprintf(acl_ip, sizeof acl_ip, "%s", ip_csv ? ip_csv : "");
    pthread_mutex_unlock(&mu);
}

EXPORT int pjsip_bridge_handle_ip_change(void) {
    pthread_mutex_lock(&mu);
    int rc = running ? 0 : fail("PJSUA not initialized");
    if (running)
        for (int i = 0; i < MAX_ACC; i++) if (accounts[i].used) push(EV_REG, 0.01, i, 200, 0, "OK");
    pthread_mutex_unlock(&mu);
    return rc;
}

/* ---- calls ---- */
EXPORT int pjsip_bridge_make_call(int acc, const char *uri) {
    pthread_mutex_lock(&mu);
    int id = -1;
    if (!running) { fail("PJSUA not initialized"); goto out; }
    if (!valid_acc(acc)) { fail("Invalid account"); goto out; }
    if (!uri || strncasecmp(uri, "sip:", 4) != 0 || strlen(uri) <= 4) { fail("Invalid URI"); goto out; }
    for (int n = 0, i; n < MAX_CALLS; n++) if (!calls[i = (next_call + n) % MAX_CALLS].used) { id = i; break; }
    if (id < 0) { fail("Too many calls"); goto out; }
    next_call = (id + 1) % MAX_CALLS;
    memset(&calls[id], 0, sizeof calls[id]);
    calls[id].used = 1;
    calls[id].acc = acc;
    snprintf(calls[id].uri, sizeof calls[id].uri, "%s", uri);
    push_call(id, ST_CALLING, 0.01);
    push_call(id, ST_EARLY, 0.05);
    push_call(id, ST_CONFIRMED, 0.10);
out:
    pthread_mutex_unlock(&mu);
    return id;
}

EXPORT int pjsip_bridge_answer_call(int id, int code) {
    pthread_mutex_lock(&mu);
    int rc = 0;
    if (!valid_call(id)) rc = fail("Invalid call id");
    else if (calls[id].state == ST_CONFIRMED) rc = fail("Call already answered");
    else if (code < 100 || code > 699) rc = fail("Invalid status code");
    else if (code >= 300) { drop_call_events(id); calls[id].ending = 1; push_call(id, ST_DISCONNECTED, 0.005); }
    else if (code >= 200) { drop_call_events(id); push_call(id, ST_CONFIRMED, 0.005); }
    pthread_mutex_unlock(&mu);
    return rc;
}

EXPORT void pjsip_bridge_hangup_call(int id) {
    pthread_mutex_lock(&mu);
    if (valid_call(id)) {
        record_until_now(&calls[id]);
        drop_call_events(id);
        calls[id].ending = 1;
        push_call(id, ST_DISCONNECTED, 0.005);
    }
    pthread_mutex_unlock(&mu);
}

static int set_hold(int id, int hold) {
    pthread_mutex_lock(&mu);
    int rc = 0;
    if (!valid_call(id) || calls[id].state != ST_CONFIRMED) rc = fail("Call is not confirmed");
    else if (calls[id].held != hold) {
        record_until_now(&calls[id]);
        if (hold) calls[id].held_since = now();
        else calls[id].held_total += now() - calls[id].held_since;
        calls[id].held = hold;
    }
    pthread_mutex_unlock(&mu);
    return rc;
}
EXPORT int pjsip_bridge_hold_call(int id) { return set_hold(id, 1); }
EXPORT int pjsip_bridge_resume_call(int id) { return set_hold(id, 0); }

EXPORT void pjsip_bridge_set_mute(int mute) { pthread_mutex_lock(&mu); muted = mute != 0; pthread_mutex_unlock(&mu); }

static void send_dtmf(int id, const char *digits) {
    pthread_mutex_lock(&mu);
    if (!valid_call(id) || calls[id].state != ST_CONFIRMED) fail("Call is not confirmed");
    else if (!digits || !*digits || strspn(digits, "0123456789*#ABCDabcd") != strlen(digits)) fail("Invalid DTMF digits");
    else strncat(calls[id].dtmf, digits, sizeof calls[id].dtmf - strlen(calls[id].dtmf) - 1);
    pthread_mutex_unlock(&mu);
}
EXPORT void pjsip_bridge_send_dtmf(int id, const char *digits) { send_dtmf(id, digits); }
EXPORT void pjsip_bridge_send_dtmf_info(int id, const char *digits) { send_dtmf(id, digits); }

/* the transferee accepts the REFER (202) and the transferred leg ends */
EXPORT int pjsip_bridge_blind_transfer(int id, const char *dest) {
    pthread_mutex_lock(&mu);
    int rc = 0;
    if (!valid_call(id) || calls[id].state != ST_CONFIRMED) rc = fail("Call is not confirmed");
    else if (!dest || strncasecmp(dest, "sip:", 4) != 0) rc = fail("Invalid transfer target");
    else { calls[id].ending = 1; push_call(id, ST_DISCONNECTED, 0.02); }
    pthread_mutex_unlock(&mu);
    return rc;
}

EXPORT int pjsip_bridge_attended_transfer(int id, int other) {
    pthread_mutex_lock(&mu);
    int rc = 0;
    if (id == other || !valid_call(id) || !valid_call(other)) rc = fail("Both calls must be active");
    else if (calls[id].state != ST_CONFIRMED || calls[other].state != ST_CONFIRMED) rc = fail("Call is not confirmed");
    else {
        calls[id].ending = calls[other].ending = 1;
        push_call(id, ST_DISCONNECTED, 0.02);
        push_call(other, ST_DISCONNECTED, 0.03);
    }
    pthread_mutex_unlock(&mu);
    return rc;
}

EXPORT int pjsip_bridge_start_recording(int id, const char *path) {
    pthread_mutex_lock(&mu);
    int rc = 0;
    if (!valid_call(id)) rc = fail("Invalid call id");
    else if (calls[id].rec) rc = fail("Already recording");
    else if (!path || !(calls[id].rec = fopen(path, "w+b"))) rc = fail("Cannot create recording file");
    else { wav_header(calls[id].rec, 0); calls[id].rec_written = 0; record_until_now(&calls[id]); }
    pthread_mutex_unlock(&mu);
    return rc;
}

EXPORT int pjsip_bridge_stop_recording(int id) {
    pthread_mutex_lock(&mu);
    int rc = 0;
    if (id < 0 || id >= MAX_CALLS || !calls[id].rec) rc = fail("Not recording");
    else finish_recording(&calls[id]);
    pthread_mutex_unlock(&mu);
    return rc;
}

EXPORT const char *pjsip_bridge_get_call_codec(int id) {
    static char codec[64];
    pthread_mutex_lock(&mu);
    codec[0] = 0;
    if (valid_call(id) && calls[id].state == ST_CONFIRMED) {
        int best = -1;
        for (int i = 0; i < CODEC_COUNT; i++)
            if (codecs[i].priority > 0 && (best < 0 || codecs[i].priority > codecs[best].priority)) best = i;
        if (best >= 0) snprintf(codec, sizeof codec, "%s", codecs[best].id);
    }
    pthread_mutex_unlock(&mu);
    return codec;
}

/* ---- BLF ---- */
EXPORT int pjsip_bridge_subscribe_blf(int acc, const char *ext) {
    pthread_mutex_lock(&mu);
    int id = -1;
    if (!running) { fail("PJSUA not initialized"); goto out; }
    if (!valid_acc(acc)) { fail("Invalid account"); goto out; }
    if (!ext || !*ext) { fail("Empty extension"); goto out; }
    for (int i = 0; i < MAX_BUDDIES; i++)
        if (buddies[i].used && strcmp(buddies[i].ext, ext) == 0) { id = i; goto notify; }
    for (int i = 0; i < MAX_BUDDIES; i++) if (!buddies[i].used) { id = i; break; }
    if (id < 0) { fail("Too many buddies"); goto out; }
    memset(&buddies[id], 0, sizeof buddies[id]);
    buddies[id].used = 1;
    snprintf(buddies[id].ext, sizeof buddies[id].ext, "%s", ext);
notify:
    buddies[id].acc = acc;
    buddies[id].state = extension_state(&buddies[id]);
    {
        char uri[TXT];
        buddy_uri(&buddies[id], uri, sizeof uri);
        push(EV_BLF, 0.01, buddies[id].state, 0, 0, uri);
    }
out:
    pthread_mutex_unlock(&mu);
    return id;
}

EXPORT void pjsip_bridge_unsubscribe_blf(const char *ext) {
    pthread_mutex_lock(&mu);
    for (int i = 0; ext && i < MAX_BUDDIES; i++)
        if (buddies[i].used && strcmp(buddies[i].ext, ext) == 0) memset(&buddies[i], 0, sizeof buddies[i]);
    pthread_mutex_unlock(&mu);
}

EXPORT void pjsip_bridge_unsubscribe_all_blf(void) {
    pthread_mutex_lock(&mu);
    memset(buddies, 0, sizeof buddies);
    pthread_mutex_unlock(&mu);
}

EXPORT void pjsip_bridge_refresh_blf(void) {
    pthread_mutex_lock(&mu);
    if (running) notify_buddies(1);
    pthread_mutex_unlock(&mu);
}

EXPORT int pjsip_bridge_get_blf_status(const char *ext) {
    pthread_mutex_lock(&mu);
    int st = 0;
    for (int i = 0; ext && i < MAX_BUDDIES; i++)
        if (buddies[i].used && strcmp(buddies[i].ext, ext) == 0) st = buddies[i].state;
    pthread_mutex_unlock(&mu);
    return st;
}

/* ---- audio devices, volumes, codecs, media statistics ---- */
EXPORT void pjsip_bridge_refresh_audio_devices(void) {}
EXPORT int pjsip_bridge_get_audio_device_count(void) { return running ? DEVICE_COUNT : 0; }
EXPORT const char *pjsip_bridge_get_audio_device_name(int i) { return i >= 0 && i < DEVICE_COUNT ? devices[i].name : ""; }
EXPORT int pjsip_bridge_get_audio_device_input_count(int i) { return i >= 0 && i < DEVICE_COUNT ? devices[i].in : 0; }
EXPORT int pjsip_bridge_get_audio_device_output_count(int i) { return i >= 0 && i < DEVICE_COUNT ? devices[i].out : 0; }

EXPORT int pjsip_bridge_set_audio_devices(int capture, int playback) {
    pthread_mutex_lock(&mu);
    int rc = 0;
    if (capture < 0 || capture >= DEVICE_COUNT || devices[capture].in == 0) rc = fail("Invalid capture device");
    else if (playback < 0 || playback >= DEVICE_COUNT || devices[playback].out == 0) rc = fail("Invalid playback device");
    else { capture_dev = capture; playback_dev = playback; }
    pthread_mutex_unlock(&mu);
    return rc;
}

static int clamp(int v, int lo, int hi) { return v < lo ? lo : v > hi ? hi : v; }
EXPORT void pjsip_bridge_set_input_volume(int v) { pthread_mutex_lock(&mu); in_volume = clamp(v, 0, 200); pthread_mutex_unlock(&mu); }
EXPORT void pjsip_bridge_set_output_volume(int v) { pthread_mutex_lock(&mu); out_volume = clamp(v, 0, 200); pthread_mutex_unlock(&mu); }
EXPORT void pjsip_bridge_set_echo_cancellation(int on) { pthread_mutex_lock(&mu); echo_cancel = on != 0; pthread_mutex_unlock(&mu); }

EXPORT int pjsip_bridge_get_codec_count(void) { return running ? CODEC_COUNT : 0; }
EXPORT const char *pjsip_bridge_get_codec_id(int i) { return i >= 0 && i < CODEC_COUNT ? codecs[i].id : ""; }

EXPORT void pjsip_bridge_set_codec_priority(const char *id, int priority) {
    pthread_mutex_lock(&mu);
    for (int i = 0; id && i < CODEC_COUNT; i++)
        if (strcasecmp(codecs[i].id, id) == 0) codecs[i].priority = clamp(priority, 0, 254);
    pthread_mutex_unlock(&mu);
}

/* levels 0..255 of the conference bridge: speech-like while a call is confirmed and not held,
 * the transmit side silent while muted */
EXPORT int pjsip_bridge_get_signal_level(int slot, uint32_t *rx, uint32_t *tx) {
    (void)slot;
    pthread_mutex_lock(&mu);
    int active = 0;
    for (int i = 0; i < MAX_CALLS; i++) if (valid_call(i) && calls[i].state == ST_CONFIRMED && !calls[i].held) active = 1;
    int rc = running ? 0 : fail("PJSUA not initialized");
    double t = now();
    uint32_t wave = (uint32_t)(40 + 40 * ((long)(t * 7) % 3));
    *rx = active ? wave * out_volume / 100 : 0;
    *tx = active && !muted ? wave * in_volume / 100 : 0;
    if (*rx > 255) *rx = 255;
    if (*tx > 255) *tx = 255;
    pthread_mutex_unlock(&mu);
    return rc;
}

/* 50 packets a second (20 ms frames) received since the call was confirmed, none while held */
EXPORT int pjsip_bridge_get_stream_stat(int id, stream_stat *st) {
    pthread_mutex_lock(&mu);
    int rc = 0;
    memset(st, 0, sizeof *st);
    if (!valid_call(id) || calls[id].state != ST_CONFIRMED) rc = fail("No media stream for call");
    else {
        call *c = &calls[id];
        double held = c->held_total + (c->held ? now() - c->held_since : 0);
        st->rx_pkt = (uint32_t)((now() - c->confirmed_at - held) * 50);
        st->rx_jitter_ms = 2; st->rx_jitter_avg_ms = 2; st->rx_jitter_max_ms = 5; st->rtt_ms = 20;
    }
    pthread_mutex_unlock(&mu);
    return rc;
}
