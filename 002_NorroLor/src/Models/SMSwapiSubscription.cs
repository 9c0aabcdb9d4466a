namespace NorroLor.Models;

using System.Text.Json.Serialization;

/// <summary>
/// SMSwapi subscription details.
/// </summary>
public class SMSWapiSubscription
{
    /// <summary>
    /// Plan name.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Usage for each feature.
    /// </summary>
    public List<SMSWapiUsageItem> Usage { get; set; } = new();
}

/// <summary>
/// Feature usage limit.
/// </summary>
public class SMSWapiUsageItem
{
    /// <summary>
    /// Display name for UI.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrEmpty(Name)
        ? ""
        : Name.Replace("_", " ").ToUpper()[..1] + Name.Replace("_", " ")[1..];

    /// <summary>
    /// Used amount.
    /// </summary>
    // Limit -1 or 0 = unlimited.
    // Used always int.
    public int Used { get; set; }

    /// <summary>
    /// Limit amount.
    /// </summary>
    public int Limit { get; set; } = -1;

    /// <summary>
    /// Feature name (e.g., "sms", "devices").
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Is unlimited?
    /// </summary>
    [JsonIgnore]
    public bool IsUnlimited => Limit == -1 || Limit == 0;

    /// <summary>
    /// Percentage used.
    /// </summary>
    [JsonIgnore]
    public double Percentage => Limit > 0 ? Math.Min((double)Used / Limit, 1.0) : 0;

    /// <summary>
    /// Remaining amount.
    /// </summary>
    [JsonIgnore]
    public int Remaining => Limit > 0 ? Math.Max(Limit - Used, 0) : 0;
}
