using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using NorroLor.Models;
using NorroLor.Views;

using Application = System.Windows.Application;
using Window = System.Windows.Window;

namespace NorroLor.Services
{
    /// <summary>
    /// Orchestrates initialization, network-recovery, and shutdown of the application.
    /// </summary>
    public class AppStateService
    {
        private readonly LogService _log;
        private readonly SettingsService _settings;
        private readonly SIPService _sip;
        private readonly LicenseService _license;
        private readonly FeatureGateService _featureGate;
        private readonly AMIService _ami;
        private readonly IntegrationService _integration;
        private readonly ContactsService _contacts;
        private readonly ProvisioningService _provisioning;
        private readonly PresenceService _presence;
        private readonly LabelMappingService _labelMapping;
        private readonly SMSWapiService _smsWapi;
        private readonly UpdateService _update;
        private readonly FeedbackService _feedback;
        private readonly RingtoneService _ringtone;
        private readonly TrayIconService _trayIcon;
        private readonly CommandHookService _commandHooks;
        private AudioDeviceWatcher? _audioWatcher;

        /// <summary>True once InitializeAsync has completed successfully.</summary>
        public bool IsInitialized { get; private set; }
        private bool _audioApplyPending;   // true if audio apply was deferred due to active call
        private volatile bool _reconnectQueued;                 // a reconnect arrived while one was running
        private readonly SemaphoreSlim _recoveryGate = new(1, 1); // single-flight reconnect
        private string _queuedReason = "";

        // Call data cache — keyed by normalized phone number (last 9 digits)
        private readonly Dictionary<string, AMICallInfo> _callDataByPhone = new();
        private readonly Dictionary<string, Dictionary<string, IntegrationData>> _crmDataByPhone = new();
        private readonly object _crmLock = new();
        private readonly HashSet<string> _crmLookupsInFlight = new();
        private int _initGuard;  // 0 = not started, 1 = running/completed. Interlocked guard against double-invocation.

        public AppStateService(LogService log, SettingsService settings, SIPService sip,
            FeatureGateService featureGate, LicenseService license, AMIService ami,
            IntegrationService integration, ContactsService contacts,
            ProvisioningService provisioning, PresenceService presence,
            LabelMappingService labelMapping, SMSWapiService smsWapi,
            UpdateService update, FeedbackService feedback, RingtoneService ringtone,
            TrayIconService trayIcon, CommandHookService commandHooks)
        {
            _log = log;
            _settings = settings;
            _sip = sip;
            _featureGate = featureGate;
            _license = license;
            _ami = ami;
            _integration = integration;
            _contacts = contacts;
            _provisioning = provisioning;
            _presence = presence;
            _labelMapping = labelMapping;
            _smsWapi = smsWapi;
            _update = update;
            _feedback = feedback;
            _ringtone = ringtone;
            _trayIcon = trayIcon;
            _commandHooks = commandHooks;

            // Wire service references into SIPService for events that need cross-service access
            _sip.CommandHooks = _commandHooks;
            _sip.IntegrationService = _integration;

            // Wire AMI CallerID events → cache + route to correct window
            // Called on AMI TCP thread — just cache data and route to window (no MessageBox/dialog)
            _ami.CurrentCallInfoChanged += OnAMICallInfoChanged;

            // Wire WebSocket call events → route to correct window with PBX data
            _provisioning.IncomingCallFromWS += (_, data) => HandleWSCallData(data, isEnd: false);
            _provisioning.CallUpdateFromWS += (_, data) => HandleWSCallData(data, isEnd: false);
            _provisioning.CallEndFromWS += (_, data) => HandleWSCallData(data, isEnd: true);

            // Wire provisioning → messaging configure
            _provisioning.MessagingProvisioned += (_, b) =>
            {
                _log.Info("[AppState] Re-configuring messaging after provisioning push");
                _smsWapi.Configure(b);
            };
        }

