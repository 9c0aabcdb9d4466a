using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using NorroLor.Models;
using NorroLor.Services;
using NorroLor.Stubs.Servers;

namespace NorroLor.Tests;

/// <summary>Auto-provisioning by extension and the agent WebSocket, against the local portal.</summary>
[Collection("AppData")]
public class ProvisioningJobTests
{
    private const string Key = "BP-ABCD-EFGH-JKMN-PQRS";

    private static ServiceProvider Start(ProvisioningServer portal, out ProvisioningService provisioning, out SettingsService settings)
    {
        ProvisioningService.ServerBaseURL = portal.Url;
        var sp = AppLayer.Build();
        // The key an earlier activation stored; the tier stays FREE.
        sp.GetRequiredService<LicenseService>().LicenseKey = Key;
        provisioning = sp.GetRequiredService<ProvisioningService>();
        settings = sp.GetRequiredService<SettingsService>();
        return sp;
    }

    [Fact]
    public async Task Provisioning_by_extension_applies_sip_ami_popup_and_locks_then_deprovision_clears_them()
    {
        var domain = $"pbx-{Guid.NewGuid():N}.test";
        var amiUser = "phone-" + Guid.NewGuid().ToString("N")[..6];
        using var portal = new ProvisioningServer(Key, domain)
        {
            Ami = ("pbx.invalid", 5038, amiUser, "s3cret"),
            PopupConfig = new() { ["show_did"] = false, ["show_queue"] = true },
            LockedSettings = new() { "sip_accounts", "ami" },
        };
        portal.AddExtension("201", "Reception", "pw-201");
        portal.AddExtension("202", "Sales", "pw-202");
        using var sp = Start(portal, out var provisioning, out var settings);
        settings.CallPopupSettings.ShowDID = true;
        settings.CallPopupSettings.ShowQueue = false;

        await provisioning.ListExtensionsAsync();
        Assert.Equal(new[] { "201", "202" }, provisioning.AvailableExtensions.Select(e => e.Extension));
        Assert.True(await provisioning.ConfigureAsync("201"), provisioning.ConfigureError);

        var account = Assert.Single(settings.Accounts, a => a.Domain == domain);
        Assert.Equal(("201", "pw-201", "Reception", true), (account.Username, account.Password, account.Name, account.IsProvisioned));
        Assert.Equal(("pbx.invalid", amiUser, "s3cret", false), (settings.AmiSettings.Host, settings.AmiSettings.Username, settings.AmiSettings.Password, settings.AmiSettings.Enabled));
        Assert.Equal(PBXConnectionMode.Agent, settings.PbxConnectionMode);
        Assert.False(settings.CallPopupSettings.ShowDID);
        Assert.True(settings.CallPopupSettings.ShowQueue);
        Assert.True(provisioning.IsFieldLocked("ami"));
        Assert.False(provisioning.IsFieldLocked("contacts"));
        Assert.Equal(new[] { "201" }, portal.ProvisionedExtensions);

        await provisioning.DeprovisionAsync("201");

        Assert.Empty(portal.ProvisionedExtensions);
        Assert.DoesNotContain(settings.Accounts, a => a.Domain == domain);
        Assert.False(provisioning.IsProvisioned);
        Assert.False(provisioning.IsFieldLocked("ami"));
        Assert.Equal(PBXConnectionMode.Disabled, settings.PbxConnectionMode);
    }

    [Fact]
    public async Task Agent_websocket_call_frames_reach_the_services_events()
    {
        using var portal = new ProvisioningServer(Key, "pbx.test");
        portal.AddExtension("301", "Desk", "pw-301");
        using var sp = Start(portal, out var provisioning, out _);
        var frames = new List<(string Type, Dictionary<string, object?> Data)>();
        provisioning.IncomingCallFromWS += (_, d) => { lock (frames) frames.Add(("incoming_call", d)); };
        provisioning.CallUpdateFromWS += (_, d) => { lock (frames) frames.Add(("call_update", d)); };
        provisioning.CallEndFromWS += (_, d) => { lock (frames) frames.Add(("call_end", d)); };

        Assert.True(await provisioning.ConfigureAsync("301"), provisioning.ConfigureError);
        await AppLayer.Until(() => provisioning.WsStatus == ProvisioningWSStatus.Connected);
        await portal.SendCallEventAsync("incoming_call", "301", "1700000000.42", "0722111222", "Ana Pop", did: "0319000000");
        await portal.SendCallEventAsync("call_update", "301", "1700000000.42", "0722111222", queueName: "sales");
        await portal.SendCallEventAsync("call_end", "301", "1700000000.42", "0722111222");
        await AppLayer.Until(() => { lock (frames) return frames.Count == 3; });

        Assert.Equal(new[] { "incoming_call", "call_update", "call_end" }, frames.Select(f => f.Type));
        Assert.All(frames, f => Assert.Equal("1700000000.42", ((JsonElement)f.Data["unique_id"]!).GetString()));
        Assert.Equal("Ana Pop", ((JsonElement)frames[0].Data["caller_id_name"]!).GetString());
        Assert.Equal("sales", ((JsonElement)frames[1].Data["queue_name"]!).GetString());

        await provisioning.DeprovisionAsync("301");
    }
}
