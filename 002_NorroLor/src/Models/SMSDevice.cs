namespace NorroLor.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Android device with SMS Gateway.
/// </summary>
public class SMSDevice
{
    /// <summary>
    /// Unique device ID.
    /// </summary>
    [JsonPropertyName("unique")]
    public string Unique { get; set; } = "";

    /// <summary>
    /// Device name.
    /// </summary>
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Device model.
    /// </summary>
    [JsonPropertyName("manufacturer")]
    public string? Model { get; set; }

    /// <summary>
    /// Android version.
    /// </summary>
    [JsonPropertyName("version")]
    public string? Version { get; set; }

    /// <summary>
    /// Is device online?
    /// </summary>
    [JsonPropertyName("online")]
    public bool? Online { get; set; }

    /// <summary>
    /// Id compatible with ForEach.
    /// </summary>
    [JsonIgnore]
    public string Id => Unique;

    /// <summary>
    /// Display name for UI.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => (Name ?? "Unknown Device") + (!string.IsNullOrEmpty(Model) ? $" ({Model})" : "");
}
