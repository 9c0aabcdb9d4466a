using NorroLor.Helpers;
using NorroLor.Services;
using Xunit;

namespace NorroLor.Tests;

/// <summary>
/// No test can produce a manifest that verifies (the signing key is not ours): these check that
/// every manifest that fails <see cref="PortalSignature"/> offers nothing.
/// </summary>
[Collection("AppData")]
public class UpdateServiceTests
{
    // 384 bytes, the length of an RS256 signature with the embedded 3072-bit key.
    private static readonly string ForgedSig = Convert.ToBase64String(new byte[384]);

    [Theory]
    [InlineData("unsigned")]
    [InlineData("tampered")]
    [InlineData("stale")]
    public async Task A_manifest_that_fails_the_portal_signature_offers_no_update(string kind)
    {
        var issuedAt = kind == "stale" ? DateTimeOffset.UtcNow.AddHours(-25) : DateTimeOffset.UtcNow;
        var signature = kind == "unsigned" ? "" :
            $$""","sig_kid":"alsatia-portal-manifest-2026-10","sig_alg":"RS256","sig":"{{ForgedSig}}" """;
        var manifest = $$"""
            {"platform":"windows","current_version":"{{VersionHelper.AppVersion}}","issued_at":"{{issuedAt:O}}",
             "update_available":true,"latest_version":"99.0.0","action":"upgrade","critical":true,
             "download_url":"http://127.0.0.1:1/setup.exe","sha256":"00"{{signature}}}
            """;
        using var feed = new LocalHttpResponder(200, manifest);
        UpdateService.FeedURL = feed.BaseUrl + "/manifest";
        using var updates = new UpdateService(new LogService());

        await updates.CheckForUpdates(manualCheck: true);

        Assert.NotNull(updates.LastCheckedAt);
        Assert.False(updates.UpdateAvailable);
        Assert.Null(updates.LatestVersion);
        Assert.False(updates.IsCritical);
        Assert.False(updates.ShowUpdateDialog);
        Assert.NotNull(updates.DownloadError);
    }
}
