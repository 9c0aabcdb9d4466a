/*
 * Describes one external integration as a type, name, enabled flag and a free-form map of string
 * settings. The extensions give, for each type, the setting keys it expects, and mark which types
 * are coming soon or lookup only.
 */
using System.Text.Json.Serialization;

namespace NorroLor.Models;

/// <summary>
/// Integration configuration
/// </summary>
public class IntegrationConfig
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public IntegrationType Type { get; set; } = IntegrationType.Custom;
    public string Name { get; set; } = "";
    public bool Enabled { get; set; }
    public Dictionary<string, string> Settings { get; set; } = new();

    /// <summary>
    /// Falls back to the enum name when Name is null or empty, so an unnamed Custom integration
    /// shows "Custom". Left out of JSON.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => !string.IsNullOrEmpty(Name) ? Name : Type.ToString();
}

/// <summary>
/// Integration type extensions
/// </summary>
public static class IntegrationTypeExtensions
{
    /// <summary>
    /// Types with no listed keys, and any undefined enum value, get an empty array, not null.
    /// </summary>
    public static string[] GetRequiredSettings(this IntegrationType type) => type switch
    {
        IntegrationType.Odoo => new[] { "url", "database", "username", "password" },
        IntegrationType.HubSpot => new[] { "api_key" },
        IntegrationType.Salesforce => Array.Empty<string>(),
        IntegrationType.Zoho => Array.Empty<string>(),
        IntegrationType.Custom => new[] { 
            "url", "lookup_url", "api_key", "headers",
            "event_url", "hmac_secret",
            "events_enabled", "event_ringing", "event_answered", "event_ended", "event_missed", "event_outgoing", "event_rejected"
        },
        _ => Array.Empty<string>()
    };

    public static bool IsComingSoon(this IntegrationType type) => 
        type == IntegrationType.Salesforce || type == IntegrationType.Zoho;

    public static bool IsLookupOnly(this IntegrationType type) => 
        type == IntegrationType.Odoo || type == IntegrationType.HubSpot;
}
