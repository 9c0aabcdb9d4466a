/*
 * Stand-in for the native SIP engine "telvario_ffi" that the 001_Telvario binding calls through
 * P/Invoke; the real engine cannot be had. It exports only the entry points the binding's example
 * and tests call, with the C signatures of NativeMethods.cs, and does the engine's part plainly:
 * handle tables for stacks, accounts, calls and subscriptions behind one global lock, a per-stack
 * event queue handed out by telvario_stack_poll as TelvarioEvent records, a per-thread last error,
 * and SIP header lookup that parses the message bytes it is given. No packet is sent: a
 * registration is granted at once, and a placed call rings 50 ms and is answered 150 ms after the
 * nowMs it was placed at, as seen by the next poll.
 *
 * Built by tests/NorroLor.Tests and 001_Telvario/example: cc -shared -fPIC -o libtelvario_ffi.so
 */
#include <ctype.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define EXPORT __attribute__((visibility("default")))

enum { OK, INVALID_ARGUMENT, INVALID_HANDLE, INVALID_STATE, NOT_FOUND, BUFFER_TOO_SMALL, BUSY, CLOCK_BEHIND, UNSUPPORTED };
enum { EV_NONE, EV_REGISTRATION, EV_CALL_STATE, EV_CALL_MEDIA, EV_TRANSFER_STATUS, EV_SUBSCRIPTION_STATE, EV_PRESENCE };
enum { REG_UNREGISTERED = 0, REG_REGISTERED = 2 };
enum { CALL_NULL, CALL_CALLING, CALL_INCOMING, CALL_EARLY, CALL_CONFIRMED, CALL_DISCONNECTED };
enum { SUB_ACTIVE = 1, SUB_TERMINATED = 2 };
enum { BASIC_OPEN = 1 };

/* Records as the binding lays them out (001_Telvario/src); text is pointer + byte length. */
typedef struct { const char *ptr; size_t len; } tv_text;
typedef struct { size_t size; uint32_t major, minor, patch, reserved; } tv_abi_version;
typedef struct { size_t size; size_t codec_count; uint32_t transports, features; } tv_capabilities;
typedef struct { size_t size; uint32_t codec, payload_type, clock_rate, channels, frame_ms, reserved; } tv_codec_info;
typedef struct { size_t size; tv_text text[16]; uint64_t keepalive_ms; uint32_t scalars[41]; } tv_stack_config;
/* Only the leading fields the stand-in reads; Size must cover at least these. */
typedef struct { size_t size; tv_text aor, registrar, contact, registrar_address, display_name, auth_user, auth_password, instance_id; uint64_t expires_seconds; } tv_account_config;
typedef struct { size_t size; tv_text target; } tv_call_config;
typedef struct { size_t size; tv_text target, package; } tv_subscribe_config;
typedef struct { size_t size; uint32_t id, input_channels, output_channels, default_input, default_output, present; } tv_audio_device;

typedef struct { uint32_t state, failure, status_code; uint64_t expires_ms, refresh_in_ms, retry_in_ms; } tv_registration_event;
typedef struct {
    uint32_t state, status_code, held_here, held_there, end_reason, end_sip, end_q850, reserved;
    size_t reserved1;
    uint64_t other;
    tv_text call_id, remote_uri, remote_sdp, end_text, reserved2[10];
    size_t reserved12;
    uint64_t reserved13[6];
} tv_call_event;
typedef struct { uint32_t status_code, attended; tv_text target; } tv_transfer_event;
typedef struct { uint64_t subscription; uint32_t state, lamp, status_code, reason; uint64_t expires_ms; uint32_t reserved[6]; } tv_subscription_event;
typedef struct { uint64_t subscription; uint32_t kind, basic, activity; uint64_t reserved; tv_text entity, note; uint32_t reserved1[5]; } tv_presence_event;
typedef union { tv_registration_event registration; tv_call_event call; tv_transfer_event transfer; tv_subscription_event subscription; tv_presence_event presence; } tv_payload;
typedef struct { size_t size; uint64_t stack; uint32_t kind; uint64_t account, call; const char *message; size_t message_len; tv_payload payload; } tv_event;
typedef struct { size_t size; uint64_t next_poll_ms; const tv_event *events; size_t events_len, pending, reserved; } tv_poll_result;

