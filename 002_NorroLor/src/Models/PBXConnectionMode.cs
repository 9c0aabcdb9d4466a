/*
 * Maps each PBX connection mode to a short label, a one-line description and an icon string.
 * Undefined enum values get a fallback from each method.
 */
namespace NorroLor.Models;

/// <summary>
/// PBX connection mode extension methods
/// </summary>
public static class PBXConnectionModeExtensions
{
    public static string GetDisplayName(this PBXConnectionMode mode) => mode switch
    {
        PBXConnectionMode.Disabled => "Disabled",
        PBXConnectionMode.AMI => "AMI (Direct)",
        PBXConnectionMode.Agent => "Agent (WebSocket)",
        _ => "Unknown"
    };

    public static string GetDescription(this PBXConnectionMode mode) => mode switch
    {
        PBXConnectionMode.Disabled => "No PBX event source is active.",
        PBXConnectionMode.AMI => "Direct TCP connection to Asterisk Manager Interface.",
        PBXConnectionMode.Agent => "Real-time events via PBXTools WebSocket relay.",
        _ => ""
    };

    public static string GetIcon(this PBXConnectionMode mode) => mode switch
    {
        PBXConnectionMode.Disabled => "\uE711",
        PBXConnectionMode.AMI => "\uE968",
        PBXConnectionMode.Agent => "\uE704",
        _ => ""
    };
}
