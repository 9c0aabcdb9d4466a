using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using NorroLor.Models;
using System.Threading.Tasks;
using Telvario;

namespace NorroLor.Services;

/// <summary>
/// Bridges the TELVARIO SIP stack to the phone: account registration over per-transport
/// stacks, registration retries, INVITE screening and outgoing calls.
/// Engine results are handed back to the UI thread.
/// </summary>
public sealed partial class TelvarioSIPService : SIPService
{
    // =================================================================
    // Registration
    // =================================================================

    private bool RegisterAccountCore(SIPAccount account)
    {
        if (!IsNativeAvailable || !IsInitialized)
        {
            var why = IsNativeAvailable ? "SIP engine not initialized" : "TELVARIO library not available";
            CurrentError = why;
            AccountStatuses[account.Id] = new AccountStatus(account.Id, RegistrationState.Failed, why);
            OnPropertyChanged(nameof(AccountStatuses));
            _log.Error($" [SIP] RegisterAccount({account.DisplayName}) skipped — {why}");
            return false;
        }
        if (_featureGate.CanUsePortKnocking)
            _settings.PerformPortKnock();
        // An earlier retry and engine account for this id are cleared first, so each account has
        // one registration at a time.
        if (_registrationRetries.Remove(account.Id, out var retry)) retry.Cancel();
        if (_accounts.Remove(account.Id.ToString(), out var ea)) RemoveEngineAccount(ea);
        AccountStatuses[account.Id] = new AccountStatus(account.Id, RegistrationState.Progress);
        OnPropertyChanged(nameof(AccountStatuses));

        // Provisioned accounts keep their transport and port; other accounts fall back to UDP and
        // 5060 when the feature gate denies them.
        var transport = account.IsProvisioned || _featureGate.IsTransportAllowed(account.Transport)
            ? account.Transport
            : TransportType.UDP;
        // An explicit port is honoured for every transport; without permission to edit
        // it the standard SIP port is used.
        var port = account.IsProvisioned || _featureGate.CanEditPort ? account.Port : 5060;

        // Name resolution can block for seconds, so it runs off the calling thread.
        var proxyHost = HostPart(account.OutboundProxy);
        var serverHost = proxyHost.Length > 0 ? proxyHost : HostPart(account.Domain);
        // Proxy port when a proxy with a non-zero port is set; otherwise the account port, for the
        // proxy and the domain alike.
        var serverPort = proxyHost.Length > 0 ? account.OutboundProxyPort > 0 ? account.OutboundProxyPort : port : port;
        var domainHost = HostPart(account.Domain);
        // Each attempt gets a new token per account; a continuation whose token no longer matches
        // belongs to a superseded or cancelled attempt and must do nothing.
        var token = _registrationTokens.GetValueOrDefault(account.Id) + 1;
        _registrationTokens[account.Id] = token;
        // The engine generation is captured too, so work that finishes after an engine reset is
        // dropped instead of touching the new engine.
        var generation = _engineGeneration;
        Task.Run(() =>
        {
            var serverIp = ResolveHostIPv4(serverHost).FirstOrDefault();
            // The peer set holds the domain's and proxy's addresses and is passed to the engine
            // account.
            var peers = ResolveHostIPv4(domainHost).ToHashSet();
            if (proxyHost.Length > 0) peers.UnionWith(ResolveHostIPv4(proxyHost));
            var route = new AccountRoute(transport, port, serverHost, serverPort, serverIp, peers.ToArray());
            RunOnUI(() => ContinueRegistration(account, route, token, generation));
        });
        return true;
    }

