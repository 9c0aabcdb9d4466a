using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using NorroLor.Models;
using Timer = System.Timers.Timer;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;
using Telvario;

namespace NorroLor.Services;

public sealed partial class TelvarioSIPService : SIPService
{
    private void EndCall(string ourCallId, uint lastStatus, string lastReason)
    {
        string statusPart = lastStatus > 0
            ? $" sip={lastStatus} {lastReason}"
            : " sip=none (" + (lastReason.Length == 0 ? "no response — INVITE timed out" : lastReason) + ")";
        _log.Info($"[CallState] {ourCallId} → ended{statusPart}");
        StopRingback(ourCallId);
        int idx = ActiveCalls.FindIndex(c => c.Id == ourCallId);
        // A call not in the list still gets its engine side released. Engine resources are dropped
        // even for calls the UI never showed.
        if (idx < 0)
        {
            ReleaseEngineCall(ourCallId);
            return;
        }
        // A second end for the same call stops here. Hooks, stats and history must run once per
        // call.
        if (ActiveCalls[idx].State == CallState.Ended) return;

        ActiveCalls[idx].State = CallState.Ended;
        var endedCall = ActiveCalls[idx];
        int duration = endedCall.ConnectTime.HasValue
            ? (int)(DateTime.UtcNow - endedCall.ConnectTime.Value).TotalSeconds
            : 0;

        CommandHooks?.ExecuteHook(CallHookEvent.Ended, endedCall, duration);

        // Clear the declined-call marker unconditionally — it must not outlive the call
        // it described.
        bool hadConnectTime = endedCall.ConnectTime.HasValue;
        // Remove both tests and clears the marker. A retried id therefore can never be taken as
        // declined twice.
        bool declinedByUs = _rejectedCallIds.Remove(endedCall.Id);
        MarkRecordingsFinished(ourCallId);

        Ringtone?.StopRingtone();
        if (IncomingCall?.Id == ourCallId)
            IncomingCall = null;

        double durationSecs = endedCall.ConnectTime.HasValue
            ? (DateTime.UtcNow - endedCall.ConnectTime.Value).TotalSeconds
            : 0;
        var finalStat = _lastStreamStat;
        if (finalStat != null)
        {
            double totalRx = finalStat.RxPkt + finalStat.RxLoss;
            // Example: 95 packets received and 5 lost gives 5 / 100 = 5.0%. With no traffic the
            // loss is taken as 0 rather than dividing by zero.
            double lossPct = totalRx > 0 ? finalStat.RxLoss * 100.0 / totalRx : 0.0;

            _log.Info($"[Media] call ended codec={(_lastCallCodec.Length == 0 ? "?" : _lastCallCodec)} " +
                      $"rx jitter avg/max={finalStat.JitterAvgMs}/{finalStat.JitterMaxMs} ms loss={lossPct:F1}% discard={finalStat.Discard} " +
                      $"pkts={finalStat.RxPkt} tx={finalStat.TxPkt} rtt={(int)finalStat.RttMs} ms jitterBuffer={finalStat.BufferDelayMs}/{finalStat.BufferTargetMs} ms " +
                      $"dur={(int)durationSecs}s engine=telvario");

            if (MosScore > 0)
            {
                _usageStats.RecordCallQuality(MosScore, finalStat.JitterAvgMs, lossPct);
            }
        }

        // The per-call media state is reset before the next call starts polling, so its quality
        // figures begin fresh.
        _lastStreamStat = null;
        _lastCallCodec = "";
        _jitterSamples = new JitterSamples();

        ReleaseEngineCall(ourCallId);

        // PBX / CRM info may not have arrived for a fast hang-up. Re-query the floating
        // window AND look it up in AppStateService's caches keyed by the remote phone number.
        CallInfo? popupInfo = null;
        AMICallInfo? amiInfo = null;
        Dictionary<string, IntegrationData>? crmData = null;
        AppStateService? appState = null;
        try
        {
            popupInfo = App.GetService<FloatingCallWindowManager>()
                            ?.GetPopupCallInfo(ourCallId);
            appState = App.GetService<AppStateService>();
            if (appState != null)
            {
                amiInfo = appState.GetCachedCallInfo(endedCall.RemoteAddress);
                crmData = appState.GetCachedCRMData(endedCall.RemoteAddress);
            }
        }
        catch (Exception ex) { _log.Error($"[SIPService] PBX/CRM info lookup failed: {ex.Message}"); }

        // An incoming call that never connected and that this client did not decline
        // either ended with a received BYE / CANCEL / declining final — which is how a
        // call another worker answered first looks on the wire. Exactly that is
        // promised a PBX frame that may still fly — the only way to tell it apart from a
        // genuine caller hang-up, which no frame ever answers. Every other outcome
        // finalizes now.
        bool noFrameRisk = !hadConnectTime
            && !declinedByUs
            && endedCall.Direction == CallDirection.Incoming;
        // A reason already naming an answered-elsewhere cause settles the question without waiting
        // for a PBX frame.
        bool networkCause = AppStateService.IsAnsweredElsewhereCause(lastReason);
        if (!networkCause && noFrameRisk && appState != null)
        {
            // The matching frame may already have been received — check for it now.
            networkCause = appState.ConsumeAnsweredElsewhere(endedCall.RemoteAddress);
        }
        var endContext = new EndedCallContext(
            endedCall, ourCallId, durationSecs, hadConnectTime, declinedByUs, popupInfo, amiInfo, crmData);
        // The decision is deferred only when a PBX is expected to send call-end frames at all.
        // Otherwise the wait would never be answered and would only delay history.
        if (!networkCause && noFrameRisk && appState != null && appState.ExpectsPbxCallEndFrames)
        {
            // After the grace delay the frame is checked once more and the call is finalized on
            // the UI thread. The context was built beforehand, so later changes to the list cannot
            // alter it.
            Task.Delay(AnsweredElsewhereGraceMs).ContinueWith(_ => RunOnUI(() =>
                FinalizeEndedCall(endContext,
                    appState.ConsumeAnsweredElsewhere(endContext.Call.RemoteAddress))));
        }
        else
        {
            FinalizeEndedCall(endContext, networkCause);
        }

        // Brief display-only retention for the UI transition — 1s is enough for WPF to
        // register the state change before we drop the call from the list.
        // The removal is delayed while the Ended state below is published now. This order lets the
        // UI show "ended" before the row disappears.
        Task.Delay(1000).ContinueWith(_ => RunOnUI(() =>
        {
            ActiveCalls.RemoveAll(c => c.Id == ourCallId);
            if (CurrentCall?.Id == ourCallId)
                CurrentCall = ActiveCalls.FirstOrDefault();
            if (ActiveCalls.Count == 0)
                StopCallTimer();
            OnPropertyChanged(nameof(ActiveCalls));
        }));

        // The index is still valid here because the removal above only runs after the delay.
        if (CurrentCall?.Id == ourCallId)
            CurrentCall = ActiveCalls[idx];
        RaiseOnCallStateChanged(ActiveCalls[idx]);
        OnPropertyChanged(nameof(ActiveCalls));
    }