        /// <summary>
        /// Full startup sequence — runs in background after UI is visible.
        /// </summary>
        public async Task InitializeAsync()
        {
            // Interlocked guard against double-invocation: only the first call wins.
            if (Interlocked.CompareExchange(ref _initGuard, 1, 0) != 0)
            {
                _log.Warning("AppState: InitializeAsync() called again — already running/completed, skipping.");
                return;
            }

            _log.Info("AppState: Beginning initialization sequence...");

            try
            {
                // Log level from prefs: when off (the default) the Debug logs are skipped at the call-site
                // so they cost nothing; Info/Warning/Error logging is unaffected.
                _log.SetLoggingEnabled(_settings.UiSettings.DetailedLogging);

                // Step 1: License check
                _log.Info("  Checking license...");
                await _license.StartupCheckAsync();

                // Step 1b: Start periodic update checks
                _log.Info("  Starting update checks...");
                _update.StartPeriodicChecks();

                // Step 2: Load provisioning config (if file exists)
                _log.Info("  Provisioning startup check...");
                await _provisioning.StartupCheckAsync();

                // Step 2b: Preload contacts
                // This runs BEFORE SIP registration so contacts are ready when calls arrive
                _log.Info("  Preloading contacts...");
                // Contacts load before SIP registration so they are ready when the first call
                // arrives.
                await _contacts.PreloadContactsAsync();

                // Step 3: Initialize SIP
                _log.Info("  Initializing SIP engine...");
                // Set before Initialize so the engine has the ringtone before any account
                // registers.
                _sip.Ringtone = _ringtone; // plays on the single-call path's SIP ringing event
                _sip.Initialize();
                // Output wake-up and the recording player follow the calls from here on.
                HeadsetWarmupService.Instance.ObserveCalls(_sip);
                RecordingPlayerService.Instance.ObserveCalls(_sip);

                // Watch for USB headset plug/unplug. Apply saved audio settings on each change.
                _audioWatcher = new AudioDeviceWatcher(_log);
                // The watcher can fire from any thread. The work is sent to the UI dispatcher, and
                // events that arrive before the SIP engine is ready are ignored.
                _audioWatcher.DevicesChanged += () =>
                {
                    if (!_sip.IsInitialized) return; // engine not ready yet

                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            _log.Info("[Audio] Hotplug detected — refreshing audio devices");
                            _sip.RefreshAudioDevices();

                            // The device list is refreshed straight away, but the saved device is
                            // applied only once no call is active. An ended call stays listed for a
                            // moment, so only calls that have not ended count.
                            if (_sip.ActiveCalls.Any(c => c.State != CallState.Ended))
                            {
                                // Defer the device switch until the call ends — switching mid-call would drop audio.
                                _log.Info("[Audio] Active call in progress — deferring ApplySavedAudioSettings until call ends");
                                _audioApplyPending = true;
                                return;
                            }

                            ApplySavedAudioSettings();
                        }
                        catch (Exception ex)
                        {
                            _log.Error("[Audio] Hotplug handler crashed: " + ex.Message);
                        }
                    }));
                };
                _audioWatcher.Start();

                // Step 3c: Start presence client
                _log.Info("  Starting presence client...");
                _presence.StartupConnect();

                // Apply deferred audio settings once all calls have ended.
                _sip.OnCallStateChanged += call =>
                {
                    if (!_audioApplyPending) return;
                    if (_sip.ActiveCalls.Any(c => c.State != CallState.Ended)) return; // still have calls

                    // All calls ended — apply the deferred device change
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Checked again on the dispatcher because the call state may have changed
                        // between queueing and running. The flag is cleared before applying, so
                        // the change runs only once.
                        if (_audioApplyPending && !_sip.ActiveCalls.Any(c => c.State != CallState.Ended))
                        {
                            _log.Info("[Audio] Calls ended — applying deferred audio settings");
                            _audioApplyPending = false;
                            try { ApplySavedAudioSettings(); } catch (Exception ex) { _log.Error("[Audio] Deferred apply failed: " + ex.Message); }
                        }
                    }));
                };

                // Step 4: Register SIP accounts (enabled ones only, limited by feature gate)
                var maxAccounts = _featureGate.MaxSipAccounts;
                // The account limit from the feature gate applies in settings order. Enabled
                // accounts beyond the first maxAccounts are never registered.
                var accountsToRegister = _settings.Accounts.Where(a => a.Enabled).Take(maxAccounts);
                foreach (var account in accountsToRegister)
                {
                    _sip.RegisterAccount(account);
                }

                // Step 5: Subscribe BLF entries (limited by feature gate)
                var maxBLF = _featureGate.MaxBLF;
                // A value of -1 means no BLF limit and 0 means no subscriptions. Any other value
                // takes that many entries from the start of the list.
                var blfEntries = maxBLF == -1 ? _settings.BlfEntries : maxBLF == 0 ? Enumerable.Empty<BLFEntry>() : _settings.BlfEntries.Take(maxBLF);
                _sip.SubscribeBLF(blfEntries);

                // Step 5b: Re-subscribe BLF when provisioning state changes
                _provisioning.StateChanged += (_, _) =>
                {
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            var maxBlf = _featureGate.MaxBLF;
                            var entries = maxBlf == -1
                                ? _settings.BlfEntries
                                : maxBlf == 0
                                    ? Enumerable.Empty<BLFEntry>()
                                    : _settings.BlfEntries.Take(maxBlf);
                            _sip.SubscribeBLF(entries);
                            _log.Info($"[BLF] Re-subscribed {entries.Count()} entries after provisioning change");
                        }
                        catch (Exception ex) { _log.Error("[BLF] Re-subscribe after provisioning failed: " + ex.Message); }
                    }));
                };

                // Step 6: Apply saved audio device settings
                ApplySavedAudioSettings();

                // Step 7: Connect AMI (Caller ID) if AmiSettings.Enabled
                _log.Info($"  PBX connection mode: {_settings.PbxConnectionMode}");
                // AMI is used only when the mode is AMI and it is enabled. A connect failure is
                // logged and startup continues without caller data.
                if (_settings.PbxConnectionMode == PBXConnectionMode.AMI && _settings.AmiSettings.Enabled)
                {
                    try
                    {
                        await _ami.ConnectAsync(_settings.AmiSettings);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("  AMI connect failed at startup (non-fatal): " + ex.Message);
                    }
                }
                else if (_settings.PbxConnectionMode == PBXConnectionMode.Agent)
                {
                    _log.Info("  Agent mode: WebSocket handled by ProvisioningManager");
                }

                // Step 8: Activate enabled CRM integrations
                foreach (var integration in _settings.Integrations.Where(i => i.Enabled))
                    await _integration.InitializeIntegrationAsync(integration);

                // Step 8b: Retry any CRM integrations that didn't come online
                var failedIntegrations = _settings.Integrations
                    .Where(i => i.Enabled && (!_integration.IntegrationStatuses.TryGetValue(i.Id, out var s) || !s.Connected))
                    .ToList();
                if (failedIntegrations.Count > 0)
                {
                    _log.Info($"  {failedIntegrations.Count} CRM integration(s) failed — retrying in 3s");
                    // Runs in the background so startup is not held up by the delay. Exceptions
                    // are caught per integration, so one failure does not stop the rest.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(3000);
                        foreach (var integration in failedIntegrations)
                        {
                            _log.Info($"  Retrying CRM integration: {integration.Name}");
                            try { await _integration.InitializeIntegrationAsync(integration); }
                            catch (Exception ex) { _log.Error($"  CRM retry failed: {integration.Name}: {ex.Message}"); }
                        }
                    });
                }

                // Step 9: Retry queued feedback
                _ = Task.Run(async () => await _feedback.RetryQueuedFeedbackAsync());

                // Step 10: Initialize system tray (always, regardless of minimizeToTray setting)
                _log.Info("  Initializing system tray...");
                _trayIcon.Initialize();

                // Step 11: Messaging — always configure (user might enable later)
                _smsWapi.Configure(_settings.SmsWapiSettings);

                IsInitialized = true;
                _log.Info("AppState: Initialization complete. ");
            }
            catch (Exception ex)
            {
                _log.Error("AppState: Initialization failed", ex);
            }
        }

        /// <summary>
        /// Re-apply audio device settings from saved AudioSettings.
        /// </summary>
        public void ApplySavedAudioSettings()
        {
            _log.Info("Applying saved audio settings...");

            // Refresh device lists — PJSIP device IDs can shift between sessions
            _sip.RefreshAudioDevices();

            var audio = _settings.AudioSettings;
            // Both lookups run after the refresh above, so the IDs come from the current device
            // lists.
            var inputId = FindDeviceByName(audio.InputDevice, isInput: true);
            var outputId = FindDeviceByName(audio.OutputDevice, isInput: false);

            _log.Info($"Saved input: '{audio.InputDevice}' → id:{inputId}");
            _log.Info($"Saved output: '{audio.OutputDevice}' → id:{outputId}");

            // Volume + echo are scalar — fast and safe, apply synchronously
            _sip.SetInputVolume((int)(audio.InputVolume * 100));
            _sip.SetOutputVolume((int)(audio.OutputVolume * 100));
            _sip.SetEchoCancellation(audio.EchoCancellation);
            _sip.DtmfMethod = (SIPService.DTMFMethod)audio.DtmfMethod;
            _log.Info("[Audio] Volume + echo settings applied");

            // Device IDs:
            //   1. Skip entirely if both IDs are 0 - PJSIP defaults are already in effect
            //   2. Otherwise apply after a 3s delay on the Dispatcher, catching any failure

            if (inputId == 0 && outputId == 0)
            {
                _log.Info("[Audio] Both devices are default (0) — skipping pjsua_set_snd_dev (PJSIP uses defaults)");
                return;
            }

            // The device switch is delayed by 3 seconds and runs on the UI dispatcher. A failure
            // only logs, and the engine keeps its default devices.
            _ = Task.Run(async () =>
            {
                await Task.Delay(3000);

                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        _log.Info($"[Audio] Applying saved devices (delayed): input={inputId}, output={outputId}");
                        _sip.SetAudioDevices(inputId, outputId);
                        _log.Info("[Audio] Saved devices applied successfully");
                    }
                    catch (Exception ex)
                    {
                        _log.Error("[Audio] Failed to apply saved devices (delayed): " + ex.Message);
                        _log.Info("[Audio] PJSIP will use default devices");
                    }
                }));
            });
        }

        private int FindDeviceByName(string savedName, bool isInput)
        {
            var devices = isInput ? _sip.InputDevices : _sip.OutputDevices;
            // Returns 0 when the list is empty. A saved name that is not found falls back to the
            // first device and is not treated as an error.
            if (devices.Count == 0) return 0;

            // If saved name is empty/default, use first device
            if (string.IsNullOrEmpty(savedName))
                return devices.First().Id;

            // Find by exact name match
            var match = devices.FirstOrDefault(d => d.Name == savedName);
            if (match != null) return match.Id;

            // Fallback to first device
            return devices.First().Id;
        }

        /// <summary>
        /// Graceful shutdown — unregister SIP/AMI/WebSocket, only save settings at the very end.
        /// </summary>
        public async Task ShutdownAsync()
        {
            _log.Info("AppState: Beginning shutdown sequence...");

            try
            {
                _log.Info("  Stopping update checks...");
                _update.StopPeriodicChecks();
                _update.Dispose();

                _log.Info("  Shutting down system tray...");
                _trayIcon.Shutdown();
                _ringtone.StopRingtone();
                _ringtone.Dispose();

                _log.Info("  Stopping messaging...");
                _smsWapi.StopPolling();

                _log.Info("  Shutting down integrations...");
                _integration.ShutdownAll();

                _log.Info("  Shutting down presence client...");
                _presence.Dispose();

                _log.Info("  Disconnecting from PBX...");
                await _ami.DisconnectAsync();

                // Calls are hung up and accounts unregistered before the engine is shut down.
                _log.Info("  Shutting down SIP engine...");
                _sip.HangupAll();
                _sip.UnregisterAllAccounts();
                _sip.Shutdown();

                // Save all settings before exit
                _log.Info("  Saving settings...");
                _settings.SaveAll();

                _log.Info("AppState: Shutdown complete. ");
            }
            catch (Exception ex)
            {
                _log.Error("AppState: Shutdown error", ex);
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Graceful pause for sleep/suspend (waits for any in-flight recovery to finish).
        /// </summary>
        public async Task PauseForSleepAsync()
        {
            _log.Info("AppState: Pausing for sleep...");
            // Unlike a reconnect request, this waits for the gate. A running reconnect finishes
            // before the connections are torn down, so it cannot bring them back up after the
            // pause.
            await _recoveryGate.WaitAsync();
            try
            {
                _sip.PauseForNetworkLoss();
                await _ami.DisconnectAsync();
                _provisioning.DisconnectWebSocket();
                _presence.DisconnectForSleep();   // don't queue a reconnect against a sleeping network
            }
            finally { _recoveryGate.Release(); }
        }

        /// <summary>
        /// Full reconnection — both IP change AND general resume/power. Single-flight.
        /// </summary>
        public async Task PerformFullReconnectionAsync(string reason)
        {
            // A zero timeout means this call never waits. If the gate is busy, the request is
            // recorded as queued and the method returns at once.
            if (!await _recoveryGate.WaitAsync(0))
            {
                // A reconnect is already running — queue a re-run.
                _queuedReason = reason;
                _reconnectQueued = true;
                _log.Warning("Reconnection already in progress — coalescing (" + reason + ")");
                return;
            }
            try
            {
                // Loop while a follow-up reconnect was queued during this pass.
                do
                {
                    // Cleared before the pass, not after, so a request that is queued while the
                    // pass runs keeps the flag set and causes another iteration.
                    _reconnectQueued = false;
                    await RunReconnectionOnceAsync(reason);
                    reason = _queuedReason;
                } while (_reconnectQueued);
            }
            finally
            {
                _recoveryGate.Release();
            }
        }

        // One reconnect pass, run under the recovery gate.
        private async Task RunReconnectionOnceAsync(string reason)
        {
            _log.Info("Starting full reconnection (reason: " + reason + ")...");
            _sip.PauseForNetworkLoss();

            await _sip.HandleNetworkRecoveryAsync();

            if (_settings.PbxConnectionMode == PBXConnectionMode.AMI
                && _settings.AmiSettings.Enabled && !_ami.IsConnected)
            {
                _log.Info("Reconnecting AMI...");
                await _ami.ConnectAsync(_settings.AmiSettings);
            }
            else if (_settings.PbxConnectionMode == PBXConnectionMode.Agent)
            {
                _log.Info("Agent mode — re-arming provisioning WebSocket");
                _provisioning.EnsureWebSocketConnected();
            }

            _presence.EnsureConnected();   // backstop: carry the full resume through presence

            _log.Info("Full reconnection complete (reason: " + reason + ").");
        }

        /// <summary>
        /// Network lost handler — pauses SIP so ICE doesn't fire spuriously.
        /// </summary>
        public async Task HandleNetworkLossAsync()
        {
            _log.Info("AppState: Network lost — pausing SIP operations...");
            // Waits for any running reconnect so the pause is not undone by a pass that is still
            // in progress.
            await _recoveryGate.WaitAsync();   // wait for any in-flight cycle
            try { _sip.PauseForNetworkLoss(); }
            finally { _recoveryGate.Release(); }
        }

        /// <summary>
        /// Emergency shutdown — immediate, synchronous. Used only on crash/unhandled exception.
        /// </summary>
        public void EmergencyShutdown()
        {
            _log.Warning("AppState:  EMERGENCY SHUTDOWN");

            try
            {
                _sip.HangupAll();
                _sip.Shutdown();
                _settings.SaveAll();
            }
            catch (Exception ex)
            {
                _log.Error("AppState: Emergency shutdown error: " + ex.Message);
            }
        }

        // ==================================================================
        // Call data cache — normalize phone numbers, query CRM, push to windows
        // ==================================================================

        public static string NormalizePhoneKey(string phone)
        {
            // Null or blank input gives "". Callers treat an empty key as "no number" and skip
            // caching.
            if (string.IsNullOrWhiteSpace(phone)) return "";
            // SIP URIs like "sip:query@127.0.0.1" → strip "sip:" prefix and "@domain" suffix
            var stripped = phone;
            var atIdx = phone.IndexOf('@');
            if (atIdx >= 0) stripped = phone[..atIdx];
            if (stripped.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
                stripped = stripped[4..];
            var digits = new string(stripped.Where(char.IsDigit).ToArray());
            // Only the last 9 digits are kept, so the same number in local and international form
            // maps to one key. For example, "+44 7700 900123" gives "700900123". Two numbers that
            // differ only before those 9 digits share a key.
            if (digits.Length > 9) digits = digits[^9..];
            return digits;
        }

        private void OnAMICallInfoChanged(AMICallInfo info)
        {
            if (info == null) return;
            var phoneKey = NormalizePhoneKey(info.CallerIdNum ?? "");
            if (string.IsNullOrEmpty(phoneKey)) return;

            // Cache the PBX data
            _callDataByPhone[phoneKey] = info;
            _log.Info($"[AppState] Cached AMI call info for {phoneKey}: DID={info.DidNumber}, IVR={info.IvrName}, Queue={info.QueueName}");

            // Push to the floating call window if one exists for this phone number
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                var fcwManager = App.GetService<FloatingCallWindowManager>();
                fcwManager?.UpdateCallData(phoneKey, info);
            });

            // Trigger CRM lookup
            _ = EnsureCRMLookupAsync(phoneKey, info.CallerIdNum ?? "");
        }

        /// <summary>
        /// Look up cached call info for a phone number.
        /// </summary>
        public AMICallInfo? GetCachedCallInfo(string phone)
        {
            var key = NormalizePhoneKey(phone);
            return _callDataByPhone.TryGetValue(key, out var info) ? info : null;
        }

        /// <summary>
        /// Look up cached CRM data for a phone number.
        /// </summary>
        public Dictionary<string, IntegrationData>? GetCachedCRMData(string phone)
        {
            var key = NormalizePhoneKey(phone);
            lock (_crmLock)
                return _crmDataByPhone.TryGetValue(key, out var data) ? data : null;
        }

        public async Task EnsureCRMLookupAsync(string phoneKey, string rawPhone)
        {
            // Skip if already looked up
            lock (_crmLock)
            {
                if (_crmDataByPhone.ContainsKey(phoneKey) || !_crmLookupsInFlight.Add(phoneKey)) return;
            }

            try
            {
                var results = await _integration.LookupCallerAsync(rawPhone);
                if (results.Count > 0)
                {
                    lock (_crmLock)
                        _crmDataByPhone[phoneKey] = results;
                    _log.Info($"[AppState] CRM lookup for {phoneKey}: {results.Count} results");

                    Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        var fcwManager = App.GetService<FloatingCallWindowManager>();
                        fcwManager?.UpdateCRMData(phoneKey, results);
                    });
                }
                else
                {
                    // No results — leave the popup's CRM data empty.
                    _log.Info($"[AppState] CRM lookup for {phoneKey}: 0 results — popup left empty");
                }
            }
            catch (Exception ex)
            {
                _log.Error($"[AppState] CRM lookup failed for {phoneKey}: {ex.Message}");
            }
            finally
            {
                lock (_crmLock)
                    _crmLookupsInFlight.Remove(phoneKey);
            }
        }

        /// <summary>
        /// Enrich an active call with cached WS data (case: WS data arrived BEFORE the call started).
        /// Copies a matching cached entry to the remote number's entry.
        /// </summary>
        public void EnrichCallFromCachedWS(ActiveCall call)
        {
            // Only incoming calls are enriched.
            if (call.Direction != CallDirection.Incoming) return;

            var callPhoneKey = NormalizePhoneKey(call.RemoteAddress);
            if (string.IsNullOrEmpty(callPhoneKey)) return;

            // If an entry already exists under this call's own key, it is left as it is and not
            // overwritten by a looser match.
            if (_callDataByPhone.ContainsKey(callPhoneKey)) return; // already has data under correct key

            // Look for WS-cached data under any key that references this call
            AMICallInfo? candidate = null;
            // Matching by destination_extension does not break the loop. If several entries match,
            // the last one found wins, while an exact key match stops at once.
            foreach (var (key, info) in _callDataByPhone)
            {
                if (key == callPhoneKey)
                {
                    candidate = info;
                    break;
                }
                // Also match via destination_extension
                if (!string.IsNullOrEmpty(info.DestinationExtension))
                {
                    if (_settings.Accounts.Any(a => a.Username == info.DestinationExtension))
                    {
                        candidate = info;
                    }
                }
            }

            if (candidate == null)
            {
                _log.Info($"[AppState] EnrichCallFromCachedWS: no cached WS data for call {call.Id} (RemoteAddress={call.RemoteAddress}, key={callPhoneKey})");
                return;
            }

            _callDataByPhone[callPhoneKey] = candidate;
            _log.Info($"[AppState] EnrichCallFromCachedWS: copied WS entry to callDataByPhone[{callPhoneKey}] (DID={candidate.DidNumber}, Queue={candidate.QueueName}, destExt={candidate.DestinationExtension}) for call {call.Id}");

            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                var fcwManager = App.GetService<FloatingCallWindowManager>();
                fcwManager?.UpdateCallData(callPhoneKey, candidate, candidate.QueueWaitTime);
            });
        }

        // ==================================================================
        // WebSocket real-time call events
        // ==================================================================

        private void HandleWSCallData(Dictionary<string, object> data, bool isEnd)
        {
            // Only use WS in Agent mode
            if (_settings.PbxConnectionMode != PBXConnectionMode.Agent)
            {
                _log.Info($"[WS] Ignoring WS call data — mode is {_settings.PbxConnectionMode}, not agent");
                return;
            }

            // Log raw dict for diagnostics (debug-level: skipped entirely unless detailed logging is on)
            if (_log.IsLoggingEnabled)
            {
                _log.Debug("[WS] === RAW DATA DUMP ===");
                foreach (var kv in data.OrderBy(k => k.Key))
                    _log.Debug($"[WS]   {kv.Key} = {kv.Value}");
            }

            var callerId = WsStr(data, "caller_id_num") ?? "";
            var uniqueId = WsStr(data, "unique_id") ?? "";
            var phoneKey = NormalizePhoneKey(callerId);

            // Fallback: if caller_id_num is empty, resolve phoneKey from unique_id → callDataByPhone
            if (string.IsNullOrEmpty(phoneKey) && !string.IsNullOrEmpty(uniqueId))
            {
                // Used when the event has no caller number, such as a later update for a call
                // already cached. The unique_id links it to the entry stored earlier.
                var byUid = _callDataByPhone.FirstOrDefault(kvp =>
                    kvp.Value is AMICallInfo info && info.UniqueId == uniqueId);
                // FirstOrDefault on a dictionary returns a default pair with a null Key when
                // nothing matches, hence this check.
                if (!string.IsNullOrEmpty(byUid.Key))
                {
                    phoneKey = byUid.Key;
                    _log.Info($"[WS] Resolved phoneKey={phoneKey} from unique_id={uniqueId}");
                }
            }

            if (string.IsNullOrEmpty(phoneKey))
            {
                _log.Info($"[WS] No phoneKey for event (caller_id_num='{callerId}', unique_id='{uniqueId}') — skipping");
                return;
            }

            _log.Info($"[WS] HandleWSCallData phoneKey={phoneKey} uniqueId={uniqueId} isEnd={isEnd}");

            if (isEnd)
            {
                // Also removes every other key that holds the same call, such as the extra
                // SIP-remote key stored below, so no entry for the ended call is left.
                _callDataByPhone.Remove(phoneKey);
                var keysToRemove = _callDataByPhone.Where(kvp => kvp.Value.UniqueId == uniqueId).Select(kvp => kvp.Key).ToList();
                foreach (var key in keysToRemove) { _callDataByPhone.Remove(key); _log.Info($"[WS] Also removing callDataByPhone[{key}] (same uniqueId)"); }
                _log.Info($"[WS] Call ended for {phoneKey}");
                return;
            }

            // Don't reuse cached data if it belongs to a different call (different uniqueId)
            var existing = _callDataByPhone.TryGetValue(phoneKey, out var eData) ? eData : null;
            // The same number can call again. A different uniqueId means the old entry belongs to
            // an earlier call, so its fields must not fill gaps in this one.
            if (existing != null && existing.UniqueId != uniqueId)
            {
                _log.Info($"[WS] New call detected (different uniqueId), clearing old data for {phoneKey}");
                existing = null;  // overwrite with fresh data below
            }

            // Extract fields from WS event dict
            var routeLabel = WsStr(data, "route_label");
            var didDescription = WsStr(data, "did_description") ?? routeLabel;
            var inboundRouteLabel = WsStr(data, "inbound_route_label") ?? routeLabel;
            var wsDid = WsStr(data, "did");
            // A DID of "s" is not used as a number. incoming_destination is used instead.
            var didNumber = wsDid == "s" ? null : wsDid;
            if (didNumber == null)
            {
                didNumber = WsStr(data, "incoming_destination");
            }

            // Build AMICallInfo from WS data — use existing field as fallback when WS has no value
            var info = new AMICallInfo
            {
                UniqueId = uniqueId,
                CallerIdNum = string.IsNullOrEmpty(callerId) ? existing?.CallerIdNum : callerId,
                CallerIdName = WsStr(data, "caller_id_name") ?? existing?.CallerIdName,
                Direction = (WsStr(data, "direction") ?? "inbound") == "outbound" ? CallDirection.Outgoing : CallDirection.Incoming,
                DidNumber = didNumber ?? existing?.DidNumber,
                DidDescription = didDescription ?? existing?.DidDescription,
                InboundRouteLabel = inboundRouteLabel ?? existing?.InboundRouteLabel,
                IvrPath = WsStr(data, "ivr_selection") ?? existing?.IvrPath,
                IvrName = WsStr(data, "ivr_name") ?? existing?.IvrName,
                QueueName = WsStr(data, "queue_name") ?? existing?.QueueName,
                QueueDescription = WsStr(data, "queue_description") ?? existing?.QueueDescription,
                QueueWaitTime = WsInt(data, "queue_wait_time") ?? existing?.QueueWaitTime,
                Channel = WsStr(data, "channel") ?? existing?.Channel ?? "",
                DestinationExtension = string.IsNullOrEmpty(WsStr(data, "destination_extension")) ? existing?.DestinationExtension : WsStr(data, "destination_extension"),
            };

            // Cache under phone key
            var destExt = WsStr(data, "destination_extension") ?? "";
            var totalWait = WsInt(data, "total_wait_time");
            _callDataByPhone[phoneKey] = info;
            _log.Info($"[WS] Stored callDataByPhone[{phoneKey}]: DID={info.DidNumber}, IVR={info.IvrName}, Queue={info.QueueName}, destExt={destExt}, totalWait={totalWait}");

            // Also cache under the SIP remote number key (e.g. "1003@127.0.0.1")
            // so window lookup works regardless of which key the window uses
            var allActiveCalls = new List<ActiveCall>();
            allActiveCalls.AddRange(_sip.ActiveCalls);
            if (_sip.IncomingCall != null) allActiveCalls.Add(_sip.IncomingCall);
            if (_sip.CurrentCall != null) allActiveCalls.Add(_sip.CurrentCall);

            string? sipRemoteKey = null;
            string? sipRemoteNumber = null;

            // Deduplicate by call Id (IncomingCall and CurrentCall are separate object instances for the same call)
            var distinctCalls = allActiveCalls.DistinctBy(c => c.Id).ToList();

            bool isDestExtMatch = !string.IsNullOrEmpty(destExt)
                && _settings.Accounts.Any(a => a.Username == destExt);

            ActiveCall? matchedCall = null;
            foreach (var call in distinctCalls)
            {
                // Match 1: by phone key (normalized remote number)
                var remoteKey = NormalizePhoneKey(call.RemoteAddress);
                if (remoteKey == phoneKey)
                {
                    matchedCall = call;
                    _log.Info($"[WS] Matched by phoneKey={phoneKey} for call {call.Id}");
                    break;
                }

                // Also match by destination_extension → extension number from WS
                if (!string.IsNullOrEmpty(destExt))
                {
                    var destAccount = call.AccountId.HasValue
                        ? _settings.Accounts.FirstOrDefault(a => a.Id == call.AccountId.Value)
                        : null;
                    if (destAccount?.Username == destExt)
                    {
                        matchedCall = call;
                        _log.Info($"[WS] Matched by destination_extension={destExt} → account '{destAccount.Username}' for call {call.Id}");
                        break;
                    }
                }
            }

            // Fallback: destination_extension matches one of our user accounts + direction = inbound
            // → this is the SAME physical call the PBX is routing to the user, even when the
            //   WS event caller_id_num disagrees with the live SIP remote URI.
            if (matchedCall == null && isDestExtMatch && info.Direction == CallDirection.Incoming)
            {
                var inboundCalls = distinctCalls.Where(c => c.Direction == CallDirection.Incoming).ToList();
                if (inboundCalls.Count == 1)
                {
                    matchedCall = inboundCalls[0];
                    _log.Info($"[WS] Fallback (destExt={destExt} matches user account): " +
                        $"attributing PBX data to the only active incoming call {matchedCall.Id} (RemoteAddress={matchedCall.RemoteAddress})");
                }
            }

            if (matchedCall != null)
            {
                var sipKey = NormalizePhoneKey(matchedCall.RemoteAddress);
                // A second entry is stored only when the SIP remote number normalizes to a
                // different key. A window keyed by either number then finds the data.
                if (!string.IsNullOrEmpty(sipKey) && sipKey != phoneKey)
                {
                    _callDataByPhone[sipKey] = info;
                    sipRemoteKey = sipKey;
                    sipRemoteNumber = matchedCall.RemoteAddress;
                    _log.Info($"[WS] Also stored callDataByPhone[{sipKey}] (SIP remote key)");
                }
            }

            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                var fcw = App.GetService<FloatingCallWindowManager>();
                fcw?.UpdateCallData(phoneKey, info, totalWait);
                // The second update goes only to the extra SIP-remote key, so no window is updated
                // twice for the same key.
                if (sipRemoteKey != null && sipRemoteKey != phoneKey)
                    fcw?.UpdateCallData(sipRemoteKey, info, totalWait);
            });

            // Trigger CRM lookup for both keys
            _ = EnsureCRMLookupAsync(phoneKey, callerId);
            if (sipRemoteKey != null && sipRemoteKey != phoneKey && sipRemoteNumber != null)
                _ = EnsureCRMLookupAsync(sipRemoteKey, sipRemoteNumber);
        }

        private static string? WsStr(Dictionary<string, object> d, string key)
        {
            if (!d.TryGetValue(key, out var v)) return null;
            // A key that is present with a null value is handled the same as a missing key.
            if (v == null) return null;
            if (v is string s) return s;
            return v?.ToString();
        }
        private static int? WsInt(Dictionary<string, object> d, string key)
        {
            if (!d.TryGetValue(key, out var v)) return null;
            if (v is int i) return i;
            // Large numbers are cast without a check, so long or double values outside the int
            // range wrap or truncate rather than failing.
            if (v is long l) return (int)l;
            if (v is double db) return (int)db;
            if (v is System.Text.Json.JsonElement je && je.TryGetInt32(out int ji)) return ji;
            // Last resort. Any value whose text parses as an int is accepted, which covers numeric
            // strings.
            if (int.TryParse(v?.ToString(), out int t)) return t;
            return null;
        }
    }
}
