/*
 * Stand-in for the native SIP engine "telvario_ffi" that the 001_Telvario binding calls through
 * P/Invoke; the real engine cannot be had. It exports every entry point of NativeMethods.cs with
 * its C signature and the record layouts of 001_Telvario/src, and does the engine's part plainly:
 * handle tables for stacks, accounts, calls, subscriptions, announcements, media, local
 * conferences, SIPREC recordings and network media behind one global lock, a per-stack event
 * queue handed out by telvario_stack_poll as TelvarioEvent records, a per-thread last error, and
 * SIP header, body and ISUP parsing of the bytes it is given. No packet is sent and no socket is
 * opened: a registration is granted at once, and a placed call rings 50 ms and is answered
 * 150 ms after the nowMs it was placed at, as seen by the next poll; incoming calls come from the
 * announce calls. Media payloads are the 16-bit samples themselves (no codec, no RTP, no SRTP);
 * what is received is played back, mixed and recorded (WAV files at the paths given); what the
 * host feeds in (datagrams, streams, STUN, TURN, network changes) is accepted and counted.
 *
 * Built by tests/NorroLor.Tests and 001_Telvario/example: cc -shared -fPIC -o libtelvario_ffi.so
 */
#include <ctype.h>
#include <netdb.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

enum { OK, INVALID_ARGUMENT, INVALID_HANDLE, INVALID_STATE, NOT_FOUND, BUFFER_TOO_SMALL, BUSY, CLOCK_BEHIND, UNSUPPORTED };
/* EV_MESSAGE is TelvarioEventKind.Message: a SIP MESSAGE for an account (Payload.Message). */
enum { EV_NONE, EV_REGISTRATION, EV_CALL_STATE, EV_CALL_MEDIA, EV_TRANSFER_STATUS, EV_SUBSCRIPTION_STATE, EV_PRESENCE, EV_MESSAGE };
static const char *event_names[] = { "none", "registration", "call_state", "call_media", "transfer_status",
                                     "subscription_state", "presence_state_changed", "message" };
enum { REG_UNREGISTERED = 0, REG_REGISTERED = 2, REG_REFRESHING = 3, REG_RETRYING = 4, REG_FAILED = 5 };
enum { FAILURE_NONE, FAILURE_AUTH, FAILURE_TRANSPORT, FAILURE_TRANSIENT };
enum { CALL_NULL, CALL_CALLING, CALL_INCOMING, CALL_EARLY, CALL_CONFIRMED, CALL_DISCONNECTED };
enum { SUB_ACTIVE = 1, SUB_TERMINATED = 2 };
enum { BASIC_CLOSED = 0, BASIC_OPEN = 1 };
enum { HOOK_KEEP, HOOK_REPLACE, HOOK_DROP };
enum { SCREEN_ACCEPT = 200 };

/* Records as the binding lays them out (001_Telvario/src); text is pointer + byte length. */
typedef struct { const char *ptr; size_t len; } tv_text;
typedef struct { size_t name_len, value_len; const char *name, *value; } tv_header;
typedef struct { size_t size; uint32_t major, minor, patch, reserved; } tv_abi_version;
typedef struct { size_t size; size_t codec_count; uint32_t transports, features; } tv_capabilities;
typedef struct { size_t size; uint64_t counts[28]; } tv_counters;
typedef struct { size_t size; uint32_t codec, payload_type, clock_rate, channels, frame_ms, reserved; } tv_codec_info;
typedef struct { size_t size; uint32_t codec, payload_type, clock_rate, channels; } tv_codec_candidate;
typedef struct {
    size_t size;
    tv_text bind_address, user_agent, codecs, stun_server, server, tls_server_name, srtp_suites, reserved[9];
    uint64_t keepalive_ms;
    uint32_t bind_port, transport, srtp, ice, rtp_port_min, rtp_port_max, tls_verify_chain, diagnostic_trace, echo_cancellation, reserved10[32];
} tv_stack_config;
typedef struct { size_t size; uint64_t keepalive_ms; uint32_t bind_port, transport, reserved[27]; } tv_stack_settings;
typedef struct {
    size_t size;
    tv_text aor, registrar, contact, registrar_address, display_name, auth_user, auth_password, instance_id;
    uint64_t expires_seconds;
    const tv_header *headers; size_t headers_len;
    uint32_t transport;
    tv_text push_provider, push_prid, push_param;
    uint32_t push_wakes_itself;
    tv_text quality_report_uri;
    uint32_t session_timer;
    uint64_t session_interval_seconds;
    uint32_t privacy;
    tv_text trusted_peers;
    uint32_t srtp;
    tv_text srtp_suites;
    uint32_t stir_verification;
    tv_text stir_key, stir_certificate_url, stir_orig, stir_origid;
    uint32_t stir_attestation;
    uint64_t recording_in_clear, keepalive_ms;
    tv_text server_uri, tls_pin_sha256;
    uint32_t server_naptr, reserved, stream_protocol, reserved35;
    tv_text realms, websocket_host, websocket_resource;
    uint32_t webrtc, reserved14, unsolicited_mwi, reserved110;
    tv_text tls_client_tag;
} tv_account_config;
typedef struct {
    size_t size;
    tv_text target, sdp, destination;
    uint32_t keep_all_forks;
    tv_text media_address;
    const tv_header *headers; size_t headers_len;
    uint32_t srtp, transport;
    tv_text codecs;
    uint32_t ice;
    tv_text text_address;
    uint32_t feedback, focus, follow_redirects, reserved, ice_trickle, reserved14;
} tv_call_config;
typedef struct { size_t size; tv_text target, package, accept; uint32_t expires_seconds; tv_text destination; uint32_t transport, reserved; } tv_subscribe_config;
typedef struct { size_t size; uint32_t id, input_channels, output_channels, default_input, default_output, present; } tv_audio_device;
typedef struct { size_t size; uint32_t sample_rate_hz, frame_ms, input_device, output_device, active, reserved, reserved1, reserved2; uint64_t reserved3; } tv_audio_info;
typedef struct { size_t size; uint32_t kind, outcome, code, local_kind, remote_kind, reserved; uint64_t priority; tv_text local, remote, reserved1; } tv_path_candidate;
typedef struct { size_t size; tv_text remote_address; uint64_t reserved[4]; uint32_t codec, clock_rate, payload_type, channels, frame_ms, direction, reserved1[6]; } tv_media_info;
typedef struct {
    size_t size;
    uint64_t packets_received, packets_lost, packets_late, packets_overflowed;
    uint32_t jitter_us;
    uint64_t packets_sent;
    uint32_t round_trip_us;
    uint64_t reserved[31];
    uint32_t delay_us, target_delay_us, reserved1;
} tv_stream_stats;
typedef struct { size_t size; void *data; size_t capacity, len; char *destination; size_t destination_capacity, destination_len; uint32_t protocol, reserved; } tv_media_packet;
typedef struct { size_t size; uint32_t reset; const int16_t *near_end; size_t near_end_len; const int16_t *far_end; size_t far_end_len; int16_t *out; size_t out_len; } tv_processor_frame;
typedef struct { size_t size; uint32_t transport, protocol; void *data; size_t capacity, len; char *destination; size_t destination_capacity, destination_len; char *source; size_t source_capacity, source_len; } tv_transmit;
typedef struct { size_t size; uint32_t transport, error, tls; tv_text detail; } tv_transport_failure;
typedef struct { size_t size; uint32_t transport, protocol; tv_text destination, server_name, tls_pin_sha256, tls_client_tag; } tv_stream_opening;
typedef struct { size_t size; size_t unverified, subscriptions, calls; } tv_suspending;
typedef struct { size_t size; uint64_t stack; tv_text source, message; } tv_screen_request;
typedef struct { size_t size; uint64_t stack; uint32_t direction, transport; tv_text remote, message; } tv_hooked_message;
typedef struct { size_t size; uint32_t state, direction; uint64_t duration_ms; uint32_t reserved, reserved1; } tv_watched_dialog;
typedef struct { size_t size; uint32_t accepted, has_refresh_lead; uint64_t refresh_lead_ms; } tv_push_echo;
typedef struct { size_t size; uint64_t call; uint32_t protocol, reserved; tv_text destination, payload; } tv_audio_transmit;
typedef struct { size_t size; uint64_t stack; uint32_t level; tv_text target, message; uint64_t suppressed; } tv_log_record;
typedef struct { size_t size; tv_text trust_anchors; uint64_t reserved; uint32_t reserved1[6]; } tv_stir_config;
typedef struct { size_t size; uint32_t media, encrypted, key_exchange, suite, authenticated, awaiting_keys; } tv_stream_encryption;
typedef struct { size_t size; uint32_t reserved[16]; } tv_progress_config;
typedef struct { size_t size; uint32_t frequency_hz, duration_ms, interval_ms, level, reserved, reserved1; } tv_consent_tone;
typedef struct { size_t size; uint32_t format, sample_rate_hz, channels, reserved, reserved1, reserved2; } tv_recording_options;
typedef struct { size_t size; uint32_t version, users, reserved[4]; } tv_conference;
typedef struct { size_t size; uint32_t status, endpoints, reserved, reserved1; } tv_conference_user;
typedef struct { size_t size; uint32_t basic, activity; tv_text note; } tv_presence;
typedef struct { size_t size; tv_text server, destination; uint32_t transport; tv_text this_end, far_end; } tv_record_config;
typedef struct { size_t size; uint32_t sample_rate_hz, frame_ms, reserved, reserved1; } tv_local_conference_config;
typedef struct { size_t size; size_t members; uint32_t sample_rate_hz, frame_ms, recording, reserved; uint64_t reserved1[3]; } tv_local_conference_info;
typedef struct { size_t size; uint64_t member; uint32_t talking, muted_input, muted_output, gain_input, gain_output, reserved; } tv_local_conference_member;
typedef struct { size_t size; uint64_t not_before, not_after; uint32_t expired, not_yet_valid, reserved, reserved1; } tv_pinned_certificate;
typedef struct { size_t size; uint64_t account; tv_text probe_socket; uint64_t echo_call; uint32_t echo_ms, timeout_ms; } tv_network_test_config;
typedef struct {
    size_t size;
    uint32_t message_type, has_cause, cause_value, cause_location, event, called_status, has_calling, calling_nature,
        calling_presentation, calling_screening, has_redirection, redirecting_indicator, redirection_counter,
        redirecting_reason, original_redirecting_reason, calling_category, cause_coding, reserved111;
} tv_isup;
typedef struct {
    size_t size;
    uint32_t trust, reserved;
    tv_text authority_pem, pin_sha256, client_certificate_pem, client_key_pem, name_servers, tls_server_name;
    uint32_t connect_timeout_ms, reserved_end, domain_rules, reserved_rules, turn_trust, reserved_turn;
    tv_text turn_authority_pem, turn_pin_sha256, turn_server_name, turn_client_certificate_pem, turn_client_key_pem;
} tv_network_config;

/* Event payloads: every member starts at offset 0 of the payload; the event's kind says which. */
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
typedef struct { uint64_t media; uint32_t codec, clock_rate, payload_type, channels, direction, encrypted; tv_text local, remote; uint32_t reserved[8]; } tv_media_event;
typedef struct { uint32_t action, accounts, calls, reserved; } tv_recovery_event;
typedef struct { uint32_t protocol; tv_text destination, server_name, tls_pin_sha256, tls_client_tag, reserved; } tv_transport_wanted_event;
typedef struct { uint64_t subscription; uint32_t state, lamp, status_code, reason; uint64_t expires_ms; uint32_t reserved[6]; } tv_subscription_event;
typedef struct { uint64_t announcement; uint32_t state, status_code; } tv_announce_event;
typedef struct { uint64_t dialog; tv_text host; uint32_t port, protocol; } tv_resolve_event;
typedef struct { uint64_t subscription, id; uint32_t waiting, new_messages, old_messages, status_code; tv_text from, content_type, body, reserved; } tv_message_event;
typedef struct { uint32_t mapping, signalling, transport, accounts; tv_text local, mapped, previous; } tv_nat_event;
typedef struct { uint32_t outcome, code; tv_text local, relayed, mapped, reason; } tv_nat_relay_event;
typedef struct { uint32_t status_code, attended; tv_text target, referred_by; } tv_referral_event;
typedef struct { uint32_t state, protocol; tv_text local, server; } tv_turn_stream_event;
typedef struct { uint32_t change, origin, role, direction, device; } tv_audio_event;
typedef struct { uint32_t state; tv_text server, mapped; } tv_stun_server_event;
typedef struct { uint32_t stage, outcome, failure, attestation, verstat, response_code, refused; tv_text certificate_url, orig, origid, detail; } tv_verification_event;
typedef struct { uint32_t signal, duration_ms, reserved[18]; } tv_progress_event;
typedef struct { uint64_t subscription; uint32_t update, version, users; } tv_conference_event;
typedef struct { uint32_t reserved; tv_text text; } tv_text_event;
typedef struct { uint64_t subscription; uint32_t kind, basic, activity; uint64_t reserved; tv_text entity, note; uint32_t reserved1[5]; } tv_presence_event;
typedef struct { uint32_t transport, error, tls, reserved; tv_text detail; } tv_transport_failed_event;
typedef struct { uint64_t conference, call; uint32_t change, talking, reserved[4]; } tv_local_conference_event;
typedef struct { uint32_t protocol, port, found, reserved; tv_text server_uri, addresses; } tv_locate_event;
typedef struct { uint32_t refusal; tv_text server, realms; } tv_challenge_event;
typedef struct { uint32_t error, proxy; tv_text error_code, server, realm, scope, authz_server; } tv_token_event;
typedef struct {
    uint32_t test, verdict, stun, nat, turn, server, server_status, server_round_trip_ms, echo, echo_verdict;
    float loss_percent, jitter_ms;
    uint32_t round_trip_ms, has_round_trip_ms, r_factor;
    float mos;
    uint32_t reserved, reserved1;
    tv_text local, mapped;
} tv_network_test_event;
typedef union {
    tv_registration_event registration; tv_call_event call; tv_transfer_event transfer; tv_media_event media;
    tv_recovery_event recovery; tv_transport_wanted_event transport_wanted; tv_subscription_event subscription;
    tv_announce_event announce; tv_resolve_event resolve; tv_message_event message; tv_nat_event nat;
    tv_nat_relay_event nat_relay; tv_referral_event referral; tv_turn_stream_event turn_stream; tv_audio_event audio;
    tv_stun_server_event stun_server; tv_verification_event verification; tv_progress_event progress;
    tv_conference_event conference; tv_text_event text; tv_presence_event presence;
    tv_transport_failed_event transport_failed; tv_local_conference_event local_conference; tv_locate_event locate;
    tv_challenge_event challenge; tv_token_event token; tv_network_test_event network_test;
} tv_payload;
typedef struct { size_t size; uint64_t stack; uint32_t kind; uint64_t account, call; tv_text message; tv_payload payload; } tv_event;
typedef struct { size_t size; uint64_t next_poll_ms; const tv_event *events; size_t events_len, pending, reserved; } tv_poll_result;

typedef uint32_t (*screen_callback)(const tv_screen_request *request, void *user_data);
typedef uint32_t (*hook_callback)(const tv_hooked_message *message, void *user_data);
typedef void (*log_callback)(const tv_log_record *record, void *user_data);
typedef void (*processor_callback)(const tv_processor_frame *frame, void *user_data);

/* The records' names and sizes, for telvario_abi_struct_size; "versioned" ones lead with Size. */
#define RECORD(type, name, versioned) { name, sizeof(type), versioned }
static const struct { const char *name; size_t size; int versioned; } records[] = {
    RECORD(tv_abi_version, "telvario_abi_version_t", 1), RECORD(tv_capabilities, "telvario_capabilities_t", 1),
    RECORD(tv_counters, "telvario_counters_t", 1), RECORD(tv_stack_config, "telvario_stack_config_t", 1),
    RECORD(tv_poll_result, "telvario_poll_result_t", 1), RECORD(tv_stack_settings, "telvario_stack_settings_t", 1),
    RECORD(tv_header, "telvario_header_t", 0), RECORD(tv_account_config, "telvario_account_config_t", 1),
    RECORD(tv_call_config, "telvario_call_config_t", 1), RECORD(tv_codec_info, "telvario_codec_info_t", 1),
    RECORD(tv_codec_candidate, "telvario_codec_candidate_t", 1), RECORD(tv_path_candidate, "telvario_path_candidate_t", 1),
    RECORD(tv_media_info, "telvario_media_info_t", 1), RECORD(tv_stream_stats, "telvario_stream_stats_t", 1),
    RECORD(tv_media_packet, "telvario_media_packet_t", 1), RECORD(tv_processor_frame, "telvario_processor_frame_t", 1),
    RECORD(tv_transmit, "telvario_transmit_t", 1), RECORD(tv_transport_failure, "telvario_transport_failure_t", 1),
    RECORD(tv_stream_opening, "telvario_stream_opening_t", 1), RECORD(tv_registration_event, "telvario_registration_event_t", 0),
    RECORD(tv_call_event, "telvario_call_event_t", 0), RECORD(tv_transfer_event, "telvario_transfer_event_t", 0),
    RECORD(tv_media_event, "telvario_media_event_t", 0), RECORD(tv_recovery_event, "telvario_recovery_event_t", 0),
    RECORD(tv_transport_wanted_event, "telvario_transport_wanted_event_t", 0),
    RECORD(tv_subscription_event, "telvario_subscription_event_t", 0), RECORD(tv_announce_event, "telvario_announce_event_t", 0),
    RECORD(tv_resolve_event, "telvario_resolve_event_t", 0), RECORD(tv_message_event, "telvario_message_event_t", 0),
    RECORD(tv_nat_event, "telvario_nat_event_t", 0), RECORD(tv_nat_relay_event, "telvario_nat_relay_event_t", 0),
    RECORD(tv_referral_event, "telvario_referral_event_t", 0), RECORD(tv_turn_stream_event, "telvario_turn_stream_event_t", 0),
    RECORD(tv_audio_event, "telvario_audio_event_t", 0), RECORD(tv_stun_server_event, "telvario_stun_server_event_t", 0),
    RECORD(tv_verification_event, "telvario_verification_event_t", 0), RECORD(tv_progress_event, "telvario_progress_event_t", 0),
    RECORD(tv_conference_event, "telvario_conference_event_t", 0), RECORD(tv_text_event, "telvario_text_event_t", 0),
    RECORD(tv_presence_event, "telvario_presence_event_t", 0), RECORD(tv_transport_failed_event, "telvario_transport_failed_event_t", 0),
    RECORD(tv_local_conference_event, "telvario_local_conference_event_t", 0), RECORD(tv_locate_event, "telvario_locate_event_t", 0),
    RECORD(tv_challenge_event, "telvario_challenge_event_t", 0), RECORD(tv_token_event, "telvario_token_event_t", 0),
    RECORD(tv_network_test_event, "telvario_network_test_event_t", 0), RECORD(tv_payload, "telvario_event_payload_t", 0),
    RECORD(tv_event, "telvario_event_t", 1), RECORD(tv_suspending, "telvario_suspending_t", 1),
    RECORD(tv_screen_request, "telvario_screen_request_t", 1), RECORD(tv_hooked_message, "telvario_hooked_message_t", 1),
    RECORD(tv_subscribe_config, "telvario_subscribe_config_t", 1), RECORD(tv_watched_dialog, "telvario_watched_dialog_t", 1),
    RECORD(tv_push_echo, "telvario_push_echo_t", 1), RECORD(tv_audio_device, "telvario_audio_device_t", 1),
    RECORD(tv_audio_info, "telvario_audio_info_t", 1), RECORD(tv_audio_transmit, "telvario_audio_transmit_t", 1),
    RECORD(tv_log_record, "telvario_log_record_t", 1), RECORD(tv_stir_config, "telvario_stir_config_t", 1),
    RECORD(tv_stream_encryption, "telvario_stream_encryption_t", 1), RECORD(tv_progress_config, "telvario_progress_config_t", 1),
    RECORD(tv_consent_tone, "telvario_consent_tone_t", 1), RECORD(tv_recording_options, "telvario_recording_options_t", 1),
    RECORD(tv_conference, "telvario_conference_t", 1), RECORD(tv_conference_user, "telvario_conference_user_t", 1),
    RECORD(tv_presence, "telvario_presence_t", 1), RECORD(tv_record_config, "telvario_record_config_t", 1),
    RECORD(tv_local_conference_config, "telvario_local_conference_config_t", 1),
    RECORD(tv_local_conference_info, "telvario_local_conference_info_t", 1),
    RECORD(tv_local_conference_member, "telvario_local_conference_member_t", 1),
    RECORD(tv_pinned_certificate, "telvario_pinned_certificate_t", 1), RECORD(tv_network_test_config, "telvario_network_test_config_t", 1),
    RECORD(tv_isup, "telvario_isup_t", 1), RECORD(tv_network_config, "telvario_network_config_t", 1),
};
#define RECORD_COUNT (sizeof records / sizeof records[0])

#if UINTPTR_MAX == UINT64_MAX
_Static_assert(sizeof(tv_event) == 384 && sizeof(tv_call_event) == 328 && sizeof(tv_payload) == 328 && sizeof(tv_poll_result) == 48, "event layout");
_Static_assert(sizeof(tv_stack_config) == 440 && sizeof(tv_codec_info) == 32 && sizeof(tv_audio_device) == 32, "record layout");
_Static_assert(sizeof(tv_account_config) == 528 && sizeof(tv_call_config) == 168 && sizeof(tv_subscribe_config) == 88, "config layout");
_Static_assert(sizeof(tv_stream_stats) == 328 && sizeof(tv_media_info) == 104 && sizeof(tv_path_candidate) == 88, "media layout");
_Static_assert(sizeof(tv_media_packet) == 64 && sizeof(tv_transmit) == 88 && sizeof(tv_processor_frame) == 64, "packet layout");
_Static_assert(sizeof(tv_network_config) == 216 && sizeof(tv_isup) == 80 && sizeof(tv_counters) == 232, "network layout");
_Static_assert(sizeof(tv_local_conference_info) == 56 && sizeof(tv_local_conference_member) == 40 && sizeof(tv_record_config) == 80, "conference layout");
_Static_assert(sizeof(tv_network_test_event) == 104 && sizeof(tv_message_event) == 96 && sizeof(tv_presence_event) == 88, "payload layout");
_Static_assert(sizeof(tv_stack_settings) == 136 && sizeof(tv_log_record) == 64 && sizeof(tv_hooked_message) == 56, "stack layout");
#endif

