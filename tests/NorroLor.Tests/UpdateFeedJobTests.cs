using System.Text;
using NorroLor.Helpers;
using NorroLor.Services;
using NorroLor.Stubs.Servers;

namespace NorroLor.Tests;

/// <summary>The update check the app starts on its own (AppStateService step 1b), against the local feed.</summary>
[Collection("AppData")]
public class UpdateFeedJobTests
{
    [Fact]
    public async Task Periodic_check_refuses_the_unsigned_manifest_silently()
    {
        using var feed = new UpdateFeedServer();
        feed.Publish("/api/updates/manifest", Encoding.UTF8.GetBytes($$"""
            {"platform":"windows","current_version":"{{VersionHelper.AppVersion}}","issued_at":"{{DateTimeOffset.UtcNow:O}}",
             "update_available":true,"latest_version":"99.0.0","action":"upgrade","critical":true,
             "download_url":"{{feed.Url}}/setup.exe"}
            """));
        UpdateService.FeedURL = feed.Url + "/api/updates/manifest";
        using var updates = new UpdateService(new LogService());

        updates.StartPeriodicChecks();
        await AppLayer.Until(() => updates.LastCheckedAt != null && !updates.IsChecking);

        Assert.StartsWith($"/api/updates/manifest?platform=windows&channel={updates.Channel.ToString().ToLowerInvariant()}&",
            Assert.Single(feed.Requested));
        Assert.False(updates.UpdateAvailable);
        Assert.False(updates.ShowUpdateDialog);
        Assert.Null(updates.DownloadError); // an automatic check says nothing
    }
}
