namespace NorroLor.Models;

/// <summary>
/// UI settings for phone appearance and behavior.
/// </summary>
public class UISettings
{
    /// <summary>
    /// Current theme mode (Dark, Light, System).
    /// </summary>
    public AppTheme Theme { get; set; } = AppTheme.Dark;

    /// <summary>
    /// Minimizes the app to system tray instead of closing.
    /// </summary>
    public bool ShowInSystemTray { get; set; } = true;

    /// <summary>
    /// Launches the app automatically when Windows starts.
    /// </summary>
    public bool LaunchAtLogin { get; set; } = true;

    /// <summary>
    /// Set NorroLor as the default application for handling VoIP and call actions.
    /// </summary>
    public bool SetAsDefaultCallApp { get; set; } = true;

    /// <summary>
    /// Keeps the BLF bar window always on top of other windows.
    /// </summary>
    public bool BlfBarAlwaysOnTop { get; set; } = true;

    /// <summary>
    /// Start window minimized instead of maximized.
    /// </summary>
    public bool StartMinimized { get; set; }

    /// <summary>
    /// Enables extra debug logging for troubleshooting.
    /// </summary>
    public bool DetailedLogging { get; set; }

    /// <summary>
    /// Allows external apps to control NorroLor via the local command API.
    /// </summary>
    public bool AllowCommandApi { get; set; }

    /// <summary>
    /// Use compact mode (reduced padding, smaller elements).
    /// </summary>
    public bool CompactMode { get; set; }

    /// <summary>
    /// Position of the BLF bar window on the screen.
    /// </summary>
    public BLFBarPosition BlfBarPosition { get; set; }
}
