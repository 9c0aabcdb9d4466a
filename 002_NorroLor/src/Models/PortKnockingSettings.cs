namespace NorroLor.Models;

/// <summary>
/// Port knocking settings.
/// </summary>
public class PortKnockingSettings
{
    /// <summary>
    /// Whether port knocking is active.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Target host for port knock.
    /// </summary>
    public string Host { get; set; } = "";

    /// <summary>
    /// TCP port to send the knock.
    /// </summary>
    public int Port { get; set; }

    /// <summary>
    /// Payload to send on the port (empty if not needed).
    /// </summary>
    public string Payload { get; set; } = "";
}
