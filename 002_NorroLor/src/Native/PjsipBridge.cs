/*
 * Declares the managed side of the native pjsip_bridge library as static P/Invoke entry points,
 * grouped into setup, accounts, calls, BLF, and audio and media. Every import uses the Cdecl
 * convention. Callbacks are handed to the bridge as delegates, and structs are passed by reference
 * or filled through out parameters. Strings the bridge returns come back as raw pointers behind
 * private imports, and only the four helpers at the end turn them into managed strings, copying
 * each one at once.
 */
using System.Runtime.InteropServices;

namespace NorroLor.Native;

/// <summary>
/// P/Invoke entry points of the native pjsip_bridge engine (a flat C layer over PJSUA).
/// Strings go in as ANSI; strings coming back are const char* owned by the bridge and copied at
/// once by the helpers at the bottom.
/// </summary>
public static class PjsipBridge
{
    /// <summary>
    /// Every DllImport below names this constant, so renaming the native binary only takes a change
    /// here; the runtime adds the platform's file extension when it loads the library.
    /// </summary>
    private const string Dll = "pjsip_bridge";

    /// <summary>
    /// The bridge calls this with an account id, a flag that is nonzero when messages wait, and a
    /// count. A delegate passed to pjsip_bridge_set_mwi_callback must stay referenced from managed
    /// code for as long as the bridge may call it, because the function pointer given to native
    /// code does not keep the delegate alive.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void MWICallbackDelegate(int accountId, int hasMessages, int newCount);

    /// <summary>
    /// Receive-side RTP statistics of a call's audio stream; times in milliseconds, counters
    /// cumulative since the stream started.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PJStreamStat
    {
        /// <summary>
        /// With sequential layout, the order and the 4-byte uint size of each field must match the
        /// native struct exactly; adding, removing or reordering a field shifts every later value.
        /// RxPkt is the count of received packets.
        /// </summary>
        public uint RxPkt;
        /// <summary>
        /// RxLoss and RxDiscard count received packets that were lost or thrown away, cumulative
        /// like RxPkt.
        /// </summary>
        public uint RxLoss;
        public uint RxDiscard;
        public uint RxJitterMs;
        /// <summary>
        /// The current, average and maximum jitter are kept apart, so a short spike shows in
        /// RxJitterMaxMs without moving the average much.
        /// </summary>
        public uint RxJitterAvgMs;
        public uint RxJitterMaxMs;
        /// <summary>
        /// RttMs is the round-trip time in milliseconds.
        /// </summary>
        public uint RttMs;
    }

    // ---- setup ----
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void pjsip_bridge_set_registration_callback(PJRegistrationCallback cb);
    /// <summary>
    /// The same keep-alive rule as for the MWI delegate applies to each callback registered here
    /// and below.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void pjsip_bridge_set_call_state_callback(PJCallStateCallback cb);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void pjsip_bridge_set_incoming_call_callback(PJIncomingCallCallback cb);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void pjsip_bridge_set_blf_callback(PJBLFCallback cb);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void pjsip_bridge_set_mwi_callback(MWICallbackDelegate cb);
    /// <summary>
    /// The struct is passed by reference, so the native side reads the caller's copy directly, and
    /// its field layout must match the native definition.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void pjsip_bridge_configure_network(ref PJNetworkConfig config);
    /// <summary>
    /// LPStr marshals the text in the system's ANSI code page, so characters outside that page are
    /// replaced.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void pjsip_bridge_set_user_agent([MarshalAs(UnmanagedType.LPStr)] string userAgent);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pjsip_bridge_init();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void pjsip_bridge_shutdown();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pjsip_bridge_is_running();
    /// <summary>
    /// This import is private, so callers only reach the error text through GetError, which copies
    /// it.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr pjsip_bridge_get_error();

