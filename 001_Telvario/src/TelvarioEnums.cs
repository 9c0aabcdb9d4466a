namespace Telvario;

/// <summary>
/// The engine's status codes. Every entry point returns one as a C int; Ok is zero and any other
/// value is a failure whose detail telvario_last_error_message holds.
/// </summary>
public enum TelvarioStatus
{
    Ok = 0,
    InvalidArgument = 1,
    InvalidHandle = 2,
    InvalidState = 3,
    NotFound = 4,
    /// <summary>
    /// The caller's buffer was too small; the "needed" out value tells how large it must be.
    /// </summary>
    BufferTooSmall = 5,
    /// <summary>
    /// The engine is busy with the same object; the call may be retried shortly.
    /// </summary>
    Busy = 6,
    /// <summary>
    /// nowMs went backwards against an earlier call on the same stack; retried like Busy.
    /// </summary>
    ClockBehind = 7,
    Unsupported = 8,
}

/// <summary>
/// The kind of a polled <see cref="TelvarioEvent"/>; it selects the member of
/// <see cref="TelvarioEventPayload"/> that is filled. Four bytes wide, as the native field is.
/// </summary>
public enum TelvarioEventKind : uint
{
    None = 0,
    /// <summary>Payload.Registration; Account names the account.</summary>
    Registration = 1,
    /// <summary>Payload.Call; Call names the call.</summary>
    CallState = 2,
    /// <summary>Payload.Call with HeldHere and HeldThere; the media direction changed.</summary>
    CallMedia = 3,
    /// <summary>Payload.Transfer; the REFER of a call was answered.</summary>
    TransferStatus = 4,
    /// <summary>Payload.Subscription.</summary>
    SubscriptionState = 5,
    /// <summary>Payload.Presence.</summary>
    PresenceStateChanged = 6,
    /// <summary>Payload.Message; a SIP MESSAGE for Account.</summary>
    Message = 7,
}

public enum TelvarioRegistrationState
{
    Unregistered = 0,
    Registering = 1,
    Registered = 2,
    Refreshing = 3,
    Retrying = 4,
    Failed = 5,
    Disabled = 6,
}

public enum TelvarioRegistrationFailure
{
    None = 0,
    Auth = 1,
    Transport = 2,
    Transient = 3,
}

/// <summary>
/// The roles a device is selected for with AudioSelect.
/// </summary>
public enum TelvarioAudioRole
{
    RecordAndUi = 0,
    PlaybackAndUi = 1,
    Alert = 2,
}

public enum TelvarioAudioDirection
{
    Input = 0,
    Output = 1,
}

public enum TelvarioAudioChange
{
    Added = 0,
    Removed = 1,
    DefaultChanged = 2,
}

public enum TelvarioAudioOrigin
{
    System = 0,
    Application = 1,
}

public enum TelvarioTransport
{
    Udp = 0,
    Tcp = 1,
    Tls = 2,
}

public enum TelvarioTransportError
{
    Other = 0,
    ConnectionReset = 1,
}

/// <summary>
/// Why a TLS connection failed on the client certificate's account; None when it did not.
/// </summary>
public enum TelvarioTlsFailure
{
    None = 0,
    ClientKeyUnavailable = 1,
    ExpiredClient = 2,
    ClientCertificateRefused = 3,
    ClientCertificateRequired = 4,
    ClientCertificateExpired = 5,
}

public enum TelvarioDnsAnswer
{
    Nothing = 0,
    Failed = 1,
}

public enum TelvarioVerificationOutcome
{
    None = 0,
    Passed = 1,
    Failed = 2,
}

public enum TelvarioVerificationFailure
{
    None = 0,
}

public enum TelvarioVerificationStage
{
    Verifying = 0,
    Verified = 1,
}

public enum TelvarioAttestation
{
    None = 0,
    Unknown = 1,
    A = 2,
    B = 3,
    C = 4,
}

/// <summary>
/// The verstat parameter of a verified caller (RFC 8224); None when not applicable.
/// </summary>
public enum TelvarioVerstat
{
    None = 0,
    TnValidationPassed = 1,
    TnValidationFailed = 2,
    NoTnValidation = 3,
}

public enum TelvarioTokenError
{
    Other = 0,
    InvalidGrant = 1,
    InvalidScope = 2,
}

public enum TelvarioAnswerMode
{
    None = 0,
    Manual = 1,
    Auto = 2,
}

public enum TelvarioRingSource
{
    Local = 0,
    Remote = 1,
}

public enum TelvarioNetworkProbe
{
    Skipped = 0,
    Passed = 1,
    Failed = 2,
}

public enum TelvarioNetworkVerdict
{
    Good = 0,
    Fair = 1,
    Poor = 2,
}

public enum TelvarioServerReach
{
    Skipped = 0,
    Reached = 1,
    Unreachable = 2,
}

public enum TelvarioNatKind
{
    Unknown = 0,
    Open = 1,
    Cone = 2,
    Symmetric = 3,
    Blocked = 4,
}

/// <summary>
/// Unknown once the keepalive path has failed and no new mapping has displaced the old one.
/// </summary>
public enum TelvarioNatMapping
{
    Unknown = 0,
    Mapped = 1,
}

/// <summary>
/// Whether a TURN allocation was granted and whether the relayed address is the transport's own
/// server-reflexive reflection (Srflx).
/// </summary>
public enum TelvarioNatRelay
{
    Refused = 0,
    Granted = 1,
    Srflx = 2,
}

/// <summary>
/// Where a TURN socket is in its lifecycle.
/// </summary>
public enum TelvarioTurnStream
{
    Connecting = 0,
    Connected = 1,
    Closed = 2,
}

/// <summary>
/// Whether a connectivity check is under way, has completed, or is withdrawn.
/// </summary>
public enum TelvarioPathKind
{
    Checking = 0,
    Succeeded = 1,
    Withdrawn = 2,
}

public enum TelvarioPathOutcome
{
    Nominated = 0,
    Failed = 1,
}

/// <summary>
/// How a candidate is listed in the stream's SDP block; None when the engine collected that block
/// itself.
/// </summary>
public enum TelvarioCandidateKind
{
    None = 0,
    Host = 1,
    ServerReflexive = 2,
    PeerReflexive = 3,
    Relayed = 4,
}

public enum TelvarioMediaKind
{
    Audio = 0,
    Text = 1,
}

public enum TelvarioKeyExchange
{
    None = 0,
    Sdes = 1,
    DtlsSrtp = 2,
}

public enum TelvarioSrtpSuite
{
    None = 0,
    AesCm128HmacSha1_80 = 1,
    AesCm128HmacSha1_32 = 2,
    AeadAes128Gcm = 3,
    AeadAes256Gcm = 4,
}

/// <summary>
/// The state attribute of a conference-info document (RFC 4575).
/// </summary>
public enum TelvarioConferenceUpdate
{
    Full = 0,
    Partial = 1,
    Deleted = 2,
}
