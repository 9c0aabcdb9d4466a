namespace NorroLor.Models;

using System.Text.Json.Serialization;

/// <summary>
/// WhatsApp account linked to SMSwapi (get/wa.accounts).
/// </summary>
public class WhatsAppAccount
{
    /// <summary>
    /// Unique account ID, sent as "account" with each WhatsApp message.
    /// </summary>
    [JsonPropertyName("unique")]
    public string Unique { get; set; } = "";

    /// <summary>
    /// WhatsApp phone number.
    /// </summary>
    [JsonPropertyName("phone")]
    public string? Phone { get; set; }

    /// <summary>
    /// Id compatible with ForEach.
    /// </summary>
    [JsonIgnore]
    public string Id => Unique;
}
