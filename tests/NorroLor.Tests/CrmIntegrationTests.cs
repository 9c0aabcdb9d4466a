/*
 * Drives IntegrationService against local CRM stubs: screen-pop lookups by phone number, automatic
 * re-login when an Odoo session expires, and signed webhook events that are retried after a server
 * error. Every lookup returns a dictionary keyed by each integration's configured Name. An
 * integration that finds nothing has no entry, so an unknown caller gives an empty result. Each
 * integration is enabled through InitializeIntegrationAsync with a config whose Settings
 * dictionary carries the connection keys.
 */
using NorroLor.Models;
using NorroLor.Services;
using NorroLor.Stubs.Servers;
using NorroLor.ViewModels;
using Xunit;

namespace NorroLor.Tests;

/// CRM screen-pop and webhook events through IntegrationService, against the local CRM replacements.
[Collection("AppData")]
public class CrmIntegrationTests
{
    private static readonly LogService Log = new();

    private static IntegrationService NewService(out SettingsService settings)
    {
        settings = new SettingsService(Log, new EncryptionService(Log));
        return new IntegrationService(Log, settings);
    }

    private static IntegrationConfig Config(IntegrationType type, string name, Dictionary<string, string> s) =>
        new() { Type = type, Name = name, Enabled = true, Settings = s };

    private static IntegrationConfig OdooConfig(OdooServer odoo) => Config(IntegrationType.Odoo, "Odoo",
        new() { ["url"] = odoo.Url, ["database"] = "crm", ["username"] = "admin", ["password"] = "pw" });

    private static OdooServer NewOdoo()
    {
        var odoo = new OdooServer("crm", "admin", "pw");
        // The salesperson field is a pair of id and name. The lookup is expected to surface the
        // name part as the sales_agent custom field.
        odoo.AddRecord("crm.lead", new() { ["name"] = "Renewal 2025", ["contact_name"] = "Ana Pop", ["partner_name"] = "Acme",
            ["phone"] = "0721234567", ["user_id"] = new object[] { 2, "Mitchell Admin" } });
        odoo.AddRecord("res.partner", new() { ["name"] = "Dan Ion", ["phone"] = "0744555666",
            ["company_id"] = new object[] { 1, "My Company" } });
        return odoo;
    }

    [Fact]
    public async Task ScreenPop_FindsKnownCallerInEachCrm_AndNothingForUnknown()
    {
        using var hub = new HubSpotServer("hs-key");
        hub.AddContact(new() { ["firstname"] = "Ana", ["lastname"] = "Pop", ["phone"] = "+40721234567", ["company"] = "Acme" });
        using var odoo = NewOdoo();
        using var custom = new CustomApiServer("c-key", "secret");
        // The number is stored with spaces and without a country prefix, so matching the +40 form
        // below depends on number normalisation.
        custom.AddContact(new("0721 234 567", "Ana Pop", "Acme", "Agent Smith", null, new CustomApiServer.Field("Tier", "Gold")));
        // The base URL is static, so it must point at the stub before the HubSpot integration is
        // initialised.
        HubSpotIntegration.BaseURL = hub.Url;

        var svc = NewService(out _);
        await svc.InitializeIntegrationAsync(Config(IntegrationType.HubSpot, "HubSpot", new() { ["api_key"] = "hs-key" }));
        await svc.InitializeIntegrationAsync(OdooConfig(odoo));
        await svc.InitializeIntegrationAsync(Config(IntegrationType.Custom, "Custom",
            new() { ["url"] = custom.Url, ["lookup_url"] = custom.Url + "/lookup/{phone}", ["api_key"] = "c-key" }));
        // On a failed connection, the integration's error text becomes the assertion message.
        Assert.All(svc.IntegrationStatuses.Values, s => Assert.True(s.Connected, s.Error));
        Assert.Equal(3, svc.ActiveIntegrations.Count);

        var known = await svc.LookupCallerAsync("+40721234567");
        Assert.Equal("Ana Pop", known["HubSpot"].CustomerName);
        Assert.Equal("Acme", known["HubSpot"].CompanyName);
        Assert.Equal("Ana Pop", known["Odoo"].CustomerName);
        Assert.Equal("Mitchell Admin", known["Odoo"].CustomFields["sales_agent"]);
        Assert.Equal("Agent Smith", known["Custom"].Agent);
        Assert.Equal("Gold", Assert.Single(known["Custom"].DisplayFields).Value);

        // Only on an Odoo contact: the lead search finds nothing and the partner search answers.
        var partner = Assert.Single(await svc.LookupCallerAsync("0744555666"));
        Assert.Equal(("Odoo", "Dan Ion", "My Company"), (partner.Key, partner.Value.CustomerName, partner.Value.CompanyName));

        Assert.Empty(await svc.LookupCallerAsync("+40799000111"));
    }

