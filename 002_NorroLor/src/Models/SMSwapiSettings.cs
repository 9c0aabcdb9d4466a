namespace NorroLor.Models;

using System.Text.Json.Serialization;

/// <summary>
/// SMSwapi settings for SMS sending.
/// </summary>
public class SMSWapiSettings
{
    /// <summary>
    /// Whether SMS sending is enabled.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// API Secret key from account area.
    /// </summary>
    public string ApiSecret { get; set; } = "";

    /// <summary>
    /// Default device ID to use for sending.
    /// </summary>
    public string DefaultDeviceId { get; set; } = "";

    /// <summary>
    /// Default SIM slot (1 or 2).
    /// </summary>
    public int DefaultSim { get; set; } = 1;

    /// <summary>
    /// Default WhatsApp account ID.
    /// </summary>
    public string DefaultWhatsAppAccount { get; set; } = "";

    /// <summary>
    /// Background polling interval in seconds.
    /// </summary>
    public int PollingIntervalSeconds { get; set; } = 30;

    /// <summary>
    /// Last used channel (raw = "SMS" or "WA").
    /// </summary>
    public string LastUsedChannelRawValue { get; set; } = "SMS";

    /// <summary>
    /// Last used device unique identifier.
    /// </summary>
    public string LastUsedDeviceId { get; set; } = "";

    /// <summary>
    /// Last used SIM slot.
    /// </summary>
    public int LastUsedSim { get; set; } = 1;

    /// <summary>
    /// Last used WhatsApp account ID.
    /// </summary>
    public string LastUsedWhatsAppAccount { get; set; } = "";

    /// <summary>
    /// Last used channel spoken out.
    /// </summary>
    [JsonIgnore]
    public MessageChannel LastUsedChannel
    {
        // Parsing ignores case, so a stored "sms" or "whatsapp" still maps to a channel. Any text
        // that names no member of MessageChannel falls back to SMS rather than throwing, so a
        // hand-edited or older settings file still loads.
        get => Enum.TryParse<MessageChannel>(LastUsedChannelRawValue, true, out var channel) ? channel : MessageChannel.SMS;
        // The enum name is written back, so the raw value always matches a member name after a
        // set. This raw string is what gets serialized, since the typed property is ignored by
        // JSON.
        set => LastUsedChannelRawValue = value.ToString();
    }
}
