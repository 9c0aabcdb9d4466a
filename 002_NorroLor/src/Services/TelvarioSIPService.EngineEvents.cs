using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using NorroLor.Models;
using Telvario;

namespace NorroLor.Services;

public sealed partial class TelvarioSIPService : SIPService
{
    // Engine events

    private void ScheduleResubscribe()
    {
        // At most one resubscribe is scheduled at a time. Later calls during the 30 s wait do
        // nothing, and the flag is cleared only when the delayed work runs.
        if (_resubscribePending)
            return;
        _resubscribePending = true;
        int generation = _engineGeneration;

        // After 30 s, outside the retry burst: lamp and message-waiting subscriptions cannot
        // re-establish themselves. The generation guard keeps this from firing into an engine
        // that was closed in the meantime.
        Task.Delay(TimeSpan.FromSeconds(30)).ContinueWith(_ => RunOnUI(() =>
        {
            // The flag is cleared before the guards, so a run that bails out still lets the next
            // recovery schedule a fresh attempt.
            _resubscribePending = false;
            if (generation != _engineGeneration || !IsInitialized || _blfPaused)
                return;

            _log.Info("[SIP] Subscribing ended lamps and message waiting again");

            SubscribeMissingBLF();
            // MWI is renewed only for accounts whose last known status is Ok. Accounts not yet
            // registered get it from the registration event instead (EnsureMwi in
            // HandleRegistrationEvent).
            foreach (var account in _accounts.Values)
            {
                if (AccountStatuses.TryGetValue(account.AccountId, out var status) &&
                    status.State == RegistrationState.Ok)
                    EnsureMwi(account);
            }
        }), TaskScheduler.Default);
    }

