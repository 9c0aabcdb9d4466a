namespace NorroLor.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Provisioning extension — a pre-created SIP account received from a VoIP provider.
/// </summary>
public class ProvisioningExtension
{
    /// <summary>
    /// SIP extension (account name for registration).
    /// </summary>
    public string Extension { get; set; } = "";

    /// <summary>
    /// Display name (Caller ID).
    /// </summary>
    public string DisplayName { get; set; } = "";

    /// <summary>
    /// Is the extension currently available (not in use by another client).
    /// </summary>
    public bool Available { get; set; } = true;

    /// <summary>
    /// Id compatible with ForEach.
    /// </summary>
    [JsonIgnore]
    public string Id => Extension;

    /// <summary>
    /// Platform of the browser session logged in (server, mac, win, linux, android, ios).
    /// </summary>
    public string? LoggedInPlatform { get; set; }

    /// <summary>
    /// Parse from JSON dictionary.
    /// </summary>
    public static ProvisioningExtension? FromDictionary(Dictionary<string, object>? dict)
    {
        // A null dictionary yields null instead of throwing, so callers can pass unparsed JSON
        // straight in.
        if (dict == null) return null;

        // Only "extension" is required. An entry without it is rejected as a whole, while every
        // other key is optional.
        if (!dict.TryGetValue("extension", out var ext))
            return null;

        // Defaults apply per key. DisplayName falls back to the extension text when "display_name"
        // is missing or null. Available stays true unless the value is an actual bool, so a
        // JsonElement or the string "false" counts as available. LoggedInPlatform stays null when
        // the key is absent.
        return new ProvisioningExtension
        {
            Extension = ext?.ToString() ?? "",
            DisplayName = dict.GetValueOrDefault("display_name")?.ToString() ?? ext?.ToString() ?? "",
            Available = dict.GetValueOrDefault("available") is bool av ? av : true,
            LoggedInPlatform = dict.GetValueOrDefault("logged_in_platform")?.ToString()
        };
    }
}

/// <summary>
/// A single provisioning session — one extension per SIP account.
/// </summary>
public class ProvisionedSession
{
    /// <summary>
    /// Session token for authentication.
    /// </summary>
    public string SessionToken { get; set; } = "";

    /// <summary>
    /// SIP extension for this session.
    /// </summary>
    public string SipExtension { get; set; } = "";

    /// <summary>
    /// Display name (Caller ID).
    /// </summary>
    public string DisplayName { get; set; } = "";

    /// <summary>
    /// ID of the AccountModel that was auto-provisioned.
    /// Null if user already had matching account (reuse).
    /// </summary>
    public Guid? ProvisionedAccountId { get; set; }

    /// <summary>
    /// True if the app auto-created this account (should be removed on deactivate).
    /// False if user already had matching account (just set IsDefault).
    /// </summary>
    public bool OwnsProvisionedAccount { get; set; } = true;

    /// <summary>
    /// When this session was provisioned.
    /// </summary>
    public DateTime ProvisionedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// When the provisioning session expires (UTC).
    /// Null if provisioning never expires.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }

    /// <summary>
    /// Whether this session is active.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Id compatible with ForEach.
    /// </summary>
    [JsonIgnore]
    public string Id => SipExtension;

    /// <summary>
    /// Status text for UI display.
    /// </summary>
    [JsonIgnore]
    public string StatusText => IsActive ? "Active" : "Expired";
}

/// <summary>
/// Root provisioning configuration (one per server, contains multiple extensions).
/// </summary>
public class ProvisioningConfig
{
    /// <summary>
    /// Last provisioned WebSocket URL (e.g. "ws://203.0.113.10:5069").
    /// </summary>
    public string WsUrl { get; set; } = "";

    /// <summary>
    /// All provisioning sessions.
    /// </summary>
    public List<ProvisionedSession> Sessions { get; set; } = new();

    /// <summary>
    /// Whether any provisioning session is active.
    /// </summary>
    [JsonIgnore]
    public bool IsActive => Sessions.Any(s => s.IsActive);

    // MARK: - Active Server Fields

    /// <summary>
    /// Backend server ID.
    /// </summary>
    public int ServerId { get; set; }

    /// <summary>
    /// Server display name.
    /// </summary>
    public string? ServerName { get; set; }

    /// <summary>
    /// Settings locked by this provisioning config (e.g. ["ws_url", "sip_extension", "transport"]).
    /// </summary>
    public List<string> LockedSettings { get; set; } = new();

    /// <summary>
    /// Active (non-expired) provisioning sessions.
    /// </summary>
    [JsonIgnore]
    public List<ProvisionedSession> ActiveSessions => Sessions.Where(s => s.IsActive).ToList();
}
