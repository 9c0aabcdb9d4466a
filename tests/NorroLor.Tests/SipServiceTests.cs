using System.Runtime.InteropServices;
using NorroLor.Models;
using NorroLor.Native;
using NorroLor.Services;
using Xunit;

namespace NorroLor.Tests;

/// <summary>
/// SIPService over the pjsip_bridge stand-in. SIPService's own engine callbacks hop to the WPF
/// dispatcher, which does not load here, so right after SIPService sets them the engine's
/// callbacks are pointed at recorders in this class; registration and call progress are then
/// read from what the engine reports, not from SIPService's handlers.
/// </summary>
[Collection("AppData")]
public sealed class SipServiceTests : IDisposable
{
    private readonly SettingsService _settings;
    private readonly SIPService _sip;
    private readonly List<string> _events = [];
    // Kept in fields: the engine holds only the function pointers.
    private readonly PJRegistrationCallback _onReg;
    private readonly PJCallStateCallback _onCall;
    private readonly PJIncomingCallCallback _onIncoming;
    private readonly PJBLFCallback _onBlf;
    private readonly PjsipBridge.MWICallbackDelegate _onMwi;

    public SipServiceTests()
    {
        var log = new LogService();
        var encryption = new EncryptionService(log);
        _settings = new SettingsService(log, encryption) { DialRules = [] };
        var gate = new FeatureGateService(log, _settings); // free tier
        var usage = new UsageStatsService(log, encryption, new LicenseService(log, encryption, gate));
        _sip = new SIPService(log, _settings, gate, usage);

        _onReg = (acc, code, _) => Record($"reg {code}");
        _onCall = (call, state, _) => Record($"call {state}");
        _onIncoming = (_, _, _, _, _, _) => Record("incoming");
        _onBlf = (uri, state) => Record($"blf {Marshal.PtrToStringAnsi(uri)} {state}");
        _onMwi = (_, has, count) => Record($"mwi {has} {count}");
        PjsipBridge.pjsip_bridge_set_registration_callback(_onReg);
        PjsipBridge.pjsip_bridge_set_call_state_callback(_onCall);
        PjsipBridge.pjsip_bridge_set_incoming_call_callback(_onIncoming);
        PjsipBridge.pjsip_bridge_set_blf_callback(_onBlf);
        PjsipBridge.pjsip_bridge_set_mwi_callback(_onMwi);
    }

    public void Dispose() => _sip.Shutdown();

    private void Record(string e) { lock (_events) _events.Add(e); }

    private async Task<string> WaitFor(string prefix)
    {
        for (var waited = 0; waited < 5000; waited += 20)
        {
            lock (_events)
                if (_events.FirstOrDefault(e => e.StartsWith(prefix)) is { } found) return found;
            await Task.Delay(20);
        }
        throw new TimeoutException($"no '{prefix}' from the engine; saw: {string.Join(", ", _events)}");
    }

    private SIPAccount Account(TransportType transport = TransportType.UDP, int port = 5060, bool provisioned = false)
    {
        var account = new SIPAccount
        {
            Name = "Office", Username = "1001", Password = "secret", Domain = "127.0.0.1",
            Port = port, Transport = transport, Enabled = true, IsProvisioned = provisioned,
        };
        _settings.Accounts = [account];
        return account;
    }

    [Fact]
    public void The_engine_starts_and_lists_usable_input_and_output_devices_and_its_codecs()
    {
        _sip.Initialize();

        Assert.True(_sip.IsInitialized);
        Assert.Contains(_sip.InputDevices, d => d.Name == "Stand-in Microphone");
        Assert.Contains(_sip.OutputDevices, d => d.Name == "Stand-in Speakers");
        // A device with neither input nor output channels is a dead driver and is left out.
        Assert.All(_sip.AudioDevices, d => Assert.True(d.InputChannels > 0 || d.OutputChannels > 0));
        Assert.Contains("PCMU/8000/1", _sip.AvailableCodecs());
    }

