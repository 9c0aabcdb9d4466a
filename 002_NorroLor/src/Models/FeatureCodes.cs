/*
 * Holds the dial strings for telephony feature codes: transfers, pickup, call monitoring, parking,
 * voicemail, call forwarding and do-not-disturb. Each has a default and can be set for a different
 * setup.
 */
namespace NorroLor.Models;

/// <summary>
/// Feature codes for Asterisk/FreePBX
/// </summary>
public class FeatureCodes
{
    /// <summary>
    /// The codes are kept as plain strings, so codes that mix digits with * and # are stored
    /// exactly as typed.
    /// </summary>
    public string BlindTransfer { get; set; } = "##";
    public string AttendedTransfer { get; set; } = "*2";
    public string CancelAttendedTransfer { get; set; } = "*3";
    public string Pickup { get; set; } = "*8";
    public string PickupExtension { get; set; } = "**";
    public string Listen { get; set; } = "*1600";
    public string Whisper { get; set; } = "*1601";
    public string Barge { get; set; } = "*1602";
    public string Park { get; set; } = "#70";
    public string ParkRetrieval { get; set; } = "*85";
    public string Voicemail { get; set; } = "*97";
    public string VoicemailDirect { get; set; } = "*";
    public string CallForwardAll { get; set; } = "*72";
    public string CallForwardBusy { get; set; } = "*90";
    public string CallForwardNoAnswer { get; set; } = "*52";
    public string CallForwardDisable { get; set; } = "*73";
    public string DoNotDisturb { get; set; } = "*78";
}
