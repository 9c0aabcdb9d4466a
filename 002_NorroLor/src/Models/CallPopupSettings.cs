/*
 * Settings for the call popup: an on/off switch for each call direction, optional auto-close after
 * a delay, screen position, and one flag for each group of fields to show.
 */
namespace NorroLor.Models;

/// <summary>
/// Settings for call popup display
/// </summary>
public class CallPopupSettings
{
    /// <summary>
    /// By default every switch here is on except AutoClose.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public bool ShowOnIncoming { get; set; } = true;
    public bool ShowOnOutgoing { get; set; } = true;
    public bool AutoClose { get; set; } = false;
    public int AutoCloseDelay { get; set; } = 30; // seconds
    public PopupPosition Position { get; set; } = PopupPosition.TopRight;
    
    // Which fields to show
    public bool ShowCallerID { get; set; } = true;
    public bool ShowDID { get; set; } = true;
    public bool ShowIVR { get; set; } = true;
    public bool ShowQueue { get; set; } = true;
    public bool ShowWaitTime { get; set; } = true;
    public bool ShowIntegrationData { get; set; } = true;
}
