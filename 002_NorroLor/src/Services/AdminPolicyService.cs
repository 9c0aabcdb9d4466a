using System.ComponentModel;
using System.IO;
using System.Text.Json;
using NorroLor.Models;

namespace NorroLor.Services;

/// <summary>
/// Applies the Administrator settings the organisation provides, and the
/// locks that preserve their values while the licence carries the feature.
///
/// Applied over the user's own values at activation, whenever a new policy
/// version arrives and before settings are saved; locked settings are
/// reported through <see cref="Free"/> and <see cref="IsLocked"/>. When the
/// licence no longer carries the feature the settings unlock again; the
/// values themselves stay on disk so restoring the feature does not lose them.
/// </summary>
public class AdminPolicyService
{
    private readonly LogService _log;
    private readonly SettingsService _settings;
    private readonly LicenseService _license;
    private readonly SIPService _sip;
    private readonly string _storePath;

    private string? _version;
    private Dictionary<string, JsonElement> _policy = new();
    private HashSet<string> _locked = new();
    // Raised when the lock set changes, so views showing a setting's lock
    // can re-read it.
    public event Action? LocksChanged;

    /// <summary>
    /// Which settings still follow the user's own values. Views can bind
    /// a control's enabled state to this, so a control whose value the
    /// organisation provides is disabled while its value keeps showing.
    /// </summary>
    public AdminFreeState Free { get; } = new();

    public AdminPolicyService(LogService log, SettingsService settings,
                              LicenseService license, SIPService sip)
    {
        _log = log;
        _settings = settings;
        _license = license;
        _sip = sip;

        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "NorroLor");
        Directory.CreateDirectory(folder);
        _storePath = Path.Combine(folder, "admin-policies.json");

        // The stored policy is loaded before the BeforeSave hook is attached, so saves from here
        // on can reapply it.
        Load();

        // Locked values are applied again before every save of the settings.
        _settings.BeforeSave = Reapply;

