/*
 * Runs usage statistics and presence against the local PbxToolsServer, which records every usage
 * report and presence message it receives. Each test sets the service's static server URL before
 * AppLayer.Build creates the service provider. It then checks the JSON the service sent. A usage
 * report is sent only for a day that has ended, and exactly once. The presence hello carries the
 * platform, app version, license key and machine id.
 */
using System.Globalization;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using NorroLor.Helpers;
using NorroLor.Services;
using NorroLor.Stubs.Servers;

namespace NorroLor.Tests;

/// <summary>Usage statistics and presence, against the local usage/presence server.</summary>
[Collection("AppData")]
public class UsagePresenceJobTests
{
    [Fact]
    public async Task Usage_report_posts_the_ended_days_counters_once()
    {
        using var server = new PbxToolsServer();
        UsageStatsService.ServerBaseURL = server.Url;
        using var sp = AppLayer.Build();
        var usage = sp.GetRequiredService<UsageStatsService>();
        // The counters below belong to a day that has ended (as after a restart the next morning).
        var yesterday = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Reflection reaches the private _data so that ReportDate can be moved back one day; the
        // counters recorded next are then counted against a day that has already ended.
        var data = (UsageStatsData)typeof(UsageStatsService).GetField("_data", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(usage)!;
        data.ReportDate = yesterday;
        usage.RecordCallInitiated();
        usage.RecordCallReceived();
        usage.RecordCallMissed();
        usage.RecordTalkSeconds(95);

        // The first flush sends yesterday's counters; the second must not send again or send
        // today's day, which has no counters.
        await usage.MaybeFlushAsync();
        await usage.MaybeFlushAsync(); // today's (empty) day is not sent

        // Exactly one report reached the server, with one of each call counter and 95 talk
        // seconds.
        var report = Assert.Single(server.Reports);
        Assert.Equal(yesterday, report.GetProperty("report_date").GetString());
        Assert.Equal((1, 1, 1, 95), (report.GetProperty("calls_initiated").GetInt32(), report.GetProperty("calls_received").GetInt32(),
            report.GetProperty("calls_missed").GetInt32(), report.GetProperty("talk_seconds").GetInt32()));
        Assert.Equal(MachineIdHelper.GetMachineId(), report.GetProperty("machine_id").GetString());
    }

    [Fact]
    public async Task Presence_sends_hello_on_connect()
    {
        using var server = new PbxToolsServer();
        PresenceService.PresenceWsUrl = server.WsUrl + "/ws/presence";
        using var sp = AppLayer.Build();

        // StartupConnect does not wait for the connection, so the test polls until the server has
        // received at least one message.
        sp.GetRequiredService<PresenceService>().StartupConnect();
        await AppLayer.Until(() => server.PresenceMessages.Count > 0);

        var hello = server.PresenceMessages[0];
        // A null license key is expected to be sent as an empty string.
        Assert.Equal(("hello", "windows", VersionHelper.AppVersion, sp.GetRequiredService<LicenseService>().LicenseKey ?? ""),
            (hello.GetProperty("type").GetString(), hello.GetProperty("platform").GetString(),
             hello.GetProperty("app_version").GetString(), hello.GetProperty("license_key").GetString()));
        Assert.Equal(MachineIdHelper.GetMachineId(), hello.GetProperty("machine_id").GetString());
    }
}
