namespace NorroLor.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Single SMS or WhatsApp message.
/// </summary>
public class SMSMessage
{
    /// <summary>
    /// Unique message ID.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Message direction (sent or received).
    /// </summary>
    public SMSDirection Direction { get; set; }

    /// <summary>
    /// Message channel (SMS or WhatsApp).
    /// </summary>
    public MessageChannel Channel { get; set; }

    /// <summary>
    /// Extended status info (e.g., error reason).
    /// </summary>
    public string? StatusReason { get; set; }

    /// <summary>
    /// Phone number.
    /// </summary>
    public string Phone { get; set; } = "";

    /// <summary>
    /// Message text.
    /// </summary>
    public string Message { get; set; } = "";

    /// <summary>
    /// Current status (e.g., sent, received).
    /// </summary>
    public string Status { get; set; } = "";

    /// <summary>
    /// Timestamp when message was created.
    /// </summary>
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Device unique identifier.
    /// </summary>
    public string? DeviceId { get; set; }

    /// <summary>
    /// SIM slot number.
    /// </summary>
    public int? Sim { get; set; }

    /// <summary>
    /// WhatsApp account ID.
    /// </summary>
    public string? AccountId { get; set; }
}