    /// <summary>Creates or reuses the transport stack and hands the account to it (UI thread).</summary>
    private void ContinueRegistration(SIPAccount account, AccountRoute route, int token, int generation)
    {
        // Every check is repeated here on the UI thread because resolution ran in the background
        // and any of them may have changed meanwhile.
        if (generation != _engineGeneration || !IsInitialized
            || _registrationTokens.GetValueOrDefault(account.Id) != token)
            return; // a newer attempt exists, the engine was reset, or the account was removed meanwhile
        if (route.ServerIp == null)
        {
            ScheduleRegistrationRetry(account, $"Cannot resolve {route.ServerHost}");
            return;
        }
        var serverIp = route.ServerIp;

        if (route.Transport == TransportType.UDP)
        {
            // UDP accounts share a stack per local address: a stack already bound to the
            // address that reaches the server is reused; an idle primary stack is moved
            // there; otherwise a new stack is created for that address.
            var shared = _stacks.GetValueOrDefault(_primaryStackKey);
            var local = LocalIPv4Toward(serverIp) ?? (shared != null ? BindHostOf(shared) : "127.0.0.1");
            // The primary stack may only move while no account uses it; moving it would break the
            // registrations that do.
            var retarget = !_accounts.Values.Any(a => a.Stack.Key == _primaryStackKey);
            var matching = _stacks.Values.FirstOrDefault(s => s.Stack.Signalling == TelvarioTransport.Udp
                                                              && BindHostOf(s) == local);
            EngineStack stackEntry;
            if (matching != null) stackEntry = matching;
            else if (retarget && shared != null)
            {
                var snap = CurrentNetwork(serverIp);
                try
                {
                    // A failed move is logged and the primary stack is used anyway at its current
                    // address.
                    var verdict = shared.Stack.MoveTo(local, snap.Address == null ? TelvarioLink.Unknown : snap.Link);
                    shared.Network = snap;
                    _log.Info($"[TELVARIO] Primary stack moved to {shared.Stack.BindAddress} ({snap.Interface ?? "?"}) to reach {serverIp} → {verdict}");
                }
                catch (Exception ex) { _log.Warning($"[TELVARIO] Primary stack could not move to {local}: {ex.Message}"); }
                stackEntry = shared;
            }
            else
            {
                var config = StackConfigFor(TelvarioTransport.Udp, null, null, serverIp);
                var key = $"udp@{config.BindHost}";
                // The key gets a numeric suffix (#2, #3, …) until it is unused, so an existing
                // stack is never overwritten.
                for (var n = 2; _stacks.ContainsKey(key); n++) key = $"udp@{config.BindHost}#{n}";
                Telvario.TelvarioStack stack;
                try { stack = CreateStack(config); }
                catch (Exception e) { ScheduleRegistrationRetry(account, e.Message); return; }
                InstallStack(stack, key, config.Network);
                stackEntry = _stacks[key];
            }
            AddEngineAccount(account, stackEntry, route.Port, $"{serverIp}:{route.ServerPort}",
                             serverIp, route.Peers);
            return;
        }

        var signalling = route.Transport == TransportType.TCP ? TelvarioTransport.Tcp : TelvarioTransport.Tls;
        var registrarAddress = $"{serverIp}:{route.ServerPort}";
        var stackKey = $"{route.Transport.ToString().ToLowerInvariant()}:{registrarAddress}";
        var pending = new PendingAccount(account, route.Port, registrarAddress, serverIp, route.Peers, token);

        // An account waits for ONE stack: this attempt supersedes any earlier queued one.
        foreach (var queued in _pendingStacks.Values)
            queued.RemoveAll(p => p.Account.Id == account.Id);
        if (_stacks.TryGetValue(stackKey, out var existing))
        {
            AddEngineAccount(account, existing, route.Port, registrarAddress, serverIp, route.Peers);
            return;
        }
        if (_pendingStacks.TryGetValue(stackKey, out var waiting))
        {
            // The account joins the queue of the connection already being built rather than
            // opening a second one.
            waiting.Add(pending);    // several accounts share one server — one connection
            return;
        }
        _pendingStacks[stackKey] = [pending];

        // Connecting can block for the OS connect timeout, so the stack is built on a
        // worker thread; the queued accounts are added back on the UI thread once it is up.
        var tlsHost = IPAddress.TryParse(route.ServerHost, out _) ? null : route.ServerHost;
        if (signalling == TelvarioTransport.Tls && !_settings.NetworkSettings.TlsVerifyCertificate)
            _log.Info("[Network] TELVARIO always verifies the server's TLS certificate — 'Verify TLS certificate' off is not applied");
        var tcpConfig = StackConfigFor(signalling, registrarAddress, tlsHost, serverIp);
        var stackGeneration = _engineGeneration;
        Task.Run(() =>
        {
            TelvarioStack? made = null;
            Exception? failure = null;
            try { made = CreateStack(tcpConfig); }
            catch (Exception ex) { failure = ex; }
            RunOnUI(() => StackConnected(made, failure, stackKey, tcpConfig.Network, stackGeneration));
        });
    }

