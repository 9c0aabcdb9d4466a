namespace NorroLor.Models;

using System.Text.Json.Serialization;
using System.Windows.Media;

/// <summary>
/// Conversation grouped by phone number.
/// </summary>
public class SMSConversation
{
    /// <summary>
    /// Phone number.
    /// </summary>
    public string Phone { get; set; } = "";

    /// <summary>
    /// List of messages.
    /// </summary>
    public List<SMSMessage> Messages { get; set; } = new();

    /// <summary>
    /// Id for ForEach and collections.
    /// </summary>
    [JsonIgnore]
    public string Id => Phone;

    /// <summary>
    /// Unread messages count.
    /// </summary>
    public int UnreadCount { get; set; }

    /// <summary>
    /// Name if number is in contacts.
    /// </summary>
    public string? ContactName { get; set; }

    /// <summary>
    /// Contact's phone number from contacts.
    /// </summary>
    public string DisplayPhone { get; set; } = "";

    /// <summary>
    /// Last message in conversation.
    /// </summary>
    public SMSMessage? LastMessage { get; set; }

    /// <summary>
    /// Channels used in this conversation.
    /// </summary>
    [JsonIgnore]
    public HashSet<MessageChannel> Channels => new(Messages.Select(m => m.Channel));

    /// <summary>
    /// Name for UI display (from contacts or numbers).
    /// </summary>
    [JsonIgnore]
    public string DisplayName => ContactName ?? DisplayPhone;

    /// <summary>
    /// Channel icon for UI (SMS or WhatsApp).
    /// </summary>
    [JsonIgnore]
    public string ChannelIcon => LastMessage?.Channel == MessageChannel.WhatsApp ? "💬" : "📱";

    /// <summary>
    /// Channel color for UI.
    /// </summary>
    [JsonIgnore]
    public Brush ChannelColor => LastMessage?.Channel == MessageChannel.WhatsApp 
        ? new SolidColorBrush(Color.FromRgb(37, 211, 102))   // WhatsApp green
        : new SolidColorBrush(Color.FromRgb(0, 122, 255));   // SMS blue

    /// <summary>
    /// Preview of last message (truncated).
    /// </summary>
    [JsonIgnore]
    public string LastMessagePreview => LastMessage?.Message?.Length > 60 
        ? LastMessage.Message[..57] + "..." 
        : LastMessage?.Message ?? "";

    /// <summary>
    /// Time of last message for UI (HH:mm or dd/MM).
    /// </summary>
    [JsonIgnore]
    public string LastMessageTime
    {
        get
        {
            // Timestamp is a non-nullable DateTime, so this check only returns empty when
            // LastMessage itself is null.
            if (LastMessage?.Timestamp == null) return "";
            // Comparison uses local calendar dates. A message from 23:59 yesterday shows
            // "Yesterday", not a time, even if it is only minutes old.
            var today = DateTime.Now.Date;
            var local = LastMessage.Timestamp.ToLocalTime();
            var lastDate = local.Date;
            // Today shows as "HH:mm" (e.g. "14:05"), the previous day as "Yesterday", and anything
            // older as "dd/MM" (e.g. "03/11"). The year is never shown, so dates a year apart look
            // the same.
            return lastDate == today
                ? local.ToString("HH:mm")
                : lastDate == today.AddDays(-1)
                    ? "Yesterday"
                    : local.ToString("dd/MM");
        }
    }

    /// <summary>
    /// Whether conversation has unread messages.
    /// </summary>
    [JsonIgnore]
    public bool HasUnread => UnreadCount > 0;
}
