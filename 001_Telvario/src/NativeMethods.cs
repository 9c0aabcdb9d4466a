/*
 * Declares the managed entry points into the native telvario_ffi library for a stack, its
 * accounts, subscriptions, calls, media streams and local conferences, plus a few helpers that
 * need no handle. Native objects are named by 64-bit ulong handles: a creating call hands one back
 * through an out parameter, and later calls take it by value, usually after the stack handle. Text
 * and binary input crosses as sbyte or byte arrays with an explicit length. Variable-sized output
 * comes back in caller-owned arrays paired with a capacity and a needed or count value. Time
 * reaches most state-changing and polling calls as a caller-supplied nowMs, and callbacks are
 * registered as raw function pointers with an opaque userData value.
 */
using System.Runtime.InteropServices;

namespace Telvario
{
    /// <summary>
    /// Every entry point in this class uses the C calling convention and returns a status code or a
    /// raw pointer. Native errors do not surface as managed exceptions, so each caller must check
    /// the returned TelvarioStatus itself.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Every DllImport below names this constant. The runtime probes for it with platform
        /// prefixes and extensions, such as telvario_ffi.dll or libtelvario_ffi.so, so changing it
        /// changes which native binary all declarations load.
        /// </summary>
        internal const string Library = "telvario_ffi";

