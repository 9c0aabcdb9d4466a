/*
 * Runs LicenseService jobs against a licence server stub that refuses every key. Startup checks,
 * activation and deactivation must all leave the app on the free tier. Services come from
 * AppLayer, so the FeatureGateService checked here is the instance LicenseService updates. Two
 * further cases parse a no-free-slots error body and package prices the same way LicenseService
 * receives them.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using NorroLor.Models;
using NorroLor.Services;
using NorroLor.Stubs.Servers;

namespace NorroLor.Tests;

/// <summary>Licence jobs against the refusing licence server: everything starts and stays on the free tier.</summary>
[Collection("AppData")]
public class LicenseJobTests
{
    private const string Key = "BP-ABCD-EFGH-JKMN-PQRS";

    /// <summary>
    /// The static URL is set before the container is built. Wiping the local licence clears state
    /// an earlier run may have stored.
    /// </summary>
    private static ServiceProvider Start(LicenseServer server, out LicenseService license)
    {
        LicenseService.ServerBaseURL = server.Url;
        var sp = AppLayer.Build();
        license = sp.GetRequiredService<LicenseService>();
        license.WipeLicenseLocal(); // no licence state left by an earlier run
        return sp;
    }

    [Fact]
    public async Task Startup_check_and_refused_activation_keep_the_free_tier_and_give_the_error()
    {
        using var server = new LicenseServer();
        using var sp = Start(server, out var license);

        await license.StartupCheckAsync();
        await license.ActivateAsync(Key);

        Assert.Equal(LicenseTier.FREE, license.Tier);
        Assert.False(license.IsActivated);
        Assert.Null(license.LicenseKey);
        Assert.Equal("Invalid license key. Check the key and try again.", license.ActivationError);
        // The gate holds the very LicenseFeatures.Free instance, not a copy with equal values.
        Assert.Same(LicenseFeatures.Free, sp.GetRequiredService<FeatureGateService>().Features);
        // The plans fetch was refused: nothing is offered.
        Assert.Empty(license.AvailablePackages);
        // The activation request must carry the key under license_key.
        var activate = server.Requests.Single(r => r.Path == "/api/license/activate").Body!.Value;
        Assert.Equal(Key, activate.GetProperty("license_key").GetString());
        Assert.Contains(server.Requests, r => r.Path == "/api/license/packages");
    }

    [Fact]
    public async Task Stored_key_refused_at_startup_drops_to_the_servers_free_features_then_deactivate_and_continue_free()
    {
        // These are the features the stub sends for the free tier. They differ from
        // LicenseFeatures.Free, which shows the downgrade uses the server's values.
        using var server = new LicenseServer(new() { ["call_history"] = true, ["call_history_limit"] = 20, ["blf"] = true, ["max_blf"] = 2 });
        using var sp = Start(server, out var license);
        string? downgrade = null;
        license.LicenseDowngraded += (_, reason) => downgrade = reason;
        // Setting the key before the startup check stands in for a key saved by an earlier
        // activation.
        license.LicenseKey = Key; // kept from an earlier activation

        await license.StartupCheckAsync();

        Assert.Equal("NOT_ACTIVATED", downgrade);
        Assert.Equal(LicenseTier.FREE, license.Tier);
        Assert.Equal(20, license.Features.CallHistoryLimit);
        // The server's max_blf of 2 reaches the gate as well as the licence service.
        Assert.Equal(2, sp.GetRequiredService<FeatureGateService>().Features.MaxBlf);

        Assert.True(await license.DeactivateAsync());
        Assert.Null(license.LicenseKey);
        license.ContinueAsFree();

        Assert.Equal(LicenseTier.FREE, license.Tier);
        // ContinueAsFree replaces the server-sent features with the built-in free set.
        Assert.Same(LicenseFeatures.Free, license.Features);
        Assert.Equal("free", license.CurrentPackageSlug);
        Assert.Contains(server.Requests, r => r.Path == "/api/license/deactivate");
    }

    [Fact]
    public void No_free_slots_error_offers_the_candidates_in_its_body()
    {
        // The body as LicenseService.ApiRequestAsync parses it.
        var body = JsonSerializer.Deserialize<Dictionary<string, object?>>("""
            {"code":"NO_FREE_SLOTS","message":"No free slots","candidates":[
              {"id":7,"machine_id":"a1b2","machine_name":"Front desk","last_heartbeat_at":"2024-05-01T10:00:00Z"},
              {"id":9,"machine_id":"c3d4","machine_name":null},
              {"machine_name":"no id"}]}
            """)!;
        var error = new LicenseAPIError("NO_FREE_SLOTS", "No free slots", 409, body!);

        var candidates = error.EvictCandidates;

        // The third candidate has no id and is dropped. Only the entries with ids 7 and 9 are
        // kept.
        Assert.Equal(new[] { 7, 9 }, candidates.Select(c => c.Id));
        Assert.Equal("Front desk", candidates[0].DisplayName);
        // When machine_name is null, DisplayName falls back to machine_id.
        Assert.Equal("c3d4", candidates[1].DisplayName);
    }

    [Theory]
    [InlineData("price", 19, 19.0)]       // whole numbers arrive as int
    [InlineData("price", 19.5, 19.5)]
    [InlineData("price_monthly", 12, 12.0)]
    public void Package_price_is_read_whole_or_fractional(string field, object price, double expected)
    {
        // The values as LicenseService.JsonElementToDictionary hands them on.
        var pkg = LicensePackage.FromDictionary(new() { ["slug"] = "pro", ["name"] = "Pro", [field] = price, ["price_yearly"] = 190 })!;

        Assert.Equal(expected, pkg.Price);
        Assert.Equal(190.0, pkg.PriceYearly);
    }
}
