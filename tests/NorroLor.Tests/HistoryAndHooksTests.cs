/*
 * Checks that call history survives a new SettingsService and is exported as CSV, and that
 * command-hook URLs persist and get call details substituted with URL escaping. Both cases read
 * back through a second instance, so they prove the data was saved rather than kept only in
 * memory.
 */
using NorroLor.Models;
using NorroLor.Services;

namespace NorroLor.Tests;

/// <summary>Call history kept and exported; command hooks saved and their URLs filled in.</summary>
[Collection("AppData")]
public class HistoryAndHooksTests
{
    [Fact]
    public void Call_history_is_kept_across_starts_and_exported_as_CSV()
    {
        var log = new LogService();
        var first = new SettingsService(log, new EncryptionService(log));
        // A random six-character suffix keeps this number distinct from history saved by other
        // runs.
        var number = "+4072" + Guid.NewGuid().ToString("N")[..6];
        first.AddToHistory(new CallHistoryEntry
        {
            RemoteAddress = number, DisplayName = "Ana", Direction = CallDirection.Incoming,
            Timestamp = new DateTime(2026, 3, 1, 9, 30, 5), Duration = 3725, WasAnswered = false,
        });

        var csv = new SettingsService(log, new EncryptionService(log)).ExportCallHistoryCSV().Split(Environment.NewLine);

        Assert.Equal("Date,Time,Direction,Number,Name,Duration,Answered", csv[0]);
        // The new entry is expected on the first row after the header. Duration 3725 s is 1 h 2
        // min 5 s, shown as 01:02:05. Text fields are quoted and an unanswered call shows as No.
        Assert.Equal($"2026-03-01,09:30:05,Incoming,\"{number}\",\"Ana\",01:02:05,No", csv[1]);
    }

    [Fact]
    public void Hook_URLs_are_kept_and_filled_with_the_escaped_call_details()
    {
        var log = new LogService();
        var hooks = new CommandHookService(log);
        hooks.HookSettings.SetUrl(CallHookEvent.Incoming, "https://crm.invalid/pop?n=%NUMBER%&who=%CALLER%&d=%DIRECTION%&t=%DURATION%");
        hooks.SaveSettings();

        var template = new CommandHookService(log).HookSettings.GetUrl(CallHookEvent.Incoming);
        var url = hooks.SubstituteVariables(template, new ActiveCallContext
        {
            Number = "+40 721", DisplayName = "Pop & Son", Direction = "in", Duration = 42,
        });

        // Values are escaped before insertion: "+" becomes %2B, space becomes %20 and "&" becomes
        // %26, so the caller name cannot split the query string.
        Assert.Equal("https://crm.invalid/pop?n=%2B40%20721&who=Pop%20%26%20Son&d=in&t=42", url);
    }
}
