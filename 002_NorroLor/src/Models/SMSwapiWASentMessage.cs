namespace NorroLor.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Sent WhatsApp message as listed by get/wa.sent.
/// </summary>
public class SMSWapiWASentMessage
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    /// <summary>
    /// Recipient phone number.
    /// </summary>
    [JsonPropertyName("recipient")]
    public string? Recipient { get; set; }

    [JsonPropertyName("message")]
    public string? MessageText { get; set; }

    /// <summary>
    /// Delivery status reported by the gateway (e.g. "sent", "failed").
    /// </summary>
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>
    /// Date sent (Unix epoch, seconds).
    /// </summary>
    [JsonPropertyName("created")]
    public int? Created { get; set; }

    /// <summary>
    /// WhatsApp account ID.
    /// </summary>
    [JsonPropertyName("account")]
    public string? Account { get; set; }

    /// <summary>
    /// Converts sent message to SMSMessage model for UI.
    /// </summary>
    public SMSMessage ToSMSMessage() => new()
    {
        Id = 200_000_000 + Id,
        Phone = Recipient ?? "",
        Message = MessageText ?? "",
        Direction = SMSDirection.Sent,
        Channel = MessageChannel.WhatsApp,
        Status = Status ?? "sent",
        StatusReason = null,
        Timestamp = SMSWapiDateHelper.DateFromServerEpoch(Created ?? 0),
        DeviceId = null,
        Sim = null,
        AccountId = Account
    };
}
