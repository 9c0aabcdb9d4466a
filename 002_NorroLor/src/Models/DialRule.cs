/*
 * Describes one rule for rewriting a number: a match condition on the dialled string, an action
 * and a replacement text. Apply tests the condition and returns the rewritten number. It returns
 * null when the rule is disabled, has no pattern or does not match, so callers can tell a
 * non-match from a match that leaves the number unchanged. The static factories build preset rules
 * with priorities 0, 1 and 2.
 */
namespace NorroLor.Models;

/// <summary>
/// Dial rule for number manipulation
/// </summary>
public class DialRule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Apply never reads Priority, so any ordering by it happens outside this class.
    /// </summary>
    public int Priority { get; set; } = 100; // Lower = higher priority
    public DialRuleCondition Condition { get; set; }
    public string Pattern { get; set; } = "";
    public DialRuleAction Action { get; set; }
    public string Replacement { get; set; } = "";
    
    /// <summary>
    /// Apply this rule to a number
    /// </summary>
    /// <returns>Transformed number, or null if rule doesn't apply</returns>
    public string? Apply(string number)
    {
        // An empty Pattern turns off every condition, including the length ones, which could not
        // parse it anyway.
        if (!Enabled || string.IsNullOrEmpty(Pattern))
            return null;
            
        var result = number;
        // The match is tracked apart from result because a match whose action does not suit its
        // condition still returns the number, unchanged, instead of null.
        var applied = false;
        
        switch (Condition)
        {
            case DialRuleCondition.StartsWith:
                if (number.StartsWith(Pattern))
                {
                    applied = true;
                    // With pattern "+40", Replace with "0" turns "+40123" into "0123", and Remove
                    // gives "123". Prefix and Suffix fall to the default arm and leave the number
                    // as it is.
                    result = Action switch
                    {
                        DialRuleAction.Remove => number[Pattern.Length..],
                        DialRuleAction.Replace => Replacement + number[Pattern.Length..],
                        _ => number
                    };
                }
                break;
                
            case DialRuleCondition.EndsWith:
                if (number.EndsWith(Pattern))
                {
                    applied = true;
                    // The range ..^Pattern.Length cuts off the matched tail. For example, Remove
                    // with pattern "99" on "12399" gives "123".
                    result = Action switch
                    {
                        DialRuleAction.Remove => number[..^Pattern.Length],
                        DialRuleAction.Replace => number[..^Pattern.Length] + Replacement,
                        _ => number
                    };
                }
                break;
                
            case DialRuleCondition.Contains:
                if (number.Contains(Pattern))
                {
                    applied = true;
                    // Every occurrence is replaced, not only the first. Remove with pattern "0" on
                    // "1020" gives "12".
                    result = Action switch
                    {
                        DialRuleAction.Remove => number.Replace(Pattern, ""),
                        DialRuleAction.Replace => number.Replace(Pattern, Replacement),
                        _ => number
                    };
                }
                break;
                
            case DialRuleCondition.Equals:
                // This is an exact, case-sensitive ordinal comparison of the whole string.
                if (number == Pattern)
                {
                    applied = true;
                    result = Action switch
                    {
                        DialRuleAction.Remove => "",
                        DialRuleAction.Replace => Replacement,
                        _ => number
                    };
                }
                break;
                
            case DialRuleCondition.Regex:
                try
                {
                    // A new Regex is built on every call. An invalid pattern throws
                    // ArgumentException, which the catch below swallows, so the rule does not
                    // apply and Apply returns null.
                    var regex = new System.Text.RegularExpressions.Regex(Pattern);
                    if (regex.IsMatch(number))
                    {
                        applied = true;
                        // Replace acts on every match, and Replacement can use regex substitutions
                        // such as group references.
                        result = Action switch
                        {
                            DialRuleAction.Remove => regex.Replace(number, ""),
                            DialRuleAction.Replace => regex.Replace(number, Replacement),
                            _ => number
                        };
                    }
                }
                catch (ArgumentException) { }
                break;
                
            case DialRuleCondition.LengthEquals:
                // Pattern must parse as an integer, otherwise the rule never matches. Only Prefix
                // and Suffix change the number. With pattern "9", a 9-character number gets
                // Replacement prepended, while Remove or Replace return it unchanged but still
                // count as applied.
                if (int.TryParse(Pattern, out int exactLen) && number.Length == exactLen)
                {
                    applied = true;
                    result = Action switch
                    {
                        DialRuleAction.Prefix => Replacement + number,
                        DialRuleAction.Suffix => number + Replacement,
                        _ => number
                    };
                }
                break;
                
            case DialRuleCondition.LengthGreaterThan:
                // The test is strict: pattern "10" matches 11 characters or more, not 10.
                if (int.TryParse(Pattern, out int minLen) && number.Length > minLen)
                {
                    applied = true;
                    result = Action switch
                    {
                        DialRuleAction.Prefix => Replacement + number,
                        DialRuleAction.Suffix => number + Replacement,
                        _ => number
                    };
                }
                break;
                
            case DialRuleCondition.LengthLessThan:
                // The test is strict: pattern "5" matches 4 characters or fewer.
                if (int.TryParse(Pattern, out int maxLen) && number.Length < maxLen)
                {
                    applied = true;
                    result = Action switch
                    {
                        DialRuleAction.Prefix => Replacement + number,
                        DialRuleAction.Suffix => number + Replacement,
                        _ => number
                    };
                }
                break;
        }
        
        // Null means no match. A match can still return an unchanged number, or an empty string
        // for Equals with Remove.
        return applied ? result : null;
    }
    
    /// <summary>
    /// Create a default rule to strip +40 prefix (Romania)
    /// </summary>
    public static DialRule CreateDefaultStripPrefixRule() => new()
    {
        Name = "Strip +40 prefix",
        Enabled = true,
        Priority = 0,
        Condition = DialRuleCondition.StartsWith,
        Pattern = "+40",
        Action = DialRuleAction.Replace,
        Replacement = "0"
    };
    
    /// <summary>
    /// Create rule to strip +4 prefix
    /// </summary>
    public static DialRule CreateStrip4PrefixRule() => new()
    {
        Name = "Strip +4 prefix",
        Enabled = true,
        Priority = 1,
        Condition = DialRuleCondition.StartsWith,
        Pattern = "+4",
        Action = DialRuleAction.Replace,
        Replacement = ""
    };
    
    /// <summary>
    /// Create rule to add 0 for 9-digit numbers
    /// </summary>
    public static DialRule CreateAdd0PrefixRule() => new()
    {
        Name = "Add 0 prefix (9 digits)",
        Enabled = true,
        Priority = 2,
        Condition = DialRuleCondition.LengthEquals,
        Pattern = "9",
        Action = DialRuleAction.Prefix,
        Replacement = "0"
    };
}
