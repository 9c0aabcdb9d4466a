/*
 * Application-level call control over the Telvario engine: answering, declining, hanging up, hold,
 * resume, mute, DTMF, transfers, call recording and BLF lamp subscriptions. Each application call
 * is looked up by its Id in _engineCalls to find its EngineCall record. Teardown and answering are
 * queued on that record with Enqueue, while ActiveCalls, CurrentCall and IncomingCall are updated
 * at once on the calling thread. A call whose dialog was replaced (ReplacementHandle != 0) is
 * driven through static Telvario calls taking the stack handle, the replacement handle and the
 * engine clock; otherwise the engine Call object is used. Recordings are kept per call id in
 * _callRecordings, and BLF watchers per extension in _blfSubscriptions, with lamp states mirrored
 * into BlfStatuses.
 */
using System.Collections.Concurrent;
using System.Text;
using NorroLor.Models;
using Telvario;

namespace NorroLor.Services;

/// <summary>
/// SIP service built on the Telvario C# interface. Telvario owns the SIP stack and the audio
/// engine; this class is the application layer above it — it maps the application's calls
/// onto engine calls, records calls and watches a BLF lamp for every function key.
/// </summary>
public sealed partial class TelvarioSIPService : SIPService
{
    /// <summary>
    /// Reports a failed outgoing call: CurrentError holds the message for display, and EndCall
    /// tears the call down with code 0, the same code the answer path passes when Accept throws.
    /// </summary>
    private void CallPlacementFailed(string ourCallId, Exception error)
    {
        CurrentError = $"Failed to make call: {error.Message}";
        _log.Error($"[SIPService] Failed to make call: {error.Message}");
        EndCall(ourCallId, 0, error.Message);
    }