#if UINTPTR_MAX == UINT64_MAX
_Static_assert(sizeof(tv_event) == 384 && sizeof(tv_call_event) == 328 && sizeof(tv_poll_result) == 48, "event layout");
_Static_assert(sizeof(tv_stack_config) == 440 && sizeof(tv_codec_info) == 32 && sizeof(tv_audio_device) == 32, "record layout");
#endif

/* One table of objects; a handle names one object of one kind and is never reused. */
enum { O_STACK = 1, O_ACCOUNT, O_CALL, O_SUBSCRIPTION };
typedef struct { tv_event ev; char *own; } queued;
typedef struct {
    uint64_t handle, stack, account;
    int kind;
    uint32_t state, held;
    uint64_t placed_ms, expires_ms;
    char *target, *call_id;
    queued *queue; size_t queued_len, queued_cap;     /* stack: events not yet polled */
    tv_event *batch; char **batch_own; size_t batch_len; /* stack: the last poll's events */
} object;

#define MAX_OBJECTS 1024
static object objects[MAX_OBJECTS];
static uint64_t next_handle = 1;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static __thread char last_error[512];

static int fail(int status, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(last_error, sizeof last_error, format, args);
    va_end(args);
    return status;
}

static int done(int status) { pthread_mutex_unlock(&lock); return status; }

static object *find(uint64_t handle, int kind, uint64_t stack)
{
    if (handle == 0)
        return NULL;
    for (int i = 0; i < MAX_OBJECTS; i++)
        if (objects[i].handle == handle)
            return objects[i].kind == kind && (kind == O_STACK || objects[i].stack == stack) ? &objects[i] : NULL;
    return NULL;
}

static object *add(int kind, uint64_t stack)
{
    for (int i = 0; i < MAX_OBJECTS; i++)
        if (objects[i].handle == 0) {
            memset(&objects[i], 0, sizeof objects[i]);
            objects[i].handle = next_handle++;
            objects[i].kind = kind;
            objects[i].stack = stack;
            return &objects[i];
        }
    return NULL;
}

static void release_batch(object *s)
{
    for (size_t i = 0; i < s->batch_len; i++)
        free(s->batch_own[i]);
    free(s->batch);
    free(s->batch_own);
    s->batch = NULL, s->batch_own = NULL, s->batch_len = 0;
}

static void forget(object *o)
{
    free(o->target);
    free(o->call_id);
    if (o->kind == O_STACK) {
        release_batch(o);
        for (size_t i = 0; i < o->queued_len; i++)
            free(o->queue[i].own);
        free(o->queue);
    }
    memset(o, 0, sizeof *o);
}

static char *copy(const char *text, size_t len)
{
    char *c = malloc(len + 1);
    if (len)
        memcpy(c, text, len);
    c[len] = 0;
    return c;
}

static int text_empty(tv_text t) { return t.ptr == NULL || t.len == 0; }

/* Queues an event; its texts (up to four, NULL skipped) are copied into one block the event owns. */
static tv_event *queue_event(object *s, uint32_t kind, uint64_t account, uint64_t call, const char *texts[4], tv_text *slots[4])
{
    if (s->queued_len == s->queued_cap) {
        s->queued_cap = s->queued_cap ? s->queued_cap * 2 : 16;
        s->queue = realloc(s->queue, s->queued_cap * sizeof *s->queue);
    }
    queued *q = &s->queue[s->queued_len++];
    memset(q, 0, sizeof *q);
    q->ev.size = sizeof q->ev;
    q->ev.stack = s->handle;
    q->ev.kind = kind;
    q->ev.account = account;
    q->ev.call = call;
    size_t total = 0;
    for (int i = 0; i < 4; i++)
        total += texts && texts[i] ? strlen(texts[i]) + 1 : 0;
    q->own = malloc(total ? total : 1);
    char *at = q->own;
    for (int i = 0; i < 4; i++)
        if (texts && texts[i]) {
            size_t len = strlen(texts[i]);
            memcpy(at, texts[i], len + 1);
            slots[i]->ptr = at, slots[i]->len = len;
            at += len + 1;
        }
    return &q->ev;
}

