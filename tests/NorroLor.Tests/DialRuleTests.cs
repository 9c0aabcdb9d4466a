/*
 * Checks dial-number rewriting: the factory rules chained through SettingsService.ApplyDialRules,
 * how disabled and empty-pattern rules are skipped, and single-rule behaviour of DialRule.Apply
 * for every condition and action. ApplyDialRules runs rules in ascending Priority, and each rule
 * sees the output of the one before. Apply returns null when its condition does not match, which
 * differs from returning the number unchanged.
 */
using NorroLor.Models;
using NorroLor.Services;
using Xunit;

namespace NorroLor.Tests;

/// <summary>Dial rules as the dialer applies them (SettingsService.ApplyDialRules, DialRule.Apply).</summary>
[Collection("AppData")]
public class DialRuleTests
{
    /// <summary>
    /// Priority defaults to 100, so rules built without it run after any rule given a lower number.
    /// </summary>
    private static DialRule Rule(DialRuleCondition condition, string pattern, DialRuleAction action, string replacement = "", int priority = 100) =>
        new() { Condition = condition, Pattern = pattern, Action = action, Replacement = replacement, Priority = priority };

    [Theory]
    [InlineData("+40721234567", "0721234567")] // +40 → 0
    [InlineData("721234567", "0721234567")]    // nine digits get a leading 0
    [InlineData("+4930123456", "0930123456")]  // +4 removed, then the nine digits left get the 0
    [InlineData("0721234567", "0721234567")]   // national number untouched
    public void Factory_rules_chain_in_priority_order(string typed, string dialed)
    {
        var settings = new SettingsService(new LogService(), new EncryptionService(new LogService()));
        // Listed last-first: ApplyDialRules must sort them by priority.
        settings.DialRules = [DialRule.CreateAdd0PrefixRule(), DialRule.CreateStrip4PrefixRule(), DialRule.CreateDefaultStripPrefixRule()];

        Assert.Equal(dialed, settings.ApplyDialRules(typed));
    }

    [Fact]
    public void Disabled_and_empty_pattern_rules_are_skipped_and_each_rule_sees_the_previous_result()
    {
        var settings = new SettingsService(new LogService(), new EncryptionService(new LogService()));
        var disabled = Rule(DialRuleCondition.StartsWith, "00", DialRuleAction.Replace, "+", priority: 0);
        disabled.Enabled = false;
        // Trace of 00493010: the priority-0 rules are skipped (empty pattern, disabled). "0049" is
        // removed, giving 3010. The trailing 0 is removed, giving 301. Length 3 < 6 then adds #.
        // Had the disabled rule run, "00" would have become "+" and the 0049 rule would not have
        // matched.
        settings.DialRules =
        [
            Rule(DialRuleCondition.LengthLessThan, "6", DialRuleAction.Suffix, "#", priority: 3),
            Rule(DialRuleCondition.StartsWith, "", DialRuleAction.Replace, "9", priority: 0),
            disabled,
            Rule(DialRuleCondition.StartsWith, "0049", DialRuleAction.Remove, priority: 1),
            Rule(DialRuleCondition.EndsWith, "0", DialRuleAction.Remove, priority: 2),
        ];

        Assert.Equal("301#", settings.ApplyDialRules("00493010"));
    }

    [Theory]
    [InlineData(DialRuleCondition.StartsWith, "0040", DialRuleAction.Remove, "", "0040721", "721")]
    [InlineData(DialRuleCondition.StartsWith, "0040", DialRuleAction.Replace, "+40", "0040721", "+40721")]
    [InlineData(DialRuleCondition.EndsWith, "#", DialRuleAction.Remove, "", "123#", "123")]
    [InlineData(DialRuleCondition.EndsWith, "#", DialRuleAction.Replace, "*", "123#", "123*")]
    [InlineData(DialRuleCondition.Contains, "-", DialRuleAction.Remove, "", "07-21-23", "072123")]
    [InlineData(DialRuleCondition.Equals, "112", DialRuleAction.Replace, "911", "112", "911")]
    [InlineData(DialRuleCondition.Equals, "112", DialRuleAction.Remove, "", "112", "")]
    [InlineData(DialRuleCondition.Regex, @"^\+(\d{2})", DialRuleAction.Replace, "00$1", "+40721", "0040721")]
    [InlineData(DialRuleCondition.Regex, @"\D", DialRuleAction.Remove, "", "(07) 21", "0721")]
    [InlineData(DialRuleCondition.LengthEquals, "3", DialRuleAction.Prefix, "*", "123", "*123")]
    [InlineData(DialRuleCondition.LengthGreaterThan, "3", DialRuleAction.Suffix, "#", "1234", "1234#")]
    [InlineData(DialRuleCondition.StartsWith, "07", DialRuleAction.Prefix, "0", "0721", "0721")]    // matched, action does not fit: unchanged
    [InlineData(DialRuleCondition.StartsWith, "08", DialRuleAction.Remove, "", "0721", null)]      // no match
    [InlineData(DialRuleCondition.LengthGreaterThan, "4", DialRuleAction.Suffix, "#", "1234", null)] // strictly greater
    [InlineData(DialRuleCondition.LengthLessThan, "four", DialRuleAction.Prefix, "0", "12", null)] // non-numeric length
    [InlineData(DialRuleCondition.Regex, "[", DialRuleAction.Replace, "", "0721", null)]           // invalid pattern
    public void A_rule_rewrites_a_number_by_condition_and_action(
        DialRuleCondition condition, string pattern, DialRuleAction action, string replacement, string number, string? expected)
    {
        Assert.Equal(expected, Rule(condition, pattern, action, replacement).Apply(number));
    }
}
