/*
 * Maps each license tier to a display name and an icon string. Values outside the three defined
 * tiers give "Unknown" and an empty icon.
 */
namespace NorroLor.Models;

/// <summary>
/// License tier extensions
/// </summary>
public static class LicenseTierExtensions
{
    public static string GetDisplayName(this LicenseTier tier) => tier switch
    {
        LicenseTier.FREE => "Free",
        LicenseTier.PRO => "Pro",
        LicenseTier.ENTERPRISE => "Enterprise",
        _ => "Unknown"
    };
    
    public static string GetIcon(this LicenseTier tier) => tier switch
    {
        LicenseTier.FREE => "🆓",
        LicenseTier.PRO => "⭐",
        LicenseTier.ENTERPRISE => "🏢",
        _ => ""
    };
}