    /// <summary>
    /// Drops an engine call's registry entries — its dialable id, every handle it lived
    /// under, and its far-end hold marker — and, on the call's own queue, closes its
    /// legs. Idempotent: the same call can be ended by more than one path.
    /// </summary>
    private void ReleaseEngineCall(string ourCallId)
    {
        _heldByFarEnd.Remove(ourCallId);
        // The hold marker is removed before this early return, so it is cleared even when the
        // engine entry is already gone.
        if (!_engineCalls.Remove(ourCallId, out var ec))
            return;
        // One call can own several handles, for example the superseded and takeover handles from a
        // Replaces. Every one of them has to go, or a late event on an old handle would find the
        // call again.
        foreach (ulong stale in _callIdByHandle
                     .Where(kv => kv.Value == ourCallId).Select(kv => kv.Key).ToList())
        {
            _callIdByHandle.Remove(stale);
        }
        // Legs are closed on the call's queue, so any operation already queued for this call
        // finishes first. The maps are cleared before that, which means no new event can resolve
        // to this id.
        ec.Enqueue(ec.CloseAll);
    }

    private void HandleIncomingCallEvent(EngineStack entry, TelvarioEventArgs args)
    {
        var ci = args.CallInfo;
        if (ci is null) return;

        // The far end redirected: its INVITE carries a Replaces naming a dialog this
        // client already holds. That is not a call to ring and ask about — it answers
        // into the call it replaces, and is accepted even when the user has turned new
        // calls away.
        string? replacesCallId = ReplacedCallId(args.Message);
        // A Replaces naming an unknown dialog falls through and is treated as an ordinary new
        // call, subject to DND and blocking.
        if (replacesCallId != null)
        {
            var replaced = _engineCalls.FirstOrDefault(kv =>
                kv.Value.SipCallIds.Contains(replacesCallId));
            if (replaced.Value != null)
            {
                TakeOverByReplaces(entry, args, replaced.Key, replaced.Value);
                return;
            }
        }

        var id = ci.Identity;
        string rawUri = ci.FromUri ?? "";
        string rawName = ci.FromDisplay ?? "";
        string paiUri = id.AssertedUri ?? "";
        string paiName = id.AssertedDisplay ?? "";
        string diversion = id.DivertedFrom ?? "";

        _log.Info($"[SIPService] Raw incoming: uri='{rawUri}' name='{rawName}' pai='{paiUri}' paiName='{paiName}' diversion='{diversion}'");

        // While an update/downgrade is pending the client is going away — a call
        // accepted now would just dangle on a dying connection.
        if (RejectNewCalls)
        {
            _log.Info("[SIPService] Rejecting incoming call — forced update/downgrade pending");
            RejectIncoming(entry, args, 486u);
            return;
        }

        string number = ParseSIPUri(rawUri);
        string name = CleanCallerInfo(rawName);

        // A P-Asserted-Identity overrides the From number only when it parses to a non-empty
        // number. The name is overridden only when it is meaningful.
        if (paiUri.Length > 0)
        {
            string paiNumber = ParseSIPUri(paiUri);
            if (paiNumber.Length > 0)
            {
                _log.Info($"[SIPService] PAI override: '{number}' → '{paiNumber}'");
                number = paiNumber;
            }

            string paiClean = CleanCallerInfo(paiName);
            if (paiClean.Length > 0 && paiClean != "Unknown" && paiClean != "<unknown>")
                name = paiClean;
        }

        _log.Info($"[SIPService] Parsed: number='{number}' name='{name}'");

        var accountGuid = AccountForIncoming(entry, args);

        // Do Not Disturb: reject before allocating an engine slot or notifying the
        // UI — otherwise the caller keeps ringing.
        var dndAccount = _settings.Accounts.FirstOrDefault(a => a.Id == accountGuid && _settings.IsDNDEnabled(a));
        if (dndAccount != null)
        {
            _log.Info($"[SIPService] DND active on '{dndAccount.DisplayName}' — rejecting call from {number} with 486 Busy Here");
            RejectIncoming(entry, args, 486u);
            return;
        }

        if (_settings.IsNumberBlocked(number))
        {
            _log.Info($"[SIPService] Blocked number — rejecting call from {number}");
            RejectIncoming(entry, args, 486u);
            return;
        }

        string ourCallId = Guid.NewGuid().ToString();
        var ec = new EngineCall(entry, args, _log);
        ec.TryLearnHandle(args.Call);
        if (ci.CallId is { Length: > 0 } wireCallId)
            ec.SipCallIds.Add(wireCallId);
        // The call is registered under both its dialable id and its handle before anything is
        // queued, so the engine events that follow can be mapped back.
        _engineCalls[ourCallId] = ec;
        _callIdByHandle[args.Call] = ourCallId;

        // 180 Ringing back so the caller hears a ringback tone rather than silence.
        ulong stackHandle = args.Stack;
        ulong callHandle = args.Call;
        // The 180 is sent on the call's queue with a retry, because the engine may still be busy
        // with the INVITE it has just delivered.
        ec.Enqueue(() =>
        {
            try
            {
                BusyRetry(() => Telvario.Telvario.CallRing(
                    stackHandle, callHandle, Array.Empty<byte>(), entry.Stack.NowMs));
            }
            catch (TelvarioException ex) { _log.Warning($"[SIP] 180 Ringing not sent: {ex.Message}"); }
        });

        // An unknown name shows the number instead of a placeholder.
        bool unknownName = string.IsNullOrEmpty(name)
            || name.Equals("unknown", StringComparison.OrdinalIgnoreCase)
            || name.Equals("<unknown>", StringComparison.OrdinalIgnoreCase);
        var displayName = unknownName ? number : name;

        var call = new ActiveCall(number, displayName, CallState.Incoming,
            CallDirection.Incoming, accountGuid)
        {
            Id = ourCallId,
            StartTime = DateTime.UtcNow
        };
        if (paiUri.Length > 0)
        {
            call.PaiUri = paiUri;
            call.PaiName = paiName;
        }
        if (diversion.Length > 0)
        {
            call.DiversionUri = diversion;
            string divertedFrom = ParseSIPUri(diversion);
            if (divertedFrom.Length > 0)
                _log.Info($"[SIPService] Call redirected from: {divertedFrom}");
        }
        ActiveCalls.Add(call);
        IncomingCall = call;
        _usageStats.RecordCallReceived();

        // Each notification step is guarded on its own, so one failing subscriber cannot stop the
        // ringtone, the hooks or the API event.
        try { App.GetService<AppStateService>()?.EnrichCallFromCachedWS(call); }
        catch (Exception ex) { _log.Error($"[SIPService] EnrichCallFromCachedWS failed: {ex.Message}"); }

        try { RaiseOnIncomingCall(call); }
        catch (Exception ex) { _log.Error($"[SIPService] OnIncomingCall subscriber threw: {ex.Message}"); }
        try { RaiseOnCallStateChanged(call); }
        catch (Exception ex) { _log.Error($"[SIPService] OnCallStateChanged subscriber threw: {ex.Message}"); }

        try { Ringtone?.PlayRingtone(); }
        catch (Exception ex) { _log.Error($"[SIPService] Ringtone play failed: {ex.Message}"); }

        try { CommandHooks?.ExecuteHook(CallHookEvent.Incoming, call); }
        catch (Exception ex) { _log.Error($"[SIPService] Command hook (incoming) failed: {ex.Message}"); }

        PushCustomApiEvent("call_ringing", call);

        _log.Info($"Incoming call from {number}");
        OnPropertyChanged(nameof(ActiveCalls));
    }