    // ---- accounts ----
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pjsip_bridge_add_account(ref PJAccountConfig config);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void pjsip_bridge_remove_account(int accountId);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pjsip_bridge_is_account_valid(int accountId);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void pjsip_bridge_refresh_registration(int accountId);
    /// <summary>
    /// Both lists go to the bridge as single ANSI strings.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void pjsip_bridge_set_invite_acl(
        [MarshalAs(UnmanagedType.LPStr)] string extensionsCsv, [MarshalAs(UnmanagedType.LPStr)] string ipv4Csv);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pjsip_bridge_handle_ip_change();

    // ---- calls ----
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pjsip_bridge_make_call(int accountId, [MarshalAs(UnmanagedType.LPStr)] string uri);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pjsip_bridge_answer_call(int callId, int sipCode);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void pjsip_bridge_hangup_call(int callId);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pjsip_bridge_hold_call(int callId);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pjsip_bridge_resume_call(int callId);
    /// <summary>
    /// UnmanagedType.Bool sends a 4-byte value that is nonzero for true, so the native parameter
    /// must be int-sized.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void pjsip_bridge_set_mute([MarshalAs(UnmanagedType.Bool)] bool mute);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void pjsip_bridge_send_dtmf(int callId, [MarshalAs(UnmanagedType.LPStr)] string digits);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void pjsip_bridge_send_dtmf_info(int callId, [MarshalAs(UnmanagedType.LPStr)] string digits);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pjsip_bridge_blind_transfer(int callId, [MarshalAs(UnmanagedType.LPStr)] string destUri);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pjsip_bridge_attended_transfer(int callId, int otherCallId);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pjsip_bridge_start_recording(int callId, [MarshalAs(UnmanagedType.LPStr)] string path);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pjsip_bridge_stop_recording(int callId);
    /// <summary>
    /// This import is private; callers use GetCallCodec, which copies the bridge-owned string.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr pjsip_bridge_get_call_codec(int callId);

    // ---- BLF ----
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pjsip_bridge_subscribe_blf(int accountId, [MarshalAs(UnmanagedType.LPStr)] string extension);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void pjsip_bridge_unsubscribe_blf([MarshalAs(UnmanagedType.LPStr)] string extension);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void pjsip_bridge_unsubscribe_all_blf();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void pjsip_bridge_refresh_blf();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pjsip_bridge_get_blf_status([MarshalAs(UnmanagedType.LPStr)] string extension);

    // ---- audio / media ----
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void pjsip_bridge_refresh_audio_devices();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pjsip_bridge_get_audio_device_count();
    /// <summary>
    /// This import is private; GetAudioDeviceName copies the name the bridge owns.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr pjsip_bridge_get_audio_device_name(int index);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pjsip_bridge_get_audio_device_input_count(int index);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pjsip_bridge_get_audio_device_output_count(int index);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pjsip_bridge_set_audio_devices(int captureId, int playbackId);
    /// <summary>
    /// The volume is an int, while AudioSettings keeps volumes as floats from 0 to 1, so a caller
    /// converts before calling.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void pjsip_bridge_set_input_volume(int volume);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void pjsip_bridge_set_output_volume(int volume);
    /// <summary>
    /// The flag is passed as a plain int rather than a marshalled bool.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void pjsip_bridge_set_echo_cancellation(int enabled);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pjsip_bridge_get_codec_count();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr pjsip_bridge_get_codec_id(int index);
    /// <summary>
    /// A codec is chosen by its id string; AudioSettings.PreferredCodecs holds ids or their
    /// prefixes in priority order.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void pjsip_bridge_set_codec_priority([MarshalAs(UnmanagedType.LPStr)] string codecId, int priority);
    /// <summary>
    /// Both levels are written through out parameters only, so the caller reads them after the int
    /// result comes back.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pjsip_bridge_get_signal_level(int slot, out uint rxLevel, out uint txLevel);
    /// <summary>
    /// The bridge fills the caller's PJStreamStat through the out parameter, using the sequential
    /// layout above.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int pjsip_bridge_get_stream_stat(int callId, out PJStreamStat stat);

    // ---- string helpers: the bridge keeps ownership of the returned buffers ----
    public static string GetError() => Marshal.PtrToStringAnsi(pjsip_bridge_get_error()) ?? "";
    /// <summary>
    /// A null pointer from the bridge yields "" instead of null. The copy is made straight away
    /// because the bridge keeps ownership of the buffer.
    /// </summary>
    public static string GetCodecId(int index) => Marshal.PtrToStringAnsi(pjsip_bridge_get_codec_id(index)) ?? "";
    /// <summary>
    /// Takes the same path as GetCodecId: an immediate ANSI copy, with "" when the bridge returns
    /// no string.
    /// </summary>
    public static string GetCallCodec(int callId) => Marshal.PtrToStringAnsi(pjsip_bridge_get_call_codec(callId)) ?? "";
    /// <summary>
    /// Device names come back by index through the same copy, with "" when the bridge returns a
    /// null pointer.
    /// </summary>
    public static string GetAudioDeviceName(int index) => Marshal.PtrToStringAnsi(pjsip_bridge_get_audio_device_name(index)) ?? "";
}
