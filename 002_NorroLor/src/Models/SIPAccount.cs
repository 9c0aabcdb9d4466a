namespace NorroLor.Models;

/// <summary>
/// Call state enumeration
/// </summary>
public enum CallState
{
    Idle,
    Dialing,
    Ringing,
    EarlyMedia,
    Connecting,
    Connected,
    Held,
    Incoming,
    Ended,
    Error
}

/// <summary>
/// Call state extension methods
/// </summary>
public static class CallStateExtensions
{
    /// <summary>
    /// Switch keeps every state mapped to a label; a new enum member shows "Unknown" until added
    /// here.
    /// </summary>
    public static string GetDisplayName(this CallState state) => state switch
    {
        CallState.Idle => "Idle",
        CallState.Dialing => "Dialing",
        CallState.Ringing => "Ringing",
        CallState.EarlyMedia => "Early Media",
        CallState.Connecting => "Connecting",
        CallState.Connected => "Connected",
        CallState.Held => "On Hold",
        CallState.Incoming => "Incoming",
        CallState.Ended => "Ended",
        CallState.Error => "Error",
        _ => "Unknown"
    };
}

/// <summary>
/// Registration state enumeration
/// </summary>
public enum RegistrationState
{
    None,
    Progress,
    Ok,
    Failed,
    Cleared
}

/// <summary>
/// Registration state extension methods
/// </summary>
public static class RegistrationStateExtensions
{
    /// <summary>
    /// Unmapped registration states fall through to "Unknown".
    /// </summary>
    public static string GetDisplayName(this RegistrationState state) => state switch
    {
        RegistrationState.None => "Not Registered",
        RegistrationState.Progress => "Registering...",
        RegistrationState.Ok => "Registered",
        RegistrationState.Failed => "Failed",
        RegistrationState.Cleared => "Cleared",
        _ => "Unknown"
    };
}

/// <summary>
/// Account status tracking
/// </summary>
public class AccountStatus(Guid accountId, RegistrationState state, string? error = null, string? registeredAddress = null)
{
    public Guid AccountId { get; set; } = accountId;
    public RegistrationState State { get; set; } = state;
    public string? Error { get; set; } = error;
    public string? RegisteredAddress { get; set; } = registeredAddress;
    /// <summary>
    /// Stamped in UTC when the object is built; callers changing State must refresh it themselves.
    /// </summary>
    public DateTime LastUpdate { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// A SIP account the phone registers; saved encrypted by SettingsService (accounts).
/// </summary>
public class SIPAccount
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Username { get; set; } = "";
    /// <summary>
    /// Authentication user when it differs from the SIP user; null or empty means the same.
    /// </summary>
    public string? AuthUsername { get; set; }
    public string Password { get; set; } = "";
    public string Domain { get; set; } = "";
    public int Port { get; set; } = 5060;
    public TransportType Transport { get; set; } = TransportType.UDP;
    public string? OutboundProxy { get; set; }
    public int OutboundProxyPort { get; set; } = 5060;
    public bool Enabled { get; set; } = true;
    public bool IsDefault { get; set; }
    /// <summary>
    /// Set when the account came from auto-provisioning.
    /// </summary>
    public bool IsProvisioned { get; set; }

    /// <summary>
    /// The account name, or user@domain when it has none.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayName => !string.IsNullOrWhiteSpace(Name) ? Name : $"{Username}@{Domain}";

    [System.Text.Json.Serialization.JsonIgnore]
    public string EffectiveAuthUsername => !string.IsNullOrEmpty(AuthUsername) ? AuthUsername : Username;
}