static void call_event(object *s, object *c, uint32_t kind, uint32_t status, uint32_t end_sip, uint32_t end_q850, const char *end_text)
{
    tv_call_event probe;
    tv_text *slots[4] = { &probe.call_id, &probe.remote_uri, &probe.end_text, NULL };
    const char *texts[4] = { c->call_id, c->target, end_text, NULL };
    memset(&probe, 0, sizeof probe);
    tv_event *ev = queue_event(s, kind, c->account, c->handle, texts, slots);
    tv_call_event *e = &ev->payload.call;
    e->call_id = probe.call_id, e->remote_uri = probe.remote_uri, e->end_text = probe.end_text;
    e->state = c->state, e->status_code = status, e->held_here = c->held;
    e->end_sip = end_sip, e->end_q850 = end_q850;
}

/* ---- library, status and ABI ---- */

EXPORT int telvario_last_error_message(char *buffer, size_t capacity, size_t *needed)
{
    size_t len = strlen(last_error);
    *needed = len + 1;
    if (capacity < len + 1)
        return BUFFER_TOO_SMALL;
    memcpy(buffer, last_error, len + 1);
    return OK;
}

EXPORT const char *telvario_status_name(int status)
{
    static const char *names[] = { "ok", "invalid_argument", "invalid_handle", "invalid_state", "not_found",
                                   "buffer_too_small", "busy", "clock_behind", "unsupported" };
    return status >= 0 && status <= UNSUPPORTED ? names[status] : "unknown";
}

EXPORT const char *telvario_event_kind_name(uint32_t kind)
{
    static const char *names[] = { "none", "registration", "call_state", "call_media", "transfer_status",
                                   "subscription_state", "presence_state_changed" };
    return kind <= EV_PRESENCE ? names[kind] : "unknown";
}

EXPORT int telvario_abi_version(tv_abi_version *out)
{
    if (out->size < sizeof *out)
        return fail(INVALID_ARGUMENT, "telvario_abi_version_t of %zu bytes, %zu expected", out->size, sizeof *out);
    out->major = 1, out->minor = 12, out->patch = 0;
    return OK;
}

EXPORT int telvario_abi_check(uint32_t major, uint32_t minor)
{
    if (major != 1 || minor > 12)
        return fail(UNSUPPORTED, "the binding wants ABI %u.%u; this engine offers 1.12", major, minor);
    return OK;
}

/* ---- codecs and capabilities ---- */

static const struct { uint32_t codec, payload_type, clock_rate, channels; const char *name; } codecs[] = {
    { 0, 0, 8000, 1, "PCMU" }, { 1, 8, 8000, 1, "PCMA" }, { 2, 9, 8000, 1, "G722" }, { 3, 111, 48000, 2, "opus" },
};
#define CODEC_COUNT (sizeof codecs / sizeof codecs[0])

EXPORT int telvario_capabilities(tv_capabilities *out)
{
    if (out->size < sizeof *out)
        return fail(INVALID_ARGUMENT, "telvario_capabilities_t of %zu bytes, %zu expected", out->size, sizeof *out);
    out->codec_count = CODEC_COUNT;
    out->transports = 0x1;                       /* UDP, in name only: nothing is sent */
    out->features = 0x1 | 0x20 | 0x40 | 0x800;  /* DTMF, subscriptions, Opus, audio devices */
    return OK;
}

EXPORT int telvario_codec_count(size_t *count) { *count = CODEC_COUNT; return OK; }

EXPORT int telvario_codec_at(size_t index, tv_codec_info *out)
{
    if (out->size < sizeof *out)
        return fail(INVALID_ARGUMENT, "telvario_codec_info_t of %zu bytes, %zu expected", out->size, sizeof *out);
    if (index >= CODEC_COUNT)
        return fail(NOT_FOUND, "no codec at index %zu; there are %zu", index, (size_t)CODEC_COUNT);
    out->codec = codecs[index].codec, out->payload_type = codecs[index].payload_type;
    out->clock_rate = codecs[index].clock_rate, out->channels = codecs[index].channels, out->frame_ms = 20;
    return OK;
}

EXPORT const char *telvario_codec_name(uint32_t codec)
{
    for (size_t i = 0; i < CODEC_COUNT; i++)
        if (codecs[i].codec == codec)
            return codecs[i].name;
    return "";
}

/* ---- stacks and polling ---- */

EXPORT int telvario_stack_create(const tv_stack_config *config, uint64_t *stack)
{
    if (config->size < sizeof *config)
        return fail(INVALID_ARGUMENT, "telvario_stack_config_t of %zu bytes, %zu expected", config->size, sizeof *config);
    pthread_mutex_lock(&lock);
    object *s = add(O_STACK, 0);
    if (!s)
        return done(fail(BUSY, "no free handle"));
    s->stack = s->handle;
    *stack = s->handle;
    return done(OK);
}

