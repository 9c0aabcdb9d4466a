/*
 * Runs the update service against a local feed server that serves a manifest for each channel. The
 * static FeedURL is set before the service is built. The AppData collection keeps these tests from
 * running in parallel with the other tests in that collection. The manifests carry no signature,
 * so a check never offers an update. An automatic check records no error, while a manual check
 * reports either the failed fetch or the failed verification.
 */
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
        UpdateService.FeedURL = feed.Url + "/api/updates/manifest";
        using var updates = new UpdateService(new LogService());
        // The feed serves a manifest only for the channel it was published under, and that channel
        // is the service's own channel in lower case.
        var channel = updates.Channel.ToString().ToLowerInvariant();
        feed.Publish("/api/updates/manifest", Manifest(feed), channel: channel);

        updates.StartPeriodicChecks();
        // The check is finished once LastCheckedAt is set and IsChecking has gone back to false.
        await AppLayer.Until(() => updates.LastCheckedAt != null && !updates.IsChecking);

        // Exactly one request is made, and its query starts with the platform and the channel; the
        // trailing & shows that more parameters follow.
        Assert.StartsWith($"/api/updates/manifest?platform=windows&channel={channel}&", Assert.Single(feed.Requested));
        Assert.False(updates.UpdateAvailable);
        Assert.False(updates.ShowUpdateDialog);
        Assert.Null(updates.DownloadError); // an automatic check says nothing
    }

    [Fact]
    public async Task The_channel_asked_decides_the_manifest()
    {
        using var feed = new UpdateFeedServer();
        UpdateService.FeedURL = feed.Url + "/api/updates/manifest";
        using var updates = new UpdateService(new LogService());
        // Publishing only for the channel the service does not use makes the first check find
        // nothing.
        var other = updates.Channel == Models.UpdateChannel.Stable ? "testing" : "stable";
        feed.Publish("/api/updates/manifest", Manifest(feed), channel: other);

        await updates.CheckForUpdates(manualCheck: true);
        Assert.StartsWith("Could not check for updates", updates.DownloadError); // 404: none for this channel

        feed.Publish("/api/updates/manifest", Manifest(feed), channel: updates.Channel.ToString().ToLowerInvariant());
        await updates.CheckForUpdates(manualCheck: true);
        // Once the service's own channel has a manifest, the fetch succeeds, but the unsigned
        // manifest fails verification.
        Assert.Equal("The update information could not be verified.", updates.DownloadError);
    }

    /// <summary>
    /// The $$ raw string lets single braces stay literal JSON while {{…}} interpolates. The
    /// manifest has no sha256 and no signature fields, and its download URL points back at the feed
    /// server.
    /// </summary>
    private static byte[] Manifest(UpdateFeedServer feed) => Encoding.UTF8.GetBytes($$"""
        {"platform":"windows","current_version":"{{VersionHelper.AppVersion}}","issued_at":"{{DateTimeOffset.UtcNow:O}}",
         "update_available":true,"latest_version":"99.0.0","action":"upgrade","critical":true,
         "download_url":"{{feed.Url}}/setup.exe"}
        """);
}
