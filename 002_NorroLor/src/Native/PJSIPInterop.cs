/*
 * Managed mirrors of the native PJSIP layer's configuration structs and callback signatures, used
 * for P/Invoke. The structs rely on C#'s default sequential layout, so field order and each
 * field's marshalled size must match the C declarations. Strings travel as ANSI char pointers, and
 * the delegates describe Cdecl functions that native code calls back with text passed as raw
 * pointers.
 */
using System.Runtime.InteropServices;

namespace NorroLor.Native;

// ---------------------------------------------------------------------------
// Configuration structs — must match C layout exactly (LPStr = ANSI)
// ---------------------------------------------------------------------------

public struct PJAccountConfig
{
    /// <summary>
    /// Each LPStr field is marshalled as a null-terminated ANSI string, so characters outside the
    /// active code page are not carried through unchanged.
    /// </summary>
    [MarshalAs(UnmanagedType.LPStr)] public string Username;
    [MarshalAs(UnmanagedType.LPStr)] public string AuthUsername;
    [MarshalAs(UnmanagedType.LPStr)] public string Password;
    [MarshalAs(UnmanagedType.LPStr)] public string Domain;
    public int Port;
    [MarshalAs(UnmanagedType.LPStr)] public string Transport;
    [MarshalAs(UnmanagedType.LPStr)] public string DisplayName;
    [MarshalAs(UnmanagedType.LPStr)] public string OutboundProxy;
    public int OutboundProxyPort;
    /// <summary>
    /// I1 makes this bool a single byte to match a one-byte C field, instead of the default
    /// four-byte Win32 BOOL.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)] public bool Enabled;
    public int SrtpMode;
}

/// <summary>
/// Unlike StunEnabled, the ICE, rport and TLS-verify switches here are plain ints rather than
/// bools, so callers set them as numeric values.
/// </summary>
public struct PJNetworkConfig
{
    [MarshalAs(UnmanagedType.LPStr)] public string StunServer;
    [MarshalAs(UnmanagedType.I1)] public bool StunEnabled;
    public int LocalPort;
    public int RtpPortMin;
    public int RtpPortMax;
    public int KeepAliveInterval;
    public int IceEnabled;
    public int RportEnabled;
    public int TlsVerify;
}

// ---------------------------------------------------------------------------
// Callback delegate types
// ---------------------------------------------------------------------------

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void PJIncomingCallCallback(
    int callId,
    nint callerUri, nint callerName,
    nint paiUri, nint paiName,
    nint diversionUri);

/// <summary>
/// A delegate instance handed to native code must stay referenced from managed code for as long as
/// native code may call it, or the garbage collector can reclaim it.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void PJRegistrationCallback(int accountId, int code, nint reason);

/// <summary>
/// stateText arrives as a native pointer, not a string, and must be converted, for example with
/// Marshal.PtrToStringAnsi, before use.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void PJCallStateCallback(int callId, int state, nint stateText);

/// <summary>
/// The uri argument is likewise a raw native pointer and is read the same way.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void PJBLFCallback(nint uri, int state);