    [Fact]
    public async Task Odoo_ExpiredSession_LogsInAgainAndRetries()
    {
        using var odoo = NewOdoo();
        var svc = NewService(out _);
        await svc.InitializeIntegrationAsync(OdooConfig(odoo));
        // The stub invalidates the session from the login done during initialisation, so the next
        // call must log in again.
        odoo.ExpireSessions();

        var found = await svc.LookupCallerAsync("0721234567");

        Assert.Equal("Ana Pop", found["Odoo"].CustomerName);
        // One login comes from initialisation and one from the retry after the expired session.
        Assert.Equal(2, odoo.Logins);
    }

    [Fact]
    public async Task Webhook_EventIsSignedAndRetriedWhenServerFails()
    {
        // FailNext = 1 makes the first event delivery fail, which forces a second attempt.
        using var custom = new CustomApiServer("c-key", "secret") { FailNext = 1 };
        var cfg = Config(IntegrationType.Custom, "Hooks", new()
        {
            ["url"] = custom.Url, ["api_key"] = "c-key", ["event_url"] = custom.Url + "/events", ["hmac_secret"] = "secret",
            ["events_enabled"] = "true", ["event_ringing"] = "true",
        });
        var svc = NewService(out var settings);
        // The same config is saved in settings and also initialised on the service.
        settings.Integrations = new() { cfg };
        await svc.InitializeIntegrationAsync(cfg);

        // PushCustomApiEvent returns nothing to await, so delivery is checked below by polling the
        // stub.
        svc.PushCustomApiEvent("call_ringing", new ActiveCall { RemoteAddress = "+40721234567", DisplayName = "Ana Pop", Direction = CallDirection.Incoming },
            pbxInfo: new CallInfo { DidNumber = "0215550100", QueueName = "Sales" });

        // Polls up to 150 times at 100 ms, roughly 15 seconds, which leaves room for the failed
        // first attempt and the retry.
        for (int i = 0; i < 150 && custom.Events.Count == 0; i++) await Task.Delay(100);
        var ev = Assert.Single(custom.Events);
        Assert.Equal(2, custom.EventAttempts);
        // Zero refused signatures means the stub accepted the HMAC signature made with the shared
        // secret.
        Assert.Equal(0, custom.RefusedSignatures);
        Assert.Equal("call_ringing", ev.GetProperty("event").GetString());
        Assert.Equal("incoming", ev.GetProperty("direction").GetString());
        Assert.Equal("Ana Pop", ev.GetProperty("caller_name").GetString());
        Assert.Equal(("0215550100", "Sales"), (ev.GetProperty("did_number").GetString(), ev.GetProperty("queue_name").GetString()));
    }

    [Theory]
    [InlineData("events_enabled", true)]
    [InlineData("event_ringing", true)]
    [InlineData("event_url", false)]
    [InlineData("hmac_secret", false)]
    public void CustomApiSettingField_OnlySwitchesAreCheckboxes(string key, bool isBoolean) =>
        Assert.Equal(isBoolean, new SettingField { Key = key }.IsBoolean);
}
