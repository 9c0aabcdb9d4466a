/*
 * Declares the sequential records exchanged with native code. Each opens with a Size field that
 * its static Sized() factory fills from Marshal.SizeOf, while every other field stays zero. Text
 * and buffers travel as an nint address followed by an nuint length. nint and nuint follow the
 * process bitness, so record sizes differ between 32-bit and 64-bit processes, while ulong and
 * uint fields keep fixed widths. Many uint fields sit in pairs, often with a Reserved-named
 * partner, so that two of them fill eight bytes ahead of the next pointer.
 */
namespace Telvario
{
using System.Runtime.InteropServices;

/// <summary>
/// On 64-bit, Sized() stores 8 + 8 + 4 + 4 = 24 here; on 32-bit the two nuint fields shrink to 4
/// each, giving 16.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioCapabilities
{
    public nuint Size;
    public nuint CodecCount;
    public uint Transports;
    public uint Features;

    /// <summary>
    /// Marshal.SizeOf measures the marshaled layout including alignment padding, so Size is
    /// computed for the running process; a plain new TelvarioCapabilities() would leave Size at
    /// zero.
    /// </summary>
    public static TelvarioCapabilities Sized() => new TelvarioCapabilities
    {
        Size = (nuint)Marshal.SizeOf<TelvarioCapabilities>()
    };
}

/// <summary>
/// Each nint here is immediately followed by the nuint length that belongs to it; Sized() leaves
/// every pointer and length at zero, so only the pairs the caller sets hold anything.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioAccountConfig
{
    public nuint Size;
    public nint Aor;
    public nuint AorLen;
    public nint Registrar;
    public nuint RegistrarLen;
    public nint Contact;
    public nuint ContactLen;
    public nint RegistrarAddress;
    public nuint RegistrarAddressLen;
    public nint DisplayName;
    public nuint DisplayNameLen;
    public nint AuthUser;
    public nuint AuthUserLen;
    public nint AuthPassword;
    public nuint AuthPasswordLen;
    public nint InstanceId;
    public nuint InstanceIdLen;
    public ulong ExpiresSeconds;
    /// <summary>
    /// Headers and HeadersLen take the Address and Count of a TelvarioHeaderArray, which must stay
    /// undisposed while the native side reads them.
    /// </summary>
    public nint Headers;
    public nuint HeadersLen;
    public uint Transport;
    public nint PushProvider;
    public nuint PushProviderLen;
    public nint PushPrid;
    public nuint PushPridLen;
    public nint PushParam;
    public nuint PushParamLen;
    /// <summary>
    /// PushWakesItself and the other flag-like fields are uint rather than bool, which keeps them
    /// blittable at a fixed four bytes.
    /// </summary>
    public uint PushWakesItself;
    public nint QualityReportUri;
    public nuint QualityReportUriLen;
    public uint SessionTimer;
    public ulong SessionIntervalSeconds;
    public uint Privacy;
    public nint TrustedPeers;
    public nuint TrustedPeersLen;
    public uint Srtp;
    public nint SrtpSuites;
    public nuint SrtpSuitesLen;
    public uint StirVerification;
    public nint StirKey;
    public nuint StirKeyLen;
    public nint StirCertificateUrl;
    public nuint StirCertificateUrlLen;
    public nint StirOrig;
    public nuint StirOrigLen;
    public nint StirOrigid;
    public nuint StirOrigidLen;
    public uint StirAttestation;
    public ulong RecordingInClear;
    public ulong KeepaliveMs;
    public nint ServerUri;
    public nuint ServerUriLen;
    public nint TlsPinSha256;
    public nuint TlsPinSha256Len;
    /// <summary>
    /// ServerNaptr and Reserved fill eight bytes together, as do StreamProtocol with Reserved35,
    /// Webrtc with Reserved14 and UnsolicitedMwi with Reserved110, so each following pointer starts
    /// on an eight-byte boundary on 64-bit.
    /// </summary>
    public uint ServerNaptr;
    public uint Reserved;
    public uint StreamProtocol;
    public uint Reserved35;
    public nint Realms;
    public nuint RealmsLen;
    public nint WebsocketHost;
    public nuint WebsocketHostLen;
    public nint WebsocketResource;
    public nuint WebsocketResourceLen;
    public uint Webrtc;
    public uint Reserved14;
    public uint UnsolicitedMwi;
    public uint Reserved110;
    public nint TlsClientTag;
    public nuint TlsClientTagLen;

    public static TelvarioAccountConfig Sized() => new TelvarioAccountConfig
    {
        Size = (nuint)Marshal.SizeOf<TelvarioAccountConfig>()
    };
}

/// <summary>
/// Field order is the layout itself: inserting or moving a field shifts every later offset, and
/// Sized() would silently report the new size.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioCallConfig
{
    public nuint Size;
    public nint Target;
    public nuint TargetLen;
    public nint Sdp;
    public nuint SdpLen;
    public nint Destination;
    public nuint DestinationLen;
    public uint KeepAllForks;
    public nint MediaAddress;
    public nuint MediaAddressLen;
    /// <summary>
    /// Fill from a TelvarioHeaderArray: pointer to its records and the record count, not a byte
    /// length.
    /// </summary>
    public nint Headers;
    public nuint HeadersLen;
    /// <summary>
    /// Srtp and Transport fill eight bytes before Codecs, and the closing six uints from Feedback
    /// to Reserved14 fill 24, so the struct ends without tail padding on 64-bit.
    /// </summary>
    public uint Srtp;
    public uint Transport;
    public nint Codecs;
    public nuint CodecsLen;
    public uint Ice;
    public nint TextAddress;
    public nuint TextAddressLen;
    public uint Feedback;
    public uint Focus;
    public uint FollowRedirects;
    public uint Reserved;
    public uint IceTrickle;
    public uint Reserved14;

    public static TelvarioCallConfig Sized() => new TelvarioCallConfig
    {
        Size = (nuint)Marshal.SizeOf<TelvarioCallConfig>()
    };
}

/// <summary>
/// On 64-bit, seven eight-byte fields plus Protocol and Reserved give 7 × 8 + 4 + 4 = 64 bytes; on
/// 32-bit it is 7 × 4 + 8 = 36.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioMediaPacket
{
    public nuint Size;
    public nint Data;
    public nuint Capacity;
    public nuint Len;
    public nint Destination;
    public nuint DestinationCapacity;
    public nuint DestinationLen;
    public uint Protocol;
    public uint Reserved;

    public static TelvarioMediaPacket Sized() => new TelvarioMediaPacket
    {
        Size = (nuint)Marshal.SizeOf<TelvarioMediaPacket>()
    };
}

/// <summary>
/// Reset is a lone uint before NearEnd, so on 64-bit four padding bytes follow it and the total is
/// 8 + 4 + 4 + 6 × 8 = 64; on 32-bit it is 4 + 4 + 6 × 4 = 32.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioProcessorFrame
{
    public nuint Size;
    public uint Reset;
    public nint NearEnd;
    public nuint NearEndLen;
    public nint FarEnd;
    public nuint FarEndLen;
    public nint Out;
    public nuint OutLen;

    public static TelvarioProcessorFrame Sized() => new TelvarioProcessorFrame
    {
        Size = (nuint)Marshal.SizeOf<TelvarioProcessorFrame>()
    };
}

/// <summary>
/// Transport and Protocol share one eight-byte slot after Size; Data, Destination and Source each
/// take a pointer plus two nuint fields, 24 bytes apiece on 64-bit, for 8 + 8 + 72 = 88 in all.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioTransmit
{
    public nuint Size;
    public uint Transport;
    public uint Protocol;
    public nint Data;
    public nuint Capacity;
    public nuint Len;
    public nint Destination;
    public nuint DestinationCapacity;
    public nuint DestinationLen;
    public nint Source;
    public nuint SourceCapacity;
    public nuint SourceLen;

    public static TelvarioTransmit Sized() => new TelvarioTransmit
    {
        Size = (nuint)Marshal.SizeOf<TelvarioTransmit>()
    };
}

/// <summary>
/// Three uints take 12 bytes after Size, so on 64-bit Detail starts at offset 24 after four padding
/// bytes, and the struct totals 40.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioTransportFailure
{
    public nuint Size;
    public uint Transport;
    public uint Error;
    public uint Tls;
    public nint Detail;
    public nuint DetailLen;

    public static TelvarioTransportFailure Sized() => new TelvarioTransportFailure
    {
        Size = (nuint)Marshal.SizeOf<TelvarioTransportFailure>()
    };
}

/// <summary>
/// TlsPinSha256 and TlsClientTag use the same pointer-then-length order as the fields of the same
/// names in TelvarioAccountConfig.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioStreamOpening
{
    public nuint Size;
    public uint Transport;
    public uint Protocol;
    public nint Destination;
    public nuint DestinationLen;
    public nint ServerName;
    public nuint ServerNameLen;
    public nint TlsPinSha256;
    public nuint TlsPinSha256Len;
    public nint TlsClientTag;
    public nuint TlsClientTagLen;

    public static TelvarioStreamOpening Sized() => new TelvarioStreamOpening
    {
        Size = (nuint)Marshal.SizeOf<TelvarioStreamOpening>()
    };
}

/// <summary>
/// Stack, Account and Call are ulong rather than nuint, so they stay eight bytes wide in 32-bit
/// processes too.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioEvent
{
    public nuint Size;
    public ulong Stack;
    public TelvarioEventKind Kind;
    public ulong Account;
    public ulong Call;
    public nint Message;
    public nuint MessageLen;
    public TelvarioEventPayload Payload;

    public static TelvarioEvent Sized() => new TelvarioEvent
    {
        Size = (nuint)Marshal.SizeOf<TelvarioEvent>()
    };
}

/// <summary>
/// Four nuint fields, Size included: 32 bytes on 64-bit, 16 on 32-bit.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioSuspending
{
    public nuint Size;
    public nuint Unverified;
    public nuint Subscriptions;
    public nuint Calls;

    public static TelvarioSuspending Sized() => new TelvarioSuspending
    {
        Size = (nuint)Marshal.SizeOf<TelvarioSuspending>()
    };
}

[StructLayout(LayoutKind.Sequential)]
public struct TelvarioScreenRequest
{
    public nuint Size;
    public ulong Stack;
    public nint Source;
    public nuint SourceLen;
    public nint Message;
    public nuint MessageLen;

