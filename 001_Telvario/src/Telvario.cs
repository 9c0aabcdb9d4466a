/*
 * Wraps a native engine's C functions as static .NET methods that take and return plain handles,
 * numbers, strings, arrays and layout structs. The type initializer registers the native library
 * loader and then checks the ABI version, so that check runs before any other native call made
 * through the class. Each wrapper turns its managed arguments into the native form and calls the
 * matching NativeMethods entry point. Strings become UTF-8 sbyte arrays plus a length, arrays go
 * with their Length, and header lists go through TelvarioHeaderArray. Status-returning calls go
 * through Check, which turns any status other than Ok into a TelvarioException carrying
 * LastErrorMessage text. Results come back as out values, tuples of them, or structs started from
 * Sized() and filled by reference. Handles are ulong values, and the engine's clock is whatever
 * nowMs the caller passes.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Telvario.Interop;

namespace Telvario;
/// <summary>
/// Holds no instance or static fields, only constants and static methods. Reading a constant does
/// not run the type initializer, because const values are compiled into the code that reads them.
/// Calling any method here, RecordLayouts included, runs the initializer first, so its ABI check
/// comes before the method's own native call.
/// </summary>
public static class Telvario
{
    /// <summary>
    /// Zero in the ulong width used by the stack, account, call, media, subscription, conference
    /// and other handle parameters of this class.
    /// </summary>
    public const ulong HandleNone = 0x0ul;
    /// <summary>
    /// Declares version 1.12.0 (minor 0xc is 12). The static constructor passes only the major and
    /// minor values to AbiCheck, so AbiVersionPatch plays no part in that check.
    /// </summary>
    public const uint AbiVersionMajor = 0x1u;
    public const uint AbiVersionMinor = 0xcu;
    public const uint AbiVersionPatch = 0x0u;
    /// <summary>
    /// Five distinct single bits, 0x1 through 0x10, so they combine with OR and test with AND. For
    /// example, TransportBitUdp | TransportBitTls is 0x1 | 0x4 = 0x5, and (0x5 &amp;
    /// TransportBitTls) != 0 holds while (0x5 &amp; TransportBitTcp) is 0.
    /// </summary>
    public const uint TransportBitUdp = 0x1u;
    public const uint TransportBitTcp = 0x2u;
    public const uint TransportBitTls = 0x4u;
    public const uint TransportBitWs = 0x8u;
    public const uint TransportBitWss = 0x10u;
    /// <summary>
    /// Twenty-six feature flags, each a single bit, doubling from 0x1 up to 0x2000000 (bit 25) with
    /// none repeated. Any set of them fits into one uint mask by OR, and each tests independently
    /// with AND, e.g. FeatureDtmf | FeatureSrtp is 0x11.
    /// </summary>
    public const uint FeatureDtmf = 0x1u;
    public const uint FeatureRtcpMux = 0x2u;
    public const uint FeatureRecording = 0x4u;
    public const uint FeatureMediaStallWatchdog = 0x8u;
    public const uint FeatureSrtp = 0x10u;
    public const uint FeatureSubscriptions = 0x20u;
    public const uint FeatureOpus = 0x40u;
    public const uint FeatureDtlsSrtp = 0x80u;
    public const uint FeatureIce = 0x100u;
    public const uint FeatureStun = 0x200u;
    public const uint FeatureTurnStream = 0x400u;
    public const uint FeatureAudioDevice = 0x800u;
    public const uint FeatureCallerIdentity = 0x1000u;
    public const uint FeatureCallReaddress = 0x2000u;
    public const uint FeatureLogging = 0x4000u;
    public const uint FeatureLimits = 0x8000u;
    public const uint FeatureStir = 0x10000u;
    public const uint FeatureSrtpPolicy = 0x20000u;
    public const uint FeatureInBandSignals = 0x40000u;
    public const uint FeatureRecordingFormats = 0x80000u;
    public const uint FeatureSiprec = 0x100000u;
    public const uint FeatureConference = 0x200000u;
    public const uint FeatureRealtimeText = 0x400000u;
    public const uint FeatureRtcpFeedback = 0x800000u;
    public const uint FeatureLocalConference = 0x1000000u;
    public const uint FeatureNetwork = 0x2000000u;
    /// <summary>
    /// Byte sizes as nuint, the type the wrappers use for lengths passed to native calls. A media
    /// packet is 0x5dc = 1500, RTCP 0x2000 = 8192, an address 0x40 = 64, a message 0xffff = 65535,
    /// and transport detail 0x400 = 1024.
    /// </summary>
    public const nuint MediaPacketBytes = 0x5dcu;
    public const nuint MediaRtcpBytes = 0x2000u;
    public const nuint AddressBytes = 0x40u;
    /// <summary>
    /// Zero, typed uint like the transport parameter of StackReceiveDatagram, StackReceiveStream,
    /// StackTransportBind, StackTransportFailed and StackStreamClosed.
    /// </summary>
    public const uint TransportMain = 0x0u;
    public const nuint MessageBytes = 0xffffu;
    public const nuint TransportDetailBytes = 0x400u;
    /// <summary>
    /// The value 0xc8, which is 200 in decimal.
    /// </summary>
    public const uint ScreenAccept = 0xc8u;
    /// <summary>
    /// Two preset pairs: a burst of 10 with an interval of 0x7d0 = 2000 ms, and for the voice-agent
    /// pair a burst of 0x80 = 128 with an interval of 0x32 = 50 ms. The interval constants are
    /// ulong and the bursts uint, matching the everyMs and burst parameters of StackInviteLimit.
    /// </summary>
    public const uint InviteLimitBurst = 0xau;
    public const ulong InviteLimitEveryMs = 0x7d0ul;
    public const uint InviteLimitVoiceAgentBurst = 0x80u;
    public const ulong InviteLimitVoiceAgentEveryMs = 0x32ul;
    /// <summary>
    /// HookOutgoing and HookIncoming are bits 0x1 and 0x2 and OR into 0x3. HookKeep, HookReplace
    /// and HookDrop are the plain values 0, 1 and 2, not bits. HookReplace and HookOutgoing are
    /// both 1, so a bare number does not tell which group it came from.
    /// </summary>
    public const uint HookOutgoing = 0x1u;
    public const uint HookIncoming = 0x2u;
    public const uint HookKeep = 0x0u;
    public const uint HookReplace = 0x1u;
    public const uint HookDrop = 0x2u;
    /// <summary>
    /// Six distinct bits from 0x1 to 0x20 that combine with OR. PrivacyNone is itself a set bit,
    /// 0x20, not zero, so a mask of 0 and a mask of PrivacyNone are different values.
    /// </summary>
    public const uint PrivacyHeader = 0x1u;
    public const uint PrivacySession = 0x2u;
    public const uint PrivacyUser = 0x4u;
    public const uint PrivacyId = 0x8u;
    public const uint PrivacyCritical = 0x10u;
    public const uint PrivacyNone = 0x20u;
    /// <summary>
    /// 0x4000 = 16384, typed nuint like the capacity that StackStateText takes from buffer.Length.
    /// </summary>
    public const nuint StateTextMax = 0x4000u;
    /// <summary>
    /// Private and called only from the static constructor, so EnsureRegistered runs once per type
    /// initialization.
    /// </summary>
    private static unsafe void BeforeLoad()
    {
        NativeLibraryLoader.EnsureRegistered();
    }
    /// <summary>
    /// The order here matters: the loader must be registered before AbiCheck makes the first native
    /// call. If the check fails, it throws from the type initializer. Every later use of Telvario
    /// then fails with TypeInitializationException, so the library cannot be used at all against a
    /// mismatched engine.
    /// </summary>
    static Telvario()
    {
        Telvario.BeforeLoad();
        // Asks the engine to accept major 1, minor 12. A failure here surfaces as a
        // TelvarioException carrying the engine's error text, wrapped by the type initializer.
        Telvario.AbiCheck(Telvario.AbiVersionMajor, Telvario.AbiVersionMinor);
    }
    /// <summary>
    /// Builds a new array on every call, one tuple per native record. Each tuple pairs the record
    /// name with Marshal.SizeOf of the managed struct, measured in the running process, and with
    /// fixed expected sizes for 64-bit, x86 and other 32-bit targets. To check a layout, compare
    /// Size with the column for the current process. For example, telvario_event_t is listed at 384
    /// for 64-bit, 248 for x86 and 264 for 32-bit. The x86 and 32-bit columns differ for some
    /// records (telvario_counters_t is 228 against 232), so one 32-bit figure cannot stand for
    /// both.
    /// </summary>
    public static (string Name, int Size, int Size64Bit, int SizeX86, int Size32Bit)[] RecordLayouts()
    {
        return
        [
            (Name: "telvario_abi_version_t", Size: Marshal.SizeOf<TelvarioAbiVersion>(), Size64Bit: 24, SizeX86: 20, Size32Bit: 20),
            (Name: "telvario_capabilities_t", Size: Marshal.SizeOf<TelvarioCapabilities>(), Size64Bit: 24, SizeX86: 16, Size32Bit: 16),
            (Name: "telvario_counters_t", Size: Marshal.SizeOf<TelvarioCounters>(), Size64Bit: 232, SizeX86: 228, Size32Bit: 232),
            (Name: "telvario_stack_config_t", Size: Marshal.SizeOf<TelvarioStackConfig>(), Size64Bit: 440, SizeX86: 304, Size32Bit: 312),
            (Name: "telvario_poll_result_t", Size: Marshal.SizeOf<TelvarioPollResult>(), Size64Bit: 48, SizeX86: 28, Size32Bit: 32),
            (Name: "telvario_stack_settings_t", Size: Marshal.SizeOf<TelvarioStackSettings>(), Size64Bit: 136, SizeX86: 128, Size32Bit: 136),
            (Name: "telvario_header_t", Size: Marshal.SizeOf<TelvarioHeader>(), Size64Bit: 32, SizeX86: 16, Size32Bit: 16),
            (Name: "telvario_account_config_t", Size: Marshal.SizeOf<TelvarioAccountConfig>(), Size64Bit: 528, SizeX86: 296, Size32Bit: 304),
            (Name: "telvario_call_config_t", Size: Marshal.SizeOf<TelvarioCallConfig>(), Size64Bit: 168, SizeX86: 100, Size32Bit: 100),
            (Name: "telvario_codec_info_t", Size: Marshal.SizeOf<TelvarioCodecInfo>(), Size64Bit: 32, SizeX86: 28, Size32Bit: 28),
            (Name: "telvario_codec_candidate_t", Size: Marshal.SizeOf<TelvarioCodecCandidate>(), Size64Bit: 24, SizeX86: 20, Size32Bit: 20),
            (Name: "telvario_path_candidate_t", Size: Marshal.SizeOf<TelvarioPathCandidate>(), Size64Bit: 88, SizeX86: 60, Size32Bit: 64),
            (Name: "telvario_media_info_t", Size: Marshal.SizeOf<TelvarioMediaInfo>(), Size64Bit: 104, SizeX86: 92, Size32Bit: 96),
            (Name: "telvario_stream_stats_t", Size: Marshal.SizeOf<TelvarioStreamStats>(), Size64Bit: 328, SizeX86: 312, Size32Bit: 328),
            (Name: "telvario_media_packet_t", Size: Marshal.SizeOf<TelvarioMediaPacket>(), Size64Bit: 64, SizeX86: 36, Size32Bit: 36),
            (Name: "telvario_processor_frame_t", Size: Marshal.SizeOf<TelvarioProcessorFrame>(), Size64Bit: 64, SizeX86: 32, Size32Bit: 32),
            (Name: "telvario_transmit_t", Size: Marshal.SizeOf<TelvarioTransmit>(), Size64Bit: 88, SizeX86: 48, Size32Bit: 48),
            (Name: "telvario_transport_failure_t", Size: Marshal.SizeOf<TelvarioTransportFailure>(), Size64Bit: 40, SizeX86: 24, Size32Bit: 24),
            (Name: "telvario_stream_opening_t", Size: Marshal.SizeOf<TelvarioStreamOpening>(), Size64Bit: 80, SizeX86: 44, Size32Bit: 44),
            (Name: "telvario_registration_event_t", Size: Marshal.SizeOf<TelvarioRegistrationEvent>(), Size64Bit: 40, SizeX86: 36, Size32Bit: 40),
            (Name: "telvario_call_event_t", Size: Marshal.SizeOf<TelvarioCallEvent>(), Size64Bit: 328, SizeX86: 208, Size32Bit: 216),
            (Name: "telvario_transfer_event_t", Size: Marshal.SizeOf<TelvarioTransferEvent>(), Size64Bit: 24, SizeX86: 16, Size32Bit: 16),
            (Name: "telvario_media_event_t", Size: Marshal.SizeOf<TelvarioMediaEvent>(), Size64Bit: 96, SizeX86: 80, Size32Bit: 80),
            (Name: "telvario_recovery_event_t", Size: Marshal.SizeOf<TelvarioRecoveryEvent>(), Size64Bit: 16, SizeX86: 16, Size32Bit: 16),
            (Name: "telvario_transport_wanted_event_t", Size: Marshal.SizeOf<TelvarioTransportWantedEvent>(), Size64Bit: 88, SizeX86: 44, Size32Bit: 44),
            (Name: "telvario_subscription_event_t", Size: Marshal.SizeOf<TelvarioSubscriptionEvent>(), Size64Bit: 56, SizeX86: 56, Size32Bit: 56),
            (Name: "telvario_announce_event_t", Size: Marshal.SizeOf<TelvarioAnnounceEvent>(), Size64Bit: 16, SizeX86: 16, Size32Bit: 16),
            (Name: "telvario_resolve_event_t", Size: Marshal.SizeOf<TelvarioResolveEvent>(), Size64Bit: 32, SizeX86: 24, Size32Bit: 24),
            (Name: "telvario_message_event_t", Size: Marshal.SizeOf<TelvarioMessageEvent>(), Size64Bit: 96, SizeX86: 64, Size32Bit: 64),
            (Name: "telvario_nat_event_t", Size: Marshal.SizeOf<TelvarioNatEvent>(), Size64Bit: 64, SizeX86: 40, Size32Bit: 40),
            (Name: "telvario_nat_relay_event_t", Size: Marshal.SizeOf<TelvarioNatRelayEvent>(), Size64Bit: 72, SizeX86: 40, Size32Bit: 40),
            (Name: "telvario_referral_event_t", Size: Marshal.SizeOf<TelvarioReferralEvent>(), Size64Bit: 40, SizeX86: 24, Size32Bit: 24),
            (Name: "telvario_turn_stream_event_t", Size: Marshal.SizeOf<TelvarioTurnStreamEvent>(), Size64Bit: 40, SizeX86: 24, Size32Bit: 24),
            (Name: "telvario_audio_event_t", Size: Marshal.SizeOf<TelvarioAudioEvent>(), Size64Bit: 20, SizeX86: 20, Size32Bit: 20),
            (Name: "telvario_stun_server_event_t", Size: Marshal.SizeOf<TelvarioStunServerEvent>(), Size64Bit: 40, SizeX86: 20, Size32Bit: 20),
            (Name: "telvario_verification_event_t", Size: Marshal.SizeOf<TelvarioVerificationEvent>(), Size64Bit: 96, SizeX86: 60, Size32Bit: 60),
            (Name: "telvario_progress_event_t", Size: Marshal.SizeOf<TelvarioProgressEvent>(), Size64Bit: 80, SizeX86: 80, Size32Bit: 80),
            (Name: "telvario_conference_event_t", Size: Marshal.SizeOf<TelvarioConferenceEvent>(), Size64Bit: 24, SizeX86: 20, Size32Bit: 24),
            (Name: "telvario_text_event_t", Size: Marshal.SizeOf<TelvarioTextEvent>(), Size64Bit: 24, SizeX86: 12, Size32Bit: 12),
            (Name: "telvario_presence_event_t", Size: Marshal.SizeOf<TelvarioPresenceEvent>(), Size64Bit: 88, SizeX86: 64, Size32Bit: 72),
            (Name: "telvario_transport_failed_event_t", Size: Marshal.SizeOf<TelvarioTransportFailedEvent>(), Size64Bit: 32, SizeX86: 24, Size32Bit: 24),
            (Name: "telvario_local_conference_event_t", Size: Marshal.SizeOf<TelvarioLocalConferenceEvent>(), Size64Bit: 40, SizeX86: 40, Size32Bit: 40),
            (Name: "telvario_locate_event_t", Size: Marshal.SizeOf<TelvarioLocateEvent>(), Size64Bit: 48, SizeX86: 32, Size32Bit: 32),
            (Name: "telvario_challenge_event_t", Size: Marshal.SizeOf<TelvarioChallengeEvent>(), Size64Bit: 40, SizeX86: 20, Size32Bit: 20),
            (Name: "telvario_token_event_t", Size: Marshal.SizeOf<TelvarioTokenEvent>(), Size64Bit: 88, SizeX86: 48, Size32Bit: 48),
            (Name: "telvario_network_test_event_t", Size: Marshal.SizeOf<TelvarioNetworkTestEvent>(), Size64Bit: 104, SizeX86: 88, Size32Bit: 88),
            (Name: "telvario_event_payload_t", Size: Marshal.SizeOf<TelvarioEventPayload>(), Size64Bit: 328, SizeX86: 208, Size32Bit: 216),
            (Name: "telvario_event_t", Size: Marshal.SizeOf<TelvarioEvent>(), Size64Bit: 384, SizeX86: 248, Size32Bit: 264),
            (Name: "telvario_suspending_t", Size: Marshal.SizeOf<TelvarioSuspending>(), Size64Bit: 32, SizeX86: 16, Size32Bit: 16),
            (Name: "telvario_screen_request_t", Size: Marshal.SizeOf<TelvarioScreenRequest>(), Size64Bit: 48, SizeX86: 28, Size32Bit: 32),
            (Name: "telvario_hooked_message_t", Size: Marshal.SizeOf<TelvarioHookedMessage>(), Size64Bit: 56, SizeX86: 36, Size32Bit: 40),
            (Name: "telvario_subscribe_config_t", Size: Marshal.SizeOf<TelvarioSubscribeConfig>(), Size64Bit: 88, SizeX86: 48, Size32Bit: 48),
            (Name: "telvario_watched_dialog_t", Size: Marshal.SizeOf<TelvarioWatchedDialog>(), Size64Bit: 32, SizeX86: 28, Size32Bit: 32),
            (Name: "telvario_push_echo_t", Size: Marshal.SizeOf<TelvarioPushEcho>(), Size64Bit: 24, SizeX86: 20, Size32Bit: 24),
            (Name: "telvario_audio_device_t", Size: Marshal.SizeOf<TelvarioAudioDevice>(), Size64Bit: 32, SizeX86: 28, Size32Bit: 28),
            (Name: "telvario_audio_info_t", Size: Marshal.SizeOf<TelvarioAudioInfo>(), Size64Bit: 48, SizeX86: 44, Size32Bit: 48),
            (Name: "telvario_audio_transmit_t", Size: Marshal.SizeOf<TelvarioAudioTransmit>(), Size64Bit: 56, SizeX86: 36, Size32Bit: 40),
            (Name: "telvario_log_record_t", Size: Marshal.SizeOf<TelvarioLogRecord>(), Size64Bit: 64, SizeX86: 40, Size32Bit: 48),
            (Name: "telvario_stir_config_t", Size: Marshal.SizeOf<TelvarioStirConfig>(), Size64Bit: 56, SizeX86: 44, Size32Bit: 48),
            (Name: "telvario_stream_encryption_t", Size: Marshal.SizeOf<TelvarioStreamEncryption>(), Size64Bit: 32, SizeX86: 28, Size32Bit: 28),
            (Name: "telvario_progress_config_t", Size: Marshal.SizeOf<TelvarioProgressConfig>(), Size64Bit: 72, SizeX86: 68, Size32Bit: 68),
            (Name: "telvario_consent_tone_t", Size: Marshal.SizeOf<TelvarioConsentTone>(), Size64Bit: 32, SizeX86: 28, Size32Bit: 28),
            (Name: "telvario_recording_options_t", Size: Marshal.SizeOf<TelvarioRecordingOptions>(), Size64Bit: 32, SizeX86: 28, Size32Bit: 28),
            (Name: "telvario_conference_t", Size: Marshal.SizeOf<TelvarioConference>(), Size64Bit: 32, SizeX86: 28, Size32Bit: 28),
            (Name: "telvario_conference_user_t", Size: Marshal.SizeOf<TelvarioConferenceUser>(), Size64Bit: 24, SizeX86: 20, Size32Bit: 20),
            (Name: "telvario_presence_t", Size: Marshal.SizeOf<TelvarioPresence>(), Size64Bit: 32, SizeX86: 20, Size32Bit: 20),
            (Name: "telvario_record_config_t", Size: Marshal.SizeOf<TelvarioRecordConfig>(), Size64Bit: 80, SizeX86: 40, Size32Bit: 40),
            (Name: "telvario_local_conference_config_t", Size: Marshal.SizeOf<TelvarioLocalConferenceConfig>(), Size64Bit: 24, SizeX86: 20, Size32Bit: 20),
            (Name: "telvario_local_conference_info_t", Size: Marshal.SizeOf<TelvarioLocalConferenceInfo>(), Size64Bit: 56, SizeX86: 48, Size32Bit: 48),
            (Name: "telvario_local_conference_member_t", Size: Marshal.SizeOf<TelvarioLocalConferenceMember>(), Size64Bit: 40, SizeX86: 36, Size32Bit: 40),
            (Name: "telvario_pinned_certificate_t", Size: Marshal.SizeOf<TelvarioPinnedCertificate>(), Size64Bit: 40, SizeX86: 36, Size32Bit: 40),
            (Name: "telvario_network_test_config_t", Size: Marshal.SizeOf<TelvarioNetworkTestConfig>(), Size64Bit: 48, SizeX86: 36, Size32Bit: 40),
            (Name: "telvario_isup_t", Size: Marshal.SizeOf<TelvarioIsup>(), Size64Bit: 80, SizeX86: 76, Size32Bit: 76),
            (Name: "telvario_network_config_t", Size: Marshal.SizeOf<TelvarioNetworkConfig>(), Size64Bit: 216, SizeX86: 124, Size32Bit: 124)
        ];
    }
    /// <summary>
    /// Gets the engine's error text in two native calls. The first passes an empty array and
    /// capacity 0 only to learn the needed size, and its returned status is ignored; only needed is
    /// used.
    /// </summary>
    public static unsafe string LastErrorMessage()
    {
        nuint needed;
        NativeMethods.telvario_last_error_message([], 0, out needed);
        // A needed size of 0 or 1 leaves room for at most one byte, such as a lone terminator. In
        // that case the method returns an empty string without making the second call.
        if (needed <= 1)
        {
            return string.Empty;
        }
        // The buffer is sized exactly to needed. The second call overwrites needed through out,
        // but the buffer length stays as allocated.
        sbyte[] buffer = new sbyte[needed];
        // Returns an empty string on failure rather than going through Check. Check calls this
        // method to build its exception, so routing a failure here through Check would recurse.
        if (NativeMethods.telvario_last_error_message(buffer, needed, out needed) != TelvarioStatus.Ok)
        {
            return string.Empty;
        }
        // Copies the raw bits from sbyte to byte without changing them, because Encoding.UTF8
        // decodes byte arrays. Bytes above 0x7F were negative as sbytes and come back unchanged as
        // bytes.
        byte[] bytes = new byte[buffer.Length];
        Buffer.BlockCopy(buffer, 0, bytes, 0, buffer.Length);
        // Decoding stops at the first zero byte, or covers the whole buffer if there is none. For
        // example, with needed 6 and bytes h,e,l,l,o,0, end is 5 and the result is "hello". With
        // no zero byte, all 6 bytes are decoded.
        var end = Array.IndexOf(bytes, (byte)0);
        return System.Text.Encoding.UTF8.GetString(bytes, 0, end < 0 ? bytes.Length : end);
    }
    /// <summary>
    /// Ok returns at once. Any other status throws TelvarioException with that status and the text
    /// from LastErrorMessage. The text is read right after the failing call, with no other native
    /// call from this class in between. No status other than Ok passes through silently.
    /// </summary>
    internal static void Check(TelvarioStatus status)
    {
        if (status == TelvarioStatus.Ok)
        {
            return;
        }
        throw new TelvarioException(status, Telvario.LastErrorMessage());
    }
    /// <summary>
    /// Not routed through Check. The native call returns a pointer to UTF-8 text,
    /// Marshal.PtrToStringUTF8 copies it into a managed string, and a zero pointer gives null.
    /// Callers therefore have to allow for a null result. The pointer is not freed here.
    /// </summary>
    public static unsafe string StatusName(int status)
    {
        return Marshal.PtrToStringUTF8(NativeMethods.telvario_status_name(status));
    }
    /// <summary>
    /// Starts from TelvarioAbiVersion.Sized() instead of a default value and lets the native call
    /// fill it in place through ref. The struct-returning readers below, such as Capabilities,
    /// StackSettings, MediaInfo and the *At readers, follow the same pattern, except
    /// MediaPathCandidateAt.
    /// </summary>
    public static unsafe TelvarioAbiVersion AbiVersion()
    {
        TelvarioAbiVersion @version = TelvarioAbiVersion.Sized();
        Telvario.Check(NativeMethods.telvario_abi_version(ref @version));
        return @version;
    }
    /// <summary>
    /// Public, so callers can test other major and minor pairs too. A rejected pair throws
    /// TelvarioException through Check rather than returning a flag.
    /// </summary>
    public static unsafe void AbiCheck(uint major, uint minor)
    {
        Telvario.Check(NativeMethods.telvario_abi_check(major, minor));
    }
    /// <summary>
    /// Encodes the name as UTF-8 into an sbyte array with no terminating zero and passes its byte
    /// count as the length. Every string parameter in this class goes through the same
    /// encode-copy-pass steps. An empty string sends length 0. A null string throws
    /// ArgumentNullException from Encoding.GetBytes before any native call.
    /// </summary>
    public static unsafe nuint AbiStructSize(string name)
    {
        // Lengths are byte counts, not character counts, so a string with non-ASCII characters
        // sends more bytes than it has chars.
        byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(name);
        sbyte[] nameC = new sbyte[nameBytes.Length];
        Buffer.BlockCopy(nameBytes, 0, nameC, 0, nameBytes.Length);
        nuint size;
        Telvario.Check(NativeMethods.telvario_abi_struct_size(nameC, (nuint)nameC.Length, out size));
        return size;
    }
    public static unsafe nuint AbiVersionedCount()
    {
        nuint count;
        Telvario.Check(NativeMethods.telvario_abi_versioned_count(out count));
        return count;
    }
    /// <summary>
    /// Filled the same Sized-then-ref way. The transport and feature bit constants above are
    /// single-bit uint values for testing masks with AND.
    /// </summary>
    public static unsafe TelvarioCapabilities Capabilities()
    {
        TelvarioCapabilities caps = TelvarioCapabilities.Sized();
        Telvario.Check(NativeMethods.telvario_capabilities(ref caps));
        return caps;
    }
    /// <summary>
    /// Passes config by read-only reference and gets the new handle through out. If the status is
    /// not Ok, Check throws before the return, so no handle value reaches the caller on failure.
    /// </summary>
    public static unsafe ulong StackCreate(in TelvarioStackConfig config)
    {
        ulong stack;
        Telvario.Check(NativeMethods.telvario_stack_create(in config, out stack));
        return stack;
    }
    public static unsafe TelvarioStackSettings StackSettings(ulong stack)
    {
        TelvarioStackSettings settings = TelvarioStackSettings.Sized();
        Telvario.Check(NativeMethods.telvario_stack_settings(stack, ref settings));
        return settings;
    }
    /// <summary>
    /// Goes through Check like the other calls, so a failing destroy throws. The class keeps no
    /// list of handles, so there is no managed bookkeeping to clear.
    /// </summary>
    public static unsafe void StackDestroy(ulong stack)
    {
        Telvario.Check(NativeMethods.telvario_stack_destroy(stack));
    }
    /// <summary>
    /// The current time is whatever nowMs the caller passes. Nothing here reads a clock. Each call
    /// creates a fresh Sized() result, so every poll returns its own value.
    /// </summary>
    public static unsafe TelvarioPollResult StackPoll(ulong stack, ulong nowMs)
    {
        TelvarioPollResult result = TelvarioPollResult.Sized();
        Telvario.Check(NativeMethods.telvario_stack_poll(stack, nowMs, ref result));
        return result;
    }
    public static unsafe TelvarioCounters StackCounters(ulong stack)
    {
        TelvarioCounters counters = TelvarioCounters.Sized();
        Telvario.Check(NativeMethods.telvario_stack_counters(stack, ref counters));
        return counters;
    }
    /// <summary>
    /// callback and userData are pointer-sized integers passed through unchanged. The class keeps
    /// no reference to any delegate or object behind them, so keeping them valid while registered
    /// is up to the caller. StackMessageHook, MediaAttachProcessor and StackLog take the same pair
    /// under the same terms.
    /// </summary>
    public static unsafe void StackScreen(ulong stack, nint callback, nint userData)
    {
        Telvario.Check(NativeMethods.telvario_stack_screen(stack, callback, userData));
    }
    /// <summary>
    /// Takes everyMs before burst, the reverse of the order in which the InviteLimit constants are
    /// declared. For example, StackInviteLimit(stack, InviteLimitVoiceAgentEveryMs,
    /// InviteLimitVoiceAgentBurst) passes 50 and 128.
    /// </summary>
    public static unsafe void StackInviteLimit(ulong stack, ulong everyMs, uint burst)
    {
        Telvario.Check(NativeMethods.telvario_stack_invite_limit(stack, everyMs, burst));
    }
    public static unsafe void StackMessageHook(ulong stack, nint callback, nint userData)
    {
        Telvario.Check(NativeMethods.telvario_stack_message_hook(stack, callback, userData));
    }
    /// <summary>
    /// Takes no stack or message handle, only the replacement bytes. Every byte[], short[] and
    /// uint[] argument in this class is sent with its full Length. A null array here fails on
    /// bytes.Length with NullReferenceException before the native call, and an empty array sends
    /// length 0.
    /// </summary>
    public static unsafe void HookedMessageReplace(byte[] bytes)
    {
        Telvario.Check(NativeMethods.telvario_hooked_message_replace(bytes, (nuint)bytes.Length));
    }
    /// <summary>
    /// config goes by read-only reference, and the new subscription handle comes back through out.
    /// SubscriptionEnd, SubscriptionState, SubscriptionLamp and the dialog and conference readers
    /// take that handle.
    /// </summary>
    public static unsafe ulong AccountSubscribe(ulong stack, ulong account, in TelvarioSubscribeConfig config, ulong nowMs)
    {
        ulong subscription;
        Telvario.Check(NativeMethods.telvario_account_subscribe(stack, account, in config, out subscription, nowMs));
        return subscription;
    }
    public static unsafe void SubscriptionEnd(ulong stack, ulong subscription, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_subscription_end(stack, subscription, nowMs));
    }
    public static unsafe uint SubscriptionState(ulong stack, ulong subscription)
    {
        uint state;
        Telvario.Check(NativeMethods.telvario_subscription_state(stack, subscription, out state));
        return state;
    }
    public static unsafe uint SubscriptionLamp(ulong stack, ulong subscription)
    {
        uint lamp;
        Telvario.Check(NativeMethods.telvario_subscription_lamp(stack, subscription, out lamp));
        return lamp;
    }
    /// <summary>
    /// The count comes back as nuint, the same type as the index taken by SubscriptionDialogAt and
    /// SubscriptionDialogText.
    /// </summary>
    public static unsafe nuint SubscriptionDialogCount(ulong stack, ulong subscription)
    {
        nuint count;
        Telvario.Check(NativeMethods.telvario_subscription_dialog_count(stack, subscription, out count));
        return count;
    }
    /// <summary>
    /// index is passed through without any bounds check here. An index the engine rejects surfaces
    /// as a TelvarioException from Check.
    /// </summary>
    public static unsafe TelvarioWatchedDialog SubscriptionDialogAt(ulong stack, ulong subscription, nuint index)
    {
        TelvarioWatchedDialog dialog = TelvarioWatchedDialog.Sized();
        Telvario.Check(NativeMethods.telvario_subscription_dialog_at(stack, subscription, index, ref dialog));
        return dialog;
    }
    /// <summary>
    /// Writes into the caller's sbyte buffer, with buffer.Length as the capacity, and which selects
    /// the field. The returned length is passed back as reported, not clamped to buffer.Length.
    /// Compare the two before decoding. The other sbyte[] writers in this class return their length
    /// the same way.
    /// </summary>
    public static unsafe nuint SubscriptionDialogText(ulong stack, ulong subscription, nuint index, uint which, sbyte[] buffer)
    {
        nuint len;
        Telvario.Check(NativeMethods.telvario_subscription_dialog_text(stack, subscription, index, which, buffer, (nuint)buffer.Length, out len));
        return len;
    }
    /// <summary>
    /// The target and content type are encoded as UTF-8 with byte lengths, and body is sent as raw
    /// bytes at full Length. The id comes back through out.
    /// </summary>
    public static unsafe ulong AccountMessage(ulong stack, ulong account, string target, string contentType, byte[] body, ulong nowMs)
    {
        byte[] targetBytes = System.Text.Encoding.UTF8.GetBytes(target);
        sbyte[] targetC = new sbyte[targetBytes.Length];
        Buffer.BlockCopy(targetBytes, 0, targetC, 0, targetBytes.Length);
        byte[] contentTypeBytes = System.Text.Encoding.UTF8.GetBytes(contentType);
        sbyte[] contentTypeC = new sbyte[contentTypeBytes.Length];
        Buffer.BlockCopy(contentTypeBytes, 0, contentTypeC, 0, contentTypeBytes.Length);
        ulong id;
        Telvario.Check(NativeMethods.telvario_account_message(stack, account, targetC, (nuint)targetC.Length, contentTypeC, (nuint)contentTypeC.Length, body, (nuint)body.Length, out id, nowMs));
        return id;
    }
    /// <summary>
    /// One of three announce variants that differ only in the strings they send. This one sends the
    /// caller only, AccountAnnounceCall sends the caller and a call id, and AccountAnnounceAny
    /// sends a call id only. All three return the announcement and call handles as one named tuple.
    /// </summary>
    public static unsafe (ulong Announcement, ulong Call) AccountAnnounce(ulong stack, ulong account, string caller, ulong nowMs)
    {
        byte[] callerBytes = System.Text.Encoding.UTF8.GetBytes(caller);
        sbyte[] callerC = new sbyte[callerBytes.Length];
        Buffer.BlockCopy(callerBytes, 0, callerC, 0, callerBytes.Length);
        ulong announcement;
        ulong call;
        Telvario.Check(NativeMethods.telvario_account_announce(stack, account, callerC, (nuint)callerC.Length, out announcement, out call, nowMs));
        return (Announcement: announcement, Call: call);
    }
    public static unsafe (ulong Announcement, ulong Call) AccountAnnounceCall(ulong stack, ulong account, string caller, string callId, ulong nowMs)
    {
        byte[] callerBytes = System.Text.Encoding.UTF8.GetBytes(caller);
        sbyte[] callerC = new sbyte[callerBytes.Length];
        Buffer.BlockCopy(callerBytes, 0, callerC, 0, callerBytes.Length);
        byte[] callIdBytes = System.Text.Encoding.UTF8.GetBytes(callId);
        sbyte[] callIdC = new sbyte[callIdBytes.Length];
        Buffer.BlockCopy(callIdBytes, 0, callIdC, 0, callIdBytes.Length);
        ulong announcement;
        ulong call;
        Telvario.Check(NativeMethods.telvario_account_announce_call(stack, account, callerC, (nuint)callerC.Length, callIdC, (nuint)callIdC.Length, out announcement, out call, nowMs));
        return (Announcement: announcement, Call: call);
    }
    public static unsafe (ulong Announcement, ulong Call) AccountAnnounceAny(ulong stack, ulong account, string callId, ulong nowMs)
    {
        byte[] callIdBytes = System.Text.Encoding.UTF8.GetBytes(callId);
        sbyte[] callIdC = new sbyte[callIdBytes.Length];
        Buffer.BlockCopy(callIdBytes, 0, callIdC, 0, callIdBytes.Length);
        ulong announcement;
        ulong call;
        Telvario.Check(NativeMethods.telvario_account_announce_any(stack, account, callIdC, (nuint)callIdC.Length, out announcement, out call, nowMs));
        return (Announcement: announcement, Call: call);
    }
    public static unsafe void AccountRefreshBinding(ulong stack, ulong account, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_account_refresh_binding(stack, account, nowMs));
    }
    public static unsafe void AnnouncementForget(ulong stack, ulong announcement)
    {
        Telvario.Check(NativeMethods.telvario_announcement_forget(stack, announcement));
    }
    /// <summary>
    /// Filled the Sized-then-ref way for one account.
    /// </summary>
    public static unsafe TelvarioPushEcho AccountPushEcho(ulong stack, ulong account)
    {
        TelvarioPushEcho echo = TelvarioPushEcho.Sized();
        Telvario.Check(NativeMethods.telvario_account_push_echo(stack, account, ref echo));
        return echo;
    }
    /// <summary>
    /// Builds a native header array from configHeaders and points the config passed to the engine
    /// at it. The using declaration disposes the array when the method returns, after the native
    /// call, so the header memory is valid for the length of that call. CallPlace, CallRingMedia,
    /// CallAnswerWith, CallConsult and CallAcceptTransfer repeat these steps.
    /// </summary>
    public static unsafe ulong AccountAdd(ulong stack, in TelvarioAccountConfig config, (string Name, string Value)[] configHeaders)
    {
        using var configHeadersArr = new TelvarioHeaderArray(configHeaders);
        // Headers and HeadersLen are overwritten with the array's Address and Count, so any values
        // config held for those two fields never reach the engine.
        var configHeadersConfig = config; configHeadersConfig.Headers = configHeadersArr.Address; configHeadersConfig.HeadersLen = configHeadersArr.Count;
        ulong account;
        Telvario.Check(NativeMethods.telvario_account_add(stack, in configHeadersConfig, out account));
        return account;
    }
    public static unsafe void AccountRemove(ulong stack, ulong account)
    {
        Telvario.Check(NativeMethods.telvario_account_remove(stack, account));
    }
    public static unsafe void AccountRegister(ulong stack, ulong account, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_account_register(stack, account, nowMs));
    }
    public static unsafe void AccountUnregister(ulong stack, ulong account, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_account_unregister(stack, account, nowMs));
    }
    /// <summary>
    /// The state comes back as a raw uint. StatusName and the other name lookups in this class do
    /// not cover it.
    /// </summary>
    public static unsafe uint AccountRegistrationState(ulong stack, ulong account)
    {
        uint state;
        Telvario.Check(NativeMethods.telvario_account_registration_state(stack, account, out state));
        return state;
    }
    /// <summary>
    /// The token is sent as UTF-8 bytes with its length and no terminator. An empty token sends
    /// length 0.
    /// </summary>
    public static unsafe void AccountSetAccessToken(ulong stack, ulong account, string token)
    {
        byte[] tokenBytes = System.Text.Encoding.UTF8.GetBytes(token);
        sbyte[] tokenC = new sbyte[tokenBytes.Length];
        Buffer.BlockCopy(tokenBytes, 0, tokenC, 0, tokenBytes.Length);
        Telvario.Check(NativeMethods.telvario_account_set_access_token(stack, account, tokenC, (nuint)tokenC.Length));
    }
    /// <summary>
    /// The test id comes back as a uint, not a ulong handle like the stack, account and call
    /// values.
    /// </summary>
    public static unsafe uint StackNetworkTest(ulong stack, in TelvarioNetworkTestConfig config, ulong nowMs)
    {
        uint testId;
        Telvario.Check(NativeMethods.telvario_stack_network_test(stack, in config, nowMs, out testId));
        return testId;
    }
    /// <summary>
    /// Same header handling as AccountAdd. The returned call handle is what the Call* methods here
    /// take, together with the stack.
    /// </summary>
    public static unsafe ulong CallPlace(ulong stack, ulong account, in TelvarioCallConfig config, (string Name, string Value)[] configHeaders, ulong nowMs)
    {
        using var configHeadersArr = new TelvarioHeaderArray(configHeaders);
        var configHeadersConfig = config; configHeadersConfig.Headers = configHeadersArr.Address; configHeadersConfig.HeadersLen = configHeadersArr.Count;
        ulong call;
        Telvario.Check(NativeMethods.telvario_call_place(stack, account, in configHeadersConfig, out call, nowMs));
        return call;
    }
    /// <summary>
    /// Sends caller-built SDP bytes whole. CallRingMedia instead sends a call config with headers,
    /// and CallAnswer, CallAnswerMedia and CallAnswerWith offer the same three input forms for
    /// answering.
    /// </summary>
    public static unsafe void CallRing(ulong stack, ulong call, byte[] sdp, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_call_ring(stack, call, sdp, (nuint)sdp.Length, nowMs));
    }
    public static unsafe void CallRingMedia(ulong stack, ulong call, in TelvarioCallConfig config, (string Name, string Value)[] configHeaders, ulong nowMs)
    {
        using var configHeadersArr = new TelvarioHeaderArray(configHeaders);
        var configHeadersConfig = config; configHeadersConfig.Headers = configHeadersArr.Address; configHeadersConfig.HeadersLen = configHeadersArr.Count;
        Telvario.Check(NativeMethods.telvario_call_ring_media(stack, call, in configHeadersConfig, nowMs));
    }
    public static unsafe void CallAnswer(ulong stack, ulong call, byte[] sdp, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_call_answer(stack, call, sdp, (nuint)sdp.Length, nowMs));
    }
    /// <summary>
    /// Sends only a media address string instead of SDP bytes or a config.
    /// </summary>
    public static unsafe void CallAnswerMedia(ulong stack, ulong call, string mediaAddress, ulong nowMs)
    {
        byte[] mediaAddressBytes = System.Text.Encoding.UTF8.GetBytes(mediaAddress);
        sbyte[] mediaAddressC = new sbyte[mediaAddressBytes.Length];
        Buffer.BlockCopy(mediaAddressBytes, 0, mediaAddressC, 0, mediaAddressBytes.Length);
        Telvario.Check(NativeMethods.telvario_call_answer_media(stack, call, mediaAddressC, (nuint)mediaAddressC.Length, nowMs));
    }
    public static unsafe void CallAnswerWith(ulong stack, ulong call, in TelvarioCallConfig config, (string Name, string Value)[] configHeaders, ulong nowMs)
    {
        using var configHeadersArr = new TelvarioHeaderArray(configHeaders);
        var configHeadersConfig = config; configHeadersConfig.Headers = configHeadersArr.Address; configHeadersConfig.HeadersLen = configHeadersArr.Count;
        Telvario.Check(NativeMethods.telvario_call_answer_with(stack, call, in configHeadersConfig, nowMs));
    }
    /// <summary>
    /// code is a raw uint passed as is, and nothing here checks its range.
    /// </summary>
    public static unsafe void CallReject(ulong stack, ulong call, uint code, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_call_reject(stack, call, code, nowMs));
    }
    public static unsafe void CallHangup(ulong stack, ulong call, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_call_hangup(stack, call, nowMs));
    }
    /// <summary>
    /// Unlike the config-based methods, passes the header array's Address and Count straight to the
    /// native call. The array is disposed when the method returns.
    /// </summary>
    public static unsafe void CallSetHeaders(ulong stack, ulong call, (string Name, string Value)[] headers)
    {
        using var headersArr = new TelvarioHeaderArray(headers);
        Telvario.Check(NativeMethods.telvario_call_set_headers(stack, call, headersArr.Address, headersArr.Count));
    }
    public static unsafe void CallHold(ulong stack, ulong call, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_call_hold(stack, call, nowMs));
    }
    public static unsafe void CallResume(ulong stack, ulong call, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_call_resume(stack, call, nowMs));
    }
    /// <summary>
    /// All codecs travel in one UTF-8 string, so any list format is the caller's to build.
    /// </summary>
    public static unsafe void CallChangeCodecs(ulong stack, ulong call, string codecs, ulong nowMs)
    {
        byte[] codecsBytes = System.Text.Encoding.UTF8.GetBytes(codecs);
        sbyte[] codecsC = new sbyte[codecsBytes.Length];
        Buffer.BlockCopy(codecsBytes, 0, codecsC, 0, codecsBytes.Length);
        Telvario.Check(NativeMethods.telvario_call_change_codecs(stack, call, codecsC, (nuint)codecsC.Length, nowMs));
    }
    public static unsafe void CallRestartIce(ulong stack, ulong call, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_call_restart_ice(stack, call, nowMs));
    }
    /// <summary>
    /// Two address strings are encoded separately, each with its own byte length.
    /// </summary>
    public static unsafe void CallMediaReaddress(ulong stack, ulong call, string mediaAddress, string publicAddress, ulong nowMs)
    {
        byte[] mediaAddressBytes = System.Text.Encoding.UTF8.GetBytes(mediaAddress);
        sbyte[] mediaAddressC = new sbyte[mediaAddressBytes.Length];
        Buffer.BlockCopy(mediaAddressBytes, 0, mediaAddressC, 0, mediaAddressBytes.Length);
        byte[] publicAddressBytes = System.Text.Encoding.UTF8.GetBytes(publicAddress);
        sbyte[] publicAddressC = new sbyte[publicAddressBytes.Length];
        Buffer.BlockCopy(publicAddressBytes, 0, publicAddressC, 0, publicAddressBytes.Length);
        Telvario.Check(NativeMethods.telvario_call_media_readdress(stack, call, mediaAddressC, (nuint)mediaAddressC.Length, publicAddressC, (nuint)publicAddressC.Length, nowMs));
    }
    /// <summary>
    /// Sends two numeric causes and a text. An empty text sends length 0, while a null text throws
    /// ArgumentNullException.
    /// </summary>
    public static unsafe void CallHangupFor(ulong stack, ulong call, uint sipCause, uint q850Cause, string text, ulong nowMs)
    {
        byte[] textBytes = System.Text.Encoding.UTF8.GetBytes(text);
        sbyte[] textC = new sbyte[textBytes.Length];
        Buffer.BlockCopy(textBytes, 0, textC, 0, textBytes.Length);
        Telvario.Check(NativeMethods.telvario_call_hangup_for(stack, call, sipCause, q850Cause, textC, (nuint)textC.Length, nowMs));
    }
    /// <summary>
    /// statusCode, a targets string and a reason string go in one call. Each string is encoded with
    /// its own length.
    /// </summary>
    public static unsafe void CallRedirect(ulong stack, ulong call, uint statusCode, string targets, string reason, ulong nowMs)
    {
        byte[] targetsBytes = System.Text.Encoding.UTF8.GetBytes(targets);
        sbyte[] targetsC = new sbyte[targetsBytes.Length];
        Buffer.BlockCopy(targetsBytes, 0, targetsC, 0, targetsBytes.Length);
        byte[] reasonBytes = System.Text.Encoding.UTF8.GetBytes(reason);
        sbyte[] reasonC = new sbyte[reasonBytes.Length];
        Buffer.BlockCopy(reasonBytes, 0, reasonC, 0, reasonBytes.Length);
        Telvario.Check(NativeMethods.telvario_call_redirect(stack, call, statusCode, targetsC, (nuint)targetsC.Length, reasonC, (nuint)reasonC.Length, nowMs));
    }
    /// <summary>
    /// which selects the identity list to count and is passed as a raw uint. CallIdentityText takes
    /// the same which with an index.
    /// </summary>
    public static unsafe nuint CallIdentityCount(ulong stack, ulong call, uint which)
    {
        nuint count;
        Telvario.Check(NativeMethods.telvario_call_identity_count(stack, call, which, out count));
        return count;
    }
    /// <summary>
    /// The returned len is not clamped to buffer.Length. Check it against the buffer size before
    /// decoding the text.
    /// </summary>
    public static unsafe nuint CallIdentityText(ulong stack, ulong call, nuint index, uint which, sbyte[] buffer)
    {
        nuint len;
        Telvario.Check(NativeMethods.telvario_call_identity_text(stack, call, index, which, buffer, (nuint)buffer.Length, out len));
        return len;
    }
    /// <summary>
    /// Takes two call handles on the same stack and returns nothing beyond the status.
    /// </summary>
    public static unsafe void CallJoin(ulong stack, ulong callA, ulong callB)
    {
        Telvario.Check(NativeMethods.telvario_call_join(stack, callA, callB));
    }
    public static unsafe void CallLeave(ulong stack, ulong call)
    {
        Telvario.Check(NativeMethods.telvario_call_leave(stack, call));
    }
    /// <summary>
    /// Takes SDP bytes whole. CallRejectSession is the numeric-code counterpart.
    /// </summary>
    public static unsafe void CallAcceptSession(ulong stack, ulong call, byte[] sdp, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_call_accept_session(stack, call, sdp, (nuint)sdp.Length, nowMs));
    }
    public static unsafe void CallRejectSession(ulong stack, ulong call, uint code, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_call_reject_session(stack, call, code, nowMs));
    }
    /// <summary>
    /// The digits go as one UTF-8 string. via and durationMs are raw uints passed as is.
    /// </summary>
    public static unsafe void CallSendDtmf(ulong stack, ulong call, string digits, uint via, uint durationMs, ulong nowMs)
    {
        byte[] digitsBytes = System.Text.Encoding.UTF8.GetBytes(digits);
        sbyte[] digitsC = new sbyte[digitsBytes.Length];
        Buffer.BlockCopy(digitsBytes, 0, digitsC, 0, digitsBytes.Length);
        Telvario.Check(NativeMethods.telvario_call_send_dtmf(stack, call, digitsC, (nuint)digitsC.Length, via, durationMs, nowMs));
    }
    public static unsafe void CallTransfer(ulong stack, ulong call, string target, ulong nowMs)
    {
        byte[] targetBytes = System.Text.Encoding.UTF8.GetBytes(target);
        sbyte[] targetC = new sbyte[targetBytes.Length];
        Buffer.BlockCopy(targetBytes, 0, targetC, 0, targetBytes.Length);
        Telvario.Check(NativeMethods.telvario_call_transfer(stack, call, targetC, (nuint)targetC.Length, nowMs));
    }
    /// <summary>
    /// Same header handling as AccountAdd. Returns a second call handle, consultCall, distinct from
    /// the call passed in. CallTransferTo takes such a pair as call and other.
    /// </summary>
    public static unsafe ulong CallConsult(ulong stack, ulong call, in TelvarioCallConfig config, (string Name, string Value)[] configHeaders, ulong nowMs)
    {
        using var configHeadersArr = new TelvarioHeaderArray(configHeaders);
        var configHeadersConfig = config; configHeadersConfig.Headers = configHeadersArr.Address; configHeadersConfig.HeadersLen = configHeadersArr.Count;
        ulong consultCall;
        Telvario.Check(NativeMethods.telvario_call_consult(stack, call, in configHeadersConfig, out consultCall, nowMs));
        return consultCall;
    }
    public static unsafe void CallTransferTo(ulong stack, ulong call, ulong other, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_call_transfer_to(stack, call, other, nowMs));
    }
    /// <summary>
    /// Same header handling as AccountAdd. The returned transferCall is a new handle.
    /// CallAcceptTransferPlaced takes an already placed call handle instead of a config.
    /// </summary>
    public static unsafe ulong CallAcceptTransfer(ulong stack, ulong call, in TelvarioCallConfig config, (string Name, string Value)[] configHeaders, ulong nowMs)
    {
        using var configHeadersArr = new TelvarioHeaderArray(configHeaders);
        var configHeadersConfig = config; configHeadersConfig.Headers = configHeadersArr.Address; configHeadersConfig.HeadersLen = configHeadersArr.Count;
        ulong transferCall;
        Telvario.Check(NativeMethods.telvario_call_accept_transfer(stack, call, in configHeadersConfig, out transferCall, nowMs));
        return transferCall;
    }
    public static unsafe void CallRejectTransfer(ulong stack, ulong call, uint code, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_call_reject_transfer(stack, call, code, nowMs));
    }
    public static unsafe void CallAcceptTransferPlaced(ulong stack, ulong call, ulong placed, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_call_accept_transfer_placed(stack, call, placed, nowMs));
    }
    public static unsafe uint CallState(ulong stack, ulong call)
    {
        uint state;
        Telvario.Check(NativeMethods.telvario_call_state(stack, call, out state));
        return state;
    }
    /// <summary>
    /// Both hold values come back together in one named tuple from a single native call.
    /// </summary>
    public static unsafe (uint LocalHold, uint RemoteHold) CallHoldState(ulong stack, ulong call)
    {
        uint localHold;
        uint remoteHold;
        Telvario.Check(NativeMethods.telvario_call_hold_state(stack, call, out localHold, out remoteHold));
        return (LocalHold: localHold, RemoteHold: remoteHold);
    }
    /// <summary>
    /// Same as StatusName: no Check, and Marshal.PtrToStringUTF8 gives null for a zero pointer.
    /// </summary>
    public static unsafe string CodecName(uint codec)
    {
        return Marshal.PtrToStringUTF8(NativeMethods.telvario_codec_name(codec));
    }
    public static unsafe nuint CodecCount()
    {
        nuint count;
        Telvario.Check(NativeMethods.telvario_codec_count(out count));
        return count;
    }
    /// <summary>
    /// index is not checked against CodecCount here. An index the engine rejects throws through
    /// Check.
    /// </summary>
    public static unsafe TelvarioCodecInfo CodecAt(nuint index)
    {
        TelvarioCodecInfo info = TelvarioCodecInfo.Sized();
        Telvario.Check(NativeMethods.telvario_codec_at(index, ref info));
        return info;
    }
    /// <summary>
    /// outCodecs is the caller's array, and its Length is the capacity. The returned count is not
    /// clamped to that capacity, so read only the smaller of count and outCodecs.Length.
    /// StackSrtpSuiteOrder works the same way.
    /// </summary>
    public static unsafe nuint StackCodecOrder(ulong stack, uint[] outCodecs)
    {
        nuint count;
        Telvario.Check(NativeMethods.telvario_stack_codec_order(stack, outCodecs, (nuint)outCodecs.Length, out count));
        return count;
    }
    /// <summary>
    /// Returns a media handle distinct from the call handle. The Media* methods take that handle
    /// alone, without the stack, and MediaRelease also takes it.
    /// </summary>
    public static unsafe ulong CallMedia(ulong stack, ulong call)
    {
        ulong media;
        Telvario.Check(NativeMethods.telvario_call_media(stack, call, out media));
        return media;
    }
    public static unsafe void MediaRelease(ulong media)
    {
        Telvario.Check(NativeMethods.telvario_media_release(media));
    }
    public static unsafe TelvarioMediaInfo MediaInfo(ulong media)
    {
        TelvarioMediaInfo info = TelvarioMediaInfo.Sized();
        Telvario.Check(NativeMethods.telvario_media_info(media, ref info));
        return info;
    }
    /// <summary>
    /// Reports the count of codec candidates that MediaCodecCandidateAt indexes, as nuint.
    /// </summary>
    public static unsafe nuint MediaCodecCandidateCount(ulong media)
    {
        nuint count;
        Telvario.Check(NativeMethods.telvario_media_codec_candidate_count(media, out count));
        return count;
    }
    public static unsafe TelvarioCodecCandidate MediaCodecCandidateAt(ulong media, nuint index)
    {
        TelvarioCodecCandidate candidate = TelvarioCodecCandidate.Sized();
        Telvario.Check(NativeMethods.telvario_media_codec_candidate_at(media, index, ref candidate));
        return candidate;
    }
    public static unsafe nuint MediaPathCandidateCount(ulong media)
    {
        nuint count;
        Telvario.Check(NativeMethods.telvario_media_path_candidate_count(media, out count));
        return count;
    }
    /// <summary>
    /// Unlike the other *At readers, creates no Sized() struct. It hands the caller's outCandidate
    /// to the native call as it is, and that struct is filled in place.
    /// </summary>
    public static unsafe void MediaPathCandidateAt(ulong media, nuint index, ref TelvarioPathCandidate outCandidate)
    {
        Telvario.Check(NativeMethods.telvario_media_path_candidate_at(media, index, ref outCandidate));
    }
    /// <summary>
    /// nowMs goes with the statistics read, and the result is a fresh Sized() struct each time.
    /// </summary>
    public static unsafe TelvarioStreamStats MediaStatistics(ulong media, ulong nowMs)
    {
        TelvarioStreamStats stats = TelvarioStreamStats.Sized();
        Telvario.Check(NativeMethods.telvario_media_statistics(media, nowMs, ref stats));
        return stats;
    }
    /// <summary>
    /// data.Length is sent as the packet size, so a receive buffer longer than the packet must be
    /// trimmed to the received bytes first. The same holds for StackReceiveDatagram,
    /// StackReceiveStun, StackTurnReceive and MediaReceiveText. from is encoded as UTF-8 with its
    /// length.
    /// </summary>
    public static unsafe uint MediaReceive(ulong media, byte[] data, string from, ulong nowMs)
    {
        byte[] fromBytes = System.Text.Encoding.UTF8.GetBytes(from);
        sbyte[] fromC = new sbyte[fromBytes.Length];
        Buffer.BlockCopy(fromBytes, 0, fromC, 0, fromBytes.Length);
        uint count;
        Telvario.Check(NativeMethods.telvario_media_receive(media, data, (nuint)data.Length, fromC, (nuint)fromC.Length, nowMs, out count));
        return count;
    }
    /// <summary>
    /// samples is the caller's buffer, and its Length is the capacity. Count and Playout come back
    /// together as the engine reports them.
    /// </summary>
    public static unsafe (nuint Count, uint Playout) MediaPlayback(ulong media, short[] samples)
    {
        nuint count;
        uint playout;
        Telvario.Check(NativeMethods.telvario_media_playback(media, samples, (nuint)samples.Length, out count, out playout));
        return (Count: count, Playout: playout);
    }
    /// <summary>
    /// packet is the caller's struct, filled in place through ref, so one struct can be reused
    /// across calls. MediaPollRtcp, MediaPollTransmit, MediaPollText and MediaPollRecording take
    /// their packet the same way.
    /// </summary>
    public static unsafe void MediaCapture(ulong media, ulong nowMs, short[] samples, ref TelvarioMediaPacket packet)
    {
        Telvario.Check(NativeMethods.telvario_media_capture(media, nowMs, samples, (nuint)samples.Length, ref packet));
    }
    public static unsafe void MediaSetAppRate(ulong media, uint hz)
    {
        Telvario.Check(NativeMethods.telvario_media_set_app_rate(media, hz));
    }
    public static unsafe void MediaAttachProcessor(ulong media, nint callback, nint userData)
    {
        Telvario.Check(NativeMethods.telvario_media_attach_processor(media, callback, userData));
    }
    /// <summary>
    /// The uint result is passed back raw, as with MediaResetProcessor.
    /// </summary>
    public static unsafe uint MediaDetachProcessor(ulong media)
    {
        uint detached;
        Telvario.Check(NativeMethods.telvario_media_detach_processor(media, out detached));
        return detached;
    }
    public static unsafe uint MediaResetProcessor(ulong media)
    {
        uint reset;
        Telvario.Check(NativeMethods.telvario_media_reset_processor(media, out reset));
        return reset;
    }
    /// <summary>
    /// Works on two media handles in one call. mic and local are sent with their own lengths, and
    /// packetA and packetB are filled in place in that order.
    /// </summary>
    public static unsafe void MediaMix(ulong mediaA, ulong mediaB, ulong nowMs, short[] mic, short[] local, ref TelvarioMediaPacket packetA, ref TelvarioMediaPacket packetB)
    {
        Telvario.Check(NativeMethods.telvario_media_mix(mediaA, mediaB, nowMs, mic, (nuint)mic.Length, local, (nuint)local.Length, ref packetA, ref packetB));
    }
    public static unsafe void MediaPollRtcp(ulong media, ulong nowMs, ref TelvarioMediaPacket packet)
    {
        Telvario.Check(NativeMethods.telvario_media_poll_rtcp(media, nowMs, ref packet));
    }
    public static unsafe void MediaPollTransmit(ulong media, ulong nowMs, ref TelvarioMediaPacket packet)
    {
        Telvario.Check(NativeMethods.telvario_media_poll_transmit(media, nowMs, ref packet));
    }
    /// <summary>
    /// Takes only the stack and returns the call handle the packet belongs to, together with the
    /// filled packet.
    /// </summary>
    public static unsafe ulong StackPollFarewell(ulong stack, ref TelvarioMediaPacket packet)
    {
        ulong call;
        Telvario.Check(NativeMethods.telvario_stack_poll_farewell(stack, out call, ref packet));
        return call;
    }
    /// <summary>
    /// Count and Index come back as one tuple from a single native call.
    /// </summary>
    public static unsafe (uint Count, nuint Index) MediaDialling(ulong media)
    {
        uint count;
        nuint index;
        Telvario.Check(NativeMethods.telvario_media_dialling(media, out count, out index));
        return (Count: count, Index: index);
    }
    public static unsafe void MediaStopDialling(ulong media)
    {
        Telvario.Check(NativeMethods.telvario_media_stop_dialling(media));
    }
    /// <summary>
    /// path is sent as UTF-8 bytes with no terminator. MediaRecordStartWith adds a
    /// TelvarioRecordingOptions passed by read-only reference.
    /// </summary>
    public static unsafe void MediaRecordStart(ulong media, string path)
    {
        byte[] pathBytes = System.Text.Encoding.UTF8.GetBytes(path);
        sbyte[] pathC = new sbyte[pathBytes.Length];
        Buffer.BlockCopy(pathBytes, 0, pathC, 0, pathBytes.Length);
        Telvario.Check(NativeMethods.telvario_media_record_start(media, pathC, (nuint)pathC.Length));
    }
    public static unsafe void MediaRecordStop(ulong media)
    {
        Telvario.Check(NativeMethods.telvario_media_record_stop(media));
    }
    /// <summary>
    /// Active is a uint flag rather than a bool, and RecordedMs is a ulong, both from one native
    /// call.
    /// </summary>
    public static unsafe (uint Active, ulong RecordedMs) MediaRecordState(ulong media)
    {
        uint active;
        ulong recordedMs;
        Telvario.Check(NativeMethods.telvario_media_record_state(media, out active, out recordedMs));
        return (Active: active, RecordedMs: recordedMs);
    }
    /// <summary>
    /// transmit is the caller's struct, filled in place. StackPollStun takes a TelvarioTransmit the
    /// same way.
    /// </summary>
    public static unsafe void StackPollTransmit(ulong stack, ref TelvarioTransmit transmit)
    {
        Telvario.Check(NativeMethods.telvario_stack_poll_transmit(stack, ref transmit));
    }
    /// <summary>
    /// The datagram bytes go whole, with the from and to address strings each encoded with its own
    /// length.
    /// </summary>
    public static unsafe void StackReceiveDatagram(ulong stack, uint transport, byte[] data, string from, string to, ulong nowMs)
    {
        byte[] fromBytes = System.Text.Encoding.UTF8.GetBytes(from);
        sbyte[] fromC = new sbyte[fromBytes.Length];
        Buffer.BlockCopy(fromBytes, 0, fromC, 0, fromBytes.Length);
        byte[] toBytes = System.Text.Encoding.UTF8.GetBytes(to);
        sbyte[] toC = new sbyte[toBytes.Length];
        Buffer.BlockCopy(toBytes, 0, toC, 0, toBytes.Length);
        Telvario.Check(NativeMethods.telvario_stack_receive_datagram(stack, transport, data, (nuint)data.Length, fromC, (nuint)fromC.Length, toC, (nuint)toC.Length, nowMs));
    }
    /// <summary>
    /// Sends stream bytes with no address strings, because the transport value alone identifies the
    /// connection.
    /// </summary>
    public static unsafe void StackReceiveStream(ulong stack, uint transport, byte[] data, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_stack_receive_stream(stack, transport, data, (nuint)data.Length, nowMs));
    }
    /// <summary>
    /// The accepted value comes back as a raw uint.
    /// </summary>
    public static unsafe uint StackTransportBind(ulong stack, uint transport, uint protocol, string local, string remote, ulong nowMs)
    {
        byte[] localBytes = System.Text.Encoding.UTF8.GetBytes(local);
        sbyte[] localC = new sbyte[localBytes.Length];
        Buffer.BlockCopy(localBytes, 0, localC, 0, localBytes.Length);
        byte[] remoteBytes = System.Text.Encoding.UTF8.GetBytes(remote);
        sbyte[] remoteC = new sbyte[remoteBytes.Length];
        Buffer.BlockCopy(remoteBytes, 0, remoteC, 0, remoteBytes.Length);
        uint accepted;
        Telvario.Check(NativeMethods.telvario_stack_transport_bind(stack, transport, protocol, localC, (nuint)localC.Length, remoteC, (nuint)remoteC.Length, nowMs, out accepted));
        return accepted;
    }
    public static unsafe void StackTransportFailed(ulong stack, uint transport, uint error, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_stack_transport_failed(stack, transport, error, nowMs));
    }
    /// <summary>
    /// Takes a whole TelvarioTransportFailure struct by read-only reference. StackTransportFailed
    /// takes just a transport and an error number.
    /// </summary>
    public static unsafe void StackTransportFailedWith(ulong stack, in TelvarioTransportFailure failure, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_stack_transport_failed_with(stack, in failure, nowMs));
    }
    public static unsafe void StackStreamClosed(ulong stack, uint transport, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_stack_stream_closed(stack, transport, nowMs));
    }
    public static unsafe void StackStreamOpening(ulong stack, in TelvarioStreamOpening opening)
    {
        Telvario.Check(NativeMethods.telvario_stack_stream_opening(stack, in opening));
    }
    /// <summary>
    /// All servers go in one UTF-8 string, and nowMs goes alongside.
    /// </summary>
    public static unsafe void StackStunServers(ulong stack, string servers, ulong nowMs)
    {
        byte[] serversBytes = System.Text.Encoding.UTF8.GetBytes(servers);
        sbyte[] serversC = new sbyte[serversBytes.Length];
        Buffer.BlockCopy(serversBytes, 0, serversC, 0, serversBytes.Length);
        Telvario.Check(NativeMethods.telvario_stack_stun_servers(stack, serversC, (nuint)serversC.Length, nowMs));
    }
    /// <summary>
    /// local is sent as UTF-8 bytes with its length. StackNatUnmap takes the same form.
    /// </summary>
    public static unsafe void StackNatMap(ulong stack, string local, ulong nowMs)
    {
        byte[] localBytes = System.Text.Encoding.UTF8.GetBytes(local);
        sbyte[] localC = new sbyte[localBytes.Length];
        Buffer.BlockCopy(localBytes, 0, localC, 0, localBytes.Length);
        Telvario.Check(NativeMethods.telvario_stack_nat_map(stack, localC, (nuint)localC.Length, nowMs));
    }
    public static unsafe void StackNatUnmap(ulong stack, string local, ulong nowMs)
    {
        byte[] localBytes = System.Text.Encoding.UTF8.GetBytes(local);
        sbyte[] localC = new sbyte[localBytes.Length];
        Buffer.BlockCopy(localBytes, 0, localC, 0, localBytes.Length);
        Telvario.Check(NativeMethods.telvario_stack_nat_unmap(stack, localC, (nuint)localC.Length, nowMs));
    }
    public static unsafe void StackPollStun(ulong stack, ref TelvarioTransmit transmit)
    {
        Telvario.Check(NativeMethods.telvario_stack_poll_stun(stack, ref transmit));
    }
    /// <summary>
    /// The packet bytes go whole, with the from and to strings encoded separately.
    /// </summary>
    public static unsafe void StackReceiveStun(ulong stack, byte[] data, string from, string to, ulong nowMs)
    {
        byte[] fromBytes = System.Text.Encoding.UTF8.GetBytes(from);
        sbyte[] fromC = new sbyte[fromBytes.Length];
        Buffer.BlockCopy(fromBytes, 0, fromC, 0, fromBytes.Length);
        byte[] toBytes = System.Text.Encoding.UTF8.GetBytes(to);
        sbyte[] toC = new sbyte[toBytes.Length];
        Buffer.BlockCopy(toBytes, 0, toC, 0, toBytes.Length);
        Telvario.Check(NativeMethods.telvario_stack_receive_stun(stack, data, (nuint)data.Length, fromC, (nuint)fromC.Length, toC, (nuint)toC.Length, nowMs));
    }
    /// <summary>
    /// The TURN calls take the local address string as the key, with no transport number.
    /// StackTurnReceive adds the data bytes, and StackTurnClosed takes only the address and time.
    /// </summary>
    public static unsafe void StackTurnConnected(ulong stack, string local, ulong nowMs)
    {
        byte[] localBytes = System.Text.Encoding.UTF8.GetBytes(local);
        sbyte[] localC = new sbyte[localBytes.Length];
        Buffer.BlockCopy(localBytes, 0, localC, 0, localBytes.Length);
        Telvario.Check(NativeMethods.telvario_stack_turn_connected(stack, localC, (nuint)localC.Length, nowMs));
    }
    public static unsafe void StackTurnReceive(ulong stack, string local, byte[] data, ulong nowMs)
    {
        byte[] localBytes = System.Text.Encoding.UTF8.GetBytes(local);
        sbyte[] localC = new sbyte[localBytes.Length];
        Buffer.BlockCopy(localBytes, 0, localC, 0, localBytes.Length);
        Telvario.Check(NativeMethods.telvario_stack_turn_receive(stack, localC, (nuint)localC.Length, data, (nuint)data.Length, nowMs));
    }
    public static unsafe void StackTurnClosed(ulong stack, string local, ulong nowMs)
    {
        byte[] localBytes = System.Text.Encoding.UTF8.GetBytes(local);
        sbyte[] localC = new sbyte[localBytes.Length];
        Buffer.BlockCopy(localBytes, 0, localC, 0, localBytes.Length);
        Telvario.Check(NativeMethods.telvario_stack_turn_closed(stack, localC, (nuint)localC.Length, nowMs));
    }
    /// <summary>
    /// Same as StatusName: no Check, and a zero pointer gives null.
    /// </summary>
    public static unsafe string EventKindName(uint kind)
    {
        return Marshal.PtrToStringUTF8(NativeMethods.telvario_event_kind_name(kind));
    }
    /// <summary>
    /// Needs no stack handle: it takes raw message bytes and a header name, both sent with their
    /// lengths.
    /// </summary>
    public static unsafe nuint MessageHeaderCount(byte[] message, string name)
    {
        byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(name);
        sbyte[] nameC = new sbyte[nameBytes.Length];
        Buffer.BlockCopy(nameBytes, 0, nameC, 0, nameBytes.Length);
        nuint count;
        Telvario.Check(NativeMethods.telvario_message_header_count(message, (nuint)message.Length, nameC, (nuint)nameC.Length, out count));
        return count;
    }
    /// <summary>
    /// Offset and Length come back as reported, with no check here against message.Length. Validate
    /// them before slicing message. MessageHeaderElement returns its pair the same way.
    /// </summary>
    public static unsafe (nuint Offset, nuint Length) MessageHeader(byte[] message, string name, nuint index)
    {
        byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(name);
        sbyte[] nameC = new sbyte[nameBytes.Length];
        Buffer.BlockCopy(nameBytes, 0, nameC, 0, nameBytes.Length);
        nuint offset;
        nuint len;
        Telvario.Check(NativeMethods.telvario_message_header(message, (nuint)message.Length, nameC, (nuint)nameC.Length, index, out offset, out len));
        return (Offset: offset, Length: len);
    }
    /// <summary>
    /// Counts elements for the named header. MessageHeaderElement takes the same name with an
    /// index.
    /// </summary>
    public static unsafe nuint MessageHeaderElementCount(byte[] message, string name)
    {
        byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(name);
        sbyte[] nameC = new sbyte[nameBytes.Length];
        Buffer.BlockCopy(nameBytes, 0, nameC, 0, nameBytes.Length);
        nuint count;
        Telvario.Check(NativeMethods.telvario_message_header_element_count(message, (nuint)message.Length, nameC, (nuint)nameC.Length, out count));
        return count;
    }
    public static unsafe (nuint Offset, nuint Length) MessageHeaderElement(byte[] message, string name, nuint index)
    {
        byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(name);
        sbyte[] nameC = new sbyte[nameBytes.Length];
        Buffer.BlockCopy(nameBytes, 0, nameC, 0, nameBytes.Length);
        nuint offset;
        nuint len;
        Telvario.Check(NativeMethods.telvario_message_header_element(message, (nuint)message.Length, nameC, (nuint)nameC.Length, index, out offset, out len));
        return (Offset: offset, Length: len);
    }
    /// <summary>
    /// Filled the Sized-then-ref way with nowMs. StackResumed takes only the stack and time.
    /// </summary>
    public static unsafe TelvarioSuspending StackSuspending(ulong stack, ulong nowMs)
    {
        TelvarioSuspending result = TelvarioSuspending.Sized();
        Telvario.Check(NativeMethods.telvario_stack_suspending(stack, nowMs, ref result));
        return result;
    }
    public static unsafe void StackResumed(ulong stack, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_stack_resumed(stack, nowMs));
    }
    /// <summary>
    /// Sends a from side and a to side, each as a link value, an address, an interface name and a
    /// resolves flag. The four strings are encoded one by one with their own lengths. The recovery
    /// value comes back as a raw uint.
    /// </summary>
    public static unsafe uint StackNetworkChanged(ulong stack, uint fromLink, string fromAddress, string fromInterface, uint fromResolves, uint toLink, string toAddress, string toInterface, uint toResolves, ulong nowMs)
    {
        byte[] fromAddressBytes = System.Text.Encoding.UTF8.GetBytes(fromAddress);
        sbyte[] fromAddressC = new sbyte[fromAddressBytes.Length];
        Buffer.BlockCopy(fromAddressBytes, 0, fromAddressC, 0, fromAddressBytes.Length);
        byte[] fromInterfaceBytes = System.Text.Encoding.UTF8.GetBytes(fromInterface);
        sbyte[] fromInterfaceC = new sbyte[fromInterfaceBytes.Length];
        Buffer.BlockCopy(fromInterfaceBytes, 0, fromInterfaceC, 0, fromInterfaceBytes.Length);
        byte[] toAddressBytes = System.Text.Encoding.UTF8.GetBytes(toAddress);
        sbyte[] toAddressC = new sbyte[toAddressBytes.Length];
        Buffer.BlockCopy(toAddressBytes, 0, toAddressC, 0, toAddressBytes.Length);
        byte[] toInterfaceBytes = System.Text.Encoding.UTF8.GetBytes(toInterface);
        sbyte[] toInterfaceC = new sbyte[toInterfaceBytes.Length];
        Buffer.BlockCopy(toInterfaceBytes, 0, toInterfaceC, 0, toInterfaceBytes.Length);
        uint recovery;
        Telvario.Check(NativeMethods.telvario_stack_network_changed(stack, fromLink, fromAddressC, (nuint)fromAddressC.Length, fromInterfaceC, (nuint)fromInterfaceC.Length, fromResolves, toLink, toAddressC, (nuint)toAddressC.Length, toInterfaceC, (nuint)toInterfaceC.Length, toResolves, nowMs, out recovery));
        return recovery;
    }
    /// <summary>
    /// Takes only the stack and time. StackNameResolutionLost has the same shape.
    /// </summary>
    public static unsafe void StackInterfaceLost(ulong stack, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_stack_interface_lost(stack, nowMs));
    }
    public static unsafe void StackNameResolutionLost(ulong stack, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_stack_name_resolution_lost(stack, nowMs));
    }
    /// <summary>
    /// The remote and contact strings are encoded separately, and transport identifies which
    /// binding is meant.
    /// </summary>
    public static unsafe void AccountRebind(ulong stack, ulong account, uint transport, string remote, string contact, ulong nowMs)
    {
        byte[] remoteBytes = System.Text.Encoding.UTF8.GetBytes(remote);
        sbyte[] remoteC = new sbyte[remoteBytes.Length];
        Buffer.BlockCopy(remoteBytes, 0, remoteC, 0, remoteBytes.Length);
        byte[] contactBytes = System.Text.Encoding.UTF8.GetBytes(contact);
        sbyte[] contactC = new sbyte[contactBytes.Length];
        Buffer.BlockCopy(contactBytes, 0, contactC, 0, contactBytes.Length);
        Telvario.Check(NativeMethods.telvario_account_rebind(stack, account, transport, remoteC, (nuint)remoteC.Length, contactC, (nuint)contactC.Length, nowMs));
    }
    public static unsafe void StackColdStart(ulong stack, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_stack_cold_start(stack, nowMs));
    }
    /// <summary>
    /// Writes into the caller's buffer, with buffer.Length as the capacity, and returns the count
    /// written. AccountThaw sends snapshot.Length in full, so a buffer passed on to it must first
    /// be trimmed to written.
    /// </summary>
    public static unsafe nuint AccountFreeze(ulong stack, ulong account, byte[] buffer, ulong nowMs)
    {
        nuint written;
        Telvario.Check(NativeMethods.telvario_account_freeze(stack, account, buffer, (nuint)buffer.Length, out written, nowMs));
        return written;
    }
    /// <summary>
    /// asleepMs and nowMs are separate values, so a caller passes both the sleeping time and the
    /// current time.
    /// </summary>
    public static unsafe void AccountThaw(ulong stack, ulong account, byte[] snapshot, ulong asleepMs, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_account_thaw(stack, account, snapshot, (nuint)snapshot.Length, asleepMs, nowMs));
    }
    /// <summary>
    /// Ready is a uint flag and DeadlineMs a ulong, returned together.
    /// </summary>
    public static unsafe (uint Ready, ulong DeadlineMs) AccountTimeToReady(ulong stack, ulong account)
    {
        uint ready;
        ulong deadlineMs;
        Telvario.Check(NativeMethods.telvario_account_time_to_ready(stack, account, out ready, out deadlineMs));
        return (Ready: ready, DeadlineMs: deadlineMs);
    }
    /// <summary>
    /// Unlike its neighbours, takes no nowMs. It takes a dialog handle, an addresses string and a
    /// protocol.
    /// </summary>
    public static unsafe void StackResolved(ulong stack, ulong dialog, string addresses, uint protocol)
    {
        byte[] addressesBytes = System.Text.Encoding.UTF8.GetBytes(addresses);
        sbyte[] addressesC = new sbyte[addressesBytes.Length];
        Buffer.BlockCopy(addressesBytes, 0, addressesC, 0, addressesBytes.Length);
        Telvario.Check(NativeMethods.telvario_stack_resolved(stack, dialog, addressesC, (nuint)addressesC.Length, protocol));
    }
    /// <summary>
    /// The registrar address goes as a UTF-8 string with its byte length.
    /// </summary>
    public static unsafe void AccountRetarget(ulong stack, ulong account, string registrarAddress, ulong nowMs)
    {
        byte[] registrarAddressBytes = System.Text.Encoding.UTF8.GetBytes(registrarAddress);
        sbyte[] registrarAddressC = new sbyte[registrarAddressBytes.Length];
        Buffer.BlockCopy(registrarAddressBytes, 0, registrarAddressC, 0, registrarAddressBytes.Length);
        Telvario.Check(NativeMethods.telvario_account_retarget(stack, account, registrarAddressC, (nuint)registrarAddressC.Length, nowMs));
    }
    /// <summary>
    /// Returns the bytes written, not clamped to buffer.Length. Decode only the first written bytes
    /// after checking them against the buffer size. StackDiagnosticsJson works the same way.
    /// </summary>
    public static unsafe nuint CallRecordJson(ulong stack, ulong call, sbyte[] buffer)
    {
        nuint written;
        Telvario.Check(NativeMethods.telvario_call_record_json(stack, call, buffer, (nuint)buffer.Length, out written));
        return written;
    }
    public static unsafe nuint StackDiagnosticsJson(ulong stack, sbyte[] buffer)
    {
        nuint written;
        Telvario.Check(NativeMethods.telvario_stack_diagnostics_json(stack, buffer, (nuint)buffer.Length, out written));
        return written;
    }
    /// <summary>
    /// Filled the Sized-then-ref way from a subscription handle. SubscriptionConferenceUserAt and
    /// SubscriptionConferenceText take an index on that same handle.
    /// </summary>
    public static unsafe TelvarioConference SubscriptionConference(ulong stack, ulong subscription)
    {
        TelvarioConference info = TelvarioConference.Sized();
        Telvario.Check(NativeMethods.telvario_subscription_conference(stack, subscription, ref info));
        return info;
    }
    public static unsafe TelvarioConferenceUser SubscriptionConferenceUserAt(ulong stack, ulong subscription, nuint index)
    {
        TelvarioConferenceUser user = TelvarioConferenceUser.Sized();
        Telvario.Check(NativeMethods.telvario_subscription_conference_user_at(stack, subscription, index, ref user));
        return user;
    }
    public static unsafe nuint SubscriptionConferenceText(ulong stack, ulong subscription, nuint index, uint which, sbyte[] buffer)
    {
        nuint len;
        Telvario.Check(NativeMethods.telvario_subscription_conference_text(stack, subscription, index, which, buffer, (nuint)buffer.Length, out len));
        return len;
    }
    /// <summary>
    /// focus is a raw uint passed as is.
    /// </summary>
    public static unsafe void CallSetFocus(ulong stack, ulong call, uint focus)
    {
        Telvario.Check(NativeMethods.telvario_call_set_focus(stack, call, focus));
    }
    /// <summary>
    /// The URI length is returned unclamped, so check it against buffer.Length before reading.
    /// </summary>
    public static unsafe nuint CallConferenceUri(ulong stack, ulong call, sbyte[] buffer)
    {
        nuint len;
        Telvario.Check(NativeMethods.telvario_call_conference_uri(stack, call, buffer, (nuint)buffer.Length, out len));
        return len;
    }
    /// <summary>
    /// Returns a subscription handle, the same ulong kind that SubscriptionConference and
    /// SubscriptionEnd take.
    /// </summary>
    public static unsafe ulong CallSubscribeConference(ulong stack, ulong call, ulong nowMs)
    {
        ulong subscription;
        Telvario.Check(NativeMethods.telvario_call_subscribe_conference(stack, call, out subscription, nowMs));
        return subscription;
    }
    /// <summary>
    /// presence goes by read-only reference. AccountUnpublishPresence takes only the account and
    /// time.
    /// </summary>
    public static unsafe void AccountPublishPresence(ulong stack, ulong account, in TelvarioPresence presence, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_account_publish_presence(stack, account, in presence, nowMs));
    }
    public static unsafe void AccountUnpublishPresence(ulong stack, ulong account, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_account_unpublish_presence(stack, account, nowMs));
    }
    /// <summary>
    /// Takes no nowMs, while MediaPollText and MediaReceiveText do.
    /// </summary>
    public static unsafe void MediaSendText(ulong media, string text)
    {
        byte[] textBytes = System.Text.Encoding.UTF8.GetBytes(text);
        sbyte[] textC = new sbyte[textBytes.Length];
        Buffer.BlockCopy(textBytes, 0, textC, 0, textBytes.Length);
        Telvario.Check(NativeMethods.telvario_media_send_text(media, textC, (nuint)textC.Length));
    }
    public static unsafe void MediaPollText(ulong media, ulong nowMs, ref TelvarioMediaPacket packet)
    {
        Telvario.Check(NativeMethods.telvario_media_poll_text(media, nowMs, ref packet));
    }
    /// <summary>
    /// accepted comes back as a raw uint.
    /// </summary>
    public static unsafe uint MediaReceiveText(ulong media, byte[] data, string from, ulong nowMs)
    {
        byte[] fromBytes = System.Text.Encoding.UTF8.GetBytes(from);
        sbyte[] fromC = new sbyte[fromBytes.Length];
        Buffer.BlockCopy(fromBytes, 0, fromC, 0, fromBytes.Length);
        uint accepted;
        Telvario.Check(NativeMethods.telvario_media_receive_text(media, data, (nuint)data.Length, fromC, (nuint)fromC.Length, nowMs, out accepted));
        return accepted;
    }
    /// <summary>
    /// Returns a recording handle. CallStopRecordingTo takes the call handle, not that recording
    /// handle.
    /// </summary>
    public static unsafe ulong CallRecordTo(ulong stack, ulong call, in TelvarioRecordConfig config, ulong nowMs)
    {
        ulong recording;
        Telvario.Check(NativeMethods.telvario_call_record_to(stack, call, in config, out recording, nowMs));
        return recording;
    }
    public static unsafe void CallStopRecordingTo(ulong stack, ulong call, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_call_stop_recording_to(stack, call, nowMs));
    }
    /// <summary>
    /// got is a uint that the engine sets, while packet is filled in place.
    /// </summary>
    public static unsafe uint MediaPollRecording(ulong media, ref TelvarioMediaPacket packet)
    {
        uint got;
        Telvario.Check(NativeMethods.telvario_media_poll_recording(media, ref packet, out got));
        return got;
    }
    /// <summary>
    /// The note is sent as UTF-8. StackRecordingStop writes into the caller's buffer and returns an
    /// unclamped count.
    /// </summary>
    public static unsafe void StackRecordingStart(ulong stack, string note)
    {
        byte[] noteBytes = System.Text.Encoding.UTF8.GetBytes(note);
        sbyte[] noteC = new sbyte[noteBytes.Length];
        Buffer.BlockCopy(noteBytes, 0, noteC, 0, noteBytes.Length);
        Telvario.Check(NativeMethods.telvario_stack_recording_start(stack, noteC, (nuint)noteC.Length));
    }
    public static unsafe nuint StackRecordingStop(ulong stack, sbyte[] buffer)
    {
        nuint count;
        Telvario.Check(NativeMethods.telvario_stack_recording_stop(stack, buffer, (nuint)buffer.Length, out count));
        return count;
    }
    /// <summary>
    /// Returns a count, as AudioDeviceCount does.
    /// </summary>
    public static unsafe nuint AudioRefresh(ulong stack)
    {
        nuint count;
        Telvario.Check(NativeMethods.telvario_audio_refresh(stack, out count));
        return count;
    }
    public static unsafe nuint AudioDeviceCount(ulong stack)
    {
        nuint count;
        Telvario.Check(NativeMethods.telvario_audio_device_count(stack, out count));
        return count;
    }
    /// <summary>
    /// Returns the device struct, filled Sized-then-ref, together with NameLen for the name written
    /// into buffer. NameLen is not clamped to buffer.Length.
    /// </summary>
    public static unsafe (TelvarioAudioDevice Device, nuint NameLen) AudioDeviceAt(ulong stack, nuint index, sbyte[] buffer)
    {
        TelvarioAudioDevice device = TelvarioAudioDevice.Sized();
        nuint nameLen;
        Telvario.Check(NativeMethods.telvario_audio_device_at(stack, index, ref device, buffer, (nuint)buffer.Length, out nameLen));
        return (Device: device, NameLen: nameLen);
    }
    /// <summary>
    /// role and device are raw uints. AudioSelection returns the selected and running values for a
    /// role as one tuple.
    /// </summary>
    public static unsafe void AudioSelect(ulong stack, uint role, uint device)
    {
        Telvario.Check(NativeMethods.telvario_audio_select(stack, role, device));
    }
    public static unsafe (uint Selected, uint Running) AudioSelection(ulong stack, uint role)
    {
        uint selected;
        uint running;
        Telvario.Check(NativeMethods.telvario_audio_selection(stack, role, out selected, out running));
        return (Selected: selected, Running: running);
    }
    /// <summary>
    /// direction and gain are raw uints. AudioGain reads back by the same direction, and the mute
    /// and level calls below use the same direction parameter.
    /// </summary>
    public static unsafe void AudioSetGain(ulong stack, uint direction, uint gain)
    {
        Telvario.Check(NativeMethods.telvario_audio_set_gain(stack, direction, gain));
    }
    public static unsafe uint AudioGain(ulong stack, uint direction)
    {
        uint gain;
        Telvario.Check(NativeMethods.telvario_audio_gain(stack, direction, out gain));
        return gain;
    }
    /// <summary>
    /// muted is a uint flag, not a bool, both here and in what AudioMuted returns.
    /// </summary>
    public static unsafe void AudioSetMuted(ulong stack, uint direction, uint muted)
    {
        Telvario.Check(NativeMethods.telvario_audio_set_muted(stack, direction, muted));
    }
    public static unsafe uint AudioMuted(ulong stack, uint direction)
    {
        uint muted;
        Telvario.Check(NativeMethods.telvario_audio_muted(stack, direction, out muted));
        return muted;
    }
    public static unsafe uint AudioLevel(ulong stack, uint direction)
    {
        uint level;
        Telvario.Check(NativeMethods.telvario_audio_level(stack, direction, out level));
        return level;
    }
    public static unsafe void AudioActivate(ulong stack)
    {
        Telvario.Check(NativeMethods.telvario_audio_activate(stack));
    }
    public static unsafe void AudioDeactivate(ulong stack)
    {
        Telvario.Check(NativeMethods.telvario_audio_deactivate(stack));
    }
    /// <summary>
    /// Sends the samples whole with their Length, plus the sample rate and a uint looped flag.
    /// </summary>
    public static unsafe void AudioRing(ulong stack, short[] samples, uint sampleRateHz, uint looped)
    {
        Telvario.Check(NativeMethods.telvario_audio_ring(stack, samples, (nuint)samples.Length, sampleRateHz, looped));
    }
    public static unsafe void AudioStopRinging(ulong stack)
    {
        Telvario.Check(NativeMethods.telvario_audio_stop_ringing(stack));
    }
    /// <summary>
    /// Filled the Sized-then-ref way for the stack.
    /// </summary>
    public static unsafe TelvarioAudioInfo AudioInfo(ulong stack)
    {
        TelvarioAudioInfo info = TelvarioAudioInfo.Sized();
        Telvario.Check(NativeMethods.telvario_audio_info(stack, ref info));
        return info;
    }
    public static unsafe void AudioSetSystemEchoCancellation(ulong stack, uint on)
    {
        Telvario.Check(NativeMethods.telvario_audio_set_system_echo_cancellation(stack, on));
    }
    /// <summary>
    /// level goes with the callback pair. As with StackScreen, this method keeps no reference to
    /// whatever backs callback or userData.
    /// </summary>
    public static unsafe void StackLog(ulong stack, uint level, nint callback, nint userData)
    {
        Telvario.Check(NativeMethods.telvario_stack_log(stack, level, callback, userData));
    }
    /// <summary>
    /// The returned length is not clamped to buffer.Length. StateTextMax is 16384 bytes.
    /// </summary>
    public static unsafe nuint StackStateText(ulong stack, sbyte[] buffer)
    {
        nuint length;
        Telvario.Check(NativeMethods.telvario_stack_state_text(stack, buffer, (nuint)buffer.Length, out length));
        return length;
    }
    /// <summary>
    /// The port comes back as a uint, the same type StackRtpPortRelease takes.
    /// </summary>
    public static unsafe uint StackRtpPortReserve(ulong stack)
    {
        uint port;
        Telvario.Check(NativeMethods.telvario_stack_rtp_port_reserve(stack, out port));
        return port;
    }
    public static unsafe void StackRtpPortRelease(ulong stack, uint port)
    {
        Telvario.Check(NativeMethods.telvario_stack_rtp_port_release(stack, port));
    }
    /// <summary>
    /// config goes by read-only reference with nowMs. CallStirCertificate sends a chain of bytes
    /// whole for one call.
    /// </summary>
    public static unsafe void StackStir(ulong stack, in TelvarioStirConfig config, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_stack_stir(stack, in config, nowMs));
    }
    public static unsafe void CallStirCertificate(ulong stack, ulong call, byte[] chain, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_call_stir_certificate(stack, call, chain, (nuint)chain.Length, nowMs));
    }
    /// <summary>
    /// Reports the count of encryption entries that MediaEncryptionAt indexes.
    /// </summary>
    public static unsafe nuint MediaEncryptionCount(ulong media)
    {
        nuint count;
        Telvario.Check(NativeMethods.telvario_media_encryption_count(media, out count));
        return count;
    }
    public static unsafe TelvarioStreamEncryption MediaEncryptionAt(ulong media, nuint index)
    {
        TelvarioStreamEncryption encryption = TelvarioStreamEncryption.Sized();
        Telvario.Check(NativeMethods.telvario_media_encryption_at(media, index, ref encryption));
        return encryption;
    }
    /// <summary>
    /// mode is a raw uint. CallDetectProgress and CallConsentTone instead take structs by read-only
    /// reference.
    /// </summary>
    public static unsafe void CallDtmfDetection(ulong stack, ulong call, uint mode)
    {
        Telvario.Check(NativeMethods.telvario_call_dtmf_detection(stack, call, mode));
    }
    public static unsafe void CallDetectProgress(ulong stack, ulong call, in TelvarioProgressConfig config)
    {
        Telvario.Check(NativeMethods.telvario_call_detect_progress(stack, call, in config));
    }
    public static unsafe void CallConsentTone(ulong stack, ulong call, in TelvarioConsentTone tone)
    {
        Telvario.Check(NativeMethods.telvario_call_consent_tone(stack, call, in tone));
    }
    public static unsafe void MediaRecordStartWith(ulong media, string path, in TelvarioRecordingOptions options)
    {
        byte[] pathBytes = System.Text.Encoding.UTF8.GetBytes(path);
        sbyte[] pathC = new sbyte[pathBytes.Length];
        Buffer.BlockCopy(pathBytes, 0, pathC, 0, pathBytes.Length);
        Telvario.Check(NativeMethods.telvario_media_record_start_with(media, pathC, (nuint)pathC.Length, in options));
    }
    /// <summary>
    /// Returns a conference handle. The LocalConference* calls take that handle without the stack.
    /// </summary>
    public static unsafe ulong LocalConferenceCreate(ulong stack, in TelvarioLocalConferenceConfig config)
    {
        ulong conference;
        Telvario.Check(NativeMethods.telvario_local_conference_create(stack, in config, out conference));
        return conference;
    }
    public static unsafe void LocalConferenceDestroy(ulong conference)
    {
        Telvario.Check(NativeMethods.telvario_local_conference_destroy(conference));
    }
    public static unsafe void LocalConferenceAdd(ulong conference, ulong call)
    {
        Telvario.Check(NativeMethods.telvario_local_conference_add(conference, call));
    }
    public static unsafe void LocalConferenceRemove(ulong conference, ulong call)
    {
        Telvario.Check(NativeMethods.telvario_local_conference_remove(conference, call));
    }
    /// <summary>
    /// member, direction and muted are passed as given, and LocalConferenceSetGain takes the same
    /// shape.
    /// </summary>
    public static unsafe void LocalConferenceSetMuted(ulong conference, ulong member, uint direction, uint muted)
    {
        Telvario.Check(NativeMethods.telvario_local_conference_set_muted(conference, member, direction, muted));
    }
    public static unsafe void LocalConferenceSetGain(ulong conference, ulong member, uint direction, uint gain)
    {
        Telvario.Check(NativeMethods.telvario_local_conference_set_gain(conference, member, direction, gain));
    }
    /// <summary>
    /// Filled the Sized-then-ref way. LocalConferenceMemberAt takes an index on the same
    /// conference.
    /// </summary>
    public static unsafe TelvarioLocalConferenceInfo LocalConferenceInfo(ulong conference)
    {
        TelvarioLocalConferenceInfo info = TelvarioLocalConferenceInfo.Sized();
        Telvario.Check(NativeMethods.telvario_local_conference_info(conference, ref info));
        return info;
    }
    public static unsafe TelvarioLocalConferenceMember LocalConferenceMemberAt(ulong conference, nuint index)
    {
        TelvarioLocalConferenceMember member = TelvarioLocalConferenceMember.Sized();
        Telvario.Check(NativeMethods.telvario_local_conference_member_at(conference, index, ref member));
        return member;
    }
    /// <summary>
    /// Returns a member handle by index, with no bounds check here.
    /// </summary>
    public static unsafe ulong LocalConferenceTalkerAt(ulong conference, nuint index)
    {
        ulong member;
        Telvario.Check(NativeMethods.telvario_local_conference_talker_at(conference, index, out member));
        return member;
    }
    /// <summary>
    /// mic and speaker are sent with their own lengths, and the returned count is passed back as
    /// reported.
    /// </summary>
    public static unsafe nuint LocalConferenceTick(ulong conference, ulong nowMs, short[] mic, short[] speaker)
    {
        nuint count;
        Telvario.Check(NativeMethods.telvario_local_conference_tick(conference, nowMs, mic, (nuint)mic.Length, speaker, (nuint)speaker.Length, out count));
        return count;
    }
    /// <summary>
    /// Returns the call handle the packet is for, with the packet filled in place.
    /// </summary>
    public static unsafe ulong LocalConferencePollTransmit(ulong conference, ref TelvarioMediaPacket packet)
    {
        ulong call;
        Telvario.Check(NativeMethods.telvario_local_conference_poll_transmit(conference, out call, ref packet));
        return call;
    }
    /// <summary>
    /// path is sent as UTF-8 with TelvarioRecordingOptions by read-only reference, as in
    /// MediaRecordStartWith.
    /// </summary>
    public static unsafe void LocalConferenceRecordStart(ulong conference, string path, in TelvarioRecordingOptions options)
    {
        byte[] pathBytes = System.Text.Encoding.UTF8.GetBytes(path);
        sbyte[] pathC = new sbyte[pathBytes.Length];
        Buffer.BlockCopy(pathBytes, 0, pathC, 0, pathBytes.Length);
        Telvario.Check(NativeMethods.telvario_local_conference_record_start(conference, pathC, (nuint)pathC.Length, in options));
    }
    public static unsafe void LocalConferenceRecordStop(ulong conference)
    {
        Telvario.Check(NativeMethods.telvario_local_conference_record_stop(conference));
    }
    /// <summary>
    /// The @ prefix lets record serve as a parameter name. The name and records strings are encoded
    /// separately, each with its own byte length.
    /// </summary>
    public static unsafe void AccountLookedUp(ulong stack, ulong account, string name, uint @record, uint answer, string records, ulong nowMs)
    {
        byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(name);
        sbyte[] nameC = new sbyte[nameBytes.Length];
        Buffer.BlockCopy(nameBytes, 0, nameC, 0, nameBytes.Length);
        byte[] recordsBytes = System.Text.Encoding.UTF8.GetBytes(records);
        sbyte[] recordsC = new sbyte[recordsBytes.Length];
        Buffer.BlockCopy(recordsBytes, 0, recordsC, 0, recordsBytes.Length);
        Telvario.Check(NativeMethods.telvario_account_looked_up(stack, account, nameC, (nuint)nameC.Length, @record, answer, recordsC, (nuint)recordsC.Length, nowMs));
    }
    /// <summary>
    /// Time goes as unixSeconds here, not as the nowMs used by the stack calls. The result is
    /// filled Sized-then-ref.
    /// </summary>
    public static unsafe TelvarioPinnedCertificate AccountCheckCertificate(ulong stack, ulong account, byte[] certificate, ulong unixSeconds)
    {
        TelvarioPinnedCertificate check = TelvarioPinnedCertificate.Sized();
        Telvario.Check(NativeMethods.telvario_account_check_certificate(stack, account, certificate, (nuint)certificate.Length, unixSeconds, ref check));
        return check;
    }
    /// <summary>
    /// Needs no stack handle: it takes certificate bytes, a domain string and two raw uints, and
    /// returns found.
    /// </summary>
    public static unsafe uint CertificateCheckDomain(byte[] certificate, string domain, uint rules, uint platformMatched)
    {
        byte[] domainBytes = System.Text.Encoding.UTF8.GetBytes(domain);
        sbyte[] domainC = new sbyte[domainBytes.Length];
        Buffer.BlockCopy(domainBytes, 0, domainC, 0, domainBytes.Length);
        uint found;
        Telvario.Check(NativeMethods.telvario_certificate_check_domain(certificate, (nuint)certificate.Length, domainC, (nuint)domainC.Length, rules, platformMatched, out found));
        return found;
    }
    /// <summary>
    /// Adds the issuers bytes, sent whole, ahead of the domain. Otherwise it matches
    /// CertificateCheckDomain.
    /// </summary>
    public static unsafe uint CertificateCheckDomainInChain(byte[] certificate, byte[] issuers, string domain, uint rules, uint platformMatched)
    {
        byte[] domainBytes = System.Text.Encoding.UTF8.GetBytes(domain);
        sbyte[] domainC = new sbyte[domainBytes.Length];
        Buffer.BlockCopy(domainBytes, 0, domainC, 0, domainBytes.Length);
        uint found;
        Telvario.Check(NativeMethods.telvario_certificate_check_domain_in_chain(certificate, (nuint)certificate.Length, issuers, (nuint)issuers.Length, domainC, (nuint)domainC.Length, rules, platformMatched, out found));
        return found;
    }
    /// <summary>
    /// Needs no stack handle. The returned len is not clamped to buffer.Length.
    /// </summary>
    public static unsafe nuint AdvertisedAddress(string bound, string peer, sbyte[] buffer)
    {
        byte[] boundBytes = System.Text.Encoding.UTF8.GetBytes(bound);
        sbyte[] boundC = new sbyte[boundBytes.Length];
        Buffer.BlockCopy(boundBytes, 0, boundC, 0, boundBytes.Length);
        byte[] peerBytes = System.Text.Encoding.UTF8.GetBytes(peer);
        sbyte[] peerC = new sbyte[peerBytes.Length];
        Buffer.BlockCopy(peerBytes, 0, peerC, 0, peerBytes.Length);
        nuint len;
        Telvario.Check(NativeMethods.telvario_advertised_address(boundC, (nuint)boundC.Length, peerC, (nuint)peerC.Length, buffer, (nuint)buffer.Length, out len));
        return len;
    }
    public static unsafe void StackDiagnosticTrace(ulong stack, uint on)
    {
        Telvario.Check(NativeMethods.telvario_stack_diagnostic_trace(stack, on));
    }
    /// <summary>
    /// Same unclamped count as StackCodecOrder, so read only the smaller of count and
    /// outSuites.Length.
    /// </summary>
    public static unsafe nuint StackSrtpSuiteOrder(ulong stack, uint[] outSuites)
    {
        nuint count;
        Telvario.Check(NativeMethods.telvario_stack_srtp_suite_order(stack, outSuites, (nuint)outSuites.Length, out count));
        return count;
    }
    /// <summary>
    /// Per-call version of AudioSetGain, keyed by call handle as well as direction.
    /// </summary>
    public static unsafe void AudioCallSetGain(ulong stack, ulong call, uint direction, uint gain)
    {
        Telvario.Check(NativeMethods.telvario_audio_call_set_gain(stack, call, direction, gain));
    }
    public static unsafe uint AudioCallGain(ulong stack, ulong call, uint direction)
    {
        uint gain;
        Telvario.Check(NativeMethods.telvario_audio_call_gain(stack, call, direction, out gain));
        return gain;
    }
    public static unsafe void AudioCallSetMuted(ulong stack, ulong call, uint direction, uint muted)
    {
        Telvario.Check(NativeMethods.telvario_audio_call_set_muted(stack, call, direction, muted));
    }
    public static unsafe uint AudioCallMuted(ulong stack, ulong call, uint direction)
    {
        uint muted;
        Telvario.Check(NativeMethods.telvario_audio_call_muted(stack, call, direction, out muted));
        return muted;
    }
    public static unsafe uint AudioCallLevel(ulong stack, ulong call, uint direction)
    {
        uint level;
        Telvario.Check(NativeMethods.telvario_audio_call_level(stack, call, direction, out level));
        return level;
    }
    /// <summary>
    /// Offset and Length come back unchecked against message.Length. IsupRead and IsupNumber take a
    /// body array whole, so a slice found this way must be copied into its own array before those
    /// calls.
    /// </summary>
    public static unsafe (nuint Offset, nuint Length) MessageIsup(byte[] message)
    {
        nuint offset;
        nuint length;
        Telvario.Check(NativeMethods.telvario_message_isup(message, (nuint)message.Length, out offset, out length));
        return (Offset: offset, Length: length);
    }
    public static unsafe TelvarioIsup IsupRead(byte[] body)
    {
        TelvarioIsup info = TelvarioIsup.Sized();
        Telvario.Check(NativeMethods.telvario_isup_read(body, (nuint)body.Length, ref info));
        return info;
    }
    /// <summary>
    /// which selects the number, and the returned len is not clamped to buffer.Length.
    /// </summary>
    public static unsafe nuint IsupNumber(byte[] body, uint which, sbyte[] buffer)
    {
        nuint len;
        Telvario.Check(NativeMethods.telvario_isup_number(body, (nuint)body.Length, which, buffer, (nuint)buffer.Length, out len));
        return len;
    }
    /// <summary>
    /// config goes by read-only reference. NetworkRun then takes nowMs and a waitMs, and
    /// NetworkStop takes only the stack.
    /// </summary>
    public static unsafe void NetworkStart(ulong stack, in TelvarioNetworkConfig config, ulong nowMs)
    {
        Telvario.Check(NativeMethods.telvario_network_start(stack, in config, nowMs));
    }
    public static unsafe void NetworkRun(ulong stack, ulong nowMs, uint waitMs)
    {
        Telvario.Check(NativeMethods.telvario_network_run(stack, nowMs, waitMs));
    }
    public static unsafe void NetworkStop(ulong stack)
    {
        Telvario.Check(NativeMethods.telvario_network_stop(stack));
    }
    /// <summary>
    /// Needs no stack handle: it works from config, a server URI and a protocol. The returned found
    /// count is not clamped to buffer.Length.
    /// </summary>
    public static unsafe nuint NetworkLocate(in TelvarioNetworkConfig config, string serverUri, uint protocol, sbyte[] buffer)
    {
        byte[] serverUriBytes = System.Text.Encoding.UTF8.GetBytes(serverUri);
        sbyte[] serverUriC = new sbyte[serverUriBytes.Length];
        Buffer.BlockCopy(serverUriBytes, 0, serverUriC, 0, serverUriBytes.Length);
        nuint found;
        Telvario.Check(NativeMethods.telvario_network_locate(in config, serverUriC, (nuint)serverUriC.Length, protocol, buffer, (nuint)buffer.Length, out found));
        return found;
    }
    /// <summary>
    /// found is returned as reported, so check it against buffer.Length before reading.
    /// </summary>
    public static unsafe nuint NetworkMediaOpen(ulong stack, sbyte[] buffer)
    {
        nuint found;
        Telvario.Check(NativeMethods.telvario_network_media_open(stack, buffer, (nuint)buffer.Length, out found));
        return found;
    }
    /// <summary>
    /// The address is sent as UTF-8 alongside the call and media handles. NetworkMediaClose takes
    /// the same address string.
    /// </summary>
    public static unsafe void NetworkMediaAttach(ulong stack, string address, ulong call, ulong media)
    {
        byte[] addressBytes = System.Text.Encoding.UTF8.GetBytes(address);
        sbyte[] addressC = new sbyte[addressBytes.Length];
        Buffer.BlockCopy(addressBytes, 0, addressC, 0, addressBytes.Length);
        Telvario.Check(NativeMethods.telvario_network_media_attach(stack, addressC, (nuint)addressC.Length, call, media));
    }
    public static unsafe void NetworkMediaCapture(ulong stack, ulong media, ulong nowMs, short[] samples)
    {
        Telvario.Check(NativeMethods.telvario_network_media_capture(stack, media, nowMs, samples, (nuint)samples.Length));
    }
    public static unsafe void NetworkMediaClose(ulong stack, string address)
    {
        byte[] addressBytes = System.Text.Encoding.UTF8.GetBytes(address);
        sbyte[] addressC = new sbyte[addressBytes.Length];
        Buffer.BlockCopy(addressBytes, 0, addressC, 0, addressBytes.Length);
        Telvario.Check(NativeMethods.telvario_network_media_close(stack, addressC, (nuint)addressC.Length));
    }
}