    /// <summary>UI-thread continuation: install the stack and add the queued accounts.</summary>
    private void StackConnected(TelvarioStack? made, Exception? failure, string key, NetworkSnapshot network, int generation)
    {
        if (generation != _engineGeneration || !IsInitialized)
        {
            // A stack built for an engine that no longer exists is disposed off the UI thread and
            // never installed.
            if (made != null) Task.Run(made.Dispose);     // the engine was reset while connecting
            return;
        }
        // With no queue for this key the list is empty, so a failed connect schedules no retries.
        var waiting = _pendingStacks.Remove(key, out var pending) ? pending : [];
        // Queued accounts whose attempt was superseded, or which are already registered, are
        // dropped here.
        var accounts = waiting.Where(p => _registrationTokens.GetValueOrDefault(p.Account.Id) == p.Token
                                          && !_accounts.ContainsKey(p.Account.Id.ToString()))
                              .ToList();
        if (made == null)
        {
            foreach (var p in accounts) ScheduleRegistrationRetry(p.Account, failure?.Message ?? "connection failed");
            return;
        }
        InstallStack(made, key, network);
        var entry = _stacks[key];
        foreach (var p in accounts) AddEngineAccount(p.Account, entry, p.Port, p.RegistrarAddress, p.ServerIp, p.Peers);
    }

    private void AddEngineAccount(SIPAccount account, EngineStack entry, int port, string registrarAddress,
        string? serverIp, string[] peers)
    {
        // The default SIP port is left out of the registrar URI; any other port is written
        // explicitly, as in "example.org:5080".
        var registrar = port == 5060 ? account.Domain : $"{account.Domain}:{port}";
        // The keep-alive is held between 1s and RetryMaxSeconds, then converted to milliseconds
        // for the engine.
        var keepAliveSeconds = Math.Clamp(_settings.NetworkSettings.KeepAliveInterval, 1, RetryMaxSeconds);
        var aor = $"sip:{account.Username}@{account.Domain}";
        try
        {
            var engineAccount = entry.Stack.AddAccount(
                aor,
                registrarAddress,
                $"sip:{registrar}",
                null,                                   // display name
                string.IsNullOrEmpty(account.Name) ? null : account.Name,
                account.EffectiveAuthUsername,
                account.Password,
                0,                                      // expires: server default
                default(TelvarioSessionTimer),
                0,
                0,
                peers,
                // Only an explicit SRTP mode is passed; otherwise the stack's settings apply.
                account.SrtpMode.HasValue
                    ? new AccountSecurity(SrtpPolicy(account.SrtpMode), null, default, null, null, null, null, default, false, false)
                    : null,
                null,
                false,
                // NAT keep-alive interval on this account's own flow.
                (ulong)keepAliveSeconds * 1000);
            // The account is recorded before Register() so events from the engine can already find
            // it.
            _accounts[account.Id.ToString()] = new EngineAccount(account.Id, engineAccount, entry,
                account.Username, account.Domain, port, serverIp, aor);
            // A pending retry for this account is superseded by this attempt.
            if (_registrationRetries.Remove(account.Id, out var retry)) retry.Cancel();
            engineAccount.Register();
            OverallRegistrationState = "Registering...";
            _log.Info($"Account added on TELVARIO stack '{entry.Key}' → {registrarAddress} keep-alive {keepAliveSeconds}s");
            UpdateInviteAcl();
            SubscribeMissingBLF();
        }
        catch (Exception ex)
        {
            CurrentError = $"Failed to add account: {ex.Message}";
            OverallRegistrationState = "Failed";
            AccountStatuses[account.Id] = new AccountStatus(account.Id, RegistrationState.Failed, ex.Message);
            OnPropertyChanged(nameof(AccountStatuses));
            _log.Error($"Failed to add account: {ex.Message}");
        }
    }

