/*
 * Declares the records the binding exchanges with the native engine, each laid out sequentially so
 * every field sits at the offset the native struct expects. Each record opens with a Size field
 * and has a static Sized() that returns a zeroed instance with Size set to its marshalled size. A
 * caller builds a record from Sized(), fills only the fields it needs and passes it on, as the
 * example does with TelvarioStackConfig. Strings appear as nint/nuint pairs that hold a UTF-8
 * pointer and its byte count. Reserved fields and fixed buffers keep the layouts at full size and
 * stay zero from Sized().
 */
namespace Telvario
{
using System.Runtime.InteropServices;

/// <summary>
/// The engine's ABI version; AbiCheck compares its major and minor with the binding's.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioAbiVersion
{
    /// <summary>
    /// Size comes first in each record; a record made with new or default instead of Sized()
    /// carries zero here.
    /// </summary>
    public nuint Size;
    public uint Major;
    public uint Minor;
    public uint Patch;
    public uint Reserved;

    /// <summary>
    /// SizeOf gives 8 for Size plus 4 × 4 for the uints on a 64-bit process, so Size = 24; on a
    /// 32-bit process nuint is 4 bytes and Size = 20.
    /// </summary>
    public static TelvarioAbiVersion Sized() => new TelvarioAbiVersion
    {
        Size = (nuint)Marshal.SizeOf<TelvarioAbiVersion>()
    };
}

/// <summary>
/// The stack's running totals, one 64-bit counter a slot, in the engine's order.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct TelvarioCounters
{
    public nuint Size;
    /// <summary>
    /// The 28 counters sit inline and are read as Counts[i] in unsafe code; a slot names a counter
    /// only by its position in the engine's order.
    /// </summary>
    public fixed ulong Counts[28];

    /// <summary>
    /// SizeOf counts the inline buffer, so Size = 8 + 28 × 8 = 232 bytes on a 64-bit process.
    /// </summary>
    public static TelvarioCounters Sized() => new TelvarioCounters
    {
        Size = (nuint)Marshal.SizeOf<TelvarioCounters>()
    };
}

/// <summary>
/// Passed to StackCreate. Unset text pairs (zero pointer, zero length) and zero scalars take the
/// engine's defaults.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct TelvarioStackConfig
{
    public nuint Size;
    /// <summary>
    /// Each text field is a pointer followed by its byte length; the example fills such pairs from
    /// Marshal.StringToCoTaskMemUTF8 and Encoding.UTF8.GetByteCount and keeps that memory until
    /// after StackDestroy.
    /// </summary>
    public nint BindAddress;
    public nuint BindAddressLen;
    public nint UserAgent;
    public nuint UserAgentLen;
    public nint Codecs;
    public nuint CodecsLen;
    public nint StunServer;
    public nuint StunServerLen;
    public nint Server;
    public nuint ServerLen;
    public nint TlsServerName;
    public nuint TlsServerNameLen;
    public nint SrtpSuites;
    public nuint SrtpSuitesLen;
    public nint Reserved1;
    public nuint Reserved1Len;
    public nint Reserved2;
    public nuint Reserved2Len;
    public nint Reserved3;
    public nuint Reserved3Len;
    public nint Reserved4;
    public nuint Reserved4Len;
    public nint Reserved5;
    public nuint Reserved5Len;
    public nint Reserved6;
    public nuint Reserved6Len;
    public nint Reserved7;
    public nuint Reserved7Len;
    public nint Reserved8;
    public nuint Reserved8Len;
    public nint Reserved9;
    public nuint Reserved9Len;
    /// <summary>
    /// Field order has to match the native struct exactly; moving or inserting a field shifts every
    /// later offset, including the reserved tail.
    /// </summary>
    public ulong KeepaliveMs;
    public uint BindPort;
    public uint Transport;
    public uint Srtp;
    public uint Ice;
    public uint RtpPortMin;
    public uint RtpPortMax;
    public uint TlsVerifyChain;
    public uint DiagnosticTrace;
    public uint EchoCancellation;
    public fixed uint Reserved10[32];

    /// <summary>
    /// The example passes this straight to StackCreate without setting anything, so every text pair
    /// and scalar takes the engine's default.
    /// </summary>
    public static TelvarioStackConfig Sized() => new TelvarioStackConfig
    {
        Size = (nuint)Marshal.SizeOf<TelvarioStackConfig>()
    };
}

/// <summary>
/// What one StackPoll hands back. Events points at EventsLen native-owned TelvarioEvent records
/// that stay valid until the next poll or destroy of the same stack; Pending counts the events
/// still queued behind them, and NextPollMs is the nowMs by which the stack wants polling again
/// (zero when nothing is due).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioPollResult
{
    public nuint Size;
    /// <summary>
    /// NextPollMs is on the same clock as the nowMs values passed in, which the example takes from
    /// Environment.TickCount64; that clock must not go backwards across calls on one stack, or the
    /// engine reports ClockBehind.
    /// </summary>
    public ulong NextPollMs;
    /// <summary>
    /// Records are read by stepping Marshal.SizeOf&lt;TelvarioEvent&gt;() bytes per index, as
    /// PrintEvents does: with EventsLen 3 and record size s they start at Events, Events + s and
    /// Events + 2s.
    /// </summary>
    public nint Events;
    public nuint EventsLen;
    /// <summary>
    /// Above zero, this batch did not drain the queue; the example does not check it and simply
    /// polls again after 20 ms.
    /// </summary>
    public nuint Pending;
    public nuint Reserved;

    public static TelvarioPollResult Sized() => new TelvarioPollResult
    {
        Size = (nuint)Marshal.SizeOf<TelvarioPollResult>()
    };
}

/// <summary>
/// The settings a created stack runs with.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct TelvarioStackSettings
{
    public nuint Size;
    public ulong KeepaliveMs;
    public uint BindPort;
    public uint Transport;
    public fixed uint Reserved[27];

    /// <summary>
    /// On a 64-bit process the fields take 8 + 8 + 4 + 4 + 27 × 4 = 132 bytes, padded to 136 for
    /// the 8-byte alignment of KeepaliveMs.
    /// </summary>
    public static TelvarioStackSettings Sized() => new TelvarioStackSettings
    {
        Size = (nuint)Marshal.SizeOf<TelvarioStackSettings>()
    };
}

/// <summary>
/// One entry of the engine's codec table; Codec is the value CodecName takes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioCodecInfo
{
    public nuint Size;
    public uint Codec;
    public uint PayloadType;
    public uint ClockRate;
    public uint Channels;
    public uint FrameMs;
    public uint Reserved;

    public static TelvarioCodecInfo Sized() => new TelvarioCodecInfo
    {
        Size = (nuint)Marshal.SizeOf<TelvarioCodecInfo>()
    };
}

/// <summary>
/// Carries the same leading fields as TelvarioCodecInfo but without FrameMs and its reserved slot,
/// so the two records differ in size and are not interchangeable.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioCodecCandidate
{
    public nuint Size;
    public uint Codec;
    public uint PayloadType;
    public uint ClockRate;
    public uint Channels;

    public static TelvarioCodecCandidate Sized() => new TelvarioCodecCandidate
    {
        Size = (nuint)Marshal.SizeOf<TelvarioCodecCandidate>()
    };
}

/// <summary>
/// The native form of <see cref="TelvarioPath"/>.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioPathCandidate
{
    public nuint Size;
    public uint Kind;
    public uint Outcome;
    public uint Code;
    public uint LocalKind;
    public uint RemoteKind;
    public uint Reserved;
    /// <summary>
    /// The six uints before it fill 24 bytes after Size, so on a 64-bit process Priority starts
    /// 8-aligned at offset 32 with no padding.
    /// </summary>
    public ulong Priority;
    public nint Local;
    public nuint LocalLen;
    public nint Remote;
    public nuint RemoteLen;
    public nint Reserved1;
    public nuint Reserved1Len;

    public static TelvarioPathCandidate Sized() => new TelvarioPathCandidate
    {
        Size = (nuint)Marshal.SizeOf<TelvarioPathCandidate>()
    };
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct TelvarioMediaInfo
{
    public nuint Size;
    public nint RemoteAddress;
    public nuint RemoteAddressLen;
    /// <summary>
    /// The reserved ulongs sit between the remote address and the codec fields, so the codec fields
    /// start after 32 more bytes.
    /// </summary>
    public fixed ulong Reserved[4];
    public uint Codec;
    public uint ClockRate;
    public uint PayloadType;
    public uint Channels;
    public uint FrameMs;
    public uint Direction;
    public fixed uint Reserved1[6];

    public static TelvarioMediaInfo Sized() => new TelvarioMediaInfo
    {
        Size = (nuint)Marshal.SizeOf<TelvarioMediaInfo>()
    };
}

/// <summary>
/// Statistics of one media stream at the nowMs given; times are in microseconds.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct TelvarioStreamStats
{
    public nuint Size;
    public ulong PacketsReceived;
    public ulong PacketsLost;
    public ulong PacketsLate;
    public ulong PacketsOverflowed;
    /// <summary>
    /// JitterUs is a uint followed by a ulong, so sequential layout inserts four padding bytes
    /// before PacketsSent; the same happens after RoundTripUs before the reserved block.
    /// </summary>
    public uint JitterUs;
    public ulong PacketsSent;
    public uint RoundTripUs;
    public fixed ulong Reserved[31];
    /// <summary>
    /// DelayUs and TargetDelayUs follow the 31 reserved slots and, like the other times here, are
    /// in microseconds.
    /// </summary>
    public uint DelayUs;
    public uint TargetDelayUs;
    public uint Reserved1;

    public static TelvarioStreamStats Sized() => new TelvarioStreamStats
    {
        Size = (nuint)Marshal.SizeOf<TelvarioStreamStats>()
    };
}

/// <summary>
/// One dialog of a watched dialog-info subscription; its texts come from SubscriptionDialogText.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioWatchedDialog
{
    public nuint Size;
    public uint State;
    public uint Direction;
    /// <summary>
    /// DurationMs is in milliseconds, unlike the microsecond times of TelvarioStreamStats.
    /// </summary>
    public ulong DurationMs;
    public uint Reserved;
    public uint Reserved1;

    public static TelvarioWatchedDialog Sized() => new TelvarioWatchedDialog
    {
        Size = (nuint)Marshal.SizeOf<TelvarioWatchedDialog>()
    };
}

/// <summary>
/// One audio device; its name comes in the separate buffer of AudioDeviceAt. Flags are 0 or 1.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioAudioDevice
{
    public nuint Size;
    public uint Id;
    public uint InputChannels;
    public uint OutputChannels;
    public uint DefaultInput;
    public uint DefaultOutput;
    public uint Present;

    public static TelvarioAudioDevice Sized() => new TelvarioAudioDevice
    {
        Size = (nuint)Marshal.SizeOf<TelvarioAudioDevice>()
    };
}

[StructLayout(LayoutKind.Sequential)]
public struct TelvarioAudioInfo
{
    public nuint Size;
    public uint SampleRateHz;
    public uint FrameMs;
    public uint InputDevice;
    public uint OutputDevice;
    public uint Active;
    public uint Reserved;
    public uint Reserved1;
    public uint Reserved2;
    /// <summary>
    /// After Size and eight uints, Reserved3 starts at offset 40 on a 64-bit process, already
    /// 8-aligned, so the record is 48 bytes.
    /// </summary>
    public ulong Reserved3;

    public static TelvarioAudioInfo Sized() => new TelvarioAudioInfo
    {
        Size = (nuint)Marshal.SizeOf<TelvarioAudioInfo>()
    };
}

[StructLayout(LayoutKind.Sequential)]
public struct TelvarioRecordingOptions
{
    public nuint Size;
    public uint Format;
    public uint SampleRateHz;
    public uint Channels;
    public uint Reserved;
    public uint Reserved1;
    public uint Reserved2;

    public static TelvarioRecordingOptions Sized() => new TelvarioRecordingOptions
    {
        Size = (nuint)Marshal.SizeOf<TelvarioRecordingOptions>()
    };
}

/// <summary>
/// The native form of <see cref="TelvarioStreamProtection"/>; flags are 0 or 1.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioStreamEncryption
{
    public nuint Size;
    public uint Media;
    public uint Encrypted;
    public uint KeyExchange;
    public uint Suite;
    public uint Authenticated;
    public uint AwaitingKeys;

    public static TelvarioStreamEncryption Sized() => new TelvarioStreamEncryption
    {
        Size = (nuint)Marshal.SizeOf<TelvarioStreamEncryption>()
    };
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct TelvarioStirConfig
{
    public nuint Size;
    /// <summary>
    /// The trust anchors travel as one pointer and byte length, like the text pairs of the stack
    /// config.
    /// </summary>
    public nint TrustAnchors;
    public nuint TrustAnchorsLen;
    public ulong Reserved;
    public fixed uint Reserved1[6];

    public static TelvarioStirConfig Sized() => new TelvarioStirConfig
    {
        Size = (nuint)Marshal.SizeOf<TelvarioStirConfig>()
    };
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct TelvarioProgressConfig
{
    public nuint Size;
    public fixed uint Reserved[16];

    /// <summary>
    /// The record has no settings of its own, so Sized() is the whole configuration: 8 + 16 × 4 =
    /// 72 bytes on a 64-bit process.
    /// </summary>
    public static TelvarioProgressConfig Sized() => new TelvarioProgressConfig
    {
        Size = (nuint)Marshal.SizeOf<TelvarioProgressConfig>()
    };
}

[StructLayout(LayoutKind.Sequential)]
public struct TelvarioConsentTone
{
    public nuint Size;
    public uint FrequencyHz;
    public uint DurationMs;
    public uint IntervalMs;
    public uint Level;
    public uint Reserved;
    public uint Reserved1;

    public static TelvarioConsentTone Sized() => new TelvarioConsentTone
    {
        Size = (nuint)Marshal.SizeOf<TelvarioConsentTone>()
    };
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct TelvarioConference
{
    public nuint Size;
    public uint Version;
    public uint Users;
    public fixed uint Reserved[4];

    public static TelvarioConference Sized() => new TelvarioConference
    {
        Size = (nuint)Marshal.SizeOf<TelvarioConference>()
    };
}

[StructLayout(LayoutKind.Sequential)]
public struct TelvarioConferenceUser
{
    public nuint Size;
    public uint Status;
    public uint Endpoints;
    public uint Reserved;
    public uint Reserved1;

    public static TelvarioConferenceUser Sized() => new TelvarioConferenceUser
    {
        Size = (nuint)Marshal.SizeOf<TelvarioConferenceUser>()
    };
}

[StructLayout(LayoutKind.Sequential)]
public struct TelvarioLocalConferenceConfig
{
    public nuint Size;
    public uint SampleRateHz;
    public uint FrameMs;
    public uint Reserved;
    public uint Reserved1;

    public static TelvarioLocalConferenceConfig Sized() => new TelvarioLocalConferenceConfig
    {
        Size = (nuint)Marshal.SizeOf<TelvarioLocalConferenceConfig>()
    };
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct TelvarioLocalConferenceInfo
{
    public nuint Size;
    /// <summary>
    /// Members is pointer-sized, so the offsets of every later field differ between 32-bit and
    /// 64-bit processes.
    /// </summary>
    public nuint Members;
    public uint SampleRateHz;
    public uint FrameMs;
    public uint Recording;
    public uint Reserved;
    public fixed ulong Reserved1[3];

    public static TelvarioLocalConferenceInfo Sized() => new TelvarioLocalConferenceInfo
    {
        Size = (nuint)Marshal.SizeOf<TelvarioLocalConferenceInfo>()
    };
}

/// <summary>
/// The native form of <see cref="TelvarioConferenceMember"/>; flags are 0 or 1.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioLocalConferenceMember
{
    public nuint Size;
    public ulong Member;
    public uint Talking;
    public uint MutedInput;
    public uint MutedOutput;
    public uint GainInput;
    public uint GainOutput;
    public uint Reserved;

    public static TelvarioLocalConferenceMember Sized() => new TelvarioLocalConferenceMember
    {
        Size = (nuint)Marshal.SizeOf<TelvarioLocalConferenceMember>()
    };
}

/// <summary>
/// The native form of <see cref="TelvarioPinnedCertificateInfo"/>; times are Unix seconds.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioPinnedCertificate
{
    public nuint Size;
    /// <summary>
    /// Both bounds are unsigned Unix seconds; compare them with a DateTimeOffset's
    /// ToUnixTimeSeconds() only after a cast, since that returns a signed long.
    /// </summary>
    public ulong NotBefore;
    public ulong NotAfter;
    public uint Expired;
    public uint NotYetValid;
    public uint Reserved;
    public uint Reserved1;

    public static TelvarioPinnedCertificate Sized() => new TelvarioPinnedCertificate
    {
        Size = (nuint)Marshal.SizeOf<TelvarioPinnedCertificate>()
    };
}
}