    /// <summary>
    /// The UI entry is switched to Connected straight away, but the engine Accept is only queued,
    /// so the two can briefly disagree. A missing engine record or incoming event throws. Not being
    /// initialized only logs.
    /// </summary>
    public override void AnswerCall(ActiveCall? call = null)
    {
        if (!IsInitialized)
        {
            _log.Warning(" [SIP] AnswerCall ignored — TELVARIO not initialized");
            return;
        }

        // An explicit call wins; otherwise the pending IncomingCall is answered, and with neither
        // the method throws NoActiveCall.
        var callToAnswer = call ?? IncomingCall ?? throw new SIPException(
            "No incoming call",
            SIPErrorType.NoActiveCall);

        // Stop ringtone immediately when answering
        Ringtone?.StopRingtone();

        // Answering needs the incoming event the engine recorded for this call; a record without
        // one, such as an outgoing call, is reported as NoActiveCall.
        if (!_engineCalls.TryGetValue(callToAnswer.Id, out var ec)
            || ec.IncomingEvent is not { } incoming)
        {
            throw new SIPException("No active call", SIPErrorType.NoActiveCall);
        }

        ResetMediaWatchdogState();
        var stack = ec.Stack.Stack;

        // The media bind host is resolved here on the calling thread and captured by the queued
        // work together with the stack.
        var mediaHost = BindHostOf(ec.Stack);

        var callId = callToAnswer.Id;
        // Accept runs in this call's own queue, so it comes after any earlier queued work for the
        // same call; the UI update below does not wait for it.
        ec.Enqueue(() =>
        {
            // Busy errors are retried while attempt < 4, so Accept is tried at most five times
            // with four 350 ms pauses, about 1.4 s. A fifth busy failure (attempt 4) fails the
            // when filter and falls into the general catch, which ends the call.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    ec.Inner = stack.Accept(incoming, mediaHost);
                    // The held state from ec.HoldOfferedByRemote is applied to the new media right
                    // after Accept, so the media starts in that state.
                    ec.Inner?.Media?.SetHeld(ec.HoldOfferedByRemote);
                    return;
                }
                catch (TelvarioException error) when (error.Busy && attempt < 4)
                {
                    Thread.Sleep(350);
                }
                catch (Exception error)
                {
                    // EndCall is pushed onto Events rather than called from inside the engine
                    // call's queue.
                    Events.Enqueue(() => EndCall(callId, 0, error.Message));
                    return;
                }
            }
        });

        // Update UI
        var index = ActiveCalls.FindIndex(c => c.Id == callId);
        // ConnectTime set here is what Hangup later checks to tell an answered incoming call from
        // one still ringing.
        if (index >= 0)
        {
            ActiveCalls[index].State = CallState.Connected;
            ActiveCalls[index].ConnectTime = DateTime.UtcNow;
            CurrentCall = ActiveCalls[index];
            RaiseOnCallStateChanged(ActiveCalls[index]);
        }

        // IncomingCall is cleared and the call timer started even when the call is not found in
        // ActiveCalls.
        IncomingCall = null;
        StartCallTimer();
    }

    /// <summary>
    /// Declining adds the id to _rejectedCallIds and queues a 603 teardown. The ActiveCalls entry
    /// is not removed here.
    /// </summary>
    public override void DeclineCall(ActiveCall? call = null)
    {
        if (!IsInitialized)
        {
            _log.Warning(" [SIP] DeclineCall ignored — TELVARIO not initialized");
            return;
        }

        var callToDecline = call ?? IncomingCall;

        if (callToDecline == null)
        {
            _log.Warning(" [SIP] declineCall: no call to decline");
            throw new SIPException(
                "No call to decline",
                SIPErrorType.NoActiveCall);
        }

        _log.Info($"[SIP] Declining call: {callToDecline.Id}");

        _rejectedCallIds.Add(callToDecline.Id); // Mark as rejected

        // Stop ringtone
        Ringtone?.StopRingtone();

        if (_engineCalls.TryGetValue(callToDecline.Id, out var ec))
        {
            // The 603 only becomes a rejection while the engine call is ringing or proceeding, or
            // when only the incoming event exists; a call already past that point is hung up. The
            // log line follows the queuing, not the send.
            EndEngineCall(ec, 603);
            _log.Info("[SIP] Sent 603 Decline");
        }

        // Only cleared when it is this call, so declining some other call leaves a different
        // pending incoming call in place.
        if (IncomingCall?.Id == callToDecline.Id)
        {
            IncomingCall = null;
        }
    }

    /// <summary>
    /// Target order is the given call, then CurrentCall, then IncomingCall. The engine teardown is
    /// queued when a record exists. An entry with no record is dropped from ActiveCalls unless it
    /// has already ended.
    /// </summary>
    public override void Hangup(ActiveCall? call = null)
    {
        if (!IsInitialized)
        {
            _log.Warning(" [SIP] Hangup ignored — TELVARIO not initialized");
            return;
        }

        var callToHangup = call ?? CurrentCall ?? IncomingCall;

        if (callToHangup == null)
        {
            _log.Warning(" [SIP] hangup: no call to hangup");
            throw new SIPException(
                "No call to hangup",
                SIPErrorType.NoActiveCall);
        }

        _log.Info(
            $"[SIP] Hanging up call: {callToHangup.Id} state={callToHangup.State}");

        // Stop ringtone
        Ringtone?.StopRingtone();

        if (_engineCalls.TryGetValue(callToHangup.Id, out var ec))
        {
            // An incoming call that was never answered is declined rather than hung up.
            var unansweredIncoming = callToHangup.Direction == CallDirection.Incoming
                                     && callToHangup.ConnectTime == null;
            // Example: an incoming call still ringing has ConnectTime null and gets 603. After
            // AnswerCall has set ConnectTime it gets a plain hangup, as every outgoing call does.
            EndEngineCall(ec, unansweredIncoming ? 603u : null);
            _log.Info("[SIP] Sent hangup");
        }
        else if (callToHangup.State == CallState.Ended)
        {
            // An ended call with no engine record is left in ActiveCalls untouched.
            _log.Info($"[SIP] Call {callToHangup.Id} already ended — nothing to hang up");
        }
        else
        {
            // With no engine record the entry can never be ended by the engine, so it is removed
            // here. CurrentCall moves to the first remaining call, or null when the list is empty.
            _log.Warning(
                $" [SIP] No TELVARIO call found for call {callToHangup.Id} — removing the stale entry");

            ActiveCalls.RemoveAll(c => c.Id == callToHangup.Id);

            if (CurrentCall?.Id == callToHangup.Id)
            {
                CurrentCall = ActiveCalls.FirstOrDefault();
            }

            OnPropertyChanged(nameof(ActiveCalls));
        }

        if (IncomingCall?.Id == callToHangup.Id)
        {
            IncomingCall = null;
        }
    }

    /// <summary>
    /// The engine teardown for one application call, common to <see cref="Hangup"/> and
    /// <see cref="DeclineCall"/>. <paramref name="rejectCode"/> rejects a call that has not been
    /// answered yet with that final code; any other call is hung up. A call whose dialog was
    /// replaced is hung up through the replacement dialog's handle.
    /// </summary>
    private void EndEngineCall(EngineCall ec, uint? rejectCode)
    {
        // Set at once on the calling thread, before the queued teardown runs.
        ec.HangupRequested = true;

        ec.Enqueue(() =>
        {
            // Read inside the queued work, so a replacement dialog that appeared after queuing is
            // still the one hung up.
            var replacement = ec.ReplacementHandle;

            if (replacement != 0)
            {
                // The replacement dialog is hung up through the static call with busy retries; the
                // original Call object is not touched on this path.
                BusyRetry(() => Telvario.Telvario.CallHangup(ec.Stack.Handle, replacement, ec.Stack.Stack.NowMs));
                return;
            }

            // When there is neither an engine Call nor an incoming event, the queued work does
            // nothing.
            if (ec.Call is { } hangupCall)
            {
                // A call the engine has already ended gets nothing sent, so a second teardown of
                // the same call is a no-op.
                if (hangupCall.Ended)
                {
                    return;
                }

                // Example: DeclineCall passes 603, so a ringing call gets Reject(603), while a
                // connected call is hung up. Hangup of an answered call passes null and always
                // hangs up.
                if (rejectCode is { } code
                    && hangupCall.State is TelvarioCallState.Ringing or TelvarioCallState.Proceeding)
                {
                    hangupCall.Reject(code);
                }
                else
                {
                    hangupCall.Hangup();
                }
            }
            else if (ec.IncomingEvent is { } incoming)
            {
                // No engine call yet; answer the recorded incoming event itself.
                ec.Stack.Stack.RejectCall(incoming, rejectCode ?? 603);
            }
        });
    }

    /// <summary>
    /// On the UI thread, or without a dispatcher, every call is hung up and all call state is
    /// cleared. From another thread the whole method is rerun on the UI thread. If that cannot
    /// happen, only the ringtone and EmergencyStop are used.
    /// </summary>
    public override void HangupAll()
    {
        if (!IsInitialized)
        {
            _log.Warning(" [SIP] HangupAll ignored — TELVARIO not initialized");
            return;
        }

        // The ringtone and the call state belong to the UI thread. Off that thread the work is
        // marshaled there while the dispatcher still runs; otherwise everything is stopped directly.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;

        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            if (!dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
            {
                try
                {
                    // Invoke blocks until the rerun has finished on the UI thread. If it throws,
                    // control falls through to the fallback below.
                    dispatcher.Invoke(HangupAll);
                    return;
                }
                catch (Exception error)
                {
                    _log.Warning($" [SIP] HangupAll could not be marshaled to the UI thread: {error.Message}");
                }
            }

            // Fallback path: the ringtone is stopped and EmergencyStop is called. ActiveCalls,
            // CurrentCall and IncomingCall are left as they are.
            Ringtone?.StopRingtone();

            EmergencyStop();

            return;
        }

        Ringtone?.StopRingtone();

        // Each call is hung up explicitly.
        foreach (var call in ActiveCalls.ToList())
        {
            // The loop walks a ToList copy because Hangup's stale-entry path removes from
            // ActiveCalls. Each hangup has its own try, so one that throws is logged and the rest
            // still run.
            try
            {
                Hangup(call);
            }
            catch (Exception error)
            {
                _log.Warning($" [SIP] Hangup of {call.Id} failed: {error.Message}");
            }
        }

        // The lists are cleared without waiting for the queued engine teardowns, which run later.
        ActiveCalls.Clear();
        CurrentCall = null;
        IncomingCall = null;
        StopCallTimer();
        StopRingback(null);

        OnPropertyChanged(nameof(ActiveCalls));
    }

    /// <summary>
    /// Runs a call control shared by <see cref="Hold"/>, <see cref="Resume"/> and
    /// <see cref="SendDTMF"/>. When the call's dialog was replaced by another dialog,
    /// <paramref name="raw"/> receives the stack handle, the replacement dialog's handle and the
    /// engine clock time; otherwise <paramref name="idiomatic"/> acts on the engine call, and its
    /// <see cref="TelvarioException"/> propagates for the caller to map.
    /// </summary>
    private void ControlCall(
        ActiveCall call,
        Action<global::Telvario.Call> idiomatic,
        Action<ulong, ulong, ulong> raw)
    {
        if (!_engineCalls.TryGetValue(call.Id, out var ec))
        {
            throw new SIPException("No active call", SIPErrorType.NoActiveCall);
        }

        var replacement = ec.ReplacementHandle;

        // Only the raw path goes through BusyRetry. The idiomatic path is called once and its
        // exceptions reach the caller.
        if (replacement != 0)
        {
            var stackHandle = ec.Stack.Handle;
            // The stack handle is read once, but NowMs is evaluated each time the lambda runs, so
            // every retry sends a current clock.
            BusyRetry(() => raw(stackHandle, replacement, ec.Stack.Stack.NowMs));
            return;
        }

        if (ec.Call is { } liveCall)
        {
            idiomatic(liveCall);
        }
        else
        {
            // A record with neither a replacement nor an engine Call, such as an incoming call
            // whose queued Accept has not run yet, counts as no active call.
            throw new SIPException("No active call", SIPErrorType.NoActiveCall);
        }
    }

    /// <summary>
    /// Engine errors become CallFailed, while a SIPException from ControlCall passes through
    /// unchanged. The UI entry changes only after the control call returned without throwing.
    /// </summary>
    public override void Hold(ActiveCall? call = null)
    {
        if (!IsInitialized)
        {
            _log.Warning(" [SIP] Hold ignored — TELVARIO not initialized");
            return;
        }

        var callToHold = call ?? CurrentCall
            ?? throw new SIPException("No active call", SIPErrorType.NoActiveCall);

        try
        {
            ControlCall(callToHold,
                c => c.Hold(),
                (s, h, now) => Telvario.Telvario.CallHold(s, h, now));
        }
        catch (TelvarioException error)
        {
            throw new SIPException($"Could not put the call on hold: {error.Message}", SIPErrorType.CallFailed);
        }

        var index = ActiveCalls.FindIndex(c => c.Id == callToHold.Id);

        if (index >= 0)
        {
            ActiveCalls[index].State = CallState.Held;
            ActiveCalls[index].IsHeld = true;

            // Holding a background call leaves CurrentCall pointing at whatever call it already
            // was.
            if (CurrentCall?.Id == callToHold.Id)
            {
                CurrentCall = ActiveCalls[index];
            }

            RaiseOnCallStateChanged(ActiveCalls[index]);
        }
    }

    /// <summary>
    /// Mirrors Hold: the same lookup and error mapping, then the entry returns to Connected with
    /// IsHeld cleared.
    /// </summary>
    public override void Resume(ActiveCall? call = null)
    {
        if (!IsInitialized)
        {
            _log.Warning(" [SIP] Resume ignored — TELVARIO not initialized");
            return;
        }

        var callToResume = call ?? CurrentCall
            ?? throw new SIPException("No active call", SIPErrorType.NoActiveCall);

        try
        {
            ControlCall(callToResume,
                c => c.Resume(),
                (s, h, now) => Telvario.Telvario.CallResume(s, h, now));
        }
        catch (TelvarioException error)
        {
            throw new SIPException($"Could not take the call off hold: {error.Message}", SIPErrorType.CallFailed);
        }

        var index = ActiveCalls.FindIndex(c => c.Id == callToResume.Id);

        if (index >= 0)
        {
            ActiveCalls[index].State = CallState.Connected;
            ActiveCalls[index].IsHeld = false;

            if (CurrentCall?.Id == callToResume.Id)
            {
                CurrentCall = ActiveCalls[index];
            }

            RaiseOnCallStateChanged(ActiveCalls[index]);
        }
    }

    /// <summary>
    /// IsMuted flips first and is then applied to the send direction of every stack's audio. A
    /// stack that throws is logged, the others still get the new state, and IsMuted keeps its new
    /// value either way.
    /// </summary>
    public override void ToggleMute()
    {
        if (!IsInitialized)
        {
            _log.Warning(" [SIP] ToggleMute ignored — TELVARIO not initialized");
            return;
        }

        IsMuted = !IsMuted;

        foreach (var stack in _stacks.Values)
        {
            try
            {
                stack.Stack.Audio.SetMuted(TelvarioAudioDirection.Send, IsMuted);
            }
            catch (Telvario.TelvarioException error)
            {
                _log.Error($"[Audio] Mute {IsMuted} failed on stack '{stack.Key}': {error.Message}");
            }
        }
    }

    /// <summary>
    /// Digits go only to CurrentCall. The digit string and the value 100 are passed unchanged on
    /// both the object path and the raw path.
    /// </summary>
    public override void SendDTMF(string digit)
    {
        if (!IsInitialized)
        {
            _log.Warning(" [SIP] SendDTMF ignored — TELVARIO not initialized");
            return;
        }

        if (CurrentCall == null)
        {
            throw new SIPException("No active call", SIPErrorType.NoActiveCall);
        }

        // The transport the user selected.
        var via = DtmfMethod == DTMFMethod.SipInfo ? TelvarioDtmf.SipInfo : TelvarioDtmf.Rfc2833;

        try
        {
            // The raw path passes the DTMF transport enum as its uint value.
            ControlCall(CurrentCall,
                c => c.SendDtmf(digit, via, 100),
                (s, h, now) => Telvario.Telvario.CallSendDtmf(s, h, digit, (uint)via, 100, now));
            _log.Info($"DTMF ({(via == TelvarioDtmf.SipInfo ? "SIP INFO" : "RFC2833")}): {digit}");
        }
        catch (TelvarioException error)
        {
            // A user action that fails must surface as an error, not vanish into the log.
            throw new SIPException(
                $"DTMF {digit} not sent: {error.Message}",
                SIPErrorType.CallFailed);
        }
    }

    /// <summary>
    /// Resolves one call's engine leg for a transfer. Transfers operate on the call's own
    /// dialog: a call whose dialog was replaced by another one is refused, and so is a call
    /// that has no dialog yet, so the error names the state.
    /// </summary>
    private (EngineCall Call, ulong Handle) TransferLeg(ActiveCall call)
    {
        if (!_engineCalls.TryGetValue(call.Id, out var ec))
        {
            throw new SIPException("No active call", SIPErrorType.NoActiveCall);
        }

        if (ec.ReplacementHandle != 0)
        {
            throw new SIPException(
                "This call was taken over by another dialog; only hold, resume, keypad and hang up work on it",
                SIPErrorType.TransferFailed);
        }

        // A zero call handle or stack handle below is taken to mean the call has not been set up
        // yet.
        var handle = ec.Handle;

        if (ec.Call is null || handle == 0 || ec.Stack.Handle == 0)
        {
            throw new SIPException("The call is still being set up", SIPErrorType.TransferFailed);
        }

        return (ec, handle);
    }

    /// <summary>
    /// Unlike hold and DTMF, a transfer throws NotInitialized instead of only logging. The call's
    /// own leg is transferred to a SIP URI built from the call's account domain.
    /// </summary>
    public override void BlindTransfer(string number, ActiveCall? call = null)
    {
        if (!IsInitialized)
        {
            throw new SIPException("SIP not initialized", SIPErrorType.NotInitialized);
        }

        var source = call ?? CurrentCall
            ?? throw new SIPException("No active call", SIPErrorType.NoActiveCall);

        var (ec, handle) = TransferLeg(source);

        // Account fallback: the call's own account, then DefaultAccount, then the first configured
        // account. With none at all the transfer fails.
        var account = _settings.Accounts.FirstOrDefault(a => a.Id == source.AccountId)
                      ?? _settings.DefaultAccount
                      ?? _settings.Accounts.FirstOrDefault()
                      ?? throw new SIPException(
                          "No SIP account available to route the transfer",
                          SIPErrorType.TransferFailed);

        // Example: "201" on an account whose domain is D becomes sip:201@D. "SIP:300@host" starts
        // with sip: ignoring case, so it is used as given.
        var destUri = number.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)
            ? number
            : $"sip:{number}@{account.Domain}";

        try
        {
            // Any engine error left after the busy retries becomes TransferFailed carrying the
            // engine's message.
            BusyRetry(() => Telvario.Telvario.CallTransfer(ec.Stack.Handle, handle, destUri, ec.Stack.Stack.NowMs));
        }
        catch (TelvarioException error)
        {
            throw new SIPException(error.Message, SIPErrorType.TransferFailed);
        }

        _log.Info($"Blind transfer to: {number}");
    }

    /// <summary>
    /// Both legs must resolve and live on the same stack object. The first leg is then transferred
    /// onto the target leg's dialog.
    /// </summary>
    public override void AttendedTransfer(ActiveCall otherCall, ActiveCall? call = null)
    {
        if (!IsInitialized)
        {
            throw new SIPException("SIP not initialized", SIPErrorType.NotInitialized);
        }

        var transferee = call ?? CurrentCall
                         ?? throw new SIPException("No active call", SIPErrorType.NoActiveCall);

        // The transferee is resolved first, so when both legs fail, the transferee's error is the
        // one reported.
        var (first, firstHandle) = TransferLeg(transferee);
        var (target, targetHandle) = TransferLeg(otherCall);

        // An attended transfer only exists between legs of one connection.
        if (!ReferenceEquals(first.Stack, target.Stack))
        {
            throw new SIPException(
                "The two calls are on different connections (another PBX or transport). " +
                "Use a blind transfer instead.",
                SIPErrorType.TransferFailed);
        }

        try
        {
            BusyRetry(() => Telvario.Telvario.CallTransferTo(
                first.Stack.Handle, firstHandle, targetHandle, first.Stack.Stack.NowMs));
        }
        catch (TelvarioException error)
        {
            throw new SIPException(error.Message, SIPErrorType.TransferFailed);
        }

        _log.Info($"Attended transfer: call {transferee.Id} → call {otherCall.Id}");
    }

    /// <summary>
    /// A call counts as recording while any of its entries is unfinished, so more than one file can
    /// exist per call.
    /// </summary>
    public override bool IsRecordingCall(string callId) =>
        _callRecordings.TryGetValue(callId, out var l) && l.Any(r => !r.IsFinished);

    /// <summary>
    /// Only finished recordings are listed. An unknown call id gives an empty list rather than an
    /// error.
    /// </summary>
    public override IReadOnlyList<string> SavedRecordings(string callId) =>
        _callRecordings.TryGetValue(callId, out var l)
            ? l.Where(r => r.IsFinished).Select(r => r.Path).ToList()
            : Array.Empty<string>();

    /// <summary>
    /// Checks run in order: initialization, licence, active call, already recording (a silent
    /// return), replaced dialog, then media. The engine then records to a new file, and the method
    /// confirms the file appears before tracking it.
    /// </summary>
    public override void StartRecording(string callId)
    {
        if (!IsInitialized)
        {
            throw new SIPException("SIP engine not initialized", SIPErrorType.NotInitialized);
        }

        if (!_featureGate.CanUseRecording)
        {
            _log.Warning("[Recording] Blocked — call recording is not included in this licence");
            throw new SIPException("Call recording is not included in your licence", SIPErrorType.CallFailed);
        }

        var call = ActiveCalls.FirstOrDefault(c => c.Id == callId);

        if (call == null || !_engineCalls.TryGetValue(callId, out var ec))
        {
            _log.Warning($"[Recording] StartRecording — call {callId} is not active");
            throw new SIPException("No active call", SIPErrorType.NoActiveCall);
        }

        // Already recording this call.
        if (IsRecordingCall(callId))
        {
            return;
        }

        // A call whose dialog was replaced by another one cannot be recorded.
        if (ec.ReplacementHandle != 0)
        {
            throw new SIPException("Recording failed: this call was taken over by another dialog and cannot be recorded",
                SIPErrorType.CallFailed);
        }

        // Without media on the engine Call, for example before a queued Accept has run, nothing
        // can be recorded.
        var media = ec.Call?.Media
                    ?? throw new SIPException("Recording failed: the call has no audio yet",
                        SIPErrorType.CallFailed);

        var dir = RecordingsDirectory;

        try
        {
            Directory.CreateDirectory(dir);
        }
        catch (Exception createError)
        {
            _log.Error($"[Recording] Cannot create the recordings folder {dir}: {createError.Message}");
            throw new SIPException(
                $"Cannot create the recordings folder {dir}: {createError.Message}",
                SIPErrorType.CallFailed);
        }

        // The file name is built from the call and local time.
        var name = RecordingFilename(call, DateTime.Now);
        var path = Path.Combine(dir, name);

        // The engine gets an ASCII short path when the folder's path is not ASCII.
        var enginePath = RecordingPathForEngine(dir, name);

        _log.Info($"[Recording] Starting: {path}" + (enginePath == path ? "" : $" (engine path {enginePath})"));

        try
        {
            // Mono mix of both directions written as WAV at 16000; the two zero arguments are
            // passed as given.
            media.Record(enginePath, TelvarioRecordingFormat.Wav, TelvarioRecordingLayout.Mixed, 16000, 0, 0);
        }
        catch (TelvarioException error)
        {
            _log.Error($"[Recording] Start failed: {error.Message}");
            throw new SIPException($"Recording failed: {error.Message}", SIPErrorType.CallFailed);
        }

        // The recorder must create the file shortly after starting; otherwise the folder
        // could not be written.
        if (!AppearsWithin(path, TimeSpan.FromMilliseconds(500)))
        {
            // The check polls every 25 ms for up to 500 ms, about 20 checks, blocking this thread.
            // If the file never appears, recording is stopped again so no recorder is left running
            // untracked.
            try
            {
                media.StopRecording();
            }
            catch (TelvarioException)
            {
                // The recorder may already have stopped.
            }

            _log.Error($"[Recording] {path} was not created by the recorder (engine path {enginePath})");
            throw new SIPException(
                $"Recording failed: the folder {dir} could not be written by the recorder. " +
                "Choose a folder without diacritics in Settings → General → Recording location.",
                SIPErrorType.CallFailed);
        }

        // The list for a call is created on first use. The new entry is unfinished and holds the
        // full path, which MarkRecordingsFinished later checks on disk.
        if (!_callRecordings.TryGetValue(callId, out var recordings))
        {
            _callRecordings[callId] = recordings = new();
        }

        recordings.Add(new(path, false));

        RaiseRecordingsChanged(callId);
    }

    /// <summary>
    /// Does nothing when no recording is unfinished. The engine recorder is stopped only when the
    /// call still has its own dialog and media; either way, the entries are settled from what is on
    /// disk.
    /// </summary>
    public override void StopRecording(string callId)
    {
        if (!IsRecordingCall(callId))
        {
            return;
        }

        TelvarioException? stopError = null;

        // A replaced dialog, a missing Call or missing media skips the engine stop, matching
        // StartRecording, which refuses such calls.
        if (_engineCalls.TryGetValue(callId, out var ec) && ec.ReplacementHandle == 0
            && ec.Call?.Media is { } media)
        {
            try
            {
                media.StopRecording();
            }
            catch (TelvarioException error)
            {
                stopError = error;
            }

            // Settling happens even when the stop threw, so the list reflects the files before the
            // error is rethrown as CallFailed.
            MarkRecordingsFinished(callId);
        }
        else
        {
            MarkRecordingsFinished(callId);
        }

        if (stopError is not null)
        {
            _log.Error($"[Recording] Stop failed: {stopError.Message}");
            throw new SIPException($"Recording failed: {stopError.Message}", SIPErrorType.CallFailed);
        }
    }

    /// <summary>
    /// Settles the call's unfinished recordings once the recorder has closed: a file that was
    /// written is marked finished, a missing one is dropped from the list.
    /// </summary>
    private void MarkRecordingsFinished(string callId)
    {
        if (!_callRecordings.TryGetValue(callId, out var recordings)
            || recordings.All(r => r.IsFinished))
        {
            return;
        }

        // A new list replaces the old one. Entries are records, so a finished entry is a copy made
        // with with rather than a change in place.
        var settled = new List<CallRecording>();

        foreach (var recording in recordings)
        {
            if (recording.IsFinished)
            {
                settled.Add(recording);
            }
            else if (!File.Exists(recording.Path))
            {
                _log.Error($"[Recording] {recording.Path} is missing after the recorder closed");
            }
            else
            {
                _log.Info($"[Recording] Saved: {recording.Path}");
                settled.Add(recording with { IsFinished = true });
            }
        }

        _callRecordings[callId] = settled;

        RaiseRecordingsChanged(callId);
    }

    /// <summary>
    /// The path handed to the recorder: the full path when it is ASCII, otherwise the folder's
    /// short (8.3) path with the file name, as long as both are ASCII.
    /// </summary>
    private static string RecordingPathForEngine(string directory, string filename)
    {
        var fullPath = Path.Combine(directory, filename);

        if (fullPath.All(char.IsAscii))
        {
            return fullPath;
        }

        // GetShortPathNameW returns the needed length. A result of 0 (failure) or one not below
        // the 1024 capacity (buffer too small) leaves shortDirectory empty. The directory exists
        // by this point, since StartRecording creates it first.
        var buffer = new StringBuilder(1024);
        var length = GetShortPathNameW(directory, buffer, (uint)buffer.Capacity);
        var shortDirectory = length > 0 && length < buffer.Capacity ? buffer.ToString() : "";

        // When no ASCII short path can be made, the full non-ASCII path is handed over anyway, and
        // the file check after Record catches a recorder that could not use it.
        if (shortDirectory.Length == 0 || !shortDirectory.All(char.IsAscii) || !filename.All(char.IsAscii))
        {
            return fullPath;
        }

        return Path.Combine(shortDirectory, filename);
    }

    /// <summary>
    /// Blocks the calling thread, polling every 25 ms. Existence is checked before the deadline, so
    /// a file already present returns true even with a zero timeout.
    /// </summary>
    private static bool AppearsWithin(string path, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;

        while (true)
        {
            if (File.Exists(path))
            {
                return true;
            }

            if (DateTime.UtcNow >= deadline)
            {
                return false;
            }

            Thread.Sleep(25);
        }
    }

    /// <summary>
    /// Without the native engine this returns silently. Each entry's old watcher is ended before a
    /// new one is created, and the lamp resets to Unknown. Observers are notified once at the end,
    /// even when every subscription failed.
    /// </summary>
    public override void SubscribeBLF(
        IEnumerable<BLFEntry> entries)
    {
        if (!IsNativeAvailable)
        {
            return;
        }

        if (!IsInitialized)
        {
            _log.Warning(" [BLF] Cannot subscribe — not initialized");
            return;
        }

        var entriesList = entries.ToList();

        _log.Info($"[BLF] Subscribing to {entriesList.Count} entries");

        if (entriesList.Count == 0)
        {
            _log.Warning(" [BLF] No entries to subscribe to");
            return;
        }

        foreach (var entry in entriesList)
        {
            // End the old subscription before creating its replacement.
            if (_blfSubscriptions.Remove(entry.Extension, out var existing))
            {
                // The old watcher is ended before the account lookup, so when no account is found
                // the extension stays unwatched until a later subscribe.
                EndSubscription(existing.Subscription);
            }

            var account = BlfAccount();

            if (account is null)
            {
                _log.Warning(" [BLF] No registered account found for subscription");
                continue;
            }

            try
            {
                // BLF lamps are watched as the presence of the extension.
                var subscription = account.Account.WatchPresence($"sip:{entry.Extension}@{account.Domain}", 0, null);

                // The account id is stored with the watcher so SubscribeMissingBLF can spot a
                // watcher left on an account that no longer owns the lamps.
                _blfSubscriptions[entry.Extension] = new BlfSubscription(subscription, account.Stack, account.AccountId);
                BlfStatuses[entry.Extension] = BLFStatus.Unknown;

                _log.Info($"BLF subscription for {entry.Extension} (account {account.Username})");
            }
            catch (global::Telvario.TelvarioException error)
            {
                _log.Error($"BLF subscription failed for {entry.Extension}: {error.Message}");
            }
        }

        OnPropertyChanged(nameof(BlfStatuses));
    }

    /// <summary>
    /// The engine account that watches the BLF lamps: the first configured account that has
    /// an engine account.
    /// </summary>
    private EngineAccount? BlfAccount()
    {
        foreach (var account in _settings.Accounts)
        {
            if (_accounts.TryGetValue(account.Id.ToString(), out var engineAccount))
            {
                return engineAccount;
            }
        }

        return null;
    }

    /// <summary>
    /// Subscribes the BLF entries, within the licence's limit, that are not watched yet or are
    /// watched on another account than the one that now owns the lamps.
    /// </summary>
    private void SubscribeMissingBLF()
    {
        if (_blfPaused)
        {
            return;
        }

        var maxBLF = _featureGate.MaxBLF;

        // MaxBLF -1 means all entries, zero or any other negative means none, and a positive n
        // means the first n in settings order. Example: MaxBLF 3 with five entries watches the
        // first three.
        var limit = maxBLF == -1
            ? _settings.BlfEntries.AsEnumerable()
            : maxBLF <= 0 ? Enumerable.Empty<BLFEntry>() : _settings.BlfEntries.Take(maxBLF);

        // Work out which entries are missing before touching any of them. A watcher on another
        // account than the lamp owner's counts as missing.
        var owner = BlfAccount()?.AccountId;

        // The list is materialized before SubscribeBLF runs, because the filter reads
        // _blfSubscriptions, which SubscribeBLF removes from and adds to.
        var missing = limit.Where(e =>
                !_blfSubscriptions.TryGetValue(e.Extension, out var subscription)
                || (owner is { } ownerId && subscription.AccountId != ownerId))
            .ToList();

        if (missing.Count == 0)
        {
            return;
        }

        _log.Info($"[SIP] Subscribing {missing.Count} missing BLF entries");
        SubscribeBLF(missing);
    }

    /// <summary>
    /// Recomputes lamp states from the watchers, optionally just the one with the given
    /// subscription handle. Each changed lamp raises its own event; BlfStatuses is announced once
    /// at the end if anything changed.
    /// </summary>
    private void RefreshBLFLamps(ulong? onlySubscription = null)
    {
        var changed = false;

        // A snapshot is iterated so the dictionary can change while lamps are updated.
        foreach (var (extension, blf) in _blfSubscriptions.ToList())
        {
            if (onlySubscription is { } handle && blf.Subscription.Handle != handle)
            {
                continue;
            }

            var status = LampStatus(blf);

            // GetValueOrDefault yields Unknown for an absent extension, so the ContainsKey test
            // still lets an absent lamp whose status is Unknown be written and announced.
            if (BlfStatuses.GetValueOrDefault(extension, BLFStatus.Unknown) != status
                || !BlfStatuses.ContainsKey(extension))
            {
                _log.Info($"[BLF] {extension} -> {status}");
                BlfStatuses[extension] = status;
                changed = true;

                RaiseOnBLFStateChanged(extension, status);
            }
        }

        if (changed)
        {
            OnPropertyChanged(nameof(BlfStatuses));
        }
    }
}