    // =================================================================
    // Unregistration
    // =================================================================

    private void RemoveEngineAccount(EngineAccount ea)
    {
        EndMwi(ea);
        // The handle is recorded as retired so later events for it can be recognised.
        if (ea.Handle != 0) _retiredAccountHandles.Add(ea.Handle);
        SendUnregister(ea);
        // Kept referenced until its de-registration has run.
        _unregistering.Add(ea);
        Task.Run(() =>
        {
            // Removal waits at most 3 seconds for de-registration, then goes ahead regardless.
            WaitForUnregistration([ea], TimeSpan.FromSeconds(3));
            ea.Stack.Run(() =>
            {
                try { ea.Account.Remove(); }
                catch (Exception e) { _log.Warning($"[SIP] Removing account {ea.Username} failed: {e.Message}"); }
            });
            RunOnUI(() => _unregistering.Remove(ea));
        });
    }

    public override bool UnregisterAccount(SIPAccount account)
        => RunOnUISync(() => UnregisterAccountCore(account), $"UnregisterAccount({account.Username}@{account.Domain})");

    private void UnregisterAccountCore(SIPAccount account)
    {
        if (!IsInitialized)
        {
            _log.Warning($" [SIP] UnregisterAccount ignored — TELVARIO not initialized");
            return;
        }
        CancelRegistrationRetry(account.Id);
        // Cancelling the retry first also invalidates any registration still resolving, even when
        // nothing is registered yet.
        if (!_accounts.Remove(account.Id.ToString(), out var ea))
        {
            // Not registered, but it may still have a (now cancelled) retry placeholder in
            // AccountStatuses — clear that too so the UI doesn't keep showing a registration
            // it's no longer retrying.
            if (AccountStatuses.Remove(account.Id)) OnPropertyChanged(nameof(AccountStatuses));
            return;
        }
        RemoveEngineAccount(ea);
        AccountStatuses.Remove(account.Id);
        OnPropertyChanged(nameof(AccountStatuses));
        if (_accounts.Count == 0) OverallRegistrationState = "Unregistered";
        UpdateInviteAcl();
    }