    /// <summary>
    /// No stack handle is taken, so the message reflects native error state that belongs to no one
    /// stack. The caller allocates buffer. The marshaller pins the array and passes only its
    /// address, so capacity must not exceed buffer.Length. needed reports the size the message
    /// requires, so a caller can compare it with capacity and retry with a larger array. Because
    /// the elements are sbyte, no string conversion happens here, and decoding the bytes is left to
    /// the caller.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_last_error_message(
        [Out] sbyte[] buffer,
        nuint capacity,
        out nuint needed);

    /// <summary>
    /// The status is taken as int rather than TelvarioStatus, so callers cast the enum value. The
    /// result is a bare address. It has to be turned into a string with one of the
    /// Marshal.PtrToString methods, because the marshaller does not copy it.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint telvario_status_name(int status);

    /// <summary>
    /// The struct is passed as ref rather than out, so its current contents reach native code as
    /// well as receiving the result. The caller should initialize it before the call.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_abi_version(
        ref TelvarioAbiVersion outVersion);

    /// <summary>
    /// The caller supplies a major and minor pair. The signature has no out parameter, so the
    /// outcome is visible only in the returned status.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_abi_check(
        uint major,
        uint minor);

    /// <summary>
    /// The struct name crosses as raw bytes with an explicit nameLen, so the binding adds no
    /// terminator and does no encoding. The size comes back through an out nuint, which matches
    /// native size_t width in both 32-bit and 64-bit processes.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_abi_struct_size(
        [In] sbyte[] name,
        nuint nameLen,
        out nuint size);

    /// <summary>
    /// Only a count comes back, as a size_t-width nuint, and there is no input beyond the out
    /// parameter.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_abi_versioned_count(
        out nuint count);

    /// <summary>
    /// The capabilities struct is passed by ref, so it should be initialized before the call, as
    /// with telvario_abi_version.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_capabilities(
        ref TelvarioCapabilities outCapabilities);

    /// <summary>
    /// The in modifier passes the config by reference while keeping it read-only on the managed
    /// side, so a large struct is not copied. The handle written to stack is the first argument of
    /// every stack-scoped call below, and telvario_stack_destroy takes it back.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_create(
        in TelvarioStackConfig config,
        out ulong stack);

    /// <summary>
    /// The settings are read through a ref struct for an existing stack handle, so the caller
    /// supplies initialized storage.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_settings(
        ulong stack,
        ref TelvarioStackSettings outSettings);

    /// <summary>
    /// After this call the ulong is still just a number on the managed side. Nothing here stops it
    /// from being passed again, so wrappers must drop their copy once destruction succeeds.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_destroy(ulong stack);

    /// <summary>
    /// The caller supplies the current time in milliseconds together with a result struct passed by
    /// ref. Feeding each poll from the same millisecond source keeps nowMs consistent across calls.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_poll(
        ulong stack,
        ulong nowMs,
        ref TelvarioPollResult result);

    /// <summary>
    /// The counters are copied into the caller's struct through ref and reflect the given stack
    /// only.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_counters(
        ulong stack,
        ref TelvarioCounters outCounters);

    /// <summary>
    /// callback is a raw native function pointer. If it comes from
    /// Marshal.GetFunctionPointerForDelegate, the delegate must stay referenced for as long as
    /// native code may invoke it, or the garbage collector can reclaim it. userData is
    /// pointer-sized and the binding never inspects it.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_screen(
        ulong stack,
        nint callback,
        nint userData);

    /// <summary>
    /// everyMs and burst pass straight through with no managed range check, so zero or very large
    /// values reach native code unchanged.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_invite_limit(
        ulong stack,
        ulong everyMs,
        uint burst);

    /// <summary>
    /// Registration follows the same callback and userData rules as telvario_stack_screen.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_message_hook(
        ulong stack,
        nint callback,
        nint userData);

    /// <summary>
    /// This is one of the few calls that take no stack or message handle, only the replacement
    /// bytes and their length. The payload is byte[] rather than sbyte[], which marks it as binary
    /// data instead of text.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_hooked_message_replace(
        [In] byte[] bytes,
        nuint bytesLen);

    /// <summary>
    /// The config is passed by in reference. The subscription handle comes back before nowMs in
    /// argument order, the same layout the other account and call creating calls use.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_account_subscribe(
        ulong stack,
        ulong account,
        in TelvarioSubscribeConfig config,
        out ulong subscription,
        ulong nowMs);

    /// <summary>
    /// This takes the subscription handle issued by telvario_account_subscribe, together with the
    /// stack that owns it and the current time.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_subscription_end(
        ulong stack,
        ulong subscription,
        ulong nowMs);

    /// <summary>
    /// state is a raw uint whose meaning is fixed natively. No managed enum constrains it at this
    /// level.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_subscription_state(
        ulong stack,
        ulong subscription,
        out uint state);

    /// <summary>
    /// phase is a raw uint, reported in the same way as the subscription state.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_subscription_lamp(
        ulong stack,
        ulong subscription,
        out uint phase);

    /// <summary>
    /// A count of zero leaves no valid index for the dialog entries that follow.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_subscription_dialog_count(
        ulong stack,
        ulong subscription,
        out nuint count);

    /// <summary>
    /// Valid indexes are only those below the count from telvario_subscription_dialog_count. The
    /// binding itself does not check bounds.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_subscription_dialog_at(
        ulong stack,
        ulong subscription,
        nuint index,
        ref TelvarioWatchedDialog outDialog);

    /// <summary>
    /// "which" selects a text field, and its values are defined on the native side. The buffer,
    /// capacity and needed triple follows the same sizing rule as telvario_last_error_message.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_subscription_dialog_text(
        ulong stack,
        ulong subscription,
        nuint index,
        uint which,
        [Out] sbyte[] buffer,
        nuint capacity,
        out nuint needed);

    /// <summary>
    /// target and contentType are sbyte text, while body is binary byte[]. Each has its own length,
    /// so an empty body is expressed by a zero bodyLen. The handle written to message identifies
    /// this send.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_account_message(
        ulong stack,
        ulong account,
        [In] sbyte[] target,
        nuint targetLen,
        [In] sbyte[] contentType,
        nuint contentTypeLen,
        [In] byte[] body,
        nuint bodyLen,
        out ulong message,
        ulong nowMs);


    /// <summary>
    /// This yields two handles at once, an announcement and a call. The announcement handle is the
    /// one telvario_announcement_forget later takes.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_account_announce(
        ulong stack,
        ulong account,
        [In] sbyte[] caller,
        nuint callerLen,
        out ulong announcement,
        out ulong call,
        ulong nowMs);

    /// <summary>
    /// This variant takes a caller and also a callId, each with its own length. It returns the same
    /// pair of handles as telvario_account_announce.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_account_announce_call(
        ulong stack,
        ulong account,
        [In] sbyte[] caller,
        nuint callerLen,
        [In] sbyte[] callId,
        nuint callIdLen,
        out ulong announcement,
        out ulong call,
        ulong nowMs);

    /// <summary>
    /// This variant takes a callId but no caller bytes, and otherwise returns the same announcement
    /// and call pair.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_account_announce_any(
        ulong stack,
        ulong account,
        [In] sbyte[] callId,
        nuint callIdLen,
        out ulong announcement,
        out ulong call,
        ulong nowMs);

    /// <summary>
    /// The only inputs are the stack, the account and the current time.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_account_refresh_binding(
        ulong stack,
        ulong account,
        ulong nowMs);

    /// <summary>
    /// Unlike the calls that create announcements, this one takes no nowMs.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_announcement_forget(
        ulong stack,
        ulong announcement);

    /// <summary>
    /// The result is read into a ref struct for the given account.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_account_push_echo(
        ulong stack,
        ulong account,
        ref TelvarioPushEcho outEcho);

    /// <summary>
    /// The account handle written here is the second argument, after the stack, of every
    /// account-scoped call below.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_account_add(
        ulong stack,
        in TelvarioAccountConfig config,
        out ulong account);

    /// <summary>
    /// This takes no nowMs, unlike telvario_account_register and telvario_account_unregister.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_account_remove(
        ulong stack,
        ulong account);

    /// <summary>
    /// This is paired with telvario_account_unregister. The resulting state is read separately
    /// through telvario_account_registration_state.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_account_register(
        ulong stack,
        ulong account,
        ulong nowMs);

    /// <summary>
    /// It takes the same three arguments as telvario_account_register.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_account_unregister(
        ulong stack,
        ulong account,
        ulong nowMs);

    /// <summary>
    /// state is a raw uint defined natively.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_account_registration_state(
        ulong stack,
        ulong account,
        out uint state);

    /// <summary>
    /// The token crosses as sbyte bytes with an explicit length, so it is never turned into a
    /// managed string by the marshaller. The array is pinned only for the duration of the call.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_account_set_access_token(
        ulong stack,
        ulong account,
        [In] sbyte[] token,
        nuint tokenLen);

    /// <summary>
    /// Unlike the creating calls, nowMs comes before the out value here. The result is a uint test
    /// value rather than a ulong handle.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_network_test(
        ulong stack,
        in TelvarioNetworkTestConfig config,
        ulong nowMs,
        out uint test);

    /// <summary>
    /// The call handle written here is taken by every call-scoped entry below. The media handle for
    /// the call is obtained separately through telvario_call_media.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_place(
        ulong stack,
        ulong account,
        in TelvarioCallConfig config,
        out ulong call,
        ulong nowMs);

    /// <summary>
    /// This one takes the SDP as raw bytes. telvario_call_ring_media instead takes a
    /// TelvarioCallConfig, so the caller picks one of the two ways of supplying session data.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_ring(
        ulong stack,
        ulong call,
        [In] byte[] sdp,
        nuint sdpLen,
        ulong nowMs);

    /// <summary>
    /// The call config is passed by in reference instead of SDP bytes.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_ring_media(
        ulong stack,
        ulong call,
        in TelvarioCallConfig config,
        ulong nowMs);

    /// <summary>
    /// This is the first of three answer forms. It takes raw SDP bytes, while the other two take a
    /// media address or a full call config.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_answer(
        ulong stack,
        ulong call,
        [In] byte[] sdp,
        nuint sdpLen,
        ulong nowMs);

    /// <summary>
    /// The media address is sbyte text with an explicit length.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_answer_media(
        ulong stack,
        ulong call,
        [In] sbyte[] mediaAddress,
        nuint mediaAddressLen,
        ulong nowMs);

    /// <summary>
    /// The whole call config is passed by in reference.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_answer_with(
        ulong stack,
        ulong call,
        in TelvarioCallConfig config,
        ulong nowMs);

    /// <summary>
    /// code is a raw uint response code that the binding does not check.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_reject(
        ulong stack,
        ulong call,
        uint code,
        ulong nowMs);

    /// <summary>
    /// This is the plain hangup. telvario_call_hangup_for adds cause values and text.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_hangup(
        ulong stack,
        ulong call,
        ulong nowMs);

    /// <summary>
    /// headers is a raw pointer rather than an array, so the marshaller neither pins nor copies
    /// anything. The caller must supply memory that stays valid for the whole call, with its length
    /// in headersLen.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_set_headers(
        ulong stack,
        ulong call,
        nint headers,
        nuint headersLen);

    /// <summary>
    /// This is paired with telvario_call_resume. The resulting state is read through
    /// telvario_call_hold_state.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_hold(
        ulong stack,
        ulong call,
        ulong nowMs);

    /// <summary>
    /// It takes the same three arguments as telvario_call_hold.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_resume(
        ulong stack,
        ulong call,
        ulong nowMs);

    /// <summary>
    /// The codec list crosses as one sbyte array with a single length, so any list structure lives
    /// inside those bytes.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_change_codecs(
        ulong stack,
        ulong call,
        [In] sbyte[] codecs,
        nuint codecsLen,
        ulong nowMs);

    /// <summary>
    /// The only inputs are the stack, the call and the current time.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_restart_ice(
        ulong stack,
        ulong call,
        ulong nowMs);

    /// <summary>
    /// It takes two separate addresses, each as sbyte text with its own length.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_media_readdress(
        ulong stack,
        ulong call,
        [In] sbyte[] mediaAddress,
        nuint mediaAddressLen,
        [In] sbyte[] publicAddress,
        nuint publicAddressLen,
        ulong nowMs);

    /// <summary>
    /// Two numeric causes and a text reason pass through together. Passing a zero textLen sends no
    /// text bytes.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_hangup_for(
        ulong stack,
        ulong call,
        uint sipCause,
        uint q850Cause,
        [In] sbyte[] text,
        nuint textLen,
        ulong nowMs);

    /// <summary>
    /// targets is a single byte array with one length, so several targets have to be encoded within
    /// those bytes. statusCode passes through unchecked.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_redirect(
        ulong stack,
        ulong call,
        uint statusCode,
        [In] sbyte[] targets,
        nuint targetsLen,
        [In] sbyte[] reason,
        nuint reasonLen,
        ulong nowMs);

    /// <summary>
    /// The count depends on "which". Indexes passed to telvario_call_identity_text must stay below
    /// the count returned for the same "which".
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_identity_count(
        ulong stack,
        ulong call,
        uint which,
        out nuint count);

    /// <summary>
    /// This follows the same buffer, capacity and needed rule as the other text getters. Note that
    /// index comes before which here, so callers must not swap the two integer arguments.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_identity_text(
        ulong stack,
        ulong call,
        nuint index,
        uint which,
        [Out] sbyte[] buffer,
        nuint capacity,
        out nuint needed);

    /// <summary>
    /// Both arguments are call handles from the same stack, and they are passed in the order given.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_join(
        ulong stack,
        ulong callA,
        ulong callB);

    /// <summary>
    /// It takes a single call handle and no nowMs.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_leave(
        ulong stack,
        ulong call);

    /// <summary>
    /// The SDP arrives as raw bytes with a length, as in telvario_call_answer.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_accept_session(
        ulong stack,
        ulong call,
        [In] byte[] sdp,
        nuint sdpLen,
        ulong nowMs);

    /// <summary>
    /// code is a raw uint that passes through unchecked.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_reject_session(
        ulong stack,
        ulong call,
        uint code,
        ulong nowMs);

    /// <summary>
    /// digits are sbyte text. via and durationMs are raw uints whose allowed values are defined
    /// natively.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_send_dtmf(
        ulong stack,
        ulong call,
        [In] sbyte[] digits,
        nuint digitsLen,
        uint via,
        uint durationMs,
        ulong nowMs);

    /// <summary>
    /// The target is sbyte text with an explicit length.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_transfer(
        ulong stack,
        ulong call,
        [In] sbyte[] target,
        nuint targetLen,
        ulong nowMs);

    /// <summary>
    /// This creates a second call handle, written to consultation. telvario_call_transfer_to can
    /// then take it as other.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_consult(
        ulong stack,
        ulong call,
        in TelvarioCallConfig config,
        out ulong consultation,
        ulong nowMs);

    /// <summary>
    /// Both call and other are call handles on the same stack.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_transfer_to(
        ulong stack,
        ulong call,
        ulong other,
        ulong nowMs);

    /// <summary>
    /// The accepted transfer produces a new placed call handle. telvario_call_accept_transfer_placed
    /// instead takes an already existing handle.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_accept_transfer(
        ulong stack,
        ulong call,
        in TelvarioCallConfig config,
        out ulong placed,
        ulong nowMs);

    /// <summary>
    /// This mirrors telvario_call_reject, with a raw uint code.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_reject_transfer(
        ulong stack,
        ulong call,
        uint code,
        ulong nowMs);

    /// <summary>
    /// placed is an existing call handle that the caller supplies, not one returned by this call.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_accept_transfer_placed(
        ulong stack,
        ulong call,
        ulong placed,
        ulong nowMs);

    /// <summary>
    /// state is a raw uint defined natively.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_state(
        ulong stack,
        ulong call,
        out uint state);

    /// <summary>
    /// Two separate raw values come back, one for the local side and one for the remote side, named
    /// here and there.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_hold_state(
        ulong stack,
        ulong call,
        out uint here,
        out uint there);

    /// <summary>
    /// This is the same raw-pointer return as telvario_status_name, so the runtime neither copies nor
    /// frees anything.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint telvario_codec_name(uint codec);

    /// <summary>
    /// No stack handle is taken, so the codec list is library-wide rather than per stack.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_codec_count(out nuint count);

    /// <summary>
    /// Valid indexes are those below the count from telvario_codec_count. Nothing on the managed
    /// side checks the bound.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_codec_at(
        nuint index,
        ref TelvarioCodecInfo outInfo);

    /// <summary>
    /// outCodecs is pinned and written up to capacity, which must not exceed the array length. A
    /// caller reads at most the smaller of count and capacity entries. For example, with capacity 8
    /// and count 5, read 5; with count 12, read only 8.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_codec_order(
        ulong stack,
        [Out] uint[] outCodecs,
        nuint capacity,
        out nuint count);

    /// <summary>
    /// The media handle written here is the first argument of the media-scoped calls below, which
    /// take no stack handle. telvario_media_release takes it back.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_media(
        ulong stack,
        ulong call,
        out ulong media);

    /// <summary>
    /// This takes only the media handle. After release the ulong stays on the managed side and
    /// should be discarded.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_release(ulong media);

    /// <summary>
    /// The info struct is filled through ref.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_info(
        ulong media,
        ref TelvarioMediaInfo outInfo);

    /// <summary>
    /// The count bounds the indexes accepted by telvario_media_codec_candidate_at.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_codec_candidate_count(
        ulong media,
        out nuint count);

    /// <summary>
    /// The index must stay below the count from telvario_media_codec_candidate_count. The binding
    /// does not check it.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_codec_candidate_at(
        ulong media,
        nuint index,
        ref TelvarioCodecCandidate outCandidate);

    /// <summary>
    /// The count bounds the indexes accepted by telvario_media_path_candidate_at.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_path_candidate_count(
        ulong media,
        out nuint count);

    /// <summary>
    /// The index must stay below the count from telvario_media_path_candidate_count.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_path_candidate_at(
        ulong media,
        nuint index,
        ref TelvarioPathCandidate outCandidate);

    /// <summary>
    /// The statistics are computed for the given nowMs and written into a ref struct.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_statistics(
        ulong media,
        ulong nowMs,
        ref TelvarioStreamStats outStats);

    /// <summary>
    /// The packet bytes and the sender address pass in separately. arrival comes back as a raw
    /// uint.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_receive(
        ulong media,
        [In] byte[] data,
        nuint len,
        [In] sbyte[] from,
        nuint fromLen,
        ulong nowMs,
        out uint arrival);

    /// <summary>
    /// The caller owns samples, and capacity must not exceed samples.Length. written counts how
    /// many entries were filled, so only those are meaningful. source is a raw uint.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_playback(
        ulong media,
        [Out] short[] samples,
        nuint capacity,
        out nuint written,
        out uint source);

    /// <summary>
    /// The samples are input here, while packet is a ref struct that receives output.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_capture(
        ulong media,
        ulong nowMs,
        [In] short[] samples,
        nuint sampleCount,
        ref TelvarioMediaPacket packet);

    /// <summary>
    /// hz is a raw uint with no managed range check.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_set_app_rate(
        ulong media,
        uint hz);

    /// <summary>
    /// This follows the same callback lifetime rule as telvario_stack_screen. The delegate has to
    /// stay referenced until it is detached.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_attach_processor(
        ulong media,
        nint callback,
        nint userData);

    /// <summary>
    /// wasAttached reports through a uint whether a processor was in place, so detaching twice can
    /// be told apart.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_detach_processor(
        ulong media,
        out uint wasAttached);

    /// <summary>
    /// This uses the same wasAttached report as telvario_media_detach_processor.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_reset_processor(
        ulong media,
        out uint wasAttached);

    /// <summary>
    /// This takes two media handles and writes one packet struct for each. mic and local are
    /// separate sample arrays, each with its own count.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_mix(
        ulong mediaA,
        ulong mediaB,
        ulong nowMs,
        [In] short[] mic,
        nuint micCount,
        [In] short[] local,
        nuint localCount,
        ref TelvarioMediaPacket packetA,
        ref TelvarioMediaPacket packetB);

    /// <summary>
    /// This polls with the given nowMs and writes any result into the ref packet.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_poll_rtcp(
        ulong media,
        ulong nowMs,
        ref TelvarioMediaPacket packet);

    /// <summary>
    /// It has the same shape as telvario_media_poll_rtcp.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_poll_transmit(
        ulong media,
        ulong nowMs,
        ref TelvarioMediaPacket packet);

    /// <summary>
    /// This is stack-level. It returns the call handle alongside the packet, so the caller knows
    /// which call the packet belongs to.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_poll_farewell(
        ulong stack,
        out ulong call,
        ref TelvarioMediaPacket packet);

    /// <summary>
    /// Two values come back: a uint flag named dialling and a waiting count.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_dialling(
        ulong media,
        out uint dialling,
        out nuint waiting);

    /// <summary>
    /// This takes only the media handle and no time.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_stop_dialling(
        ulong media);

    /// <summary>
    /// The path is sbyte bytes with a length, so the caller chooses the encoding of the file name.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_record_start(
        ulong media,
        [In] sbyte[] path,
        nuint pathLen);

    /// <summary>
    /// This takes only the media handle.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_record_stop(
        ulong media);

    /// <summary>
    /// recordedMs is a ulong duration that sits beside a uint recording flag.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_record_state(
        ulong media,
        out uint recording,
        out ulong recordedMs);

    /// <summary>
    /// The transmit struct is filled through ref, once per call.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_poll_transmit(
        ulong stack,
        ref TelvarioTransmit transmit);

    /// <summary>
    /// A received datagram arrives with both the remote (from) and local (to) addresses as sbyte
    /// text, plus the transport id.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_receive_datagram(
        ulong stack,
        uint transport,
        [In] byte[] data,
        nuint len,
        [In] sbyte[] from,
        nuint fromLen,
        [In] sbyte[] to,
        nuint toLen,
        ulong nowMs);

    /// <summary>
    /// Unlike the datagram path, no addresses are passed, only the transport id and the bytes.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_receive_stream(
        ulong stack,
        uint transport,
        [In] byte[] data,
        nuint len,
        ulong nowMs);

    /// <summary>
    /// The protocol and the two addresses pass in. A uint transportId comes back, and it is the
    /// transport value that the receive calls take.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_transport_bind(
        ulong stack,
        uint transport,
        uint protocol,
        [In] sbyte[] local,
        nuint localLen,
        [In] sbyte[] remote,
        nuint remoteLen,
        ulong nowMs,
        out uint transportId);

    /// <summary>
    /// error is a raw uint passed through unchecked.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_transport_failed(
        ulong stack,
        uint transport,
        uint error,
        ulong nowMs);

    /// <summary>
    /// The failure details travel in a struct passed by in reference instead of separate arguments.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_transport_failed_with(
        ulong stack,
        in TelvarioTransportFailure failure,
        ulong nowMs);

    /// <summary>
    /// This takes a transport id and the current time.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_stream_closed(
        ulong stack,
        uint transport,
        ulong nowMs);

    /// <summary>
    /// There is no nowMs here, unlike the other transport notifications.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_stream_opening(
        ulong stack,
        in TelvarioStreamOpening opening);

    /// <summary>
    /// The server list is a single sbyte array with one length.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_stun_servers(
        ulong stack,
        [In] sbyte[] servers,
        nuint serversLen,
        ulong nowMs);

    /// <summary>
    /// The local address is sbyte text. This is paired with telvario_stack_nat_unmap.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_nat_map(
        ulong stack,
        [In] sbyte[] local,
        nuint localLen,
        ulong nowMs);

    /// <summary>
    /// It has the same shape as telvario_stack_nat_map.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_nat_unmap(
        ulong stack,
        [In] sbyte[] local,
        nuint localLen,
        ulong nowMs);

    /// <summary>
    /// This is filled like telvario_stack_poll_transmit, through a ref TelvarioTransmit.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_poll_stun(
        ulong stack,
        ref TelvarioTransmit transmit);

    /// <summary>
    /// This has the same address layout as telvario_stack_receive_datagram, but without a transport
    /// id.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_receive_stun(
        ulong stack,
        [In] byte[] data,
        nuint len,
        [In] sbyte[] from,
        nuint fromLen,
        [In] sbyte[] to,
        nuint toLen,
        ulong nowMs);

    /// <summary>
    /// The local address identifies the connection, and the same bytes key the turn receive and
    /// close calls.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_turn_connected(
        ulong stack,
        [In] sbyte[] local,
        nuint localLen,
        ulong nowMs);

    /// <summary>
    /// The local address comes first, then the payload.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_turn_receive(
        ulong stack,
        [In] sbyte[] local,
        nuint localLen,
        [In] byte[] data,
        nuint len,
        ulong nowMs);

    /// <summary>
    /// This takes the same local address bytes used when connecting.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_turn_closed(
        ulong stack,
        [In] sbyte[] local,
        nuint localLen,
        ulong nowMs);

    /// <summary>
    /// The result is a raw pointer, like telvario_status_name, so the caller converts it with
    /// Marshal.PtrToString methods.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint telvario_event_kind_name(uint kind);

    /// <summary>
    /// This needs no handle and works only on the message bytes given. The header name is sbyte
    /// text matched against them.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_message_header_count(
        [In] byte[] message,
        nuint messageLen,
        [In] sbyte[] name,
        nuint nameLen,
        out nuint count);

    /// <summary>
    /// Only an offset and a length come back, not a copy, so the result is read by slicing the same
    /// message array passed in. index must stay below the count from telvario_message_header_count.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_message_header(
        [In] byte[] message,
        nuint messageLen,
        [In] sbyte[] name,
        nuint nameLen,
        nuint index,
        out nuint offset,
        out nuint len);

    /// <summary>
    /// This works like telvario_message_header_count, but counts elements.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_message_header_element_count(
        [In] byte[] message,
        nuint messageLen,
        [In] sbyte[] name,
        nuint nameLen,
        out nuint count);

    /// <summary>
    /// offset and len point into the message array, and index is bounded by the element count.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_message_header_element(
        [In] byte[] message,
        nuint messageLen,
        [In] sbyte[] name,
        nuint nameLen,
        nuint index,
        out nuint offset,
        out nuint len);

    /// <summary>
    /// A report struct is filled through ref at the given time.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_suspending(
        ulong stack,
        ulong nowMs,
        ref TelvarioSuspending outReport);

    /// <summary>
    /// This pairs with telvario_stack_suspending and takes only the time.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_resumed(
        ulong stack,
        ulong nowMs);

    /// <summary>
    /// The old and new network each arrive as a link, an address, an interface and a resolves
    /// value, so the two groups line up parameter by parameter. recovery comes back as a raw uint.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_network_changed(
        ulong stack,
        uint fromLink,
        [In] sbyte[] fromAddress,
        nuint fromAddressLen,
        [In] sbyte[] fromInterface,
        nuint fromInterfaceLen,
        uint fromResolves,
        uint toLink,
        [In] sbyte[] toAddress,
        nuint toAddressLen,
        [In] sbyte[] toInterface,
        nuint toInterfaceLen,
        uint toResolves,
        ulong nowMs,
        out uint recovery);

    /// <summary>
    /// This takes only the stack and the time.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_interface_lost(
        ulong stack,
        ulong nowMs);

    /// <summary>
    /// It has the same shape as telvario_stack_interface_lost.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_name_resolution_lost(
        ulong stack,
        ulong nowMs);

    /// <summary>
    /// The transport, the remote address and the contact text pass in for a single account.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_account_rebind(
        ulong stack,
        ulong account,
        uint transport,
        [In] sbyte[] remote,
        nuint remoteLen,
        [In] sbyte[] contact,
        nuint contactLen,
        ulong nowMs);

    /// <summary>
    /// This takes only the stack and the time.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_cold_start(
        ulong stack,
        ulong nowMs);

    /// <summary>
    /// The snapshot is written into the caller's buffer, and len reports the size used. The same
    /// bytes, with their exact length, are what telvario_account_thaw takes back.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_account_freeze(
        ulong stack,
        ulong account,
        [Out] byte[] buffer,
        nuint capacity,
        out nuint len,
        ulong nowMs);

    /// <summary>
    /// The snapshot must be the bytes and exact length produced by telvario_account_freeze.
    /// asleepMs is passed separately from nowMs, so elapsed sleep time need not be inferred from
    /// the clock.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_account_thaw(
        ulong stack,
        ulong account,
        [In] byte[] snapshot,
        nuint snapshotLen,
        ulong asleepMs,
        ulong nowMs);

    /// <summary>
    /// ms is meaningful only when hasValue reports a value, so callers must check hasValue first.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_account_time_to_ready(
        ulong stack,
        ulong account,
        out uint hasValue,
        out ulong ms);

    /// <summary>
    /// It takes a dialog handle, a list of addresses and a protocol, but no nowMs.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_resolved(
        ulong stack,
        ulong dialog,
        [In] sbyte[] addresses,
        nuint addressesLen,
        uint protocol);

    /// <summary>
    /// The registrar address is sbyte text with a length.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_account_retarget(
        ulong stack,
        ulong account,
        [In] sbyte[] registrarAddress,
        nuint registrarAddressLen,
        ulong nowMs);

    /// <summary>
    /// The JSON comes back as raw bytes in the caller's buffer, under the needed and capacity rule.
    /// The caller decodes it before parsing.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_record_json(
        ulong stack,
        ulong call,
        [Out] sbyte[] buffer,
        nuint capacity,
        out nuint needed);

    /// <summary>
    /// This uses the same buffer rule as telvario_call_record_json, but is stack-wide.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_diagnostics_json(
        ulong stack,
        [Out] sbyte[] buffer,
        nuint capacity,
        out nuint needed);

    /// <summary>
    /// The conference struct is filled through ref.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_subscription_conference(
        ulong stack,
        ulong subscription,
        ref TelvarioConference outConference);

    /// <summary>
    /// This uses the same index discipline as the dialog accessors. The binding applies no bound
    /// check.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_subscription_conference_user_at(
        ulong stack,
        ulong subscription,
        nuint index,
        ref TelvarioConferenceUser outUser);

    /// <summary>
    /// The parameter order is index then which, as in telvario_subscription_dialog_text.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_subscription_conference_text(
        ulong stack,
        ulong subscription,
        nuint index,
        uint which,
        [Out] sbyte[] buffer,
        nuint capacity,
        out nuint needed);

    /// <summary>
    /// focus is a raw uint.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_set_focus(
        ulong stack,
        ulong call,
        uint focus);

    /// <summary>
    /// The URI comes back as bytes under the buffer rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_conference_uri(
        ulong stack,
        ulong call,
        [Out] sbyte[] buffer,
        nuint capacity,
        out nuint needed);

    /// <summary>
    /// The subscription handle written here is the kind the subscription calls above take.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_subscribe_conference(
        ulong stack,
        ulong call,
        out ulong subscription,
        ulong nowMs);

    /// <summary>
    /// The presence struct is passed by in reference. This is paired with
    /// telvario_account_unpublish_presence.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_account_publish_presence(
        ulong stack,
        ulong account,
        in TelvarioPresence presence,
        ulong nowMs);

    /// <summary>
    /// This takes the account and the time.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_account_unpublish_presence(
        ulong stack,
        ulong account,
        ulong nowMs);

    /// <summary>
    /// This takes no time argument, unlike telvario_media_poll_text.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_send_text(
        ulong media,
        [In] sbyte[] text,
        nuint textLen);

    /// <summary>
    /// The packet is filled through ref at the given time.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_poll_text(
        ulong media,
        ulong nowMs,
        ref TelvarioMediaPacket packet);

    /// <summary>
    /// taken comes back as a raw uint after the bytes and sender are passed in.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_receive_text(
        ulong media,
        [In] byte[] data,
        nuint len,
        [In] sbyte[] from,
        nuint fromLen,
        ulong nowMs,
        out uint taken);

    /// <summary>
    /// The recording handle is written to recording, and telvario_call_stop_recording_to ends it by
    /// call.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_record_to(
        ulong stack,
        ulong call,
        in TelvarioRecordConfig config,
        out ulong recording,
        ulong nowMs);

    /// <summary>
    /// This ends the recording for a call, not by recording handle.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_stop_recording_to(
        ulong stack,
        ulong call,
        ulong nowMs);

    /// <summary>
    /// farEnd is a raw uint returned beside the packet.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_poll_recording(
        ulong media,
        ref TelvarioMediaPacket packet,
        out uint farEnd);

    /// <summary>
    /// note is sbyte text with a length.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_recording_start(
        ulong stack,
        [In] sbyte[] note,
        nuint noteLen);

    /// <summary>
    /// Stopping returns text through the buffer rule, so a caller may need to retry with a larger
    /// buffer when needed exceeds capacity.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_recording_stop(
        ulong stack,
        [Out] sbyte[] buffer,
        nuint capacity,
        out nuint needed);

    /// <summary>
    /// count returns a size after the refresh.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_audio_refresh(
        ulong stack,
        out nuint count);

    /// <summary>
    /// The count bounds the indexes of telvario_audio_device_at.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_audio_device_count(
        ulong stack,
        out nuint count);

    /// <summary>
    /// This fills a struct and a text buffer in one call. The text follows the needed and capacity
    /// rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_audio_device_at(
        ulong stack,
        nuint index,
        ref TelvarioAudioDevice outDevice,
        [Out] sbyte[] buffer,
        nuint capacity,
        out nuint needed);

    /// <summary>
    /// role and device are raw uints.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_audio_select(
        ulong stack,
        uint role,
        uint device);

    /// <summary>
    /// Two values come back: the selected device and a running flag.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_audio_selection(
        ulong stack,
        uint role,
        out uint selected,
        out uint running);

    /// <summary>
    /// direction and gain are raw uints with no managed range check.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_audio_set_gain(
        ulong stack,
        uint direction,
        uint gain);

    /// <summary>
    /// This reads back the gain set through telvario_audio_set_gain for the same direction.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_audio_gain(
        ulong stack,
        uint direction,
        out uint gain);

    /// <summary>
    /// muted is passed as a uint, not a bool, so the default 4-byte bool marshaling does not apply.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_audio_set_muted(
        ulong stack,
        uint direction,
        uint muted);

    /// <summary>
    /// This reads back the muted value set through telvario_audio_set_muted.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_audio_muted(
        ulong stack,
        uint direction,
        out uint muted);

    /// <summary>
    /// peak comes back as a raw uint for the direction given.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_audio_level(
        ulong stack,
        uint direction,
        out uint peak);

    /// <summary>
    /// This takes only the stack.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_audio_activate(ulong stack);

    /// <summary>
    /// This takes only the stack.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_audio_deactivate(ulong stack);

    /// <summary>
    /// sampleCount and sampleRateHz together set the length of the tone. For example, 16000
    /// single-channel samples at 8000 Hz last two seconds. looped is a uint flag.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_audio_ring(
        ulong stack,
        short[] samples,
        nuint sampleCount,
        uint sampleRateHz,
        uint looped);

    /// <summary>
    /// This takes only the stack.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_audio_stop_ringing(ulong stack);

    /// <summary>
    /// The info struct is filled through ref.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_audio_info(
        ulong stack,
        ref TelvarioAudioInfo outInfo);

    /// <summary>
    /// on is a uint flag, not a bool.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_audio_set_system_echo_cancellation(
        ulong stack,
        uint on);

    /// <summary>
    /// This follows the same callback lifetime rule as telvario_stack_screen. level is a raw uint.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_log(
        ulong stack,
        uint level,
        nint callback,
        nint userData);

    /// <summary>
    /// The text comes back under the buffer and needed rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_state_text(
        ulong stack,
        [Out] sbyte[] buffer,
        nuint capacity,
        out nuint needed);

    /// <summary>
    /// Reserved ports come back as a uint and are handed back through
    /// telvario_stack_rtp_port_release.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_rtp_port_reserve(
        ulong stack,
        out uint port);

    /// <summary>
    /// This takes the port value that telvario_stack_rtp_port_reserve returned.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_rtp_port_release(
        ulong stack,
        uint port);

    /// <summary>
    /// The config is passed by in reference, with the time.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_stir(
        ulong stack,
        in TelvarioStirConfig config,
        ulong nowMs);

    /// <summary>
    /// The certificate chain is binary byte[] with a length.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_stir_certificate(
        ulong stack,
        ulong call,
        [In] byte[] chain,
        nuint chainLen,
        ulong nowMs);

    /// <summary>
    /// The count bounds the indexes of telvario_media_encryption_at.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_encryption_count(
        ulong media,
        out nuint count);

    /// <summary>
    /// The index must stay below that count, and there is no managed check.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_encryption_at(
        ulong media,
        nuint index,
        ref TelvarioStreamEncryption outStream);

    /// <summary>
    /// mode is a raw uint.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_dtmf_detection(
        ulong stack,
        ulong call,
        uint mode);

    /// <summary>
    /// The config is passed by in reference.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_detect_progress(
        ulong stack,
        ulong call,
        in TelvarioProgressConfig config);

    /// <summary>
    /// The tone is passed by in reference.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_call_consent_tone(
        ulong stack,
        ulong call,
        in TelvarioConsentTone tone);

    /// <summary>
    /// This is the same as telvario_media_record_start, plus an options struct passed by in
    /// reference.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_media_record_start_with(
        ulong media,
        [In] sbyte[] path,
        nuint pathLen,
        in TelvarioRecordingOptions options);

    /// <summary>
    /// The conference handle written here is the first argument of the local conference calls, none
    /// of which take a stack handle.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_local_conference_create(
        ulong stack,
        in TelvarioLocalConferenceConfig config,
        out ulong conference);

    /// <summary>
    /// This takes only the conference handle.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_local_conference_destroy(
        ulong conference);

    /// <summary>
    /// The call is a call handle from the stack that created the conference.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_local_conference_add(
        ulong conference,
        ulong call);

    /// <summary>
    /// This takes the same call handle that was added.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_local_conference_remove(
        ulong conference,
        ulong call);

    /// <summary>
    /// member, direction and muted pass through as raw values.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_local_conference_set_muted(
        ulong conference,
        ulong member,
        uint direction,
        uint muted);

    /// <summary>
    /// gain is a raw uint, as in telvario_audio_set_gain.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_local_conference_set_gain(
        ulong conference,
        ulong member,
        uint direction,
        uint gain);

    /// <summary>
    /// The info struct is filled through ref.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_local_conference_info(
        ulong conference,
        ref TelvarioLocalConferenceInfo outInfo);

    /// <summary>
    /// The member struct for an index is filled through ref. The binding does not check index.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_local_conference_member_at(
        ulong conference,
        nuint index,
        ref TelvarioLocalConferenceMember outMember);

    /// <summary>
    /// member comes back as a ulong handle, usable as the member argument to the muted and gain
    /// calls.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_local_conference_talker_at(
        ulong conference,
        nuint index,
        out ulong member);

    /// <summary>
    /// mic is input and speaker is output. capacity must not exceed speaker.Length, and only
    /// written entries are meaningful.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_local_conference_tick(
        ulong conference,
        ulong nowMs,
        [In] short[] mic,
        nuint micCount,
        [Out] short[] speaker,
        nuint capacity,
        out nuint written);

    /// <summary>
    /// This returns the call handle with each packet so it can be routed to the right leg.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_local_conference_poll_transmit(
        ulong conference,
        out ulong call,
        ref TelvarioMediaPacket packet);

    /// <summary>
    /// This has the same shape as telvario_media_record_start_with, but is scoped to the
    /// conference.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_local_conference_record_start(
        ulong conference,
        [In] sbyte[] path,
        nuint pathLen,
        in TelvarioRecordingOptions options);

    /// <summary>
    /// This takes only the conference handle.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_local_conference_record_stop(
        ulong conference);

    /// <summary>
    /// The name, the record type, the answer and the records text all pass through in one call.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_account_looked_up(
        ulong stack,
        ulong account,
        [In] sbyte[] name,
        nuint nameLen,
        uint record,
        uint answer,
        [In] sbyte[] records,
        nuint recordsLen,
        ulong nowMs);

    /// <summary>
    /// The time here is unixSeconds, in seconds since the Unix epoch, not the millisecond nowMs
    /// used elsewhere, so passing a nowMs value would be off by a factor of 1000.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_account_check_certificate(
        ulong stack,
        ulong account,
        [In] byte[] certificate,
        nuint certificateLen,
        ulong unixSeconds,
        ref TelvarioPinnedCertificate outPinned);

    /// <summary>
    /// This needs no handle. rules and platformMatched are raw uints, and identity comes back as a
    /// uint.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_certificate_check_domain(
        [In] byte[] certificate,
        nuint certificateLen,
        [In] sbyte[] domain,
        nuint domainLen,
        uint rules,
        uint platformMatched,
        out uint identity);

    /// <summary>
    /// This adds the issuer bytes to telvario_certificate_check_domain, as a separate array with
    /// its own length.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_certificate_check_domain_in_chain(
        [In] byte[] certificate,
        nuint certificateLen,
        [In] byte[] issuers,
        nuint issuersLen,
        [In] sbyte[] domain,
        nuint domainLen,
        uint rules,
        uint platformMatched,
        out uint identity);

    /// <summary>
    /// This needs no handle. It takes the bound and peer addresses and writes the result under the
    /// needed and capacity rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_advertised_address(
        [In] sbyte[] bound,
        nuint boundLen,
        [In] sbyte[] peer,
        nuint peerLen,
        [Out] sbyte[] buffer,
        nuint capacity,
        out nuint needed);

    /// <summary>
    /// on is a uint flag.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_diagnostic_trace(
        ulong stack,
        uint on);

    /// <summary>
    /// This uses the same reading rule as telvario_stack_codec_order: read at most the smaller of
    /// count and capacity entries.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_stack_srtp_suite_order(
        ulong stack,
        [Out] uint[] outSuites,
        nuint capacity,
        out nuint count);

    /// <summary>
    /// This is the per-call form of telvario_audio_set_gain, with a call handle inserted after the
    /// stack.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_audio_call_set_gain(
        ulong stack,
        ulong call,
        uint direction,
        uint gain);

    /// <summary>
    /// This is the per-call form of telvario_audio_gain.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_audio_call_gain(
        ulong stack,
        ulong call,
        uint direction,
        out uint gain);

    /// <summary>
    /// This is the per-call form of telvario_audio_set_muted.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_audio_call_set_muted(
        ulong stack,
        ulong call,
        uint direction,
        uint muted);

    /// <summary>
    /// This is the per-call form of telvario_audio_muted.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_audio_call_muted(
        ulong stack,
        ulong call,
        uint direction,
        out uint muted);

    /// <summary>
    /// This is the per-call form of telvario_audio_level.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_audio_call_level(
        ulong stack,
        ulong call,
        uint direction,
        out uint peak);

    /// <summary>
    /// The offset and length point into the message array passed in, as with
    /// telvario_message_header.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_message_isup(
        [In] byte[] message,
        nuint messageLen,
        out nuint offset,
        out nuint len);

    /// <summary>
    /// This needs no handle and reads body bytes into a ref struct.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_isup_read(
        [In] byte[] body,
        nuint bodyLen,
        ref TelvarioIsup outIsup);

    /// <summary>
    /// which selects a number, and the text comes back under the buffer rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_isup_number(
        [In] byte[] body,
        nuint bodyLen,
        uint which,
        [Out] sbyte[] buffer,
        nuint capacity,
        out nuint needed);

    /// <summary>
    /// The config is passed by in reference. This is paired with telvario_network_stop.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_network_start(
        ulong stack,
        in TelvarioNetworkConfig config,
        ulong nowMs);

    /// <summary>
    /// waitMs is a uint passed beside nowMs.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_network_run(
        ulong stack,
        ulong nowMs,
        uint waitMs);

    /// <summary>
    /// This takes only the stack.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_network_stop(ulong stack);

    /// <summary>
    /// This needs no handle. It takes the config and a server URI and writes the result text under
    /// the buffer rule.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_network_locate(
        in TelvarioNetworkConfig config,
        [In] sbyte[] serverUri,
        nuint serverUriLen,
        uint protocol,
        [Out] sbyte[] buffer,
        nuint capacity,
        out nuint needed);

    /// <summary>
    /// The opened address comes back as text under the buffer rule. That text is what
    /// telvario_network_media_attach and telvario_network_media_close take.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_network_media_open(
        ulong stack,
        [Out] sbyte[] buffer,
        nuint capacity,
        out nuint needed);

    /// <summary>
    /// The address bytes tie the opened media to a call handle and a media handle.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_network_media_attach(
        ulong stack,
        [In] sbyte[] address,
        nuint addressLen,
        ulong call,
        ulong media);

    /// <summary>
    /// This takes both the stack and the media handles, with samples and a count.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_network_media_capture(
        ulong stack,
        ulong media,
        ulong nowMs,
        [In] short[] samples,
        nuint sampleCount);

    /// <summary>
    /// This takes the same address bytes returned by telvario_network_media_open.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern TelvarioStatus telvario_network_media_close(
        ulong stack,
        [In] sbyte[] address,
        nuint addressLen);
    }
}
