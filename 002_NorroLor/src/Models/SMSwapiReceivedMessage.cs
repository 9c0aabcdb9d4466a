namespace NorroLor.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Received SMS as listed by get/sms.received.
/// </summary>
public class SMSWapiReceivedMessage
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    /// <summary>
    /// Unique ID of the device that received it.
    /// </summary>
    [JsonPropertyName("device")]
    public string? Device { get; set; }

    [JsonPropertyName("sim")]
    public int? Sim { get; set; }

    /// <summary>
    /// Sender phone number.
    /// </summary>
    [JsonPropertyName("phone")]
    public string? Phone { get; set; }

    [JsonPropertyName("message")]
    public string? MessageText { get; set; }

    /// <summary>
    /// Date of receipt (Unix epoch, seconds).
    /// </summary>
    [JsonPropertyName("created")]
    public int? Created { get; set; }

    /// <summary>
    /// Converts received message to SMSMessage model for UI.
    /// </summary>
    public SMSMessage ToSMSMessage() => new()
    {
        Id = 100_000_000 + Id,
        Phone = Phone ?? "",
        Message = MessageText ?? "",
        Direction = SMSDirection.Received,
        Channel = MessageChannel.SMS,
        Status = "received",
        StatusReason = null,
        Timestamp = SMSWapiDateHelper.DateFromServerEpoch(Created ?? 0),
        DeviceId = Device,
        Sim = Sim,
        AccountId = null
    };
}