/* ---- objects ----
 * One table of objects; a handle names one object of one kind and is never reused. Accounts,
 * calls, subscriptions, announcements, recordings and network media belong to a stack and are
 * named with it; media and local conferences are named by their handle alone. */
enum { O_STACK = 1, O_ACCOUNT, O_CALL, O_SUBSCRIPTION, O_ANNOUNCEMENT, O_MEDIA, O_CONFERENCE, O_RECORDING, O_NETWORK_MEDIA };
static const char *kind_names[] = { "", "stack", "account", "call", "subscription", "announcement", "media", "local conference",
                                    "recording", "network media" };

#define FRAME_MAX 960      /* samples in one frame: 20 ms at 48 kHz */
#define PAYLOAD_MAX 1500   /* bytes of one media payload */
#define ADDRESS_MAX 64
#define MEMBERS_MAX 8

typedef struct { tv_event ev; char *own[6]; } queued;
typedef struct { char *p; size_t len, cap; } text_builder;
typedef struct { FILE *f; uint32_t rate, channels; uint64_t samples; } recorder;
typedef struct { uint32_t id, protocol, open; char local[ADDRESS_MAX], remote[ADDRESS_MAX]; } transport;

typedef struct {
    uint64_t keepalive_ms, invite_every_ms, last_now_ms;
    uint32_t bind_port, transport, invite_burst, srtp;
    uint32_t codec_order[8], suites[4];
    size_t codec_count, suite_count;
    uint32_t rtp_min, rtp_max, ports[64];
    size_t port_count;
    uint32_t gain[2], muted[2], peak[2], selected[3], active, ringing, echo_cancellation, trace, suspended, network_running;
    uint32_t link, resolves, tests, log_level;
    char address[ADDRESS_MAX], interface[ADDRESS_MAX], stun[256], nat[8][ADDRESS_MAX], turn[8][ADDRESS_MAX];
    transport transports[8];
    uint64_t counts[28], stir_bytes;
    screen_callback screen; void *screen_data;
    hook_callback hook; void *hook_data;
    log_callback log; void *log_data;
    int capturing;
    text_builder capture;   /* what telvario_stack_recording_stop hands back */
} stack_state;

typedef struct {
    uint8_t rx[PAYLOAD_MAX], forward[PAYLOAD_MAX], siprec[2][PAYLOAD_MAX];
    size_t rx_len, forward_len, siprec_len[2];
    int16_t far[FRAME_MAX];
    size_t far_len;
    char remote[ADDRESS_MAX], text[1024];
    size_t text_len;
    uint64_t received, sent, text_taken;
    uint32_t app_rate, reset;
    processor_callback processor; void *processor_data;
    recorder rec;
} media_state;

typedef struct {
    uint32_t rate, frame_ms;
    size_t count;
    struct { uint64_t call; uint32_t talking, muted[2], gain[2]; int16_t out[FRAME_MAX]; size_t out_len; } m[MEMBERS_MAX];
    uint64_t talkers[MEMBERS_MAX];
    size_t talker_count;
    recorder rec;
} conference_state;

/* The counters of telvario_stack_counters, in this order. */
enum { N_EVENTS, N_CALLS_PLACED, N_CALLS_INCOMING, N_CALLS_ANSWERED, N_CALLS_ENDED, N_REGISTRATIONS, N_MESSAGES,
       N_DATAGRAMS, N_DATAGRAM_BYTES, N_STREAM_CHUNKS, N_STREAM_BYTES, N_STUN, N_TURN, N_HOOK_DROPPED,
       N_TRANSPORT_FAILURES, N_NETWORK_CHANGES, N_MEDIA_RECEIVED, N_MEDIA_SENT, N_TRANSFERS, N_PRESENCE_PUBLISHED };

typedef struct {
    uint64_t handle, stack, account, other;
    int kind;
    uint32_t state, held;                 /* account: registration state; call: call state, held here; network media: its port */
    uint64_t placed_ms, expires_ms, answered_ms;
    char *target, *call_id;               /* account: its AOR; call: the remote party; subscription: the watched entity */
    char *token, *note, *headers, *local_media, *package;
    uint32_t held_there, codec, srtp, focus, dtmf_mode, progress, consent_hz, gain[2], muted[2], basic, activity, published;
    uint32_t push, failure, incoming, peak[2];
    size_t dtmf_waiting, stir_bytes;
    uint64_t recording;                   /* call: its SIPREC recording */
    queued *queue; size_t queued_len, queued_cap;  /* stack: events not yet polled */
    queued *held_batch; tv_event *batch; size_t batch_len; /* stack: the last poll's events */
    void *x;                              /* stack_state, media_state or conference_state */
} object;

#define MAX_OBJECTS 1024
static object objects[MAX_OBJECTS];
static uint64_t next_handle = 1;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static __thread char last_error[512];
/* The message a hook callback is looking at, and what telvario_hooked_message_replace put instead. */
static __thread int in_hook;
static __thread char *hook_replacement;
static __thread size_t hook_replacement_len;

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

/* An object named by its handle alone (media, local conference). */
static object *find_any(uint64_t handle, int kind)
{
    for (int i = 0; handle && i < MAX_OBJECTS; i++)
        if (objects[i].handle == handle)
            return objects[i].kind == kind ? &objects[i] : NULL;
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
        for (int j = 0; j < 6; j++)
            free(s->held_batch[i].own[j]);
    free(s->held_batch);
    free(s->batch);
    s->held_batch = NULL, s->batch = NULL, s->batch_len = 0;
}

static void rec_close(recorder *r);

static void forget(object *o)
{
    free(o->target), free(o->call_id), free(o->token), free(o->note), free(o->headers), free(o->local_media), free(o->package);
    if (o->kind == O_STACK) {
        release_batch(o);
        for (size_t i = 0; i < o->queued_len; i++)
            for (int j = 0; j < 6; j++)
                free(o->queue[i].own[j]);
        free(o->queue);
        if (o->x)
            free(((stack_state *)o->x)->capture.p);
    }
    if (o->kind == O_MEDIA && o->x)
        rec_close(&((media_state *)o->x)->rec);
    if (o->kind == O_CONFERENCE && o->x)
        rec_close(&((conference_state *)o->x)->rec);
    free(o->x);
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

static void replace(char **field, const char *text, size_t len) { free(*field); *field = copy(text, len); }

static int text_empty(tv_text t) { return t.ptr == NULL || t.len == 0; }

static tv_text T(const char *s) { tv_text t = { s, s ? strlen(s) : 0 }; return t; }

static int same(const char *a, const char *b, size_t b_len) { return a && strlen(a) == b_len && !strncasecmp(a, b, b_len); }

/* Copies text of len bytes and a terminator into the caller's buffer; needed counts both. */
static int put_text(const char *text, size_t len, char *buffer, size_t capacity, size_t *needed)
{
    *needed = len + 1;
    if (capacity < len + 1)
        return fail(BUFFER_TOO_SMALL, "the text needs %zu bytes, the buffer has %zu", len + 1, capacity);
    memcpy(buffer, text, len);
    buffer[len] = 0;
    return OK;
}

/* Copies text into a fixed field, cut to fit. */
static void set_field(char *field, size_t size, const char *text, size_t len)
{
    len = !text ? 0 : len < size - 1 ? len : size - 1;
    if (len)
        memcpy(field, text, len);
    field[len] = 0;
}

static void add_text(text_builder *b, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    int n = vsnprintf(NULL, 0, format, args);
    va_end(args);
    if (b->len + n + 1 > b->cap) {
        b->cap = (b->len + n + 1) * 2;
        b->p = realloc(b->p, b->cap);
    }
    va_start(args, format);
    vsnprintf(b->p + b->len, n + 1, format, args);
    va_end(args);
    b->len += n;
}

/* Adds text as a JSON string. */
static void add_json(text_builder *b, const char *s)
{
    add_text(b, "\"");
    for (; s && *s; s++)
        if (*s == '"' || *s == '\\')
            add_text(b, "\\%c", *s);
        else if ((unsigned char)*s < 0x20)
            add_text(b, "\\u%04x", *s);
        else
            add_text(b, "%c", *s);
    add_text(b, "\"");
}

static int put_built(text_builder *b, char *buffer, size_t capacity, size_t *needed)
{
    int status = put_text(b->p ? b->p : "", b->len, buffer, capacity, needed);
    free(b->p);
    return status;
}

static stack_state *st(object *s) { return s->x; }

/* ---- event queue ---- */

/* Queues an event on the stack; attach() then copies its texts into blocks the event owns. */
static tv_event *queue_event(object *s, uint32_t kind, uint64_t account, uint64_t call)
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
    st(s)->counts[N_EVENTS]++;
    if (st(s)->capturing)
        add_text(&st(s)->capture, "%s account %llu call %llu\n", event_names[kind], (unsigned long long)account, (unsigned long long)call);
    return &q->ev;
}

/* Copies text (bytes, not only C strings) into the last queued event and points slot at it. */
static void attach(object *s, tv_text *slot, const void *text, size_t len)
{
    queued *q = &s->queue[s->queued_len - 1];
    int i = 0;
    while (q->own[i])
        i++;
    q->own[i] = copy(text ? text : "", len);
    slot->ptr = q->own[i], slot->len = len;
}

static void attach_string(object *s, tv_text *slot, const char *text) { if (text) attach(s, slot, text, strlen(text)); }

static void call_event(object *s, object *c, uint32_t kind, uint32_t status, uint32_t end_sip, uint32_t end_q850, const char *end_text)
{
    tv_event *ev = queue_event(s, kind, c->account, c->handle);
    tv_call_event *e = &ev->payload.call;
    attach_string(s, &e->call_id, c->call_id);
    attach_string(s, &e->remote_uri, c->target);
    attach_string(s, &e->end_text, end_text);
    e->state = c->state, e->status_code = status, e->held_here = c->held, e->held_there = c->held_there;
    e->end_sip = end_sip, e->end_q850 = end_q850;
}

static void registration_event(object *s, object *a, uint32_t state, uint32_t failure, uint32_t status)
{
    a->state = state, a->failure = failure;
    tv_event *ev = queue_event(s, EV_REGISTRATION, a->handle, 0);
    ev->payload.registration.state = state;
    ev->payload.registration.failure = failure;
    ev->payload.registration.status_code = status;
    ev->payload.registration.expires_ms = state == REG_REGISTERED ? a->expires_ms : 0;
    ev->payload.registration.retry_in_ms = state == REG_RETRYING ? 5000 : 0;
    if (state == REG_REGISTERED)
        st(s)->counts[N_REGISTRATIONS]++;
}

/* Raises the registration event again for each account of the stack: registered anew while the
 * network is usable, retrying with the failure given while it is not. Returns the accounts told. */
static uint32_t reregister_all(object *s, int usable, uint32_t failure)
{
    uint32_t n = 0;
    for (int i = 0; i < MAX_OBJECTS; i++)
        if (objects[i].handle && objects[i].kind == O_ACCOUNT && objects[i].stack == s->handle && objects[i].state != REG_UNREGISTERED)
            registration_event(s, &objects[i], usable ? REG_REGISTERED : REG_RETRYING, usable ? FAILURE_NONE : failure, usable ? 200 : 0), n++;
    return n;
}

static size_t count_of(uint64_t stack, int kind)
{
    size_t n = 0;
    for (int i = 0; i < MAX_OBJECTS; i++)
        n += objects[i].handle && objects[i].kind == kind && objects[i].stack == stack;
    return n;
}

/* ---- looking handles up ----
 * Each returns OK with the lock held, or the failure with the lock released and the error set. */

static int lock_stack(uint64_t stack, object **s)
{
    pthread_mutex_lock(&lock);
    *s = find(stack, O_STACK, 0);
    return *s ? OK : done(fail(INVALID_HANDLE, "no stack %llu", (unsigned long long)stack));
}

static int lock_in_stack(uint64_t stack, uint64_t handle, int kind, object **s, object **o)
{
    int status = lock_stack(stack, s);
    if (status)
        return status;
    *o = find(handle, kind, stack);
    return *o ? OK : done(fail(INVALID_HANDLE, "no %s %llu on stack %llu", kind_names[kind], (unsigned long long)handle, (unsigned long long)stack));
}

static int lock_own(uint64_t handle, int kind, object **o, object **s)
{
    pthread_mutex_lock(&lock);
    *o = find_any(handle, kind);
    if (!*o)
        return done(fail(INVALID_HANDLE, "no %s %llu", kind_names[kind], (unsigned long long)handle));
    *s = find((*o)->stack, O_STACK, 0);
    return OK;
}

/* Shorthands for the entry points below: each declares the objects it names and returns the
 * lookup's failure. */
#define STACK(s) object *s; do { int status_ = lock_stack(stack, &s); if (status_) return status_; } while (0)
#define IN_STACK(s, o, handle, kind) object *s, *o; do { int status_ = lock_in_stack(stack, handle, kind, &s, &o); if (status_) return status_; } while (0)
#define OWN(o, s, handle, kind) object *o, *s; do { int status_ = lock_own(handle, kind, &o, &s); if (status_) return status_; } while (0)
#define SIZED(record, name) do { if ((record)->size < sizeof *(record)) return fail(INVALID_ARGUMENT, "%s of %zu bytes, %zu expected", name, (record)->size, sizeof *(record)); } while (0)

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

EXPORT const char *telvario_event_kind_name(uint32_t kind) { return kind <= EV_MESSAGE ? event_names[kind] : "unknown"; }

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

EXPORT int telvario_abi_struct_size(const char *name, size_t name_len, size_t *size)
{
    for (size_t i = 0; i < RECORD_COUNT; i++)
        if (same(records[i].name, name, name_len)) {
            *size = records[i].size;
            return OK;
        }
    return fail(NOT_FOUND, "no record named %.*s", (int)name_len, name ? name : "");
}

EXPORT int telvario_abi_versioned_count(size_t *count)
{
    *count = 0;
    for (size_t i = 0; i < RECORD_COUNT; i++)
        *count += records[i].versioned;
    return OK;
}

/* ---- codecs and capabilities ---- */

static const struct { uint32_t codec, payload_type, clock_rate, channels; const char *name; } codecs[] = {
    { 0, 0, 8000, 1, "PCMU" }, { 1, 8, 8000, 1, "PCMA" }, { 2, 9, 8000, 1, "G722" }, { 3, 111, 48000, 2, "opus" },
};
#define CODEC_COUNT (sizeof codecs / sizeof codecs[0])
static const char *suite_names[] = { "", "AES_CM_128_HMAC_SHA1_80", "AES_CM_128_HMAC_SHA1_32", "AEAD_AES_128_GCM", "AEAD_AES_256_GCM" };

