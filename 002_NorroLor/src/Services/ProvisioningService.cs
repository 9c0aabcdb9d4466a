/*
 * Provisions this SIP client against a remote provisioning API over HTTP and keeps a persistent
 * WebSocket to the agent service for live call events. Every HTTP call (extension listing,
 * configure, heartbeat, status, deprovision) goes through ApiRequestAsync, which turns error
 * statuses and unreadable bodies into ProvisioningAPIException. A successful configure writes the
 * SIP account, CRM integration, messaging, AMI and popup settings into SettingsService and stores
 * the sessions encrypted under one key. CurrentConfig is the shared state: its sessions supply the
 * WebSocket auth token and drive the 5-minute HTTP heartbeat and the 15-minute /status recovery
 * poll, and removing the last session tears all of these down. The socket goes through connect,
 * auth frame, a 10-second auth timeout and a receive loop that dispatches messages to events, then
 * reconnects with exponential backoff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NorroLor.Helpers;
using NorroLor.Models;

namespace NorroLor.Services;

/// <summary>
/// PBXTools Auto-Provisioning Service.
/// Handles HTTP provisioning (configure, heartbeat, deprovision) and
/// persistent WebSocket connection to the agent WS for real-time call events.
/// </summary>
public class ProvisioningService : ObservableObject, IDisposable
{
    // ─── Constants ───
    internal static string ServerBaseURL = "https://provisioning.example";
    /// <summary>
    /// Joined to ServerBaseURL and an endpoint such as "/configure" to build every request URL in
    /// ApiRequestAsync.
    /// </summary>
    private const string ProvisioningBase = "/api/provisioning";
    /// <summary>
    /// The single EncryptionService key that holds the whole ProvisioningConfig, so all sessions
    /// are saved, loaded and deleted together.
    /// </summary>
    private const string StorageKey = "bp_provisioning_session";

    // ─── Dependencies ───
    private readonly LogService _log;
    private readonly SettingsService _settings;
    private readonly LicenseService _license;
    private readonly SIPService _sip;
    private readonly FeatureGateService _featureGate;
    private readonly EncryptionService _encryption;
    /// <summary>
    /// This and the three optional services below are used only by the nuclear wipe, and each of
    /// those steps is skipped when its service is null.
    /// </summary>
    private readonly CommandHookService? _commandHook;
    private readonly LabelMappingService? _labelMapping;
    private readonly ContactsService? _contacts;
    private readonly SMSWapiService? _smsWapi;

    // ─── State ───
    private bool _isProvisioned;
    /// <summary>
    /// Holds every provisioned session plus the shared WS URL, server id and name, and locked
    /// settings; null means nothing is provisioned, and both local deprovision paths set it back to
    /// null.
    /// </summary>
    private ProvisioningConfig? _currentConfig;
    private ProvisioningWSStatus _wsStatus = ProvisioningWSStatus.Disconnected;
    private bool _agentOnline;
    private bool _showReprovisionBanner;

    /// <summary>
    /// Set from the stored session count at load, true after startup or a successful configure, and
    /// false once the last session is removed.
    /// </summary>
    public bool IsProvisioned { get => _isProvisioned; set => SetProperty(ref _isProvisioned, value); }
    /// <summary>
    /// Whether WebSocket has valid config to connect (server URL + session tokens).
    /// Does NOT check _isProvisioned, so it works during the startup gap.
    /// </summary>
    private bool HasWSConfig =>
        CurrentConfig is { WsUrl.Length: > 0 } &&
        CurrentConfig.Sessions.Count > 0;

    public ProvisioningConfig? CurrentConfig { get => _currentConfig; set => SetProperty(ref _currentConfig, value); }
    /// <summary>
    /// WsStatusChanged fires only when SetProperty reports an actual change, so assigning
    /// Disconnected several times in a row raises it once.
    /// </summary>
    public ProvisioningWSStatus WsStatus { get => _wsStatus; set { if (SetProperty(ref _wsStatus, value)) WsStatusChanged?.Invoke(this, value); } }
    /// <summary>
    /// Updated by auth_ok, agent_status and a successful /status probe; together with WsStatus it
    /// picks the WsStatusIcon colour.
    /// </summary>
    public bool AgentOnline { get => _agentOnline; set => SetProperty(ref _agentOnline, value); }
    /// <summary>
    /// When true, the UI should show the re-provisioned banner (set on force_deprovision).
    /// </summary>
    public bool ShowReprovisionBanner { get => _showReprovisionBanner; set => SetProperty(ref _showReprovisionBanner, value); }

    // ─── Events ───
    public event EventHandler? StateChanged;
    public event EventHandler<ProvisioningWSStatus>? WsStatusChanged;
    /// <summary>
    /// Emitted when agent sends an incoming_call message via WS.
    /// </summary>
    public event EventHandler<Dictionary<string, object?>>? IncomingCallFromWS;
    /// <summary>
    /// Like IncomingCallFromWS, these carry only the message's inner "data" object and are raised
    /// only when that is a JSON object.
    /// </summary>
    public event EventHandler<Dictionary<string, object?>>? CallUpdateFromWS;
    public event EventHandler<Dictionary<string, object?>>? CallEndFromWS;
    /// <summary>
    /// Raised only after HandleConfigureSuccess has applied and stored a successful configure.
    /// </summary>
    public event EventHandler? ConfigureCompleted;
    /// <summary>
    /// Carries the Id of the SIP account that a configure with a "sip" block has just made the
    /// default.
    /// </summary>
    public event EventHandler<Guid>? ActiveExtensionChanged;
    /// <summary>
    /// Raised after each per-extension deprovision, whether or not the server was reached, and
    /// after a local wipe.
    /// </summary>
    public event EventHandler? DeprovisionCompleted;
    /// <summary>
    /// Passes the same settings object that was just saved, so listeners see the merged values.
    /// </summary>
    public event EventHandler<SMSWapiSettings>? MessagingProvisioned;

    // ─── Extensions List (observable for UI picker) ───
    private List<ProvisioningExtension> _availableExtensions = new();
    /// <summary>
    /// Replaced with a new list only when an /extensions reply contains an "extensions" array;
    /// otherwise the previous list stays.
    /// </summary>
    public List<ProvisioningExtension> AvailableExtensions { get => _availableExtensions; set => SetProperty(ref _availableExtensions, value); }

    private string? _serverName;
    /// <summary>
    /// Server name from the last /extensions reply; CurrentConfig.ServerName is set separately by
    /// configure.
    /// </summary>
    public string? ServerName { get => _serverName; set => SetProperty(ref _serverName, value); }

    private bool _isLoadingExtensions;
    /// <summary>
    /// True while ListExtensionsAsync is running; it is reset after success and after either catch
    /// block.
    /// </summary>
    public bool IsLoadingExtensions { get => _isLoadingExtensions; set => SetProperty(ref _isLoadingExtensions, value); }

    private string? _extensionsError;
    /// <summary>
    /// User-facing text from ProvisioningErrorMessage or the fixed connection-error text; cleared
    /// when each listing starts.
    /// </summary>
    public string? ExtensionsError { get => _extensionsError; set => SetProperty(ref _extensionsError, value); }

    private bool _isConfiguring;
    /// <summary>
    /// True for the duration of ConfigureAsync; every return path sets it back to false.
    /// </summary>
    public bool IsConfiguring { get => _isConfiguring; set => SetProperty(ref _isConfiguring, value); }

    private string? _configureError;
    /// <summary>
    /// Cleared when a configure starts; set on a missing license key, a non-success reply or an
    /// exception.
    /// </summary>
    public string? ConfigureError { get => _configureError; set => SetProperty(ref _configureError, value); }

    /// <summary>
    /// Get the list of all provisioned sessions.
    /// </summary>
    public List<ProvisionedSession> ProvisionedSessions => CurrentConfig?.ActiveSessions ?? new();

    // ─── Heartbeat ───
    private System.Timers.Timer? _heartbeatTimer;
    /// <summary>
    /// 300000 ms is 300 s between HTTP heartbeat rounds; the timer repeats until StopHeartbeatTimer
    /// disposes it.
    /// </summary>
    private const double HeartbeatIntervalMs = 300000; // 5 min

    // ─── WS ───
    private ClientWebSocket? _wsClient;
    /// <summary>
    /// Cancels the connect and receive loop of the current socket; ConnectWebSocket creates a new
    /// one each time and DisconnectWebSocket cancels and disposes it.
    /// </summary>
    private CancellationTokenSource? _wsCts;
    /// <summary>
    /// Set only by HandleAuthOk; the auth-timeout task reads it after 10 s to decide whether to
    /// close the socket.
    /// </summary>
    private bool _wsAuthenticated;
    private CancellationTokenSource? _wsAuthTimeoutCts;
    private System.Timers.Timer? _wsHeartbeatTimer;
    /// <summary>
    /// Cancels a pending delayed reconnect, so a later schedule or a disconnect replaces it.
    /// </summary>
    private CancellationTokenSource? _wsReconnectCts;
    /// <summary>
    /// Reconnects since the last auth_ok or re-arm; above 10 the delay jumps to 300 s.
    /// </summary>
    private int _wsReconnectAttempts;

    /// <summary>Server-supplied WS tuning values</summary>
    private double _wsReconnectDelay = 5;
    /// <summary>
    /// All values are seconds. _wsReconnectDelay is the current backoff, doubled per attempt up to
    /// _wsMaxReconnectDelay, and _wsInitialReconnectDelay is what it resets to;
    /// _wsHeartbeatInterval sets the WS heartbeat timer. An auth_ok config block overwrites all
    /// four.
    /// </summary>
    private double _wsInitialReconnectDelay = 5;
    private double _wsMaxReconnectDelay = 60;
    private double _wsHeartbeatInterval = 60;

    // ─── HTTP Client ───
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Makes a second Dispose call do nothing.
    /// </summary>
    private bool _disposed;

    // ─── Constructor ───

    public ProvisioningService(LogService log, SettingsService settings, LicenseService license, SIPService sip, FeatureGateService featureGate, EncryptionService encryption, CommandHookService? commandHook = null, LabelMappingService? labelMapping = null, ContactsService? contacts = null, SMSWapiService? smsWapi = null)
    {
        _log = log;
        _settings = settings;
        _license = license;
        _sip = sip;
        _featureGate = featureGate;
        _encryption = encryption;
        _commandHook = commandHook;
        _labelMapping = labelMapping;
        _contacts = contacts;
        _smsWapi = smsWapi;

        // An expired 30-second timeout shows up in ApiRequestAsync as TaskCanceledException and is
        // reported as a TIMEOUT error.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        _httpClient.DefaultRequestHeaders.Accept.Add(
            new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

        // Loading here makes CurrentConfig and IsProvisioned available at once, but no timer or
        // socket starts until StartupCheckAsync or a configure.
        LoadFromStorage();
    }

    // ─── Storage (encrypted) ───

    private void LoadFromStorage()
    {
        // When nothing is stored (null), the service stays unprovisioned; otherwise IsProvisioned
        // follows the stored session count.
        var config = _encryption.LoadSecure<ProvisioningConfig>(StorageKey);
        if (config != null)
        {
            CurrentConfig = config;
            IsProvisioned = config.Sessions.Count > 0;
            var names = string.Join(", ", config.ActiveSessions.Select(s => s.SipExtension));
            _log.Info($"[Prov] Loaded {config.ActiveSessions.Count} session(s): {names}");
        }
    }

    /// <summary>
    /// Does nothing while CurrentConfig is null; paths that empty the config call ClearStorage
    /// instead.
    /// </summary>
    private void SaveToStorage()
    {
        if (CurrentConfig != null)
        {
            _encryption.SaveSecure(CurrentConfig, StorageKey);
        }
    }

    /// <summary>
    /// Removes the encrypted entry so the next launch loads no sessions.
    /// </summary>
    private void ClearStorage()
    {
        _encryption.DeleteData(StorageKey);
    }

    // ─── Startup ───

    /// <summary>
    /// Called at app startup. Activates the stored sessions and triggers the WebSocket
    /// connection based on stored config, without probing /status.
    /// </summary>
    public async Task StartupCheckAsync()
    {
        // With no stored sessions nothing starts, so WS and heartbeat stay off until a configure.
        if (CurrentConfig == null || !CurrentConfig.Sessions.Any())
        {
            _log.Info("[Prov] No stored sessions — skipping startup check");
            return;
        }

        _log.Info($"[Prov] Startup: using {CurrentConfig.Sessions.Count} stored session(s) — WS is independent of server provisioning state");

        // Activate all sessions
        foreach (var session in CurrentConfig.Sessions)
        {
            // Every stored session is marked active without asking the server; the server's view
            // is checked only later by the heartbeat.
            session.IsActive = true;

            // Startup diagnostic: if session has ProvisionedAccountId, verify the SIPAccount
            // still exists in settings. If the user manually deleted it, we should surface
            // this clearly in logs instead of silently failing SIP registration.
            if (session.ProvisionedAccountId is { } accId)
            {
                // Only a warning is logged here: the session is kept even when its SIP account is
                // gone.
                var accountExists = _settings.Accounts.Any(a => a.Id == accId);
                if (!accountExists)
                {
                    _log.Warning($"[Prov] Startup: session for ext. {session.SipExtension} points to a SIPAccount " +
                                 $"(id={accId}) that no longer exists in settings — the user likely deleted it. " +
                                 $"SIP will not register until you re-provision this extension.");
                }
            }
        }

        // The sessions are persisted with their active flag, then the heartbeat and WebSocket
        // start; ConnectWebSocket returns quietly if the stored WS URL is empty or invalid.
        IsProvisioned = true;
        SaveToStorage();
        StartHeartbeatTimer();
        ConnectWebSocket();

        // Ensure PBXConnectionMode is Agent when device is provisioned
        if (_settings.PbxConnectionMode != PBXConnectionMode.Agent)
        {
            // Startup repairs a connection mode that drifted away from Agent and persists the
            // change.
            _log.Info($"[Prov] Fixing PbxConnectionMode: was '{_settings.PbxConnectionMode}' → setting to 'Agent' (device is provisioned)");
            _settings.PbxConnectionMode = PBXConnectionMode.Agent;
            _settings.SaveSettings();
        }

        StateChanged?.Invoke(this, EventArgs.Empty);
        // Awaits an already completed task, so the method finishes synchronously; only the WS
        // connect continues on a background task.
        await Task.CompletedTask;
    }

    // ─── List Extensions ───

    public async Task ListExtensionsAsync()
    {
        // Without a license key nothing is sent and the loading and error properties are left as
        // they were.
        var licenseKey = _license.LicenseKey;
        if (string.IsNullOrEmpty(licenseKey))
        {
            _log.Warning("[Prov] ListExtensions skipped — license key not available");
            return;
        }

        IsLoadingExtensions = true;
        ExtensionsError = null;
        var mid = MachineIdHelper.GetMachineId();

        var body = new Dictionary<string, object?>
        {
            ["license_key"] = licenseKey,
            ["machine_id"] = mid
        };

        try
        {
            // Error statuses arrive as ProvisioningAPIException rather than as a reply dictionary.
            var response = await ApiRequestAsync("/extensions", body);
            if (response.TryGetValue("extensions", out var extObj) && extObj is JsonElement elem && elem.ValueKind == JsonValueKind.Array)
            {
                var list = new List<ProvisioningExtension>();
                foreach (var item in elem.EnumerateArray())
                {
                    // Each array item becomes a name-to-JsonElement dictionary; items that
                    // FromDictionary rejects with null are dropped.
                    var dict = JsonElementToDictionary(item);
                    var ext = ProvisioningExtension.FromDictionary(dict);
                    if (ext != null) list.Add(ext);
                }
                AvailableExtensions = list;
            }
            if (response.TryGetValue("server_name", out var sName) && sName is JsonElement sElem)
            {
                ServerName = sElem.GetString();
            }
            _log.Info($"[Prov] Listed {AvailableExtensions.Count} extensions");
        }
        catch (ProvisioningAPIException ex)
        {
            // Known server codes map to fixed text; any other code shows the server's own message.
            ExtensionsError = ProvisioningErrorMessage(ex.Code, ex.Message);
            _log.Error($"[Prov] List extensions error: {ex.Message}");
        }
        catch (Exception ex)
        {
            // Timeouts and HttpRequestException from the POST are already wrapped by
            // ApiRequestAsync and land in the branch above; this branch takes anything else.
            ExtensionsError = "Connection error. Check your internet connection.";
            _log.Error($"[Prov] List extensions network error: {ex.Message}");
        }

        // Reached after success and after both catch blocks.
        IsLoadingExtensions = false;
    }

    // ─── Configure (PROVISION) ───

    public async Task<bool> ConfigureAsync(string sipExtension)
    {
        // Fails before any request when no license key is active, with a user-facing error.
        var licenseKey = _license.LicenseKey;
        if (string.IsNullOrEmpty(licenseKey))
        {
            _log.Error("[Prov] ConfigureAsync failed — license key not available");
            ConfigureError = "License key not available. Please activate your license first.";
            return false;
        }

        IsConfiguring = true;
        ConfigureError = null;
        var mid = MachineIdHelper.GetMachineId();
        var appVersion = VersionHelper.AppVersion;

        // The extension sent here is the one the server provisions and the one
        // HandleConfigureSuccess records.
        var body = new Dictionary<string, object?>
        {
            ["license_key"] = licenseKey,
            ["machine_id"] = mid,
            ["platform"] = "windows",
            ["app_version"] = appVersion,
            ["sip_extension"] = sipExtension
        };

        try
        {
            var response = await ApiRequestAsync("/configure", body);

            // Only a literal JSON true counts; a string "true" or a number is handled as failure.
            if (response.TryGetValue("success", out var sObj) && sObj is JsonElement sElem
                && sElem.ValueKind == JsonValueKind.True)
            {
                // Settings are applied before IsConfiguring is cleared and ConfigureCompleted
                // fires, so listeners see the new config.
                HandleConfigureSuccess(response, sipExtension);
                IsConfiguring = false;
                ConfigureCompleted?.Invoke(this, EventArgs.Empty);
                return true;
            }
            else
            {
                // Non-success but no exception
                ConfigureError = GetStringFromResponse(response, "message") ?? "Configuration failed.";
                IsConfiguring = false;
                return false;
            }
        }
        catch (ProvisioningAPIException ex)
        {
            // The server's code picks the message shown in the UI, e.g. EXTENSION_IN_USE gives the
            // fixed "already in use" text.
            ConfigureError = ProvisioningErrorMessage(ex.Code, ex.Message);
            _log.Error($"[Prov] Configure error: {ex.Message}");
            IsConfiguring = false;
            return false;
        }
        catch (Exception ex)
        {
            // Also reached if HandleConfigureSuccess throws, since it runs inside this try.
            ConfigureError = "Connection error. Check your internet connection.";
            _log.Error($"[Prov] Configure network error: {ex.Message}");
            IsConfiguring = false;
            return false;
        }
    }

    /// <summary>
    /// Turns a successful /configure reply into local state: SIP account, merged
    /// ProvisioningConfig, optional CRM, messaging, AMI and popup settings, then Agent mode,
    /// storage, heartbeat and a fresh WebSocket. Each nested block is null when absent and its step
    /// is skipped.
    /// </summary>
    private void HandleConfigureSuccess(Dictionary<string, object?> response, string sipExtension)
    {
        // Store the newly active provisioned account ID
        Guid? newlyActivatedAccountId = null;

        // Extract session
        var sessionToken = GetStringFromResponse(response, "session_token") ?? "";
        // A missing session token is stored as "" and sent as-is in later heartbeats and WS auth.
        var provisionedAt = GetStringFromResponse(response, "provisioned_at");

        // If "provisioning" is missing, all sub-blocks are null because the helpers accept a null
        // parent; the session, Agent mode and WS restart still happen.
        var provisioning = GetDictFromResponse(response, "provisioning");
        var sip = GetDictFromResponse(provisioning, "sip");
        var ami = GetDictFromResponse(provisioning, "ami");
        var agentWs = GetDictFromResponse(provisioning, "agent_ws");
        var odoo = GetDictFromResponse(provisioning, "odoo");
        var messaging = GetDictFromResponse(provisioning, "messaging");
        var popupConfig = GetDictFromResponse(provisioning, "popup_config");
        var lockedSettings = GetStringArrayFromResponse(provisioning, "locked_settings");

        // The WS URL falls back to the license's value and then a built-in default, so after any
        // configure HasWSConfig has a non-empty URL. server_id becomes 0 when absent or not a
        // 32-bit integer.
        var wsUrl = GetStringFromDict(agentWs, "url") ?? _license.ProvisioningWsUrl ?? "wss://provisioning.example/ws/phone";
        var serverId = GetIntFromDict(agentWs, "server_id") ?? 0;
        var serverName = GetStringFromResponse(response, "server_name");

        // Parse DateTime from provisioned_at
        var provisionedDate = DateTime.UtcNow;
        // RoundtripKind keeps an explicit offset or UTC marker; a missing or unparsable value
        // leaves the current UTC time. ConnectWebSocket later picks the session with the latest
        // ProvisionedAt.
        if (!string.IsNullOrEmpty(provisionedAt) && DateTime.TryParse(provisionedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsedDate))
        {
            provisionedDate = parsedDate;
        }

        var session = new ProvisionedSession
        {
            SessionToken = sessionToken,
            SipExtension = sipExtension,
            ProvisionedAt = provisionedDate,
            IsActive = true
        };

        // Apply SIP account
        if (sip != null && sip.Count > 0)
        {
            // Defaults are port 5060, UDP and the extension as username; a port such as 5060.5
            // fails TryGetInt32 and also falls back to 5060.
            var domain = GetStringFromDict(sip, "domain") ?? "";
            var port = GetIntFromDict(sip, "port") ?? 5060;
            // E.g. "tls" becomes "TLS" and parses case-insensitively; an unrecognised name falls
            // back to UDP.
            var transportStr = (GetStringFromDict(sip, "transport") ?? "udp").ToUpperInvariant();
            var transport = System.Enum.TryParse<TransportType>(transportStr, true, out var t) ? t : TransportType.UDP;
            var username = GetStringFromDict(sip, "username") ?? sipExtension;
            var password = GetStringFromDict(sip, "password") ?? "";
            var displayName = GetStringFromDict(sip, "display_name") ?? "";
            var authUsername = GetStringFromDict(sip, "auth_username") ?? "";
            // This "Provisioned (ext)" form is what RemoveProvisionedAccount's name fallback looks
            // for, so that fallback only finds accounts created without a display name.
            var accountName = string.IsNullOrEmpty(displayName) ? $"Provisioned ({sipExtension})" : displayName;

            // The session's display name falls back to the extension itself.
            session.DisplayName = string.IsNullOrEmpty(displayName) ? sipExtension : displayName;

            // Clean up previous account for this session
            var prevSession = CurrentConfig?.Sessions.FirstOrDefault(s => s.SipExtension == sipExtension);
            // Removing an owned account from an earlier configure of this extension first means
            // the match below normally creates a fresh account; a reused user account is left in
            // place and matched again.
            if (prevSession != null)
            {
                RemoveProvisionedAccount(prevSession);
            }

            // Reuse an existing account when it already matches.
            var existingMatch = _settings.Accounts.FirstOrDefault(a =>
                a.Username == username &&
                string.Equals(a.Domain, domain, StringComparison.OrdinalIgnoreCase) &&
                a.Port == port &&
                a.Transport == transport);

            // A match needs the same username, the same domain ignoring case, port and transport;
            // password and name are not compared.
            SIPAccount account;
            if (existingMatch != null)
            {
                // Sync password if the server rotated it.
                if (!string.IsNullOrEmpty(password) && existingMatch.Password != password)
                {
                    // Only a non-empty password from the server overwrites the stored one.
                    existingMatch.Password = password;
                    _settings.SaveAccounts();
                    _log.Info($"[Prov] Updated SIP password for ext. {sipExtension}");
                }
                if (!existingMatch.IsProvisioned || existingMatch.Port != port || existingMatch.Transport != transport)
                {
                    // Marks the matched account as provisioned and saves.
                    existingMatch.IsProvisioned = true;
                    existingMatch.Port = port;
                    existingMatch.Transport = transport;
                    _settings.SaveAccounts();
                }
                account = existingMatch;
                session.ProvisionedAccountId = existingMatch.Id;
                // OwnsProvisionedAccount false stops RemoveProvisionedAccount from deleting this
                // account at deprovision, since it existed before.
                session.OwnsProvisionedAccount = false;
                _log.Info($"[Prov] Reused existing SIP account: {username}@{domain}:{port} [{transport}]");
            }
            else
            {
                account = new SIPAccount
                {
                    Name = accountName,
                    Username = username,
                    AuthUsername = authUsername,
                    Password = password,
                    Domain = domain,
                    Port = port,
                    Transport = transport,
                    Enabled = true,
                    IsDefault = !_settings.Accounts.Any(),
                    IsProvisioned = true
                };
                // A new account becomes default only when no account existed yet, and the session
                // owns it, so deprovision deletes it.
                _settings.AddAccount(account);
                session.ProvisionedAccountId = account.Id;
                session.OwnsProvisionedAccount = true;
                _log.Info($"[Prov] Applied SIP: {username}@{domain}:{port} [{transport}]");
            }

            // Register explicitly; failures are logged and do not abort provisioning.
            try
            {
                // A registration failure is logged only; provisioning continues and the account
                // still becomes default.
                _sip.RegisterAccount(account);
                _log.Info($"[Prov] SIP account registered for ext. {sipExtension}");
            }
            catch (Exception sipEx)
            {
                _log.Warning($"[Prov] Failed to register SIP account for ext. {sipExtension}: {sipEx.Message}");
            }

            // The reused or new account becomes the default and its Id is announced through
            // ActiveExtensionChanged at the end.
            _settings.SetDefaultAccount(account);
            newlyActivatedAccountId = account.Id;
        }

        // Set shared config
        if (CurrentConfig != null)
        {
            // Removing any entry for the same extension before adding keeps one session per
            // extension; shared fields take the newest reply, except ServerName, which keeps the
            // old value when the reply has none. LockedSettings is replaced whole and is empty
            // when absent.
            CurrentConfig.Sessions.RemoveAll(s => s.SipExtension == sipExtension);
            CurrentConfig.Sessions.Add(session);
            CurrentConfig.WsUrl = wsUrl;
            CurrentConfig.ServerId = serverId;
            CurrentConfig.ServerName = serverName ?? CurrentConfig.ServerName;
            CurrentConfig.LockedSettings = lockedSettings;
        }
        else
        {
            // First configure on this device builds the config from this one session.
            CurrentConfig = new ProvisioningConfig
            {
                Sessions = new List<ProvisionedSession> { session },
                WsUrl = wsUrl,
                ServerId = serverId,
                ServerName = serverName,
                LockedSettings = lockedSettings
            };
        }

        // Apply Odoo integration
        if (odoo != null)
        {
            // Only an explicit true applies; false or absent leaves existing integrations
            // untouched.
            var enabled = GetBoolFromDict(odoo, "enabled");
            if (enabled == true)
            {
                // If another enabled Odoo integration exists (e.g. a manual entry), skip
                // to avoid duplicate CRM lookups.
                var hasOtherOdoo = _settings.Integrations.Any(i =>
                    i.Type == IntegrationType.Odoo && i.Enabled && i.Name != "Provisioned Odoo");
                // An enabled integration of the same type under a different name takes precedence,
                // and the provisioned one is then neither created nor updated.
                if (hasOtherOdoo)
                {
                    _log.Info("[Prov] Skipped Odoo provisioning — manual Odoo integration already active");
                }
                else
                {
                    var intConfig = new IntegrationConfig
                    {
                        Type = IntegrationType.Odoo,
                        Name = "Provisioned Odoo",
                        Enabled = true,
                        Settings = new Dictionary<string, string>
                        {
                            ["url"] = GetStringFromDict(odoo, "url") ?? "",
                            ["database"] = GetStringFromDict(odoo, "database") ?? "",
                            ["username"] = GetStringFromDict(odoo, "username") ?? "",
                            ["password"] = GetStringFromDict(odoo, "password") ?? ""
                        }
                    };

                    // Delete-then-add replaces an earlier provisioned entry instead of creating a
                    // second one.
                    var existingOdoo = _settings.Integrations.FirstOrDefault(i => i.Name == "Provisioned Odoo");
                    if (existingOdoo != null)
                    {
                        _settings.DeleteIntegration(existingOdoo);
                    }
                    _settings.AddIntegration(intConfig);
                    _log.Info("[Prov] Applied Odoo integration");
                }
            }
        }

        // Apply messaging config
        if (messaging != null)
        {
            // Merged field by field, so missing messaging keys keep their current values.
            ApplyProvisionedMessagingIfNeeded(messaging);
        }

        // Set connection mode to Agent
        var wasOnAMI = _settings.PbxConnectionMode == PBXConnectionMode.AMI || _settings.AmiSettings.Enabled;
        if (wasOnAMI)
        {
            _settings.AmiSettings.Enabled = false;
            _settings.PbxConnectionMode = PBXConnectionMode.Agent;
            _settings.SaveSettings();
            _log.Info("[Prov] AMI was active → switched to Agent (WebSocket) mode");
        }
        else
        {
            _settings.PbxConnectionMode = PBXConnectionMode.Agent;
            _settings.SaveSettings();
            _log.Info("[Prov] Set PBX connection mode to Agent (WebSocket)");
        }

        // Store AMI credentials (kept disabled)
        if (ami != null)
        {
            // Credentials are stored only when direct_enabled is true, and Enabled is forced false
            // so AMI stays idle in Agent mode; port defaults to 5038 while tls_port keeps its
            // current value when absent.
            var directEnabled = GetBoolFromDict(ami, "direct_enabled");
            if (directEnabled == true)
            {
                _settings.AmiSettings.Host = GetStringFromDict(ami, "host") ?? "";
                _settings.AmiSettings.Port = GetIntFromDict(ami, "port") ?? 5038;
                _settings.AmiSettings.TlsPort = GetIntFromDict(ami, "tls_port") ?? _settings.AmiSettings.TlsPort;
                _settings.AmiSettings.Username = GetStringFromDict(ami, "username") ?? "";
                _settings.AmiSettings.Password = GetStringFromDict(ami, "password") ?? "";
                _settings.AmiSettings.Enabled = false;
                _settings.SaveSettings();
                _log.Info("[Prov] Stored AMI direct credentials (kept disabled — Agent mode active)");
            }
        }

        // Apply call popup config
        if (popupConfig != null)
        {
            // Each flag changes only when the reply holds a real boolean; show_crm_data maps to
            // ShowIntegrationData.
            _settings.CallPopupSettings.ShowDID = GetBoolFromDict(popupConfig, "show_did") ?? _settings.CallPopupSettings.ShowDID;
            _settings.CallPopupSettings.ShowCallerID = GetBoolFromDict(popupConfig, "show_caller_id") ?? _settings.CallPopupSettings.ShowCallerID;
            _settings.CallPopupSettings.ShowQueue = GetBoolFromDict(popupConfig, "show_queue") ?? _settings.CallPopupSettings.ShowQueue;
            _settings.CallPopupSettings.ShowIVR = GetBoolFromDict(popupConfig, "show_ivr") ?? _settings.CallPopupSettings.ShowIVR;
            _settings.CallPopupSettings.ShowWaitTime = GetBoolFromDict(popupConfig, "show_wait_time") ?? _settings.CallPopupSettings.ShowWaitTime;
            _settings.CallPopupSettings.ShowIntegrationData = GetBoolFromDict(popupConfig, "show_crm_data") ?? _settings.CallPopupSettings.ShowIntegrationData;
            _settings.SaveSettings();
        }

        // A successful configure also ends any recoverable suspension: the banner is cleared and
        // /status polling stops.
        IsProvisioned = true;
        ShowReprovisionBanner = false;
        StopSessionRecoveryTimer();
        SaveToStorage();
        // Restarting replaces any running heartbeat timer, so the 300 s interval counts from now.
        StartHeartbeatTimer();

        // Reconnect WS to pick up any new settings
        DisconnectWebSocket();
        // ConnectWebSocket rereads CurrentConfig, so the socket authenticates with the newest
        // session, normally the one just added.
        ConnectWebSocket();

        var sessionCount = CurrentConfig?.Sessions.Count ?? 0;
        // Logs at most the first 12 characters of the token; Math.Min keeps short tokens in range,
        // e.g. a 5-character token is logged whole and "" logs nothing.
        _log.Info($"[Prov] Configure success: ext={sipExtension} session={sessionToken[..Math.Min(12, sessionToken.Length)]}... (total: {sessionCount})");
        StateChanged?.Invoke(this, EventArgs.Empty);
        // Fires only when the reply had a "sip" block.
        if (newlyActivatedAccountId.HasValue)
        {
            ActiveExtensionChanged?.Invoke(this, newlyActivatedAccountId.Value);
        }
    }

    // ─── Messaging Provisioning ───

    private void ApplyProvisionedMessagingIfNeeded(Dictionary<string, object?> messaging)
    {
        // Each field is overwritten only when present with the right JSON type; e.g. a block
        // holding only "enabled": false turns messaging off and keeps the secret, device and SIM.
        // Settings are saved before the event fires.
        var settings = _settings.SmsWapiSettings;
        settings.Enabled = GetBoolFromDict(messaging, "enabled") ?? settings.Enabled;
        settings.ApiSecret = GetStringFromDict(messaging, "api_secret") ?? settings.ApiSecret;
        settings.DefaultDeviceId = GetStringFromDict(messaging, "default_device_id") ?? settings.DefaultDeviceId;
        settings.DefaultSim = GetIntFromDict(messaging, "default_sim") ?? settings.DefaultSim;
        settings.DefaultWhatsAppAccount = GetStringFromDict(messaging, "default_whatsapp_account") ?? settings.DefaultWhatsAppAccount;
        settings.PollingIntervalSeconds = GetIntFromDict(messaging, "polling_interval_seconds") ?? settings.PollingIntervalSeconds;
        _settings.SmsWapiSettings = settings;
        _settings.SaveSMSWapiSettings();
        _log.Info("[Prov] Applied messaging provisioning");
        MessagingProvisioned?.Invoke(this, settings);
    }

    // ─── Heartbeat ───

    private void StartHeartbeatTimer()
    {
        // Stopping first means repeated starts from startup, configure and suspend never leave two
        // timers running.
        StopHeartbeatTimer();
        _heartbeatTimer = new System.Timers.Timer(HeartbeatIntervalMs);
        // Each tick runs SendHeartbeatAsync on a thread-pool thread, which both re-arms the WS and
        // posts /heartbeat.
        _heartbeatTimer.Elapsed += async (_, _) => await SendHeartbeatAsync();
        _heartbeatTimer.AutoReset = true;
        _heartbeatTimer.Start();
        _log.Info($"[Prov] Heartbeat timer started (interval={HeartbeatIntervalMs / 1000}s)");
    }

    /// <summary>
    /// Safe to call when no timer exists; the field is nulled so a later start creates a new one.
    /// </summary>
    private void StopHeartbeatTimer()
    {
        _heartbeatTimer?.Stop();
        _heartbeatTimer?.Dispose();
        _heartbeatTimer = null;
    }

    // ─── Session Recovery ───

    private const double SessionRecoveryIntervalMs = 15 * 60 * 1000; // 15 minutes
    /// <summary>
    /// Exists only between SuspendProvisioningRecoverable and a successful recovery, a configure or
    /// a full local deprovision.
    /// </summary>
    private System.Timers.Timer? _sessionRecoveryTimer;
    /// <summary>
    /// Prevents overlapping /status probes.
    /// </summary>
    private bool _statusRecoveryInFlight;

    /// <summary>
    /// Suspend provisioning in a recoverable way (e.g. force_deprovision).
    /// Keeps the session token and local state, disconnects the WS and schedules a /status recovery poll.
    /// Does NOT deprovision server-side.
    /// </summary>
    public void SuspendProvisioningRecoverable(string reason)
    {
        // Session tokens and config stay, so HasWSConfig remains true; the recovery timer and the
        // next heartbeat's EnsureWebSocketConnected can both bring the socket back.
        _log.Info($"[Prov] Suspend (recoverable, reason={reason}) — keeping session token, probing /status");
        DisconnectWebSocket();
        ShowReprovisionBanner = true;
        StartHeartbeatTimer(); // heartbeat timer double-checks as a secondary signal
        StartSessionRecoveryTimer();
    }

    /// <summary>
    /// 15 * 60 * 1000 = 900000 ms, logged as 900 s. Each tick skips when no WS config remains; on
    /// recovery it stops polling, clears the banner, resets backoff and re-arms the socket.
    /// </summary>
    private void StartSessionRecoveryTimer()
    {
        StopSessionRecoveryTimer();
        _sessionRecoveryTimer = new System.Timers.Timer(SessionRecoveryIntervalMs);
        _sessionRecoveryTimer.Elapsed += async (_, _) =>
        {
            if (!HasWSConfig) return;
            var recovered = await AttemptStatusRecoveryAsync();
            if (recovered)
            {
                _log.Info("[Prov] Session recovered via /status — restoring provisioning");
                StopSessionRecoveryTimer();
                ShowReprovisionBanner = false;
                // Reset backoff means a later failure waits from the initial delay again, e.g. 10
                // s with the default 5 s, rather than from a grown value.
                _wsReconnectAttempts = 0;
                _wsReconnectDelay = _wsInitialReconnectDelay;
                EnsureWebSocketConnected();
            }
        };
        _sessionRecoveryTimer.AutoReset = true;
        _sessionRecoveryTimer.Start();
        _log.Info($"[Prov] Session recovery timer started (interval={SessionRecoveryIntervalMs / 1000}s)");
    }

    private void StopSessionRecoveryTimer()
    {
        _sessionRecoveryTimer?.Stop();
        _sessionRecoveryTimer?.Dispose();
        _sessionRecoveryTimer = null;
    }

    /// <summary>
    /// Probe /status with the stored session token. Returns true if the server still
    /// considers this session active.
    /// </summary>
    private async Task<bool> AttemptStatusRecoveryAsync()
    {
        // A probe already running makes this call return false at once instead of waiting.
        if (_statusRecoveryInFlight) return false;
        if (CurrentConfig == null) return false;

        // Only one session is probed: the first in ActiveSessions, else the first stored one.
        var session = CurrentConfig.ActiveSessions.FirstOrDefault() ?? CurrentConfig.Sessions.FirstOrDefault();
        if (session == null) return false;

        var licenseKey = _license.LicenseKey;
        if (string.IsNullOrEmpty(licenseKey)) return false;

        _statusRecoveryInFlight = true;
        try
        {
            var body = new Dictionary<string, object?>
            {
                ["license_key"] = licenseKey,
                ["machine_id"] = MachineIdHelper.GetMachineId(),
                ["session_token"] = session.SessionToken,
            };

            // An error status throws and is counted as not recovered by the catch below.
            var response = await ApiRequestAsync("/status", body);
            var status = GetStringFromDict(response, "status");
            // Either "status": "active" or "success": true counts; agent_online updates
            // AgentOnline only when it is a real boolean.
            var ok = status == "active" || GetBoolFromDict(response, "success") == true;

            if (ok)
            {
                var agentOnline = GetBoolFromDict(response, "agent_online");
                if (agentOnline.HasValue) AgentOnline = agentOnline.Value;
                _log.Info($"[Prov] /status: session active for ext. {session.SipExtension} (agent_online={AgentOnline})");
            }
            else
            {
                _log.Info($"[Prov] /status: session not yet active for ext. {session.SipExtension}");
            }

            return ok;
        }
        catch (Exception ex)
        {
            _log.Warning($"[Prov] /status recovery failed: {ex.Message}");
            return false;
        }
        finally
        {
            // Cleared in finally so an exception cannot block later probes.
            _statusRecoveryInFlight = false;
        }
    }

    /// <summary>
    /// Runs on the 5-minute timer and on demand: first re-arms the WS if needed, then posts one
    /// /heartbeat per active session in turn. An error for one session is logged and the loop
    /// continues with the next.
    /// </summary>
    public async Task SendHeartbeatAsync()
    {
        // Safety net: if the WS is missing but we still have a valid session token,
        // reconnect.
        EnsureWebSocketConnected();

        // EnsureWebSocketConnected runs before this guard, so the socket is re-armed even when no
        // session is marked active.
        if (CurrentConfig == null || CurrentConfig.ActiveSessions.Count == 0) return;

        var licenseKey = _license.LicenseKey;
        if (string.IsNullOrEmpty(licenseKey))
        {
            _log.Warning("[Prov] Heartbeat skipped — license key not available");
            return;
        }

        var mid = MachineIdHelper.GetMachineId();

        foreach (var session in CurrentConfig.ActiveSessions)
        {
            var body = new Dictionary<string, object?>
            {
                ["license_key"] = licenseKey,
                ["machine_id"] = mid,
                ["session_token"] = session.SessionToken
            };

            try
            {
                var response = await ApiRequestAsync("/heartbeat", body);

                // If the server reports the session was revoked AND explicitly instructs
                // a local wipe (wipe_local_config=true), wipe all local state and quit.
                if (response.TryGetValue("code", out var codeObj) && codeObj is JsonElement codeElem
                    && codeElem.ValueKind == JsonValueKind.String
                    && codeElem.GetString() == "SESSION_REVOKED"
                    && response.TryGetValue("wipe_local_config", out var wipeObj) && wipeObj is JsonElement wipeElem
                    && wipeElem.ValueKind == JsonValueKind.True)
                {
                    // ApiRequestAsync throws for status 400 and above, so this check only sees
                    // bodies sent with a lower status, and it needs both code SESSION_REVOKED and
                    // wipe_local_config literally true. The reason defaults to "admin_revoke" and
                    // is only logged.
                    var reason = response.TryGetValue("reason", out var rObj) && rObj is JsonElement rElem && rElem.ValueKind == JsonValueKind.String
                        ? rElem.GetString()!
                        : "admin_revoke";
                    _log.Info($"[Prov] Heartbeat — SESSION_REVOKED + wipe_local_config=true (ext. {session.SipExtension}, reason={reason}). Nuking local state.");
                    // The wipe clears config and quits, and return ends the loop so no later
                    // session is contacted.
                    DeprovisionAllLocally("admin_revoke", showBanner: false, nuclear: true);
                    ShowNuclearWipeAlertAndQuit();
                    return;
                }

                // "active" is only logged; any other status is ignored and changes no state.
                if (response.TryGetValue("status", out var statusObj) && statusObj is JsonElement statusElem && statusElem.GetString() == "active")
                {
                    _log.Info($"[Prov] Heartbeat OK — ext. {session.SipExtension}");
                }
            }
            catch (ProvisioningAPIException ex) when (ex.HttpStatus == 410)
            {
                // 410 without an explicit wipe command — log and keep local state.
                _log.Warning($"[Prov] Heartbeat 410 (server says session revoked) — IGNORED, keeping local state. Ext. {session.SipExtension}");
            }
            catch (ProvisioningAPIException ex)
            {
                // 410 is handled by the clause above; other API errors are only logged.
                _log.Warning($"[Prov] Heartbeat error for ext. {session.SipExtension}: {ex.Message}");
            }
            catch (Exception)
            {
                // Other failures are logged without the exception text and the next session is
                // tried.
                _log.Warning($"[Prov] Heartbeat network error for ext. {session.SipExtension}");
            }
        }
    }

    // ─── Deprovision ───

    public async Task DeprovisionAsync(string sipExtension, string reason = "user_logout")
    {
        // No config or an unknown extension returns without raising DeprovisionCompleted.
        if (CurrentConfig == null) return;

        var session = CurrentConfig.Sessions.FirstOrDefault(s => s.SipExtension == sipExtension);
        if (session == null) return;

        var licenseKey = _license.LicenseKey;
        if (string.IsNullOrEmpty(licenseKey))
        {
            // Without a license key the server is not contacted and removal is local only.
            DeprovisionSessionLocally(sipExtension);
            DeprovisionCompleted?.Invoke(this, EventArgs.Empty);
            return;
        }

        var mid = MachineIdHelper.GetMachineId();

        var body = new Dictionary<string, object?>
        {
            ["license_key"] = licenseKey,
            ["machine_id"] = mid,
            ["session_token"] = session.SessionToken,
            ["reason"] = reason
        };

        try
        {
            // The reply is ignored and failures below are only logged; local removal runs either
            // way.
            await ApiRequestAsync("/deprovision", body);
            _log.Info($"[Prov] Deprovision succeeded ext={sipExtension} reason={reason}");
        }
        catch (ProvisioningAPIException ex)
        {
            _log.Warning($"[Prov] Deprovision API failed ext={sipExtension} reason={reason} status={ex.HttpStatus} code={ex.Code}: {ex.Message}");
        }
        catch (Exception ex)
        {
            _log.Warning($"[Prov] Deprovision threw ext={sipExtension}: {ex.Message}");
        }

        // Local removal and the event follow every server outcome.
        DeprovisionSessionLocally(sipExtension);
        DeprovisionCompleted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Each extension is deprovisioned in turn and raises its own DeprovisionCompleted.
    /// </summary>
    public async Task DeprovisionAllAsync(string reason = "user_logout")
    {
        if (CurrentConfig == null) return;
        // Snapshot because each DeprovisionAsync removes from Sessions, and the last one nulls
        // CurrentConfig.
        var sessions = CurrentConfig.Sessions.ToList();
        foreach (var session in sessions)
        {
            await DeprovisionAsync(session.SipExtension, reason);
        }
    }

    /// <summary>
    /// Removes one extension's account (only if the session owns it) and session, and fully tears
    /// down when none remain.
    /// </summary>
    private void DeprovisionSessionLocally(string sipExtension)
    {
        if (CurrentConfig == null) return;

        var session = CurrentConfig.Sessions.FirstOrDefault(s => s.SipExtension == sipExtension);
        if (session != null)
        {
            RemoveProvisionedAccount(session);
        }

        // Removes every entry with this extension, not only the first one found above.
        CurrentConfig.Sessions.RemoveAll(s => s.SipExtension == sipExtension);

        // Last session gone: config nulled, timers, socket and storage cleared, and the mode reset
        // to Disabled only if it is currently Agent.
        if (!CurrentConfig.Sessions.Any())
        {
            CurrentConfig = null;
            IsProvisioned = false;
            StopHeartbeatTimer();
            StopSessionRecoveryTimer();
            DisconnectWebSocket();
            ClearStorage();

            if (_settings.PbxConnectionMode == PBXConnectionMode.Agent)
            {
                _settings.PbxConnectionMode = PBXConnectionMode.Disabled;
                _settings.SaveSettings();
                _log.Info("[Prov] Reset PBX connection mode to disabled");
            }

            _log.Info("[Prov] All sessions removed — fully deprovisioned");
        }
        else
        {
            // Sessions remain on this branch, so IsProvisioned stays true and the shorter list is
            // saved.
            IsProvisioned = CurrentConfig.Sessions.Count > 0;
            SaveToStorage();
            _log.Info($"[Prov] Removed ext. {sipExtension} ({CurrentConfig.Sessions.Count} remaining)");
        }

        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    // ─── Force Deprovision (Local Cleanup Only) ───

    private void DeprovisionAllLocally(string reason, bool showBanner, bool nuclear = false)
    {
        // Local-only teardown of every session with no server call; showBanner controls the
        // reprovision banner and nuclear adds the wider wipe. Accounts are removed while
        // CurrentConfig still lists the sessions, before it is nulled.
        _log.Info($"[Prov] Deprovision all locally (reason={reason}, nuclear={nuclear})");

        if (CurrentConfig != null)
        {
            foreach (var session in CurrentConfig.Sessions)
            {
                RemoveProvisionedAccount(session);
            }
        }

        // Timers and socket stop before config is cleared, so no heartbeat or reconnect runs
        // against null config.
        StopHeartbeatTimer();
        StopSessionRecoveryTimer();
        DisconnectWebSocket();

        CurrentConfig = null;
        IsProvisioned = false;
        ShowReprovisionBanner = showBanner;

        ClearStorage();

        if (_settings.PbxConnectionMode == PBXConnectionMode.Agent)
        {
            _settings.PbxConnectionMode = PBXConnectionMode.Disabled;
            _settings.SaveSettings();
            _log.Info("[Prov] Reset PBX connection mode to disabled");
        }

        // Only the server's explicit wipe command passes nuclear as true.
        if (nuclear)
        {
            NuclearWipeAdditionalState();
        }

        // StateChanged comes before DeprovisionCompleted, as in the other deprovision paths.
        StateChanged?.Invoke(this, EventArgs.Empty);
        DeprovisionCompleted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Strong wipe: removes SIP accounts, license, integrations, AMI, dial rules,
    /// feature codes, command hooks, BLF, label mappings, contacts, SMSWapi.
    /// Triggered only on explicit server command (wipe_local_config=true).
    /// </summary>
    private void NuclearWipeAdditionalState()
    {
        // Every step clears and saves local settings only; no server is contacted.
        _log.Info("[Prov] Nuclear wipe — clearing all external-communication state");

        // 1) SIP accounts + registrations
        var accounts = _settings.Accounts.ToList();
        // The snapshot serves the unregister loop and the count after Clear; one failed unregister
        // does not stop the others.
        foreach (var acct in accounts)
        {
            try { _sip.UnregisterAccount(acct); }
            catch (Exception ex) { _log.Warning($"[Prov] Nuclear: unregister failed for {acct.Username}@{acct.Domain}: {ex.Message}"); }
        }
        // Clears the list directly instead of deleting accounts one by one.
        _settings.Accounts.Clear();
        _settings.SaveAccounts();
        _log.Info($"[Prov] Nuclear: removed {accounts.Count} SIP account(s)");

        // 2) License
        _license.WipeLicenseLocal();
        _log.Info("[Prov] Nuclear: license wiped");

        // 3) Integrations (CRM configs)
        var integrationCount = _settings.Integrations.Count;
        // The count is read before clearing, for the log only.
        _settings.Integrations.Clear();
        _settings.SaveIntegrations();
        _log.Info($"[Prov] Nuclear: removed {integrationCount} integration(s)");

        // 4) AMI + dial rules + feature codes + BLF entries
        _settings.AmiSettings = new AMISettings();
        // AMI settings and feature codes get fresh defaults; dial rules and BLF entries are
        // emptied; then both stores are saved.
        _settings.DialRules.Clear();
        _settings.FeatureCodes = new FeatureCodes();
        _settings.BlfEntries.Clear();
        _settings.SaveSettings();
        _settings.SaveBLFEntries();
        _log.Info("[Prov] Nuclear: cleared AMI, dial rules, feature codes, BLF");

        // 5) Command hooks
        if (_commandHook != null)
        {
            // Replaced with default hook settings and saved.
            _commandHook.HookSettings = new CommandHookSettings();
            _commandHook.SaveSettings();
            _log.Info("[Prov] Nuclear: cleared command hooks");
        }

        // 6) Phonebook label mappings
        if (_labelMapping != null)
        {
            // All three label maps are emptied before a single save.
            _labelMapping.IvrLabels.Clear();
            _labelMapping.QueueLabels.Clear();
            _labelMapping.DidLabels.Clear();
            _labelMapping.SaveMappings();
            _log.Info("[Prov] Nuclear: cleared label mappings");
        }

        // 7) Phonebook / remote contacts URL
        if (_contacts != null)
        {
            // The remote phonebook URL is emptied and the refresh interval set back to 60 minutes.
            _contacts.RemotePhonebookURL = "";
            _contacts.RemotePhonebookRefreshMinutes = 60;
            _contacts.SaveRemotePhonebookSettings();
            _log.Info("[Prov] Nuclear: cleared remote phonebook config");
        }

        // 8) Messaging (SMSWapi)
        _settings.SmsWapiSettings = new SMSWapiSettings();
        // The empty settings are saved, then pushed to the live messaging service; a failure there
        // is logged only.
        _settings.SaveSMSWapiSettings();
        if (_smsWapi != null)
        {
            try { _smsWapi.Configure(_settings.SmsWapiSettings); }
            catch (Exception ex) { _log.Warning($"[Prov] Nuclear: SMSWapi reconfigure failed: {ex.Message}"); }
        }
        _log.Info("[Prov] Nuclear: cleared SMSWapi messaging");
    }

    /// <summary>
    /// On nuclear wipe: show an alert via the UI thread, then shut the app
    /// down. Without an application object the process exits directly.
    /// </summary>
    private void ShowNuclearWipeAlertAndQuit()
    {
        // With no WPF Application object the process exits with code 0 at once, without an alert.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            _log.Warning("[Prov] Nuclear: no Application.Current — quitting without alert");
            Environment.Exit(0);
            return;
        }

        // Invoke is synchronous, so the calling heartbeat thread waits until the user closes the
        // box and shutdown is requested.
        dispatcher.Invoke(() =>
        {
            System.Windows.MessageBox.Show(
                "Your administrator has revoked access for this device. All provisioning data, SIP accounts, license, integrations and PBX settings have been removed. The app will now close.",
                "Access revoked",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            System.Windows.Application.Current?.Shutdown();
        });
    }

    // ─── Retry Reprovision ───

    public async Task RetryReprovisionAsync()
    {
        // Nothing happens when no session is stored.
        if (CurrentConfig == null || !CurrentConfig.Sessions.Any())
        {
            _log.Info("[Prov] Manual retry: nothing to re-provision");
            return;
        }

        // Names are copied first because each ConfigureAsync replaces session entries; the calls
        // run one after another and a failure does not stop the rest.
        var previousExtensions = CurrentConfig.Sessions.Select(s => s.SipExtension).ToList();
        _log.Info($"[Prov] Manual retry reprovision for {previousExtensions.Count} extension(s): {string.Join(", ", previousExtensions)}");

        foreach (var ext in previousExtensions)
        {
            var result = await ConfigureAsync(ext);
            _log.Info($"[Prov] Manual retry for ext. {ext}: {(result ? "success" : "failed")}");
        }
    }

    // ─── Remove Provisioned Account ───

    private void RemoveProvisionedAccount(ProvisionedSession session)
    {
        // Accounts reused at configure time are never unregistered or deleted here.
        if (!session.OwnsProvisionedAccount)
        {
            // The account was reused from an existing one at provisioning time.
            // Leave it alone — it belongs to the user, not the provisioner.
            _log.Info($"[Prov] Keeping reused manual SIP account for ext. {session.SipExtension}");
            return;
        }

        // Looked up by stored Id first; the account is unregistered from SIP before being deleted
        // from settings.
        if (session.ProvisionedAccountId is { } accountId)
        {
            var existing = _settings.Accounts.FirstOrDefault(a => a.Id == accountId);
            if (existing != null)
            {
                _sip.UnregisterAccount(existing);
                _settings.DeleteAccount(existing);
                _log.Info($"[Prov] Removed SIP account for ext. {session.SipExtension}");
                return;
            }
        }

        // Fallback: match by constructed account name
        var name = $"Provisioned ({session.SipExtension})";
        // Fallback by the name configure builds when no display name was sent; with no match
        // nothing is removed and nothing is logged.
        var byName = _settings.Accounts.FirstOrDefault(a => a.Name == name);
        if (byName != null)
        {
            _sip.UnregisterAccount(byName);
            _settings.DeleteAccount(byName);
            _log.Info($"[Prov] Removed SIP account by name for ext. {session.SipExtension}");
        }
    }

    // ═══════════════════════════════════════════════════
    // ─── WebSocket (Agent Connection) ───
    // ═══════════════════════════════════════════════════

    /// <summary>
    /// Connect the persistent WebSocket to the agent WS.
    /// </summary>
    public void ConnectWebSocket()
    {
        // Every early return leaves WsStatus unchanged and schedules no reconnect.
        if (CurrentConfig == null) return;

        // Use the most recently provisioned session for WS auth
        var newestSession = CurrentConfig.ActiveSessions
            .OrderByDescending(s => s.ProvisionedAt)
            .FirstOrDefault() ?? CurrentConfig.Sessions.OrderByDescending(s => s.ProvisionedAt).FirstOrDefault();
        // Newest by ProvisionedAt among active sessions, else among all; e.g. of two sessions the
        // later-provisioned one supplies the auth token.
        if (newestSession == null) return;
        if (string.IsNullOrEmpty(CurrentConfig.WsUrl)) return;

        // A relative or malformed URL is logged and abandoned without a reconnect.
        if (!Uri.TryCreate(CurrentConfig.WsUrl, UriKind.Absolute, out var wsUri))
        {
            _log.Error($"[Prov WS] Invalid WS URL: {CurrentConfig.WsUrl}");
            return;
        }

        // Clears any previous socket, timers and pending reconnect (status passes through
        // Disconnected) before fresh state is built and status moves to Connecting.
        DisconnectWebSocket();

        _wsCts = new CancellationTokenSource();
        _wsClient = new ClientWebSocket();
        _wsAuthenticated = false;
        WsStatus = ProvisioningWSStatus.Connecting;

        // Connect, auth and receive run on a background task, so the method returns at once.
        _ = Task.Run(async () =>
        {
            try
            {
                // The lambda reads _wsClient and _wsCts when it runs, not when it was queued.
                await _wsClient.ConnectAsync(wsUri, _wsCts.Token);

                // Authenticate
                var authMsg = new Dictionary<string, string>
                {
                    ["type"] = "auth",
                    ["session_token"] = newestSession.SessionToken
                };
                // Auth is the first frame; the server's auth_ok or auth_error arrives through the
                // receive loop below.
                await SendWSMessageAsync(authMsg);

                // Start 10s auth timeout
                StartWsAuthTimeout();

                // Receive loop
                await ReceiveWSLoopAsync();
            }
            catch (OperationCanceledException)
            {
                // Expected on disconnect
            }
            catch (Exception ex)
            {
                // A connect or send failure sets Disconnected and schedules a backoff reconnect
                // while config is valid; cancellation, caught above, comes from
                // DisconnectWebSocket and reconnects nothing.
                _log.Error($"[Prov WS] Connection error: {ex.Message}");
                WsStatus = ProvisioningWSStatus.Disconnected;
                _wsAuthenticated = false;
                if (HasWSConfig) ScheduleWSReconnect();
            }
        });

        _log.Info($"[Prov WS] Connecting to {CurrentConfig.WsUrl}");
    }

    /// <summary>
    /// Cancels the auth timeout, pending reconnect and WS heartbeat before the socket, so no timer
    /// or delayed reconnect outlives it. Callers that want the socket back must call
    /// ConnectWebSocket afterwards.
    /// </summary>
    public void DisconnectWebSocket()
    {
        _wsAuthTimeoutCts?.Cancel();
        _wsAuthTimeoutCts = null;
        _wsReconnectCts?.Cancel();
        _wsReconnectCts = null;
        _wsHeartbeatTimer?.Stop();
        _wsHeartbeatTimer?.Dispose();
        _wsHeartbeatTimer = null;

        try
        {
            // Close is started without awaiting; any exception from it is swallowed.
            if (_wsClient?.State == WebSocketState.Open || _wsClient?.State == WebSocketState.Connecting)
            {
                _wsClient.CloseAsync(WebSocketCloseStatus.NormalClosure, "Disconnect", CancellationToken.None);
            }
        }
        catch { /* ignore */ }

        // Cancelling ends a pending ReceiveAsync with OperationCanceledException, which the loop
        // treats as a deliberate stop and does not reconnect.
        _wsCts?.Cancel();
        _wsCts?.Dispose();
        _wsCts = null;
        _wsClient?.Dispose();
        _wsClient = null;
        _wsAuthenticated = false;
        WsStatus = ProvisioningWSStatus.Disconnected;
    }

    /// <summary>
    /// Ensure the provisioning WebSocket is connected whenever we have
    /// a valid config and session tokens.
    /// </summary>
    public void EnsureWebSocketConnected()
    {
        // Needs a non-empty WS URL and at least one stored session.
        if (!HasWSConfig) return;

        // Already connected or connecting — nothing to do
        if (WsStatus == ProvisioningWSStatus.Connected ||
            WsStatus == ProvisioningWSStatus.Connecting ||
            WsStatus == ProvisioningWSStatus.Reconnecting)
        {
            return;
        }

        // Also check the actual WS client state in case WsStatus got stuck
        if (_wsClient?.State == WebSocketState.Open || _wsClient?.State == WebSocketState.Connecting)
        {
            // Also checks the socket itself, in case WsStatus says Disconnected while a socket is
            // still open or connecting.
            return;
        }

        // Backoff is reset so a failure of this fresh attempt starts from the initial delay.
        _log.Info("[Prov WS] EnsureWebSocketConnected — re-arming WS");
        _wsReconnectAttempts = 0;
        _wsReconnectDelay = _wsInitialReconnectDelay;
        ConnectWebSocket();
    }

    /// <summary>
    /// Gives the server 10 s to answer auth; auth_ok, auth_error or DisconnectWebSocket cancel the
    /// wait.
    /// </summary>
    private void StartWsAuthTimeout()
    {
        _wsAuthTimeoutCts?.Cancel();
        _wsAuthTimeoutCts = new CancellationTokenSource();
        var token = _wsAuthTimeoutCts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(10), token);
                // Only closes when auth has not arrived and the socket is still open.
                if (!_wsAuthenticated)
                {
                    _log.Warning("[Prov WS] Auth timeout — closing connection");
                    try
                    {
                        if (_wsClient?.State == WebSocketState.Open)
                        {
                            // PolicyViolation close status; errors while closing are ignored.
                            await _wsClient.CloseAsync(WebSocketCloseStatus.PolicyViolation, "Auth timeout", CancellationToken.None);
                        }
                    }
                    catch { /* ignore */ }
                }
            }
            catch (OperationCanceledException)
            {
                // Auth completed before timeout
            }
        });
    }

    /// <summary>
    /// Reads up to 8192 bytes at a time and appends text fragments until EndOfMessage, then
    /// dispatches; binary frames are ignored. Only a server close or a receive error schedules a
    /// reconnect.
    /// </summary>
    private async Task ReceiveWSLoopAsync()
    {
        var buffer = new byte[8192];
        var messageBuffer = new StringBuilder();

        // The loop also ends when _wsClient is null, as after auth_error.
        while (_wsClient?.State == WebSocketState.Open && _wsCts?.IsCancellationRequested == false)
        {
            try
            {
                // A message longer than 8192 bytes needs several reads, e.g. at least three for
                // 20000 bytes, all appended before dispatch.
                var result = await _wsClient.ReceiveAsync(new ArraySegment<byte>(buffer), _wsCts.Token);

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    _log.Info("[Prov WS] Server closed connection");
                    WsStatus = ProvisioningWSStatus.Disconnected;
                    _wsAuthenticated = false;
                    if (HasWSConfig) ScheduleWSReconnect();
                    break;
                }

                if (result.MessageType == WebSocketMessageType.Text)
                {
                    messageBuffer.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));

                    if (result.EndOfMessage)
                    {
                        var text = messageBuffer.ToString();
                        messageBuffer.Clear();
                        HandleWSMessage(text);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes from DisconnectWebSocket or auth_error, so no reconnect is
                // scheduled here.
                break;
            }
            catch (WebSocketException ex)
            {
                _log.Error($"[Prov WS] Receive error: {ex.Message}");
                WsStatus = ProvisioningWSStatus.Disconnected;
                _wsAuthenticated = false;
                if (HasWSConfig) ScheduleWSReconnect();
                break;
            }
            catch (Exception ex)
            {
                _log.Error($"[Prov WS] Receive error: {ex.Message}");
                WsStatus = ProvisioningWSStatus.Disconnected;
                _wsAuthenticated = false;
                if (HasWSConfig) ScheduleWSReconnect();
                break;
            }
        }
    }

    /// <summary>
    /// Deserialising to Dictionary&lt;string, object?&gt; yields JsonElement values, which the
    /// helper methods expect. Invalid JSON or a missing or non-string "type" is dropped silently.
    /// </summary>
    private void HandleWSMessage(string text)
    {
        Dictionary<string, object?>? json;
        try
        {
            json = JsonSerializer.Deserialize<Dictionary<string, object?>>(text);
        }
        catch
        {
            return;
        }

        if (json == null) return;

        var type = GetStringFromDict(json, "type");
        if (type == null) return;

        _log.Info($"[Prov WS] ← {type}");

        switch (type)
        {
            case "auth_ok":
                HandleAuthOk(json);
                break;
            // The token is rejected but sessions stay; the socket is aborted and, because
            // _wsClient is nulled here, the receive loop that called this exits on its next check
            // without scheduling, so the reconnect comes from here.
            case "auth_error":
                _wsAuthTimeoutCts?.Cancel();

                // Server rejected the token. Local state is kept; we reconnect with the
                // same token via the standard exponential-backoff WS reconnect.
                _log.Warning("[Prov WS] Auth error — will reconnect with same token (exponential backoff). Provisioning state untouched.");

                // Tear down the current WS but keep the token and reconnect path armed.
                try { _wsCts?.Cancel(); } catch { /* ignore */ }
                try { _wsClient?.Abort(); } catch { /* ignore */ }
                _wsClient?.Dispose();
                _wsClient = null;
                _wsHeartbeatTimer?.Stop();
                _wsAuthenticated = false;
                WsStatus = ProvisioningWSStatus.Disconnected;

                if (HasWSConfig) ScheduleWSReconnect();
                break;
            case "agent_status":
                HandleAgentStatus(json);
                break;
            case "incoming_call":
                HandleIncomingCallFromWS(json);
                break;
            case "call_update":
                HandleCallUpdate(json);
                break;
            case "call_end":
                HandleCallEnd(json);
                break;
            case "heartbeat_ack":
                // Server responded to our WS heartbeat — no action needed, connection is alive
                break;
            // Suspends recoverably instead of wiping local state.
            case "force_deprovision":
                HandleForceDeprovision(json);
                break;
            default:
                _log.Info($"[Prov WS] Unknown message type: {type} (ignored)");
                break;
        }
    }

    /// <summary>
    /// The flag is set and the timeout cancelled first so the timeout task sees authentication; the
    /// attempt counter resets, while the delay resets only when a config block arrives.
    /// </summary>
    private void HandleAuthOk(Dictionary<string, object?> json)
    {
        _wsAuthenticated = true;
        _wsAuthTimeoutCts?.Cancel();
        _wsReconnectAttempts = 0;
        WsStatus = ProvisioningWSStatus.Connected;

        var data = GetDictFromResponse(json, "data");
        // agent_online is read from "data" first, then from the top level, else false.
        AgentOnline = GetBoolFromDict(data, "agent_online") ?? GetBoolFromDict(json, "agent_online") ?? false;

        // Parse server config
        var config = GetDictFromResponse(json, "config");
        if (config != null)
        {
            // Values are seconds; a missing key resets to its default (60, 5, 60) rather than
            // keeping the previous value, and the current delay restarts at the new initial value.
            _wsHeartbeatInterval = GetDoubleFromDict(config, "heartbeat_interval") ?? 60;
            _wsInitialReconnectDelay = GetDoubleFromDict(config, "reconnect_delay") ?? 5;
            _wsMaxReconnectDelay = GetDoubleFromDict(config, "reconnect_max_delay") ?? 60;
            _wsReconnectDelay = _wsInitialReconnectDelay;
        }

        // Started after the config is parsed so the new interval applies.
        StartWSHeartbeatTimer();
        _log.Info($"[Prov WS] Authenticated  (agent_online={AgentOnline})");
    }

    /// <summary>
    /// A missing "online" key sets offline; a missing "data" object changes nothing.
    /// </summary>
    private void HandleAgentStatus(Dictionary<string, object?> json)
    {
        var data = GetDictFromResponse(json, "data");
        if (data != null)
        {
            AgentOnline = GetBoolFromDict(data, "online") ?? false;
            _log.Info($"[Prov WS] Agent status: {(AgentOnline ? "online" : "offline")}");
        }
    }

    /// <summary>
    /// Needs a "data" object with a string unique_id; only that inner object is forwarded.
    /// </summary>
    private void HandleIncomingCallFromWS(Dictionary<string, object?> json)
    {
        var data = GetDictFromResponse(json, "data");
        if (data == null) return;

        var uniqueID = GetStringFromDict(data, "unique_id");
        if (uniqueID == null) return;

        _log.Info($"[Prov WS] Incoming call: {uniqueID}");
        IncomingCallFromWS?.Invoke(this, data);
    }

    /// <summary>
    /// Forwards the inner data object without checking its fields.
    /// </summary>
    private void HandleCallUpdate(Dictionary<string, object?> json)
    {
        var data = GetDictFromResponse(json, "data");
        if (data != null)
        {
            CallUpdateFromWS?.Invoke(this, data);
        }
    }

    private void HandleCallEnd(Dictionary<string, object?> json)
    {
        var data = GetDictFromResponse(json, "data");
        if (data != null)
        {
            CallEndFromWS?.Invoke(this, data);
        }
    }

    /// <summary>
    /// "data" may be absent; GetStringFromDict accepts null, so the default message is logged.
    /// </summary>
    private void HandleForceDeprovision(Dictionary<string, object?> json)
    {
        var data = GetDictFromResponse(json, "data");
        var message = GetStringFromDict(data, "message") ?? "Administrator has revoked your provisioning.";
        _log.Warning($"[Prov WS] force_deprovision: {message} — entering recoverable suspended state (keeping token)");
        SuspendProvisioningRecoverable("force_deprovision");
    }

    /// <summary>
    /// Skips silently when the socket is not open; send errors are logged and never reach the
    /// caller, so timer callbacks do not fault.
    /// </summary>
    private async Task SendWSMessageAsync(Dictionary<string, string> dict)
    {
        if (_wsClient?.State != WebSocketState.Open) return;

        try
        {
            var json = JsonSerializer.Serialize(dict);
            var bytes = Encoding.UTF8.GetBytes(json);
            await _wsClient.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _wsCts?.Token ?? CancellationToken.None);
        }
        catch (Exception ex)
        {
            _log.Error($"[Prov WS] Send error: {ex.Message}");
        }
    }

    /// <summary>
    /// Same send path for dictionaries with non-string values.
    /// </summary>
    private async Task SendWSMessageAsync(Dictionary<string, object> dict)
    {
        if (_wsClient?.State != WebSocketState.Open) return;

        try
        {
            var json = JsonSerializer.Serialize(dict);
            var bytes = Encoding.UTF8.GetBytes(json);
            await _wsClient.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _wsCts?.Token ?? CancellationToken.None);
        }
        catch (Exception ex)
        {
            _log.Error($"[Prov WS] Send error: {ex.Message}");
        }
    }

    /// <summary>
    /// Seconds become milliseconds, e.g. 60 gives 60000 ms; the old timer is stopped and disposed
    /// first so repeated auth_ok messages do not stack timers. Each tick sends a heartbeat frame
    /// and the server answers heartbeat_ack.
    /// </summary>
    private void StartWSHeartbeatTimer()
    {
        _wsHeartbeatTimer?.Stop();
        _wsHeartbeatTimer?.Dispose();

        _wsHeartbeatTimer = new System.Timers.Timer(_wsHeartbeatInterval * 1000);
        _wsHeartbeatTimer.Elapsed += async (_, _) =>
        {
            await SendWSMessageAsync(new Dictionary<string, string> { ["type"] = "heartbeat" });
        };
        _wsHeartbeatTimer.AutoReset = true;
        _wsHeartbeatTimer.Start();
    }

    /// <summary>
    /// A pending reconnect is cancelled first, so only the latest schedule fires.
    /// </summary>
    private void ScheduleWSReconnect()
    {
        _wsReconnectCts?.Cancel();
        WsStatus = ProvisioningWSStatus.Reconnecting;

        _wsReconnectAttempts++;
        // With defaults of 5 s initial and 60 s max, attempts 1 to 4 wait 10, 20, 40 and 60 s,
        // attempts 5 to 10 stay at 60 s, and from attempt 11 each waits 300 s; the delay doubles
        // before the first wait.
        if (_wsReconnectAttempts > 10)
        {
            _wsReconnectDelay = 300; // 5 minutes
        }
        else
        {
            _wsReconnectDelay = Math.Min(_wsReconnectDelay * 2, _wsMaxReconnectDelay);
        }

        _log.Info($"[Prov WS] Reconnect in {(int)_wsReconnectDelay}s (attempt {_wsReconnectAttempts})");

        // The token lets DisconnectWebSocket or a newer schedule cancel this wait.
        _wsReconnectCts = new CancellationTokenSource();
        var token = _wsReconnectCts.Token;
        var delay = _wsReconnectDelay;

        _ = Task.Run(async () =>
        {
            try
            {
                // Reaching ConnectWebSocket cancels _wsReconnectCts again through
                // DisconnectWebSocket, which no longer affects this finished wait.
                await Task.Delay(TimeSpan.FromSeconds(delay), token);
                if (!token.IsCancellationRequested)
                {
                    ConnectWebSocket();
                }
            }
            catch (OperationCanceledException)
            {
                // Reconnect cancelled
            }
        });
    }

    // ─── Locked Settings ───

    public bool IsFieldLocked(string field)
    {
        // Without a config no field is locked.
        return CurrentConfig?.LockedSettings.Contains(field) ?? false;
    }

    // ─── WS Status Helpers ───

    public string WsStatusIcon => WsStatus switch
    {
        ProvisioningWSStatus.Connected => AgentOnline ? "🟢" : "🟡",
        ProvisioningWSStatus.Disconnected => "🔴",
        ProvisioningWSStatus.Connecting => "🔵",
        ProvisioningWSStatus.Reconnecting => "🟠",
        _ => "🔴"
    };

    /// <summary>
    /// Both status properties are computed on each read from WsStatus (and AgentOnline for the
    /// icon).
    /// </summary>
    public string WsStatusLabel => WsStatus switch
    {
        ProvisioningWSStatus.Connected => "Connected",
        ProvisioningWSStatus.Disconnected => "Disconnected",
        ProvisioningWSStatus.Connecting => "Connecting...",
        ProvisioningWSStatus.Reconnecting => "Reconnecting...",
        _ => "Disconnected"
    };

    // ═══════════════════════════════════════════════════
    // ─── HTTP Request Helper ───
    // ═══════════════════════════════════════════════════

    private async Task<Dictionary<string, object?>> ApiRequestAsync(string endpoint, Dictionary<string, object?> body)
    {
        // Every call is a JSON POST; the reply is returned as a dictionary of JsonElement values.
        var url = $"{ServerBaseURL}{ProvisioningBase}{endpoint}";
        var jsonBody = JsonSerializer.Serialize(body);
        var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

        // The logged body has its license key, secrets and session token masked and is capped at
        // 800 characters.
        _log.Info($"[Prov] POST {url} body={SafeBodyPreview(jsonBody)}");

        HttpResponseMessage httpResponse;
        try
        {
            httpResponse = await _httpClient.PostAsync(url, content);
        }
        catch (TaskCanceledException)
        {
            // HttpClient's 30 s timeout appears as TaskCanceledException and becomes code TIMEOUT
            // with status 0; transport failures become NETWORK with status 0.
            throw new ProvisioningAPIException("TIMEOUT", "Request timed out", 0);
        }
        catch (HttpRequestException ex)
        {
            throw new ProvisioningAPIException("NETWORK", $"Network error: {ex.Message}", 0);
        }

        // Read raw response body BEFORE parsing JSON so we can log it on failure.
        var rawText = await httpResponse.Content.ReadAsStringAsync();
        // The body is read before parsing so the raw text can be logged, always through
        // RedactSecrets.
        var statusCode = (int)httpResponse.StatusCode;

        _log.Info($"[Prov] ← {statusCode} from {endpoint}, body={TruncateForLog(RedactSecrets(rawText))}");

        Dictionary<string, object?>? responseDict = null;
        try
        {
            // An empty or whitespace body leaves null and ends in the "Empty response" exception
            // below, even on status 200.
            if (!string.IsNullOrWhiteSpace(rawText))
            {
                responseDict = JsonSerializer.Deserialize<Dictionary<string, object?>>(rawText);
            }
        }
        catch (Exception ex)
        {
            // A non-JSON body gives code HTTP_<status>, e.g. an HTML page with status 502 gives
            // HTTP_502.
            _log.Error($"[Prov] Failed to parse response from {endpoint} (status={statusCode}): {ex.Message}. Body: {TruncateForLog(RedactSecrets(rawText))}");
            // Convert to a clean API exception so upstream error handlers show a real message.
            throw new ProvisioningAPIException(
                $"HTTP_{statusCode}",
                $"Server returned status {statusCode} with non-JSON body: {TruncateForLog(rawText)}",
                statusCode);
        }

        if (responseDict == null)
        {
            throw new ProvisioningAPIException($"HTTP_{statusCode}", $"Empty response (status {statusCode})", statusCode);
        }

        // For a JSON error body, code comes from "code" else HTTP_<status>, and message from
        // "message", then "error", then "Server error"; e.g. status 409 with code EXTENSION_IN_USE
        // gives that Code and HttpStatus 409.
        if (statusCode >= 400)
        {
            var code = GetStringFromDict(responseDict, "code") ?? $"HTTP_{statusCode}";
            var message = GetStringFromDict(responseDict, "message")
                        ?? GetStringFromDict(responseDict, "error")
                        ?? "Server error";
            _log.Error($"[Prov] {endpoint} error: status={statusCode} code={code} message={message}");
            throw new ProvisioningAPIException(code, message, statusCode);
        }

        // Statuses below 400 are returned as-is; callers check "success" or "status" themselves.
        return responseDict;
    }

    /// <summary>
    /// Clip very large response bodies so logs stay manageable.
    /// </summary>
    private static string TruncateForLog(string? s)
    {
        // Null or empty input logs as "<empty>".
        if (string.IsNullOrEmpty(s)) return "<empty>";
        const int max = 800;
        // E.g. a 1000-character body keeps its first 800 characters followed by "… (1000 chars
        // total)".
        return s.Length <= max ? s : s[..max] + $"… ({s.Length} chars total)";
    }

    /// <summary>
    /// Masks secret values (passwords, API secrets, session tokens) in a JSON text before logging.
    /// </summary>
    private static string RedactSecrets(string? s)
    {
        if (string.IsNullOrEmpty(s)) return s ?? "";
        // Only string values of the keys password, api_secret, session_token and secret are
        // masked, e.g. "password":"abc" becomes "password":"REDACTED"; numeric values and other
        // keys pass through.
        return System.Text.RegularExpressions.Regex.Replace(
            s,
            @"(""(?:password|api_secret|session_token|secret)""\s*:\s*"")[^""]*("")",
            "$1REDACTED$2");
    }

    /// <summary>
    /// Sensitive fields (license key, session token) are best-effort masked before logging.
    /// The machine_id and extension numbers are kept readable — they are not secret.
    /// </summary>
    private static string SafeBodyPreview(string jsonBody)
    {
        // Cheap redaction: replace value of "license_key" with a short prefix string.
        var redacted = System.Text.RegularExpressions.Regex.Replace(
            jsonBody,
            @"(""license_key""\s*:\s*"")([^""]{0,4})[^""]*("")",
            "$1$2…REDACTED$3");
        // The license key keeps up to its first four characters, e.g. "ABCDEFGH" becomes
        // "ABCD…REDACTED"; RedactSecrets then masks the session token, and the result is capped.
        return TruncateForLog(RedactSecrets(redacted));
    }

    /// <summary>
    /// Unknown codes use the fallback text, e.g. TIMEOUT shows "Request timed out".
    /// </summary>
    private static string ProvisioningErrorMessage(string code, string fallback)
    {
        return code switch
        {
            "EXTENSION_IN_USE" => "This extension is already in use on another device. Contact your administrator.",
            "EXTENSION_NOT_FOUND" => "Extension not found. Please select a different one.",
            "EXTENSION_DISABLED" => "This extension has been disabled.",
            "PROVISIONING_NOT_AVAILABLE" => "Auto-provisioning is not available on your license.",
            "SERVER_NOT_CONFIGURED" => "Server not configured. Contact your administrator.",
            "SESSION_REVOKED" => "Your session was revoked by the administrator.",
            "SESSION_EXPIRED" => "Session has expired. Please re-provision.",
            "RATE_LIMITED" => "Too many attempts. Please wait a moment.",
            _ => fallback
        };
    }

    // ─── JSON Helpers ───

    private static string? GetStringFromResponse(Dictionary<string, object?> dict, string key)
    {
        // Unlike GetStringFromDict this needs a non-null dictionary; numbers and JSON null give
        // null.
        if (dict.TryGetValue(key, out var obj) && obj is JsonElement elem && elem.ValueKind == JsonValueKind.String)
            return elem.GetString();
        return null;
    }

    /// <summary>
    /// A null dictionary or a non-string value gives null, so callers fall back with ??.
    /// </summary>
    private static string? GetStringFromDict(Dictionary<string, object?>? dict, string key)
    {
        if (dict == null) return null;
        if (dict.TryGetValue(key, out var obj) && obj is JsonElement elem && elem.ValueKind == JsonValueKind.String)
            return elem.GetString();
        return null;
    }

    /// <summary>
    /// Only JSON numbers that fit in Int32 count; the string "5060" gives null.
    /// </summary>
    private static int? GetIntFromDict(Dictionary<string, object?>? dict, string key)
    {
        if (dict == null) return null;
        if (dict.TryGetValue(key, out var obj) && obj is JsonElement elem && elem.ValueKind == JsonValueKind.Number && elem.TryGetInt32(out var val))
            return val;
        return null;
    }

    /// <summary>
    /// Any JSON number readable as double counts, e.g. 2.5 for a heartbeat interval.
    /// </summary>
    private static double? GetDoubleFromDict(Dictionary<string, object?>? dict, string key)
    {
        if (dict == null) return null;
        if (dict.TryGetValue(key, out var obj) && obj is JsonElement elem && elem.ValueKind == JsonValueKind.Number && elem.TryGetDouble(out var val))
            return val;
        return null;
    }

    /// <summary>
    /// Only JSON true or false count; the string "true" gives null.
    /// </summary>
    private static bool? GetBoolFromDict(Dictionary<string, object?>? dict, string key)
    {
        if (dict == null) return null;
        if (dict.TryGetValue(key, out var obj) && obj is JsonElement elem)
        {
            if (elem.ValueKind == JsonValueKind.True) return true;
            if (elem.ValueKind == JsonValueKind.False) return false;
        }
        return null;
    }

    /// <summary>
    /// Re-parses the raw text so the result is a standalone dictionary of JsonElement values; a
    /// non-object value gives null.
    /// </summary>
    private static Dictionary<string, object?>? GetDictFromResponse(Dictionary<string, object?>? dict, string key)
    {
        if (dict == null) return null;
        if (dict.TryGetValue(key, out var obj) && obj is JsonElement elem && elem.ValueKind == JsonValueKind.Object)
            return JsonSerializer.Deserialize<Dictionary<string, object?>>(elem.GetRawText());
        return null;
    }

    /// <summary>
    /// Non-string items are skipped, and a missing or non-array value gives an empty list, never
    /// null.
    /// </summary>
    private static List<string> GetStringArrayFromResponse(Dictionary<string, object?>? dict, string key)
    {
        if (dict == null) return new List<string>();
        if (dict.TryGetValue(key, out var obj) && obj is JsonElement elem && elem.ValueKind == JsonValueKind.Array)
        {
            var result = new List<string>();
            foreach (var item in elem.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                    result.Add(item.GetString() ?? "");
            }
            return result;
        }
        return new List<string>();
    }

    /// <summary>
    /// A non-object element gives an empty dictionary; property values are kept as JsonElement.
    /// </summary>
    private static Dictionary<string, object?> JsonElementToDictionary(JsonElement elem)
    {
        var dict = new Dictionary<string, object?>();
        if (elem.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in elem.EnumerateObject())
            {
                dict[prop.Name] = prop.Value;
            }
        }
        return dict;
    }

    /// <summary>
    /// Stops the heartbeat and socket and disposes the HTTP client once; later calls return at
    /// once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        StopHeartbeatTimer();
        DisconnectWebSocket();
        _httpClient.Dispose();
        GC.SuppressFinalize(this);
    }

    // ─── API Exception ───

    public class ProvisioningAPIException : Exception
    {
        /// <summary>
        /// Either the server's error code or TIMEOUT, NETWORK or HTTP_&lt;status&gt;; HttpStatus is
        /// 0 when no response arrived.
        /// </summary>
        public string Code { get; }
        public int HttpStatus { get; }

        public ProvisioningAPIException(string code, string message, int httpStatus) : base(message)
        {
            Code = code;
            HttpStatus = httpStatus;
        }
    }
}