    // An INVITE that names an existing dialog (RFC 3891) is the far end's redirect. Answer
    // it into that call — the "new call" is the transfer completing, and it is accepted
    // even when the user has turned new calls away. The old handle is kept as superseded
    // and the new one is mapped to the same call.
    private void TakeOverByReplaces(
        EngineStack entry, TelvarioEventArgs args, string ourCallId, EngineCall ec)
    {
        _log.Info($"[CallState] {ourCallId}: INVITE with Replaces — answering into the same call");
        ulong superseded = ec.Handle;
        // A zero handle was never learned and is not recorded as superseded.
        if (superseded != 0) ec.Superseded.Add(superseded);
        ec.TakeoverHandle = args.Call;
        // The new handle is mapped at once, before the answer is queued. Events on it then resolve
        // to the existing call while the answer is pending.
        _callIdByHandle[args.Call] = ourCallId;
        var stack = entry.Stack;
        string mediaHost = BindHostOf(entry);
        ec.Enqueue(() =>
        {
            try
            {
                var answered = stack.AnswerCall(args, mediaHost);
                ec.Supersede(answered, args.Call);
            }
            catch (Exception ex)
            {
                // A failed answer is rejected with a 500 on a best-effort basis so the far end
                // does not hang. The log is written on the UI thread.
                try { stack.RejectCall(args, 500); } catch (TelvarioException) { }
                RunOnUI(() => _log.Error(
                    $"[CallState] {ourCallId}: answering the Replaces failed: {ex.Message}"));
            }
        });
        ShowReplacingParty(ourCallId, args.CallInfo);
    }

