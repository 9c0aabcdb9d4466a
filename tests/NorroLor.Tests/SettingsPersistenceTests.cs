/*
 * Round-trip tests for SettingsService: each test builds one instance, changes settings through
 * it, then builds a new instance and checks that the new one reads the same values back. All
 * instances share the user's application-data folder. Values therefore carry a random run suffix
 * or a fresh Guid, so leftovers from earlier runs cannot satisfy the asserts, and most tests
 * remove what they add. The shared "AppData" collection keeps these tests from running in parallel
 * with others that use that folder.
 */
using NorroLor.Models;
using NorroLor.Services;
using Xunit;

namespace NorroLor.Tests;

/// <summary>Settings written by one SettingsService are what the next start reads back.</summary>
[Collection("AppData")]
public class SettingsPersistenceTests
{
    /// <summary>
    /// Each call builds a new service with its own log and encryption services, as an app start
    /// does; the tests read stored values from it without any other load call.
    /// </summary>
    private static SettingsService Start()
    {
        var log = new LogService();
        return new SettingsService(log, new EncryptionService(log));
    }

    [Fact]
    public void BLF_keys_blocked_numbers_and_settings_are_loaded_back_at_the_next_start()
    {
        // Six hex characters of a new Guid make the extension, the blocked number and the device
        // name unique to this run.
        var run = Guid.NewGuid().ToString("N")[..6];
        var blocked = "+4072" + run;
        var first = Start();
        var key = new BLFEntry { Extension = "7" + run, DisplayName = "Reception", AccountId = Guid.NewGuid() };
        first.AddBLFEntry(key);
        first.ToggleBlockedNumber(blocked, "spam");
        first.AudioSettings.InputDevice = "Headset " + run;
        first.AudioSettings.RingVolume = 0.25f;
        first.AudioSettings.PreferredCodecs = ["opus/48000/2", "PCMU/8000/1"];
        first.PbxConnectionMode = PBXConnectionMode.Agent;
        first.SaveSettings();

        var second = Start();

        // Assert.Single with a predicate fails if the key is missing or stored twice.
        var loaded = Assert.Single(second.BlfEntries, e => e.Id == key.Id);
        Assert.Equal((key.Extension, "Reception", key.AccountId), (loaded.Extension, loaded.DisplayName, loaded.AccountId));
        Assert.True(second.IsNumberBlocked(blocked));
        // A number that only starts with the blocked one must not match, so the check is not a
        // prefix match.
        Assert.False(second.IsNumberBlocked(blocked + "1"));
        Assert.Equal("Headset " + run, second.AudioSettings.InputDevice);
        Assert.Equal(0.25f, second.AudioSettings.RingVolume);
        // This collection comparison is order-sensitive, so the codec preference order must
        // survive the save too.
        Assert.Equal(["opus/48000/2", "PCMU/8000/1"], second.AudioSettings.PreferredCodecs);
        Assert.Equal(PBXConnectionMode.Agent, second.PbxConnectionMode);

        // Blocking the same number again unblocks it, and that too is kept.
        second.ToggleBlockedNumber(blocked);
        // No SaveSettings call follows the unblock or this delete, so the third start shows that
        // both are written out on their own.
        second.DeleteBLFEntry(loaded);
        var third = Start();
        Assert.False(third.IsNumberBlocked(blocked));
        Assert.DoesNotContain(third.BlfEntries, e => e.Id == key.Id);
    }

    [Fact]
    public void An_edited_BLF_key_is_saved_and_read_back_with_its_new_extension()
    {
        var first = Start();
        var key = new BLFEntry { Extension = "701", DisplayName = "Desk" };
        first.AddBLFEntry(key);
        // The edit dialog changes the entry in place; the Settings window then saves it.
        key.Extension = "702";
        // The list already holds this same mutated object, so the next Start confirms that this
        // call writes the list out and the stored extension becomes 702.
        first.UpdateBLFEntry(key);

        Assert.Equal("702", Assert.Single(Start().BlfEntries, e => e.Id == key.Id).Extension);
        first.DeleteBLFEntry(key);
    }

    [Fact]
    public void Accounts_and_dial_rules_exported_and_imported_keep_their_fields_and_the_default()
    {
        var source = Start();
        // Dial rules and accounts are replaced outright, so the counts and index checks below see
        // only what this test adds.
        source.DialRules = [DialRule.CreateStrip4PrefixRule()];
        source.Accounts = [];
        source.AddAccount(new SIPAccount
        {
            Username = "201", AuthUsername = "auth201", Password = "pw", Domain = "pbx.local", Port = 5080,
            Transport = TransportType.TLS, OutboundProxy = "proxy.local", OutboundProxyPort = 5061
        });
        source.AddAccount(new SIPAccount { Name = "Back office", Username = "202", Domain = "pbx.local", Enabled = false });

        var target = Start();
        target.ImportSettings(source.ExportSettings()!);

        Assert.Equal(2, target.Accounts.Count);
        // No account sets IsDefault, so the first one added is expected to become the default, and
        // the second stays non-default.
        var first = target.DefaultAccount!;
        Assert.Equal(source.Accounts[0].Id, first.Id);
        Assert.Equal(("201@pbx.local", "auth201", "pw", 5080, TransportType.TLS, "proxy.local", 5061),
            (first.DisplayName, first.EffectiveAuthUsername, first.Password, first.Port, first.Transport, first.OutboundProxy, first.OutboundProxyPort));
        var second = target.Accounts[1];
        Assert.Equal(("Back office", "202", false, false), (second.DisplayName, second.EffectiveAuthUsername, second.Enabled, second.IsDefault));
        // A fresh instance holding the single rule shows that the dial rules were stored, not only
        // kept in memory.
        Assert.Equal(source.DialRules[0].Id, Assert.Single(Start().DialRules).Id);
    }

    [Fact]
    public void Plain_accounts_and_integrations_are_kept_while_their_encrypted_copy_cannot_be_saved()
    {
        // Off Windows there is no data protection, so the encrypted save fails here.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorroLor");
        // Plain JSON files with lower-case keys are written straight into the folder before any
        // service starts.
        var accounts = Path.Combine(dir, "accounts.json");
        var integrations = Path.Combine(dir, "integrations.json");
        File.WriteAllText(accounts, """[{"username":"301","domain":"pbx.local"}]""");
        File.WriteAllText(integrations, """[{"name":"Desk CRM"}]""");
        try
        {
            // This first start reads the plain files and attempts the encrypted copy; the second
            // start checks that the plain data survives that attempt.
            Start();
            var next = Start();
            Assert.Equal("301", Assert.Single(next.Accounts).Username);
            Assert.Equal("Desk CRM", Assert.Single(next.Integrations).Name);
        }
        finally
        {
            // Removing the files in finally keeps a failed assert from leaving this account and
            // integration behind for other tests.
            File.Delete(accounts);
            File.Delete(integrations);
        }
    }
}
