/*
 * Runs the busy-lamp (BLF) and voicemail (MWI) subscriptions, network-loss pause and recovery,
 * audio device routing and gains, codec preference, and the dispatch of engine events for the SIP
 * service. Engine events arrive per stack through HandleEngineEvent, which routes presence,
 * message-waiting and subscription-state events to handlers that update the shared
 * _blfSubscriptions map, BlfStatuses and each account's Mwi watch. PauseForNetworkLoss and
 * HandleNetworkRecoveryAsync form a pair that share the _isPausedForNetwork and _blfPaused flags:
 * recovery does nothing unless a pause came first. Audio settings fan out to every stack, while
 * device listing uses the primary stack, and its ordered table gives the indices that
 * SetAudioDevices takes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Collections;
using System.Runtime.InteropServices;
using NorroLor.Models;
using Telvario;

namespace NorroLor.Services;

// SIP service on the TELVARIO engine: each enabled account runs on its own
// stack, and the primary stack owns the audio context.
public sealed partial class TelvarioSIPService : SIPService
{
    // The lamp answer for a subscription's last NOTIFY; a failed or terminated
    // subscription shows offline, an unknown one (or one without a stack) unknown.
    private static BLFStatus LampStatus(BlfSubscription blf)
    {
        // Reading the state can throw once the engine side of the subscription is gone; that case
        // shows Unknown rather than failing the lamp query.
        TelvarioSubscriptionState state;
        try
        {
            state = blf.Subscription.State;
        }
        catch (TelvarioException)
        {
            return BLFStatus.Unknown;
        }
        // Precedence: Failed or Terminated gives Offline even when the stack handle is zero; only
        // then do an Unknown state or a dead stack give Unknown; otherwise the last NOTIFY's
        // presence applies, or Unknown before any NOTIFY has arrived.
        return state is TelvarioSubscriptionState.Failed or TelvarioSubscriptionState.Terminated
                   ? BLFStatus.Offline
                   : state == TelvarioSubscriptionState.Unknown || blf.Stack.Handle == 0
                       ? BLFStatus.Unknown
                       : blf.Presence ?? BLFStatus.Unknown;
    }

    // BASIC OPEN / CLOSED plus activity and busy notes.
    private static BLFStatus LampStatus(TelvarioPresenceEventInfo presence)
    {
        // BASIC sets the starting answer, which the activity and note checks below may override in
        // turn.
        BLFStatus status = presence.Basic switch
        {
            TelvarioBasic.Open => BLFStatus.Available,
            TelvarioBasic.Closed => BLFStatus.Offline,
            _ => BLFStatus.Unknown,
        };
        if (presence.Activity is TelvarioActivity.OnThePhone or TelvarioActivity.Busy)
            status = BLFStatus.Busy;
        // A missing note becomes an empty string, so the keyword checks simply fail and BASIC and
        // activity decide.
        var note = presence.Note?.ToLowerInvariant() ?? "";
        if (note.Contains("phone") || note.Contains("busy") || note.Contains("call"))
            status = BLFStatus.Busy;
        // The ringing check runs last and so wins over busy. For example, the note "Phone ringing"
        // lowers to "phone ringing": "phone" first gives Busy, and then "ring" turns the answer
        // into Ringing.
        if (note.Contains("ring")) status = BLFStatus.Ringing;
        return status;
    }

    private void HandleWatchedPresence(TelvarioPresenceEventInfo presence)
    {
        // Presence is matched to its BLF entry by subscription handle; presence for a handle not
        // in the map is dropped.
        var blf = _blfSubscriptions.Values.FirstOrDefault(b => b.Subscription.Handle == presence.Subscription);
        if (blf is null) return;
        // The presence is stored even while paused, so the lamp shows the newest value once
        // refreshes resume.
        blf.Presence = LampStatus(presence);
        if (!_blfPaused) RefreshBLFLamps(presence.Subscription);
    }

    public override BLFStatus GetBLFStatus(string extension)
    {
        // An extension without a subscription reports Unknown rather than Offline.
        return _blfSubscriptions.TryGetValue(extension, out var blf) ? LampStatus(blf)
               : BLFStatus.Unknown;
    }

    public override void UnsubscribeBLF(string extension)
    {
        // The status entry is removed and the change is announced even when no subscription was
        // held, so the call can be repeated safely.
        if (_blfSubscriptions.Remove(extension, out var blf))
            EndSubscription(blf.Subscription);
        BlfStatuses.Remove(extension);
        OnPropertyChanged(nameof(BlfStatuses));
    }

    private void EndSubscription(TelvarioSubscription subscription)
    {
        try
        {
            // A failure to end the subscription is only logged at debug level, so callers always
            // go on to drop their own reference.
            subscription.End();
        }
        catch (TelvarioException ex)
        {
            _log.Debug("[TELVARIO] Ending subscription (" + subscription.Package + "): " + ex.Message);
        }
    }

    // The account's MWI watch; a refused subscription is not tried again here.
    private void EnsureMwi(EngineAccount ea)
    {
        // Does nothing while a watch exists or after a refusal; only a termination with a
        // retryable reason, handled in HandleSubscriptionEvent, clears MwiGivenUp again.
        if (ea.Mwi is not null || ea.MwiGivenUp) return;
        try
        {
            ea.Mwi = ea.Account.Subscribe(ea.Aor, "message-summary");
            _log.Info("[MWI] Subscribed for " + ea.Username);
        }
        catch (TelvarioException ex)
        {
            // Marking the account as given up keeps every later recovery pass from subscribing
            // again.
            ea.MwiGivenUp = true;
            _log.Warning("[MWI] Subscription for " + ea.Username + " failed: " + ex.Message);
        }
    }

    private void EndMwi(EngineAccount ea)
    {
        var watcher = ea.Mwi;
        if (watcher is not null) EndSubscription(watcher);
        // The reference is cleared whether or not ending succeeded, so EnsureMwi can subscribe
        // anew later.
        ea.Mwi = null;
    }

    private void HandleMessagesWaiting(TelvarioMessageEventInfo info)
    {
        // Only a notification for a watch that some account still holds is accepted; stale handles
        // are ignored.
        var owner = _accounts.Values.FirstOrDefault(a => a.Mwi?.Handle == info.Subscription);
        if (owner is null) return;

        // Either signal turns the indicator on, so a waiting flag with zero new messages still
        // shows voicemail.
        HasVoicemail = info.Waiting || info.NewMessages != 0;
        VoicemailCount = (int)info.NewMessages;
        _log.Info($"MWI update: hasMessages={HasVoicemail} count={VoicemailCount}");
    }

    public override void PauseForNetworkLoss()
    {
        // Without the native engine neither flag is set, so HandleNetworkRecoveryAsync will later
        // skip recovery.
        if (!IsNativeAvailable) return;
        _blfPaused = true;
        _isPausedForNetwork = true;
        // Every stack is told that the link is down.
        foreach (var entry in _stacks.Values)
        {
            // The link-down snapshot is a copy of the stack's current one with only the link
            // changed.
            var down = entry.Network with { Link = TelvarioLink.Down };
            try
            {
                TellNetwork(entry, entry.Network, down);
                // The stored snapshot advances only when the stack accepted the notice; a stack
                // that refused keeps its old one, and recovery later reports the change from that
                // one.
                entry.Network = down;
            }
            catch (TelvarioException ex)
            {
                _log.Warning("[SIP] Stack '" + entry.Key + "' refused the link-down notice: " + ex.Message);
            }
        }
        // Lamps are blanked to Unknown, but the subscriptions themselves are kept for reuse after
        // recovery.
        foreach (var key in BlfStatuses.Keys.ToList()) BlfStatuses[key] = BLFStatus.Unknown;
        OnPropertyChanged(nameof(BlfStatuses));
        _log.Info(" [SIP] All operations paused (sleep/network loss)");
    }

    public override async System.Threading.Tasks.Task HandleNetworkRecoveryAsync()
    {
        if (!_isPausedForNetwork)
        {
            _log.Info(" [SIP] Skipping recovery (was not paused for network)");
            return;
        }
        // The flags are cleared before the settle delay, so presence and subscription events
        // arriving during it refresh lamps again.
        _isPausedForNetwork = false;
        _blfPaused = false;
        await System.Threading.Tasks.Task.Delay(ReinitializeDelayMs);

        // The elapsed time in the final log is measured from here, after the settle delay.
        var restored = Environment.TickCount64;

        // Every stack is told about the new network and answers with the
        // recovery action it has committed to.
        var snapshot = LoadNetworkSnapshot();
        // All stacks are told first and their answers collected, so every stack learns of the new
        // network before any full reinitialization starts.
        var pending = new List<(EngineStack, TelvarioRecovery)>();
        foreach (var entry in _stacks.Values)
        {
            var from = entry.Network;
            // Each stack gets the same new snapshot with the link marked up, while its previous
            // snapshot is passed as the origin.
            entry.Network = snapshot with { Link = TelvarioLink.Up };
            TelvarioRecovery told;
            try
            {
                told = TellNetwork(entry, from, entry.Network);
            }
            catch (TelvarioException ex)
            {
                _log.Warning("[SIP] Stack '" + entry.Key + "' refused the network-change notice: " + ex.Message);
                // A refused notice counts as no recovery, which the loop below treats as needing a
                // full reinitialization.
                told = TelvarioRecovery.None;
            }
            pending.Add((entry, told));
        }

        foreach (var (entry, action) in pending)
        {
            // A stack that retried its outgoing INVITE is left to that retry and is skipped.
            if (action.HasFlag(TelvarioRecovery.InviteRetried))
            {
                _log.Info($"[SIP] Stack '{entry.Key}' retried its outgoing INVITE");
                continue;
            }
            if (action.HasFlag(TelvarioRecovery.SessionRestored))
                _log.Info($"[SIP] Stack '{entry.Key}' reconfigured a confirmed call's media");
            // The first stack with neither flag (for example one that answered None because it
            // refused the notice or has no handle) triggers a full reinitialization of all stacks
            // and ends recovery, skipping the health checks, re-binding and BLF steps below. With
            // two stacks answering SessionRestored and then None, the first is logged and the
            // second causes the rebuild.
            if (!action.HasFlag(TelvarioRecovery.SessionRestored))
            {
                await ReinitializeEngineAsync();
                return;
            }
        }

        foreach (var entry in _stacks.Values)
        {
            // Health checks run only on stacks with a live handle; each mark is checked
            // separately, and a failure is logged without stopping the remaining ones.
            foreach (var m in entry.Stack.Handle != 0 ? TelvarioStack.Marks() : Array.Empty<uint>())
            {
                try { entry.Stack.CheckHealth(m); }
                catch (TelvarioException ex)
                { _log.Warning("[Watchdog] " + entry.Key + " @" + m + ": " + ex.Message); }
            }

            foreach (var ea in _accounts.Values)
            {
                // Only accounts owned by this service and bound to the stack being visited are
                // refreshed, so no account is re-bound twice.
                if (ea.Service != this) continue;
                if (ea.Stack != entry) continue;
                // Register again with the current binding.
                RefreshBinding(ea);
                // MWI is re-established only where no watch exists and it was not given up.
                EnsureMwi(ea);
            }
        }

        _log.Info(" [SIP] Recovery finished within "
                  + (Environment.TickCount64 - restored) + " ms — legs and registrations preserved");
        // BLF subscriptions lost while the network was down are set up again once recovery has
        // finished.
        SubscribeMissingBLF();
    }

    // Re-register the account's binding; without an account or stack handle
    // the account registers anew.
    private void RefreshBinding(EngineAccount ea)
    {
        try
        {
            // A refresh needs both a live account handle and a live stack handle; a zero in either
            // falls back to a full registration.
            if (ea.Handle != 0 && ea.Stack.Handle != 0)
                BusyRetry(() => { Telvario.Telvario.AccountRefreshBinding(ea.Stack.Handle, ea.Handle, ea.Stack.Stack.NowMs); });
            else
                ea.Account.Register();
        }
        catch (TelvarioException ex)
        {
            // A failed re-register is only logged, so one account does not stop recovery for the
            // others.
            _log.Warning("[SIP] Re-register of account " + ea.Username + " failed: " + ex.Message);
        }
    }

    // Total refresh: the engine is closed, started again and the enabled
    // accounts are registered up to the allowed count.
    private async System.Threading.Tasks.Task ReinitializeEngineAsync()
    {
        _log.Info("[SIP] Full TELVARIO reinitialization...");

        // The engine is closed with a short timeout, and then the code waits a further half second
        // before Initialize starts it again.
        await CloseEngineAsync(TimeSpan.FromMilliseconds(300));
        await System.Threading.Tasks.Task.Delay(500);

        try
        {
            Initialize();
            var cap = _featureGate.MaxSipAccounts;
            // Enabled accounts are taken in settings order, and those beyond the feature gate's
            // limit are not registered.
            foreach (var account in _settings.Accounts.Where(a => a.Enabled).Take(cap))
                RegisterAccountCore(account);

            // The grace delay gives registrations time to settle before BLF subscriptions are
            // sent.
            await System.Threading.Tasks.Task.Delay(AnsweredElsewhereGraceMs);
            _isPausedForNetwork = false;
            _blfPaused = false;
            SubscribeMissingBLF();
            _log.Info("[SIP] Full reinitialization complete");
        }
        catch (Exception ex)
        {
            _log.Error("[SIP] Reinitialization failed: " + ex.Message);
            // The pause flags are cleared on failure too, so the service never stays paused after
            // a failed rebuild.
            _isPausedForNetwork = false;
            _blfPaused = false;
        }
    }

    // Tell one stack's core about a network change. Returns the recovery
    // action the stack's core committed to.
    private static TelvarioRecovery TellNetwork(
        EngineStack entry, NetworkSnapshot from, NetworkSnapshot to)
    {
        var stackHandle = entry.Handle;
        // A stack without a native handle reports no recovery, which leads
        // HandleNetworkRecoveryAsync to reinitialize.
        if (stackHandle == 0) return TelvarioRecovery.None;
        // Null address and interface are sent as empty strings, and each side carries a 1/0 flag
        // that is 1 unless its link is Down.
        var raw = BusyRetry(() => Telvario.Telvario.StackNetworkChanged(
            stackHandle,
            (uint)from.Link,
            from.Address ?? "",
            from.Interface ?? "",
            from.Link != TelvarioLink.Down ? 1u : 0u,
            (uint)to.Link,
            to.Address ?? "",
            to.Interface ?? "",
            to.Link != TelvarioLink.Down ? 1u : 0u,
            entry.Stack.NowMs));
        // The raw answer is a flag set, so it may hold more than one TelvarioRecovery value.
        return (TelvarioRecovery)raw;
    }

    public override bool RefreshAudioDevices(bool force = false)
    {
        // Listing is refused when the engine is absent or not started, or when no primary stack
        // exists, and the caller sees false.
        if (!IsNativeAvailable || !IsInitialized) return false;
        // Devices are enumerated against the primary stack.
        if (!_stacks.TryGetValue(_primaryStackKey, out var entry)) return false;

        IReadOnlyList<TelvarioDeviceInfo> listed;
        var timer = Stopwatch.StartNew();
        try
        {
            // An enumeration failure returns false and leaves _deviceTable and AudioDevices
            // unchanged.
            listed = entry.Stack.Audio.Refresh();
        }
        catch (TelvarioException ex)
        {
            _log.Error("[Audio] TELVARIO device list failed: " + ex.Message);
            return false;
        }
        finally
        {
            // The timing is logged in the finally block, so failed enumerations are timed as well.
            timer.Stop();
            _log.Info($"[Perf] audio refresh took {timer.ElapsedMilliseconds}ms");
        }

        _log.Info($"[Audio] Enumerating {listed.Count} TELVARIO audio devices:");
        foreach (var d in listed)
            _log.Info($"   [{d.Id}] {d.Name} (in:{d.InputChannels} out:{d.OutputChannels})" +
                      $"{(d.DefaultInput ? " default-in" : "")}{(d.DefaultOutput ? " default-out" : "")}{(d.Present ? "" : " (unplugged)")}");

        // Hide unplugged devices and those with neither inputs nor outputs;
        // the default input and output come first.
        var usable = listed.Where(d => d.Present).ToList();
        // Devices with no channels are collected only for the warning; the next filter drops them
        // from the table.
        var dead = usable.Where(d => d.InputChannels == 0 && d.OutputChannels == 0).ToList();
        if (dead.Count > 0)
            _log.Warning($"[Audio] Filtered out {dead.Count} dead device(s) (0 in + 0 out): {string.Join(", ", dead.Select(d => $"[{d.Id}] {d.Name}"))}");
        var usableUnique = usable
                .Where(d => d.InputChannels > 0 || d.OutputChannels > 0)
                .ToList();
        // The default input comes first and then the default output, each only if it has channels
        // in that direction. Distinct keeps a device that is both defaults to one entry. For
        // example, with listed devices A (default output), B (default input) and C, the order
        // becomes B, A, C.
        var ordered = usableUnique
                .Where(d => d.DefaultInput && d.InputChannels > 0)
                .Take(1)
                .Concat(usableUnique.Where(d => d.DefaultOutput && d.OutputChannels > 0).Take(1))
                .Distinct()
                .ToList();
        // Every other usable device follows in its listed order; the Contains check keeps the
        // defaults from appearing twice.
        ordered.AddRange(usableUnique.Where(d => !ordered.Contains(d)));
        _deviceTable = ordered;
        // Each AudioDevice index is its position in _deviceTable, which is the number
        // SetAudioDevices later receives.
        AudioDevices = ordered.Select((d, index) => new AudioDevice(index, d.Name, (int)d.InputChannels, (int)d.OutputChannels)).ToList();
        _log.Info("[Audio] Input devices: " + string.Join(", ", InputDevices.Select(d => $"[{d.Id}] {d.Name}")));
        _log.Info("[Audio] Output devices: " + string.Join(", ", OutputDevices.Select(d => $"[{d.Id}] {d.Name}")));
        return true;
    }

    public override void SetAudioDevices(int input, int output)
    {
        if (!IsNativeAvailable) return;
        if (!IsInitialized)
        {
            _log.Warning("[Audio] setAudioDevices skipped — TELVARIO not running");
            return;
        }

        _log.Info($"[Audio] Setting devices — input:{input}, output:{output}");

        // An index is used only when it is above zero, inside the table and has channels in the
        // needed direction; any other value selects no named device, which means the system route.
        // For example, index 2 pointing at an output-only device gives no input device.
        var inputDevice = input > 0 && input < _deviceTable.Count && _deviceTable[input].InputChannels > 0
            ? _deviceTable[input] : null;
        var outputDevice = output > 0 && output < _deviceTable.Count && _deviceTable[output].OutputChannels > 0
            ? _deviceTable[output] : null;
        // The names, not the indices, are stored, because each stack resolves them against its own
        // device list.
        _selectedInputName = inputDevice?.Name;
        _selectedOutputName = outputDevice?.Name;

        // The selection applies to every stack; input and output count as
        // applied only where every stack accepted them. No named device means
        // the system route.
        var inputApplied = true;
        var outputApplied = true;
        foreach (var entry in _stacks.Values)
        {
            var (inputs, outputs) = ApplyAudioRoles(entry);
            // The &= keeps a direction applied only when every stack accepted it; one refusal
            // leaves the shown selection unchanged.
            inputApplied &= inputs;
            outputApplied &= outputs;
        }
        if (inputApplied)
        {
            // Without a named device the display falls back to the table's default input, and then
            // to "System Default" when the table has none.
            SelectedInputDevice = inputDevice?.Name ?? _deviceTable.FirstOrDefault(
                d => d.DefaultInput && d.InputChannels > 0)?.Name ?? "System Default";
            _log.Info("[Audio] Input now: " + SelectedInputDevice + (inputDevice is null ? " (system route)" : ""));
        }
        if (outputApplied)
        {
            SelectedOutputDevice = outputDevice?.Name ?? _deviceTable.FirstOrDefault(
                d => d.DefaultOutput && d.OutputChannels > 0)?.Name ?? "System Default";
            _log.Info("[Audio] Output now: " + SelectedOutputDevice + (outputDevice is null ? " (system route)" : ""));
        }
    }

    // A named route re-resolves against the table the stack lists itself
    // before it applies; input and output apply independently.
    private (bool Inputs, bool Outputs) ApplyAudioRoles(EngineStack entry)
    {
        IReadOnlyList<TelvarioDeviceInfo> listed;
        try
        {
            // Each stack lists its devices again, so the names are matched against what that stack
            // sees now.
            listed = entry.Stack.Audio.Refresh();
        }
        catch (TelvarioException ex)
        {
            _log.Error("[Audio] Device list failed on stack '" + entry.Key + "': " + ex.Message);
            // When listing fails, neither direction counts as applied, which stops SetAudioDevices
            // from updating the displayed selection.
            return (false, false);
        }

        var inputApplied = ApplyRole(entry, listed, _selectedInputName, TelvarioAudioRole.RecordAndUi,
            d => d.InputChannels > 0);
        var outputApplied = ApplyRole(entry, listed, _selectedOutputName, TelvarioAudioRole.PlaybackAndUi,
            d => d.OutputChannels > 0);
        // The alert role follows the output selection.
        ApplyRole(entry, listed, _selectedOutputName, TelvarioAudioRole.Alert, d => d.OutputChannels > 0);
        return (inputApplied, outputApplied);
    }

    // Gains are applied to every stack.
    public override void SetInputVolume(int volume)
    {
        // The 0–100 volume is scaled to a fraction, so 50 becomes 0.5 before conversion to a gain.
        SetGain(TelvarioAudioDirection.Capture, VuVolumeToGain(volume / 100f));
    }

    public override void SetOutputVolume(int volume)
    {
        SetGain(TelvarioAudioDirection.Playback, VuVolumeToGain(volume / 100f));
    }

    private void SetGain(TelvarioAudioDirection direction, double gain)
    {
        if (!IsNativeAvailable) return;
        foreach (var entry in _stacks.Values)
        {
            // A stack that rejects the gain is logged and skipped; the other stacks still receive
            // it.
            try { entry.Stack.Audio.SetGain(direction, gain); }
            catch (TelvarioException ex)
            { _log.Error($"[Audio] Gain {gain:0.##} for {direction} failed: {ex.Message}"); }
        }
    }

    // Echo cancellation is only recorded here; it takes effect at the next start.
    public override void SetEchoCancellation(bool on)
    {
        // An unchanged setting returns early, so repeated calls log nothing.
        if (!IsNativeAvailable || on == _echoCancellation) return;
        _echoCancellation = on;
        _log.Info("[Audio] Echo cancellation " + (on ? "on" : "off")
                  + " — applies the next time NorroLor starts");
    }

    // The codec names the engine offers.
    private static unsafe List<string> AvailableCodecNames()
    {
        var names = new List<string>();
        try
        {
            var count = Telvario.Telvario.CodecCount();
            // Codecs are read by index from zero up to the engine's count; empty names and
            // repeated names are skipped.
            for (nuint at = 0; at < count; at++)
            {
                var name = Telvario.Telvario.CodecName(Telvario.Telvario.CodecAt(at).Codec);
                if (!string.IsNullOrEmpty(name) && !names.Contains(name)) names.Add(name);
            }
        }
        catch (TelvarioException)
        {
        }
        return names;
    }

    public override List<string> AvailableCodecs()
    {
        // Before initialization no codecs are queried and an empty list is returned.
        return IsInitialized ? AvailableCodecNames() : new List<string>();
    }

    // The preferred codecs matched against the available ones by prefix, as a
    // comma-separated list; null when none matches.
    private static string CodecOrderString(List<string> preferred, List<string> available)
    {
        var ordered = new List<string>();
        // A null preference list behaves like an empty one and gives null.
        foreach (var wanted in preferred ?? new List<string>())
        {
            var key = wanted.ToLowerInvariant();
            var match = available.FirstOrDefault(a =>
            {
                var lower = a.ToLowerInvariant();
                // Matching ignores case and goes both ways, so "opus" matches an available
                // "OPUS48" and "pcmu8" matches "PCMU"; the first available name that matches wins.
                return lower.StartsWith(key) || key.StartsWith(lower);
            });
            // A preference that matches no codec is dropped, and a codec already chosen through an
            // earlier preference is not added again.
            if (match is not null && !ordered.Contains(match)) ordered.Add(match);
        }
        return ordered.Count == 0 ? null : string.Join(",", ordered);
    }

    public override void ApplyCodecPriorities(List<string> preferred)
    {
        if (!IsInitialized) return;

        string order = CodecOrderString(preferred, AvailableCodecNames());
        // An unchanged order neither updates the stored value nor logs; a null order means the
        // engine's default applies.
        if (order == _codecOrder) return;
        _codecOrder = order;
        _log.Info("[Codecs] Order " + (order ?? "TELVARIO default")
                  + " — applies the next time NorroLor starts");
    }

    private void HandleEngineEvent(EngineStack entry, TelvarioEventArgs args)
    {
        // Events from a retired stack are ignored, so a stack that has been replaced cannot touch
        // the current state.
        if (entry.Retired) return;
        try
        {
            switch (args.Kind)
            {
                case TelvarioEventKind.StackStarted:
                    _log.Info("[TELVARIO] Stack '" + entry.Key + "' started");
                    break;

                case TelvarioEventKind.RegistrationState:
                    HandleRegistrationEvent(entry, args);
                    break;

                case TelvarioEventKind.IncomingCall:
                    HandleIncomingCallEvent(entry, args);
                    break;

                case TelvarioEventKind.CallRinging:
                case TelvarioEventKind.CallStreamsReady:
                case TelvarioEventKind.CallConnected:
                case TelvarioEventKind.CallDisconnected:
                case TelvarioEventKind.CallProceeding:
                case TelvarioEventKind.CallHeld:
                case TelvarioEventKind.CallResumed:
                case TelvarioEventKind.CallLocalHold:
                case TelvarioEventKind.CallOnHold:
                case TelvarioEventKind.CallResumeFailed:
                case TelvarioEventKind.CallRecoveryFailed:
                case TelvarioEventKind.CallRecovered:
                case TelvarioEventKind.CallLost:
                case TelvarioEventKind.CallUnrecoverable:
                case TelvarioEventKind.OutboundDivertFailed:
                    RouteCallEvent(entry, args);
                    break;

                case TelvarioEventKind.CallReplaced:
                    HandleCallReplaced(entry, args);
                    break;

                case TelvarioEventKind.TransferRequested:
                    RefuseTransferRequest(entry, args);
                    break;

                case TelvarioEventKind.SessionOffered:
                    RefuseSessionOffer(entry, args);
                    break;

                case TelvarioEventKind.SubscriptionState:
                case TelvarioEventKind.PackageState:
                    HandleSubscriptionEvent(args);
                    break;

                case TelvarioEventKind.PresenceStateChanged:
                    {
                        var presence = args.Presence;
                        // Only resolved presence updates a lamp; other presence kinds are ignored.
                        if (presence is not null && presence.Kind == TelvarioPresenceKind.Resolved)
                            HandleWatchedPresence(presence);
                        break;
                    }

                case TelvarioEventKind.MessagesWaiting:
                    {
                        var info = args.MessageInfo;
                        if (info is not null) HandleMessagesWaiting(info);
                        break;
                    }

                case TelvarioEventKind.AudioDeviceChanged:
                    {
                        var audio = args.Audio;
                        if (audio is not null)
                            _log.Info($"[Audio] TELVARIO: {audio.Change} ({audio.Origin}) on stack '{entry.Key}'");
                        break;
                    }

                case TelvarioEventKind.TransportFailed:
                    _log.Warning($"[TELVARIO] Stack '{entry.Key}' transport failed: {args.TransportFailed?.Error} {args.TransportFailed?.Tls} {args.TransportFailed?.Detail ?? "no detail"}");
                    break;

                case TelvarioEventKind.ChallengeRefused:
                    {
                        var challenge = args.Challenge;
                        if (challenge is not null)
                            _log.Warning($"[TELVARIO] Challenge not answered ({challenge.Refusal}) from {challenge.Server ?? "?"} realms=[{string.Join(",", challenge.Realms)}]");
                        break;
                    }

                // These kinds are accepted and deliberately produce no action or log.
                case TelvarioEventKind.RegistrationInfoRequired: break;
                case TelvarioEventKind.OutgoingCallAccepted: break;
                case TelvarioEventKind.CallModified: break;
                case TelvarioEventKind.CallRenegotiationRequired: break;
                case TelvarioEventKind.EarlyCallEventLimitExceeded: break;
                case TelvarioEventKind.CallError: break;
                case TelvarioEventKind.CallAudioFrozen: break;
                case TelvarioEventKind.CallAudioRecovered: break;
                case TelvarioEventKind.CallQualityDegraded: break;
                case TelvarioEventKind.CallControlCompleted: break;
                case TelvarioEventKind.CallMediaTestCompleted: break;
                case TelvarioEventKind.TransferCompleted: break;
                case TelvarioEventKind.CallRecordingChanged: break;
                case TelvarioEventKind.DeafMuteConfirmed: break;
                case TelvarioEventKind.DeafMuteFailed: break;
                case TelvarioEventKind.DeafMuteRestored: break;
                case TelvarioEventKind.ActivityChanged: break;
                case TelvarioEventKind.BodyReceived: break;
                case TelvarioEventKind.OptionsCompleted: break;
                case TelvarioEventKind.NetworkRecoveryAction: break;
                case TelvarioEventKind.AudioDiagnostic: break;
                case TelvarioEventKind.AudioFormatUnsupported: break;
                case TelvarioEventKind.AudioInventoryChanged: break;
                case TelvarioEventKind.ControlCompleted: break;
                case TelvarioEventKind.AccountStateChanged: break;
                case TelvarioEventKind.NotifyReceived: break;
            }
        }
        catch (Exception ex)
        {
            // Any exception from a handler is logged with the event kind and kept inside this
            // method, so one bad event does not stop the handling of later ones.
            _log.Error("[TELVARIO] Handling " + args.KindName + " failed: " + ex.Message);
        }
    }

    // A subscription event belongs either to an account's MWI watch or to a
    // BLF subscription. A terminated subscription is dropped and, where the
    // reason allows, subscribed again later.
    private void HandleSubscriptionEvent(TelvarioEventArgs args)
    {
        var info = args.Subscription;
        if (info is null) return;

        // MWI ownership is checked first; a handle held by an account's watch is never treated as
        // BLF.
        var owner = _accounts.Values.FirstOrDefault(a => a.Mwi?.Handle == info.Subscription);
        if (owner is not null)
        {
            // Non-terminal MWI states are ignored, and no lamp refresh follows for them.
            if (info.State == TelvarioSubscriptionState.Terminated)
            {
                var retry = ShouldResubscribe(info.Reason);
                _log.Info($"[MWI] Subscription for {owner.Username} ended ({info.Reason}, SIP {info.StatusCode}){(retry ? "" : " — not retried")}");
                owner.Mwi = null;
                // A retryable end clears the given-up flag, so EnsureMwi subscribes again; any
                // other reason blocks later attempts.
                owner.MwiGivenUp = !retry;
                if (retry) ScheduleResubscribe();
            }
            return;
        }

        if (info.State == TelvarioSubscriptionState.Terminated)
        {
            var entry = _blfSubscriptions.FirstOrDefault(kv => kv.Value.Subscription.Handle == info.Subscription);
            if (entry.Key is not null)
            {
                _blfSubscriptions.Remove(entry.Key);
                // Unlike UnsubscribeBLF, the extension keeps its status entry, shown as Unknown
                // until it is subscribed again.
                BlfStatuses[entry.Key] = BLFStatus.Unknown;
                OnPropertyChanged(nameof(BlfStatuses));
                _log.Info($"[BLF] Subscription for {entry.Key} ended ({info.Reason}, SIP {info.StatusCode})");
                if (ShouldResubscribe(info.Reason)) ScheduleResubscribe();
            }
            return;
        }

        // A failed subscription forgets its last known presence.
        if (info.State == TelvarioSubscriptionState.Failed)
        {
            var failed = _blfSubscriptions.Values.FirstOrDefault(b => b.Subscription.Handle == info.Subscription);
            // Clearing the stored presence keeps a later non-failed state from showing stale
            // presence; LampStatus gives Unknown until a new NOTIFY arrives.
            if (failed is not null) failed.Presence = null;
        }

        // While paused, the state change is recorded but the lamps are not redrawn.
        if (!_blfPaused) RefreshBLFLamps(info.Subscription);
    }

    // Whether a subscription that ended for this reason is worth subscribing again.
    private static bool ShouldResubscribe(TelvarioSubscriptionEnd reason)
    {
        // Closed-by-request, node-changed, options-retry-required, unsupported and rejected ends
        // are not retried; every other reason, including any not listed, is.
        return reason is not (TelvarioSubscriptionEnd.ClosedByRequest
                             or TelvarioSubscriptionEnd.NodeChanged
                             or TelvarioSubscriptionEnd.OptionsRetryRequired
                             or TelvarioSubscriptionEnd.Unsupported
                             or TelvarioSubscriptionEnd.Rejected);
    }
}
