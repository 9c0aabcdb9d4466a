using System.Windows;
using System.Windows.Media;

namespace NorroLor.ViewModels
{
    /// <summary>
    /// A single key-value entry in the CRM data display.
    /// </summary>
    public class CRMDataEntry
    {
        /// <summary>
        /// Source defaults to an empty string, which matches no known system and gives the generic
        /// link icon.
        /// </summary>
        public string Source { get; set; } = "";
        public string Label { get; set; } = "";
        public string Value { get; set; } = "";
        public bool IsHeader { get; set; }
        public bool HasUrl { get; set; }
        public string UrlValue { get; set; } = "";
        /// <summary>
        /// This tests Label and Value only, not HasUrl or UrlValue, so a "Link" row with an empty
        /// value is not treated as a link.
        /// </summary>
        public bool IsLink => Label == "Link" && !string.IsNullOrEmpty(Value);

        /// <summary>
        /// If set, overrides the default label icon with a custom icon.
        /// Format: "CustomIcon" = icon name (e.g., "Star", "Heart")
        /// </summary>
        public string? CustomIcon { get; set; }

        /// <summary>
        /// If set, overrides the default value color.
        /// Format: "CustomColor" = color name (e.g., "Red", "Green", "Orange")
        /// </summary>
        public string? CustomColor { get; set; }

        /// <summary>
        /// Returns an emoji icon based on the field label, or a custom icon if specified; a header
        /// gets its source's icon.
        /// </summary>
        public string FieldIcon
        {
            get
            {
                if (IsHeader) return SourceIcon;
                // The check is for null only, so an empty or unknown CustomIcon gives the generic
                // clipboard emoji instead of the label's own icon.
                if (CustomIcon != null)
                    return IconFromName(CustomIcon);

                // Labels are matched by exact, case-sensitive text, so "name" falls through to the
                // clipboard default.
                return Label switch
                {
                    "Name" => "👤",
                    "Company" => "🏢",
                    "Agent" => "👥",
                    "Email" => "📧",
                    "Notes" => "📝",
                    "Link" => "🔗",
                    _ => "📋"
                };
            }
        }

        /// <summary>
        /// Returns a Brush for the value color. Uses custom color if set,
        /// otherwise falls back to theme's TextFillColorPrimaryBrush.
        /// </summary>
        public Brush ValueBrush
        {
            // Each read of a named colour builds a new brush, so the returned object is never the
            // same instance twice.
            get
            {
                if (CustomColor != null)
                    return ColorFromName(CustomColor);

                // Only a null CustomColor reaches this lookup, so an empty string still goes
                // through ColorFromName and gets the dark gray fallback, not the theme brush. The
                // cast throws if the resource is missing or is not a Brush.
                return (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"];
            }
        }

        /// <summary>
        /// Maps an icon name to its Unicode emoji.
        /// </summary>
        private static string IconFromName(string name) => name.ToLowerInvariant() switch
        {
            "star" => "⭐",
            "heart" => "❤️",
            "money" => "💰",
            "dollar" => "💵",
            "euro" => "💶",
            "calendar" => "📅",
            "clock" => "⏰",
            "check" => "✅",
            "warning" => "⚠️",
            "alert" => "🚨",
            "flag" => "🚩",
            "pin" => "📌",
            "tag" => "🏷️",
            "bookmark" => "🔖",
            "bell" => "🔔",
            "chart" => "📈",
            "graph" => "📊",
            "phone" => "📞",
            "message" => "💬",
            "email" => "📧",
            "location" => "📍",
            "building" => "🏢",
            "person" => "👤",
            "people" => "👥",
            _ => "📋"
        };

        /// <summary>
        /// Maps a color name to a Brush.
        /// </summary>
        private static Brush ColorFromName(string name) => name.ToLowerInvariant() switch
        {
            "red" => new SolidColorBrush(Color.FromRgb(229, 57, 53)),
            "orange" => new SolidColorBrush(Color.FromRgb(251, 140, 0)),
            "yellow" => new SolidColorBrush(Color.FromRgb(249, 168, 37)),
            "green" => new SolidColorBrush(Color.FromRgb(67, 160, 71)),
            "blue" => new SolidColorBrush(Color.FromRgb(25, 118, 210)),
            "purple" => new SolidColorBrush(Color.FromRgb(142, 36, 170)),
            "pink" => new SolidColorBrush(Color.FromRgb(216, 27, 96)),
            "gray" => new SolidColorBrush(Color.FromRgb(117, 117, 117)),
            "brown" => new SolidColorBrush(Color.FromRgb(109, 76, 65)),
            "cyan" => new SolidColorBrush(Color.FromRgb(0, 172, 193)),
            _ => new SolidColorBrush(Color.FromRgb(50, 50, 50))
        };

        /// <summary>
        /// Gets the icon for the data source.
        /// </summary>
        public string SourceIcon => GetSourceIcon(Source);

        /// <summary>
        /// Matching ignores case, so "HubSpot" and "hubspot" get the same icon. A null source
        /// throws, because ToLowerInvariant is called on it before the switch.
        /// </summary>
        public static string GetSourceIcon(string source) => source.ToLowerInvariant() switch
        {
            "odoo" => "📦",
            "hubspot" => "🔶",
            "salesforce" => "☁️",
            "zoho" => "🔴",
            _ => "🔗" // Default for custom sources
        };
    }
}
