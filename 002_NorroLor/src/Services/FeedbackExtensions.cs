/*
 * Maps the feedback type and severity enums to display names, a symbol string, a color name, and
 * the lowercase value sent to the server.
 */
namespace NorroLor.Services;

/// <summary>
/// Extension methods for FeedbackType display.
/// </summary>
public static class FeedbackTypeExtensions
{
    public static string DisplayName(this FeedbackType type) => type switch
    {
        FeedbackType.Bug => "Bug Report",
        FeedbackType.Suggestion => "Feature Suggestion",
        _ => type.ToString(),
    };

    public static string Icon(this FeedbackType type) => type switch
    {
        FeedbackType.Bug => "\U0001F41E",
        FeedbackType.Suggestion => "\U0001F4A1",
        _ => "\U0001F4DD",
    };

    /// <summary>
    /// Any unlisted type is sent as "bug", so the server only receives one of the two values shown.
    /// </summary>
    public static string ApiValue(this FeedbackType type) => type switch
    {
        FeedbackType.Bug => "bug",
        FeedbackType.Suggestion => "suggestion",
        _ => "bug",
    };
}

/// <summary>
/// Extension methods for FeedbackSeverity display.
/// </summary>
public static class FeedbackSeverityExtensions
{
    public static string DisplayName(this FeedbackSeverity severity) => severity switch
    {
        FeedbackSeverity.Low => "Low",
        FeedbackSeverity.Medium => "Medium",
        FeedbackSeverity.High => "High",
        FeedbackSeverity.Critical => "Critical",
        _ => severity.ToString(),
    };

    /// <summary>
    /// Any unlisted severity is shown as "gray".
    /// </summary>
    public static string Color(this FeedbackSeverity severity) => severity switch
    {
        FeedbackSeverity.Low => "green",
        FeedbackSeverity.Medium => "yellow",
        FeedbackSeverity.High => "orange",
        FeedbackSeverity.Critical => "red",
        _ => "gray",
    };

    /// <summary>
    /// An unlisted severity falls back to "low" on the wire, while DisplayName shows its enum name.
    /// </summary>
    public static string ApiValue(this FeedbackSeverity severity) => severity switch
    {
        FeedbackSeverity.Low => "low",
        FeedbackSeverity.Medium => "medium",
        FeedbackSeverity.High => "high",
        FeedbackSeverity.Critical => "critical",
        _ => "low",
    };
}