        // A licence change can add or remove this feature while running.
        _license.PropertyChanged += OnLicenseChanged;
    }

    /// <summary>Whether the organisation holds this setting.</summary>
    public bool IsLocked(string name) => _locked.Contains(name);

    public bool HasLocks => _locked.Count > 0;

    /// <summary>
    /// Called at activation. When the feature is licensed, the last stored
    /// policy is applied; otherwise the settings are as the user left them.
    /// </summary>
    public void Start() => Enforce(engineRunning: false);

    /// <summary>
    /// A `policy` message from the PBX. When the version is unchanged
    /// nothing happens at all.
    /// </summary>
    public void Receive(object? raw)
    {
        if (raw is not JsonElement body || body.ValueKind != JsonValueKind.Object) return;
        string version = body.TryGetProperty("version", out var v) &&
                         v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";
        // An absent or non-string version counts as the empty string, so two such messages in a
        // row are treated as the same version and the second is ignored entirely.
        if (version == _version) return;
        _version = version;

        // A new version replaces the policy wholesale: names missing from it are dropped and
        // unlock at the next Enforce, rather than keeping their old values.
        _policy = new();
        if (body.TryGetProperty("settings", out var settings) &&
            settings.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in settings.EnumerateObject())
                _policy[prop.Name] = prop.Value.Clone();
        }
        // The policy is stored before it is enforced, so a failure while applying still leaves the
        // new version on disk for the next activation.
        Save();

        _log.Info("[Policy] Administrator settings version " + version + ": " +
                  string.Join(", ", _policy.Keys.OrderBy(k => k)));
        Enforce(engineRunning: true);
    }

    /// <summary>
    /// Discards the stored values and unlocks every setting, so a
    /// reactivation starts cleanly.
    /// </summary>
    public void Reset()
    {
        _version = null;
        _policy  = new();
        SetLocked(new HashSet<string>());
        // The file is deleted after the in-memory state is cleared, so a failed delete only leaves
        // a stale file for the next Load.
        try { File.Delete(_storePath); }
        catch (Exception ex) { _log.Warning("[Policy] Could not delete the stored policy: " + ex.Message); }
    }

    private void OnLicenseChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change to Features can add or remove this feature; other licence properties are
        // ignored.
        if (e.PropertyName != nameof(LicenseService.Features)) return;
        Enforce(engineRunning: true);
    }

    private void Reapply()
    {
        // Only names that are both locked and still in the policy are reapplied, so a user's edit
        // to a locked control is overwritten before it reaches disk.
        foreach (var name in _locked)
            if (_policy.TryGetValue(name, out var value)) Apply(name, value);
    }

    // ---- The whole of it -------------------------------------------------
    // Applies every policy value over the user's own, locks those accepted,
    // saves, and carries out the side effects of the values that changed.
    private void Enforce(bool engineRunning)
    {
        if (!_license.Features.AdminPolicies)
        {
            // Unlocking is done only when something is locked, so the unlock message is logged
            // once rather than on every licence change.
            if (_locked.Count > 0)
            {
                // Values kept: restoring the feature applies them again.
                SetLocked(new HashSet<string>());
                _log.Info("[Policy] The licence no longer carries admin_policies — settings unlocked, values kept");
            }
            return;
        }

        // The values with side effects are taken before applying, so that only real changes
        // trigger them after the save.
        var ui  = _settings.UiSettings;
        bool launch = ui.LaunchAtLogin;
        bool defaultApp = ui.SetAsDefaultCallApp;
        var logLevel = ui.LogLevel;
        bool echo = _settings.AudioSettings.EchoCancellation;
        var codecs = _settings.AudioSettings.PreferredCodecs.ToList();

        var locked = new HashSet<string>();
        // A snapshot of the sorted keys gives a fixed order for applying and for the log.
        foreach (var name in _policy.Keys.OrderBy(k => k).ToList())
        {
            if (Apply(name, _policy[name])) locked.Add(name);
            else _log.Warning("[Policy] Skipped " + name + ": unknown name or value out of range");
        }
        SetLocked(locked);
        // This save also calls BeforeSave, which reapplies the locked values just accepted; that
        // is harmless because they are already set.
        _settings.SaveSettings();
        // UiSettings is read again after the save, as the save may have replaced the instance
        // taken above.
        ui = _settings.UiSettings;

        // The shortcut follows LaunchAtLogin, and the default call app is
        // reclaimed when it switches on.
        if (ui.LaunchAtLogin != launch)
            Helpers.StartupHelper.SetEnabled(ui.LaunchAtLogin);
        if (ui.SetAsDefaultCallApp && !defaultApp)
            App.ReclaimDefaultCallAppNow();

        // At activation the engine has not started, so log level, echo cancellation and codecs are
        // not pushed to it here.
        if (engineRunning)
        {
            if (ui.LogLevel != logLevel) _log.SetLogLevel(ui.LogLevel);
            if (_settings.AudioSettings.EchoCancellation != echo)
                _sip.SetEchoCancellation(_settings.AudioSettings.EchoCancellation);
            if (!_settings.AudioSettings.PreferredCodecs.SequenceEqual(codecs))
                _sip.ApplyCodecPriorities(_settings.AudioSettings.PreferredCodecs);
        }
        _log.Info($"[Policy] {locked.Count} setting(s) set by the administrator");
    }

    private void SetLocked(HashSet<string> locked)
    {
        // An unchanged set raises no events, which avoids refreshing bindings after every enforce.
        if (locked.SetEquals(_locked)) return;
        _locked = locked;
        Free.Update(_locked);
        LocksChanged?.Invoke();
    }

    // ---- The allow-list ---------------------------------------------------
    // Sets one setting from an agreed name. Returns false for any name this
    // build does not know, or a value outside its range — the rest of the
    // policy is still applied, but that setting is neither applied nor locked.
    private bool Apply(string name, JsonElement value)
    {
        var net    = _settings.NetworkSettings;
        var audio  = _settings.AudioSettings;
        var popup  = _settings.CallPopupSettings;
        var ui     = _settings.UiSettings;

        switch (name)
        {
            case "network.srtp_mode":
                if (Text(value) switch
                    {
                        "disabled"  => SRTPMode.Disabled,
                        "optional"  => SRTPMode.Optional,
                        "mandatory" => SRTPMode.Mandatory,
                        _ => (SRTPMode?)null,
                    } is not { } mode) return false;
                // SrtpEnabled is derived from the mode, so the two fields cannot disagree: only
                // "disabled" turns it off.
                net.SrtpEnabled = mode != SRTPMode.Disabled;
                net.SrtpMode    = mode;
                return true;

            case "network.tls_verify_certificate":
                return SetBool(value, b => net.TlsVerifyCertificate = b);

            case "network.stun_enabled":
                return SetBool(value, b => net.StunEnabled = b);

            case "network.stun_server":
                if (Text(value)?.Trim() is not { Length: > 0 } server) return false;
                net.StunServer = server;
                return true;

            case "network.ice_enabled":
                return SetBool(value, b => net.IceEnabled = b);

            case "network.local_sip_port":
                // Zero is let through below the 1024 floor, so a policy may set port 0; any other
                // value under 1024 or above 65535 is refused.
                if (Int(value) is not { } sipPort || sipPort is < 1024 and not 0 or > 65535) return false;
                net.LocalSipPort = sipPort;
                return true;

            case "network.rtp_port_min":
            case "network.rtp_port_max":
                // Both port names land here and each checks the pair together, reading both from
                // the policy rather than from value. A policy that sets only one of them fails
                // both, and neither gets locked. With min 10000 and max 20000 both pass; with
                // 20000 and 20000 both fail, since min must be below max.
                if (Int(_policy.GetValueOrDefault("network.rtp_port_min")) is not { } portMin ||
                    portMin is < 1024 or > 65535) return false;
                if (Int(_policy.GetValueOrDefault("network.rtp_port_max")) is not { } portMax ||
                    portMax is < 1024 or > 65535 || portMin >= portMax) return false;
                net.RtpPortMin = portMin;
                net.RtpPortMax = portMax;
                return true;

            case "network.keepalive_interval":
                if (Int(value) is not { } interval || interval is < 10 or > 300) return false;
                net.KeepAliveInterval = interval;
                return true;

            case "audio.echo_cancellation":
                return SetBool(value, b => audio.EchoCancellation = b);

            case "audio.noise_suppression":
                return SetBool(value, b => audio.NoiseSuppression = b);

            case "audio.auto_gain_control":
                return SetBool(value, b => audio.AutoGainControl = b);

            case "audio.codecs":
            {
                if (value.ValueKind != JsonValueKind.Array) return false;
                var allowed = new[] { "opus", "g722", "pcma", "pcmu" };
                var codecs = value.EnumerateArray().Select(Text).ToList();
                // The list must be non-empty, hold only known codec names, and have no repeats;
                // ["opus","opus"] is refused whole rather than trimmed.
                if (codecs.Count == 0 || codecs.Any(c => c == null || !allowed.Contains(c)) ||
                    codecs.Distinct().Count() != codecs.Count)
                    return false;
                audio.PreferredCodecs = codecs.Select(c => c!).ToList();
                return true;
            }

            case "popup.enabled":
                return SetBool(value, b => popup.Enabled = b);
            case "popup.show_on_incoming":
                return SetBool(value, b => popup.ShowOnIncoming = b);
            case "popup.show_on_outgoing":
                return SetBool(value, b => popup.ShowOnOutgoing = b);
            case "popup.auto_close":
                return SetBool(value, b => popup.AutoClose = b);
            case "popup.auto_close_delay":
                if (Int(value) is not { } delay || delay is < 1 or > 60) return false;
                popup.AutoCloseDelay = delay;
                return true;
            case "popup.position":
                if (Text(value) switch
                    {
                        "top_left"     => PopupPosition.TopLeft,
                        "top_right"    => PopupPosition.TopRight,
                        "bottom_left"  => PopupPosition.BottomLeft,
                        "bottom_right" => PopupPosition.BottomRight,
                        "center"       => PopupPosition.Center,
                        _ => (PopupPosition?)null,
                    } is not { } position) return false;
                popup.Position = position;
                return true;
            case "popup.show_caller_id":
                return SetBool(value, b => popup.ShowCallerID = b);
            case "popup.show_did":
                return SetBool(value, b => popup.ShowDID = b);
            case "popup.show_ivr":
                return SetBool(value, b => popup.ShowIVR = b);
            case "popup.show_queue":
                return SetBool(value, b => popup.ShowQueue = b);
            case "popup.show_wait_time":
                return SetBool(value, b => popup.ShowWaitTime = b);
            case "popup.show_integration_data":
                return SetBool(value, b => popup.ShowIntegrationData = b);

            case "app.launch_at_login":
                return SetBool(value, b => ui.LaunchAtLogin = b);
            case "app.default_call_app":
                return SetBool(value, b => ui.SetAsDefaultCallApp = b);
            case "app.allow_command_api":
                return SetBool(value, b => ui.AllowCommandApi = b);
            case "app.hide_offline_blf":
                return SetBool(value, b => ui.HideOfflineBLF = b);

            case "app.sip_engine":
                if (Text(value) switch
                    {
                        "telvario" => SipEngine.Telvario,
                        "pjsip"  => SipEngine.Pjsip,
                        _ => (SipEngine?)null,
                    } is not { } engine) return false;
                ui.SipEngine = engine;
                return true;

            case "app.log_level":
                if (Text(value) switch
                    {
                        "minimal"  => LogLevel.Minimal,
                        "detailed" => LogLevel.Detailed,
                        "trace"    => LogLevel.Trace,
                        _ => (LogLevel?)null,
                    } is not { } logLevel) return false;
                ui.LogLevel = logLevel;
                return true;

            case "updates.auto_update":
                return SetBool(value, b =>
                {
                    var updater = App.GetService<UpdateService>();
                    // Only an actual change is passed on. Enforce runs on every save through
                    // Reapply, so the downgrade warning is not raised again for an unchanged
                    // value.
                    if (updater != null && updater.AutoUpdate != b) updater.SetAutoUpdate(b, warnDowngrades: true);
                });

            case "updates.channel":
                if (Text(value) switch
                    {
                        "stable"  => (UpdateChannel?)UpdateChannel.Stable,
                        "testing" => UpdateChannel.Testing,
                        _ => null,
                    } is not { } channel) return false;
                var updates = App.GetService<UpdateService>();
                // A channel the licence already fixes is refused, so the name stays unlocked
                // instead of appearing to be held by the organisation.
                if (updates == null || updates.ChannelLockedByLicense) return false;
                if (updates.Channel != channel) updates.SetChannel(channel, warnDowngrades: true);
                return true;

            default:
                return false;
        }
    }

    private static string? Text(JsonElement value) =>
        value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Numbers outside the Int32 range, or with a fraction, give null and so fail the range checks.
    /// </summary>
    private static int? Int(JsonElement value) =>
        value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n) ? n : null;

    private static bool SetBool(JsonElement value, Action<bool> set)
    {
        if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return false;
        set(value.GetBoolean());
        return true;
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_storePath)) return;
            // A missing, corrupt or unreadable file leaves the service with no policy and no
            // version; only a warning is logged.
            using var doc = JsonDocument.Parse(File.ReadAllText(_storePath));
            var root = doc.RootElement;
            _version = root.TryGetProperty("version", out var v) &&
                       v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            if (root.TryGetProperty("settings", out var settings) &&
                settings.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in settings.EnumerateObject())
                    _policy[prop.Name] = prop.Value.Clone();
            }
        }
        catch (Exception ex) { _log.Warning("[Policy] Stored policy not read: " + ex.Message); }
    }

    private void Save()
    {
        try
        {
            // A null version is written as the empty string, so after a reload it matches an
            // incoming message that has no version.
            var json = JsonSerializer.Serialize(new { version = _version ?? "", settings = _policy });
            // Writing to a temporary file and moving it over the store means a failed write never
            // leaves a half-written policy behind.
            string tmp = _storePath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, _storePath, overwrite: true);
        }
        catch (Exception ex) { _log.Error("[Policy] Could not store the policy: " + ex.Message); }
    }
}

/// <summary>
/// Which Administrator-settable names still follow the user's own value.
/// Settings window bindings read these, so an organisation-set value can be
/// shown while the control that would change it stays disabled.
/// </summary>
public class AdminFreeState : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The indexer reports true for any name not locked, including names the policy never mentions.
    /// </summary>
    public bool this[string name] => !_locked.Contains(name);

    internal void Update(HashSet<string> locked)
    {
        _locked = locked;
        // The name "Item[]" tells WPF bindings that every indexer value may have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }

    private HashSet<string> _locked = new();
}