    [Theory]
    [InlineData(false, "sip:201@127.0.0.1")]                      // free tier: UDP on 5060
    [InlineData(true, "sip:201@127.0.0.1:5061;transport=tls")]    // a provisioned account keeps its own
    public async Task On_the_free_tier_a_TLS_account_on_a_custom_port_reaches_the_engine_as_UDP_on_5060(
        bool provisioned, string buddyUri)
    {
        var account = Account(TransportType.TLS, 5061, provisioned);
        _sip.Initialize();

        _sip.RegisterAccount(account);
        _sip.SubscribeBLF([new BLFEntry { Extension = "201" }]);

        Assert.Equal("reg 200", await WaitFor("reg"));
        // The engine addresses the watched extension the way the account reaches its server.
        Assert.StartsWith($"blf {buddyUri} ", await WaitFor("blf"));
    }

    [Fact]
    public void A_call_is_refused_before_the_engine_starts_and_without_a_registered_account()
    {
        var beforeStart = Assert.Throws<SIPException>(() => _sip.MakeCall("201"));
        Assert.Equal(SIPErrorType.NotInitialized, beforeStart.ErrorType);

        _sip.Initialize();
        var noAccount = Assert.Throws<SIPException>(() => _sip.MakeCall("201"));
        Assert.Equal(SIPErrorType.RegistrationFailed, noAccount.ErrorType);
    }

    [Fact]
    public void A_dialled_number_passes_the_dial_rules_once()
    {
        _settings.DialRules = [new DialRule { Condition = DialRuleCondition.LengthLessThan, Pattern = "5", Action = DialRuleAction.Prefix, Replacement = "9" }];
        _sip.Initialize();
        _sip.RegisterAccount(Account());

        Assert.Equal("9123", _sip.MakeCall("123").RemoteAddress);
    }

    [Theory]
    [InlineData("alice")]
    [InlineData("sip:alice@127.0.0.1")]
    public void A_named_extension_or_a_SIP_URI_is_dialled_with_its_letters(string destination)
    {
        _sip.Initialize();
        _sip.RegisterAccount(Account());

        Assert.Equal(destination, _sip.MakeCall(destination).RemoteAddress);
    }

    [Fact]
    public void A_call_placed_while_muted_starts_muted()
    {
        _sip.Initialize();
        _sip.RegisterAccount(Account());
        _sip.MakeCall("201");
        _sip.ToggleMute();

        Assert.True(_sip.MakeCall("202").IsMuted);
    }

    [Fact]
    public void Without_the_native_engine_BLF_status_is_Unknown_and_unsubscribing_leaves_the_engine_alone()
    {
        _sip.Initialize();
        _sip.RegisterAccount(Account());
        _sip.SubscribeBLF([new BLFEntry { Extension = "201" }]);
        var native = typeof(SIPService).GetProperty(nameof(SIPService.IsNativeAvailable))!;
        native.SetValue(_sip, false); // as the constructor leaves it when pjsip_bridge is missing

        Assert.Equal(BLFStatus.Unknown, _sip.GetBLFStatus("201"));
        _sip.UnsubscribeBLF("201");
        _sip.UnsubscribeAllBLF();
        native.SetValue(_sip, true);
        Assert.NotEqual(BLFStatus.Unknown, _sip.GetBLFStatus("201")); // still subscribed in the engine
    }

    [Fact]
    public async Task A_placed_call_is_muted_and_recorded_to_a_WAV_file_in_the_recordings_folder()
    {
        var folder = Directory.CreateTempSubdirectory("norrolor-rec").FullName;
        _settings.AudioSettings.RecordingsDirectory = folder;
        var account = Account();
        _sip.Initialize();
        _sip.RegisterAccount(account);

        var call = _sip.MakeCall("(201)");
        Assert.Equal("call 1", await WaitFor("call"));
        await WaitFor("call 5");

        _sip.ToggleMute();
        Assert.True(call.IsMuted);
        _sip.StartRecording();
        await Task.Delay(100);
        _sip.StopRecording();

        var file = Assert.Single(Directory.GetFiles(folder));
        Assert.EndsWith("-201-out.wav", file);
        var wav = File.ReadAllBytes(file);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        Assert.Equal(wav.Length - 44, BitConverter.ToInt32(wav, 40)); // data chunk size filled in
        Assert.True(wav.Length > 44 + 800, "about 100 ms of 8 kHz audio");
        Directory.Delete(folder, true);
    }
}