    // Owning account of an incoming call: the account handle names it outright; without
    // one the request user narrows it, telling duplicates of one username apart by the
    // To host, and finally a lone account on the stack decides.
    private Guid AccountForIncoming(EngineStack entry, TelvarioEventArgs args)
    {
        var stackAccounts = _accounts.Values.Where(a => a.Stack == entry).ToList();
        // An account handle of 0 means none was given, so matching falls through to the request
        // user.
        EngineAccount? engine = args.Account != 0
            ? stackAccounts.FirstOrDefault(a => a.Handle == args.Account)
            : null;
        if (engine is null)
        {
            string? user = RequestUser(args.Message)
                ?? ParseSIPUri(args.CallInfo?.ToUri ?? "");
            var sameUser = stackAccounts.Where(a =>
                string.Equals(a.Username, user, StringComparison.OrdinalIgnoreCase)).ToList();
            if (sameUser.Count > 1)
            {
                string? toHost = args.Message is { } pdu ? ToHeaderAor(pdu).Item2 : null;
                toHost ??= args.CallInfo?.ToUri is { } to ? UriHost(to) : null;
                // When the To host is unknown, this filter empties the set. Ambiguous duplicates
                // are then never guessed at.
                sameUser = sameUser.Where(a => toHost is not null && HostMatches(a, toHost)).ToList();
            }
            // Order of preference: a single username match, otherwise a stack with only one
            // account, otherwise no account.
            engine = sameUser.Count == 1 ? sameUser[0]
                   : stackAccounts.Count == 1 ? stackAccounts[0]
                   : null;
            // An account found this way whose handle is not yet known learns the call's
            // handle, unless that handle belongs to a retired account.
            if (engine is not null && engine.Handle == 0 && args.Account != 0
                && !_retiredAccountHandles.Contains(args.Account))
                engine.Handle = args.Account;
        }
        if (engine is not null) return engine.AccountId;

        _log.Warning("[SIPService] Incoming call for an account this engine cannot name — falling back");
        var fallback = _settings.DefaultAccount ?? _settings.Accounts.FirstOrDefault();
        // With no accounts configured, a fresh random id is returned. It matches no account.
        return fallback?.Id ?? Guid.NewGuid();
    }

