namespace Telvario
{
using System.Runtime.InteropServices;

/// <summary>
/// The native form of <see cref="TelvarioRegistrationEventInfo"/>.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioRegistrationEvent
{
    public uint State;
    public uint Failure;
    public uint StatusCode;
    public ulong ExpiresMs;
    public ulong RefreshInMs;
    public ulong RetryInMs;
}

/// <summary>
/// A call's state (a CallState value of the engine), its last SIP status, its hold flags, and
/// on disconnect the end cause. Other is the call that replaces or is replaced by this one, zero
/// when none.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct TelvarioCallEvent
{
    public uint State;
    public uint StatusCode;
    public uint HeldHere;
    public uint HeldThere;
    public uint EndReason;
    public uint EndSip;
    public uint EndQ850;
    public uint Reserved;
    public nuint Reserved1;
    public ulong Other;
    public nint CallId;
    public nuint CallIdLen;
    public nint RemoteUri;
    public nuint RemoteUriLen;
    public nint RemoteSdp;
    public nuint RemoteSdpLen;
    public nint EndText;
    public nuint EndTextLen;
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
    public nint Reserved10;
    public nuint Reserved10Len;
    public nint Reserved11;
    public nuint Reserved11Len;
    public nuint Reserved12;
    public fixed ulong Reserved13[6];
}

/// <summary>
/// The native form of <see cref="TelvarioTransferEventInfo"/>; Attended is 0 or 1.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioTransferEvent
{
    public uint StatusCode;
    public uint Attended;
    public nint Target;
    public nuint TargetLen;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct TelvarioMediaEvent
{
    public ulong Media;
    public uint Codec;
    public uint ClockRate;
    public uint PayloadType;
    public uint Channels;
    public uint Direction;
    public uint Encrypted;
    public nint Local;
    public nuint LocalLen;
    public nint Remote;
    public nuint RemoteLen;
    public fixed uint Reserved[8];
}

[StructLayout(LayoutKind.Sequential)]
public struct TelvarioRecoveryEvent
{
    public uint Action;
    public uint Accounts;
    public uint Calls;
    public uint Reserved;
}

/// <summary>
/// The engine asks the host to open a stream transport, as <see cref="TelvarioStreamOpening"/>
/// later answers.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioTransportWantedEvent
{
    public uint Protocol;
    public nint Destination;
    public nuint DestinationLen;
    public nint ServerName;
    public nuint ServerNameLen;
    public nint TlsPinSha256;
    public nuint TlsPinSha256Len;
    public nint TlsClientTag;
    public nuint TlsClientTagLen;
    public nint Reserved;
    public nuint ReservedLen;
}

/// <summary>
/// A subscription's state, lamp phase and last SIP status.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct TelvarioSubscriptionEvent
{
    public ulong Subscription;
    public uint State;
    public uint Lamp;
    public uint StatusCode;
    public uint Reason;
    public ulong ExpiresMs;
    public fixed uint Reserved[6];
}

[StructLayout(LayoutKind.Sequential)]
public struct TelvarioAnnounceEvent
{
    public ulong Announcement;
    public uint State;
    public uint StatusCode;
}

/// <summary>
/// The native form of <see cref="TelvarioResolveEventInfo"/>.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioResolveEvent
{
    public ulong Dialog;
    public nint Host;
    public nuint HostLen;
    public uint Port;
    public uint Protocol;
}

[StructLayout(LayoutKind.Sequential)]
public struct TelvarioMessageEvent
{
    public ulong Subscription;
    public ulong Id;
    public uint Waiting;
    public uint NewMessages;
    public uint OldMessages;
    public uint StatusCode;
    public nint From;
    public nuint FromLen;
    public nint ContentType;
    public nuint ContentTypeLen;
    public nint Body;
    public nuint BodyLen;
    public nint Reserved;
    public nuint ReservedLen;
}

/// <summary>
/// The native form of <see cref="TelvarioNatEventInfo"/>; Signalling is 0 or 1.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioNatEvent
{
    public uint Mapping;
    public uint Signalling;
    public uint Transport;
    public uint Accounts;
    public nint Local;
    public nuint LocalLen;
    public nint Mapped;
    public nuint MappedLen;
    public nint Previous;
    public nuint PreviousLen;
}

/// <summary>
/// The native form of <see cref="TelvarioNatRelayEventInfo"/>.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioNatRelayEvent
{
    public uint Outcome;
    public uint Code;
    public nint Local;
    public nuint LocalLen;
    public nint Relayed;
    public nuint RelayedLen;
    public nint Mapped;
    public nuint MappedLen;
    public nint Reason;
    public nuint ReasonLen;
}

/// <summary>
/// The native form of <see cref="TelvarioReferralEventInfo"/>; Attended is 0 or 1.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioReferralEvent
{
    public uint StatusCode;
    public uint Attended;
    public nint Target;
    public nuint TargetLen;
    public nint ReferredBy;
    public nuint ReferredByLen;
}

/// <summary>
/// The native form of <see cref="TelvarioTurnStreamEventInfo"/>.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioTurnStreamEvent
{
    public uint State;
    public uint Protocol;
    public nint Local;
    public nuint LocalLen;
    public nint Server;
    public nuint ServerLen;
}

/// <summary>
/// The native form of <see cref="TelvarioAudioEventInfo"/>. Role, Direction and Device hold
/// 0xFFFFFFFF where the record has null.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioAudioEvent
{
    public uint Change;
    public uint Origin;
    public uint Role;
    public uint Direction;
    public uint Device;
}

[StructLayout(LayoutKind.Sequential)]
public struct TelvarioStunServerEvent
{
    public uint State;
    public nint Server;
    public nuint ServerLen;
    public nint Mapped;
    public nuint MappedLen;
}

/// <summary>
/// The native form of <see cref="TelvarioVerificationEventInfo"/>; Refused is 0 or 1.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioVerificationEvent
{
    public uint Stage;
    public uint Outcome;
    public uint Failure;
    public uint Attestation;
    public uint Verstat;
    public uint ResponseCode;
    public uint Refused;
    public nint CertificateUrl;
    public nuint CertificateUrlLen;
    public nint Orig;
    public nuint OrigLen;
    public nint Origid;
    public nuint OrigidLen;
    public nint Detail;
    public nuint DetailLen;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct TelvarioProgressEvent
{
    public uint Signal;
    public uint DurationMs;
    public fixed uint Reserved[18];
}

/// <summary>
/// The native form of <see cref="TelvarioConferenceEventInfo"/>.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioConferenceEvent
{
    public ulong Subscription;
    public uint Update;
    public uint Version;
    public uint Users;
}

[StructLayout(LayoutKind.Sequential)]
public struct TelvarioTextEvent
{
    public uint Reserved;
    public nint Text;
    public nuint TextLen;
}

/// <summary>
/// The presence a subscription reports: the PIDF basic status and activity, the watched entity
/// and the note.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct TelvarioPresenceEvent
{
    public ulong Subscription;
    public uint Kind;
    public uint Basic;
    public uint Activity;
    public ulong Reserved;
    public nint Entity;
    public nuint EntityLen;
    public nint Note;
    public nuint NoteLen;
    public fixed uint Reserved1[5];
}

/// <summary>
/// The native form of <see cref="TelvarioTransportFailure"/>.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioTransportFailedEvent
{
    public uint Transport;
    public uint Error;
    public uint Tls;
    public uint Reserved;
    public nint Detail;
    public nuint DetailLen;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct TelvarioLocalConferenceEvent
{
    public ulong Conference;
    public ulong Call;
    public uint Change;
    public uint Talking;
    public fixed uint Reserved[4];
}

[StructLayout(LayoutKind.Sequential)]
public struct TelvarioLocateEvent
{
    public uint Protocol;
    public uint Port;
    public uint Found;
    public uint Reserved;
    public nint ServerUri;
    public nuint ServerUriLen;
    public nint Addresses;
    public nuint AddressesLen;
}

[StructLayout(LayoutKind.Sequential)]
public struct TelvarioChallengeEvent
{
    public uint Refusal;
    public nint Server;
    public nuint ServerLen;
    public nint Realms;
    public nuint RealmsLen;
}

/// <summary>
/// The native form of <see cref="TelvarioTokenEventInfo"/>; a null Realm, Scope or AuthzServer is a
/// zero pointer.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioTokenEvent
{
    public uint Error;
    public uint Proxy;
    public nint ErrorCode;
    public nuint ErrorCodeLen;
    public nint Server;
    public nuint ServerLen;
    public nint Realm;
    public nuint RealmLen;
    public nint Scope;
    public nuint ScopeLen;
    public nint AuthzServer;
    public nuint AuthzServerLen;
}

/// <summary>
/// The native form of <see cref="TelvarioNetworkTestEventInfo"/>; RoundTripMs is read only when
/// HasRoundTripMs is 1.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TelvarioNetworkTestEvent
{
    public uint Test;
    public uint Verdict;
    public uint Stun;
    public uint Nat;
    public uint Turn;
    public uint Server;
    public uint ServerStatus;
    public uint ServerRoundTripMs;
    public uint Echo;
    public uint EchoVerdict;
    public float LossPercent;
    public float JitterMs;
    public uint RoundTripMs;
    public uint HasRoundTripMs;
    public uint RFactor;
    public float Mos;
    public uint Reserved;
    public uint Reserved1;
    public nint Local;
    public nuint LocalLen;
    public nint Mapped;
    public nuint MappedLen;
}

/// <summary>
/// The payload of a <see cref="TelvarioEvent"/>: every member starts at offset 0 and the event's Kind
/// says which one is filled. Sized to its largest member, <see cref="TelvarioCallEvent"/>.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct TelvarioEventPayload
{
    [FieldOffset(0)] public TelvarioRegistrationEvent Registration;
    [FieldOffset(0)] public TelvarioCallEvent Call;
    [FieldOffset(0)] public TelvarioTransferEvent Transfer;
    [FieldOffset(0)] public TelvarioMediaEvent Media;
    [FieldOffset(0)] public TelvarioRecoveryEvent Recovery;
    [FieldOffset(0)] public TelvarioTransportWantedEvent TransportWanted;
    [FieldOffset(0)] public TelvarioSubscriptionEvent Subscription;
    [FieldOffset(0)] public TelvarioAnnounceEvent Announce;
    [FieldOffset(0)] public TelvarioResolveEvent Resolve;
    [FieldOffset(0)] public TelvarioMessageEvent Message;
    [FieldOffset(0)] public TelvarioNatEvent Nat;
    [FieldOffset(0)] public TelvarioNatRelayEvent NatRelay;
    [FieldOffset(0)] public TelvarioReferralEvent Referral;
    [FieldOffset(0)] public TelvarioTurnStreamEvent TurnStream;
    [FieldOffset(0)] public TelvarioAudioEvent Audio;
    [FieldOffset(0)] public TelvarioStunServerEvent StunServer;
    [FieldOffset(0)] public TelvarioVerificationEvent Verification;
    [FieldOffset(0)] public TelvarioProgressEvent Progress;
    [FieldOffset(0)] public TelvarioConferenceEvent Conference;
    [FieldOffset(0)] public TelvarioTextEvent Text;
    [FieldOffset(0)] public TelvarioPresenceEvent Presence;
    [FieldOffset(0)] public TelvarioTransportFailedEvent TransportFailed;
    [FieldOffset(0)] public TelvarioLocalConferenceEvent LocalConference;
    [FieldOffset(0)] public TelvarioLocateEvent Locate;
    [FieldOffset(0)] public TelvarioChallengeEvent Challenge;
    [FieldOffset(0)] public TelvarioTokenEvent Token;
    [FieldOffset(0)] public TelvarioNetworkTestEvent NetworkTest;
}
}