    public override void UnregisterAllAccounts()
    {
        // Called off the UI thread: run the whole teardown there.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no application or dispatcher the teardown runs directly on the current thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            RunOnUISync(UnregisterAllAccounts, "UnregisterAllAccounts");
            return;
        }
        if (!IsInitialized) { _log.Warning($" [SIP] UnregisterAllAccounts ignored — TELVARIO not initialized"); return; }
        foreach (var accountId in _registrationRetries.Keys.Union(_registrationTokens.Keys).ToList()) CancelRegistrationRetry(accountId);
        // The values are copied to a list so that removing accounts while iterating is possible.
        foreach (var ea in _accounts.Values.ToList()) RemoveEngineAccount(ea);
        _accounts.Clear();
        AccountStatuses.Clear();
        OnPropertyChanged(nameof(AccountStatuses));
        OverallRegistrationState = "Unregistered";
        UpdateInviteAcl();
    }

    // =================================================================
    // Re-registration and retries
    // =================================================================

    public override void ReregisterAllAccounts()
    {
        if (!IsNativeAvailable) { _log.Warning($" [SIP] Reregister skipped — TELVARIO library not available"); return; }
        // The enabled accounts are copied first, so changes to the settings during the loop do not
        // affect it.
        var snapshot = _settings.Accounts.Where(a => a.Enabled).ToList();
        _log.Info($" [SIP] Reregister requested — {snapshot.Count} enabled account(s)");
        foreach (var account in snapshot)
        {
            // One failing account does not stop the others from being re-registered.
            try { RegisterAccount(account); }
            catch (Exception ex) { _log.Error($" [SIP] Reregister failed for {account.DisplayName}: {ex.Message}"); }
        }
    }

    private void ScheduleRegistrationRetry(SIPAccount account, string reason)
    {
        var attempt = _registrationAttempts.GetValueOrDefault(account.Id) + 1;
        _registrationAttempts[account.Id] = attempt;
        // Exponential backoff (5s, 10s, 20s, 40s, ...) capped at RetryMaxSeconds, so a
        // persistently unreachable registrar is not hammered every 5s.
        var baseSeconds = Math.Min(RetryBaseSeconds << Math.Min(attempt - 1, 5), RetryMaxSeconds);
        var message = $"{reason} — retrying in {baseSeconds}s";
        AccountStatuses[account.Id] = new AccountStatus(account.Id, RegistrationState.Failed, message);
        OnPropertyChanged(nameof(AccountStatuses));
        // Every scheduled retry sets the overall state to Failed, even while other accounts stay
        // registered.
        OverallRegistrationState = "Failed";
        _log.Warning($"[SIP] Account {account.Username}@{account.Domain}: {message} (attempt {attempt})");

        if (_registrationRetries.Remove(account.Id, out var oldCts)) oldCts.Cancel();

        var cts = new CancellationTokenSource();
        _registrationRetries[account.Id] = cts;
        var accountId = account.Id;
        Task.Delay(TimeSpan.FromSeconds(baseSeconds), cts.Token).ContinueWith(t =>
        {
            // A cancelled delay never reaches the UI; a delay that finished but was superseded in
            // the meantime is filtered out by RetryRegistration.
            if (!t.IsCanceled) RunOnUI(() => RetryRegistration(accountId, cts));
        }, TaskScheduler.Default);
    }

    private void RetryRegistration(Guid accountId, CancellationTokenSource? expected)
    {
        // Only the retry whose token source is still the one stored for the account may proceed;
        // any other is stale. A null source skips this check.
        if (expected is not null && (!_registrationRetries.TryGetValue(accountId, out var current) || current != expected))
            return;
        _registrationRetries.Remove(accountId);
        // The account is read again from settings, since it may have been disabled or deleted
        // during the delay.
        var account = _settings.Accounts.FirstOrDefault(a => a.Id == accountId && a.Enabled); // re-validate
        if (!IsInitialized || _accounts.ContainsKey(accountId.ToString()) || account is null) return;
        _log.Info($"[SIP] Retrying registration of {account.Username}@{account.Domain}");
        RegisterAccountCore(account);
    }

    private void RetryFailedRegistrationsNow()
    {
        foreach (var accountId in _registrationRetries.Keys.ToList())
        {
            if (_registrationRetries.Remove(accountId, out var cts)) cts.Cancel();
            // Clearing the attempt count makes the next failure wait 5s again.
            _registrationAttempts.Remove(accountId); // fresh try — next failure starts the backoff over
            RetryRegistration(accountId, null); // deliberate — bypass the expected-CTS guard
        }
    }

    private void CancelRegistrationRetry(Guid accountId)
    {
        if (_registrationRetries.Remove(accountId, out var cts)) cts.Cancel();
        _registrationAttempts.Remove(accountId); // a deliberate (or new) attempt restarts the backoff
        // Invalidate any resolution STILL IN FLIGHT: a registration that was being
        // cancelled while its DNS lookup was running must not resume afterwards.
        _registrationTokens[accountId] = _registrationTokens.GetValueOrDefault(accountId) + 1;
    }

    // =================================================================
    // Utility: resolution, ACL, invites
    // =================================================================

    private void UpdateInviteAcl()
    {
        // An INVITE passes only if it is addressed to one of ours — the user's extensions
        // or a configured SIP server's host/IP.
        // Resolution runs OFF the UI thread (ResolveHostIPv4 can block for seconds on a dead
        // resolver), then the policy is applied back on the UI thread.
        var accounts = _settings.Accounts;
        var extensions = accounts.Select(a => a.Username ?? "").Where(u => u.Length > 0).ToHashSet();
        var hosts = new List<string>();
        foreach (var a in accounts)
        {
            if (!string.IsNullOrEmpty(a.Domain)) hosts.Add(HostPart(a.Domain));
            if (!string.IsNullOrEmpty(a.OutboundProxy)) hosts.Add(HostPart(a.OutboundProxy));
        }
        // Only the newest ACL computation is applied; an older one finishing later is dropped.
        var token = ++_aclToken;
        Task.Run(() =>
        {
            var ips = new HashSet<string>();
            foreach (var host in hosts.Where(h => h.Length > 0))
            {
                var resolved = ResolveHostIPv4(host);
                // A host that does not resolve is left out entirely, its name included.
                if (resolved.Length == 0) continue;
                ips.UnionWith(resolved);
                ips.Add(host);
            }
            RunOnUI(() =>
            {
                if (token != _aclToken) return;  // a newer account set superseded this one
                _log.Info($"[ACL] Screening INVITEs: extensions=[{string.Join(",", extensions.OrderBy(e => e))}] ips=[{string.Join(",", ips.OrderBy(i => i))}]");
                _inviteScreen.Update(extensions, ips);
            });
        });
    }

    // =================================================================
    // Call control
    // =================================================================

    public override ActiveCall MakeCall(string destination,
        SIPAccount? account = null, CallSupervisionMode supervision = CallSupervisionMode.None,
        string? supervisionTarget = null)
    {
        if (!IsNativeAvailable) throw new SIPException("SIP not available — TELVARIO library missing", SIPErrorType.NotInitialized);
        _log.Info($"[SIPService] makeCall: destination={destination}");
        if (!IsInitialized) throw new SIPException("Not initialized", SIPErrorType.NotInitialized);

        if (_isPausedForNetwork) throw new SIPException("Network recovering, please wait...", SIPErrorType.CallFailed);

        // Dial-string cleanup: "555-123-4567" goes out as "5551234567". Digits and the
        // dial specials (+, *, #) are kept; everything else is dropped. A destination with
        // letters (a SIP URI or named extension) is only trimmed.
        var sanitized = destination.Any(char.IsLetter)
            ? destination.Trim()
            : new string(destination.Where(c => char.IsDigit(c) || c == '+' || c == '*' || c == '#').ToArray());
        var dialed = _settings.ApplyDialRules(sanitized);
        _log.Info($"[SIPService] After dial rules: '{destination}' → '{dialed}'");
        _log.Info($"[Network] In force for this call: {_effectiveNatConfig}");

        SIPAccount dialAccount;
        if (account != null) { dialAccount = account; _log.Info($"[SIPService] Using specified account: {account.Username}"); }
        else
        {
            var def = _settings.DefaultAccount;
            // Prefer the configured default, but only if it is registered; otherwise fall back
            // to any registered account.
            var chosen = def is not null && _accounts.ContainsKey(def.Id.ToString())
                ? def
                : _settings.Accounts.FirstOrDefault(a => _accounts.ContainsKey(a.Id.ToString()))
                  ?? throw new SIPException("No registered account", SIPErrorType.RegistrationFailed);
            dialAccount = chosen;
            _log.Info(ReferenceEquals(chosen, def) ? $"[SIPService] Using default account: {dialAccount.Username}@{dialAccount.Domain}"
                                                  : $"[SIPService] Default account unavailable — using first registered account: {dialAccount.Username}@{dialAccount.Domain}");
        }

        if (!_accounts.TryGetValue(dialAccount.Id.ToString(), out var ea))
            throw new SIPException("Account not registered", SIPErrorType.RegistrationFailed);

        // A dialled number becomes a SIP URI on the account's domain.
        var sipUri = dialed;
        // A destination that is already a SIP URI is used as is; the account port is appended only
        // when it is not 5060.
        if (!dialed.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
            sipUri = dialAccount.Port != 5060 ? $"sip:{dialed}@{dialAccount.Domain}:{dialAccount.Port}" : $"sip:{dialed}@{dialAccount.Domain}";
        _log.Info($"[SIPService] Calling SIP URI: {sipUri}");

        // No audio device → refuse before INVITing, otherwise the call connects but no one
        // can hear or speak.
        var inputs = InputDevices;
        var outputs = OutputDevices;
        // The check runs before any call state is created, so a refused call leaves nothing to
        // clean up.
        if (inputs.Count == 0 || outputs.Count == 0)
        {
            var missing = inputs.Count == 0 && outputs.Count == 0 ? "audio input AND output"
                        : inputs.Count == 0 ? "microphone (audio input)" : "speakers (audio output)";
            var why = "Cannot place call: no usable " + missing + " on this PC.\n\n"
                    + "Plug in / enable a working microphone and speakers (Settings → System → Sound), then try again.\n\n"
                    + $"Total audio devices reported by the system: {AudioDevices.Count} (after filtering dead drivers).";
            _log.Error($"[SIPService] MakeCall aborted — no usable audio devices (input={inputs.Count} output={outputs.Count}, total={AudioDevices.Count})");
            CurrentError = why;
            // The call button must never be a silent no-op.
            PresentNoAudioAlert(why);
            throw new SIPException("No usable " + missing + " device", SIPErrorType.CallFailed);
        }

        // Arm the media watchdog BEFORE dialing.
        ResetMediaWatchdogState();

        var callUUID = Guid.NewGuid().ToString();
        // The engine call is stored before the call is queued, so a hangup can find it and set
        // HangupRequested before PlaceCall runs.
        var ec = new EngineCall(ea.Stack, null, _log); _engineCalls[callUUID] = ec;
        var call = new ActiveCall(dialed, destination, CallState.Dialing, CallDirection.Outgoing, dialAccount.Id)
        { Id = callUUID, StartTime = DateTime.UtcNow,
          // Supervision is stamped at CREATION, before the INVITE leaves.
          SupervisionMode = supervision, SupervisionTarget = supervisionTarget };
        ActiveCalls.Add(call);
        _usageStats.RecordCallInitiated();
        CurrentCall = call;
        RaiseOnCallStateChanged(call);
        CommandHooks?.ExecuteHook(CallHookEvent.Outgoing, call, 0);
        PushCustomApiEvent("call_outgoing", call);
        OnPropertyChanged(nameof(ActiveCalls));

        // The call is placed on the engine call's queue; its TELVARIO handle is learned from
        // the first event it reports.
        var stack = ea.Stack.Stack;
        var telvarioAccount = ea.Account;
        // Media is bound to the same local address the stack signals on.
        var mediaHost = BindHostOf(ea.Stack);
        ec.Enqueue(() =>
        {
            try
            {
                var placedCall = stack.PlaceCall(telvarioAccount, sipUri, mediaHost);
                ec.Call = placedCall;
                _ = Task.Run(async () =>
                {
                    await foreach (var e in placedCall.Events)
                    {
                        // Only the first event is read; if it has no handle, the mapping is never
                        // learned from this stream.
                        if (e.Call != 0L && ec.TryLearnHandle(e.Call))
                            RunOnUI(() => CallMapped(callUUID, ec, e.Call));
                        break;   // only the first event is looked at
                    }
                });
                // A hangup posted before the call existed: apply it now.
                if (ec.HangupRequested)
                {
                    try { placedCall.Hangup(); }
                    catch (TelvarioException ex) { _log.Warning($"[SIP] Hangup of a call just placed failed: {ex.Message}"); }
                }
            }
            catch (Exception ex) { RunOnUI(() => CallPlacementFailed(callUUID, ex)); }
        });
        _log.Info($"[SIPService] Call initiated, UUID: {callUUID}");
        return call;
    }

    /// <summary>UI thread: the engine assigned our call its TELVARIO handle — replay any early events.</summary>
    private void CallMapped(string ourCallId, EngineCall ec, ulong handle)
    {
        // A call ended or replaced before its handle arrived is ignored and no mapping is stored.
        if (!_engineCalls.TryGetValue(ourCallId, out var current) || !ReferenceEquals(current, ec)) return; // call gone
        _callIdByHandle[handle] = ourCallId;
        _log.Info($"[SIPService] TELVARIO call handle known for {ourCallId}");
        // Events that arrived before the handle was known are replayed in their order, so the call
        // state catches up.
        if (_earlyCallEvents.Remove(handle, out var early))
        {
            _earlyCallEventOrder.Remove(handle);
            foreach (var (stack, evt) in early) HandleCallEvent(stack, evt, ourCallId);
        }
    }
}