    public static TelvarioScreenRequest Sized() => new TelvarioScreenRequest
    {
        Size = (nuint)Marshal.SizeOf<TelvarioScreenRequest>()
    };
}

/// <summary>
/// Direction and Transport together fill the eight bytes between Stack and Remote, so Remote sits
/// at offset 24 on 64-bit.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioHookedMessage
{
    public nuint Size;
    public ulong Stack;
    public uint Direction;
    public uint Transport;
    public nint Remote;
    public nuint RemoteLen;
    public nint Message;
    public nuint MessageLen;

    public static TelvarioHookedMessage Sized() => new TelvarioHookedMessage
    {
        Size = (nuint)Marshal.SizeOf<TelvarioHookedMessage>()
    };
}

[StructLayout(LayoutKind.Sequential)]
public struct TelvarioSubscribeConfig
{
    public nuint Size;
    public nint Target;
    public nuint TargetLen;
    public nint Package;
    public nuint PackageLen;
    public nint Accept;
    public nuint AcceptLen;
    /// <summary>
    /// ExpiresSeconds is a four-byte uint here, unlike the ulong in TelvarioAccountConfig, so
    /// copying a value across needs an explicit narrowing cast.
    /// </summary>
    public uint ExpiresSeconds;
    public nint Destination;
    public nuint DestinationLen;
    public uint Transport;
    public uint Reserved;

