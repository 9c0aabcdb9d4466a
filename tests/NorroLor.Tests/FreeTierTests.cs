/*
 * Checks what FeatureGateService allows on the free tier, which applies when no licence is active.
 * It also checks how a package's BLF limit and switch decide whether another BLF key may be added.
 * Account caps are read from SettingsService.Accounts, and the BLF theory replaces the gate's
 * Features directly.
 */
using NorroLor.Models;
using NorroLor.Services;
using Xunit;

namespace NorroLor.Tests;

/// <summary>What the feature gate leaves on the free tier, where every start without a licence lands.</summary>
[Collection("AppData")]
public class FreeTierTests
{
    private static FeatureGateService Gate(out SettingsService settings)
    {
        var log = new LogService();
        settings = new SettingsService(log, new EncryptionService(log));
        return new FeatureGateService(log, settings);
    }

    [Fact]
    public void Free_tier_leaves_one_UDP_account_five_history_entries_one_BLF_key_and_feature_codes()
    {
        var gate = Gate(out var settings);
        settings.Accounts = [];

        Assert.True(gate.IsFree);
        // With no accounts saved, one may be added. After the first account is added, the cap of
        // one is reached.
        Assert.True(gate.CanAddMoreAccounts);
        settings.Accounts = [new SIPAccount { Username = "201", Domain = "pbx.local" }];
        Assert.False(gate.CanAddMoreAccounts);

        Assert.Equal([TransportType.UDP], gate.AvailableTransports());
        Assert.False(gate.IsTransportAllowed(TransportType.TCP));
        Assert.False(gate.IsTransportAllowed(TransportType.TLS));
        Assert.False(gate.CanEditPort);
        Assert.False(gate.CanUseSRTP);

        Assert.Equal(5, gate.CallHistoryDisplayLimit);
        // A contacts display limit of 0 is asserted alongside a history limit of 5.
        Assert.Equal(0, gate.ContactsDisplayLimit);
        // The free tier allows BLF keys while fewer than one exist, so exactly one key.
        Assert.True(gate.CanAddMoreBLF(0));
        Assert.False(gate.CanAddMoreBLF(1));
        Assert.False(gate.CanAddMoreDialRules(0));
        Assert.False(gate.CanAddMoreIntegrations(0));
        Assert.True(gate.CanUseFeatureCodes);
        Assert.True(gate.CanUseMWI);

        Assert.False(gate.CanUseAMI || gate.CanUseAgent || gate.CanUseMessaging || gate.CanUseRecording
            || gate.CanUseCommandHooks || gate.CanUseCommandLineAPI || gate.CanUsePortKnocking
            || gate.CanUseRingtones || gate.CanUseWebhooks || gate.CanUseLabelMapping);
    }

    [Theory]
    [InlineData(-1, true, 500, true)]   // -1: no limit
    [InlineData(3, true, 2, true)]
    [InlineData(3, true, 3, false)]     // a strict cap
    [InlineData(0, true, 0, false)]     // enabled with a limit of 0 still adds none
    [InlineData(0, false, 0, false)]    // disabled
    public void BLF_limit_of_a_package(int maxBlf, bool blf, int current, bool canAdd)
    {
        var gate = Gate(out _);
        gate.Features = new LicenseFeatures { MaxBlf = maxBlf, Blf = blf };

        Assert.Equal(canAdd, gate.CanAddMoreBLF(current));
    }
}