EXPORT int telvario_stack_destroy(uint64_t stack)
{
    pthread_mutex_lock(&lock);
    object *s = find(stack, O_STACK, 0);
    if (!s)
        return done(fail(INVALID_HANDLE, "no stack %llu", (unsigned long long)stack));
    for (int i = 0; i < MAX_OBJECTS; i++)
        if (objects[i].handle && objects[i].kind != O_STACK && objects[i].stack == stack)
            forget(&objects[i]);
    forget(s);
    return done(OK);
}

/* Moves every call whose ring or answer time has come on to its next state. */
static uint64_t advance_calls(object *s, uint64_t now_ms)
{
    uint64_t next = 0;
    for (int i = 0; i < MAX_OBJECTS; i++) {
        object *c = &objects[i];
        if (!c->handle || c->kind != O_CALL || c->stack != s->handle)
            continue;
        if (c->state == CALL_CALLING && now_ms >= c->placed_ms + 50)
            c->state = CALL_EARLY, call_event(s, c, EV_CALL_STATE, 180, 0, 0, NULL);
        if (c->state == CALL_EARLY && now_ms >= c->placed_ms + 150)
            c->state = CALL_CONFIRMED, call_event(s, c, EV_CALL_STATE, 200, 0, 0, NULL);
        uint64_t due = c->state == CALL_CALLING ? c->placed_ms + 50 : c->state == CALL_EARLY ? c->placed_ms + 150 : 0;
        if (due && (!next || due < next))
            next = due;
    }
    return next;
}

EXPORT int telvario_stack_poll(uint64_t stack, uint64_t now_ms, tv_poll_result *result)
{
    if (result->size < sizeof *result)
        return fail(INVALID_ARGUMENT, "telvario_poll_result_t of %zu bytes, %zu expected", result->size, sizeof *result);
    pthread_mutex_lock(&lock);
    object *s = find(stack, O_STACK, 0);
    if (!s)
        return done(fail(INVALID_HANDLE, "no stack %llu", (unsigned long long)stack));
    release_batch(s);
    result->next_poll_ms = advance_calls(s, now_ms);
    s->batch_len = s->queued_len;
    s->batch = malloc((s->batch_len ? s->batch_len : 1) * sizeof *s->batch);
    s->batch_own = malloc((s->batch_len ? s->batch_len : 1) * sizeof *s->batch_own);
    for (size_t i = 0; i < s->batch_len; i++)
        s->batch[i] = s->queue[i].ev, s->batch_own[i] = s->queue[i].own;
    s->queued_len = 0;
    result->events = s->batch;
    result->events_len = s->batch_len;
    result->pending = 0;
    return done(OK);
}

/* ---- accounts ---- */

EXPORT int telvario_account_add(uint64_t stack, const tv_account_config *config, uint64_t *account)
{
    if (config->size < sizeof *config)
        return fail(INVALID_ARGUMENT, "telvario_account_config_t of %zu bytes is too small", config->size);
    if (text_empty(config->aor))
        return fail(INVALID_ARGUMENT, "the account has no address of record");
    pthread_mutex_lock(&lock);
    if (!find(stack, O_STACK, 0))
        return done(fail(INVALID_HANDLE, "no stack %llu", (unsigned long long)stack));
    object *a = add(O_ACCOUNT, stack);
    if (!a)
        return done(fail(BUSY, "no free handle"));
    a->target = copy(config->aor.ptr, config->aor.len);
    a->expires_ms = (config->expires_seconds ? config->expires_seconds : 3600) * 1000;
    a->state = REG_UNREGISTERED;
    *account = a->handle;
    return done(OK);
}

static int set_registration(uint64_t stack, uint64_t account, uint32_t state)
{
    pthread_mutex_lock(&lock);
    object *s = find(stack, O_STACK, 0), *a = find(account, O_ACCOUNT, stack);
    if (!s || !a)
        return done(fail(INVALID_HANDLE, s ? "no account %llu on stack %llu" : "no stack %llu",
                         (unsigned long long)(s ? account : stack), (unsigned long long)stack));
    a->state = state;
    tv_event *ev = queue_event(s, EV_REGISTRATION, account, 0, NULL, NULL);
    ev->payload.registration.state = state;
    ev->payload.registration.status_code = 200;
    ev->payload.registration.expires_ms = state == REG_REGISTERED ? a->expires_ms : 0;
    return done(OK);
}