    public static TelvarioSubscribeConfig Sized() => new TelvarioSubscribeConfig
    {
        Size = (nuint)Marshal.SizeOf<TelvarioSubscribeConfig>()
    };
}

/// <summary>
/// Accepted and HasRefreshLead fill eight bytes, so on 64-bit RefreshLeadMs starts at offset 16 and
/// the struct totals 24.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioPushEcho
{
    public nuint Size;
    public uint Accepted;
    public uint HasRefreshLead;
    public ulong RefreshLeadMs;

    public static TelvarioPushEcho Sized() => new TelvarioPushEcho
    {
        Size = (nuint)Marshal.SizeOf<TelvarioPushEcho>()
    };
}

/// <summary>
/// Protocol and Reserved fill eight bytes after the ulong Call, so Destination starts on an
/// eight-byte boundary.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioAudioTransmit
{
    public nuint Size;
    public ulong Call;
    public uint Protocol;
    public uint Reserved;
    public nint Destination;
    public nuint DestinationLen;
    public nint Payload;
    public nuint PayloadLen;

    public static TelvarioAudioTransmit Sized() => new TelvarioAudioTransmit
    {
        Size = (nuint)Marshal.SizeOf<TelvarioAudioTransmit>()
    };
}

[StructLayout(LayoutKind.Sequential)]
public struct TelvarioLogRecord
{
    public nuint Size;
    public ulong Stack;
    public uint Level;
    public nint Target;
    public nuint TargetLen;
    public nint Message;
    public nuint MessageLen;
    public ulong Suppressed;

