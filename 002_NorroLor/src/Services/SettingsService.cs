/*
 * Keeps the phone client's accounts, busy-lamp keys, general settings, integrations, SMS settings
 * and call history in memory, and mirrors each group to storage under the user's roaming
 * application-data folder. Accounts, integrations and SMS settings go through the encryption
 * service. BLF keys, general settings and history are JSON files, written to a temp file first and
 * then moved over the target. The constructor loads everything, and each Add, Update, Delete or
 * Move method changes the in-memory list, saves that group and raises a property change. Export
 * and import turn most of this state into one JSON byte array and back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using NorroLor.Helpers;
using NorroLor.Models;

namespace NorroLor.Services;

/// <summary>
/// Persists and manages application settings, SIP accounts, and call history.
/// </summary>
public class SettingsService : ObservableObject
{
    private readonly LogService _log;
    private readonly EncryptionService _encryption;
    /// <summary>
    /// Shared by every load and save except export. Property names are written in camelCase, and
    /// the case-insensitive read also accepts files whose property names differ only in case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Root folder for the plain JSON files and for the legacy plain account and integration files
    /// that the loaders look for.
    /// </summary>
    private readonly string _appDataDir;
    private readonly string _settingsPath;
    private readonly string _blfPath;
    private readonly string _historyPath;

    /// <summary>
    /// Collaborators come first and paths next, and LoadAll runs last because every loader reads
    /// these fields. CreateDirectory does nothing if the folder already exists, so later writes can
    /// assume it is there.
    /// </summary>
    public SettingsService(LogService log, EncryptionService encryption)
    {
        _log = log;
        _encryption = encryption;

        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _appDataDir = Path.Combine(appData, "NorroLor");
        Directory.CreateDirectory(_appDataDir);

        _settingsPath = Path.Combine(_appDataDir, "settings.json");
        _blfPath = Path.Combine(_appDataDir, "blf.json");
        _historyPath = Path.Combine(_appDataDir, "history.json");

        LoadAll();
    }

    // ── Settings property ────────────────────────────────────────────

    private List<SIPAccount> _accounts = [];
    public List<SIPAccount> Accounts { get => _accounts; set => SetProperty(ref _accounts, value); }

    private List<BLFEntry> _blfEntries = [];
    public List<BLFEntry> BlfEntries { get => _blfEntries; set => SetProperty(ref _blfEntries, value); }

    private FeatureCodes _featureCodes = new();
    public FeatureCodes FeatureCodes { get => _featureCodes; set => SetProperty(ref _featureCodes, value); }

    private AMISettings _amiSettings = new();
    public AMISettings AmiSettings { get => _amiSettings; set => SetProperty(ref _amiSettings, value); }

    private PBXConnectionMode _pbxConnectionMode;
    public PBXConnectionMode PbxConnectionMode { get => _pbxConnectionMode; set => SetProperty(ref _pbxConnectionMode, value); }

    private CallPopupSettings _callPopupSettings = new();
    public CallPopupSettings CallPopupSettings { get => _callPopupSettings; set => SetProperty(ref _callPopupSettings, value); }

    private List<IntegrationConfig> _integrations = [];
    public List<IntegrationConfig> Integrations { get => _integrations; set => SetProperty(ref _integrations, value); }

    private NetworkSettings _networkSettings = new();
    public NetworkSettings NetworkSettings { get => _networkSettings; set => SetProperty(ref _networkSettings, value); }

    private AudioSettings _audioSettings = new();
    public AudioSettings AudioSettings { get => _audioSettings; set => SetProperty(ref _audioSettings, value); }

    private UISettings _uiSettings = new();
    public UISettings UiSettings { get => _uiSettings; set => SetProperty(ref _uiSettings, value); }

    private List<CallHistoryEntry> _callHistory = [];
    public List<CallHistoryEntry> CallHistory { get => _callHistory; set => SetProperty(ref _callHistory, value); }

    private List<DialRule> _dialRules = [];
    public List<DialRule> DialRules { get => _dialRules; set => SetProperty(ref _dialRules, value); }

    /// <summary>
    /// Holds the Ids of accounts with do-not-disturb switched on. AllSettings has no field for it,
    /// so no save method shown here writes it.
    /// </summary>
    private HashSet<Guid> _dndAccounts = [];
    public HashSet<Guid> DndAccounts { get => _dndAccounts; set => SetProperty(ref _dndAccounts, value); }

    private SMSWapiSettings _smsWapiSettings = new();
    public SMSWapiSettings SmsWapiSettings { get => _smsWapiSettings; set => SetProperty(ref _smsWapiSettings, value); }

    private List<BlockedNumber> _blockedNumbers = [];
    public List<BlockedNumber> BlockedNumbers { get => _blockedNumbers; set => SetProperty(ref _blockedNumbers, value); }

    private PortKnockingSettings _portKnockingSettings = new();
    public PortKnockingSettings PortKnockingSettings { get => _portKnockingSettings; set => SetProperty(ref _portKnockingSettings, value); }

    // ── Helpers ──────────────────────────────────────────────────────

    public bool IsDNDEnabled(SIPAccount account) => _dndAccounts.Contains(account.Id);

    /// <summary>
    /// Flips the account's membership in the set. The set is changed in place and its reference
    /// stays the same, so the explicit OnPropertyChanged is what tells listeners. No save follows.
    /// </summary>
    public void ToggleDND(SIPAccount account)
    {
        if (_dndAccounts.Contains(account.Id))
        {
            _dndAccounts.Remove(account.Id);
            _log.Info($"DND disabled for {account.DisplayName}");
        }
        else
        {
            _dndAccounts.Add(account.Id);
            _log.Info($"DND enabled for {account.DisplayName}");
        }
        OnPropertyChanged(nameof(DndAccounts));
    }

    /// <summary>
    /// Each BlockedNumber decides for itself whether it matches. One matching entry of any match
    /// type is enough.
    /// </summary>
    public bool IsNumberBlocked(string number)
        => BlockedNumbers.Any(b => b.Matches(number));

    /// <summary>
    /// Toggles only an Exact entry whose pattern equals the number. For example, if "123" is
    /// blocked as Exact, the call removes it, and a second call adds it back with the given note.
    /// Entries of other match types are never touched, even if they cover the number. Blank or
    /// whitespace numbers do nothing.
    /// </summary>
    public void ToggleBlockedNumber(string number, string note = "")
    {
        if (string.IsNullOrWhiteSpace(number)) return;

        // A new list is built and assigned through the setter, so listeners see a different
        // instance. The Add methods for other lists change the list in place and raise the change
        // themselves.
        var list = new List<BlockedNumber>(BlockedNumbers);
        int existing = list.FindIndex(b => b.MatchType == BlockedNumberMatchType.Exact && b.Pattern == number);
        if (existing >= 0)
        {
            list.RemoveAt(existing);
        }
        else
        {
            list.Add(new BlockedNumber
            {
                Pattern = number,
                MatchType = BlockedNumberMatchType.Exact,
                Note = note
            });
        }

        BlockedNumbers = list;
        SaveSettings();
    }

    /// <summary>
    /// Rows follow the order of CallHistory, newest first, under a fixed header. Number and name
    /// are wrapped in double quotes so commas inside them do not split columns.
    /// </summary>
    public string ExportCallHistoryCSV()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Date,Time,Direction,Number,Name,Duration,Answered");

        foreach (var entry in CallHistory)
        {
            var date = entry.Timestamp.ToString("yyyy-MM-dd");
            var time = entry.Timestamp.ToString("HH:mm:ss");
            // Any direction other than Outgoing is written as Incoming.
            var direction = entry.Direction == CallDirection.Outgoing ? "Outgoing" : "Incoming";
            // Duration is held in seconds. For example, 3725 seconds becomes 01:02:05.
            var duration = TimeSpan.FromSeconds(entry.Duration).ToString(@"hh\:mm\:ss");
            var answered = entry.WasAnswered ? "Yes" : "No";

            sb.AppendLine($"{date},{time},{direction},\"{entry.RemoteAddress}\",\"{entry.DisplayName}\",{duration},{answered}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Sends one UDP datagram to the configured host and port when knocking is enabled and both are
    /// set. The body is the configured payload as UTF-8, or the bytes of "knock" if no payload is
    /// set.
    /// </summary>
    public void PerformPortKnock()
    {
        if (!PortKnockingSettings.Enabled || string.IsNullOrEmpty(PortKnockingSettings.Host) || PortKnockingSettings.Port <= 0)
            return;

        // Send failures such as a host that does not resolve are logged and swallowed, so callers
        // never see an exception here.
        try
        {
            using var client = new System.Net.Sockets.UdpClient();
            var payload = string.IsNullOrEmpty(PortKnockingSettings.Payload)
                ? System.Text.Encoding.UTF8.GetBytes("knock")
                : System.Text.Encoding.UTF8.GetBytes(PortKnockingSettings.Payload);
                
            client.Send(payload, payload.Length, PortKnockingSettings.Host, PortKnockingSettings.Port);
            _log.Info($"[PortKnock] Sent UDP knock to {PortKnockingSettings.Host}:{PortKnockingSettings.Port}");
        }
        catch (Exception ex)
        {
            _log.Error($"[PortKnock] Failed: {ex.Message}");
        }
    }

    // ── Load / Save All ─────────────────────────────────────────────

    public void LoadAll()
    {
        // Each group has its own loader, and a failure in one falls back to defaults without
        // stopping the others.
        LoadAccounts();
        LoadBLFEntries();
        LoadSettings();
        LoadIntegrations();
        LoadHistory();
        LoadSMSWapiSettings();
    }

    /// <summary>
    /// Call history is not part of this set. AddToHistory and ClearHistory save it themselves.
    /// </summary>
    public void SaveAll()
    {
        SaveAccounts();
        SaveBLFEntries();
        SaveSettings();
        SaveIntegrations();
        SaveSMSWapiSettings();
    }

    // ── Accounts ────────────────────────────────────────────────────

    public void LoadAccounts()
    {
        // Try secure load first
        var secure = _encryption.LoadSecure<List<SIPAccount>>("accounts");
        // A non-null secure load wins. Any leftover plain accounts.json is then deleted, and a
        // failed delete is ignored.
        if (secure != null)
        {
            Accounts = secure;
            _log.Info($"Loaded {Accounts.Count} accounts from secure storage");
            
            // Cleanup legacy file if it exists
            var legacy = Path.Combine(_appDataDir, "accounts.json");
            if (File.Exists(legacy))
            {
                try { File.Delete(legacy); } catch { }
            }
            return;
        }

        // Fallback to legacy plain text & migrate
        var legacyPath = Path.Combine(_appDataDir, "accounts.json");
        // Fallback for a plain JSON account file. If it parses, the accounts are re-saved through
        // encryption.
        if (File.Exists(legacyPath))
        {
            try
            {
                var json = File.ReadAllText(legacyPath);
                var accounts = JsonSerializer.Deserialize<List<SIPAccount>>(json, JsonOptions);
                if (accounts != null)
                {
                    Accounts = accounts;
                    _log.Warning($" Migrating {Accounts.Count} accounts to encrypted storage");
                    // The plain file is deleted only once the encrypted copy is saved; otherwise it
                    // stays, and the next load migrates it again.
                    if (!SaveAccounts()) return; // Move to encrypted
                    File.Delete(legacyPath);
                    _log.Info("Migration complete, removed unencrypted file");
                    return;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to load/migrate accounts: " + ex.Message);
            }
        }

        // Reached when neither storage yields a list, or when reading or parsing the plain file
        // threw.
        Accounts = [];
    }

    /// <summary>
    /// Returns whether the encrypted write succeeded. LoadAccounts uses this to decide whether the
    /// plain file may be deleted, while the Add, Update and Delete methods ignore it.
    /// </summary>
    public bool SaveAccounts()
    {
        if (_encryption.SaveSecure(Accounts, "accounts"))
        {
            _log.Info("Accounts saved securely");
            return true;
        }
        else
        {
            _log.Error("Failed to save accounts securely");
            return false;
        }
    }

    public void AddAccount(SIPAccount account)
    {
        // The new account becomes default when no account is marked default, which includes an
        // empty list. For example, adding to [A(not default)] makes the new account the default.
        if (!Accounts.Any() || Accounts.All(a => !a.IsDefault))
            account.IsDefault = true;
        Accounts.Add(account);
        SaveAccounts();
        OnPropertyChanged(nameof(Accounts));
    }

    /// <summary>
    /// Matches by Id and replaces the whole object. An unknown Id changes nothing and saves
    /// nothing.
    /// </summary>
    public void UpdateAccount(SIPAccount account)
    {
        var idx = Accounts.FindIndex(a => a.Id == account.Id);
        if (idx >= 0)
        {
            Accounts[idx] = account;
            SaveAccounts();
            OnPropertyChanged(nameof(Accounts));
        }
    }

    /// <summary>
    /// If the removed account was the default, the first remaining account takes over, so a
    /// non-empty list keeps a default.
    /// </summary>
    public void DeleteAccount(SIPAccount account)
    {
        Accounts.RemoveAll(a => a.Id == account.Id);
        if (Accounts.Any() && Accounts.All(a => !a.IsDefault))
            Accounts[0].IsDefault = true;
        SaveAccounts();
        OnPropertyChanged(nameof(Accounts));
    }

    /// <summary>
    /// Leaves at most one default. If no account has the given Id, every account ends up
    /// non-default.
    /// </summary>
    public void SetDefaultAccount(SIPAccount account)
    {
        foreach (var a in Accounts)
            a.IsDefault = a.Id == account.Id;
        SaveAccounts();
        OnPropertyChanged(nameof(Accounts));
    }

    /// <summary>
    /// Picks in order: enabled default, any enabled, default even if disabled, then the first
    /// account. For example, with A default but disabled and B enabled, B is returned. An empty
    /// list gives null.
    /// </summary>
    public SIPAccount? DefaultAccount =>
        Accounts.FirstOrDefault(a => a.IsDefault && a.Enabled)
        ?? Accounts.FirstOrDefault(a => a.Enabled)
        ?? Accounts.FirstOrDefault(a => a.IsDefault)
        ?? Accounts.FirstOrDefault();

    // ── BLF Entries ─────────────────────────────────────────────────

    public void LoadBLFEntries()
    {
        _log.Info($"[Settings] Loading BLF entries from {_blfPath}");
        // A missing file means no keys. This is logged as a warning and not treated as an error.
        if (!File.Exists(_blfPath))
        {
            _log.Warning($" [Settings] No BLF file found at {_blfPath}");
            BlfEntries = [];
            return;
        }

        try
        {
            var json = File.ReadAllText(_blfPath);
            // A JSON null gives an empty list. Malformed JSON lands in the catch and also clears
            // the list.
            var entries = JsonSerializer.Deserialize<List<BLFEntry>>(json, JsonOptions);
            BlfEntries = entries ?? [];
            _log.Info($"[Settings] Loaded {BlfEntries.Count} BLF entries");
        }
        catch (Exception ex)
        {
            _log.Error("[Settings] Failed to decode BLF entries: " + ex.Message);
            BlfEntries = [];
        }
    }

    public void SaveBLFEntries()
    {
        try
        {
            var json = JsonSerializer.Serialize(BlfEntries, JsonOptions);
            // Writing to a .tmp file and then moving it over the target means a failed write
            // leaves the previous blf.json in place.
            var tmp = _blfPath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, _blfPath, overwrite: true);
            _log.Info($"[Settings] Saved {BlfEntries.Count} BLF entries to {_blfPath}");
        }
        catch (Exception ex)
        {
            _log.Error("[Settings] Failed to save BLF entries: " + ex.Message);
        }
    }

    /// <summary>
    /// Entries are appended, so a new key shows after the existing ones.
    /// </summary>
    public void AddBLFEntry(BLFEntry entry)
    {
        BlfEntries.Add(entry);
        SaveBLFEntries();
        OnPropertyChanged(nameof(BlfEntries));
        _log.Info("[Settings] Added BLF entry: " + entry.Extension);
    }

    public void UpdateBLFEntry(BLFEntry entry)
    {
        var idx = BlfEntries.FindIndex(e => e.Id == entry.Id);
        if (idx >= 0)
        {
            BlfEntries[idx] = entry;
            SaveBLFEntries();
            OnPropertyChanged(nameof(BlfEntries));
            _log.Info(" [Settings] Updated BLF entry: " + entry.Extension);
        }
    }

    public void DeleteBLFEntry(BLFEntry entry)
    {
        BlfEntries.RemoveAll(e => e.Id == entry.Id);
        SaveBLFEntries();
        OnPropertyChanged(nameof(BlfEntries));
        _log.Info(" [Settings] Deleted BLF entry: " + entry.Extension);
    }

    /// <summary>
    /// Both indexes must be valid before the move, or nothing happens. toIndex is applied after
    /// removal. For example, moving index 0 to 2 in [a,b,c] gives [b,c,a].
    /// </summary>
    public void MoveBLFEntry(int fromIndex, int toIndex)
    {
        if (fromIndex < 0 || fromIndex >= BlfEntries.Count || toIndex < 0 || toIndex >= BlfEntries.Count)
            return;
        var item = BlfEntries[fromIndex];
        BlfEntries.RemoveAt(fromIndex);
        BlfEntries.Insert(toIndex, item);
        SaveBLFEntries();
        OnPropertyChanged(nameof(BlfEntries));
    }

    // ── Settings ────────────────────────────────────────────────────

    public void LoadSettings()
    {
        _log.Info("[Settings] loadSettings() called");
        // With no file, every setting keeps its current value, which at startup is the default
        // from the field initializers.
        if (!File.Exists(_settingsPath))
        {
            _log.Warning(" [Settings] Could not load settings from file");
            return;
        }

        try
        {
            var json = File.ReadAllText(_settingsPath);
            var all = JsonSerializer.Deserialize<AllSettings>(json, JsonOptions);
            // A JSON null also leaves the current values untouched.
            if (all == null) return;

            _log.Info("[Settings] Loaded settings from file");
            FeatureCodes = all.FeatureCodes;
            AmiSettings = all.AmiSettings;
            // A file that has no pbxConnectionMode value infers AMI from the AMI settings being
            // enabled. Otherwise the current mode stays.
            if (all.PbxConnectionMode.HasValue)
                PbxConnectionMode = all.PbxConnectionMode.Value;
            else if (all.AmiSettings.Enabled)
                PbxConnectionMode = PBXConnectionMode.AMI;
            CallPopupSettings = all.CallPopupSettings;
            NetworkSettings = all.NetworkSettings;
            // The rewrite to 0 happens only in memory here. It reaches settings.json at the next
            // SaveSettings.
            if (NetworkSettings.LocalSipPort == 5060)
            {
                _log.Info("[Settings] Migrating LocalSipPort 5060 → 0 (ephemeral, scanner-mitigation)");
                NetworkSettings.LocalSipPort = 0;
            }
            AudioSettings = all.AudioSettings;
            UiSettings = all.UiSettings;
            // These three are nullable in AllSettings, so files without them fall back to empty
            // lists or defaults.
            DialRules = all.DialRules ?? [];
            BlockedNumbers = all.BlockedNumbers ?? [];
            PortKnockingSettings = all.PortKnockingSettings ?? new();
            _log.Info($"[Settings] Loaded {DialRules.Count} dial rules, pbxMode={PbxConnectionMode}, " +
                     $"audio: input='{AudioSettings.InputDevice}' output='{AudioSettings.OutputDevice}'");
        }
        catch (Exception ex)
        {
            _log.Error("[Settings] Failed to load settings: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds a snapshot of the current property objects. Dial rules, blocked numbers and port
    /// knocking are all saved through this one file.
    /// </summary>
    public void SaveSettings()
    {
        _log.Info($"[Settings] saveSettings() called - audio: input='{AudioSettings.InputDevice}' output='{AudioSettings.OutputDevice}'");
        var all = new AllSettings
        {
            FeatureCodes = FeatureCodes,
            AmiSettings = AmiSettings,
            PbxConnectionMode = PbxConnectionMode,
            CallPopupSettings = CallPopupSettings,
            NetworkSettings = NetworkSettings,
            AudioSettings = AudioSettings,
            UiSettings = UiSettings,
            DialRules = DialRules,
            BlockedNumbers = BlockedNumbers,
            PortKnockingSettings = PortKnockingSettings
        };

        try
        {
            var json = JsonSerializer.Serialize(all, JsonOptions);
            // Same temp-then-move pattern as the BLF save, so a failed write keeps the old
            // settings.json.
            var tmp = _settingsPath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, _settingsPath, overwrite: true);
            _log.Info($"[Settings] Saved settings to file: audio input='{AudioSettings.InputDevice}' output='{AudioSettings.OutputDevice}'");
        }
        catch (Exception ex)
        {
            _log.Error("[Settings] Failed to save settings: " + ex.Message);
        }
    }

    // ── Integrations ────────────────────────────────────────────────

    public void LoadIntegrations()
    {
        // Same order as accounts: the secure copy wins and a leftover plain file is removed,
        // ignoring delete errors.
        var secure = _encryption.LoadSecure<List<IntegrationConfig>>("integrations");
        if (secure != null)
        {
            Integrations = secure;
            _log.Info($"Loaded {Integrations.Count} integrations from secure storage");
            var legacy = Path.Combine(_appDataDir, "integrations.json");
            if (File.Exists(legacy)) { try { File.Delete(legacy); } catch { } }
            return;
        }

        var path = Path.Combine(_appDataDir, "integrations.json");
        if (File.Exists(path))
        {
            try
            {
                var json = File.ReadAllText(path);
                var list = JsonSerializer.Deserialize<List<IntegrationConfig>>(json, JsonOptions);
                if (list != null)
                {
                    Integrations = list;
                    _log.Warning($" Migrating {Integrations.Count} integrations to encrypted storage");
                    // As with accounts, the plain file stays until the encrypted copy is saved.
                    if (!SaveIntegrations()) return;
                    File.Delete(path);
                    return;
                }
            }
            catch { }
        }
        Integrations = [];
    }

    /// <summary>
    /// Returns false on failure without logging. LoadIntegrations relies on the result to keep the
    /// plain file.
    /// </summary>
    public bool SaveIntegrations()
    {
        if (_encryption.SaveSecure(Integrations, "integrations"))
        {
            _log.Info("Integrations saved securely");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Like the other Add methods, the list is changed in place, so OnPropertyChanged is raised by
    /// hand.
    /// </summary>
    public void AddIntegration(IntegrationConfig integration)
    {
        Integrations.Add(integration);
        SaveIntegrations();
        OnPropertyChanged(nameof(Integrations));
    }

    public void UpdateIntegration(IntegrationConfig integration)
    {
        var idx = Integrations.FindIndex(i => i.Id == integration.Id);
        if (idx >= 0)
        {
            Integrations[idx] = integration;
            SaveIntegrations();
            OnPropertyChanged(nameof(Integrations));
        }
    }

    public void DeleteIntegration(IntegrationConfig integration)
    {
        Integrations.RemoveAll(i => i.Id == integration.Id);
        SaveIntegrations();
        OnPropertyChanged(nameof(Integrations));
    }

    // ── Export / Import ─────────────────────────────────────────────

    public byte[]? ExportSettings()
    {
        try
        {
            var export = new ExportData
            {
                Accounts = Accounts,
                BlfEntries = BlfEntries,
                Settings = new AllSettings
                {
                    FeatureCodes = FeatureCodes,
                    AmiSettings = AmiSettings,
                    PbxConnectionMode = PbxConnectionMode,
                    CallPopupSettings = CallPopupSettings,
                    NetworkSettings = NetworkSettings,
                    AudioSettings = AudioSettings,
                    UiSettings = UiSettings,
                    DialRules = DialRules
                },
                Integrations = Integrations
            };

            // Uses its own options with camelCase names and indentation, matching what JsonOptions
            // writes, so ImportSettings can read the result back.
            var json = JsonSerializer.Serialize(export, new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
            return Encoding.UTF8.GetBytes(json);
        }
        catch (Exception ex)
        {
            _log.Error("Export failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// A JSON null throws InvalidDataException. Malformed JSON throws from the serializer itself.
    /// In both cases nothing has been assigned yet, so the current state is left as it was.
    /// </summary>
    public void ImportSettings(byte[] data)
    {
        var json = Encoding.UTF8.GetString(data);
        var export = JsonSerializer.Deserialize<ExportData>(json, JsonOptions)
                     ?? throw new InvalidDataException("Invalid settings data");

        // Import replaces accounts, BLF keys, integrations, dial rules and most settings
        // wholesale, then SaveAll persists them. Blocked numbers and port knocking are not in the
        // export, so the current values survive and are re-saved as they are.
        Accounts = export.Accounts;
        BlfEntries = export.BlfEntries;
        FeatureCodes = export.Settings.FeatureCodes;
        AmiSettings = export.Settings.AmiSettings;
        // Unlike LoadSettings, a missing mode resolves to Disabled when AMI is off, instead of
        // keeping the current mode.
        PbxConnectionMode = export.Settings.PbxConnectionMode
                            ?? (export.Settings.AmiSettings.Enabled ? PBXConnectionMode.AMI : PBXConnectionMode.Disabled);
        CallPopupSettings = export.Settings.CallPopupSettings;
        NetworkSettings = export.Settings.NetworkSettings;
        AudioSettings = export.Settings.AudioSettings;
        UiSettings = export.Settings.UiSettings;
        // A missing dialRules section keeps the current rules and does not clear them.
        DialRules = export.Settings.DialRules ?? DialRules;
        Integrations = export.Integrations;
        SaveAll();
    }

    // ── Call History ────────────────────────────────────────────────

    public void LoadHistory()
    {
        // A missing file leaves the current list, which is empty at startup.
        if (!File.Exists(_historyPath)) return;
        try
        {
            var json = File.ReadAllText(_historyPath);
            var history = JsonSerializer.Deserialize<List<CallHistoryEntry>>(json, JsonOptions);
            // Unlike BLF loading, a JSON null or a parse failure keeps the existing history and
            // does not clear it.
            if (history != null) CallHistory = history;
        }
        catch (Exception ex)
        {
            _log.Error("[Settings] Failed to load history: " + ex.Message);
        }
    }

    public void SaveHistory()
    {
        try
        {
            var json = JsonSerializer.Serialize(CallHistory, JsonOptions);
            var tmp = _historyPath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, _historyPath, overwrite: true);
        }
        catch (Exception ex)
        {
            _log.Error("[Settings] Failed to save history: " + ex.Message);
        }
    }

    /// <summary>
    /// Newest entries go to the front. When the count passes 500, only the first 500 are kept, so
    /// the oldest entry is dropped. For example, inserting into 500 entries gives 501, and entry
    /// 501 is cut.
    /// </summary>
    public void AddToHistory(CallHistoryEntry entry)
    {
        // Inserting at index 0 mutates the list, so the OnPropertyChanged below covers the case
        // where no trim happened.
        CallHistory.Insert(0, entry);
        if (CallHistory.Count > 500)
            CallHistory = CallHistory.Take(500).ToList();
        SaveHistory();
        OnPropertyChanged(nameof(CallHistory));
    }

    public void ClearHistory()
    {
        CallHistory.Clear();
        SaveHistory();
        OnPropertyChanged(nameof(CallHistory));
    }

    public void LoadSMSWapiSettings()
    {
        // A null result from secure storage, whether because nothing was saved or because it could
        // not be read, leads to default settings.
        var secure = _encryption.LoadSecure<SMSWapiSettings>("smsWapiSettings");
        if (secure != null)
        {
            SmsWapiSettings = secure;
            _log.Info($"[SMSWapi] Loaded SMS settings from secure storage (enabled={secure.Enabled})");
        }
        else
        {
            SmsWapiSettings = new();
            _log.Info("ℹ [SMSWapi] No saved SMS settings found — using defaults");
        }
    }

    public void SaveSMSWapiSettings()
    {
        if (_encryption.SaveSecure(SmsWapiSettings, "smsWapiSettings"))
        {
            _log.Info("[SMSWapi] SMS settings saved securely");
        }
        else
        {
            _log.Error("[SMSWapi] Failed to save SMS settings");
        }
    }

    // ── Dial Rules ──────────────────────────────────────────────────

    /// <summary>
    /// Applies all enabled dial rules in priority order to the raw number.
    /// Returns the final transformed number.
    /// </summary>
    public string ApplyDialRules(string number)
    {
        // OrderBy is stable, so rules with equal priority run in list order. Rules are chained:
        // each one sees the previous rule's output. For example, if rule A (priority 0) turns
        // "555" into "9555", rule B (priority 1) gets "9555". A null from Apply means the rule did
        // not match, and the number passes on unchanged.
        var enabled = DialRules.Where(r => r.Enabled).OrderBy(r => r.Priority).ToList();
        var result = number;

        foreach (var rule in enabled)
        {
            var transformed = rule.Apply(result);
            if (transformed != null)
            {
                _log.Debug($"Dial rule '{rule.Name}' matched: '{result}' -> '{transformed}'");
                result = transformed;
            }
        }

        return result;
    }

    /// <summary>
    /// Dial rules live in settings.json, so each change saves all general settings.
    /// </summary>
    public void AddDialRule(DialRule rule)
    {
        DialRules.Add(rule);
        SaveSettings();
        OnPropertyChanged(nameof(DialRules));
    }

    public void RemoveDialRule(Guid id)
    {
        DialRules.RemoveAll(r => r.Id == id);
        SaveSettings();
        OnPropertyChanged(nameof(DialRules));
    }

    public void UpdateDialRule(DialRule rule)
    {
        var idx = DialRules.FindIndex(r => r.Id == rule.Id);
        if (idx >= 0)
        {
            DialRules[idx] = rule;
            SaveSettings();
            OnPropertyChanged(nameof(DialRules));
        }
    }

    /// <summary>
    /// After the move, every rule's Priority is reset to its new index, so ApplyDialRules runs them
    /// in the order shown in the list.
    /// </summary>
    public void MoveDialRules(int fromIndex, int toIndex)
    {
        if (fromIndex < 0 || fromIndex >= DialRules.Count || toIndex < 0 || toIndex >= DialRules.Count)
            return;
        var item = DialRules[fromIndex];
        DialRules.RemoveAt(fromIndex);
        DialRules.Insert(toIndex, item);
        for (int i = 0; i < DialRules.Count; i++)
            DialRules[i].Priority = i;
        SaveSettings();
        OnPropertyChanged(nameof(DialRules));
    }

    // ── Private export/settings classes ─────────────────────────────

    private class AllSettings
    {
        public FeatureCodes FeatureCodes { get; set; } = new();
        public AMISettings AmiSettings { get; set; } = new();
        public PBXConnectionMode? PbxConnectionMode { get; set; }
        public CallPopupSettings CallPopupSettings { get; set; } = new();
        public NetworkSettings NetworkSettings { get; set; } = new();
        public AudioSettings AudioSettings { get; set; } = new();
        public UISettings UiSettings { get; set; } = new();
        public List<DialRule>? DialRules { get; set; }
        public List<BlockedNumber>? BlockedNumbers { get; set; }
        public PortKnockingSettings? PortKnockingSettings { get; set; }
    }

    /// <summary>
    /// Top-level shape of an export. Its initializers give empty lists and default settings for
    /// sections that the JSON leaves out.
    /// </summary>
    private class ExportData
    {
        public List<SIPAccount> Accounts { get; set; } = [];
        public List<BLFEntry> BlfEntries { get; set; } = [];
        public AllSettings Settings { get; set; } = new();
        public List<IntegrationConfig> Integrations { get; set; } = [];
    }
}
