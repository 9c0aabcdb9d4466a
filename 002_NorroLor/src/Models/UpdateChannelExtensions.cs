namespace NorroLor.Models;

/// <summary>
/// Extension helpers for UpdateChannel.
/// </summary>
public static class UpdateChannelExtensions
{
    /// <summary>
    /// Returns display name for UI.
    /// </summary>
    public static string GetDisplayName(this UpdateChannel channel) => channel switch
    {
        UpdateChannel.Stable => "Stable",
        UpdateChannel.Testing => "Beta (Testing)",
        _ => "Unknown"
    };
}
