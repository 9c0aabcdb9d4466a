namespace NorroLor.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Sent SMS as listed by get/sms.sent.
/// </summary>
public class SMSWapiSentMessage
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    /// <summary>
    /// Unique ID of the device that sent it.
    /// </summary>
    [JsonPropertyName("device")]
    public string? Device { get; set; }

    [JsonPropertyName("sim")]
    public int? Sim { get; set; }

    /// <summary>
    /// Recipient phone number.
    /// </summary>
    [JsonPropertyName("phone")]
    public string? Phone { get; set; }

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
    /// Converts sent message to SMSMessage model for UI.
    /// </summary>
    public SMSMessage ToSMSMessage() => new()
    {
        Id = Id,
        Phone = Phone ?? "",
        Message = MessageText ?? "",
        Direction = SMSDirection.Sent,
        Channel = MessageChannel.SMS,
        Status = Status ?? "sent",
        StatusReason = null,
        Timestamp = SMSWapiDateHelper.DateFromServerEpoch(Created ?? 0),
        DeviceId = Device,
        Sim = Sim,
        AccountId = null
    };
}