    public static TelvarioLogRecord Sized() => new TelvarioLogRecord
    {
        Size = (nuint)Marshal.SizeOf<TelvarioLogRecord>()
    };
}

/// <summary>
/// Basic and Activity share eight bytes ahead of Note; on 64-bit the total is 8 + 8 + 8 + 8 = 32.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioPresence
{
    public nuint Size;
    public uint Basic;
    public uint Activity;
    public nint Note;
    public nuint NoteLen;

    public static TelvarioPresence Sized() => new TelvarioPresence
    {
        Size = (nuint)Marshal.SizeOf<TelvarioPresence>()
    };
}

/// <summary>
/// Transport is the only uint; the other fields after Size form four pointer-and-length pairs.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioRecordConfig
{
    public nuint Size;
    public nint Server;
    public nuint ServerLen;
    public nint Destination;
    public nuint DestinationLen;
    public uint Transport;
    public nint ThisEnd;
    public nuint ThisEndLen;
    public nint FarEnd;
    public nuint FarEndLen;

    public static TelvarioRecordConfig Sized() => new TelvarioRecordConfig
    {
        Size = (nuint)Marshal.SizeOf<TelvarioRecordConfig>()
    };
}

/// <summary>
/// EchoMs and TimeoutMs close the struct as one eight-byte pair, so on 64-bit the total is 8 × 5 +
/// 8 = 48.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioNetworkTestConfig
{
    public nuint Size;
    public ulong Account;
    public nint ProbeSocket;
    public nuint ProbeSocketLen;
    public ulong EchoCall;
    public uint EchoMs;
    public uint TimeoutMs;

    public static TelvarioNetworkTestConfig Sized() => new TelvarioNetworkTestConfig
    {
        Size = (nuint)Marshal.SizeOf<TelvarioNetworkTestConfig>()
    };
}

/// <summary>
/// Reserved111 brings the uint count after Size to 18, or 72 bytes, so on 64-bit SizeOf gives 8 +
/// 72 = 80 with no tail padding.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioIsup
{
    public nuint Size;
    public uint MessageType;
    public uint HasCause;
    public uint CauseValue;
    public uint CauseLocation;
    public uint Event;
    public uint CalledStatus;
    public uint HasCalling;
    public uint CallingNature;
    public uint CallingPresentation;
    public uint CallingScreening;
    public uint HasRedirection;
    public uint RedirectingIndicator;
    public uint RedirectionCounter;
    public uint RedirectingReason;
    public uint OriginalRedirectingReason;
    public uint CallingCategory;
    public uint CauseCoding;
    public uint Reserved111;

    public static TelvarioIsup Sized() => new TelvarioIsup
    {
        Size = (nuint)Marshal.SizeOf<TelvarioIsup>()
    };
}

/// <summary>
/// Trust with Reserved, ConnectTimeoutMs with ReservedEnd, DomainRules with ReservedRules and
/// TurnTrust with ReservedTurn each fill eight bytes, keeping every pointer aligned on 64-bit.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioNetworkConfig
{
    public nuint Size;
    public uint Trust;
    public uint Reserved;
    public nint AuthorityPem;
    public nuint AuthorityPemLen;
    public nint PinSha256;
    public nuint PinSha256Len;
    public nint ClientCertificatePem;
    public nuint ClientCertificatePemLen;
    public nint ClientKeyPem;
    public nuint ClientKeyPemLen;
    public nint NameServers;
    public nuint NameServersLen;
    public nint TlsServerName;
    public nuint TlsServerNameLen;
    public uint ConnectTimeoutMs;
    public uint ReservedEnd;
    public uint DomainRules;
    public uint ReservedRules;
    public uint TurnTrust;
    public uint ReservedTurn;
    /// <summary>
    /// The Turn-prefixed pairs mirror AuthorityPem, PinSha256, TlsServerName, ClientCertificatePem
    /// and ClientKeyPem, but the server name comes before the client certificate here, and
    /// NameServers has no Turn counterpart.
    /// </summary>
    public nint TurnAuthorityPem;
    public nuint TurnAuthorityPemLen;
    public nint TurnPinSha256;
    public nuint TurnPinSha256Len;
    public nint TurnServerName;
    public nuint TurnServerNameLen;
    public nint TurnClientCertificatePem;
    public nuint TurnClientCertificatePemLen;
    public nint TurnClientKeyPem;
    public nuint TurnClientKeyPemLen;

    public static TelvarioNetworkConfig Sized() => new TelvarioNetworkConfig
    {
        Size = (nuint)Marshal.SizeOf<TelvarioNetworkConfig>()
    };
}
}
