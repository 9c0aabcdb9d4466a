namespace NorroLor.Models;

using System.Text.Json.Serialization;

/// <summary>
/// WhatsApp received message model from official API documentation.
/// </summary>
public class SMSWapiWAReceivedMessage
{
    /// <summary>
    /// Unique message ID.
    /// </summary>
    [JsonPropertyName("id")]
    public int Id { get; set; }

    /// <summary>
    /// Sender phone number.
    /// </summary>
    [JsonPropertyName("recipient")]
    public string? Recipient { get; set; }

    /// <summary>
    /// Message text.
    /// </summary>
    [JsonPropertyName("message")]
    public string? MessageText { get; set; }

    /// <summary>
    /// Date of receipt (Unix epoch, seconds).
    /// </summary>
    [JsonPropertyName("created")]
    public int? Created { get; set; }

    /// <summary>
    /// WhatsApp account ID.
    /// </summary>
    [JsonPropertyName("account")]
    public string? Account { get; set; }

    /// <summary>
    /// Converts received message to SMSMessage model for UI.
    /// </summary>
    public SMSMessage ToSMSMessage() => new()
    {
        Id = 300_000_000 + Id,
        Phone = Recipient ?? "",
        Message = MessageText ?? "",
        Direction = SMSDirection.Received,
        Channel = MessageChannel.WhatsApp,
        Status = "received",
        StatusReason = null,
        Timestamp = SMSWapiDateHelper.DateFromServerEpoch(Created ?? 0),
        DeviceId = null,
        Sim = null,
        AccountId = Account
    };
}

/// <summary>
/// SMSwapi date helper.
/// </summary>
public static class SMSWapiDateHelper
{
    /// <summary>
    /// All SMSwapi API times are in EET (Eastern European Time).
    /// </summary>
    private static readonly TimeZoneInfo ServerTimeZone =
        TimeZoneInfo.FindSystemTimeZoneById("E. Europe Standard Time");

    /// <summary>
    /// Converts Unix epoch (seconds) from SMSwapi to DateTime.
    /// Server time is assumed to be EET — we convert accordingly.
    /// </summary>
    public static DateTime DateFromServerEpoch(int epoch)
    {
        // An epoch of 0, which is used when Created is missing, becomes 1970-01-01 UTC before the
        // offset is applied.
        var utc = DateTimeOffset.FromUnixTimeSeconds(epoch).UtcDateTime;
        // The offset is looked up for this instant, so it includes daylight saving time: +2h in
        // winter and +3h in summer.
        var offset = ServerTimeZone.GetUtcOffset(utc);
        // Subtracting the offset moves the value earlier. For example, epoch 1700000000 (14:13:20
        // UTC in November, offset +2h) becomes 12:13:20. The result keeps Kind Utc from
        // UtcDateTime.
        return utc - offset;
    }
}
