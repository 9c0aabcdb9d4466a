namespace NorroLor.Models;

using System.Text.RegularExpressions;

/// <summary>
/// Blocked number with matching rules.
/// </summary>
public class BlockedNumber
{
    /// <summary>
    /// How to match incoming numbers against this pattern.
    /// </summary>
    public BlockedNumberMatchType MatchType { get; set; }

    /// <summary>
    /// Checks if an incoming number matches this blocking rule.
    /// </summary>
    public bool Matches(string number)
    {
        // Disabled rules and empty patterns never match. This also keeps Prefix and Contains from
        // matching every number when the pattern is empty.
        if (!Enabled || string.IsNullOrEmpty(Pattern))
            return false;

        // All modes compare ignoring case and without normalising the number, so "+44" and "0044"
        // are different prefixes. Unknown enum values match nothing.
        return MatchType switch
        {
            BlockedNumberMatchType.Exact => string.Equals(number, Pattern, StringComparison.OrdinalIgnoreCase),
            BlockedNumberMatchType.Prefix => number.StartsWith(Pattern, StringComparison.OrdinalIgnoreCase),
            BlockedNumberMatchType.Contains => number.Contains(Pattern, StringComparison.OrdinalIgnoreCase),
            BlockedNumberMatchType.Regex => TryRegexMatch(number),
            _ => false
        };
    }

    /// <summary>
    /// Attempts regex matching with error handling.
    /// </summary>
    private bool TryRegexMatch(string number)
    {
        try
        {
            // The pattern is compiled each call with no timeout, and it is unanchored, so "123"
            // matches any number containing 123 unless ^ and $ are used.
            return Regex.IsMatch(number, Pattern, RegexOptions.IgnoreCase);
        }
        catch
        {
            // Any exception, such as an invalid pattern, is treated as no match, so a bad rule
            // never blocks a call.
            return false;
        }
    }

    /// <summary>
    /// Unique identifier for this rule.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// The matching pattern (number, prefix, substring, or regex).
    /// </summary>
    public string Pattern { get; set; } = "";

    /// <summary>
    /// Whether this rule is currently active.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Human-readable description of why this number is blocked.
    /// </summary>
    public string Note { get; set; } = "";
}