EXPORT int telvario_account_register(uint64_t stack, uint64_t account, uint64_t now_ms)
{
    (void)now_ms;
    return set_registration(stack, account, REG_REGISTERED);
}

EXPORT int telvario_account_unregister(uint64_t stack, uint64_t account, uint64_t now_ms)
{
    (void)now_ms;
    return set_registration(stack, account, REG_UNREGISTERED);
}

EXPORT int telvario_account_registration_state(uint64_t stack, uint64_t account, uint32_t *state)
{
    pthread_mutex_lock(&lock);
    object *a = find(account, O_ACCOUNT, stack);
    if (!a)
        return done(fail(INVALID_HANDLE, "no account %llu on stack %llu", (unsigned long long)account, (unsigned long long)stack));
    *state = a->state;
    return done(OK);
}

/* ---- calls ---- */

EXPORT int telvario_call_place(uint64_t stack, uint64_t account, const tv_call_config *config, uint64_t *call, uint64_t now_ms)
{
    if (config->size < sizeof *config)
        return fail(INVALID_ARGUMENT, "telvario_call_config_t of %zu bytes is too small", config->size);
    if (text_empty(config->target))
        return fail(INVALID_ARGUMENT, "the call has no target");
    pthread_mutex_lock(&lock);
    object *s = find(stack, O_STACK, 0);
    if (!s || !find(account, O_ACCOUNT, stack))
        return done(fail(INVALID_HANDLE, s ? "no account %llu on stack %llu" : "no stack %llu",
                         (unsigned long long)(s ? account : stack), (unsigned long long)stack));
    object *c = add(O_CALL, stack);
    if (!c)
        return done(fail(BUSY, "no free handle"));
    char id[48];
    snprintf(id, sizeof id, "%llu-%llu@telvario-stand-in", (unsigned long long)c->handle, (unsigned long long)now_ms);
    c->account = account, c->placed_ms = now_ms, c->state = CALL_CALLING;
    c->target = copy(config->target.ptr, config->target.len);
    c->call_id = copy(id, strlen(id));
    call_event(s, c, EV_CALL_STATE, 0, 0, 0, NULL);
    *call = c->handle;
    return done(OK);
}

/* Looks the call up under the lock; on failure the lock is released and the status set. */
static int live_call(uint64_t stack, uint64_t call, int must_be_confirmed, object **s, object **c)
{
    pthread_mutex_lock(&lock);
    *s = find(stack, O_STACK, 0);
    *c = find(call, O_CALL, stack);
    if (!*s)
        return done(fail(INVALID_HANDLE, "no stack %llu", (unsigned long long)stack));
    if (!*c)
        return done(fail(INVALID_HANDLE, "no call %llu on stack %llu", (unsigned long long)call, (unsigned long long)stack));
    if (must_be_confirmed && (*c)->state != CALL_CONFIRMED)
        return done(fail(INVALID_STATE, "call %llu is not answered", (unsigned long long)call));
    return OK;
}

/* Ends the call (BYE once answered, CANCEL before) and forgets its handle. */
EXPORT int telvario_call_hangup(uint64_t stack, uint64_t call, uint64_t now_ms)
{
    object *s, *c;
    (void)now_ms;
    int status = live_call(stack, call, 0, &s, &c);
    if (status)
        return status;
    int answered = c->state == CALL_CONFIRMED;
    c->state = CALL_DISCONNECTED;
    call_event(s, c, EV_CALL_STATE, answered ? 200 : 487, answered ? 200 : 487, answered ? 16 : 127,
               answered ? "Normal call clearing" : "Request Terminated");
    forget(c);
    return done(OK);
}

static int set_hold(uint64_t stack, uint64_t call, uint32_t held)
{
    object *s, *c;
    int status = live_call(stack, call, 1, &s, &c);
    if (status)
        return status;
    c->held = held;
    call_event(s, c, EV_CALL_MEDIA, 200, 0, 0, NULL);
    return done(OK);
}

EXPORT int telvario_call_hold(uint64_t stack, uint64_t call, uint64_t now_ms) { (void)now_ms; return set_hold(stack, call, 1); }

EXPORT int telvario_call_resume(uint64_t stack, uint64_t call, uint64_t now_ms) { (void)now_ms; return set_hold(stack, call, 0); }