EXPORT int telvario_capabilities(tv_capabilities *out)
{
    if (out->size < sizeof *out)
        return fail(INVALID_ARGUMENT, "telvario_capabilities_t of %zu bytes, %zu expected", out->size, sizeof *out);
    out->codec_count = CODEC_COUNT;
    out->transports = 0x1 | 0x2;   /* UDP and TCP, in name only: the host carries the bytes */
    /* DTMF, recording, subscriptions, Opus, audio devices, caller identity, media readdress,
     * logging, limits, recording formats, SIPREC, conference, real-time text, local conference,
     * network */
    out->features = 0x1 | 0x4 | 0x20 | 0x40 | 0x800 | 0x1000 | 0x2000 | 0x4000 | 0x8000 | 0x80000 | 0x100000 | 0x200000
                    | 0x400000 | 0x1000000 | 0x2000000;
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

/* Reads a list of names separated by commas or blanks into their indexes in names[]; an unknown
 * name is refused. Returns the count, or -1 with the error set. */
static int parse_names(tv_text list, const char *const *names, size_t name_count, uint32_t *out, size_t capacity)
{
    size_t n = 0, at = 0;
    while (list.ptr && at < list.len) {
        while (at < list.len && strchr(", ;\t", list.ptr[at]))
            at++;
        size_t start = at;
        while (at < list.len && !strchr(", ;\t", list.ptr[at]))
            at++;
        if (at == start)
            break;
        size_t i = 0;
        while (i < name_count && !same(names[i], list.ptr + start, at - start))
            i++;
        if (i == name_count)
            return fail(INVALID_ARGUMENT, "unknown name '%.*s'", (int)(at - start), list.ptr + start), -1;
        if (n < capacity)
            out[n++] = (uint32_t)i;
    }
    return (int)n;
}

static int parse_codecs(tv_text list, uint32_t *out, size_t capacity)
{
    const char *names[CODEC_COUNT];
    for (size_t i = 0; i < CODEC_COUNT; i++)
        names[i] = codecs[i].name;
    return parse_names(list, names, CODEC_COUNT, out, capacity);
}

/* ---- stacks and polling ---- */

EXPORT int telvario_stack_create(const tv_stack_config *config, uint64_t *stack)
{
    if (config->size < sizeof *config)
        return fail(INVALID_ARGUMENT, "telvario_stack_config_t of %zu bytes, %zu expected", config->size, sizeof *config);
    stack_state x = { 0 };
    int codec_count = parse_codecs(config->codecs, x.codec_order, 8);
    int suite_count = parse_names(config->srtp_suites, suite_names + 1, 4, x.suites, 4);
    if (codec_count < 0 || suite_count < 0)
        return INVALID_ARGUMENT;
    for (int i = 0; i < suite_count; i++)
        x.suites[i]++;
    x.codec_count = codec_count ? (size_t)codec_count : CODEC_COUNT;
    for (size_t i = 0; !codec_count && i < CODEC_COUNT; i++)
        x.codec_order[i] = (uint32_t)i;
    x.suite_count = suite_count ? (size_t)suite_count : 2;
    if (!suite_count)
        x.suites[0] = 1, x.suites[1] = 2;
    x.keepalive_ms = config->keepalive_ms ? config->keepalive_ms : 30000;
    x.bind_port = config->bind_port ? config->bind_port : 5060;
    x.transport = config->transport, x.srtp = config->srtp;
    x.rtp_min = (config->rtp_port_min ? config->rtp_port_min : 16000) & ~1u;
    x.rtp_max = config->rtp_port_max > x.rtp_min ? config->rtp_port_max : x.rtp_min + 1000;
    x.trace = config->diagnostic_trace, x.echo_cancellation = config->echo_cancellation;
    x.invite_burst = 10, x.invite_every_ms = 2000;
    x.gain[0] = x.gain[1] = 100;
    x.link = 1, x.resolves = 1;
    set_field(x.address, ADDRESS_MAX, config->bind_address.ptr, config->bind_address.len);
    set_field(x.stun, sizeof x.stun, config->stun_server.ptr, config->stun_server.len);
    pthread_mutex_lock(&lock);
    object *s = add(O_STACK, 0);
    if (!s)
        return done(fail(BUSY, "no free handle"));
    s->stack = s->handle;
    s->x = malloc(sizeof x);
    memcpy(s->x, &x, sizeof x);
    *stack = s->handle;
    return done(OK);
}

EXPORT int telvario_stack_settings(uint64_t stack, tv_stack_settings *out)
{
    SIZED(out, "telvario_stack_settings_t");
    STACK(s);
    out->keepalive_ms = st(s)->keepalive_ms, out->bind_port = st(s)->bind_port, out->transport = st(s)->transport;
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
    if (now_ms > st(s)->last_now_ms)
        st(s)->last_now_ms = now_ms;
    for (int i = 0; i < MAX_OBJECTS; i++) {
        object *c = &objects[i];
        if (!c->handle || c->kind != O_CALL || c->stack != s->handle)
            continue;
        if (c->state == CALL_CALLING && now_ms >= c->placed_ms + 50)
            c->state = CALL_EARLY, call_event(s, c, EV_CALL_STATE, 180, 0, 0, NULL);
        if (c->state == CALL_EARLY && !c->incoming && now_ms >= c->placed_ms + 150)
            c->state = CALL_CONFIRMED, c->answered_ms = now_ms, call_event(s, c, EV_CALL_STATE, 200, 0, 0, NULL);
        uint64_t due = c->state == CALL_CALLING ? c->placed_ms + 50 : c->state == CALL_EARLY && !c->incoming ? c->placed_ms + 150 : 0;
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
    s->held_batch = s->queue;
    for (size_t i = 0; i < s->batch_len; i++)
        s->batch[i] = s->queue[i].ev;
    s->queue = NULL, s->queued_len = 0, s->queued_cap = 0;
    result->events = s->batch;
    result->events_len = s->batch_len;
    result->pending = 0;
    /* Each event handed out is logged at level 2 (info) to the log callback, outside the lock. */
    log_callback log = st(s)->log_level >= 2 ? st(s)->log : NULL;
    void *log_data = st(s)->log_data;
    pthread_mutex_unlock(&lock);
    for (size_t i = 0; log && i < result->events_len; i++) {
        char line[96];
        snprintf(line, sizeof line, "%s account %llu call %llu", telvario_event_kind_name(result->events[i].kind),
                 (unsigned long long)result->events[i].account, (unsigned long long)result->events[i].call);
        tv_log_record record = { sizeof record, stack, 2, T("telvario::events"), T(line), 0 };
        log(&record, log_data);
    }
    return OK;
}

EXPORT int telvario_stack_counters(uint64_t stack, tv_counters *out)
{
    SIZED(out, "telvario_counters_t");
    STACK(s);
    memcpy(out->counts, st(s)->counts, sizeof out->counts);
    return done(OK);
}

EXPORT int telvario_stack_screen(uint64_t stack, screen_callback callback, void *user_data)
{
    STACK(s);
    st(s)->screen = callback, st(s)->screen_data = user_data;
    return done(OK);
}

EXPORT int telvario_stack_invite_limit(uint64_t stack, uint64_t every_ms, uint32_t burst)
{
    STACK(s);
    st(s)->invite_every_ms = every_ms, st(s)->invite_burst = burst;
    return done(OK);
}

EXPORT int telvario_stack_message_hook(uint64_t stack, hook_callback callback, void *user_data)
{
    STACK(s);
    st(s)->hook = callback, st(s)->hook_data = user_data;
    return done(OK);
}

EXPORT int telvario_hooked_message_replace(const uint8_t *bytes, size_t bytes_len)
{
    if (!in_hook)
        return fail(INVALID_STATE, "no message is being hooked on this thread");
    free(hook_replacement);
    hook_replacement = copy((const char *)bytes, bytes_len);
    hook_replacement_len = bytes_len;
    return OK;
}

/* Hands the message to the stack's hook, if any, outside the lock; returns its verdict and the
 * bytes that stand. Called with the lock held; returns with it held. */
static uint32_t run_hook(object **s, uint64_t stack, uint32_t direction, uint32_t transport, tv_text remote, const uint8_t **data, size_t *len)
{
    hook_callback hook = st(*s)->hook;
    void *hook_data = st(*s)->hook_data;
    if (!hook)
        return HOOK_KEEP;
    tv_hooked_message m = { sizeof m, stack, direction, transport, remote, { (const char *)*data, *len } };
    pthread_mutex_unlock(&lock);
    in_hook = 1;
    uint32_t verdict = hook(&m, hook_data);
    in_hook = 0;
    pthread_mutex_lock(&lock);
    *s = find(stack, O_STACK, 0);
    if (verdict == HOOK_REPLACE && hook_replacement)
        *data = (const uint8_t *)hook_replacement, *len = hook_replacement_len;
    return verdict;
}

EXPORT int telvario_stack_codec_order(uint64_t stack, uint32_t *out, size_t capacity, size_t *count)
{
    STACK(s);
    for (size_t i = 0; i < st(s)->codec_count && i < capacity; i++)
        out[i] = codecs[st(s)->codec_order[i]].codec;
    *count = st(s)->codec_count;
    return done(OK);
}

EXPORT int telvario_stack_srtp_suite_order(uint64_t stack, uint32_t *out, size_t capacity, size_t *count)
{
    STACK(s);
    for (size_t i = 0; i < st(s)->suite_count && i < capacity; i++)
        out[i] = st(s)->suites[i];
    *count = st(s)->suite_count;
    return done(OK);
}

EXPORT int telvario_stack_diagnostic_trace(uint64_t stack, uint32_t on)
{
    STACK(s);
    st(s)->trace = on != 0;
    return done(OK);
}

EXPORT int telvario_stack_log(uint64_t stack, uint32_t level, log_callback callback, void *user_data)
{
    STACK(s);
    st(s)->log_level = level, st(s)->log = callback, st(s)->log_data = user_data;
    return done(OK);
}

static const char *call_state_names[] = { "null", "calling", "incoming", "early", "confirmed", "disconnected" };

EXPORT int telvario_stack_state_text(uint64_t stack, char *buffer, size_t capacity, size_t *needed)
{
    STACK(s);
    stack_state *x = st(s);
    text_builder b = { 0 };
    add_text(&b, "stack %llu\nnetwork: %s, link %u, address %s, interface %s%s%s\n", (unsigned long long)stack,
             x->link && x->resolves ? "up" : "down", x->link, x->address[0] ? x->address : "-", x->interface[0] ? x->interface : "-",
             x->suspended ? ", suspended" : "", x->network_running ? ", running" : "");
    for (int i = 0; i < MAX_OBJECTS; i++) {
        object *o = &objects[i];
        if (o->handle && o->stack == stack && o->kind == O_ACCOUNT)
            add_text(&b, "account %llu %s: registration state %u%s\n", (unsigned long long)o->handle, o->target, o->state,
                     o->token ? ", access token set" : "");
        else if (o->handle && o->stack == stack && o->kind == O_CALL)
            add_text(&b, "call %llu %s: %s%s\n", (unsigned long long)o->handle, o->target, call_state_names[o->state], o->held ? ", held" : "");
    }
    add_text(&b, "subscriptions: %zu\ninvite limit: %u per %llu ms\nstun servers: %s\n", count_of(stack, O_SUBSCRIPTION),
             x->invite_burst, (unsigned long long)x->invite_every_ms, x->stun[0] ? x->stun : "-");
    for (int i = 0; i < 8; i++) {
        if (x->nat[i][0])
            add_text(&b, "nat mapping: %s\n", x->nat[i]);
        if (x->turn[i][0])
            add_text(&b, "turn socket: %s\n", x->turn[i]);
        if (x->transports[i].id)
            add_text(&b, "transport %u: protocol %u, %s -> %s, %s\n", x->transports[i].id, x->transports[i].protocol,
                     x->transports[i].local, x->transports[i].remote, x->transports[i].open ? "open" : "closed");
    }
    add_text(&b, "audio: %s%s, trace %s, network tests %u\n", x->active ? "active" : "inactive", x->ringing ? ", ringing" : "",
             x->trace ? "on" : "off", x->tests);
    return done(put_built(&b, buffer, capacity, needed));
}

EXPORT int telvario_stack_diagnostics_json(uint64_t stack, char *buffer, size_t capacity, size_t *needed)
{
    static const char *counter_names[] = { "events", "calls_placed", "calls_incoming", "calls_answered", "calls_ended",
        "registrations", "messages", "datagrams", "datagram_bytes", "stream_chunks", "stream_bytes", "stun", "turn",
        "hook_dropped", "transport_failures", "network_changes", "media_received", "media_sent", "transfers", "presence_published" };
    STACK(s);
    stack_state *x = st(s);
    text_builder b = { 0 };
    add_text(&b, "{\"stack\":%llu,\"network\":{\"link\":%u,\"resolves\":%u,\"address\":", (unsigned long long)stack, x->link, x->resolves);
    add_json(&b, x->address);
    add_text(&b, ",\"interface\":");
    add_json(&b, x->interface);
    add_text(&b, "},\"accounts\":%zu,\"calls\":%zu,\"subscriptions\":%zu,\"media\":%zu,\"counters\":{", count_of(stack, O_ACCOUNT),
             count_of(stack, O_CALL), count_of(stack, O_SUBSCRIPTION), count_of(stack, O_MEDIA));
    for (size_t i = 0; i < sizeof counter_names / sizeof counter_names[0]; i++)
        add_text(&b, "%s\"%s\":%llu", i ? "," : "", counter_names[i], (unsigned long long)x->counts[i]);
    add_text(&b, "}}");
    return done(put_built(&b, buffer, capacity, needed));
}

/* RTP ports are even, from the configured minimum; 64 may be reserved at once. Zero: none free. */
static uint32_t free_port(stack_state *x)
{
    for (uint32_t p = x->rtp_min; x->port_count < 64 && p + 1 <= x->rtp_max; p += 2) {
        size_t i = 0;
        while (i < x->port_count && x->ports[i] != p)
            i++;
        if (i == x->port_count)
            return p;
    }
    return 0;
}

static int release_port(stack_state *x, uint32_t port)
{
    for (size_t i = 0; i < x->port_count; i++)
        if (x->ports[i] == port) {
            x->ports[i] = x->ports[--x->port_count];
            return 1;
        }
    return 0;
}

EXPORT int telvario_stack_rtp_port_reserve(uint64_t stack, uint32_t *port)
{
    STACK(s);
    stack_state *x = st(s);
    if (!(*port = free_port(x)))
        return done(fail(BUSY, "every RTP port from %u to %u is reserved", x->rtp_min, x->rtp_max));
    x->ports[x->port_count++] = *port;
    return done(OK);
}

EXPORT int telvario_stack_rtp_port_release(uint64_t stack, uint32_t port)
{
    STACK(s);
    return done(release_port(st(s), port) ? OK : fail(NOT_FOUND, "RTP port %u is not reserved", port));
}

EXPORT int telvario_stack_stir(uint64_t stack, const tv_stir_config *config, uint64_t now_ms)
{
    (void)now_ms;
    SIZED(config, "telvario_stir_config_t");
    STACK(s);
    st(s)->stir_bytes = config->trust_anchors.ptr ? config->trust_anchors.len : 0;
    return done(OK);
}

/* A diagnostic recording: the note, then one line for each event queued until it stops. */
EXPORT int telvario_stack_recording_start(uint64_t stack, const char *note, size_t note_len)
{
    STACK(s);
    if (st(s)->capturing)
        return done(fail(INVALID_STATE, "stack %llu is recording already", (unsigned long long)stack));
    st(s)->capturing = 1;
    st(s)->capture.len = 0;
    add_text(&st(s)->capture, "%.*s\n", (int)note_len, note ? note : "");
    return done(OK);
}

/* Hands the recording back and stops it; a buffer too small leaves it running. */
EXPORT int telvario_stack_recording_stop(uint64_t stack, char *buffer, size_t capacity, size_t *needed)
{
    STACK(s);
    if (!st(s)->capturing)
        return done(fail(INVALID_STATE, "stack %llu is not recording", (unsigned long long)stack));
    int status = put_text(st(s)->capture.p, st(s)->capture.len, buffer, capacity, needed);
    if (status == OK)
        st(s)->capturing = 0;
    return done(status);
}

/* ---- calls: shared steps ---- */

/* Looks the call up under the lock; on failure the lock is released and the status set. */
static int live_call(uint64_t stack, uint64_t call, int must_be_confirmed, object **s, object **c)
{
    int status = lock_in_stack(stack, call, O_CALL, s, c);
    if (status)
        return status;
    if (must_be_confirmed && (*c)->state != CALL_CONFIRMED)
        return done(fail(INVALID_STATE, "call %llu is not answered", (unsigned long long)call));
    return OK;
}

/* An incoming call that has not been answered yet. */
static int unanswered_call(uint64_t stack, uint64_t call, object **s, object **c)
{
    int status = live_call(stack, call, 0, s, c);
    if (status == OK && (*c)->state != CALL_INCOMING && (*c)->state != CALL_EARLY)
        return done(fail(INVALID_STATE, "call %llu is %s, not an incoming call awaiting an answer", (unsigned long long)call,
                         call_state_names[(*c)->state]));
    return status;
}

static object *media_of(uint64_t call)
{
    for (int i = 0; call && i < MAX_OBJECTS; i++)
        if (objects[i].handle && objects[i].kind == O_MEDIA && objects[i].other == call)
            return &objects[i];
    return NULL;
}

static void conference_drop(object *f, uint64_t call);

/* Ends the call with the causes given and forgets its handle: a partner it was joined with is
 * let go, local conferences drop it and its SIPREC recording stops. Its media object stays until
 * released. */
static void end_call(object *s, object *c, uint32_t status, uint32_t end_sip, uint32_t end_q850, const char *end_text)
{
    c->state = CALL_DISCONNECTED;
    call_event(s, c, EV_CALL_STATE, status, end_sip, end_q850, end_text);
    st(s)->counts[N_CALLS_ENDED]++;
    for (int i = 0; i < MAX_OBJECTS; i++) {
        object *o = &objects[i];
        if (o->handle && o->stack == s->handle && o->kind == O_CALL && o->other == c->handle)
            o->other = 0;
        if (o->handle && o->stack == s->handle && o->kind == O_CONFERENCE)
            conference_drop(o, c->handle);
    }
    object *r = find(c->recording, O_RECORDING, s->handle);
    if (r)
        forget(r);
    forget(c);
}

static object *new_call(object *s, uint64_t account, tv_text target, uint64_t now_ms, uint32_t state)
{
    object *c = add(O_CALL, s->handle);
    if (!c)
        return NULL;
    char id[48];
    snprintf(id, sizeof id, "%llu-%llu@telvario-stand-in", (unsigned long long)c->handle, (unsigned long long)now_ms);
    c->account = account, c->placed_ms = now_ms, c->state = state;
    c->target = copy(target.ptr, target.len);
    c->call_id = copy(id, strlen(id));
    c->codec = st(s)->codec_order[0];
    c->gain[0] = c->gain[1] = 100;
    return c;
}

/* Takes what a call config says of the call's media: local media address, codecs, SRTP, focus. */
static int apply_call_config(object *s, object *c, const tv_call_config *config)
{
    uint32_t order[8];
    int n = parse_codecs(config->codecs, order, 8);
    if (n < 0)
        return INVALID_ARGUMENT;
    if (n)
        c->codec = order[0];
    if (!text_empty(config->media_address))
        replace(&c->local_media, config->media_address.ptr, config->media_address.len);
    c->srtp = config->srtp ? config->srtp : st(s)->srtp;
    c->focus = config->focus;
    return OK;
}

/* Places a call from the account to the config's target (under the lock). */
static int place(object *s, uint64_t account, const tv_call_config *config, uint64_t now_ms, object **placed)
{
    object *c = new_call(s, account, config->target, now_ms, CALL_CALLING);
    if (!c)
        return fail(BUSY, "no free handle");
    if (apply_call_config(s, c, config)) {
        forget(c);
        return INVALID_ARGUMENT;
    }
    call_event(s, c, EV_CALL_STATE, 0, 0, 0, NULL);
    st(s)->counts[N_CALLS_PLACED]++;
    *placed = c;
    return OK;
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
    a->push = !text_empty(config->push_provider) && !text_empty(config->push_prid);
    *account = a->handle;
    return done(OK);
}

EXPORT int telvario_account_remove(uint64_t stack, uint64_t account)
{
    IN_STACK(s, a, account, O_ACCOUNT);
    for (int i = 0; i < MAX_OBJECTS; i++)
        if (objects[i].handle && objects[i].kind == O_SUBSCRIPTION && objects[i].account == account && objects[i].stack == stack)
            forget(&objects[i]);
    forget(a);
    return done(OK);
}

static int set_registration(uint64_t stack, uint64_t account, uint32_t state)
{
    IN_STACK(s, a, account, O_ACCOUNT);
    registration_event(s, a, state, FAILURE_NONE, 200);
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

EXPORT int telvario_account_refresh_binding(uint64_t stack, uint64_t account, uint64_t now_ms)
{
    (void)now_ms;
    return set_registration(stack, account, REG_REGISTERED);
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

EXPORT int telvario_account_set_access_token(uint64_t stack, uint64_t account, const char *token, size_t token_len)
{
    IN_STACK(s, a, account, O_ACCOUNT);
    (void)s;
    if (token_len)
        replace(&a->token, token, token_len);
    else
        free(a->token), a->token = NULL;
    return done(OK);
}

/* The registrar echoes the push parameters when the account gave a provider and a prid; the
 * binding is then refreshed half its lifetime before it ends. */
EXPORT int telvario_account_push_echo(uint64_t stack, uint64_t account, tv_push_echo *out)
{
    SIZED(out, "telvario_push_echo_t");
    IN_STACK(s, a, account, O_ACCOUNT);
    (void)s;
    out->accepted = a->push && a->state == REG_REGISTERED;
    out->has_refresh_lead = out->accepted;
    out->refresh_lead_ms = out->accepted ? a->expires_ms / 2 : 0;
    return done(OK);
}

/* The account moves to another transport, registrar address or DNS answer: it registers anew. */
EXPORT int telvario_account_rebind(uint64_t stack, uint64_t account, uint32_t transport, const char *remote, size_t remote_len,
                                   const char *contact, size_t contact_len, uint64_t now_ms)
{
    (void)transport, (void)remote, (void)remote_len, (void)contact, (void)contact_len, (void)now_ms;
    IN_STACK(s, a, account, O_ACCOUNT);
    registration_event(s, a, REG_REGISTERED, FAILURE_NONE, 200);
    return done(OK);
}

EXPORT int telvario_account_retarget(uint64_t stack, uint64_t account, const char *registrar_address, size_t registrar_address_len, uint64_t now_ms)
{
    (void)registrar_address, (void)now_ms;
    if (registrar_address_len == 0)
        return fail(INVALID_ARGUMENT, "no registrar address");
    IN_STACK(s, a, account, O_ACCOUNT);
    registration_event(s, a, REG_REGISTERED, FAILURE_NONE, 200);
    return done(OK);
}

/* The host's DNS answer for the account's server: records found let it register; none leaves it
 * retrying (a failed lookup as a transport failure, an empty one as transient). */
EXPORT int telvario_account_looked_up(uint64_t stack, uint64_t account, const char *name, size_t name_len, uint32_t record,
                                      uint32_t answer, const char *found, size_t found_len, uint64_t now_ms)
{
    (void)name, (void)name_len, (void)record, (void)found, (void)now_ms;
    IN_STACK(s, a, account, O_ACCOUNT);
    if (found_len)
        registration_event(s, a, REG_REGISTERED, FAILURE_NONE, 200);
    else
        registration_event(s, a, REG_RETRYING, answer == 1 ? FAILURE_TRANSPORT : FAILURE_TRANSIENT, 0);
    return done(OK);
}

EXPORT int telvario_account_time_to_ready(uint64_t stack, uint64_t account, uint32_t *has_value, uint64_t *ms)
{
    IN_STACK(s, a, account, O_ACCOUNT);
    (void)s;
    *has_value = a->state == REG_REGISTERED || a->state == REG_RETRYING;
    *ms = a->state == REG_RETRYING ? 5000 : 0;
    return done(OK);
}

/* The snapshot is text: a tag, the AOR, the registration state, its lifetime and the token. */
EXPORT int telvario_account_freeze(uint64_t stack, uint64_t account, uint8_t *buffer, size_t capacity, size_t *len, uint64_t now_ms)
{
    (void)now_ms;
    IN_STACK(s, a, account, O_ACCOUNT);
    (void)s;
    text_builder b = { 0 };
    add_text(&b, "telvario-account\n%s\n%u\n%llu\n%s\n", a->target, a->state, (unsigned long long)a->expires_ms, a->token ? a->token : "");
    *len = b.len;
    int status = b.len > capacity ? fail(BUFFER_TOO_SMALL, "the snapshot needs %zu bytes", b.len) : OK;
    if (status == OK)
        memcpy(buffer, b.p, b.len);
    free(b.p);
    return done(status);
}

/* Takes a snapshot back; a registration that lapsed while asleep is renewed. */
EXPORT int telvario_account_thaw(uint64_t stack, uint64_t account, const uint8_t *snapshot, size_t snapshot_len, uint64_t asleep_ms, uint64_t now_ms)
{
    (void)now_ms;
    char *text = copy((const char *)snapshot, snapshot_len), *lines[5] = { 0 }, *at = text;
    for (int i = 0; i < 5 && at; i++) {
        lines[i] = at;
        at = strchr(at, '\n');
        if (at)
            *at++ = 0;
    }
    if (!lines[4] || strcmp(lines[0], "telvario-account")) {
        free(text);
        return fail(INVALID_ARGUMENT, "not an account snapshot");
    }
    object *s, *a;
    int status = lock_in_stack(stack, account, O_ACCOUNT, &s, &a);
    if (status) {
        free(text);
        return status;
    }
    if (strcmp(lines[1], a->target)) {
        free(text);
        return done(fail(INVALID_ARGUMENT, "the snapshot is of %s, not %s", lines[1], a->target));
    }
    a->state = (uint32_t)strtoul(lines[2], NULL, 10);
    a->expires_ms = strtoull(lines[3], NULL, 10);
    free(a->token);
    a->token = lines[4][0] ? copy(lines[4], strlen(lines[4])) : NULL;
    free(text);
    if (a->state == REG_REGISTERED && asleep_ms >= a->expires_ms)
        registration_event(s, a, REG_REGISTERED, FAILURE_NONE, 200);
    return done(OK);
}

/* ---- certificates: the validity and DNS names of a DER certificate, read where they lie ---- */

/* Reads the first two times (UTCTime or GeneralizedTime) of the DER bytes: the validity. */
static int der_validity(const uint8_t *der, size_t len, uint64_t out[2])
{
    int found = 0;
    for (size_t i = 0; i + 2 < len && found < 2; i++) {
        size_t n = der[i + 1];
        if (!((der[i] == 0x17 && n == 13) || (der[i] == 0x18 && n == 15)) || i + 2 + n > len || der[i + 1 + n] != 'Z')
            continue;
        const char *t = (const char *)der + i + 2;
        struct tm tm = { 0 };
        int year;
        if (n == 13 && sscanf(t, "%2d%2d%2d%2d%2d%2d", &year, &tm.tm_mon, &tm.tm_mday, &tm.tm_hour, &tm.tm_min, &tm.tm_sec) == 6)
            year += year < 50 ? 2000 : 1900;
        else if (n != 15 || sscanf(t, "%4d%2d%2d%2d%2d%2d", &year, &tm.tm_mon, &tm.tm_mday, &tm.tm_hour, &tm.tm_min, &tm.tm_sec) != 6)
            continue;
        tm.tm_year = year - 1900, tm.tm_mon--;
        out[found++] = (uint64_t)timegm(&tm);
        i += 1 + n;
    }
    return found == 2;
}

EXPORT int telvario_account_check_certificate(uint64_t stack, uint64_t account, const uint8_t *certificate, size_t certificate_len,
                                              uint64_t unix_seconds, tv_pinned_certificate *out)
{
    SIZED(out, "telvario_pinned_certificate_t");
    uint64_t validity[2];
    if (!der_validity(certificate, certificate_len, validity))
        return fail(INVALID_ARGUMENT, "no validity found in the %zu certificate bytes", certificate_len);
    IN_STACK(s, a, account, O_ACCOUNT);
    (void)s, (void)a;
    out->not_before = validity[0], out->not_after = validity[1];
    out->expired = unix_seconds > validity[1];
    out->not_yet_valid = unix_seconds < validity[0];
    return done(OK);
}

/* Whether the domain is among the DNS names (subjectAltName dNSName, tag 0x82) of the DER
 * bytes; a "*." name covers one label when rules bit 0x1 allows wildcards. Returns 1 for an exact
 * match, 2 for a wildcard one, 0 when names are there and none matches, and -1 when the
 * certificate names no DNS name at all. */
static int match_domain(const uint8_t *der, size_t len, const char *domain, size_t domain_len, uint32_t rules)
{
    int names = 0;
    for (size_t i = 0; i + 2 < len; i++) {
        size_t n = der[i + 1];
        if (der[i] != 0x82 || n == 0 || n >= 0x80 || i + 2 + n > len)
            continue;
        const char *name = (const char *)der + i + 2;
        size_t k = 0;
        while (k < n && (isalnum((unsigned char)name[k]) || strchr(".-*", name[k])))
            k++;
        if (k < n || !memchr(name, '.', n))
            continue;
        names++;
        if (n == domain_len && !strncasecmp(name, domain, n))
            return 1;
        const char *dot = memchr(domain, '.', domain_len);
        if ((rules & 0x1) && n > 2 && name[0] == '*' && name[1] == '.' && dot && (size_t)(domain + domain_len - dot) == n - 1
            && !strncasecmp(name + 1, dot, n - 1))
            return 2;
        i += 1 + n;
    }
    return names ? 0 : -1;
}

/* identity: 1 the domain is a DNS name of the certificate, 2 a wildcard name covers it, 3 the
 * certificate names no DNS name and the platform's own check matched, 0 no match. */
EXPORT int telvario_certificate_check_domain(const uint8_t *certificate, size_t certificate_len, const char *domain, size_t domain_len,
                                             uint32_t rules, uint32_t platform_matched, uint32_t *identity)
{
    if (certificate_len == 0 || domain_len == 0)
        return fail(INVALID_ARGUMENT, "a certificate and a domain are needed");
    int m = match_domain(certificate, certificate_len, domain, domain_len, rules);
    *identity = m > 0 ? (uint32_t)m : m < 0 && platform_matched ? 3 : 0;
    return OK;
}

/* The domain names the server, so it is looked for in the leaf; the issuers must be given. */
EXPORT int telvario_certificate_check_domain_in_chain(const uint8_t *certificate, size_t certificate_len, const uint8_t *issuers,
                                                      size_t issuers_len, const char *domain, size_t domain_len, uint32_t rules,
                                                      uint32_t platform_matched, uint32_t *identity)
{
    (void)issuers;
    if (issuers_len == 0)
        return fail(INVALID_ARGUMENT, "no issuer certificates");
    return telvario_certificate_check_domain(certificate, certificate_len, domain, domain_len, rules, platform_matched, identity);
}

/* ---- SIP MESSAGE and presence publishing ---- */

static object *account_by_aor(uint64_t stack, const char *aor, size_t aor_len)
{
    for (int i = 0; i < MAX_OBJECTS; i++)
        if (objects[i].handle && objects[i].kind == O_ACCOUNT && objects[i].stack == stack && same(objects[i].target, aor, aor_len))
            return &objects[i];
    return NULL;
}

/* The MESSAGE is answered 200; the event goes to the target's account when the target is an
 * account of this stack, else back to the sender as its delivery report. */
EXPORT int telvario_account_message(uint64_t stack, uint64_t account, const char *target, size_t target_len, const char *content_type,
                                    size_t content_type_len, const uint8_t *body, size_t body_len, uint64_t *message, uint64_t now_ms)
{
    static uint64_t next_message = 1;
    (void)now_ms;
    if (target_len == 0 || content_type_len == 0)
        return fail(INVALID_ARGUMENT, "a MESSAGE needs a target and a content type");
    IN_STACK(s, a, account, O_ACCOUNT);
    object *to = account_by_aor(stack, target, target_len);
    tv_event *ev = queue_event(s, EV_MESSAGE, to ? to->handle : account, 0);
    tv_message_event *m = &ev->payload.message;
    m->id = *message = next_message++;
    m->status_code = 200;
    attach_string(s, &m->from, a->target);
    attach(s, &m->content_type, content_type, content_type_len);
    attach(s, &m->body, body, body_len);
    st(s)->counts[N_MESSAGES]++;
    return done(OK);
}

static void presence_event(object *s, object *sub, uint32_t basic, uint32_t activity, const char *note)
{
    tv_event *ev = queue_event(s, EV_PRESENCE, sub->account, 0);
    tv_presence_event *p = &ev->payload.presence;
    p->subscription = sub->handle, p->basic = basic, p->activity = activity;
    attach_string(s, &p->entity, sub->target);
    attach_string(s, &p->note, note);
}

/* Tells each presence subscription of the stack that watches the account what it published. */
static void publish_to_watchers(object *s, object *a)
{
    for (int i = 0; i < MAX_OBJECTS; i++) {
        object *sub = &objects[i];
        if (sub->handle && sub->kind == O_SUBSCRIPTION && sub->stack == s->handle && !strcmp(sub->package, "presence")
            && !strcasecmp(sub->target, a->target))
            presence_event(s, sub, a->published ? a->basic : BASIC_CLOSED, a->published ? a->activity : 0, a->published ? a->note : "");
    }
}

EXPORT int telvario_account_publish_presence(uint64_t stack, uint64_t account, const tv_presence *presence, uint64_t now_ms)
{
    (void)now_ms;
    SIZED(presence, "telvario_presence_t");
    IN_STACK(s, a, account, O_ACCOUNT);
    a->published = 1, a->basic = presence->basic, a->activity = presence->activity;
    replace(&a->note, presence->note.ptr, presence->note.ptr ? presence->note.len : 0);
    publish_to_watchers(s, a);
    st(s)->counts[N_PRESENCE_PUBLISHED]++;
    return done(OK);
}

EXPORT int telvario_account_unpublish_presence(uint64_t stack, uint64_t account, uint64_t now_ms)
{
    (void)now_ms;
    IN_STACK(s, a, account, O_ACCOUNT);
    if (!a->published)
        return done(fail(INVALID_STATE, "account %llu has published no presence", (unsigned long long)account));
    a->published = 0;
    publish_to_watchers(s, a);
    return done(OK);
}

/* ---- incoming calls: announced by the host ----
 * An announcement yields the incoming call it announces. The stack's screen callback, when set,
 * sees the INVITE first (outside the lock); any verdict but 200 rejects the call with it. */
static int announce(uint64_t stack, uint64_t account, const char *caller, size_t caller_len, const char *call_id, size_t call_id_len,
                    uint64_t *announcement, uint64_t *call, uint64_t now_ms)
{
    IN_STACK(s, a, account, O_ACCOUNT);
    object *c = new_call(s, account, (tv_text){ caller, caller_len }, now_ms, CALL_INCOMING), *n = c ? add(O_ANNOUNCEMENT, stack) : NULL;
    if (!n) {
        if (c)
            forget(c);
        return done(fail(BUSY, "no free handle"));
    }
    if (call_id_len)
        replace(&c->call_id, call_id, call_id_len);
    c->incoming = 1;
    n->account = account, n->other = c->handle;
    call_event(s, c, EV_CALL_STATE, 0, 0, 0, NULL);
    st(s)->counts[N_CALLS_INCOMING]++;
    *announcement = n->handle, *call = c->handle;
    screen_callback screen = st(s)->screen;
    void *screen_data = st(s)->screen_data;
    if (!screen)
        return done(OK);
    char invite[512], from[256];
    snprintf(invite, sizeof invite, "INVITE %s SIP/2.0\r\nFrom: <%s>\r\nCall-ID: %s\r\n\r\n", a->target, c->target, c->call_id);
    set_field(from, sizeof from, caller, caller_len);
    uint64_t handle = c->handle;
    pthread_mutex_unlock(&lock);
    tv_screen_request request = { sizeof request, stack, T(from), T(invite) };
    uint32_t verdict = screen(&request, screen_data);
    if (verdict == SCREEN_ACCEPT)
        return OK;
    pthread_mutex_lock(&lock);
    s = find(stack, O_STACK, 0), c = find(handle, O_CALL, stack);
    if (s && c)
        end_call(s, c, verdict, verdict, 21, "Screened");
    return done(OK);
}

EXPORT int telvario_account_announce(uint64_t stack, uint64_t account, const char *caller, size_t caller_len, uint64_t *announcement,
                                     uint64_t *call, uint64_t now_ms)
{
    if (caller_len == 0)
        return fail(INVALID_ARGUMENT, "no caller");
    return announce(stack, account, caller, caller_len, NULL, 0, announcement, call, now_ms);
}

EXPORT int telvario_account_announce_call(uint64_t stack, uint64_t account, const char *caller, size_t caller_len, const char *call_id,
                                          size_t call_id_len, uint64_t *announcement, uint64_t *call, uint64_t now_ms)
{
    if (caller_len == 0 || call_id_len == 0)
        return fail(INVALID_ARGUMENT, "a caller and a Call-ID are needed");
    return announce(stack, account, caller, caller_len, call_id, call_id_len, announcement, call, now_ms);
}

/* A call from a caller not yet known, named by its Call-ID alone. */
EXPORT int telvario_account_announce_any(uint64_t stack, uint64_t account, const char *call_id, size_t call_id_len, uint64_t *announcement,
                                         uint64_t *call, uint64_t now_ms)
{
    if (call_id_len == 0)
        return fail(INVALID_ARGUMENT, "no Call-ID");
    return announce(stack, account, "", 0, call_id, call_id_len, announcement, call, now_ms);
}

EXPORT int telvario_announcement_forget(uint64_t stack, uint64_t announcement)
{
    IN_STACK(s, n, announcement, O_ANNOUNCEMENT);
    (void)s;
    forget(n);
    return done(OK);
}

/* ---- subscriptions ----
 * A presence subscription to an account of this stack reports what that account published; any
 * other entity is reported open at once. A dialog subscription watches the calls of this stack
 * with the watched entity; a conference subscription (from a call with a focus) lists the call's
 * party and the call joined with it. */

static object *watched_call(object *sub, size_t index)
{
    for (int i = 0; i < MAX_OBJECTS; i++)
        if (objects[i].handle && objects[i].kind == O_CALL && objects[i].stack == sub->stack && !strcasecmp(objects[i].target, sub->target)
            && index-- == 0)
            return &objects[i];
    return NULL;
}

/* Lamp: 0 idle, 1 ringing (a watched call not yet answered), 2 busy (one answered). */
static uint32_t lamp_of(object *sub)
{
    uint32_t lamp = 0;
    object *c;
    for (size_t i = 0; strcmp(sub->package, "dialog") == 0 && (c = watched_call(sub, i)); i++)
        lamp = c->state == CALL_CONFIRMED ? 2 : lamp ? lamp : 1;
    return lamp;
}

static object *new_subscription(object *s, uint64_t account, tv_text target, const char *package, size_t package_len, uint64_t *subscription)
{
    object *sub = add(O_SUBSCRIPTION, s->handle);
    if (!sub)
        return NULL;
    sub->account = account;
    sub->target = copy(target.ptr, target.len);
    sub->package = package_len ? copy(package, package_len) : copy("presence", 8);
    tv_event *ev = queue_event(s, EV_SUBSCRIPTION_STATE, account, 0);
    ev->payload.subscription.subscription = sub->handle;
    ev->payload.subscription.state = SUB_ACTIVE;
    ev->payload.subscription.status_code = 200;
    ev->payload.subscription.lamp = lamp_of(sub);
    *subscription = sub->handle;
    return sub;
}

EXPORT int telvario_account_subscribe(uint64_t stack, uint64_t account, const tv_subscribe_config *config, uint64_t *subscription, uint64_t now_ms)
{
    (void)now_ms;
    if (config->size < sizeof *config)
        return fail(INVALID_ARGUMENT, "telvario_subscribe_config_t of %zu bytes is too small", config->size);
    if (text_empty(config->target))
        return fail(INVALID_ARGUMENT, "the subscription has no target");
    IN_STACK(s, a, account, O_ACCOUNT);
    (void)a;
    object *sub = new_subscription(s, account, config->target, config->package.ptr, config->package.ptr ? config->package.len : 0, subscription);
    if (!sub)
        return done(fail(BUSY, "no free handle"));
    if (!strcmp(sub->package, "presence")) {
        object *watched = account_by_aor(stack, config->target.ptr, config->target.len);
        if (watched && watched->published)
            presence_event(s, sub, watched->basic, watched->activity, watched->note);
        else
            presence_event(s, sub, BASIC_OPEN, 0, "available");
    }
    return done(OK);
}

EXPORT int telvario_subscription_end(uint64_t stack, uint64_t subscription, uint64_t now_ms)
{
    (void)now_ms;
    IN_STACK(s, sub, subscription, O_SUBSCRIPTION);
    tv_event *ev = queue_event(s, EV_SUBSCRIPTION_STATE, sub->account, 0);
    ev->payload.subscription.subscription = subscription;
    ev->payload.subscription.state = SUB_TERMINATED;
    ev->payload.subscription.status_code = 200;
    forget(sub);
    return done(OK);
}

EXPORT int telvario_subscription_state(uint64_t stack, uint64_t subscription, uint32_t *state)
{
    IN_STACK(s, sub, subscription, O_SUBSCRIPTION);
    (void)s, (void)sub;
    *state = SUB_ACTIVE;   /* an ended subscription has no handle any more */
    return done(OK);
}

EXPORT int telvario_subscription_lamp(uint64_t stack, uint64_t subscription, uint32_t *phase)
{
    IN_STACK(s, sub, subscription, O_SUBSCRIPTION);
    (void)s;
    *phase = lamp_of(sub);
    return done(OK);
}

EXPORT int telvario_subscription_dialog_count(uint64_t stack, uint64_t subscription, size_t *count)
{
    IN_STACK(s, sub, subscription, O_SUBSCRIPTION);
    (void)s;
    *count = 0;
    while (!strcmp(sub->package, "dialog") && watched_call(sub, *count))
        ++*count;
    return done(OK);
}

static int dialog_at(uint64_t stack, uint64_t subscription, size_t index, object **s, object **c)
{
    object *sub;
    int status = lock_in_stack(stack, subscription, O_SUBSCRIPTION, s, &sub);
    if (status)
        return status;
    *c = strcmp(sub->package, "dialog") ? NULL : watched_call(sub, index);
    return *c ? OK : done(fail(NOT_FOUND, "subscription %llu watches no dialog at index %zu", (unsigned long long)subscription, index));
}

EXPORT int telvario_subscription_dialog_at(uint64_t stack, uint64_t subscription, size_t index, tv_watched_dialog *out)
{
    SIZED(out, "telvario_watched_dialog_t");
    object *s, *c;
    int status = dialog_at(stack, subscription, index, &s, &c);
    if (status)
        return status;
    out->state = c->state, out->direction = c->incoming;
    out->duration_ms = c->state == CALL_CONFIRMED && st(s)->last_now_ms > c->answered_ms ? st(s)->last_now_ms - c->answered_ms : 0;
    return done(OK);
}

/* which: 0 the dialog's Call-ID, 1 its remote party. */
EXPORT int telvario_subscription_dialog_text(uint64_t stack, uint64_t subscription, size_t index, uint32_t which, char *buffer,
                                             size_t capacity, size_t *needed)
{
    if (which > 1)
        return fail(INVALID_ARGUMENT, "dialog text %u is unknown", which);
    object *s, *c;
    int status = dialog_at(stack, subscription, index, &s, &c);
    if (status)
        return status;
    const char *text = which ? c->target : c->call_id;
    return done(put_text(text, strlen(text), buffer, capacity, needed));
}

/* The users of a conference subscription: the call's party, then the call joined with it. */
static object *conference_user(object *sub, size_t index)
{
    object *c = find(sub->other, O_CALL, sub->stack);
    object *joined = c ? find(c->other, O_CALL, sub->stack) : NULL;
    return index == 0 ? c : index == 1 ? joined : NULL;
}

static int conference_subscription(uint64_t stack, uint64_t subscription, object **sub)
{
    object *s;
    int status = lock_in_stack(stack, subscription, O_SUBSCRIPTION, &s, sub);
    if (status == OK && strcmp((*sub)->package, "conference"))
        return done(fail(INVALID_STATE, "subscription %llu is to %s, not to a conference", (unsigned long long)subscription, (*sub)->package));
    return status;
}

EXPORT int telvario_subscription_conference(uint64_t stack, uint64_t subscription, tv_conference *out)
{
    SIZED(out, "telvario_conference_t");
    object *sub;
    int status = conference_subscription(stack, subscription, &sub);
    if (status)
        return status;
    out->version = 1;
    out->users = 0;
    while (conference_user(sub, out->users))
        out->users++;
    return done(OK);
}

EXPORT int telvario_subscription_conference_user_at(uint64_t stack, uint64_t subscription, size_t index, tv_conference_user *out)
{
    SIZED(out, "telvario_conference_user_t");
    object *sub;
    int status = conference_subscription(stack, subscription, &sub);
    if (status)
        return status;
    object *c = conference_user(sub, index);
    if (!c)
        return done(fail(NOT_FOUND, "no conference user at index %zu", index));
    out->status = c->state == CALL_CONFIRMED ? 0 : 1;   /* 0 connected, 1 not yet */
    out->endpoints = 1;
    return done(OK);
}

/* which: 0 the user's entity (its URI). */
EXPORT int telvario_subscription_conference_text(uint64_t stack, uint64_t subscription, size_t index, uint32_t which, char *buffer,
                                                 size_t capacity, size_t *needed)
{
    if (which != 0)
        return fail(INVALID_ARGUMENT, "conference text %u is unknown", which);
    object *sub;
    int status = conference_subscription(stack, subscription, &sub);
    if (status)
        return status;
    object *c = conference_user(sub, index);
    if (!c)
        return done(fail(NOT_FOUND, "no conference user at index %zu", index));
    return done(put_text(c->target, strlen(c->target), buffer, capacity, needed));
}

/* ---- calls ---- */

EXPORT int telvario_call_place(uint64_t stack, uint64_t account, const tv_call_config *config, uint64_t *call, uint64_t now_ms)
{
    if (config->size < sizeof *config)
        return fail(INVALID_ARGUMENT, "telvario_call_config_t of %zu bytes is too small", config->size);
    if (text_empty(config->target))
        return fail(INVALID_ARGUMENT, "the call has no target");
    IN_STACK(s, a, account, O_ACCOUNT);
    (void)a;
    object *c;
    int status = place(s, account, config, now_ms, &c);
    if (!status)
        *call = c->handle;
    return done(status);
}

static int ring(uint64_t stack, uint64_t call, const tv_call_config *config)
{
    object *s, *c;
    int status = unanswered_call(stack, call, &s, &c);
    if (status)
        return status;
    if (config && apply_call_config(s, c, config))
        return done(INVALID_ARGUMENT);
    c->state = CALL_EARLY;
    call_event(s, c, EV_CALL_STATE, 180, 0, 0, NULL);
    return done(OK);
}

/* 180 Ringing for an incoming call. */
EXPORT int telvario_call_ring(uint64_t stack, uint64_t call, const uint8_t *sdp, size_t sdp_len, uint64_t now_ms)
{
    (void)sdp, (void)sdp_len, (void)now_ms;
    return ring(stack, call, NULL);
}

EXPORT int telvario_call_ring_media(uint64_t stack, uint64_t call, const tv_call_config *config, uint64_t now_ms)
{
    (void)now_ms;
    SIZED(config, "telvario_call_config_t");
    return ring(stack, call, config);
}

/* 200 OK for an incoming call, with the media address or config given. */
static int answer(uint64_t stack, uint64_t call, const tv_call_config *config, const char *media_address, size_t media_address_len, uint64_t now_ms)
{
    object *s, *c;
    int status = unanswered_call(stack, call, &s, &c);
    if (status)
        return status;
    if (config && apply_call_config(s, c, config))
        return done(INVALID_ARGUMENT);
    if (media_address_len)
        replace(&c->local_media, media_address, media_address_len);
    c->state = CALL_CONFIRMED, c->answered_ms = now_ms;
    call_event(s, c, EV_CALL_STATE, 200, 0, 0, NULL);
    st(s)->counts[N_CALLS_ANSWERED]++;
    return done(OK);
}

EXPORT int telvario_call_answer(uint64_t stack, uint64_t call, const uint8_t *sdp, size_t sdp_len, uint64_t now_ms)
{
    (void)sdp, (void)sdp_len;
    return answer(stack, call, NULL, NULL, 0, now_ms);
}

EXPORT int telvario_call_answer_media(uint64_t stack, uint64_t call, const char *media_address, size_t media_address_len, uint64_t now_ms)
{
    if (media_address_len == 0)
        return fail(INVALID_ARGUMENT, "no media address");
    return answer(stack, call, NULL, media_address, media_address_len, now_ms);
}

EXPORT int telvario_call_answer_with(uint64_t stack, uint64_t call, const tv_call_config *config, uint64_t now_ms)
{
    SIZED(config, "telvario_call_config_t");
    return answer(stack, call, config, NULL, 0, now_ms);
}

static const char *reason_phrase(uint32_t code)
{
    static const struct { uint32_t code; const char *text; } phrases[] = {
        { 300, "Multiple Choices" }, { 301, "Moved Permanently" }, { 302, "Moved Temporarily" }, { 480, "Temporarily Unavailable" },
        { 486, "Busy Here" }, { 487, "Request Terminated" }, { 488, "Not Acceptable Here" }, { 600, "Busy Everywhere" }, { 603, "Decline" },
    };
    for (size_t i = 0; i < sizeof phrases / sizeof phrases[0]; i++)
        if (phrases[i].code == code)
            return phrases[i].text;
    return code >= 300 && code < 400 ? "Redirected" : "Rejected";
}

/* Refuses an incoming call with a final status of 400 to 699. */
EXPORT int telvario_call_reject(uint64_t stack, uint64_t call, uint32_t code, uint64_t now_ms)
{
    (void)now_ms;
    if (code < 400 || code > 699)
        return fail(INVALID_ARGUMENT, "%u is not a rejecting status", code);
    object *s, *c;
    int status = unanswered_call(stack, call, &s, &c);
    if (status)
        return status;
    end_call(s, c, code, code, 21, reason_phrase(code));
    return done(OK);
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
    end_call(s, c, answered ? 200 : 487, answered ? 200 : 487, answered ? 16 : 127, answered ? "Normal call clearing" : "Request Terminated");
    return done(OK);
}

EXPORT int telvario_call_hangup_for(uint64_t stack, uint64_t call, uint32_t sip_cause, uint32_t q850_cause, const char *text, size_t text_len,
                                    uint64_t now_ms)
{
    (void)now_ms;
    object *s, *c;
    int status = live_call(stack, call, 0, &s, &c);
    if (status)
        return status;
    char *reason = copy(text, text_len);
    end_call(s, c, sip_cause, sip_cause, q850_cause, reason);
    free(reason);
    return done(OK);
}

/* Answers an incoming call with a 3xx naming the targets (one text, as the Contact header
 * takes them); the response sent is the event's message. */
EXPORT int telvario_call_redirect(uint64_t stack, uint64_t call, uint32_t status_code, const char *targets, size_t targets_len,
                                  const char *reason, size_t reason_len, uint64_t now_ms)
{
    (void)now_ms;
    if (status_code < 300 || status_code > 399)
        return fail(INVALID_ARGUMENT, "%u is not a redirecting status", status_code);
    if (targets_len == 0)
        return fail(INVALID_ARGUMENT, "the redirect has no target");
    object *s, *c;
    int status = unanswered_call(stack, call, &s, &c);
    if (status)
        return status;
    char *why = reason_len ? copy(reason, reason_len) : copy(reason_phrase(status_code), strlen(reason_phrase(status_code)));
    text_builder response = { 0 };
    add_text(&response, "SIP/2.0 %u %s\r\nContact: %.*s\r\n\r\n", status_code, why, (int)targets_len, targets);
    end_call(s, c, status_code, status_code, 0, why);
    attach(s, &s->queue[s->queued_len - 1].ev.message, response.p, response.len);
    free(why), free(response.p);
    return done(OK);
}

/* The headers go on the call's next requests; record_json shows them. */
EXPORT int telvario_call_set_headers(uint64_t stack, uint64_t call, const tv_header *headers, size_t headers_len)
{
    for (size_t i = 0; i < headers_len; i++)
        if (headers[i].name_len == 0)
            return fail(INVALID_ARGUMENT, "header %zu has no name", i);
    object *s, *c;
    int status = live_call(stack, call, 0, &s, &c);
    if (status)
        return status;
    text_builder b = { 0 };
    for (size_t i = 0; i < headers_len; i++)
        add_text(&b, "%.*s: %.*s\r\n", (int)headers[i].name_len, headers[i].name, (int)headers[i].value_len, headers[i].value ? headers[i].value : "");
    free(c->headers);
    c->headers = b.p;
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

/* A re-INVITE of an answered call: the codecs (first one used), an ICE restart or a new local
 * media address (the public one when given). Each is answered 200 and reported as call media. */
EXPORT int telvario_call_change_codecs(uint64_t stack, uint64_t call, const char *list, size_t list_len, uint64_t now_ms)
{
    (void)now_ms;
    uint32_t order[8];
    int n = parse_codecs((tv_text){ list, list_len }, order, 8);
    if (n <= 0)
        return n ? INVALID_ARGUMENT : fail(INVALID_ARGUMENT, "no codecs");
    object *s, *c;
    int status = live_call(stack, call, 1, &s, &c);
    if (status)
        return status;
    c->codec = order[0];
    call_event(s, c, EV_CALL_MEDIA, 200, 0, 0, NULL);
    return done(OK);
}

EXPORT int telvario_call_restart_ice(uint64_t stack, uint64_t call, uint64_t now_ms)
{
    (void)now_ms;
    object *s, *c;
    int status = live_call(stack, call, 1, &s, &c);
    if (status)
        return status;
    call_event(s, c, EV_CALL_MEDIA, 200, 0, 0, NULL);
    return done(OK);
}

EXPORT int telvario_call_media_readdress(uint64_t stack, uint64_t call, const char *media_address, size_t media_address_len,
                                         const char *public_address, size_t public_address_len, uint64_t now_ms)
{
    (void)now_ms;
    if (media_address_len == 0)
        return fail(INVALID_ARGUMENT, "no media address");
    object *s, *c;
    int status = live_call(stack, call, 1, &s, &c);
    if (status)
        return status;
    if (public_address_len)
        replace(&c->local_media, public_address, public_address_len);
    else
        replace(&c->local_media, media_address, media_address_len);
    call_event(s, c, EV_CALL_MEDIA, 200, 0, 0, NULL);
    return done(OK);
}

/* which: 0 the remote party (the caller of an incoming call, the target of a placed one). */
EXPORT int telvario_call_identity_count(uint64_t stack, uint64_t call, uint32_t which, size_t *count)
{
    object *s, *c;
    int status = live_call(stack, call, 0, &s, &c);
    if (status)
        return status;
    *count = which == 0 && c->target[0];
    return done(OK);
}

EXPORT int telvario_call_identity_text(uint64_t stack, uint64_t call, size_t index, uint32_t which, char *buffer, size_t capacity, size_t *needed)
{
    object *s, *c;
    int status = live_call(stack, call, 0, &s, &c);
    if (status)
        return status;
    if (which != 0 || index != 0 || !c->target[0])
        return done(fail(NOT_FOUND, "call %llu has no identity %u at index %zu", (unsigned long long)call, which, index));
    return done(put_text(c->target, strlen(c->target), buffer, capacity, needed));
}

/* Joins two answered calls: what each receives goes to the other. */
EXPORT int telvario_call_join(uint64_t stack, uint64_t call_a, uint64_t call_b)
{
    object *s, *a;
    int status = live_call(stack, call_a, 1, &s, &a);
    if (status)
        return status;
    object *b = find(call_b, O_CALL, stack);
    if (!b || b == a)
        return done(fail(INVALID_HANDLE, "no other call %llu on stack %llu", (unsigned long long)call_b, (unsigned long long)stack));
    if (b->state != CALL_CONFIRMED || a->other || b->other)
        return done(fail(INVALID_STATE, "calls %llu and %llu cannot be joined", (unsigned long long)call_a, (unsigned long long)call_b));
    a->other = call_b, b->other = call_a;
    return done(OK);
}

EXPORT int telvario_call_leave(uint64_t stack, uint64_t call)
{
    object *s, *c;
    int status = live_call(stack, call, 0, &s, &c);
    if (status)
        return status;
    object *partner = find(c->other, O_CALL, stack);
    if (!partner)
        return done(fail(INVALID_STATE, "call %llu is joined with no call", (unsigned long long)call));
    partner->other = c->other = 0;
    return done(OK);
}

/* The far end's session offer (re-INVITE) is answered: an answer of recvonly or inactive means
 * the far end put the call on hold. */
EXPORT int telvario_call_accept_session(uint64_t stack, uint64_t call, const uint8_t *sdp, size_t sdp_len, uint64_t now_ms)
{
    (void)now_ms;
    object *s, *c;
    int status = live_call(stack, call, 1, &s, &c);
    if (status)
        return status;
    char *answer_sdp = copy((const char *)sdp, sdp_len);
    c->held_there = strstr(answer_sdp, "a=recvonly") || strstr(answer_sdp, "a=inactive");
    free(answer_sdp);
    call_event(s, c, EV_CALL_MEDIA, 200, 0, 0, NULL);
    return done(OK);
}

EXPORT int telvario_call_reject_session(uint64_t stack, uint64_t call, uint32_t code, uint64_t now_ms)
{
    (void)now_ms;
    if (code < 400 || code > 699)
        return fail(INVALID_ARGUMENT, "%u is not a rejecting status", code);
    object *s, *c;
    int status = live_call(stack, call, 1, &s, &c);
    if (status)
        return status;
    call_event(s, c, EV_CALL_MEDIA, code, 0, 0, NULL);
    return done(OK);
}

/* The digits wait on the call until its media plays them, one a captured frame. */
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
    if (status)
        return status;
    c->dtmf_waiting += digits_len;
    return done(OK);
}

/* The REFER of a call was answered with status; the target is reported. */
static void transfer_event(object *s, object *c, uint32_t status, uint32_t attended, const char *target)
{
    tv_event *ev = queue_event(s, EV_TRANSFER_STATUS, c->account, c->handle);
    ev->payload.transfer.status_code = status;
    ev->payload.transfer.attended = attended;
    attach_string(s, &ev->payload.transfer.target, target);
    if (status < 300)
        st(s)->counts[N_TRANSFERS]++;
}

/* Ends a transferred call; its event names the call that takes its place. */
static void end_transferred(object *s, object *c, uint64_t other)
{
    end_call(s, c, 200, 200, 16, "Call transferred");
    s->queue[s->queued_len - 1].ev.payload.call.other = other;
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
    transfer_event(s, c, 200, 0, to);
    free(to);
    end_transferred(s, c, 0);
    return done(OK);
}

/* Puts the call on hold and places a consultation call to the config's target. */
EXPORT int telvario_call_consult(uint64_t stack, uint64_t call, const tv_call_config *config, uint64_t *consultation, uint64_t now_ms)
{
    SIZED(config, "telvario_call_config_t");
    if (text_empty(config->target))
        return fail(INVALID_ARGUMENT, "the consultation has no target");
    object *s, *c;
    int status = live_call(stack, call, 1, &s, &c);
    if (status)
        return status;
    object *n;
    if ((status = place(s, c->account, config, now_ms, &n)))
        return done(status);
    c->held = 1;
    call_event(s, c, EV_CALL_MEDIA, 200, 0, 0, NULL);
    *consultation = n->handle;
    return done(OK);
}

/* An attended transfer: the far end of call is referred to the party of other (REFER with
 * Replaces); both calls end. */
EXPORT int telvario_call_transfer_to(uint64_t stack, uint64_t call, uint64_t other, uint64_t now_ms)
{
    (void)now_ms;
    object *s, *c;
    int status = live_call(stack, call, 1, &s, &c);
    if (status)
        return status;
    object *o = find(other, O_CALL, stack);
    if (!o || o == c)
        return done(fail(INVALID_HANDLE, "no other call %llu on stack %llu", (unsigned long long)other, (unsigned long long)stack));
    if (o->state != CALL_CONFIRMED)
        return done(fail(INVALID_STATE, "call %llu is not answered", (unsigned long long)other));
    transfer_event(s, c, 200, 1, o->target);
    end_transferred(s, c, other);
    end_transferred(s, o, call);
    return done(OK);
}

/* The far end asked for a transfer: a new call goes to the config's target and this one ends. */
EXPORT int telvario_call_accept_transfer(uint64_t stack, uint64_t call, const tv_call_config *config, uint64_t *placed, uint64_t now_ms)
{
    SIZED(config, "telvario_call_config_t");
    if (text_empty(config->target))
        return fail(INVALID_ARGUMENT, "the transfer has no target");
    object *s, *c;
    int status = live_call(stack, call, 0, &s, &c);
    if (status)
        return status;
    object *n;
    if ((status = place(s, c->account, config, now_ms, &n)))
        return done(status);
    transfer_event(s, c, 200, 0, n->target);
    *placed = n->handle;
    end_transferred(s, c, n->handle);
    return done(OK);
}

EXPORT int telvario_call_reject_transfer(uint64_t stack, uint64_t call, uint32_t code, uint64_t now_ms)
{
    (void)now_ms;
    if (code < 400 || code > 699)
        return fail(INVALID_ARGUMENT, "%u is not a rejecting status", code);
    object *s, *c;
    int status = live_call(stack, call, 0, &s, &c);
    if (status)
        return status;
    transfer_event(s, c, code, 0, NULL);
    return done(OK);
}

/* As accept_transfer, with the call to the target placed already by the host. */
EXPORT int telvario_call_accept_transfer_placed(uint64_t stack, uint64_t call, uint64_t placed, uint64_t now_ms)
{
    (void)now_ms;
    object *s, *c;
    int status = live_call(stack, call, 0, &s, &c);
    if (status)
        return status;
    object *p = find(placed, O_CALL, stack);
    if (!p || p == c)
        return done(fail(INVALID_HANDLE, "no other call %llu on stack %llu", (unsigned long long)placed, (unsigned long long)stack));
    transfer_event(s, c, 200, 0, p->target);
    end_transferred(s, c, placed);
    return done(OK);
}

EXPORT int telvario_call_state(uint64_t stack, uint64_t call, uint32_t *state)
{
    object *s, *c;
    int status = live_call(stack, call, 0, &s, &c);
    if (status)
        return status;
    *state = c->state;
    return done(OK);
}

EXPORT int telvario_call_hold_state(uint64_t stack, uint64_t call, uint32_t *here, uint32_t *there)
{
    object *s, *c;
    int status = live_call(stack, call, 0, &s, &c);
    if (status)
        return status;
    *here = c->held, *there = c->held_there;
    return done(OK);
}

EXPORT int telvario_call_record_json(uint64_t stack, uint64_t call, char *buffer, size_t capacity, size_t *needed)
{
    object *s, *c;
    int status = live_call(stack, call, 0, &s, &c);
    if (status)
        return status;
    text_builder b = { 0 };
    add_text(&b, "{\"call\":%llu,\"account\":%llu,\"call_id\":", (unsigned long long)call, (unsigned long long)c->account);
    add_json(&b, c->call_id);
    add_text(&b, ",\"remote\":");
    add_json(&b, c->target);
    add_text(&b, ",\"direction\":\"%s\",\"state\":\"%s\",\"held_here\":%u,\"held_there\":%u,\"codec\":\"%s\",\"joined\":%llu,\"focus\":%u,"
             "\"dtmf_detection\":%u,\"siprec\":%llu,\"stir_certificate_bytes\":%zu,\"headers\":", c->incoming ? "incoming" : "outgoing",
             call_state_names[c->state], c->held, c->held_there, codecs[c->codec].name, (unsigned long long)c->other, c->focus,
             c->dtmf_mode, (unsigned long long)c->recording, c->stir_bytes);
    add_json(&b, c->headers ? c->headers : "");
    add_text(&b, "}");
    return done(put_built(&b, buffer, capacity, needed));
}

/* The far end is a conference focus (isfocus); its URI is the conference's. */
EXPORT int telvario_call_set_focus(uint64_t stack, uint64_t call, uint32_t focus)
{
    object *s, *c;
    int status = live_call(stack, call, 0, &s, &c);
    if (status)
        return status;
    c->focus = focus != 0;
    return done(OK);
}

EXPORT int telvario_call_conference_uri(uint64_t stack, uint64_t call, char *buffer, size_t capacity, size_t *needed)
{
    object *s, *c;
    int status = live_call(stack, call, 0, &s, &c);
    if (status)
        return status;
    if (!c->focus)
        return done(fail(NOT_FOUND, "call %llu is not with a conference focus", (unsigned long long)call));
    return done(put_text(c->target, strlen(c->target), buffer, capacity, needed));
}

EXPORT int telvario_call_subscribe_conference(uint64_t stack, uint64_t call, uint64_t *subscription, uint64_t now_ms)
{
    (void)now_ms;
    object *s, *c;
    int status = live_call(stack, call, 1, &s, &c);
    if (status)
        return status;
    if (!c->focus)
        return done(fail(INVALID_STATE, "call %llu is not with a conference focus", (unsigned long long)call));
    object *sub = new_subscription(s, c->account, T(c->target), "conference", 10, subscription);
    if (!sub)
        return done(fail(BUSY, "no free handle"));
    sub->other = call;
    return done(OK);
}

EXPORT int telvario_call_stir_certificate(uint64_t stack, uint64_t call, const uint8_t *chain, size_t chain_len, uint64_t now_ms)
{
    (void)chain, (void)now_ms;
    if (chain_len == 0)
        return fail(INVALID_ARGUMENT, "no certificate chain");
    object *s, *c;
    int status = live_call(stack, call, 0, &s, &c);
    if (status)
        return status;
    c->stir_bytes = chain_len;
    return done(OK);
}

/* mode: 0 off, 1 in-band, 2 RFC 4733 events. */
EXPORT int telvario_call_dtmf_detection(uint64_t stack, uint64_t call, uint32_t mode)
{
    if (mode > 2)
        return fail(INVALID_ARGUMENT, "DTMF detection mode %u is unknown", mode);
    object *s, *c;
    int status = live_call(stack, call, 0, &s, &c);
    if (status)
        return status;
    c->dtmf_mode = mode;
    return done(OK);
}

EXPORT int telvario_call_detect_progress(uint64_t stack, uint64_t call, const tv_progress_config *config)
{
    SIZED(config, "telvario_progress_config_t");
    object *s, *c;
    int status = live_call(stack, call, 0, &s, &c);
    if (status)
        return status;
    c->progress = 1;
    return done(OK);
}

EXPORT int telvario_call_consent_tone(uint64_t stack, uint64_t call, const tv_consent_tone *tone)
{
    SIZED(tone, "telvario_consent_tone_t");
    if (tone->frequency_hz == 0)
        return fail(INVALID_ARGUMENT, "the consent tone has no frequency");
    object *s, *c;
    int status = live_call(stack, call, 1, &s, &c);
    if (status)
        return status;
    c->consent_hz = tone->frequency_hz;
    return done(OK);
}

/* SIPREC: the call's media is also handed to a recording server (media_poll_recording). */
EXPORT int telvario_call_record_to(uint64_t stack, uint64_t call, const tv_record_config *config, uint64_t *recording, uint64_t now_ms)
{
    (void)now_ms;
    SIZED(config, "telvario_record_config_t");
    if (text_empty(config->server))
        return fail(INVALID_ARGUMENT, "no recording server");
    object *s, *c;
    int status = live_call(stack, call, 1, &s, &c);
    if (status)
        return status;
    if (find(c->recording, O_RECORDING, stack))
        return done(fail(INVALID_STATE, "call %llu is recorded already", (unsigned long long)call));
    object *r = add(O_RECORDING, stack);
    if (!r)
        return done(fail(BUSY, "no free handle"));
    r->other = call;
    r->target = copy(config->server.ptr, config->server.len);
    *recording = c->recording = r->handle;
    return done(OK);
}

EXPORT int telvario_call_stop_recording_to(uint64_t stack, uint64_t call, uint64_t now_ms)
{
    (void)now_ms;
    object *s, *c;
    int status = live_call(stack, call, 0, &s, &c);
    if (status)
        return status;
    object *r = find(c->recording, O_RECORDING, stack);
    if (!r)
        return done(fail(INVALID_STATE, "call %llu is not recorded", (unsigned long long)call));
    forget(r);
    c->recording = 0;
    return done(OK);
}

/* ---- audio samples ---- */

static int16_t clamp16(int32_t v) { return v > 32767 ? 32767 : v < -32768 ? -32768 : (int16_t)v; }

/* Applies a gain in percent (100 leaves the samples as they are), silences them when muted, and
 * returns their peak. */
static uint32_t apply_gain(int16_t *samples, size_t n, uint32_t gain, int muted)
{
    uint32_t peak = 0;
    for (size_t i = 0; i < n; i++) {
        samples[i] = muted ? 0 : clamp16((int32_t)samples[i] * (int32_t)gain / 100);
        uint32_t a = (uint32_t)abs(samples[i]);
        peak = a > peak ? a : peak;
    }
    return peak;
}

static void put_le(uint8_t *at, uint32_t v, int bytes)
{
    for (int i = 0; i < bytes; i++)
        at[i] = (uint8_t)(v >> (8 * i));
}

/* WAV files, 16-bit PCM: the header is written at the start and again at the end. */
static void wav_header(recorder *r)
{
    uint32_t data = (uint32_t)(r->samples * 2);
    uint8_t h[44];
    memcpy(h, "RIFF", 4), put_le(h + 4, 36 + data, 4), memcpy(h + 8, "WAVEfmt ", 8), put_le(h + 16, 16, 4);
    put_le(h + 20, 1, 2), put_le(h + 22, r->channels, 2), put_le(h + 24, r->rate, 4), put_le(h + 28, r->rate * r->channels * 2, 4);
    put_le(h + 32, r->channels * 2, 2), put_le(h + 34, 16, 2), memcpy(h + 36, "data", 4), put_le(h + 40, data, 4);
    fseek(r->f, 0, SEEK_SET);
    fwrite(h, 1, sizeof h, r->f);
    fseek(r->f, 0, SEEK_END);
}

static int rec_open(recorder *r, const char *path, size_t path_len, uint32_t rate, uint32_t channels)
{
    if (r->f)
        return fail(INVALID_STATE, "a recording is running already");
    if (path_len == 0)
        return fail(INVALID_ARGUMENT, "no recording path");
    char *name = copy(path, path_len);
    r->f = fopen(name, "wb");
    free(name);
    if (!r->f)
        return fail(NOT_FOUND, "cannot write %.*s", (int)path_len, path);
    r->rate = rate, r->channels = channels, r->samples = 0;
    wav_header(r);
    return OK;
}

/* Writes one frame: near and far samples summed (mono) or side by side (stereo). */
static void rec_write(recorder *r, const int16_t *near, const int16_t *far, size_t n)
{
    for (size_t i = 0; r->f && i < n; i++) {
        int16_t frame[2] = { near[i], far[i] };
        if (r->channels == 1)
            frame[0] = clamp16((int32_t)near[i] + far[i]);
        uint8_t bytes[4];
        put_le(bytes, (uint16_t)frame[0], 2), put_le(bytes + 2, (uint16_t)frame[1], 2);
        fwrite(bytes, 2, r->channels, r->f);
        r->samples += r->channels;
    }
}

static void rec_close(recorder *r)
{
    if (!r->f)
        return;
    wav_header(r);
    fclose(r->f);
    r->f = NULL;
}

static uint64_t rec_ms(const recorder *r) { return r->rate && r->channels ? r->samples / r->channels * 1000 / r->rate : 0; }

static int rec_options(const tv_recording_options *options, uint32_t default_rate, uint32_t *rate, uint32_t *channels)
{
    if (options->size < sizeof *options)
        return fail(INVALID_ARGUMENT, "telvario_recording_options_t of %zu bytes, %zu expected", options->size, sizeof *options);
    if (options->format != 0)
        return fail(UNSUPPORTED, "recording format %u; only 0 (WAV, 16-bit PCM) is written", options->format);
    if (options->channels > 2)
        return fail(UNSUPPORTED, "%u recording channels; 1 or 2 are written", options->channels);
    *rate = options->sample_rate_hz ? options->sample_rate_hz : default_rate;
    *channels = options->channels ? options->channels : 1;
    return OK;
}

/* ---- media: one object per call ----
 * Payloads are the frame's 16-bit samples. What a media object receives is played back (and
 * forwarded to the call joined with its call); what it captures goes out in the packet. */

static media_state *mx(object *m) { return m->x; }

EXPORT int telvario_call_media(uint64_t stack, uint64_t call, uint64_t *media)
{
    object *s, *c;
    int status = live_call(stack, call, 0, &s, &c);
    if (status)
        return status;
    object *m = media_of(call);
    if (!m) {
        if (!(m = add(O_MEDIA, stack)))
            return done(fail(BUSY, "no free handle"));
        m->other = call, m->codec = c->codec;
        m->x = calloc(1, sizeof(media_state));
    }
    *media = m->handle;
    return done(OK);
}

EXPORT int telvario_media_release(uint64_t media)
{
    OWN(m, s, media, O_MEDIA);
    (void)s;
    forget(m);
    return done(OK);
}

/* The media's call, or NULL once it has ended. */
static object *media_call(object *m)
{
    object *c = find(m->other, O_CALL, m->stack);
    if (c)
        m->codec = c->codec;
    return c;
}

EXPORT int telvario_media_info(uint64_t media, tv_media_info *out)
{
    SIZED(out, "telvario_media_info_t");
    OWN(m, s, media, O_MEDIA);
    (void)s;
    object *c = media_call(m);
    out->remote_address = T(mx(m)->remote);
    out->codec = codecs[m->codec].codec, out->clock_rate = codecs[m->codec].clock_rate;
    out->payload_type = codecs[m->codec].payload_type, out->channels = codecs[m->codec].channels, out->frame_ms = 20;
    /* 0 sendrecv, 1 sendonly (held here), 2 recvonly (held there), 3 inactive */
    out->direction = !c ? 3 : c->held ? (c->held_there ? 3 : 1) : c->held_there ? 2 : 0;
    return done(OK);
}

EXPORT int telvario_media_codec_candidate_count(uint64_t media, size_t *count)
{
    OWN(m, s, media, O_MEDIA);
    (void)s, (void)m;
    *count = 1;
    return done(OK);
}

EXPORT int telvario_media_codec_candidate_at(uint64_t media, size_t index, tv_codec_candidate *out)
{
    SIZED(out, "telvario_codec_candidate_t");
    OWN(m, s, media, O_MEDIA);
    (void)s;
    if (index != 0)
        return done(fail(NOT_FOUND, "no codec candidate at index %zu", index));
    media_call(m);
    out->codec = codecs[m->codec].codec, out->payload_type = codecs[m->codec].payload_type;
    out->clock_rate = codecs[m->codec].clock_rate, out->channels = codecs[m->codec].channels;
    return done(OK);
}

/* The host part of an address text ("10.0.0.1:4000", "[::1]:4000", "::1"). */
static void host_of(const char *address, char *host, size_t size)
{
    const char *start = address, *end;
    if (*address == '[')
        start++, end = strchr(start, ']');
    else   /* one colon ends the host; more make a bare IPv6 address */
        end = strchr(address, ':') == strrchr(address, ':') ? strchr(address, ':') : NULL;
    set_field(host, size, start, end ? (size_t)(end - start) : strlen(start));
}

/* One path: the call's local media address to where its media comes from, nominated. */
EXPORT int telvario_media_path_candidate_count(uint64_t media, size_t *count)
{
    OWN(m, s, media, O_MEDIA);
    (void)s;
    object *c = media_call(m);
    *count = c && c->local_media && mx(m)->remote[0];
    return done(OK);
}

EXPORT int telvario_media_path_candidate_at(uint64_t media, size_t index, tv_path_candidate *out)
{
    static __thread char local[ADDRESS_MAX], remote[ADDRESS_MAX];
    SIZED(out, "telvario_path_candidate_t");
    OWN(m, s, media, O_MEDIA);
    (void)s;
    object *c = media_call(m);
    if (index != 0 || !c || !c->local_media || !mx(m)->remote[0])
        return done(fail(NOT_FOUND, "no path candidate at index %zu", index));
    host_of(c->local_media, local, sizeof local), host_of(mx(m)->remote, remote, sizeof remote);
    out->kind = 1, out->outcome = 0, out->code = 0, out->local_kind = 1, out->remote_kind = 1, out->priority = 0;
    out->local = T(local), out->remote = T(remote);
    return done(OK);
}

EXPORT int telvario_media_statistics(uint64_t media, uint64_t now_ms, tv_stream_stats *out)
{
    (void)now_ms;
    SIZED(out, "telvario_stream_stats_t");
    OWN(m, s, media, O_MEDIA);
    (void)s;
    out->packets_received = mx(m)->received, out->packets_sent = mx(m)->sent;
    out->packets_lost = out->packets_late = out->packets_overflowed = 0;
    out->jitter_us = out->round_trip_us = 0;
    out->delay_us = out->target_delay_us = mx(m)->received ? 20000 : 0;
    return done(OK);
}

/* arrival: 1 taken, 0 dropped (the call has ended, or the payload is larger than a packet). */
EXPORT int telvario_media_receive(uint64_t media, const uint8_t *data, size_t len, const char *from, size_t from_len, uint64_t now_ms, uint32_t *arrival)
{
    (void)now_ms;
    OWN(m, s, media, O_MEDIA);
    object *c = media_call(m);
    media_state *x = mx(m);
    *arrival = c && len <= PAYLOAD_MAX;
    if (!*arrival)
        return done(OK);
    memcpy(x->rx, data, len);
    x->rx_len = len;
    if (from_len)
        set_field(x->remote, ADDRESS_MAX, from, from_len);   /* media goes back where it comes from */
    x->received++;
    st(s)->counts[N_MEDIA_RECEIVED]++;
    object *partner = media_of(c->other);
    if (partner)
        memcpy(mx(partner)->forward, data, len), mx(partner)->forward_len = len;
    if (c->recording)
        memcpy(x->siprec[1], data, len), x->siprec_len[1] = len;
    return done(OK);
}

/* Plays what was received last, at the output gain; source 1 when it came from the far end,
 * 0 when there was nothing. */
EXPORT int telvario_media_playback(uint64_t media, int16_t *samples, size_t capacity, size_t *written, uint32_t *source)
{
    OWN(m, s, media, O_MEDIA);
    object *c = media_call(m);
    media_state *x = mx(m);
    size_t n = x->rx_len / 2 < capacity ? x->rx_len / 2 : capacity;
    n = n < FRAME_MAX ? n : FRAME_MAX;
    memcpy(samples, x->rx, n * 2);
    x->rx_len = 0;
    uint32_t gain = st(s)->gain[1] * (c ? c->gain[1] : 100) / 100;
    uint32_t peak = apply_gain(samples, n, gain, st(s)->muted[1] || (c && c->muted[1]));
    memcpy(x->far, samples, n * 2);
    x->far_len = n;
    st(s)->peak[1] = peak;
    if (c)
        c->peak[1] = peak;
    *written = n, *source = n > 0;
    return done(OK);
}

static void fill_packet(tv_media_packet *packet, const void *data, size_t len, const char *destination)
{
    packet->len = len < packet->capacity ? len : packet->capacity;
    if (packet->len)
        memcpy(packet->data, data, packet->len);
    size_t dlen = destination ? strlen(destination) : 0;
    packet->destination_len = dlen < packet->destination_capacity ? dlen : 0;
    if (packet->destination_len)
        memcpy(packet->destination, destination, dlen);
    packet->protocol = 0;
}

/* Takes one captured frame at the input gain: the processor sees it first (outside the lock),
 * a waiting DTMF digit is played with it, recordings take it, and the packet carries it. */
static int capture(uint64_t media, const int16_t *samples, size_t count, tv_media_packet *packet)
{
    OWN(m, s, media, O_MEDIA);
    object *c = media_call(m);
    if (!c)
        return done(fail(INVALID_STATE, "the call of media %llu has ended", (unsigned long long)media));
    media_state *x = mx(m);
    int16_t frame[FRAME_MAX], far[FRAME_MAX] = { 0 };
    size_t n = count < FRAME_MAX ? count : FRAME_MAX;
    memcpy(frame, samples, n * 2);
    memcpy(far, x->far, (x->far_len < n ? x->far_len : n) * 2);
    uint32_t peak = apply_gain(frame, n, st(s)->gain[0] * c->gain[0] / 100, st(s)->muted[0] || c->muted[0]);
    st(s)->peak[0] = c->peak[0] = peak;
    if (x->processor) {
        int16_t out[FRAME_MAX];
        memcpy(out, frame, n * 2);
        tv_processor_frame f = { sizeof f, x->reset, frame, n, far, n, out, n };
        processor_callback processor = x->processor;
        void *data = x->processor_data;
        x->reset = 0;
        pthread_mutex_unlock(&lock);
        processor(&f, data);
        int status = lock_own(media, O_MEDIA, &m, &s);
        if (status)
            return status;
        if (!(c = media_call(m)))
            return done(fail(INVALID_STATE, "the call of media %llu has ended", (unsigned long long)media));
        x = mx(m);
        memcpy(frame, out, n * 2);
    }
    if (c->dtmf_waiting)
        c->dtmf_waiting--;
    rec_write(&x->rec, frame, far, n);
    if (c->recording)
        memcpy(x->siprec[0], frame, n * 2), x->siprec_len[0] = n * 2;
    x->sent++;
    st(s)->counts[N_MEDIA_SENT]++;
    if (packet)
        fill_packet(packet, frame, n * 2, x->remote);
    return done(OK);
}

EXPORT int telvario_media_capture(uint64_t media, uint64_t now_ms, const int16_t *samples, size_t sample_count, tv_media_packet *packet)
{
    (void)now_ms;
    SIZED(packet, "telvario_media_packet_t");
    return capture(media, samples, sample_count, packet);
}

EXPORT int telvario_media_set_app_rate(uint64_t media, uint32_t hz)
{
    if (hz == 0)
        return fail(INVALID_ARGUMENT, "no sample rate");
    OWN(m, s, media, O_MEDIA);
    (void)s;
    mx(m)->app_rate = hz;
    return done(OK);
}

EXPORT int telvario_media_attach_processor(uint64_t media, processor_callback callback, void *user_data)
{
    if (!callback)
        return fail(INVALID_ARGUMENT, "no processor");
    OWN(m, s, media, O_MEDIA);
    (void)s;
    mx(m)->processor = callback, mx(m)->processor_data = user_data, mx(m)->reset = 1;
    return done(OK);
}

EXPORT int telvario_media_detach_processor(uint64_t media, uint32_t *was_attached)
{
    OWN(m, s, media, O_MEDIA);
    (void)s;
    *was_attached = mx(m)->processor != NULL;
    mx(m)->processor = NULL, mx(m)->processor_data = NULL;
    return done(OK);
}

/* The processor's next frame comes with reset set. */
EXPORT int telvario_media_reset_processor(uint64_t media, uint32_t *was_attached)
{
    OWN(m, s, media, O_MEDIA);
    (void)s;
    *was_attached = mx(m)->processor != NULL;
    mx(m)->reset = *was_attached;
    return done(OK);
}

/* Two calls with one microphone: each packet carries the microphone, the local samples and what
 * the other call received. */
EXPORT int telvario_media_mix(uint64_t media_a, uint64_t media_b, uint64_t now_ms, const int16_t *mic, size_t mic_count, const int16_t *local,
                              size_t local_count, tv_media_packet *packet_a, tv_media_packet *packet_b)
{
    (void)now_ms;
    SIZED(packet_a, "telvario_media_packet_t");
    SIZED(packet_b, "telvario_media_packet_t");
    OWN(a, s, media_a, O_MEDIA);
    object *b = find_any(media_b, O_MEDIA);
    if (!b || b == a)
        return done(fail(INVALID_HANDLE, "no other media %llu", (unsigned long long)media_b));
    if (!media_call(a) || !media_call(b))
        return done(fail(INVALID_STATE, "a call of media %llu and %llu has ended", (unsigned long long)media_a, (unsigned long long)media_b));
    int16_t out[2][FRAME_MAX];
    size_t n = mic_count > local_count ? mic_count : local_count;
    n = n < FRAME_MAX ? n : FRAME_MAX;
    object *m[2] = { a, b };
    for (int k = 0; k < 2; k++) {
        const int16_t *heard = (const int16_t *)mx(m[1 - k])->rx;
        size_t heard_n = mx(m[1 - k])->rx_len / 2;
        for (size_t i = 0; i < n; i++)
            out[k][i] = clamp16((i < mic_count ? mic[i] : 0) + (i < local_count ? local[i] : 0) + (i < heard_n ? heard[i] : 0));
    }
    for (int k = 0; k < 2; k++) {
        mx(m[k])->rx_len = 0;
        mx(m[k])->sent++;
        st(s)->counts[N_MEDIA_SENT]++;
        fill_packet(k ? packet_b : packet_a, out[k], n * 2, mx(m[k])->remote);
    }
    return done(OK);
}

/* No RTCP is sent by the stand-in. */
EXPORT int telvario_media_poll_rtcp(uint64_t media, uint64_t now_ms, tv_media_packet *packet)
{
    (void)now_ms;
    SIZED(packet, "telvario_media_packet_t");
    OWN(m, s, media, O_MEDIA);
    (void)s, (void)m;
    fill_packet(packet, NULL, 0, NULL);
    return done(OK);
}

/* What is waiting to go out on its own: the payload received on the call joined with this one. */
EXPORT int telvario_media_poll_transmit(uint64_t media, uint64_t now_ms, tv_media_packet *packet)
{
    (void)now_ms;
    SIZED(packet, "telvario_media_packet_t");
    OWN(m, s, media, O_MEDIA);
    (void)s;
    fill_packet(packet, mx(m)->forward, mx(m)->forward_len, mx(m)->forward_len ? mx(m)->remote : NULL);
    mx(m)->forward_len = 0;
    return done(OK);
}

/* No BYE or farewell packet is sent by the stand-in: call stays zero. */
EXPORT int telvario_stack_poll_farewell(uint64_t stack, uint64_t *call, tv_media_packet *packet)
{
    SIZED(packet, "telvario_media_packet_t");
    STACK(s);
    (void)s;
    *call = 0;
    fill_packet(packet, NULL, 0, NULL);
    return done(OK);
}

EXPORT int telvario_media_dialling(uint64_t media, uint32_t *dialling, size_t *waiting)
{
    OWN(m, s, media, O_MEDIA);
    (void)s;
    object *c = media_call(m);
    *waiting = c ? c->dtmf_waiting : 0;
    *dialling = *waiting > 0;
    return done(OK);
}

EXPORT int telvario_media_stop_dialling(uint64_t media)
{
    OWN(m, s, media, O_MEDIA);
    (void)s;
    object *c = media_call(m);
    if (c)
        c->dtmf_waiting = 0;
    return done(OK);
}

/* Records the call to a WAV file: what is captured with what was last played, from now on. */
static int media_record(uint64_t media, const char *path, size_t path_len, const tv_recording_options *options)
{
    OWN(m, s, media, O_MEDIA);
    (void)s;
    if (!media_call(m))
        return done(fail(INVALID_STATE, "the call of media %llu has ended", (unsigned long long)media));
    uint32_t rate = mx(m)->app_rate ? mx(m)->app_rate : codecs[m->codec].clock_rate, channels = 1;
    int status = options ? rec_options(options, rate, &rate, &channels) : OK;
    if (status)
        return done(status);
    return done(rec_open(&mx(m)->rec, path, path_len, rate, channels));
}

EXPORT int telvario_media_record_start(uint64_t media, const char *path, size_t path_len)
{
    return media_record(media, path, path_len, NULL);
}

EXPORT int telvario_media_record_start_with(uint64_t media, const char *path, size_t path_len, const tv_recording_options *options)
{
    return media_record(media, path, path_len, options);
}

EXPORT int telvario_media_record_stop(uint64_t media)
{
    OWN(m, s, media, O_MEDIA);
    (void)s;
    if (!mx(m)->rec.f)
        return done(fail(INVALID_STATE, "media %llu is not recording", (unsigned long long)media));
    rec_close(&mx(m)->rec);
    return done(OK);
}

/* recording 1 while a file is written; recorded_ms is the length of the last recording. */
EXPORT int telvario_media_record_state(uint64_t media, uint32_t *recording, uint64_t *recorded_ms)
{
    OWN(m, s, media, O_MEDIA);
    (void)s;
    *recording = mx(m)->rec.f != NULL;
    *recorded_ms = rec_ms(&mx(m)->rec);
    return done(OK);
}

/* SIPREC: the captured frame, then the received one, as each is waiting; far_end says which. */
EXPORT int telvario_media_poll_recording(uint64_t media, tv_media_packet *packet, uint32_t *far_end)
{
    SIZED(packet, "telvario_media_packet_t");
    OWN(m, s, media, O_MEDIA);
    object *c = media_call(m), *r = c ? find(c->recording, O_RECORDING, m->stack) : NULL;
    media_state *x = mx(m);
    (void)s;
    int k = x->siprec_len[0] ? 0 : 1;
    *far_end = (uint32_t)k;
    fill_packet(packet, x->siprec[k], r ? x->siprec_len[k] : 0, r ? r->target : NULL);
    x->siprec_len[k] = 0;
    return done(OK);
}

/* The stream is as the call negotiated it: SRTP asked for (1 SDES, 2 DTLS-SRTP) with the
 * stack's first suite. No packet is actually encrypted: none is sent. */
EXPORT int telvario_media_encryption_count(uint64_t media, size_t *count)
{
    OWN(m, s, media, O_MEDIA);
    (void)s, (void)m;
    *count = 1;
    return done(OK);
}

EXPORT int telvario_media_encryption_at(uint64_t media, size_t index, tv_stream_encryption *out)
{
    SIZED(out, "telvario_stream_encryption_t");
    OWN(m, s, media, O_MEDIA);
    if (index != 0)
        return done(fail(NOT_FOUND, "no stream at index %zu", index));
    object *c = media_call(m);
    uint32_t srtp = c ? c->srtp : 0;
    out->media = 0, out->encrypted = srtp != 0, out->key_exchange = srtp <= 2 ? srtp : 0;
    out->suite = srtp ? st(s)->suites[0] : 0, out->authenticated = srtp != 0, out->awaiting_keys = 0;
    return done(OK);
}

/* Real-time text: what is sent waits for poll_text; what is received is taken and counted. */
EXPORT int telvario_media_send_text(uint64_t media, const char *text, size_t text_len)
{
    OWN(m, s, media, O_MEDIA);
    (void)s;
    media_state *x = mx(m);
    if (!media_call(m))
        return done(fail(INVALID_STATE, "the call of media %llu has ended", (unsigned long long)media));
    if (x->text_len + text_len > sizeof x->text)
        return done(fail(BUSY, "%zu bytes of text wait to be sent already", x->text_len));
    memcpy(x->text + x->text_len, text, text_len);
    x->text_len += text_len;
    return done(OK);
}

EXPORT int telvario_media_poll_text(uint64_t media, uint64_t now_ms, tv_media_packet *packet)
{
    (void)now_ms;
    SIZED(packet, "telvario_media_packet_t");
    OWN(m, s, media, O_MEDIA);
    (void)s;
    media_state *x = mx(m);
    fill_packet(packet, x->text, x->text_len, x->text_len ? x->remote : NULL);
    memmove(x->text, x->text + packet->len, x->text_len - packet->len);
    x->text_len -= packet->len;
    return done(OK);
}

EXPORT int telvario_media_receive_text(uint64_t media, const uint8_t *data, size_t len, const char *from, size_t from_len, uint64_t now_ms,
                                       uint32_t *taken)
{
    (void)data, (void)from, (void)from_len, (void)now_ms;
    OWN(m, s, media, O_MEDIA);
    (void)s;
    *taken = media_call(m) ? (uint32_t)len : 0;
    mx(m)->text_taken += *taken;
    return done(OK);
}

/* ---- audio devices: one device with a microphone and a stereo speaker ----
 * direction 0 is the input (microphone), 1 the output (speaker); gains are in percent, 100
 * leaving the samples as they are. Levels are the peaks of the last frame captured or played. */

static const char device_name[] = "Stand-in audio device";

EXPORT int telvario_audio_device_count(uint64_t stack, size_t *count)
{
    pthread_mutex_lock(&lock);
    if (!find(stack, O_STACK, 0))
        return done(fail(INVALID_HANDLE, "no stack %llu", (unsigned long long)stack));
    *count = 1;
    return done(OK);
}

EXPORT int telvario_audio_refresh(uint64_t stack, size_t *count) { return telvario_audio_device_count(stack, count); }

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

/* role: 0 recording and UI, 1 playback and UI, 2 alert; the one device has id 0. */
EXPORT int telvario_audio_select(uint64_t stack, uint32_t role, uint32_t device)
{
    if (role > 2)
        return fail(INVALID_ARGUMENT, "audio role %u is unknown", role);
    STACK(s);
    if (device != 0)
        return done(fail(NOT_FOUND, "no audio device %u", device));
    st(s)->selected[role] = device;
    return done(OK);
}

EXPORT int telvario_audio_selection(uint64_t stack, uint32_t role, uint32_t *selected, uint32_t *running)
{
    if (role > 2)
        return fail(INVALID_ARGUMENT, "audio role %u is unknown", role);
    STACK(s);
    *selected = st(s)->selected[role], *running = st(s)->active;
    return done(OK);
}

#define DIRECTION(direction) do { if ((direction) > 1) return fail(INVALID_ARGUMENT, "audio direction %u is unknown", (direction)); } while (0)

EXPORT int telvario_audio_set_gain(uint64_t stack, uint32_t direction, uint32_t gain)
{
    DIRECTION(direction);
    STACK(s);
    st(s)->gain[direction] = gain;
    return done(OK);
}

EXPORT int telvario_audio_gain(uint64_t stack, uint32_t direction, uint32_t *gain)
{
    DIRECTION(direction);
    STACK(s);
    *gain = st(s)->gain[direction];
    return done(OK);
}

EXPORT int telvario_audio_set_muted(uint64_t stack, uint32_t direction, uint32_t muted)
{
    DIRECTION(direction);
    STACK(s);
    st(s)->muted[direction] = muted != 0;
    return done(OK);
}

EXPORT int telvario_audio_muted(uint64_t stack, uint32_t direction, uint32_t *muted)
{
    DIRECTION(direction);
    STACK(s);
    *muted = st(s)->muted[direction];
    return done(OK);
}

EXPORT int telvario_audio_level(uint64_t stack, uint32_t direction, uint32_t *peak)
{
    DIRECTION(direction);
    STACK(s);
    *peak = st(s)->muted[direction] ? 0 : st(s)->peak[direction];
    return done(OK);
}

EXPORT int telvario_audio_activate(uint64_t stack)
{
    STACK(s);
    st(s)->active = 1;
    return done(OK);
}

EXPORT int telvario_audio_deactivate(uint64_t stack)
{
    STACK(s);
    st(s)->active = 0, st(s)->ringing = 0;
    return done(OK);
}

EXPORT int telvario_audio_ring(uint64_t stack, const int16_t *samples, size_t sample_count, uint32_t sample_rate_hz, uint32_t looped)
{
    (void)samples, (void)looped;
    if (sample_count == 0 || sample_rate_hz == 0)
        return fail(INVALID_ARGUMENT, "the ring tone has no samples or no rate");
    STACK(s);
    st(s)->ringing = 1;
    return done(OK);
}

EXPORT int telvario_audio_stop_ringing(uint64_t stack)
{
    STACK(s);
    st(s)->ringing = 0;
    return done(OK);
}

EXPORT int telvario_audio_info(uint64_t stack, tv_audio_info *out)
{
    SIZED(out, "telvario_audio_info_t");
    STACK(s);
    out->sample_rate_hz = 48000, out->frame_ms = 20;
    out->input_device = st(s)->selected[0], out->output_device = st(s)->selected[1], out->active = st(s)->active;
    return done(OK);
}

EXPORT int telvario_audio_set_system_echo_cancellation(uint64_t stack, uint32_t on)
{
    STACK(s);
    st(s)->echo_cancellation = on != 0;
    return done(OK);
}

/* The same per call, on top of the device's. */
static int audio_call(uint64_t stack, uint64_t call, uint32_t direction, object **c)
{
    DIRECTION(direction);
    object *s;
    return live_call(stack, call, 0, &s, c);
}

EXPORT int telvario_audio_call_set_gain(uint64_t stack, uint64_t call, uint32_t direction, uint32_t gain)
{
    object *c;
    int status = audio_call(stack, call, direction, &c);
    if (status)
        return status;
    c->gain[direction] = gain;
    return done(OK);
}

EXPORT int telvario_audio_call_gain(uint64_t stack, uint64_t call, uint32_t direction, uint32_t *gain)
{
    object *c;
    int status = audio_call(stack, call, direction, &c);
    if (status)
        return status;
    *gain = c->gain[direction];
    return done(OK);
}

EXPORT int telvario_audio_call_set_muted(uint64_t stack, uint64_t call, uint32_t direction, uint32_t muted)
{
    object *c;
    int status = audio_call(stack, call, direction, &c);
    if (status)
        return status;
    c->muted[direction] = muted != 0;
    return done(OK);
}

EXPORT int telvario_audio_call_muted(uint64_t stack, uint64_t call, uint32_t direction, uint32_t *muted)
{
    object *c;
    int status = audio_call(stack, call, direction, &c);
    if (status)
        return status;
    *muted = c->muted[direction];
    return done(OK);
}

EXPORT int telvario_audio_call_level(uint64_t stack, uint64_t call, uint32_t direction, uint32_t *peak)
{
    object *c;
    int status = audio_call(stack, call, direction, &c);
    if (status)
        return status;
    *peak = c->muted[direction] ? 0 : c->peak[direction];
    return done(OK);
}

/* ---- local conference: calls of one stack mixed here ----
 * Members are named by their call's handle. Each tick takes what each member's media received
 * (at its input gain, unless muted), hands the speaker everyone, and leaves for each member the
 * microphone with the others (at its output gain, unless muted) for poll_transmit. A member is
 * talking when its frame peaks above 300. */

static conference_state *cx(object *f) { return f->x; }

static void conference_drop(object *f, uint64_t call)
{
    conference_state *x = cx(f);
    for (size_t i = 0; i < x->count; i++)
        if (x->m[i].call == call) {
            x->m[i] = x->m[--x->count];
            return;
        }
}

static int member_index(object *f, uint64_t call)
{
    for (size_t i = 0; i < cx(f)->count; i++)
        if (cx(f)->m[i].call == call)
            return (int)i;
    return fail(NOT_FOUND, "call %llu is not a member of local conference %llu", (unsigned long long)call, (unsigned long long)f->handle), -1;
}

EXPORT int telvario_local_conference_create(uint64_t stack, const tv_local_conference_config *config, uint64_t *conference)
{
    SIZED(config, "telvario_local_conference_config_t");
    uint32_t rate = config->sample_rate_hz ? config->sample_rate_hz : 8000, frame_ms = config->frame_ms ? config->frame_ms : 20;
    if ((uint64_t)rate * frame_ms / 1000 > FRAME_MAX)
        return fail(INVALID_ARGUMENT, "a frame of %u ms at %u Hz is longer than %u samples", frame_ms, rate, FRAME_MAX);
    STACK(s);
    object *f = add(O_CONFERENCE, stack);
    if (!f)
        return done(fail(BUSY, "no free handle"));
    f->x = calloc(1, sizeof(conference_state));
    cx(f)->rate = rate, cx(f)->frame_ms = frame_ms;
    *conference = f->handle;
    return done(OK);
}

EXPORT int telvario_local_conference_destroy(uint64_t conference)
{
    OWN(f, s, conference, O_CONFERENCE);
    (void)s;
    forget(f);
    return done(OK);
}

EXPORT int telvario_local_conference_add(uint64_t conference, uint64_t call)
{
    OWN(f, s, conference, O_CONFERENCE);
    conference_state *x = cx(f);
    if (!find(call, O_CALL, f->stack))
        return done(fail(INVALID_HANDLE, "no call %llu on stack %llu", (unsigned long long)call, (unsigned long long)f->stack));
    for (size_t i = 0; i < x->count; i++)
        if (x->m[i].call == call)
            return done(fail(INVALID_STATE, "call %llu is a member already", (unsigned long long)call));
    if (x->count == MEMBERS_MAX)
        return done(fail(BUSY, "local conference %llu has %d members already", (unsigned long long)conference, MEMBERS_MAX));
    memset(&x->m[x->count], 0, sizeof x->m[0]);
    x->m[x->count].call = call;
    x->m[x->count].gain[0] = x->m[x->count].gain[1] = 100;
    x->count++;
    (void)s;
    return done(OK);
}

EXPORT int telvario_local_conference_remove(uint64_t conference, uint64_t call)
{
    OWN(f, s, conference, O_CONFERENCE);
    (void)s;
    if (member_index(f, call) < 0)
        return done(NOT_FOUND);
    conference_drop(f, call);
    return done(OK);
}

EXPORT int telvario_local_conference_set_muted(uint64_t conference, uint64_t member, uint32_t direction, uint32_t muted)
{
    DIRECTION(direction);
    OWN(f, s, conference, O_CONFERENCE);
    (void)s;
    int i = member_index(f, member);
    if (i < 0)
        return done(NOT_FOUND);
    cx(f)->m[i].muted[direction] = muted != 0;
    return done(OK);
}

EXPORT int telvario_local_conference_set_gain(uint64_t conference, uint64_t member, uint32_t direction, uint32_t gain)
{
    DIRECTION(direction);
    OWN(f, s, conference, O_CONFERENCE);
    (void)s;
    int i = member_index(f, member);
    if (i < 0)
        return done(NOT_FOUND);
    cx(f)->m[i].gain[direction] = gain;
    return done(OK);
}

EXPORT int telvario_local_conference_info(uint64_t conference, tv_local_conference_info *out)
{
    SIZED(out, "telvario_local_conference_info_t");
    OWN(f, s, conference, O_CONFERENCE);
    (void)s;
    out->members = cx(f)->count, out->sample_rate_hz = cx(f)->rate, out->frame_ms = cx(f)->frame_ms;
    out->recording = cx(f)->rec.f != NULL;
    return done(OK);
}

EXPORT int telvario_local_conference_member_at(uint64_t conference, size_t index, tv_local_conference_member *out)
{
    SIZED(out, "telvario_local_conference_member_t");
    OWN(f, s, conference, O_CONFERENCE);
    (void)s;
    if (index >= cx(f)->count)
        return done(fail(NOT_FOUND, "no member at index %zu; there are %zu", index, cx(f)->count));
    out->member = cx(f)->m[index].call, out->talking = cx(f)->m[index].talking;
    out->muted_input = cx(f)->m[index].muted[0], out->muted_output = cx(f)->m[index].muted[1];
    out->gain_input = cx(f)->m[index].gain[0], out->gain_output = cx(f)->m[index].gain[1];
    return done(OK);
}

EXPORT int telvario_local_conference_talker_at(uint64_t conference, size_t index, uint64_t *member)
{
    OWN(f, s, conference, O_CONFERENCE);
    (void)s;
    if (index >= cx(f)->talker_count)
        return done(fail(NOT_FOUND, "no talker at index %zu; there are %zu", index, cx(f)->talker_count));
    *member = cx(f)->talkers[index];
    return done(OK);
}

EXPORT int telvario_local_conference_tick(uint64_t conference, uint64_t now_ms, const int16_t *mic, size_t mic_count, int16_t *speaker,
                                          size_t capacity, size_t *written)
{
    (void)now_ms;
    OWN(f, s, conference, O_CONFERENCE);
    (void)s;
    conference_state *x = cx(f);
    size_t n = x->rate * x->frame_ms / 1000;
    int16_t in[MEMBERS_MAX][FRAME_MAX];
    int32_t all[FRAME_MAX] = { 0 };
    x->talker_count = 0;
    for (size_t k = 0; k < x->count; k++) {
        object *m = media_of(x->m[k].call);
        size_t got = m ? mx(m)->rx_len / 2 : 0;
        got = got < n ? got : n;
        memset(in[k], 0, n * 2);
        if (got)
            memcpy(in[k], mx(m)->rx, got * 2), mx(m)->rx_len = 0;
        x->m[k].talking = apply_gain(in[k], n, x->m[k].gain[0], x->m[k].muted[0]) > 300;
        if (x->m[k].talking)
            x->talkers[x->talker_count++] = x->m[k].call;
        for (size_t i = 0; i < n; i++)
            all[i] += in[k][i];
    }
    int16_t heard[FRAME_MAX], said[FRAME_MAX];
    for (size_t i = 0; i < n; i++)
        heard[i] = clamp16(all[i]), said[i] = i < mic_count ? mic[i] : 0;
    for (size_t k = 0; k < x->count; k++) {
        for (size_t i = 0; i < n; i++)
            x->m[k].out[i] = clamp16(said[i] + all[i] - in[k][i]);
        apply_gain(x->m[k].out, n, x->m[k].gain[1], x->m[k].muted[1]);
        x->m[k].out_len = n;
    }
    rec_write(&x->rec, said, heard, n);
    *written = n < capacity ? n : capacity;
    memcpy(speaker, heard, *written * 2);
    return done(OK);
}

/* Hands out the frames the last tick left, one member a call; call is zero when none is left. */
EXPORT int telvario_local_conference_poll_transmit(uint64_t conference, uint64_t *call, tv_media_packet *packet)
{
    SIZED(packet, "telvario_media_packet_t");
    OWN(f, s, conference, O_CONFERENCE);
    (void)s;
    conference_state *x = cx(f);
    *call = 0;
    fill_packet(packet, NULL, 0, NULL);
    for (size_t k = 0; k < x->count; k++)
        if (x->m[k].out_len) {
            object *m = media_of(x->m[k].call);
            *call = x->m[k].call;
            fill_packet(packet, x->m[k].out, x->m[k].out_len * 2, m ? mx(m)->remote : NULL);
            x->m[k].out_len = 0;
            break;
        }
    return done(OK);
}

/* Records the microphone with everyone heard to a WAV file. */
EXPORT int telvario_local_conference_record_start(uint64_t conference, const char *path, size_t path_len, const tv_recording_options *options)
{
    OWN(f, s, conference, O_CONFERENCE);
    (void)s;
    uint32_t rate, channels;
    int status = rec_options(options, cx(f)->rate, &rate, &channels);
    return done(status ? status : rec_open(&cx(f)->rec, path, path_len, rate, channels));
}

EXPORT int telvario_local_conference_record_stop(uint64_t conference)
{
    OWN(f, s, conference, O_CONFERENCE);
    (void)s;
    if (!cx(f)->rec.f)
        return done(fail(INVALID_STATE, "local conference %llu is not recording", (unsigned long long)conference));
    rec_close(&cx(f)->rec);
    return done(OK);
}

/* ---- transports, STUN, TURN and the network ----
 * The host carries every byte: what it received is handed in, accepted and counted (after the
 * message hook, which may drop or replace it). The stand-in queues nothing to send, so the poll
 * calls hand out empty records. A transport that fails or closes, a lost interface or lost name
 * resolution leave each account retrying; a network change to a usable network, a resume or a
 * cold start register each account anew. */

static transport *transport_of(object *s, uint32_t id, int add_it)
{
    transport *free_slot = NULL;
    for (int i = 0; i < 8; i++) {
        transport *t = &st(s)->transports[i];
        if (t->id == id && id)
            return t;
        if (!t->id && !free_slot)
            free_slot = t;
    }
    if (add_it && free_slot)
        memset(free_slot, 0, sizeof *free_slot), free_slot->id = id;
    return add_it ? free_slot : NULL;
}

static void empty_transmit(tv_transmit *t) { t->len = 0, t->destination_len = 0, t->source_len = 0, t->transport = 0, t->protocol = 0; }

EXPORT int telvario_stack_poll_transmit(uint64_t stack, tv_transmit *transmit)
{
    SIZED(transmit, "telvario_transmit_t");
    STACK(s);
    (void)s;
    empty_transmit(transmit);
    return done(OK);
}

EXPORT int telvario_stack_poll_stun(uint64_t stack, tv_transmit *transmit)
{
    SIZED(transmit, "telvario_transmit_t");
    STACK(s);
    (void)s;
    empty_transmit(transmit);
    return done(OK);
}

/* Takes received bytes through the hook; returns with the lock held, or released on failure. */
static int take_received(uint64_t stack, object **s, uint32_t transport_id, tv_text from, const uint8_t *data, size_t len, int counter)
{
    int status = lock_stack(stack, s);
    if (status)
        return status;
    transport *t = transport_of(*s, transport_id, 0);
    if (t && !t->open)
        return done(fail(INVALID_STATE, "transport %u is closed", transport_id));
    uint32_t verdict = run_hook(s, stack, 2, transport_id, from, &data, &len);
    if (!*s)
        return done(fail(INVALID_HANDLE, "no stack %llu", (unsigned long long)stack));
    if (verdict == HOOK_DROP)
        st(*s)->counts[N_HOOK_DROPPED]++;
    else
        st(*s)->counts[counter]++, st(*s)->counts[counter + 1] += len;
    free(hook_replacement);
    hook_replacement = NULL;
    return OK;
}

EXPORT int telvario_stack_receive_datagram(uint64_t stack, uint32_t transport_id, const uint8_t *data, size_t len, const char *from,
                                           size_t from_len, const char *to, size_t to_len, uint64_t now_ms)
{
    (void)to, (void)to_len, (void)now_ms;
    object *s;
    int status = take_received(stack, &s, transport_id, (tv_text){ from, from_len }, data, len, N_DATAGRAMS);
    return status ? status : done(OK);
}

EXPORT int telvario_stack_receive_stream(uint64_t stack, uint32_t transport_id, const uint8_t *data, size_t len, uint64_t now_ms)
{
    (void)now_ms;
    object *s;
    int status = take_received(stack, &s, transport_id, (tv_text){ NULL, 0 }, data, len, N_STREAM_CHUNKS);
    return status ? status : done(OK);
}

/* accepted: 1 when the transport is taken, 0 when eight are bound already. */
EXPORT int telvario_stack_transport_bind(uint64_t stack, uint32_t transport_id, uint32_t protocol, const char *local, size_t local_len,
                                         const char *remote, size_t remote_len, uint64_t now_ms, uint32_t *accepted)
{
    (void)now_ms;
    if (local_len == 0)
        return fail(INVALID_ARGUMENT, "no local address");
    STACK(s);
    transport *t = transport_of(s, transport_id, 1);
    *accepted = t != NULL;
    if (t) {
        t->protocol = protocol, t->open = 1;
        set_field(t->local, ADDRESS_MAX, local, local_len), set_field(t->remote, ADDRESS_MAX, remote, remote_len);
    }
    return done(OK);
}

static int transport_down(uint64_t stack, uint32_t transport_id, int failed)
{
    STACK(s);
    transport *t = transport_of(s, transport_id, 0);
    if (t)
        t->open = 0;
    if (failed)
        st(s)->counts[N_TRANSPORT_FAILURES]++;
    reregister_all(s, 0, FAILURE_TRANSPORT);
    return done(OK);
}

EXPORT int telvario_stack_transport_failed(uint64_t stack, uint32_t transport_id, uint32_t error, uint64_t now_ms)
{
    (void)error, (void)now_ms;
    return transport_down(stack, transport_id, 1);
}

EXPORT int telvario_stack_transport_failed_with(uint64_t stack, const tv_transport_failure *failure, uint64_t now_ms)
{
    (void)now_ms;
    SIZED(failure, "telvario_transport_failure_t");
    return transport_down(stack, failure->transport, 1);
}

EXPORT int telvario_stack_stream_closed(uint64_t stack, uint32_t transport_id, uint64_t now_ms)
{
    (void)now_ms;
    return transport_down(stack, transport_id, 0);
}

EXPORT int telvario_stack_stream_opening(uint64_t stack, const tv_stream_opening *opening)
{
    SIZED(opening, "telvario_stream_opening_t");
    if (text_empty(opening->destination))
        return fail(INVALID_ARGUMENT, "the stream has no destination");
    STACK(s);
    transport *t = transport_of(s, opening->transport, 1);
    if (!t)
        return done(fail(BUSY, "eight transports are bound already"));
    t->protocol = opening->protocol, t->open = 1;
    set_field(t->remote, ADDRESS_MAX, opening->destination.ptr, opening->destination.len);
    return done(OK);
}

EXPORT int telvario_stack_stun_servers(uint64_t stack, const char *servers, size_t servers_len, uint64_t now_ms)
{
    (void)now_ms;
    STACK(s);
    set_field(st(s)->stun, sizeof st(s)->stun, servers, servers_len);
    return done(OK);
}

/* A set of addresses (NAT mappings, TURN sockets) of eight at most. */
static int address_set(char set[8][ADDRESS_MAX], const char *address, size_t len, int add_it)
{
    char key[ADDRESS_MAX];
    set_field(key, ADDRESS_MAX, address, len);
    for (int i = 0; i < 8; i++)
        if (!strcmp(set[i], key) && key[0]) {
            if (!add_it)
                set[i][0] = 0;
            return OK;
        }
    for (int i = 0; add_it && i < 8; i++)
        if (!set[i][0]) {
            strcpy(set[i], key);
            return OK;
        }
    return add_it ? fail(BUSY, "eight addresses are kept already") : fail(NOT_FOUND, "%s is not known", key);
}

EXPORT int telvario_stack_nat_map(uint64_t stack, const char *local, size_t local_len, uint64_t now_ms)
{
    (void)now_ms;
    if (local_len == 0)
        return fail(INVALID_ARGUMENT, "no local address");
    STACK(s);
    return done(address_set(st(s)->nat, local, local_len, 1));
}

EXPORT int telvario_stack_nat_unmap(uint64_t stack, const char *local, size_t local_len, uint64_t now_ms)
{
    (void)now_ms;
    STACK(s);
    return done(address_set(st(s)->nat, local, local_len, 0));
}

/* Only a STUN message is taken: 20 bytes of header or more, with the magic cookie. */
EXPORT int telvario_stack_receive_stun(uint64_t stack, const uint8_t *data, size_t len, const char *from, size_t from_len, const char *to,
                                       size_t to_len, uint64_t now_ms)
{
    (void)from, (void)from_len, (void)to, (void)to_len, (void)now_ms;
    if (len < 20 || (data[0] & 0xC0) || data[4] != 0x21 || data[5] != 0x12 || data[6] != 0xA4 || data[7] != 0x42)
        return fail(INVALID_ARGUMENT, "%zu bytes that are not a STUN message", len);
    STACK(s);
    st(s)->counts[N_STUN]++;
    return done(OK);
}

EXPORT int telvario_stack_turn_connected(uint64_t stack, const char *local, size_t local_len, uint64_t now_ms)
{
    (void)now_ms;
    if (local_len == 0)
        return fail(INVALID_ARGUMENT, "no local address");
    STACK(s);
    return done(address_set(st(s)->turn, local, local_len, 1));
}

EXPORT int telvario_stack_turn_receive(uint64_t stack, const char *local, size_t local_len, const uint8_t *data, size_t len, uint64_t now_ms)
{
    (void)data, (void)len, (void)now_ms;
    STACK(s);
    char key[ADDRESS_MAX];
    set_field(key, ADDRESS_MAX, local, local_len);
    for (int i = 0; i < 8; i++)
        if (key[0] && !strcmp(st(s)->turn[i], key)) {
            st(s)->counts[N_TURN]++;
            return done(OK);
        }
    return done(fail(NOT_FOUND, "no TURN socket %s is connected", key));
}

EXPORT int telvario_stack_turn_closed(uint64_t stack, const char *local, size_t local_len, uint64_t now_ms)
{
    (void)now_ms;
    STACK(s);
    return done(address_set(st(s)->turn, local, local_len, 0));
}

EXPORT int telvario_stack_suspending(uint64_t stack, uint64_t now_ms, tv_suspending *out)
{
    (void)now_ms;
    SIZED(out, "telvario_suspending_t");
    STACK(s);
    st(s)->suspended = 1;
    out->unverified = 0;
    for (int i = 0; i < MAX_OBJECTS; i++)
        out->unverified += objects[i].handle && objects[i].kind == O_ACCOUNT && objects[i].stack == stack && objects[i].state != REG_REGISTERED;
    out->subscriptions = count_of(stack, O_SUBSCRIPTION), out->calls = count_of(stack, O_CALL);
    return done(OK);
}

EXPORT int telvario_stack_resumed(uint64_t stack, uint64_t now_ms)
{
    (void)now_ms;
    STACK(s);
    st(s)->suspended = 0;
    reregister_all(s, st(s)->link && st(s)->resolves, FAILURE_TRANSPORT);
    return done(OK);
}

/* recovery bits: 0x1 the accounts registered anew, 0x2 the answered calls re-INVITEd to the new
 * address (each reported as call media); zero when the new network is not usable. */
EXPORT int telvario_stack_network_changed(uint64_t stack, uint32_t from_link, const char *from_address, size_t from_address_len,
                                          const char *from_interface, size_t from_interface_len, uint32_t from_resolves, uint32_t to_link,
                                          const char *to_address, size_t to_address_len, const char *to_interface, size_t to_interface_len,
                                          uint32_t to_resolves, uint64_t now_ms, uint32_t *recovery)
{
    (void)from_link, (void)from_address, (void)from_address_len, (void)from_interface, (void)from_interface_len, (void)from_resolves, (void)now_ms;
    STACK(s);
    stack_state *x = st(s);
    x->link = to_link, x->resolves = to_resolves;
    set_field(x->address, ADDRESS_MAX, to_address, to_address_len);
    set_field(x->interface, ADDRESS_MAX, to_interface, to_interface_len);
    x->counts[N_NETWORK_CHANGES]++;
    int usable = to_link != 0 && to_resolves != 0;
    *recovery = reregister_all(s, usable, FAILURE_TRANSPORT) && usable ? 0x1 : 0;
    for (int i = 0; usable && i < MAX_OBJECTS; i++)
        if (objects[i].handle && objects[i].kind == O_CALL && objects[i].stack == stack && objects[i].state == CALL_CONFIRMED)
            call_event(s, &objects[i], EV_CALL_MEDIA, 200, 0, 0, NULL), *recovery |= 0x2;
    return done(OK);
}

EXPORT int telvario_stack_interface_lost(uint64_t stack, uint64_t now_ms)
{
    (void)now_ms;
    STACK(s);
    st(s)->link = 0, st(s)->address[0] = 0, st(s)->interface[0] = 0;
    reregister_all(s, 0, FAILURE_TRANSPORT);
    return done(OK);
}

EXPORT int telvario_stack_name_resolution_lost(uint64_t stack, uint64_t now_ms)
{
    (void)now_ms;
    STACK(s);
    st(s)->resolves = 0;
    reregister_all(s, 0, FAILURE_TRANSIENT);
    return done(OK);
}

EXPORT int telvario_stack_cold_start(uint64_t stack, uint64_t now_ms)
{
    (void)now_ms;
    STACK(s);
    st(s)->link = 1, st(s)->resolves = 1, st(s)->suspended = 0;
    reregister_all(s, 1, FAILURE_NONE);
    return done(OK);
}

/* The host resolved the name a dialog (call, subscription or account) waits on; a call that is
 * still being placed and got no address ends with 503. */
EXPORT int telvario_stack_resolved(uint64_t stack, uint64_t dialog, const char *addresses, size_t addresses_len, uint32_t protocol)
{
    (void)addresses, (void)protocol;
    STACK(s);
    object *d = find(dialog, O_CALL, stack);
    if (!d && !find(dialog, O_SUBSCRIPTION, stack) && !find(dialog, O_ACCOUNT, stack))
        return done(fail(INVALID_HANDLE, "no dialog %llu on stack %llu", (unsigned long long)dialog, (unsigned long long)stack));
    if (d && addresses_len == 0 && d->state == CALL_CALLING)
        end_call(s, d, 503, 503, 34, "Service Unavailable");
    return done(OK);
}

/* A network test is numbered and recorded in the state text; it names an account and echo call
 * of the stack, or none. */
EXPORT int telvario_stack_network_test(uint64_t stack, const tv_network_test_config *config, uint64_t now_ms, uint32_t *test)
{
    (void)now_ms;
    SIZED(config, "telvario_network_test_config_t");
    STACK(s);
    if ((config->account && !find(config->account, O_ACCOUNT, stack)) || (config->echo_call && !find(config->echo_call, O_CALL, stack)))
        return done(fail(INVALID_HANDLE, "the test names an account or call that stack %llu does not have", (unsigned long long)stack));
    *test = ++st(s)->tests;
    return done(OK);
}

/* The engine's own network: started, it drives the stack's timers on each run. */
EXPORT int telvario_network_start(uint64_t stack, const tv_network_config *config, uint64_t now_ms)
{
    (void)now_ms;
    SIZED(config, "telvario_network_config_t");
    STACK(s);
    if (st(s)->network_running)
        return done(fail(INVALID_STATE, "the network of stack %llu runs already", (unsigned long long)stack));
    st(s)->network_running = 1;
    return done(OK);
}

EXPORT int telvario_network_run(uint64_t stack, uint64_t now_ms, uint32_t wait_ms)
{
    (void)wait_ms;
    STACK(s);
    if (!st(s)->network_running)
        return done(fail(INVALID_STATE, "the network of stack %llu is not started", (unsigned long long)stack));
    advance_calls(s, now_ms);
    return done(OK);
}

EXPORT int telvario_network_stop(uint64_t stack)
{
    STACK(s);
    if (!st(s)->network_running)
        return done(fail(INVALID_STATE, "the network of stack %llu is not started", (unsigned long long)stack));
    st(s)->network_running = 0;
    return done(OK);
}

/* ---- addresses ----
 * Address texts are "host:port", with IPv6 hosts in brackets. */

/* Splits "host:port" / "[v6]:port" / "host"; returns 0 when the text is no address. */
static int split_address(const char *text, size_t len, char *host, size_t host_size, unsigned *port)
{
    char buf[ADDRESS_MAX * 2];
    set_field(buf, sizeof buf, text, len);
    char *colon = buf[0] == '[' ? strstr(buf, "]:") : strrchr(buf, ':');
    *port = 0;
    if (colon && (buf[0] == '[' || strchr(buf, ':') == colon)) {
        *port = (unsigned)strtoul(colon + (buf[0] == '[' ? 2 : 1), NULL, 10);
        *colon = 0;
    }
    host_of(buf, host, host_size);
    return host[0] != 0;
}

/* The address to advertise in Contact and Via: the bound one, or, when bound to every interface,
 * the local address a datagram toward the peer would leave from (the socket is connected, not
 * written to), with the bound port. */
EXPORT int telvario_advertised_address(const char *bound, size_t bound_len, const char *peer, size_t peer_len, char *buffer, size_t capacity,
                                       size_t *needed)
{
    char host[ADDRESS_MAX], peer_host[ADDRESS_MAX], out[ADDRESS_MAX + 8];
    unsigned port, peer_port;
    if (!split_address(bound, bound_len, host, sizeof host, &port))
        return fail(INVALID_ARGUMENT, "'%.*s' is no address", (int)bound_len, bound ? bound : "");
    if (strcmp(host, "0.0.0.0") && strcmp(host, "::"))
        return put_text(bound, bound_len, buffer, capacity, needed);
    if (!split_address(peer, peer_len, peer_host, sizeof peer_host, &peer_port))
        return fail(INVALID_ARGUMENT, "'%.*s' is no peer address", (int)peer_len, peer ? peer : "");
    char service[12];
    snprintf(service, sizeof service, "%u", peer_port ? peer_port : 5060);
    struct addrinfo hints = { .ai_flags = AI_NUMERICHOST | AI_NUMERICSERV, .ai_socktype = SOCK_DGRAM }, *to;
    if (getaddrinfo(peer_host, service, &hints, &to))
        return fail(INVALID_ARGUMENT, "'%s' is no IP address", peer_host);
    struct sockaddr_storage local;
    socklen_t local_len = sizeof local;
    int fd = socket(to->ai_family, SOCK_DGRAM, 0);
    int found = fd >= 0 && !connect(fd, to->ai_addr, to->ai_addrlen) && !getsockname(fd, (struct sockaddr *)&local, &local_len);
    if (fd >= 0)
        close(fd);
    freeaddrinfo(to);
    if (!found || getnameinfo((struct sockaddr *)&local, local_len, host, sizeof host, NULL, 0, NI_NUMERICHOST))
        return fail(NOT_FOUND, "no route toward %s", peer_host);
    snprintf(out, sizeof out, strchr(host, ':') ? "[%s]:%u" : "%s:%u", host, port);
    return put_text(out, strlen(out), buffer, capacity, needed);
}

/* Locates a SIP server (RFC 3263, plainly): the URI's host with its port (5060, 5061 for sips
 * or TLS); a name is resolved by the system's resolver. The addresses are joined by commas. */
EXPORT int telvario_network_locate(const tv_network_config *config, const char *server_uri, size_t server_uri_len, uint32_t protocol,
                                   char *buffer, size_t capacity, size_t *needed)
{
    SIZED(config, "telvario_network_config_t");
    char uri[256], host[ADDRESS_MAX], service[12];
    unsigned port;
    set_field(uri, sizeof uri, server_uri, server_uri_len);
    int secure = !strncasecmp(uri, "sips:", 5);
    char *at = strchr(uri, '@'), *start = at ? at + 1 : uri + (secure ? 5 : !strncasecmp(uri, "sip:", 4) ? 4 : 0);
    start[strcspn(start, ";?>")] = 0;
    if (!split_address(start, strlen(start), host, sizeof host, &port))
        return fail(INVALID_ARGUMENT, "'%s' names no server", uri);
    snprintf(service, sizeof service, "%u", port ? port : secure || protocol == 2 ? 5061 : 5060);
    struct addrinfo hints = { .ai_socktype = protocol ? SOCK_STREAM : SOCK_DGRAM }, *list;
    if (getaddrinfo(host, service, &hints, &list))
        return fail(NOT_FOUND, "%s does not resolve", host);
    text_builder b = { 0 };
    for (struct addrinfo *a = list; a; a = a->ai_next) {
        char ip[ADDRESS_MAX];
        if (!getnameinfo(a->ai_addr, a->ai_addrlen, ip, sizeof ip, NULL, 0, NI_NUMERICHOST))
            add_text(&b, strchr(ip, ':') ? "%s[%s]:%s" : "%s%s:%s", b.len ? "," : "", ip, service);
    }
    freeaddrinfo(list);
    return put_built(&b, buffer, capacity, needed);
}

/* ---- network media: a media socket of the engine's own network, tied to a call's media ---- */

static object *network_media(uint64_t stack, const char *address, size_t len)
{
    for (int i = 0; i < MAX_OBJECTS; i++)
        if (objects[i].handle && objects[i].kind == O_NETWORK_MEDIA && objects[i].stack == stack && same(objects[i].target, address, len))
            return &objects[i];
    return NULL;
}

/* Opens one on the next free RTP port of the stack's address and hands its address back. */
EXPORT int telvario_network_media_open(uint64_t stack, char *buffer, size_t capacity, size_t *needed)
{
    STACK(s);
    uint32_t port = free_port(st(s));
    if (!port)
        return done(fail(BUSY, "every RTP port from %u to %u is reserved", st(s)->rtp_min, st(s)->rtp_max));
    char host[ADDRESS_MAX], address[ADDRESS_MAX + 8];
    unsigned bound_port;
    if (!split_address(st(s)->address, strlen(st(s)->address), host, sizeof host, &bound_port))
        strcpy(host, "0.0.0.0");
    snprintf(address, sizeof address, strchr(host, ':') ? "[%s]:%u" : "%s:%u", host, port);
    int status = put_text(address, strlen(address), buffer, capacity, needed);
    if (status)
        return done(status);
    object *n = add(O_NETWORK_MEDIA, stack);
    if (!n)
        return done(fail(BUSY, "no free handle"));
    n->target = copy(address, strlen(address)), n->state = port;
    st(s)->ports[st(s)->port_count++] = port;
    return done(OK);
}

EXPORT int telvario_network_media_attach(uint64_t stack, const char *address, size_t address_len, uint64_t call, uint64_t media)
{
    IN_STACK(s, c, call, O_CALL);
    (void)s;
    object *n = network_media(stack, address, address_len), *m = find_any(media, O_MEDIA);
    if (!n)
        return done(fail(NOT_FOUND, "no network media at %.*s", (int)address_len, address));
    if (!m || m->other != c->handle)
        return done(fail(INVALID_HANDLE, "no media %llu of call %llu", (unsigned long long)media, (unsigned long long)call));
    n->other = media, n->account = call;
    return done(OK);
}

/* The captured frame goes out on the network media the call's media is attached to. */
EXPORT int telvario_network_media_capture(uint64_t stack, uint64_t media, uint64_t now_ms, const int16_t *samples, size_t sample_count)
{
    (void)now_ms;
    STACK(s);
    (void)s;
    int attached = 0;
    for (int i = 0; i < MAX_OBJECTS && !attached; i++)
        attached = objects[i].handle && objects[i].kind == O_NETWORK_MEDIA && objects[i].stack == stack && objects[i].other == media;
    pthread_mutex_unlock(&lock);
    if (!attached)
        return fail(NOT_FOUND, "media %llu is attached to no network media of stack %llu", (unsigned long long)media, (unsigned long long)stack);
    return capture(media, samples, sample_count, NULL);
}

EXPORT int telvario_network_media_close(uint64_t stack, const char *address, size_t address_len)
{
    STACK(s);
    object *n = network_media(stack, address, address_len);
    if (!n)
        return done(fail(NOT_FOUND, "no network media at %.*s", (int)address_len, address));
    release_port(st(s), n->state);
    forget(n);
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

/* Header elements: the comma-separated parts of the values of every header of one name, commas
 * inside quotes or angle brackets not counting, blanks and line folds trimmed, empty parts
 * skipped. Returns the count; element want's offset and length are set when there is one. */
static size_t scan_elements(const char *msg, size_t len, const char *name, size_t name_len, size_t want, size_t *offset, size_t *elem_len)
{
    size_t n = 0, o = 0, l = 0, headers = scan_headers(msg, len, name, name_len, (size_t)-1, &o, &l);
    for (size_t h = 0; h < headers; h++) {
        scan_headers(msg, len, name, name_len, h, &o, &l);
        int quoted = 0, angle = 0;
        for (size_t i = o, start = o; i <= o + l; i++) {
            if (i < o + l) {
                char ch = msg[i];
                if (ch == '"' && (i == o || msg[i - 1] != '\\'))
                    quoted = !quoted;
                else if (!quoted && (ch == '<' || ch == '>'))
                    angle = ch == '<';
                if (ch != ',' || quoted || angle)
                    continue;
            }
            size_t a = start, b = i;
            while (a < b && isspace((unsigned char)msg[a]))
                a++;
            while (b > a && isspace((unsigned char)msg[b - 1]))
                b--;
            if (b > a && n++ == want)
                *offset = a, *elem_len = b - a;
            start = i + 1;
        }
    }
    return n;
}

EXPORT int telvario_message_header_element_count(const char *message, size_t message_len, const char *name, size_t name_len, size_t *count)
{
    size_t offset, len;
    if (name_len == 0)
        return fail(INVALID_ARGUMENT, "no header name");
    *count = scan_elements(message, message ? message_len : 0, name, name_len, (size_t)-1, &offset, &len);
    return OK;
}

EXPORT int telvario_message_header_element(const char *message, size_t message_len, const char *name, size_t name_len, size_t index,
                                           size_t *offset, size_t *len)
{
    if (name_len == 0)
        return fail(INVALID_ARGUMENT, "no header name");
    size_t count = scan_elements(message, message ? message_len : 0, name, name_len, index, offset, len);
    if (index >= count)
        return fail(NOT_FOUND, "no %.*s element at index %zu; the message has %zu", (int)name_len, name, index, count);
    return OK;
}

/* ---- ISUP bodies (SIP-I / SIP-T, RFC 3204) ---- */

/* Where the body begins: after the first empty line, or at the end. */
static size_t body_start(const char *msg, size_t len)
{
    for (size_t at = 0; at < len;) {
        size_t end = at;
        while (end < len && msg[end] != '\n')
            end++;
        if ((end > at && msg[end - 1] == '\r' ? end - 1 : end) == at)
            return end < len ? end + 1 : len;
        at = end + 1;
    }
    return len;
}

static size_t find_bytes(const char *hay, size_t from, size_t len, const char *needle, size_t needle_len)
{
    for (size_t i = from; i + needle_len <= len; i++)
        if (!memcmp(hay + i, needle, needle_len))
            return i;
    return len;
}

/* The Content-Type of the header section starting at msg (after its first line). */
static int content_type(const char *msg, size_t len, const char **type, size_t *type_len)
{
    size_t o, l;
    if (!scan_headers(msg, len, "Content-Type", 12, 0, &o, &l) && !scan_headers(msg, len, "c", 1, 0, &o, &l))
        return 0;
    *type = msg + o, *type_len = l;
    return 1;
}

static int type_is(const char *type, size_t len, const char *prefix) { return len >= strlen(prefix) && !strncasecmp(type, prefix, strlen(prefix)); }

/* The application/isup body of a SIP message: the whole body when the message is of that type,
 * else the first part of that type in its multipart body. */
EXPORT int telvario_message_isup(const char *message, size_t message_len, size_t *offset, size_t *len)
{
    const char *type;
    size_t type_len, body = body_start(message, message_len);
    if (!content_type(message, body, &type, &type_len))
        return fail(NOT_FOUND, "the message has no Content-Type");
    if (type_is(type, type_len, "application/isup")) {
        *offset = body, *len = message_len - body;
        return OK;
    }
    size_t b = type_is(type, type_len, "multipart/") ? find_bytes(type, 0, type_len, "boundary=", 9) : type_len;
    if (b == type_len)
        return fail(NOT_FOUND, "the message has no ISUP body");
    char delimiter[80] = "--";
    const char *value = type + b + 9;
    size_t value_len = type_len - b - 9;
    if (value_len && *value == '"')
        value++, value_len = strcspn(value, "\"") < value_len ? strcspn(value, "\"") : value_len - 1;
    else
        value_len = strcspn(value, "; \t") < value_len ? strcspn(value, "; \t") : value_len;
    set_field(delimiter + 2, sizeof delimiter - 2, value, value_len);
    size_t d = strlen(delimiter);
    for (size_t part = find_bytes(message, body, message_len, delimiter, d); part < message_len;) {
        size_t next = find_bytes(message, part + d, message_len, delimiter, d);
        size_t part_body = part + body_start(message + part, next - part);
        size_t end = next;   /* the line break before the next delimiter belongs to it */
        if (end > part_body && message[end - 1] == '\n')
            end--;
        if (end > part_body && message[end - 1] == '\r')
            end--;
        if (content_type(message + part, part_body - part, &type, &type_len) && type_is(type, type_len, "application/isup")) {
            *offset = part_body, *len = end - part_body;
            return OK;
        }
        part = next;
    }
    return fail(NOT_FOUND, "no part of the message is application/isup");
}

/* The parts of an ISUP message (ITU-T Q.763) the stand-in reads: IAM (0x01), ACM (0x06),
 * CON (0x07), ANM (0x09), REL (0x0C), RLC (0x10) and CPG (0x2C); others give their type alone. */
typedef struct { uint8_t type; const uint8_t *fixed, *called, *cause, *optional; size_t called_len, cause_len, optional_len; } isup_parts;

static int isup_split(const uint8_t *b, size_t len, isup_parts *p)
{
    memset(p, 0, sizeof *p);
    if (len == 0)
        return fail(INVALID_ARGUMENT, "the ISUP body is empty");
    p->type = b[0];
    size_t fixed, variables;   /* mandatory fixed octets, mandatory variable parameters */
    switch (b[0]) {
    case 0x01: fixed = 5, variables = 1; break;              /* NCI, FCI (2), calling category, TMR; called number */
    case 0x06: case 0x07: fixed = 2, variables = 0; break;   /* backward call indicators */
    case 0x2C: fixed = 1, variables = 0; break;              /* event information */
    case 0x0C: fixed = 0, variables = 1; break;              /* cause indicators */
    case 0x09: case 0x10: fixed = 0, variables = 0; break;
    default: return OK;
    }
    size_t at = 1 + fixed;
    if (len < at + variables + 1)
        return fail(INVALID_ARGUMENT, "ISUP message 0x%02x is cut short", b[0]);
    p->fixed = b + 1;
    for (size_t v = 0; v < variables; v++, at++) {
        size_t start = at + b[at];
        if (b[at] == 0 || start >= len || start + 1 + b[start] > len)
            return fail(INVALID_ARGUMENT, "an ISUP parameter lies outside the message");
        if (b[0] == 0x01)
            p->called = b + start + 1, p->called_len = b[start];
        else
            p->cause = b + start + 1, p->cause_len = b[start];
    }
    if (b[at] && at + b[at] < len)
        p->optional = b + at + b[at], p->optional_len = len - at - b[at];
    return OK;
}

static const uint8_t *isup_optional(const isup_parts *p, uint8_t code, size_t *len)
{
    for (size_t at = 0; p->optional && at + 1 < p->optional_len && p->optional[at]; at += 2 + p->optional[at + 1])
        if (p->optional[at] == code && at + 2 + p->optional[at + 1] <= p->optional_len) {
            *len = p->optional[at + 1];
            return p->optional + at + 2;
        }
    return NULL;
}

EXPORT int telvario_isup_read(const uint8_t *body, size_t body_len, tv_isup *out)
{
    SIZED(out, "telvario_isup_t");
    isup_parts p;
    int status = isup_split(body, body_len, &p);
    if (status)
        return status;
    memset((char *)out + sizeof out->size, 0, sizeof *out - sizeof out->size);
    out->message_type = p.type;
    size_t n;
    const uint8_t *v, *cause = p.cause ? p.cause : isup_optional(&p, 0x12, &n);
    size_t cause_len = p.cause ? p.cause_len : cause ? n : 0;
    if (cause && cause_len >= 2)
        out->has_cause = 1, out->cause_coding = (cause[0] >> 5) & 3, out->cause_location = cause[0] & 0x0F, out->cause_value = cause[1] & 0x7F;
    if (p.type == 0x01)
        out->calling_category = p.fixed[3];
    if (p.type == 0x06 || p.type == 0x07)
        out->called_status = (p.fixed[0] >> 2) & 3;
    if (p.type == 0x2C)
        out->event = p.fixed[0] & 0x7F;
    if ((v = isup_optional(&p, 0x0A, &n)) && n >= 2)
        out->has_calling = 1, out->calling_nature = v[0] & 0x7F, out->calling_presentation = (v[1] >> 2) & 3, out->calling_screening = v[1] & 3;
    if ((v = isup_optional(&p, 0x13, &n)) && n >= 2)
        out->has_redirection = 1, out->redirecting_indicator = v[0] & 7, out->original_redirecting_reason = v[0] >> 4,
        out->redirection_counter = v[1] & 7, out->redirecting_reason = v[1] >> 4;
    return OK;
}

/* which: 0 called, 1 calling, 2 redirecting, 3 original called number. The digits are BCD, two
 * an octet low nibble first, after the nature and plan octets; the odd flag drops the last
 * filler nibble and 0xF (end of pulsing) ends them. */
EXPORT int telvario_isup_number(const uint8_t *body, size_t body_len, uint32_t which, char *buffer, size_t capacity, size_t *needed)
{
    static const uint8_t codes[] = { 0, 0x0A, 0x0B, 0x28 };
    if (which > 3)
        return fail(INVALID_ARGUMENT, "ISUP number %u is unknown", which);
    isup_parts p;
    int status = isup_split(body, body_len, &p);
    if (status)
        return status;
    size_t n = p.called_len;
    const uint8_t *v = which ? isup_optional(&p, codes[which], &n) : p.called;
    if (!v || n < 2)
        return fail(NOT_FOUND, "the ISUP message has no %s number", (const char *[]){ "called", "calling", "redirecting", "original called" }[which]);
    char digits[64];
    size_t count = 0, nibbles = (n - 2) * 2;
    if (nibbles && (v[0] & 0x80))
        nibbles--;
    for (size_t i = 0; i < nibbles && count < sizeof digits; i++) {
        uint8_t d = i % 2 ? v[2 + i / 2] >> 4 : v[2 + i / 2] & 0x0F;
        if (d == 0x0F)
            break;
        digits[count++] = "0123456789ABCDE"[d];
    }
    return put_text(digits, count, buffer, capacity, needed);
}