    /// <summary>
    /// The far end offered new session parameters on an existing call. We do not renegotiate
    /// media — refuse.
    /// </summary>
    private void RefuseSessionOffer(EngineStack entry, TelvarioEventArgs args)
    {
        ulong callHandle = args.Call, stackHandle = args.Stack;
        // The reject may block in BusyRetry, so it is kept off the UI thread. Failures are only
        // logged and the call goes on unchanged.
        RunOffUI(callHandle, () =>
        {
            try
            {
                BusyRetry(() => Telvario.Telvario.CallRejectSession(stackHandle, callHandle, 488, entry.Stack.NowMs));
                _log.Info("[CallState] Unexpected session offer refused (488)");
            }
            catch (TelvarioException ex)
            {
                _log.Warning($"[CallState] Refusing the session offer failed: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// A REFER toward another party we never placed. Refuse it — and say so, because a
    /// transfer we cannot follow must not be silent: the user asked to hand the call over.
    /// </summary>
    private void RefuseTransferRequest(EngineStack entry, TelvarioEventArgs args)
    {
        string target = args.Transfer?.Target ?? "?";
        ulong callHandle = args.Call, stackHandle = args.Stack;
        RunOffUI(callHandle, () =>
        {
            try
            {
                BusyRetry(() => Telvario.Telvario.CallRejectTransfer(stackHandle, callHandle, 603, entry.Stack.NowMs));
                _log.Info($"[Transfer] REFER to {target} refused (603)");
            }
            catch (TelvarioException ex)
            {
                _log.Warning($"[Transfer] Refusing the REFER failed: {ex.Message}");
            }
        });
        // The user-visible error is set right away on the calling thread, before the queued reject
        // has run or possibly failed.
        CurrentError = $"The other party asked to transfer this call to {target}; NorroLor does not follow such requests.";
    }

    /// <summary>
    /// Run blocking engine work for a call. Work on established dialogs *queues* on the call's
    /// own thread; anything else runs on the thread pool.
    /// </summary>
    private void RunOffUI(ulong callHandle, Action work)
    {
        // Only a handle that maps to a tracked EngineCall queues on that call's thread, which
        // keeps its work in order. An unknown handle runs unordered on the pool.
        if (_callIdByHandle.TryGetValue(callHandle, out var ourCallId) &&
            _engineCalls.TryGetValue(ourCallId, out var ec))
        {
            ec.Enqueue(work);
            return;
        }
        Task.Run(work);
    }

    private void RouteCallEvent(EngineStack entry, TelvarioEventArgs args)
    {
        // Handle 0 names no call, so such an event is dropped rather than buffered under key 0.
        if (args.Call == 0)
            return;

        if (_callIdByHandle.TryGetValue(args.Call, out var ourCallId))
        {
            HandleCallEvent(entry, args, ourCallId);
            return;
        }

        // Events for a handle not yet mapped to one of our calls are buffered per handle, in
        // arrival order. Once the buffer holds more than EarlyCallEventLimit handles, the oldest
        // handle's events are dropped whole, so only the newest handles are kept.
        if (!_earlyCallEvents.TryGetValue(args.Call, out var pending))
        {
            _earlyCallEvents[args.Call] = pending = new();
            _earlyCallEventOrder.Add(args.Call);
            if (_earlyCallEventOrder.Count > EarlyCallEventLimit)
            {
                ulong oldest = _earlyCallEventOrder[0];
                _earlyCallEventOrder.RemoveAt(0);
                _earlyCallEvents.Remove(oldest);
            }
        }
        pending.Add((entry, args));
    }

    private void HandleCallEvent(EngineStack entry, TelvarioEventArgs args, string ourCallId)
    {
        var info = args.CallInfo;

        // The dialog carries different Call-IDs over its life; the hangup matches any of them.
        string? dialogCallId = info?.CallId;
        // Call-IDs are gathered into a set across the dialog's life; an empty or missing ID is
        // skipped.
        if (dialogCallId is { Length: > 0 } && _engineCalls.TryGetValue(ourCallId, out var trackedCall))
            trackedCall.SipCallIds.Add(dialogCallId);

        switch (args.Kind)
        {
            case TelvarioEventKind.CallState:
            case TelvarioEventKind.InvSessionState:
                // On an invite-session event the engine names the paired handle. Mapping it as
                // well routes its later events, including its end, to this same call.
                if (args.Kind == TelvarioEventKind.InvSessionState && info?.Other is { } other and not 0)
                    _callIdByHandle[other] = ourCallId;
                switch (info?.State)
                {
                    case TelvarioCallState.Null:
                        break;
                    case TelvarioCallState.Calling:
                        HandleCallState(ourCallId, CallTransition.Dialing, info.StatusCode, "");
                        break;
                    case TelvarioCallState.Incoming:
                        HandleCallState(ourCallId, CallTransition.Ringing, info.StatusCode, "");
                        bool outgoing = ActiveCalls.FirstOrDefault(c => c.Id == ourCallId)?.Direction == CallDirection.Outgoing;
                        // Local ringback plays only for an outgoing call whose ringing carries no
                        // remote SDP. With SDP present, the far end may supply its own early
                        // audio.
                        if (outgoing && (info.RemoteSdp is null || info.RemoteSdp.Length == 0))
                            StartRingback(ourCallId);
                        break;
                    case TelvarioCallState.Early:
                        // Still ringing with early media — the ringback is the far end's, so
                        // a local tone now would overlay it.
                        StopRingback(ourCallId);
                        HandleCallState(ourCallId, CallTransition.Ringing, info.StatusCode, "");
                        break;
                    case TelvarioCallState.Confirmed:
                        StopRingback(ourCallId);
                        // A confirmed state reporting status 0 is treated as 200, so the state
                        // change always carries a success code.
                        HandleCallState(ourCallId, CallTransition.Confirmed, info.StatusCode is > 0 ? info.StatusCode : 200, "");
                        break;
                    case TelvarioCallState.Disconnected:
                        // A call that moved to a replacing dialog ends here without ending: the
                        // call lives on over the other handle, and this entry's dialog is
                        // simply dead.
                        if (_engineCalls.TryGetValue(ourCallId, out var moving))
                        {
                            // A dialog marked superseded by HandleCallReplaced ends here without
                            // ending the call. Only its handle mapping is dropped, so a later
                            // event on that handle no longer reaches this call.
                            if (moving.Superseded.Contains(args.Call))
                            {
                                _log.Info($"[CallState] {ourCallId} replaced dialog ended — the call continues");
                                _callIdByHandle.Remove(args.Call);
                                break;
                            }

                            // The other dialog of a blind transfer ends with its own reason;
                            // retire this entry so the call's own later state belongs to the
                            // original dialog alone.
                            if (info?.EndReason == TelvarioCallEndReason.BlindTransferComplete && args.Call != moving.Handle)
                            {
                                _callIdByHandle.Remove(args.Call);
                                _log.Info($"[CallState] {ourCallId} blind-transfer dialog ended — the call continues");
                                break;
                            }
                        }
                        // A call taken by another device (SIP 200 or Q.850 26) is reported as
                        // completed elsewhere; everything else keeps the engine's reason.
                        var cause = info?.Cause;
                        // Both tests must hold. A 200 or Q.850 26 whose text is not an
                        // answered-elsewhere cause keeps the engine's reason, and so does
                        // answered-elsewhere text with any other code.
                        bool answeredElsewhere = cause is not null &&
                            ((cause.Sip == 200 || cause.Q850 == 26) && AppStateService.IsAnsweredElsewhereCause(cause.Text));
                        // Reason fallback order: the cause text, then the message's reason phrase,
                        // then the end-reason name, then empty. Only the last step can yield "".
                        string reason = answeredElsewhere
                            ? "Call completed elsewhere"
                            : cause?.Text
                            ?? ReasonPhrase(args.Message)
                            ?? info?.EndReason.ToString()
                            ?? "";
                        EndCall(ourCallId, info?.StatusCode ?? 0, reason);
                        break;
                }
                break;

            case TelvarioEventKind.CallMedia:
                // The engine's own statement of the media's direction — not inferred from flags.
                // Holding is not a SIP state of its own, and inferring it from flags would also
                // flag a mute as a hold.
                _log.Info($"[CallState] {ourCallId} session changed — held here={info?.HeldHere} there={info?.HeldThere}");
                // Far-end hold is tracked apart from SetHeld. It does not change the call's Held
                // state here.
                if (info is not null)
                {
                    SetHeld(ourCallId, info.HeldHere);
                    if (info.HeldThere)
                        _heldByFarEnd.Add(ourCallId);
                    else
                        _heldByFarEnd.Remove(ourCallId);
                }
                break;

            case TelvarioEventKind.CallMediaFailed:
                // A change the other end refused — the local state must not be left showing a
                // hold that never happened, or the operator hangs up believing the call is on
                // hold.
                string offerFailure = ReasonPhrase(args.Message) ?? "refused";
                CurrentError = $"The call could not be changed (hold/resume): {offerFailure}";
                _log.Warning($"[CallState] {ourCallId} session change failed: {offerFailure}");
                if (info is not null)
                    SetHeld(ourCallId, info.HeldHere);
                break;

            case TelvarioEventKind.TransferStatus:
            case TelvarioEventKind.TransferNotify:
                var transfer = args.Transfer;
                string status = transfer is not null ? $"SIP {transfer.StatusCode}" : "no status";
                _log.Info($"[Transfer] {args.KindName} for {ourCallId}: {status}");
                // Only a NOTIFY with a final non-2xx status marks a failure. Provisional and
                // status reports are just logged.
                if (args.Kind == TelvarioEventKind.TransferNotify && transfer?.StatusCode >= 300)
                    CurrentError = $"Transfer failed: the PBX answered {args.Transfer!.StatusCode}";
                break;

            case TelvarioEventKind.MediaUpdate:
                // The remote moved its media endpoint (pure re-INVITE). The engine does not act
                // on this itself, so the media is renegotiated on the call's own thread.
                if (_engineCalls.TryGetValue(ourCallId, out var relocatingCall))
                    relocatingCall.Enqueue(() => RenegotiateMedia(relocatingCall));
                break;

            case TelvarioEventKind.CallMediaState:
            case TelvarioEventKind.CallMediaEvent:
                // Fires on every media state or event, so a duplicate stop has to be harmless.
                StopRingback(ourCallId); // audio is up — local ringback would collide with it

                // Remember what the engine actually negotiated, so records reflect reality.
                if (args.Media is { } media)
                {
                    string codec = Telvario.Telvario.CodecName((uint)media.Codec);
                    // An empty codec name leaves the last known codec in place rather than
                    // blanking it.
                    if (codec is { Length: > 0 })
                    {
                        _lastCallCodec = codec;
                        _log.Info($"[Media] {ourCallId} {args.KindName} codec={codec}");
                    }
                }
                break;

            case TelvarioEventKind.MediaSilence:
                _log.Warning($"[Media] {ourCallId} no audio from the far end for {args.Media?.SilentForMs ?? 0} ms");
                break;

            case TelvarioEventKind.MediaVoiceResumed:
                _log.Info($"[Media] {ourCallId} audio from the far end resumed");
                break;

            case TelvarioEventKind.MediaFailed:
                string failure = args.Media?.Reason ?? "unknown";
                CurrentError = $"Call audio failed: {failure}";
                _log.Error($"[Media] {ourCallId} media failed: {failure}");
                break;

            case TelvarioEventKind.RecordingStopped:
                // A recording ended by the engine, not asked for. Without this the recording
                // keeps its "in progress" status for the life of the process.
                _log.Info($"[Recording] Engine stopped the recording of {ourCallId}: {args.Media?.Reason ?? "no reason"}");
                MarkRecordingsFinished(ourCallId);
                break;
        }
    }

    /// <summary>
    /// Record a hold state on the manager's call and republish it.
    /// </summary>
    private void SetHeld(string ourCallId, bool held)
    {
        int index = ActiveCalls.FindIndex(c => c.Id == ourCallId);
        // Ended calls are never revived into Held or Connected. An unchanged hold flag returns
        // early, which avoids repeated change events.
        if (index < 0 || ActiveCalls[index].State == CallState.Ended)
            return;
        if (ActiveCalls[index].IsHeld == held)
            return;

        ActiveCalls[index].IsHeld = held;
        // Unholding always lands on Connected, whatever the call's state was before the hold.
        ActiveCalls[index].State = held ? CallState.Held : CallState.Connected;
        if (CurrentCall?.Id == ourCallId)
            CurrentCall = ActiveCalls[index];
        RaiseOnCallStateChanged(ActiveCalls[index]);
    }

    /// <summary>
    /// Offer the stack's current media endpoint to the call again, on the call's own thread.
    /// When the call cannot be re-addressed in its current state, ICE is restarted instead.
    /// </summary>
    private void RenegotiateMedia(EngineCall ec)
    {
        var call = ec.Call;
        if (call is null)
            return;
        try
        {
            // Readdress is tried first. Only InvalidState falls back to ICE restart, and other
            // engine or socket errors are logged and left alone.
            call.Readdress(BindHostOf(ec.Stack));
            _log.Info("[SIP] Media renegotiated");
        }
        catch (TelvarioException ex) when (ex.Status == TelvarioStatus.InvalidState)
        {
            try
            {
                call.RestartIce();
                _log.Info("[SIP] ICE restarted");
            }
            catch (TelvarioException restartEx)
            {
                _log.Warning($"[SIP] ICE restart failed: {restartEx.Message}");
            }
        }
        catch (Exception ex) when (ex is TelvarioException or SocketException)
        {
            _log.Warning($"[SIP] Media renegotiation failed: {ex.Message}");
        }
    }

    /// <summary>
    /// A REFER arrived that takes over one of our live dialogs. The terminal that originated
    /// the transfer will name that dialog's Call-ID in its INVITE's Replaces header; when it
    /// does, the dialog is superseded and its own end must not end the call.
    /// </summary>
    private void HandleCallReplaced(EngineStack entry, TelvarioEventArgs args)
    {
        ulong otherHandle = args.CallInfo?.Other ?? 0;
        if (otherHandle == 0 ||
            !_callIdByHandle.TryGetValue(otherHandle, out var ourCallId) ||
            !_engineCalls.TryGetValue(ourCallId, out var ec))
        {
            _log.Warning("[CallState] Replaces took over a call that is not one of ours");
            return;
        }

        // This must be recorded before the old dialog's Disconnected arrives. Without it, that
        // disconnect would end the whole call.
        ec.Superseded.Add(otherHandle);

        // If the replacing INVITE was already captured (we rang for it), it becomes the
        // dialog our end must keep tracking; if we are the terminal answer, Accept will
        // return an entry that already carries the replacement.
        if (ec.TakeoverHandle != args.Call && ec.Handle != args.Call)
            ec.ReplacementHandle = args.Call;
        _callIdByHandle[args.Call] = ourCallId;
        _log.Info($"[CallState] {ourCallId} taken over by a Replaces");

        // The takeover INVITE carries the replacing dialog's own party — the call's title is
        // the person on the line now.
        ShowReplacingParty(ourCallId, args.CallInfo);
    }

    /// <summary>
    /// Point a call at its current party, from the engine's view of the replacing dialog.
    /// </summary>
    private void ShowReplacingParty(string ourCallId, TelvarioCallEventInfo? info)
    {
        string address = ParseSIPUri(info?.FromUri ?? "");
        int index = ActiveCalls.FindIndex(c => c.Id == ourCallId);
        // With no usable From address the call keeps its old party, and no change event is raised.
        if (index < 0 || address.Length == 0)
            return;

        string display = CleanCallerInfo(info?.FromDisplay ?? "");
        ActiveCalls[index].RemoteAddress = address;
        // A missing display name or "Unknown" falls back to the address, so the title is never
        // blank.
        ActiveCalls[index].DisplayName = display.Length == 0 || display == "Unknown" ? address : display;
        if (CurrentCall?.Id == ourCallId)
            CurrentCall = ActiveCalls[index];
        RaiseOnCallStateChanged(ActiveCalls[index]);
    }

    private void HandleRegistrationEvent(EngineStack entry, TelvarioEventArgs args)
    {
        var reg = args.Registration;
        if (reg is null)
            return;

        var account = ResolveEngineAccount(entry, args, reg.State);
        if (account is null)
        {
            // A refresh on an account we have since replaced must not repaint the current
            // session's status; an unmapped event for a live account still does.
            if (!_retiredAccountHandles.Contains(args.Account))
                SyncUnmappedAccountStatuses(entry);
            return;
        }

        Guid accountId = account.AccountId;
        string? reason = ReasonPhrase(args.Message);
        int sip = (int)reg.StatusCode;
        _log.Info($"[Registration] {account.Username} state={reg.State} sip={sip} {reason ?? ""}");

        switch (reg.State)
        {
            case TelvarioRegistrationState.Active:
            case TelvarioRegistrationState.Accepted:
            case TelvarioRegistrationState.Updating:
                OverallRegistrationState = "Registered";
                CurrentError = null;
                AccountStatuses[accountId] = new AccountStatus(accountId, RegistrationState.Ok);
                _registrationAttempts.Remove(accountId);
                // Only Active counts as confirmed since recovery. Accepted and Updating set Ok
                // without it.
                if (reg.State == TelvarioRegistrationState.Active)
                    _confirmedSinceRecovery.Add(accountId);

                // Log the account we just resolved, not the first in the list.
                var acct = _settings.Accounts.FirstOrDefault(a => a.Id == accountId);
                _log.Info(acct is null
                    ? "Registered successfully"
                    : $"Registered successfully — {acct.Username}@{acct.Domain}:{acct.Port} transport={acct.Transport.ToString().ToUpperInvariant()}");

                // New registration → re-subscribe to MWI
                EnsureMwi(account);
                break;

            case TelvarioRegistrationState.Progress:
            case TelvarioRegistrationState.Sent:
                OverallRegistrationState = "Registering...";
                AccountStatuses[accountId] = new AccountStatus(accountId, RegistrationState.Progress);
                break;

            case TelvarioRegistrationState.Retrying:
            case TelvarioRegistrationState.Rejected:
            case TelvarioRegistrationState.Failed:
                string retry = reg.State == TelvarioRegistrationState.Retrying ? " (retrying)" : "";

                // An authentication failure is told by the failure cause, or by a 401/407
                // status riding along with it.
                bool isAuthFailure = reg.Failure == TelvarioRegistrationFailure.Auth ||
                    sip == 401 || sip == 407;
                if (isAuthFailure)
                {
                    OverallRegistrationState = "Auth Failed";
                    string authMsg = reason is not null
                        ? $"Auth failed: {reason}"
                        : "Auth failed (check username/password)";
                    AccountStatuses[accountId] = new AccountStatus(accountId, RegistrationState.Failed,
                        authMsg + retry);
                    _log.Error($"Registration auth failed: {sip} {reason}");
                }
                else
                {
                    OverallRegistrationState = "Failed";
                    // A SIP status wins over the failure cause, and the cause text is used only
                    // when no status came back (sip 0).
                    string failMsg = sip > 0
                        ? reason is not null ? $"{sip} {reason}" : $"Error {sip}"
                        : reg.Failure == TelvarioRegistrationFailure.Transport
                            ? "Server unreachable"
                            : reg.Failure == TelvarioRegistrationFailure.Transient
                                ? "This PC's address cannot be reached from the server"
                                : "Registration failed";
                    AccountStatuses[accountId] = new AccountStatus(accountId, RegistrationState.Failed,
                        failMsg + retry);
                    _log.Error($"Registration failed: {failMsg}{retry}");
                }
                break;

            case TelvarioRegistrationState.None:
            case TelvarioRegistrationState.None2:
                // The account is no longer registered.
                AccountStatuses.Remove(accountId);
                // Removing one account leaves the overall state as is while any other account is
                // still Ok.
                if (!AccountStatuses.Values.Any(s => s.State == RegistrationState.Ok))
                    OverallRegistrationState = "Unregistered";
                break;
        }
        OnPropertyChanged(nameof(AccountStatuses));
    }

    /// <summary>
    /// The account a status event applies to, bound to its stable Telvario account on first contact.
    ///
    /// The engine hands each account a fresh handle after every refresh, so resolving by handle
    /// alone strands an account from the second refresh on; but binding "the account in this
    /// stack's Account state" alone assigns one account's error to another when several share
    /// a stack.
    ///
    /// On a first-time bind, anything other than exactly one candidate is ambiguous and is not
    /// bound arbitrarily: the helper returns null, the status update is skipped, and a later
    /// event resolves it.
    /// </summary>
    private EngineAccount? ResolveEngineAccount(EngineStack entry, TelvarioEventArgs args, TelvarioRegistrationState state)
    {
        if (args.Account == 0)
            return null;

        var stackAccounts = _accounts.Values.Where(a => a.Stack == entry).ToList();
        // An account already bound to this handle on this stack always wins, before any
        // retired-handle or header matching.
        if (stackAccounts.FirstOrDefault(a => a.Handle == args.Account) is { } bound)
            return bound;

        // A status for a handle we have retired is stale news about an account we are done with.
        if (_retiredAccountHandles.Contains(args.Account))
            return null;

        var unbound = stackAccounts.Where(a => a.Handle == 0).ToList();

        // The engine normally names the registrar in the response, and the named host must
        // match the account.
        var (toUser, toHost) = args.Message is { } m
            ? ToHeaderAor(m)
            : (null, null);
        // A missing To user matches any username. The host check and the engine's current state
        // for the account must both agree.
        var matches = unbound
            .Where(a => toUser is null || string.Equals(a.Username, toUser, StringComparison.OrdinalIgnoreCase))
            .Where(a => HostMatches(a, toHost))
            .Where(a => ReadRegistrationState(a.Account) == state)
            .ToList();

        // Anything other than exactly one candidate, and 0 above all, is "ownership
        // unknown" — bind nothing and let the next event or pass resolve it.
        if (matches.Count != 1)
            return null;

        // The binding is permanent for this handle, and later events resolve it by the first
        // lookup.
        matches[0].Handle = args.Account;
        return matches[0];
    }

    /// <summary>
    /// Derive a status for this stack's accounts that are not yet bound to a handle, from the
    /// engine's registration state.
    /// </summary>
    private void SyncUnmappedAccountStatuses(EngineStack entry)
    {
        bool changed = false;
        // Only accounts with no handle are touched. Accounts bound to a handle keep their status
        // from their own events.
        foreach (var account in _accounts.Values.Where(a => a.Stack == entry && a.Handle == 0))
        {
            var state = ReadRegistrationState(account.Account) switch
            {
                TelvarioRegistrationState.Active or TelvarioRegistrationState.Accepted or TelvarioRegistrationState.Updating => RegistrationState.Ok,
                TelvarioRegistrationState.Progress or TelvarioRegistrationState.Sent => RegistrationState.Progress,
                TelvarioRegistrationState.Failed or TelvarioRegistrationState.Rejected or TelvarioRegistrationState.Retrying => RegistrationState.Failed,
                _ => (RegistrationState?)null,
            };
            if (state is { } resolved)
            {
                AccountStatuses[account.AccountId] = new AccountStatus(account.AccountId, resolved,
                    resolved == RegistrationState.Failed ? "Registration failed" : null);
                changed = true;
            }
        }
        if (!changed)
            return;

        // Precedence: any Ok gives Registered, then any Progress gives Registering, otherwise
        // Failed.
        OverallRegistrationState = AccountStatuses.Values.Any(s => s.State == RegistrationState.Ok)
            ? "Registered"
            : AccountStatuses.Values.Any(s => s.State == RegistrationState.Progress) ? "Registering..." : "Failed";
        OnPropertyChanged(nameof(AccountStatuses));
    }

    private void HandleCallState(string ourCallId, CallTransition transition, uint lastStatus, string lastReason)
    {
        _log.Info($"[CallState] {ourCallId} → {transition}{(lastStatus > 0 ? $" sip={lastStatus} {lastReason}" : "")}");

        int index = ActiveCalls.FindIndex(c => c.Id == ourCallId);
        // Transitions for a call no longer in ActiveCalls are logged but change nothing.
        if (index < 0) return;

        switch (transition)
        {
            case CallTransition.Dialing:
                ActiveCalls[index].State = CallState.Dialing;
                break;
            case CallTransition.Ringing:
                ActiveCalls[index].State = CallState.Ringing;
                break;
            case CallTransition.Confirmed:
                ActiveCalls[index].State = CallState.Connected;
                // The first connect time is kept. A repeated Confirmed, such as after a re-INVITE,
                // does not reset the call duration.
                if (ActiveCalls[index].ConnectTime is null) ActiveCalls[index].ConnectTime = DateTime.UtcNow;
                StartCallTimer();
                Ringtone?.StopRingtone();
                // The answered hook and API event fire on every Confirmed transition, including
                // repeats.
                CommandHooks?.ExecuteHook(CallHookEvent.Answered, ActiveCalls[index]);
                PushCustomApiEvent("call_answered", ActiveCalls[index]);
                break;
        }

        // The current call may have recent-call fields updated on this engine event.
        if (CurrentCall?.Id == ourCallId) CurrentCall = ActiveCalls[index];
        RaiseOnCallStateChanged(ActiveCalls[index]);
        OnPropertyChanged(nameof(ActiveCalls));
    }
}