EXPORT int telvario_call_send_dtmf(uint64_t stack, uint64_t call, const char *digits, size_t digits_len, uint32_t via, uint32_t duration_ms, uint64_t now_ms)
{
    (void)duration_ms, (void)now_ms;
    if (digits_len == 0)
        return fail(INVALID_ARGUMENT, "no DTMF digits");
    for (size_t i = 0; i < digits_len; i++)
        if (!strchr("0123456789*#ABCDabcd", digits[i]) || digits[i] == 0)
            return fail(INVALID_ARGUMENT, "'%c' is not a DTMF digit", digits[i]);
    if (via > 2)
        return fail(INVALID_ARGUMENT, "DTMF method %u is unknown", via);
    object *s, *c;
    int status = live_call(stack, call, 1, &s, &c);
    return status ? status : done(OK);
}

/* A blind transfer: the REFER is answered, the far end is told to call the target, and this
 * call ends. */
EXPORT int telvario_call_transfer(uint64_t stack, uint64_t call, const char *target, size_t target_len, uint64_t now_ms)
{
    (void)now_ms;
    if (target_len == 0)
        return fail(INVALID_ARGUMENT, "the transfer has no target");
    object *s, *c;
    int status = live_call(stack, call, 1, &s, &c);
    if (status)
        return status;
    char *to = copy(target, target_len);
    tv_transfer_event probe;
    tv_text *slots[4] = { &probe.target };
    const char *texts[4] = { to };
    tv_event *ev = queue_event(s, EV_TRANSFER_STATUS, c->account, call, texts, slots);
    ev->payload.transfer.status_code = 200;
    ev->payload.transfer.target = probe.target;
    free(to);
    c->state = CALL_DISCONNECTED;
    call_event(s, c, EV_CALL_STATE, 200, 200, 16, "Call transferred");
    forget(c);
    return done(OK);
}

/* ---- subscriptions ---- */

EXPORT int telvario_account_subscribe(uint64_t stack, uint64_t account, const tv_subscribe_config *config, uint64_t *subscription, uint64_t now_ms)
{
    (void)now_ms;
    if (config->size < sizeof *config)
        return fail(INVALID_ARGUMENT, "telvario_subscribe_config_t of %zu bytes is too small", config->size);
    if (text_empty(config->target))
        return fail(INVALID_ARGUMENT, "the subscription has no target");
    pthread_mutex_lock(&lock);
    object *s = find(stack, O_STACK, 0);
    if (!s || !find(account, O_ACCOUNT, stack))
        return done(fail(INVALID_HANDLE, s ? "no account %llu on stack %llu" : "no stack %llu",
                         (unsigned long long)(s ? account : stack), (unsigned long long)stack));
    object *sub = add(O_SUBSCRIPTION, stack);
    if (!sub)
        return done(fail(BUSY, "no free handle"));
    sub->account = account;
    sub->target = copy(config->target.ptr, config->target.len);
    tv_event *ev = queue_event(s, EV_SUBSCRIPTION_STATE, account, 0, NULL, NULL);
    ev->payload.subscription.subscription = sub->handle;
    ev->payload.subscription.state = SUB_ACTIVE;
    ev->payload.subscription.status_code = 200;
    /* The presence package (the default) reports the watched entity as open at once. */
    if (text_empty(config->package) || (config->package.len == 8 && !memcmp(config->package.ptr, "presence", 8))) {
        tv_presence_event probe;
        tv_text *slots[4] = { &probe.entity, &probe.note };
        const char *texts[4] = { sub->target, "available" };
        ev = queue_event(s, EV_PRESENCE, account, 0, texts, slots);
        ev->payload.presence.subscription = sub->handle;
        ev->payload.presence.basic = BASIC_OPEN;
        ev->payload.presence.entity = probe.entity, ev->payload.presence.note = probe.note;
    }
    *subscription = sub->handle;
    return done(OK);
}

EXPORT int telvario_subscription_end(uint64_t stack, uint64_t subscription, uint64_t now_ms)
{
    (void)now_ms;
    pthread_mutex_lock(&lock);
    object *s = find(stack, O_STACK, 0), *sub = find(subscription, O_SUBSCRIPTION, stack);
    if (!s || !sub)
        return done(fail(INVALID_HANDLE, "no subscription %llu on stack %llu", (unsigned long long)subscription, (unsigned long long)stack));
    tv_event *ev = queue_event(s, EV_SUBSCRIPTION_STATE, sub->account, 0, NULL, NULL);
    ev->payload.subscription.subscription = subscription;
    ev->payload.subscription.state = SUB_TERMINATED;
    ev->payload.subscription.status_code = 200;
    forget(sub);
    return done(OK);
}

