/*
 * Adapts a native SIP/RTP engine to the app's SIPService contract. The constructor probes the
 * native library and bridges its logger into the app log. Initialize builds one UDP primary stack
 * from the network and audio settings, then wires it in through InstallStack, which starts a
 * background event reader, sets logging, gain and mute, and installs INVITE screening once the
 * native handle is known. Shutdown moves itself onto the WPF dispatcher thread, tears down all
 * service state, waits briefly for un-REGISTER answers, drains call queues and disposes the
 * stacks. It falls back to EmergencyStop when no usable dispatcher exists. The event reader and
 * the shutdown wait share _unregisterAnswered, which is a concurrent dictionary because both
 * threads touch it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Linq;
using NorroLor.Helpers;
using NorroLor.Models;
using Telvario;

namespace NorroLor.Services;

/// <summary>
/// SIP service adapter over the TELVARIO SIP/RTP stack.
/// </summary>
public sealed partial class TelvarioSIPService : SIPService
{
    // Native log sink: Error and Warn become warnings, everything else is logged as debug.
    private readonly System.Action<TelvarioLogLevel, string, string, ulong> _engineLog;
    /// <summary>
    /// Key of the primary stack inside _stacks, set by Initialize and reset to empty by
    /// TearDownEngine.
    /// </summary>
    private const string PrimaryStackKey = "udp";
    /// <summary>
    /// Default target handed to CurrentNetwork when StackConfigFor gets no towardHost.
    /// </summary>
    private const string RouteProbeHost = "8.8.8.8";
    /// <summary>
    /// Receive buffer size requested only for UDP stacks; other transports pass 0 in CreateStack.
    /// </summary>
    private const uint UdpReceiveBufferBytes = 4096;
    private const int RetryBaseSeconds = 5;
    /// <summary>
    /// Also the upper bound for the keep-alive interval clamped in StackConfigFor.
    /// </summary>
    private const int RetryMaxSeconds = 120;
    private const int EarlyCallEventLimit = 32;
    // Consecutive polls with zero packets received before MediaFrozen is reported.
    private const int MediaFrozenThreshold = 30;
    private const double VuTimerHz = 14;
    // TELVARIO feature bit for opening the computer's audio devices.
    private const uint LocalAudioDevicesFeature = 2048;
    /// <summary>
    /// Bumped once per teardown of an initialized engine.
    /// </summary>
    private int _engineGeneration;
    /// <summary>
    /// Stacks by key; every entry is retired and the map is cleared in TearDownEngine.
    /// </summary>
    private readonly Dictionary<string, EngineStack> _stacks = new();
    private string _primaryStackKey = "";
    private string _selectedInputName;
    private string _selectedOutputName;
    private string _codecOrder;
    private string _stunAddress;
    /// <summary>
    /// An int rather than a bool so Interlocked.Exchange can make EmergencyStop run only once
    /// across threads.
    /// </summary>
    private int _emergencyStopped;
    private bool _blfPaused;
    private bool _resubscribePending;
    private bool _isPausedForNetwork;
    private readonly Dictionary<string, List<PendingAccount>> _pendingStacks = new();
    /// <summary>
    /// Active accounts; together with _unregistering they form the account list that shutdown waits
    /// on.
    /// </summary>
    private readonly Dictionary<string, EngineAccount> _accounts = [];
    private readonly List<EngineAccount> _unregistering = [];
    private readonly HashSet<ulong> _retiredAccountHandles = [];

    // _unregisterAnswered: native account handles whose un-REGISTER received a final state.
    // _callIdByHandle: native call handle -> Call-ID, the value-type index for _engineCalls lookups.
    private readonly ConcurrentDictionary<ulong, byte> _unregisterAnswered = new();
    /// <summary>
    /// Calls by Call-ID; snapshotted for teardown and emergency stop, then cleared.
    /// </summary>
    private readonly Dictionary<string, EngineCall> _engineCalls = [];
    private readonly Dictionary<ulong, string> _callIdByHandle = [];
    private readonly Dictionary<ulong, List<(EngineStack Source, TelvarioEventArgs Arguments)>> _earlyCallEvents = [];
    private readonly List<ulong> _earlyCallEventOrder = [];
    private readonly HashSet<string> _rejectedCallIds = [];
    private readonly Dictionary<string, List<CallRecording>> _callRecordings = new();
    private readonly Dictionary<string, BlfSubscription> _blfSubscriptions = new();

    // Per-account registration bookkeeping: tokens, pending retries, attempts and confirmations.
    private readonly Dictionary<Guid, int> _registrationTokens = [];
    private readonly Dictionary<Guid, CancellationTokenSource> _registrationRetries = [];
    private readonly Dictionary<Guid, int> _registrationAttempts = [];
    private readonly HashSet<Guid> _confirmedSinceRecovery = [];

    /// <summary>
    /// Stopped in TearDownEngine through StopCallTimer.
    /// </summary>
    private System.Timers.Timer _callTimer;
    // VU timer: polls the native audio levels during a call.
    private System.Timers.Timer _vuTimer;
    // The call whose ringback is currently playing locally.
    private string _ringbackCallId;

    // Incoming-INVITE screening policy.
    private readonly InviteScreenPolicy _inviteScreen;
    // Pinned delegate installed on each TELVARIO stack; GC must not collect it.
    private readonly TelvarioScreenCallback _screenCallback;
    private int _aclToken;

    /// <summary>
    /// Win32 short-path lookup; SetLastError lets a failure code be read with
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetShortPathNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetShortPathNameW(string longPath, StringBuilder shortPath, uint bufferLength);

    private List<TelvarioDeviceInfo> _deviceTable = new();
    private bool _echoCancellation = true;
    private string _effectiveNatConfig = "not configured yet";
    private string _lastCallCodec = "";
    private JitterSamples _jitterSamples = new();
    // Media-recovery cooldown timestamp; DateTime.MinValue = never.
    private DateTime _lastMediaRecoveryAt = DateTime.MinValue;
    private readonly HashSet<string> _heldByFarEnd = new();

    /// <summary>
    /// Last stream snapshot and previous packet and loss counters, used for the
    /// MediaFrozenThreshold poll count.
    /// </summary>
    private StreamSnapshot _lastStreamStat;
    private ulong _prevRxPkt;
    private ulong _prevRxLoss;
    private int _mediaFrozenPollCount;
    private bool _mediaFrozenDetected;


    // ── Lifecycle ─────────────────────────────────────────────────────────

    public TelvarioSIPService(LogService log, SettingsService settings, FeatureGateService featureGate, UsageStatsService usageStats)
        : base(log, settings, featureGate, usageStats)
    {
        _inviteScreen = new InviteScreenPolicy(log);
        // One delegate instance is created here and the same one is reused for every stack in
        // InstallScreen.
        _screenCallback = _inviteScreen.Screen;
        // Bridge TELVARIO's native logger into the app log.
        _engineLog = (level, target, message, suppressed) =>
        {
            // The suppressed count is appended only when nonzero; for example 3 yields " (+3
            // suppressed)".
            var text = $"[TELVARIO] {level} {target}: {message}" + (suppressed > 0 ? $" (+{suppressed} suppressed)" : "");
            if (level is TelvarioLogLevel.Error or TelvarioLogLevel.Warn) _log.Warning(text);
            else _log.Debug(text);
        };

        // Native availability gate: a missing or broken native library turns into
        // IsNativeAvailable=false instead of failing later.
        try
        {
            // Both calls touch native entry points, so a missing or mismatched library fails here
            // in the constructor.
            TelvarioStack.Features();
            Telvario.Telvario.AbiVersion();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
                                       or BadImageFormatException or TypeInitializationException
                                       or TelvarioException)
        {
            // Initialize and Shutdown both check this flag and return early, so the service stays
            // inert.
            IsNativeAvailable = false;
            _log.Warning(" [SIP] TELVARIO library not usable — SIP disabled. "
                + ex.GetBaseException().Message);
            _log.Warning(" [SIP] App will run without VoIP functionality.");
        }

        // Logger level changed -> re-apply the TELVARIO level mapping to every stack on the UI thread.
        _log.LevelChanged += (_, _) => RunOnUI(() => ApplyLogLevel(_log.CurrentLevel));
    }

    public override void Initialize()
    {
        if (IsInitialized) return;
        // Returns without throwing, so callers see IsInitialized still false.
        if (!IsNativeAvailable) { _log.Warning(" [SIP] Initialize skipped — TELVARIO library not available"); return; }
        var net = _settings.NetworkSettings;
        // Produces a line such as "ICE=True STUN=stun.example:3478 rport=always localPort=5060
        // rtpRange=10000-20000".
        _effectiveNatConfig = $"ICE={net.IceEnabled} "
            + $"STUN={(net.StunEnabled && !string.IsNullOrEmpty(net.StunServer) ? net.StunServer : "off")} "
            + $"rport=always localPort={net.LocalSipPort} rtpRange={net.RtpPortMin}-{net.RtpPortMax}";
        _log.Info($"[Network] Effective NAT config: {_effectiveNatConfig}");
        if (!net.EnableRport)
            _log.Info("[Network] rport is always on in TELVARIO — the 'rport' setting is not applied");
        // 3478 is the standard STUN port, used when the setting carries no port; the result is
        // null when STUN is off or the server is empty.
        _stunAddress = net.StunEnabled && !string.IsNullOrEmpty(net.StunServer)
            ? ResolveHostPort(net.StunServer, 3478)
            : null;
        // Also fires when STUN is enabled with an empty server name, because that case leaves
        // _stunAddress null too.
        if (net.StunEnabled && _stunAddress == null)
            _log.Warning("[Network] STUN server '" + net.StunServer + "' did not resolve — starting without STUN");
        // Checked before any stack exists; the SIPException thrown here is excluded by the catch
        // below, so it reaches the caller unchanged.
        if (!TelvarioStack.HasFeature(LocalAudioDevicesFeature))
        {
            CurrentError = "This TELVARIO build cannot open the computer's audio devices";
            _log.Error($"TELVARIO init failed: {CurrentError}");
            throw new SIPException(CurrentError, SIPErrorType.NotInitialized);
        }

        // Must be set before StackConfigFor, which copies _codecOrder into the stack config.
        _codecOrder = CodecOrderString(_settings.AudioSettings.PreferredCodecs, AvailableCodecNames());
        _echoCancellation = _settings.AudioSettings.EchoCancellation;

        try
        {
            // No server, TLS name or target host, so the network snapshot is taken toward
            // RouteProbeHost.
            var primarySetup = StackConfigFor(TelvarioTransport.Udp, null, null, null);
            var stack = CreateStack(primarySetup);
            InstallStack(stack, PrimaryStackKey, primarySetup.Network);
            // Set only after InstallStack succeeds, so a failed install leaves no primary key.
            _primaryStackKey = PrimaryStackKey;
            IsInitialized = true;
            // Runs after IsInitialized is true and the stack is installed.
            RefreshAudioDevices(false);
            _log.SetLogLevel(_settings.UiSettings.LogLevel);
            var abi = Telvario.Telvario.AbiVersion();
            _log.Info($"TELVARIO initialized — bound {stack.BindAddress}");
            _log.Info($"[Engine] TELVARIO 1.2.3 ABI {abi.Major}.{abi.Minor}.{abi.Patch}");
        }
        catch (Exception ex) when (ex is not SIPException)
        {
            CurrentError = "TELVARIO init failed: " + ex.Message;
            _log.Error("TELVARIO init failed: " + ex.Message);
            throw new SIPException("TELVARIO initialization failed", SIPErrorType.NotInitialized);
        }
    }

    public override void Shutdown()
    {
        if (!IsNativeAvailable) return;
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Native teardown must run on the dispatcher thread, so off-thread callers take this
        // branch.
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            // A dispatcher that is shutting down would not run an Invoke, so only the goodbyes are
            // sent.
            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                EmergencyStop();
                return;
            }

            // Re-run this call on the dispatcher thread, which owns the native calls.
            try { dispatcher.Invoke(Shutdown); }
            catch (Exception ex)
            {
                _log.Warning("[SIPService] Shutdown could not be marshaled to the UI thread: " + ex.Message);
            }
            return;
        }

        // No WPF application means no owning thread at all, so the same emergency path is used.
        if (dispatcher is null)
        {
            EmergencyStop();
            return;
        }

        _log.Info("[SIPService] Shutdown — hanging up all calls first");
        // Closing holds snapshots taken before the service state was cleared; no stacks means the
        // engine was never up and there is nothing to wait for.
        var closing = TearDownEngine();
        if (closing.Stacks.Count > 0)
        {
            // Runs on the UI thread, so it blocks for up to 2 s plus 1 s.
            WaitForUnregistration(closing.Accounts, TimeSpan.FromSeconds(2));
            DrainCallQueues(closing.Calls, TimeSpan.FromSeconds(1));
            DisposeStacks(closing.Stacks);
        }

        _log.Info("[SIPService] Shutdown complete");
    }

    /// <summary>Emergency stop: sends BYE and un-REGISTER over the live stacks
    /// without native teardown. Runs at most once.</summary>
    private void EmergencyStop()
    {
        // The first caller swaps 0 to 1 and proceeds; every later caller sees 1 and returns.
        if (Interlocked.Exchange(ref _emergencyStopped, 1) != 0) return;
        _log.Warning("[SIPService] Emergency stop — BYE + un-REGISTER, no teardown");
        List<EngineCall> calls;
        List<EngineAccount> accounts;
        try
        {
            // Copies are taken because this can run off the UI thread while the collections are
            // still live.
            calls = [.. _engineCalls.Values];
            accounts = [.. _accounts.Values.Concat(_unregistering)];
        }
        // A snapshot torn by a concurrent change only loses goodbyes; give up quietly.
        catch (InvalidOperationException) { return; }
        foreach (var ec in calls)
        {
            try
            {
                // A call is ended one of three ways: a replacement leg is hung up by native
                // handle, an established call through its Call object, or a still-pending incoming
                // INVITE is rejected with 603.
                if (ec.ReplacementHandle != 0 && ec.Stack.Handle != 0)
                    BusyRetry(() => Telvario.Telvario.CallHangup(ec.Stack.Handle, ec.ReplacementHandle, ec.Stack.Stack.NowMs));
                else if (ec.Call is { } call) call.Hangup();
                else if (ec.IncomingEvent is { } pending) ec.Stack.Stack.RejectCall(pending, 603);
            }
            catch (Exception ex) { _log.Warning("[SIPService] Emergency stop: ending a call failed: " + ex.Message); }
        }

        foreach (var ea in accounts)
        {
            // Marks bound accounts as awaiting, so the wait below can end early once their answers
            // arrive.
            SendUnregister(ea);
        }

        WaitForUnregistration(accounts, TimeSpan.FromSeconds(1));
    }

    /// <summary>Hang up, cancel registration retries, un-REGISTER every account and retire the
    /// native stacks. The caller waits for the goodbyes and disposes the returned stacks.</summary>
    private Closing TearDownEngine()
    {
        // A failed hangup is only logged; the registration and stack teardown still run.
        try { HangupAll(); }
        catch (Exception ex) { _log.Warning("[SIPService] HangupAll during teardown failed: " + ex.Message); }
        StopCallTimer();
        StopRingback(null);
        // Iterates a copy of the keys, so the loop does not break if cancelling changes the
        // dictionary.
        foreach (var accountId in _registrationRetries.Keys.ToList()) CancelRegistrationRetry(accountId);

        // An engine that is not up returns empty lists, so callers skip the waits and disposal.
        if (!IsInitialized)
            return new Closing([], [], []);
        _engineGeneration++;

        // Only active accounts are un-REGISTERed here; _unregistering entries are added to the
        // wait list below as they are.
        foreach (var account in _accounts.Values)
        {
            EndMwi(account);
            SendUnregister(account);
        }

        // Snapshots are taken before the clears below, because the caller still needs them to
        // wait, drain and dispose.
        var accounts = _accounts.Values.Concat(_unregistering).ToList();
        var calls = _engineCalls.Values.ToList();
        var stacks = _stacks.Values.ToList();
        // Stacks are only retired here; disposing them is left to the caller after the waits.
        foreach (var entry in stacks) entry.Retire();
        _stacks.Clear();
        _pendingStacks.Clear();
        _primaryStackKey = "";
        IsInitialized = false;

        _accounts.Clear();
        _unregistering.Clear();
        _retiredAccountHandles.Clear();
        _engineCalls.Clear();
        _callIdByHandle.Clear();
        _earlyCallEvents.Clear();
        _earlyCallEventOrder.Clear();
        _heldByFarEnd.Clear();
        _blfSubscriptions.Clear();
        ActiveCalls.Clear();
        CurrentCall = null;
        IncomingCall = null;
        return new Closing(stacks, accounts, calls);
    }

    /// <summary>
    /// Same teardown as Shutdown, but the blocking waits and disposal run on the thread pool, so
    /// the caller's thread is not held.
    /// </summary>
    private async Task CloseEngineAsync(TimeSpan unregisterTimeout)
    {
        var closing = TearDownEngine();
        if (closing.Stacks.Count == 0) return;
        await Task.Run(() =>
        {
            WaitForUnregistration(closing.Accounts, unregisterTimeout);
            // Give every call reader its own bounded chance to drain before the stacks close.
            DrainCallQueues(closing.Calls, TimeSpan.FromSeconds(1));
            DisposeStacks(closing.Stacks);
        });
        _log.Info("[SIPService] TELVARIO engine closed");
    }

    /// <summary>
    /// Each stack is disposed separately, so one failure does not keep the rest open.
    /// </summary>
    private void DisposeStacks(IEnumerable<EngineStack> stacks)
    {
        foreach (var entry in stacks)
        {
            try { entry.Dispose(); }
            catch (Exception ex)
            { _log.Warning($"[TELVARIO] Closing stack '{entry.Key}' failed: {ex.Message}"); }
        }
    }

    /// <summary>
    /// All calls share one deadline; with 1 s, if the first call drains for 0.8 s, the second gets
    /// 0.2 s and the rest are skipped.
    /// </summary>
    private static void DrainCallQueues(IEnumerable<EngineCall> calls, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        foreach (var call in calls)
        {
            var remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero) return;
            call.Drain(remaining);
        }
    }

    // ── Unregistration ──────────────────────────────

    private void SendUnregister(EngineAccount ea)
    {
        // Only a bound registration gets an answer worth waiting for.
        var awaitAnswer = ea.Handle != 0 && IsBound(ReadRegistrationState(ea.Account));
        if (awaitAnswer)
        {
            // Clears any earlier answer for this handle, so only a reply to this un-REGISTER ends
            // the wait.
            _unregisterAnswered.TryRemove(ea.Handle, out _);
            ea.AwaitingUnregister = true;
        }

        try
        {
            ea.Account.Unregister();
        }
        catch (TelvarioException ex)
        {
            // A send that failed will never be answered, so the flag is dropped to keep the wait
            // from stalling on it.
            ea.AwaitingUnregister = false;
            _log.Warning("[SIP] Un-REGISTER of " + ea.Username + " failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Polls every 50 ms until no account is awaiting an answer, with a floor of 150 ms. With a 2 s
    /// timeout, all answers at 100 ms still return at about 150 ms, and answers never arriving log
    /// a warning at 2 s.
    /// </summary>
    private void WaitForUnregistration(IReadOnlyCollection<EngineAccount> accounts, TimeSpan timeout)
    {
        if (accounts.Count == 0) return;
        var minimum = TimeSpan.FromMilliseconds(150);
        var stop = DateTime.UtcNow;
        var deadline = stop + (timeout > minimum ? timeout : minimum);
        try
        {
            while (DateTime.UtcNow < deadline)
            {
                // Answers are recorded by the event reader thread, not the UI thread, which is
                // blocked here during Shutdown.
                var pending = accounts.Any(ea => ea.AwaitingUnregister && !_unregisterAnswered.ContainsKey(ea.Handle));
                // Keep a short minimum so the un-REGISTER requests leave, but stop once every answer is in.
                if (!pending && DateTime.UtcNow - stop >= minimum) return;
                Thread.Sleep(50);
            }
            _log.Warning($"[SIP] Un-REGISTER not confirmed for every account within {timeout.TotalSeconds:0.#}s");
        }
        finally
        {
            // Always resets the flags and answer entries, even on timeout, so a later wait starts
            // clean.
            foreach (var ea in accounts)
            {
                ea.AwaitingUnregister = false;
                _unregisterAnswered.TryRemove(ea.Handle, out _);
            }
        }
    }

    /// <summary>
    /// Disabled and Retrying count as bound, so they are waited on too; null from a failed read
    /// counts as not bound.
    /// </summary>
    private static bool IsBound(TelvarioRegistrationState? state) => state is
        TelvarioRegistrationState.Registered or TelvarioRegistrationState.Refreshing or
        TelvarioRegistrationState.Retrying or TelvarioRegistrationState.Disabled;

    private static TelvarioRegistrationState? ReadRegistrationState(Account account)
    {
        // A native failure yields null rather than throwing.
        try { return account.RegistrationState(); }
        catch (TelvarioException) { return null; }
    }

    /// <summary>Per-transport native configuration. Only UDP binds the configured local SIP port.</summary>
    private StackConfig StackConfigFor(TelvarioTransport transport, string server, string tlsServerName,
                                       string towardHost)
    {
        var net = _settings.NetworkSettings;
        // For example 10000 to 20000 is valid; a zero minimum, an inverted range or a maximum
        // above 65535 sends 0 for both ports.
        var rtpRangeValid = net.RtpPortMin > 0 && net.RtpPortMax > net.RtpPortMin && net.RtpPortMax <= 65535;
        // Example: 0 becomes 1 s (1000 ms) and 300 becomes 120 s (120000 ms).
        var keepAliveSeconds = Math.Clamp(net.KeepAliveInterval, 1, RetryMaxSeconds);
        var network = CurrentNetwork(towardHost ?? RouteProbeHost);
        // A snapshot without an address falls back to loopback, so stack creation still gets a
        // bind host.
        if (network.Address == null)
        {
            // No route found: start on loopback.
            network = new NetworkSnapshot(TelvarioLink.Loopback, "127.0.0.1", null);
        }

        // Only UDP binds the clamped LocalSipPort; other transports pass 0 as the port.
        return new StackConfig(
            transport == TelvarioTransport.Udp ? Math.Clamp(net.LocalSipPort, 0, 65535) : 0,
            $"NorroLor/{VersionHelper.AppVersion}", _codecOrder,
            SrtpPolicy(), net.IceEnabled ? TelvarioIce.Full : TelvarioIce.Disabled, _stunAddress,
            (ulong)keepAliveSeconds * 1000, rtpRangeValid ? (ushort)net.RtpPortMin : (ushort)0,
            rtpRangeValid ? (ushort)net.RtpPortMax : (ushort)0, transport, server, tlsServerName, network,
            _log.CurrentLevel == LogLevel.Trace, _echoCancellation);
    }

    /// <summary>Create one native stack. Non-UDP transports verify the TLS chain; UDP restricts
    /// the SRTP suites and requests a larger receive buffer.</summary>
    private static TelvarioStack CreateStack(StackConfig config)
    {
        var udp = config.Transport == TelvarioTransport.Udp;
        // STUN NAT mode is chosen only when a resolved STUN address exists; otherwise NAT handling
        // is disabled.
        return new TelvarioStack(config.BindHost, config.BindPort, config.UserAgent, config.Codecs, 0, null,
            config.Srtp, config.Ice, config.StunServer is null ? TelvarioNat.Disabled : TelvarioNat.RfcStun,
            config.StunServer, null, null, null, null, null, true, config.KeepaliveMs,
            rtpPortMin: config.RtpPortMin, rtpPortMax: config.RtpPortMax,
            transport: config.Transport, server: config.Server, tlsServerName: config.TlsServerName,
            tlsVerifyChain: !udp, allowedSrtpSuites: udp ? UdpSrtpSuites : null,
            requestedReceiveBufferBytes: udp ? UdpReceiveBufferBytes : 0,
            diagnosticTrace: config.DiagnosticTrace, echoCancellation: config.EchoCancellation);
    }

    /// <summary>Wire a freshly created stack into service state.</summary>
    private void InstallStack(TelvarioStack stack, string key, NetworkSnapshot network)
    {
        var entry = new EngineStack(stack, key) { Network = network };
        // The stack is registered before its reader starts, so events handled on the UI thread can
        // find it by key.
        _stacks[key] = entry;
        StartEventReader(entry);
        var verbose = _log.CurrentLevel == LogLevel.Trace;
        try { stack.SetLog(verbose ? TelvarioLogLevel.Trace : TelvarioLogLevel.Info, _engineLog); }
        catch (TelvarioException ex) { _log.Warning($"[TELVARIO] Log for stack '{key}' not installed: {ex.Message}"); }
        try
        {
            var audio = _settings.AudioSettings;
            // Input and output gains come from the saved volumes through VuVolumeToGain, and input
            // mute follows the current IsMuted state.
            stack.Audio.SetGain(TelvarioAudioDirection.Input, VuVolumeToGain(audio.InputVolume));
            stack.Audio.SetGain(TelvarioAudioDirection.Output, VuVolumeToGain(audio.OutputVolume));
            stack.Audio.SetMuted(TelvarioAudioDirection.Input, IsMuted);
        }
        catch (TelvarioException ex) { _log.Warning($"[Audio] Gain/mute on stack '{key}' failed: {ex.Message}"); }
        // Runs even if the gain or mute calls above failed.
        ApplyAudioRoles(entry);
        _log.Info($"[TELVARIO] Stack '{key}' up — {stack.Signalling} bound {stack.BindAddress}");
    }

    /// <summary>Long-lived native→UI reader for one stack. Events are marshalled onto
    /// the dispatcher; un-REGISTER answers are recorded directly so shutdown waits see them.</summary>
    private void StartEventReader(EngineStack entry)
    {
        // Runs for the stack's lifetime on the thread pool and ends when the event stream ends or
        // throws.
        Task.Run(async () =>
        {
            try
            {
                await foreach (var args in entry.Stack.Events)
                {
                    // The native stack handle is learned from the first event that carries one, so
                    // INVITE screening is installed only at that point.
                    if (entry.Handle == 0 && args.Stack != 0)
                    {
                        entry.Handle = args.Stack;
                        InstallScreen(entry);
                    }

                    // Unregistered or Failed both count as a final answer; recording it here lets
                    // WaitForUnregistration see it while the UI thread is blocked.
                    if (args.Kind == TelvarioEventKind.Registration && args.Account != 0
                        && args.Registration?.State is TelvarioRegistrationState.Unregistered or TelvarioRegistrationState.Failed)
                        _unregisterAnswered[args.Account] = 0;

                    var dispatcher = System.Windows.Application.Current?.Dispatcher;
                    // Events that arrive after dispatcher shutdown has begun, or with no
                    // application, are dropped.
                    if (dispatcher != null && !dispatcher.HasShutdownStarted)
                        dispatcher.BeginInvoke(new Action(() => HandleEngineEvent(entry, args)));
                }
            }
            catch (Exception ex)
            {
                _log.Error($"[TELVARIO] Event reader for stack '{entry.Key}' stopped: {ex.Message}");
            }
        });
    }

    private void InstallScreen(EngineStack entry)
    {
        try
        {
            // The pointer refers to the delegate kept in _screenCallback, passed with zero user
            // data.
            var callback = Marshal.GetFunctionPointerForDelegate(_screenCallback);
            BusyRetry(() => Telvario.Telvario.StackScreen(entry.Handle, callback, IntPtr.Zero));
        }
        catch (Exception ex)
        {
            // A failure is logged and the stack stays in service without screening.
            _log.Error($"[ACL] Could not install INVITE screening on stack '{entry.Key}': {ex.Message}");
        }
    }

    private TelvarioSrtp SrtpPolicy(SRTPMode? mode = null)
    {
        // When the feature gate denies SRTP, it is disabled whatever the mode setting says.
        if (!_featureGate.CanUseSRTP) return TelvarioSrtp.Disabled;
        return (mode ?? _settings.NetworkSettings.SrtpMode) switch
        {
            SRTPMode.Optional => TelvarioSrtp.Preferred,
            SRTPMode.Mandatory => TelvarioSrtp.Required,
            _ => TelvarioSrtp.Disabled
        };
    }

    private void ApplyLogLevel(LogLevel level)
    {
        var verbose = level == LogLevel.Trace;
        // Updates every installed stack; a failure on one is logged and the loop goes on.
        foreach (var entry in _stacks.Values)
        {
            try
            {
                entry.Stack.SetLog(verbose ? TelvarioLogLevel.Trace : TelvarioLogLevel.Info, _engineLog);
                entry.Stack.SetDiagnosticTrace(verbose);
            }
            catch (TelvarioException ex)
            {
                _log.Warning($"[TELVARIO] Log level on stack '{entry.Key}' failed: {ex.Message}");
            }
        }
    }

    public override bool RegisterAccount(SIPAccount account)
    {
        var started = false;
        // The core work runs synchronously on the UI thread; started stays false if it never ran.
        var ran = RunOnUISync(() => started = RegisterAccountCore(account),
            "RegisterAccount(" + account.DisplayName + ")");
        // The non-short-circuit & returns true only when the call both ran and reported a started
        // registration.
        return ran & started;
    }
}