    // Reject an incoming call at its own stack. A rejection the engine refuses to send is
    // logged, never thrown into the event loop the notification arrived on.
    private void RejectIncoming(EngineStack entry, TelvarioEventArgs args, uint code)
    {
        try { entry.Stack.RejectCall(args, code); }
        catch (TelvarioException ex)
        {
            _log.Warning($"[SIP] Rejecting incoming call with {code} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Starts a local ringback — an INVITE answered with only 180 must not ring in
    /// silence. The tone plays on the call's stack at 8 kHz until <see cref="StopRingback"/>.
    /// </summary>
    private void StartRingback(string ourCallId)
    {
        // Only one ringback plays at a time, and only for a call still in the map. A second
        // request is ignored rather than taking the tone over.
        if (_ringbackCallId != null || !_engineCalls.TryGetValue(ourCallId, out var ec)) return;
        try
        {
            ec.Stack.Stack.Audio.Ring(RingbackTone, 8000, true);
            _ringbackCallId = ourCallId;
            _log.Info($"[Ringback] {ourCallId}: 180 without early media — local ringback on");
        }
        catch (TelvarioException ex)
        {
            _log.Warning($"[Ringback] {ourCallId}: could not play the ringback: {ex.Message}");
        }
    }

    /// <summary>
    /// Stops the local ringback. Only the call that owns it — or a caller that carries no
    /// call identity at all — may silence it, so a stale stop cannot cut a different
    /// call's ring. The request goes to the owning call's stack, or to every stack once
    /// that call is gone.
    /// </summary>
    private void StopRingback(string? ourCallId = null)
    {
        string? owner = _ringbackCallId;
        // A null id stops any owner's ringback. A different id is ignored.
        if (owner is null || (ourCallId != null && ourCallId != owner))
            return;
        _ringbackCallId = null;
        // Once the owning call is gone, its stack is unknown, so every stack is told to stop.
        var targets = _engineCalls.TryGetValue(owner, out var ec)
            ? new[] { ec.Stack }
            : _stacks.Values.ToArray();
        foreach (var target in targets)
        {
            try { target.Stack.Audio.StopRinging(); }
            catch (TelvarioException) { /* best effort */ }
        }
        _log.Info($"[Ringback] {owner}: local ringback off");
    }

    private void StartCallTimer()
    {
        // Stopping first prevents two timers from stacking when a second call starts one.
        StopCallTimer();
        CallDuration = 0;

        _callTimer = new Timer(1000) { AutoReset = true };
        _callTimer.Elapsed += (_, _) => RunOnUI(() =>
        {
            CallDuration += 1;
            PollMosScore();
        });
        _callTimer.Start();

        // This timer fires about every 71 ms (14 Hz). Meter reads are posted at Background
        // priority so they yield to input and rendering.
        _vuTimer = new Timer(1000.0 / VuTimerHz) { AutoReset = true };
        _vuTimer.Elapsed += (_, _) =>
        {
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(PollSignalLevel));
        };
        _vuTimer.Start();
    }

    private void StopCallTimer()
    {
        _callTimer?.Stop();
        _callTimer?.Dispose();
        _callTimer = null;
        _vuTimer?.Stop();
        _vuTimer?.Dispose();
        _vuTimer = null;
        CallDuration = 0;
        MicLevel = 0;
        SpeakerLevel = 0;
        MosScore = 0;
    }

    /// <summary>
    /// The engine owning a call's audio, for the meters. Each call lives on its
    /// own stack, so the reads follow the call rather than one engine; without a
    /// known call the primary stack is used.
    /// </summary>
    private EngineStack? AudioStackFor(ActiveCall? call)
    {
        if (call != null && _engineCalls.TryGetValue(call.Id, out var ec))
            return ec.Stack;
        // This assumes _primaryStackKey is set whenever no call maps to a stack.
        return _stacks.GetValueOrDefault(_primaryStackKey!);
    }

    private void PollSignalLevel()
    {
        var entry = IsInitialized ? AudioStackFor(CurrentCall) : null;
        if (entry is null)
        {
            MicLevel = 0;
            SpeakerLevel = 0;
            return;
        }
        try
        {
            // Levels are scaled against the 16-bit full scale into the 0 to 1 range.
            double mic = entry.Stack.Audio.Level(TelvarioAudioDirection.Microphone) / 32767.0;
            double sp = entry.Stack.Audio.Level(TelvarioAudioDirection.Speaker) / 32767.0;
            // The square root lifts quiet signals. For example, a level of 0.25 shows as 0.5.
            double micN = Math.Min(Math.Sqrt(Math.Clamp(mic, 0.0, 1.0)), 1.0);
            double spN = Math.Min(Math.Sqrt(Math.Clamp(sp, 0.0, 1.0)), 1.0);
            // The meter jumps up at once but falls only by the decay factor per tick, which gives
            // a peak-hold fall-off.
            SpeakerLevel = Math.Max(spN, SpeakerLevel * VuDecayFactor);
            MicLevel = Math.Max(micN, MicLevel * VuDecayFactor);
        }
        catch (TelvarioException) { MicLevel = 0; SpeakerLevel = 0; }
    }

    // Reinitializes the freeze-detection state
    // so a call B that arrives right after call A ends doesn't inherit A's
    // prevRx arc. Without this, a post-transfer hold-music start can trip
    // the "RTP freeze" branch and fire a spurious renegotiation.
    private void ResetMediaWatchdogState()
    {
        _prevRxPkt = 0;
        _prevRxLoss = 0;
        _mediaFrozenPollCount = 0;
        _mediaFrozenDetected = false;
    }

    /// <summary>One media snapshot of the call's current <i>live</i> media element.
    /// A call being replaced is excluded: its counters move with another RTP session,
    /// and folding them into the watchdog's prev-counter arc or the stats log would
    /// smear the two sessions together.</summary>
    private StreamSnapshot? CaptureStreamStats(EngineCall ec)
    {
        // A call with a pending replacement reports no stats at all. PollMosScore then sets MOS to
        // 0 for that second instead of mixing the two sessions.
        var media = ec.ReplacementHandle == 0 ? ec.Call?.Media : null;
        if (media is null) return null;
        try
        {
            var stat = media.Statistics();
            ulong rxPkt = stat.PacketsReceived;
            ulong rxLoss = stat.PacketsLost;
            ulong txPkt = stat.PacketsSent;
            double jitterMs = stat.JitterUs / 1000.0;
            // The core reports the round trip in microseconds. A null round trip becomes 0 rather
            // than failing the snapshot.
            double rttMs = (double?)stat.RoundTripUs is { } rtt ? rtt / 1000.0 : 0.0; // microseconds
            // Late arrivals plus overflow, counted separately by the core, reported together.
            ulong discard = (ulong)stat.PacketsLate + stat.PacketsOverflowed;
            // The playout depth and target, plus the full-call average and peak of the
            // RX jitter.
            return new StreamSnapshot(
                rxPkt, rxLoss, txPkt, jitterMs, rttMs,
                _jitterSamples.AverageMs, _jitterSamples.MaxMs, discard,
                (int)(stat.DelayUs / 1000), (int)(stat.TargetDelayUs / 1000));
        }
        catch (TelvarioException) { return null; }
    }

    /// <summary>
    /// Called every second so the UI can
    /// show a live MOS estimate. Uses the per-second media
    /// snapshot to get RTP counters and RTT, converts those to
    /// one-way delay and loss rate, and evaluates a simplified ITU-T E-Model
    /// (G.107) to produce a single MOS number between 1.0 and 5.0.
    ///
    /// Only meaningful on an active call: we compute MOS only when
    /// a media session is available, and we keep
    /// the property at 0.0 otherwise.
    /// </summary>
    private void PollMosScore()
    {
        if (!IsInitialized
            || CurrentCall is not { } call
            || !_engineCalls.TryGetValue(call.Id, out var ec)
            || CaptureStreamStats(ec) is not { } raw)
        {
            MosScore = 0.0;
            return;
        }

        // Accumulate the jitter (average and peak) for the end-of-call quality log.
        _jitterSamples.Add(raw.JitterMs);
        // The snapshot is copied with the running jitter average and peak. The end-of-call log
        // then reports the whole call, not the last second.
        var stat = raw with
        {
            JitterAvgMs = _jitterSamples.AverageMs,
            JitterMaxMs = _jitterSamples.MaxMs
        };
        _lastStreamStat = stat;

        // Every 10 s of call, log the playout depth and target, the live RX jitter and
        // the packet counters.
        if ((int)CallDuration % 10 == 0)
            _log.Info($"[Media] {call.Id} t={(int)CallDuration}s jitterBuffer={stat.BufferDelayMs}/{stat.BufferTargetMs} ms "
                      + $"jitter={stat.JitterMs:F1} ms rx={stat.RxPkt} lost={stat.RxLoss} late+overflow={stat.Discard} tx={stat.TxPkt}");
        if ((int)CallDuration == 10)
            // Once, at 10 s: the audio engine's render delay, echo cancellation and
            // device rates.
            try
            {
                var audio = ec.Stack.Stack.Audio.Info();
                _log.Info($"[Media] {call.Id} audio engine: renderDelay={audio.RenderDelayMs} ms systemAEC={audio.SystemEchoCancellation} "
                          + $"mic={audio.MicrophoneRateHz} Hz speaker={audio.SpeakerRateHz} Hz");
            }
            catch (TelvarioException) { /* engine gone — the per-10 s line carries the stats */ }

        // The codec the media path is carrying, straight from the core.
        try
        {
            if (ec.Call?.Media?.Info() is { } mediaInfo)
            {
                string? family = Telvario.Telvario.CodecName((uint)mediaInfo.Codec);
                if (family is { Length: > 0 })
                    _lastCallCodec = family.Contains('/') ? family : $"{family}/{mediaInfo.ClockRate}";
            }
        }
        catch (TelvarioException) { /* media info read best-effort */ }

        // These are deltas against the previous poll. Because the previous counters are updated
        // right after, every path below sees this second's movement only once.
        double dLoss = (double)stat.RxLoss - _prevRxLoss;
        double dTotal = (double)stat.RxPkt - _prevRxPkt;
        _prevRxPkt = stat.RxPkt;
        _prevRxLoss = stat.RxLoss;

        // Hold music is intentional silence, not an RTP freeze. Skip the watchdog
        // while on hold or while the remote has us on hold.
        if (call.IsHeld
            || call.State == CallState.Held
            || _heldByFarEnd.Contains(call.Id))
        {
            _mediaFrozenPollCount = 0;
            _mediaFrozenDetected = false;
        }
        else if (dTotal <= 0)
        {
            _mediaFrozenPollCount++;
            // Equality, not >=, makes the warning and the renegotiation fire once per stall, not
            // on every later silent second.
            if (_mediaFrozenPollCount == MediaFrozenThreshold)
            {
                _mediaFrozenDetected = true;
                _log.Warning($"[MediaWatchdog] RTP freeze detected on call id={call.Id} — " +
                             $"rx stuck at {stat.RxPkt} for ~{MediaFrozenThreshold}s. " +
                             $"Renegotiating the media.");
                // Recovery runs at most once every 120 s across calls, and never while paused for
                // the network. A renegotiation into a dead link would only stall again.
                if ((DateTime.UtcNow - _lastMediaRecoveryAt).TotalSeconds > 120 && !_isPausedForNetwork)
                {
                    _lastMediaRecoveryAt = DateTime.UtcNow;
                    // The renegotiation runs on the call's own queue, behind any engine work
                    // already queued for that call.
                    ec.Enqueue(() => RenegotiateMedia(ec));
                }
            }
        }
        else
        {
            if (_mediaFrozenPollCount > 0 && _mediaFrozenDetected)
            {
                _log.Info($"[MediaWatchdog] RTP flow recovered after {_mediaFrozenPollCount}s");
            }
            _mediaFrozenPollCount = 0;
            _mediaFrozenDetected = false;
        }

        // -----------------------------------------------------------------
        // Simplified E-Model (ITU-T G.107): a delay impairment with its knee
        // at 177.3 ms, a packet-loss impairment, then R mapped to MOS.
        // Codec equipment impairments are not applied.
        // -----------------------------------------------------------------
        if (dTotal <= 0)
            return;

        // The loss rate is per poll, not per call, so an early burst stops weighing on the score
        // once it passes. Example: 2 lost against 48 received this second gives 4.17%.
        double lossRate = dLoss / dTotal * 100.0;

        // One-way delay is estimated as half the round trip plus the current jitter. A missing RTT
        // reads as 0, so the estimate then rests on jitter alone.
        double delayMs = raw.RttMs / 2.0 + raw.JitterMs;
        double r = 94.2;
        // The delay slope steepens past the 177.3 ms knee. At 200 ms the loss in R is 4.8 +
        // 0.11·22.7 ≈ 7.3, against 4.8 on the straight line alone.
        if (delayMs <= 177.3) r -= 0.024 * delayMs;
        else r -= 0.024 * delayMs + 0.11 * (delayMs - 177.3);

        if (lossRate > 0)
        {
            // The loss term is 7 plus a log curve that reaches 30 at exactly 1% loss. At 1% loss R
            // drops by 37, so even light loss costs more than moderate delay.
            r -= 7.0 + 30.0 * Math.Log(1.0 + 15.0 * lossRate) / Math.Log(16.0);
        }
        r = Math.Clamp(r, 0.0, 100.0);

        // R maps to MOS along the G.107 curve. Worked example with 40 ms delay and no loss: R =
        // 94.2 − 0.96 = 93.24, giving 1 + 3.263 + 93.24·33.24·6.76·7e-6 ≈ 4.41, shown as 4.4.
        // Below R 6.5 the curve is pinned at 1.0 so the result never drops under the scale's
        // floor.
        double mos = r < 6.5 ? 1.0 : 1.0 + 0.035 * r + r * (r - 60.0) * (100.0 - r) * 7.0E-6;
        MosScore = Math.Round(mos, 1);
    }

    /// <summary>
    /// Retries an engine call body while the core answers <c>Busy</c> or
    /// <c>WrongState</c> — its statuses for "not yet" — for at most 500 ms, sleeping
    /// 1 ms between tries so the wait does not spin the thread it is waiting on.
    /// Runs on an engine call's own queue, never the UI thread.
    /// </summary>
    private static T BusyRetry<T>(Func<T> body)
    {
        // never pay the wait on the success path; only a call that is
        // genuinely retrying sleeps, and then only 1 ms at a time
        long deadline = Environment.TickCount64 + 500;
        while (true)
        {
            // The retry only continues while the deadline has not passed. After 500 ms the last
            // Busy or WrongState exception propagates to the caller.
            try { return body(); }
            // Busy: the engine lock was lost to a concurrent fire; WrongState: the
            // timing was. Both are momentary.
            catch (TelvarioException ex)
                when ((ex.Status is TelvarioStatus.Busy or TelvarioStatus.WrongState)
                      && Environment.TickCount64 < deadline)
            {
                // Thread.Sleep, not Task.Delay: the caller is never the UI thread, and
                // a 1 ms pause keeps the retry from starving the pump it waits on.
                Thread.Sleep(1);
            }
        }
    }

    /// <summary>
    /// This adapts a void body to the generic form. The dummy 0 is discarded.
    /// </summary>
    private static void BusyRetry(Action body) => BusyRetry(() => { body(); return 0; });

    // ---------------------------------------------------------------- CallableAddress

    /// <summary>The host of an address string, with anything from the first colon
    /// on dropped.</summary>
    private static string HostPart(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        string s = value.Trim();
        int colon = s.IndexOf(':');
        // IPv6 literals contain colons and are cut at the first one, so this is only meaningful
        // for IPv4 or names.
        return colon < 0 ? s : s[..colon];
    }

    /// <summary>The host part of a stack's bind address.</summary>
    private static string BindHostOf(EngineStack entry)
    {
        var (host, _) = Telvario.TelvarioStack.ParseAddress(entry.Stack.BindAddress);
        return host;
    }

    /// <summary>All IPv4 addresses a host resolves to, in resolver order, IPv6 answers
    /// skipped and duplicates collapsed. Literals pass through when IPv4, an unresolved
    /// name yields none.</summary>
    private static string[] ResolveHostIPv4(string host)
    {
        if (string.IsNullOrEmpty(host)) return Array.Empty<string>();
        if (IPAddress.TryParse(host, out var literal))
            return literal.AddressFamily == AddressFamily.InterNetwork
                ? new[] { literal.ToString() }
                : Array.Empty<string>();
        try
        {
            return Dns.GetHostAddresses(host)
                      .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                      .Select(a => a.ToString())
                      .Distinct()
                      .ToArray();
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>The first resolved IPv4 host, kept with its port (defaulted when the text
    /// carries none); an unresolved value yields null.</summary>
    private static string? ResolveHostPort(string value, int defaultPort)
    {
        // Splitting at most once keeps the port text whole. A port that does not parse falls back
        // to the default port.
        var parts = value.Trim().Split(':', 2);
        string? ip = ResolveHostIPv4(parts[0]).FirstOrDefault();
        if (ip == null) return null;
        return parts.Length > 1 && int.TryParse(parts[1], out var p)
            ? $"{ip}:{p}"
            : $"{ip}:{defaultPort}";
    }

    /// <summary>The local IPv4 address the OS uses to reach <paramref name="host"/>: the
    /// source of a UDP "connect" answers that without sending a packet. Null when
    /// un-answerable: a non-IPv4 destination, or no route.</summary>
    private static string? LocalIPv4Toward(string host)
    {
        if (!IPAddress.TryParse(host, out var literal) || literal.AddressFamily != AddressFamily.InterNetwork)
            return null;
        try
        {
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // A UDP connect sends nothing. It only binds a route, so any port works here.
            s.Connect(literal, 5060);
            var local = ((IPEndPoint)s.LocalEndPoint!).Address;
            // An unspecified local address means the OS picked no route.
            return local.Equals(IPAddress.Any) ? null : local.ToString();
        }
        catch (SocketException)
        {
            return null;
        }
    }
}