/* ---- audio devices: one device with a microphone and a stereo speaker ---- */

static const char device_name[] = "Stand-in audio device";

EXPORT int telvario_audio_device_count(uint64_t stack, size_t *count)
{
    pthread_mutex_lock(&lock);
    if (!find(stack, O_STACK, 0))
        return done(fail(INVALID_HANDLE, "no stack %llu", (unsigned long long)stack));
    *count = 1;
    return done(OK);
}

EXPORT int telvario_audio_device_at(uint64_t stack, size_t index, tv_audio_device *out, char *buffer, size_t capacity, size_t *needed)
{
    if (out->size < sizeof *out)
        return fail(INVALID_ARGUMENT, "telvario_audio_device_t of %zu bytes, %zu expected", out->size, sizeof *out);
    pthread_mutex_lock(&lock);
    if (!find(stack, O_STACK, 0))
        return done(fail(INVALID_HANDLE, "no stack %llu", (unsigned long long)stack));
    if (index != 0)
        return done(fail(NOT_FOUND, "no audio device at index %zu", index));
    out->id = 0, out->input_channels = 1, out->output_channels = 2;
    out->default_input = 1, out->default_output = 1, out->present = 1;
    *needed = sizeof device_name;
    if (capacity < sizeof device_name)
        return done(fail(BUFFER_TOO_SMALL, "the device name needs %zu bytes", sizeof device_name));
    memcpy(buffer, device_name, sizeof device_name);
    return done(OK);
}

/* ---- SIP message headers ----
 * The start line is skipped and the header section ends at the first empty line. Names match
 * case-insensitively, as written (a compact form is a name of its own). The value runs from the
 * first non-blank after the colon to the last non-blank, continuation lines included. */

static size_t scan_headers(const char *msg, size_t len, const char *name, size_t name_len, size_t index, size_t *offset, size_t *value_len)
{
    size_t count = 0, at = 0;
    int current = 0; /* the line before belongs to the header asked for */
    while (at < len && msg[at] != '\n')
        at++;
    at++;
    while (at < len) {
        size_t end = at;
        while (end < len && msg[end] != '\n')
            end++;
        size_t stop = end > at && msg[end - 1] == '\r' ? end - 1 : end;
        if (stop == at)
            break;
        if (msg[at] == ' ' || msg[at] == '\t') {
            size_t last = stop;
            while (last > at && (msg[last - 1] == ' ' || msg[last - 1] == '\t'))
                last--;
            if (current && last > at)
                *value_len = last - *offset;
        } else {
            const char *colon = memchr(msg + at, ':', stop - at);
            size_t n = colon ? (size_t)(colon - msg) - at : 0;
            while (n > 0 && (msg[at + n - 1] == ' ' || msg[at + n - 1] == '\t'))
                n--;
            current = 0;
            if (colon && n == name_len && !strncasecmp(msg + at, name, n)) {
                if (count++ == index) {
                    size_t v = (size_t)(colon - msg) + 1, last = stop;
                    while (v < stop && (msg[v] == ' ' || msg[v] == '\t'))
                        v++;
                    while (last > v && (msg[last - 1] == ' ' || msg[last - 1] == '\t'))
                        last--;
                    *offset = v, *value_len = last - v;
                    current = 1;
                }
            }
        }
        at = end + 1;
    }
    return count;
}

EXPORT int telvario_message_header_count(const char *message, size_t message_len, const char *name, size_t name_len, size_t *count)
{
    size_t offset, len;
    if (name_len == 0)
        return fail(INVALID_ARGUMENT, "no header name");
    *count = scan_headers(message, message ? message_len : 0, name, name_len, (size_t)-1, &offset, &len);
    return OK;
}

EXPORT int telvario_message_header(const char *message, size_t message_len, const char *name, size_t name_len, size_t index, size_t *offset, size_t *len)
{
    if (name_len == 0)
        return fail(INVALID_ARGUMENT, "no header name");
    size_t count = scan_headers(message, message ? message_len : 0, name, name_len, index, offset, len);
    if (index >= count)
        return fail(NOT_FOUND, "no %.*s header at index %zu; the message has %zu", (int)name_len, name, index, count);
    return OK;
}
