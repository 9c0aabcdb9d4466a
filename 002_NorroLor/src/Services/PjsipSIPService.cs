using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NorroLor.Helpers;
using NorroLor.Models;
using NorroLor.Native;

namespace NorroLor.Services;

/// <summary>
/// Every native operation goes through PjsipBridge static methods; IsNativeAvailable turns false in
/// the constructor when the bridge DLL cannot be loaded, and many public members then return early
/// or throw instead of calling into it.
/// </summary>
public sealed class PjsipSIPService : SIPService
{
    // Last nPacketRx / nPacketLoss seen by the MOS poll — used to compute a
    // per-second packet-loss delta for the adaptive E-model below.
    private uint _prevRxPkt;
    private uint _prevRxLoss;

    // Last full stream-stat snapshot taken during any MOS poll. Read at
    // call-end to write a one-line session summary into the log (the
    // per-second reads go straight to the MOS algorithm and aren't
    // individually logged to keep the log file size sane).
    private PjsipBridge.PJStreamStat _lastStreamStat;
    /// <summary>
    /// Guards _lastStreamStat: it turns true on the first successful stat read of a call and false
    /// again once the DISCONNECTED handler has logged the summary, so a call that never produced a
    /// stat read logs no media line.
    /// </summary>
    private bool _haveStreamStat;

    /// <summary>
    /// Used only by IsSafeToRead to ask Windows about the memory region that holds a native pointer
    /// before that pointer is read as a string.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern nuint VirtualQuery(nint lpAddress, out MEMORY_BASIC_INFORMATION lpBuffer, nuint dwLength);

    /// <summary>
    /// Sequential layout mirrors the native structure VirtualQuery fills; the nint and nuint fields
    /// keep its size correct in both 32- and 64-bit processes, and that marshalled size is passed
    /// as the buffer length.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORY_BASIC_INFORMATION
    {
        public nint BaseAddress;
        public nint AllocationBase;
        public uint AllocationProtect;
        public nuint RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
    }

    /// <summary>
    /// Turns a native char pointer from a bridge callback into a managed string. A null pointer, a
    /// region IsSafeToRead rejects, or any marshalling exception all yield an empty string, so
    /// callbacks never throw back into native code from here.
    /// </summary>
    internal static string SafeReadStringAnsi(nint p)
    {
        if (p == IntPtr.Zero) return string.Empty;
        if (!IsSafeToRead(p)) return string.Empty;
        // PtrToStringAnsi reads up to the first zero byte; the null-coalescing keeps the result
        // non-null for callers that concatenate or compare it.
        try { return Marshal.PtrToStringAnsi(p) ?? string.Empty; }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Runs on the UI thread from the MWI callback. accountId is not used, so the latest
    /// notification from any account overwrites the single shared voicemail flag and count.
    /// </summary>
    private void HandleMWIUpdate(int accountId, bool hasMessages, int newCount)
    {
        HasVoicemail = hasMessages;
        VoicemailCount = newCount;
        _log.Info($"MWI update: hasMessages={hasMessages} count={newCount}");
    }

    // VU meter poll rate and the per-poll decay that holds a peak briefly
    // instead of letting the meter drop to zero on the next read.
    private const double VuTimerHz = 14d;
    /// <summary>
    /// Chosen so a held level shrinks to 0.02 of itself after VuTimerHz polls, i.e. one second:
    /// 0.02^(1/14) ≈ 0.756 per poll, so a peak of 1.0 falls to about 0.57 after two polls.
    /// </summary>
    private static readonly double VuDecayFactor = Math.Pow(0.02, 1d / VuTimerHz);

    /// <summary>
    /// Maps a bridge account id back to the app account GUID by scanning _accounts. A negative id,
    /// an id not in the map or an unparsable key falls back to the default account, then the first
    /// configured account, and finally a fresh GUID that matches no account, so callers always get
    /// a value.
    /// </summary>
    private Guid ResolveAccountGuid(int accId)
    {
        if (accId >= 0)
        {
            foreach (var (guidStr, pjsuaId) in _accounts)
                if (pjsuaId == accId && Guid.TryParse(guidStr, out var g)) return g;
        }
        _log.Warning($"[SIPService] Unknown PJSIP account id {accId} on incoming call — falling back");
        var fallback = _settings.DefaultAccount ?? _settings.Accounts.FirstOrDefault();
        return fallback?.Id ?? Guid.NewGuid();
    }

    /// <summary>
    /// Codec name of the current call, fetched once per call by PollMosScore and cleared after the
    /// end-of-call summary; empty means not yet known and is logged as '?'.
    /// </summary>
    private string _callCodec = "";
    /// <summary>
    /// Recordings per app call GUID. A call can collect several files if recording is stopped and
    /// started again, and finished entries stay here after the call ends so SavedRecordings can
    /// still list them.
    /// </summary>
    private readonly Dictionary<string, List<CallRecording>> _callRecordings = new();
    /// <summary>
    /// App account GUID (as string) to bridge account id. An entry exists only while the bridge
    /// holds that account; MakeCall, BLF subscription, recovery and registration callbacks all find
    /// accounts through it.
    /// </summary>
    private readonly Dictionary<string, int> _accounts = new();
    /// <summary>
    /// Bridge call id to app call GUID. Entries are added when a call is placed or arrives and
    /// removed one second after DISCONNECTED. Lookups by GUID scan the values, and FirstOrDefault
    /// returns key 0 on a miss, which is a possible real id, so each caller checks ContainsValue
    /// before trusting the key.
    /// </summary>
    private readonly Dictionary<int, string> _callIdMap = new();
    /// <summary>
    /// Extension to the GUID of the account it was subscribed with; only the keys are read, to know
    /// which extensions to unsubscribe.
    /// </summary>
    private readonly Dictionary<string, string> _blfSubscriptions = new();
    /// <summary>
    /// GUIDs of calls declined locally, so the DISCONNECTED handler can tell a user decline from a
    /// missed call or one answered elsewhere; each entry is removed when its call ends.
    /// </summary>
    private readonly HashSet<string> _rejectedCallIds = new();
    /// <summary>
    /// Readable summary built by Initialize, logged at startup and again for every call placed with
    /// an explicitly chosen account.
    /// </summary>
    private string _effectiveNatConfig = "not configured yet";
    /// <summary>
    /// Serialises RefreshAudioDevices and SetAudioDevices, so the device list is never replaced
    /// while devices are being selected.
    /// </summary>
    private readonly object _audioDeviceLock = new();
    /// <summary>
    /// Time of the last watchdog hold/resume; MinValue lets the first freeze trigger recovery at
    /// once, later ones only after 120 seconds.
    /// </summary>
    private DateTime _lastMediaRecoveryAt = DateTime.MinValue;
    /// <summary>
    /// One-second timer that counts CallDuration and polls MOS; _vuTimer below runs at VuTimerHz
    /// for the level meters. Both are created by StartCallTimer and disposed by StopCallTimer.
    /// </summary>
    private System.Timers.Timer? _callTimer;
    private System.Timers.Timer? _vuTimer;
    /// <summary>
    /// Set by PauseForNetworkLoss and cleared by recovery or reinitialisation; while set,
    /// RefreshBLF does nothing.
    /// </summary>
    private bool _blfPaused;
    /// <summary>
    /// One-shot latch armed by SetAudioDevices; the next non-forced RefreshAudioDevices consumes it
    /// and returns without enumerating devices.
    /// </summary>
    private bool _expectSelfTriggeredRefresh;

    // Ensures only ONE forced re-INVITE (hold+resume) is in progress at a time.
    // Multiple network-change events can fire in quick succession; running
    // overlapping hold/resume pairs on the same PJSIP call leaves it in a
    // corrupted internal state.
    private readonly SemaphoreSlim _reinviteGate = new(1, 1);

    /// <summary>
    /// While true, MakeCall refuses new calls and the media watchdog does not start a recovery;
    /// IsBLFPaused also reports it.
    /// </summary>
    private bool _isPausedForNetwork;
    /// <summary>
    /// Delegates handed to native code are kept in fields so the garbage collector cannot collect
    /// them while the bridge still holds their function pointers.
    /// </summary>
    private PJRegistrationCallback? _regCallback;
    private PJCallStateCallback? _callStateCallback;
    private PJLogCallback? _logCallback;
    private PJIncomingCallCallback? _incomingCallCallback;
    private PJBLFCallback? _blfCallback;
    private PjsipBridge.MWICallbackDelegate? _mwiCallback;

    /// <summary>
    /// Registers the native callbacks at construction. A DllNotFoundException from the first bridge
    /// call marks the native layer unavailable instead of failing construction, so the app can run
    /// without VoIP; other exceptions still propagate.
    /// </summary>
    public PjsipSIPService(LogService log, SettingsService settings, FeatureGateService featureGate, UsageStatsService usageStats) : base(log, settings, featureGate, usageStats)
    {
        try { SetupCallbacks(); }
        catch (DllNotFoundException ex)
        {
            IsNativeAvailable = false;
            _log.Warning(" [SIP] pjsip_bridge.dll not found — SIP disabled. " + ex.Message);
            _log.Warning(" [SIP] App will run without VoIP functionality.");
        }
    }

    /// <summary>
    /// A zero return from VirtualQuery means the query itself failed. Beyond that, State must equal
    /// 0x1000 and Protect must carry neither bit 0x01 nor bit 0x100; any other region counts as
    /// unreadable and SafeReadStringAnsi returns empty.
    /// </summary>
    private static bool IsSafeToRead(nint p)
    {
        if (p == IntPtr.Zero) return false;

        // VirtualQuery needs the buffer length in bytes; the marshalled struct size differs
        // between 32- and 64-bit processes, so it is computed rather than fixed.
        var mbiSize = (nuint)Marshal.SizeOf<MEMORY_BASIC_INFORMATION>();
        if (VirtualQuery(p, out var mbi, mbiSize) == UIntPtr.Zero) return false;

        if (mbi.State != 0x1000) return false;
        if ((mbi.Protect & 0x01) != 0) return false;
        if ((mbi.Protect & 0x100) != 0) return false;

        return true;
    }

    /// <summary>
    /// Each callback copies its string arguments into managed strings on the native thread, while
    /// the pointers are still valid, and only then queues the handler on the UI thread through
    /// RunOnUI. The log callback is the exception and writes to the log straight from the native
    /// thread.
    /// </summary>
    private void SetupCallbacks()
    {
        _regCallback = (accountId, code, reasonPtr) =>
        {
            var reason = SafeReadStringAnsi(reasonPtr);

            RunOnUI(() => HandleRegistrationState(accountId, code, reason));
        };
        PjsipBridge.pjsip_bridge_set_registration_callback(_regCallback);

        _callStateCallback = (callId, state, stateTextPtr, lastStatus, lastReasonPtr) =>
        {
            var stateText = SafeReadStringAnsi(stateTextPtr);
            var lastReason = SafeReadStringAnsi(lastReasonPtr);

            RunOnUI(() => HandleCallState(callId, state, stateText, lastStatus, lastReason));
        };
        PjsipBridge.pjsip_bridge_set_call_state_callback(_callStateCallback);

        _logCallback = (level, messagePtr) =>
        {
            var message = SafeReadStringAnsi(messagePtr);
            if (!string.IsNullOrEmpty(message))
                _log.Debug("[PJSIP] " + message);
        };
        PjsipBridge.pjsip_bridge_set_log_callback(_logCallback);

        _incomingCallCallback = (callId, accId, callerUriPtr, callerNamePtr, paiUriPtr, paiNamePtr, diversionUriPtr) =>
        {
            var uri = SafeReadStringAnsi(callerUriPtr);
            var name = SafeReadStringAnsi(callerNamePtr);
            var pai = SafeReadStringAnsi(paiUriPtr);
            var paiN = SafeReadStringAnsi(paiNamePtr);
            var div = SafeReadStringAnsi(diversionUriPtr);
            RunOnUI(() => HandleIncomingCall(callId, accId, uri, name, pai, paiN, div));
        };
        PjsipBridge.pjsip_bridge_set_incoming_call_callback(_incomingCallCallback);

        _blfCallback = (extensionPtr, state) =>
        {
            var ext = SafeReadStringAnsi(extensionPtr);

            RunOnUI(() => HandleBLFState(ext, state));
        };
        PjsipBridge.pjsip_bridge_set_blf_callback(_blfCallback);

        // The native flag is an int; any non-zero value counts as having messages.
        _mwiCallback = (accountId, hasMessages, newCount) =>
        {
            RunOnUI(() => HandleMWIUpdate(accountId, hasMessages != 0, newCount));
        };
        // Wrapped on its own: a bridge DLL without this export throws EntryPointNotFoundException,
        // which disables only voicemail indication while the callbacks registered above stay in
        // place.
        try
        {
            PjsipBridge.pjsip_bridge_set_mwi_callback(_mwiCallback);
        }
        catch (EntryPointNotFoundException)
        {
            _log.Warning("[SIP] pjsip_bridge_set_mwi_callback not found in native DLL - MWI disabled (DLL needs recompilation)");
        }
    }

    /// <summary>
    /// Idempotent once it has succeeded. Network settings and the user agent are pushed to the
    /// bridge before pjsip_bridge_init runs; a non-zero init result records the bridge error in
    /// CurrentError and throws, leaving IsInitialized false so a later call can try again.
    /// </summary>
    public override void Initialize()
    {
        if (IsInitialized) return;
        if (!IsNativeAvailable)
        {
            _log.Warning(" [SIP] Initialize skipped — native DLL not available");
            return;
        }

        var net = _settings.NetworkSettings;
        // STUN counts as enabled only when the flag is set and the server is non-empty, so a
        // ticked box with no server sends StunEnabled false and an empty string. Boolean options
        // cross to native code as 0/1 ints.
        var nativeNet = new PJNetworkConfig
        {
            StunServer = net.StunEnabled && !string.IsNullOrEmpty(net.StunServer) ? net.StunServer : "",
            StunEnabled = net.StunEnabled && !string.IsNullOrEmpty(net.StunServer),
            LocalPort = net.LocalSipPort,
            RtpPortMin = net.RtpPortMin,
            RtpPortMax = net.RtpPortMax,
            KeepAliveInterval = net.KeepAliveInterval,
            IceEnabled = net.IceEnabled ? 1 : 0,
            RportEnabled = net.EnableRport ? 1 : 0,
            TlsVerify = net.TlsVerifyCertificate ? 1 : 0,
        };

        PjsipBridge.pjsip_bridge_configure_network(ref nativeNet);

        _effectiveNatConfig = $"ICE={net.IceEnabled} " +
                              $"STUN={(nativeNet.StunEnabled ? nativeNet.StunServer : "off")} " +
                              $"rport={net.EnableRport} localPort={net.LocalSipPort} " +
                              $"rtpRange={net.RtpPortMin}-{net.RtpPortMax}";
        _log.Info("[Network] Effective NAT config: " + _effectiveNatConfig);

        PjsipBridge.pjsip_bridge_set_user_agent("NorroLor/" + VersionHelper.AppVersion);

        var result = PjsipBridge.pjsip_bridge_init();
        if (result == 0)
        {
            IsInitialized = true;

            // Both steps check IsInitialized themselves, which is why the flag is set first. The
            // refresh is not forced, so an armed self-refresh latch would make it skip once.
            RefreshAudioDevices(force: false);
            ApplyCodecPriorities(_settings.AudioSettings.PreferredCodecs);
            _log.SetLogLevel(_settings.UiSettings.LogLevel);
            _log.Info("PJSIP initialized successfully");
            _log.Info("[Engine] PJSIP 2.17-dev 15e9be5");
        }
        else
        {
            var error = PjsipBridge.GetError();
            CurrentError = "PJSIP init failed: " + error;
            _log.Error("PJSIP init failed: " + error);
            throw new SIPException("PJSIP initialization failed", SIPErrorType.NotInitialized);
        }
    }

    /// <summary>
    /// PJSIP must be torn down on the UI thread. From another thread the method re-invokes itself
    /// through the dispatcher and returns; with the dispatcher shutting down, or no WPF application
    /// at all, it only logs and leaves the native stack alone.
    /// </summary>
    public override void Shutdown()
    {
        if (!IsNativeAvailable) return;

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // Not the UI thread: PJSIP may only be torn down from the thread it
            // was initialised on, so marshal the call there.
            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                // Dispatcher.Invoke throws once the dispatcher is shutting down,
                // and an unhandled exception here would end the app with an
                // unsuccessful exit code. PJSIP goes away with the process anyway.
                _log.Warning("[SIPService] Shutdown skipped — called from a thread PJSIP does not know and the UI thread is gone; the OS reclaims the stack at exit");
                return;
            }

            try { dispatcher.Invoke(Shutdown); }
            catch (Exception ex)
            {
                _log.Warning("[SIPService] Shutdown could not be marshaled to the UI thread: " + ex.Message);
            }
            return;
        }

        // No dispatcher at all: there is no UI thread to tear PJSIP down from,
        // so doing it on this thread is not safe.
        if (dispatcher is null)
        {
            _log.Warning("[SIPService] Shutdown skipped — no WPF dispatcher, so PJSIP cannot be torn down from a registered thread");
            return;
        }

        _log.Info("[SIPService] Shutdown — hanging up all calls first");

        // A failure in HangupAll is swallowed so timers still stop and the native shutdown below
        // still runs.
        try { HangupAll(); } catch { }
        StopCallTimer();

        // IsInitialized false means the bridge was never started or is already down, so only the
        // timers are stopped and the managed call state is left as is.
        if (IsInitialized)
        {
            Thread.Sleep(100);
            PjsipBridge.pjsip_bridge_shutdown();
            IsInitialized = false;
            _accounts.Clear();
            ActiveCalls.Clear();
            CurrentCall = null;
            IncomingCall = null;
        }
        _log.Info("[SIPService] Shutdown complete");
    }

    /// <summary>
    /// Runs the real work on the UI thread through RunOnUISync and returns true only when that
    /// dispatch ran and RegisterAccountCore reported success.
    /// </summary>
    public override bool RegisterAccount(SIPAccount account)
    {
        var registered = false;
        var ran = RunOnUISync(() => registered = RegisterAccountCore(account),
            $"RegisterAccount({account.DisplayName})");
        return ran && registered;
    }

    /// <summary>
    /// Success here means only that the bridge accepted the account: its status becomes Progress,
    /// and the server's answer arrives later through HandleRegistrationState. Calling it again for
    /// the same account replaces the bridge account instead of adding a second one.
    /// </summary>
    private bool RegisterAccountCore(SIPAccount account)
    {
        if (!IsNativeAvailable)
        {
            CurrentError = "PJSIP native library not available";
            AccountStatuses[account.Id] = new AccountStatus(account.Id, RegistrationState.Failed, "PJSIP native library not available", null);
            OnPropertyChanged(nameof(AccountStatuses));
            _log.Error(" [SIP] RegisterAccount(" + account.DisplayName + ") skipped — PJSIP native library not available");
            return false;
        }
        if (!IsInitialized)
        {
            CurrentError = "SIP engine not initialized";
            AccountStatuses[account.Id] = new AccountStatus(account.Id, RegistrationState.Failed, "SIP engine not initialized", null);
            OnPropertyChanged(nameof(AccountStatuses));
            _log.Error(" [SIP] RegisterAccount(" + account.DisplayName + ") skipped — SIP engine not initialized");
            return false;
        }

        // Port knocking runs synchronously before the account is added, only when the licence
        // includes it.
        if (_featureGate.CanUsePortKnocking)
            _settings.PerformPortKnock();

        // The old bridge account is removed first; its status entry is overwritten just below.
        if (_accounts.TryGetValue(account.Id.ToString(), out var existing))
        {
            PjsipBridge.pjsip_bridge_remove_account(existing);
            _accounts.Remove(account.Id.ToString());
        }

        AccountStatuses[account.Id] = new AccountStatus(account.Id, RegistrationState.Progress, null, null);
        OnPropertyChanged(nameof(AccountStatuses));

        // Provisioned accounts keep the transport and port the PBX assigned.
        // An unlicensed install may not choose one, so anything but UDP/5060
        // is pulled back to the default a trial is limited to.
        var transport = account.IsProvisioned || _featureGate.IsTransportAllowed(account.Transport)
            ? account.Transport.ToString().ToLowerInvariant()
            : "udp";
        // Example: an unprovisioned account set to port 5080 without CanEditPort registers on
        // 5060; in the same way a transport IsTransportAllowed rejects becomes "udp". Provisioned
        // accounts keep both values.
        var port = account.IsProvisioned || _featureGate.CanEditPort ? account.Port : 5060;

        // SRTP mode comes from the network settings. An install without the
        // SRTP feature stays on Disabled, same way transport/port do.
        var srtpMode = 0;
        // Native SRTP mode is 0, 1 or 2; an unlicensed install and any unknown enum value both
        // send 0.
        if (_featureGate.CanUseSRTP)
            srtpMode = _settings.NetworkSettings.SrtpMode switch
            {
                SRTPMode.Disabled  => 0,
                SRTPMode.Optional  => 1,
                SRTPMode.Mandatory => 2,
                _                  => 0
            };

        var nativeAccount = new PJAccountConfig
        {
            Username = account.Username,
            AuthUsername = account.EffectiveAuthUsername,
            Password = account.Password,
            Domain = account.Domain,
            Port = port,
            Transport = transport,
            DisplayName = account.DisplayName,
            OutboundProxy = account.OutboundProxy,
            OutboundProxyPort = account.OutboundProxyPort,
            Enabled = account.Enabled,
            SrtpMode = srtpMode
        };

        // A non-negative return is the bridge account id; a negative one is a failure whose text
        // is read from GetError.
        var accountId = PjsipBridge.pjsip_bridge_add_account(ref nativeAccount);
        if (accountId >= 0)
        {
            _accounts[account.Id.ToString()] = accountId;
            OverallRegistrationState = "Registering...";
            _log.Info($"Account added with PJSUA ID: {accountId}");
            // The ACL is rebuilt from all configured accounts after each add; UpdateInviteAcl
            // skips the native push when the result matches the last one sent.
            UpdateInviteAcl();
            return true;
        }
        else
        {
            var error = PjsipBridge.GetError();
            CurrentError = "Failed to add account: " + error;
            OverallRegistrationState = "Failed";
            AccountStatuses[account.Id] = new AccountStatus(account.Id, RegistrationState.Failed, error, null);
            OnPropertyChanged(nameof(AccountStatuses));
            _log.Error("Failed to add account: " + error);
            return false;
        }
    }

    /// <summary>
    /// Returns the dispatch result from RunOnUISync; the core returns nothing, so that value does
    /// not tell whether an account was actually removed.
    /// </summary>
    public override bool UnregisterAccount(SIPAccount account)
    {
        return RunOnUISync(() => UnregisterAccountCore(account), $"UnregisterAccount({account.Username}@{account.Domain})");
    }

    /// <summary>
    /// Removes the bridge account and its status entry; an account that was never mapped is a
    /// silent no-op. When the last mapped account goes, the overall state becomes Unregistered.
    /// </summary>
    private void UnregisterAccountCore(SIPAccount account)
    {
        if (!IsInitialized) { _log.Warning(" [SIP] UnregisterAccount ignored — PJSIP not initialized"); return; }
        if (!_accounts.TryGetValue(account.Id.ToString(), out var pjsuaAccountId)) return;

        PjsipBridge.pjsip_bridge_remove_account(pjsuaAccountId);
        _accounts.Remove(account.Id.ToString());
        AccountStatuses.Remove(account.Id);
        OnPropertyChanged(nameof(AccountStatuses));

        if (_accounts.Count == 0)
            OverallRegistrationState = "Unregistered";

        UpdateInviteAcl();
    }

    /// <summary>
    /// Key of the last ACL pushed, as "extensions|ips"; it starts null so the first call always
    /// pushes.
    /// </summary>
    private string? _lastPushedAcl;

    /// <summary>
    /// Builds the two comma-joined lists passed to pjsip_bridge_set_invite_acl: distinct non-empty
    /// usernames of every configured account, registered or not, and every IPv4 address their
    /// domains and outbound proxies resolve to. Example: usernames 101 and 102 and one resolved
    /// address give the key "101,102|&lt;address&gt;"; the same key on the next call skips the
    /// native push. Any exception is logged and swallowed.
    /// </summary>
    private void UpdateInviteAcl()
    {
        try
        {
            var accts = _settings?.Accounts ?? new List<SIPAccount>();
            var usernames = accts.Select(a => a.Username ?? "").Where(u => !string.IsNullOrEmpty(u)).Distinct().ToList();
            var extensions = string.Join(",", usernames);

            var ipSet = new HashSet<string>();
            foreach (var a in accts)
            {
                AddResolvedIPv4(ipSet, a.Domain);
                AddResolvedIPv4(ipSet, a.OutboundProxy);
            }
            var ips = string.Join(",", ipSet);

            var aclKey = extensions + "|" + ips;
            if (aclKey == _lastPushedAcl) return;
            _lastPushedAcl = aclKey;

            _log.Info($"[ACL] Pushing to bridge: extensions=[{extensions}] ips=[{ips}]");
            PjsipBridge.pjsip_bridge_set_invite_acl(extensions, ips);
        }
        catch (Exception ex)
        {
            _log.Error("[ACL] UpdateInviteAcl threw: " + ex.Message);
        }
    }

    /// <summary>
    /// Static and shared by every instance, keyed case-insensitively by host name and holding the
    /// lookup time with its IPv4 results. Failed lookups are cached as empty arrays for the same
    /// two minutes.
    /// </summary>
    private static readonly Dictionary<string, (DateTime Ts, string[] Ips)> _dnsCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan DnsCacheTtl = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Keeps the part before the first colon, so "pbx.local:5080" is looked up as "pbx.local", then
    /// uses a cached answer younger than DnsCacheTtl or resolves synchronously. The lock covers
    /// only cache reads and writes, not the blocking DNS call, so two threads may resolve the same
    /// host at once and the later write wins.
    /// </summary>
    private static void AddResolvedIPv4(HashSet<string> sink, string? hostRaw)
    {
        if (string.IsNullOrEmpty(hostRaw)) return;
        var host = hostRaw.Split(':')[0];
        if (string.IsNullOrEmpty(host)) return;

        string[] resolved;
        lock (_dnsCache)
        {
            if (_dnsCache.TryGetValue(host, out var cached) && DateTime.UtcNow - cached.Ts < DnsCacheTtl)
            {
                foreach (var ip in cached.Ips) sink.Add(ip);
                return;
            }
        }

        try
        {
            resolved = System.Net.Dns.GetHostAddresses(host)
                .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .Select(a => a.ToString())
                .ToArray();
        }
        catch
        {
            resolved = Array.Empty<string>();
        }

        lock (_dnsCache) _dnsCache[host] = (DateTime.UtcNow, resolved);
        foreach (var ip in resolved) sink.Add(ip);
    }

    /// <summary>
    /// Removes every bridge account, then clears the maps and statuses. UpdateInviteAcl reads
    /// settings rather than _accounts, so calling it before the map is cleared does not change what
    /// it pushes.
    /// </summary>
    public override void UnregisterAllAccounts()
    {
        if (!IsInitialized) { _log.Warning(" [SIP] UnregisterAllAccounts ignored — PJSIP not initialized"); return; }
        if (!IsNativeAvailable) return;

        foreach (var (_, pjsuaAccountId) in _accounts)
            PjsipBridge.pjsip_bridge_remove_account(pjsuaAccountId);
        UpdateInviteAcl();

        _accounts.Clear();
        AccountStatuses.Clear();
        OnPropertyChanged(nameof(AccountStatuses));
        OverallRegistrationState = "Unregistered";
    }



    /// <summary>
    /// Validates state, filters and dial-rules the destination, picks a registered account, builds
    /// a SIP URI and refuses to dial without both input and output devices. On success the bridge
    /// call id is mapped to a new GUID and a Dialing ActiveCall becomes CurrentCall; later states
    /// come from HandleCallState. Its own failures all throw SIPException.
    /// </summary>
    public override ActiveCall MakeCall(string destination, SIPAccount? account = null, CallSupervisionMode supervision = CallSupervisionMode.None, string? supervisionTarget = null)
    {
        if (!IsNativeAvailable)
            throw new SIPException("SIP not available — native DLL missing", SIPErrorType.NotInitialized);

        _log.Info("[SIPService] makeCall: destination=" + destination);
        if (!IsInitialized) throw new SIPException("Not initialized", SIPErrorType.NotInitialized);

        if (_isPausedForNetwork)
            throw new SIPException("Network recovering, please wait...", SIPErrorType.CallFailed);

        // Every character except digits, '+', '*' and '#' is dropped before the dial rules run.
        // Spaces, dashes and brackets from pasted numbers are removed here. A destination with
        // letters (a SIP URI or named extension) is only trimmed.
        var cleanNumber = destination.Any(char.IsLetter) ? destination.Trim()
            : new string(destination.Where(c => char.IsDigit(c) || c == '+' || c == '*' || c == '#').ToArray());
        // Example: "(555) 123-4567" reaches the dial rules as "5551234567"; "alice" keeps its
        // letters and is only trimmed. The original destination is still kept on the call as its
        // display text.
        var dialed = _settings.ApplyDialRules(cleanNumber);
        _log.Info($"[SIPService] After dial rules: '{destination}' → '{dialed}'");

        string accountKey;
        SIPAccount fromAccount;
        if (account != null)
        {
            accountKey = account.Id.ToString();
            fromAccount = account;
            _log.Info("[SIPService] Using specified account: " + account.Username);
            _log.Info("[Network] In force for this call: " + _effectiveNatConfig);
        }
        else
        {
            // Without an explicit account: the default account if the bridge holds it, otherwise
            // the first configured account present in _accounts. Present means added to the
            // bridge, not confirmed by the server.
            var def = _settings.DefaultAccount;
            var chosen = (def != null && _accounts.ContainsKey(def.Id.ToString()))
                ? def
                : _settings.Accounts.FirstOrDefault(a => _accounts.ContainsKey(a.Id.ToString()));
            if (chosen == null) throw new SIPException("No registered account", SIPErrorType.RegistrationFailed);
            accountKey = chosen.Id.ToString();
            fromAccount = chosen;
            _log.Info(ReferenceEquals(chosen, def)
                ? "[SIPService] Using default account: " + chosen.Username + "@" + chosen.Domain
                : "[SIPService] Default account unavailable — using first registered account: " + chosen.Username + "@" + chosen.Domain);
        }

        // An explicitly passed account that was never added to the bridge fails here.
        if (!_accounts.TryGetValue(accountKey, out var pjsuaAccountId))
            throw new SIPException("Account not registered", SIPErrorType.RegistrationFailed);

        var sipUri = dialed;
        if (!dialed.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
        {
            sipUri = fromAccount.Port != 5060
                ? $"sip:{dialed}@{fromAccount.Domain}:{fromAccount.Port}"
                : $"sip:{dialed}@{fromAccount.Domain}";
        }
        _log.Info("[SIPService] Calling SIP URI: " + sipUri);

        // Placing a call needs a real input AND output device. With none, stop
        // here, before the INVITE leaves the box, with a reason that tells the
        // user exactly what to connect.
        var inputs = InputDevices;
        var outputs = OutputDevices;
        if (inputs.Count == 0 || outputs.Count == 0)
        {
            var missing = inputs.Count == 0 && outputs.Count == 0
                ? "audio input AND output"
                : inputs.Count == 0
                    ? "microphone (audio input)"
                    : "speakers (audio output)";
            var detail = "Cannot place call: no usable " + missing + " on this PC.\n\n" +
                "Plug in / enable a working microphone and speakers (Settings → System → Sound), then try again.\n\n" +
                $"Total audio devices reported by the system: {AudioDevices.Count} (after filtering dead drivers).";
            _log.Error($"[SIPService] MakeCall aborted — no usable audio devices (input={inputs.Count} output={outputs.Count}, total={AudioDevices.Count})");
            CurrentError = detail;
            PresentNoAudioAlert(detail);
            throw new SIPException("No usable " + missing + " device", SIPErrorType.CallFailed);
        }

        // Zeroes the RTP counters before the new call so the first MOS poll does not measure
        // against the previous call's totals.
        ResetMediaWatchdogState();

        // Timed because the native make_call runs synchronously on the calling thread.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var pjCallId = PjsipBridge.pjsip_bridge_make_call(pjsuaAccountId, sipUri);
        sw.Stop();
        _log.Info($"[Perf] make_call took {sw.ElapsedMilliseconds}ms");

        // A negative id means the bridge refused the call; no ActiveCall or mapping is created in
        // that case.
        if (pjCallId >= 0)
        {
            var uuid = Guid.NewGuid().ToString();
            _callIdMap[pjCallId] = uuid;
            var call = new ActiveCall(dialed, destination, CallState.Dialing, CallDirection.Outgoing, fromAccount.Id)
            {
                Id = uuid,
                StartTime = DateTime.UtcNow,
                SupervisionMode = supervision,
                SupervisionTarget = supervisionTarget
            };
            // The call is in ActiveCalls and set as CurrentCall before the state event, the
            // outgoing hook and the API event fire, so all listeners can find it.
            ActiveCalls.Add(call); _usageStats.RecordCallInitiated(); CurrentCall = call;
            RaiseOnCallStateChanged(call);
            CommandHooks?.ExecuteHook(CallHookEvent.Outgoing, call);
            // Custom-API listeners get an event for outgoing calls too,
            // alongside the ringing and answered ones.
            PushCustomApiEvent("call_outgoing", call);
            _log.Info($"[SIPService] Call initiated, callId: {pjCallId}, UUID: {uuid}");
            return call;
        }
        else
        {
            var error = PjsipBridge.GetError();
            CurrentError = "Failed to make call: " + error;
            _log.Error("[SIPService] Failed to make call: " + error);
            throw new SIPException(error, SIPErrorType.CallFailed);
        }
    }

    /// <summary>
    /// The ringtone stops before anything else, so it stops even if answering then fails. After the
    /// bridge accepts the 200 answer, the app call turns Connected with a connect time and the
    /// timers start at once; the CONFIRMED callback later restarts them from zero.
    /// </summary>
    public override void AnswerCall(ActiveCall? call = null)
    {
        if (!IsInitialized) { _log.Warning(" [SIP] AnswerCall ignored — PJSIP not initialized"); return; }
        var callToAnswer = call ?? IncomingCall ?? throw new SIPException("No incoming call", SIPErrorType.NoActiveCall);

        Ringtone?.StopRingtone();

        var pjCallId = _callIdMap.FirstOrDefault(kvp => kvp.Value == callToAnswer.Id).Key;
        if (!_callIdMap.ContainsValue(callToAnswer.Id)) throw new SIPException("No active call", SIPErrorType.NoActiveCall);

        ResetMediaWatchdogState();
        // 200 answers the call; HandleIncomingCall uses the same native function with 486 to
        // reject.
        var result = PjsipBridge.pjsip_bridge_answer_call(pjCallId, 200);
        if (result != 0)
        {
            var error = PjsipBridge.GetError();
            throw new SIPException(error, SIPErrorType.CallFailed);
        }

        var idx = ActiveCalls.FindIndex(c => c.Id == callToAnswer.Id);
        if (idx >= 0)
        {
            ActiveCalls[idx].State = CallState.Connected;
            ActiveCalls[idx].ConnectTime = DateTime.UtcNow;
            CurrentCall = ActiveCalls[idx];
            RaiseOnCallStateChanged(ActiveCalls[idx]);
        }
        IncomingCall = null;
        StartCallTimer();
    }

    /// <summary>
    /// Records the GUID in _rejectedCallIds before hanging up, so the DISCONNECTED handler counts
    /// the call as declined rather than missed or answered elsewhere. A call with no bridge mapping
    /// only has IncomingCall cleared.
    /// </summary>
    public override void DeclineCall(ActiveCall? call = null)
    {
        if (!IsInitialized) { _log.Warning(" [SIP] DeclineCall ignored — PJSIP not initialized"); return; }
        var callToDecline = call ?? IncomingCall;
        if (callToDecline == null)
        {
            _log.Warning(" [SIP] declineCall: no call to decline");
            throw new SIPException("No call to decline", SIPErrorType.NoActiveCall);
        }

        _log.Info("[SIP] Declining call: " + callToDecline.Id);
        _rejectedCallIds.Add(callToDecline.Id);
        Ringtone?.StopRingtone();

        var pjCallId = _callIdMap.FirstOrDefault(kvp => kvp.Value == callToDecline.Id).Key;
        if (_callIdMap.ContainsValue(callToDecline.Id))
        {
            PjsipBridge.pjsip_bridge_hangup_call(pjCallId);
            _log.Info($"[SIP] Sent hangup for pjCallId={pjCallId}");
        }

        if (IncomingCall?.Id == callToDecline.Id) IncomingCall = null;
    }

    /// <summary>
    /// Picks the explicit call, then CurrentCall, then IncomingCall. A mapped call is removed later
    /// by HandleCallState on DISCONNECTED; a call with no mapping makes every mapped bridge call
    /// hang up and clears both the map and ActiveCalls on the spot.
    /// </summary>
    public override void Hangup(ActiveCall? call = null)
    {
        if (!IsInitialized) { _log.Warning(" [SIP] Hangup ignored — PJSIP not initialized"); return; }

        var callToHangup = call ?? CurrentCall ?? IncomingCall;
        if (callToHangup == null)
        {
            _log.Warning(" [SIP] hangup: no call to hangup");
            throw new SIPException("No call to hangup", SIPErrorType.NoActiveCall);
        }

        _log.Info($"[SIP] Hanging up call: {callToHangup.Id} state={callToHangup.State}");
        Ringtone?.StopRingtone();

        var pjCallId = _callIdMap.FirstOrDefault(kvp => kvp.Value == callToHangup.Id).Key;
        if (_callIdMap.ContainsValue(callToHangup.Id))
        {
            PjsipBridge.pjsip_bridge_hangup_call(pjCallId);
            _log.Info($"[SIP] Sent hangup for pjCallId={pjCallId}");
        }
        else
        {
            _log.Warning(" [SIP] No pjCallId found for call " + callToHangup.Id + ", trying all...");
            foreach (var (id, _) in _callIdMap)
                PjsipBridge.pjsip_bridge_hangup_call(id);
            _callIdMap.Clear();
            ActiveCalls.Clear();
        }

        if (IncomingCall?.Id == callToHangup.Id) IncomingCall = null;
    }

    /// <summary>
    /// Marshals itself onto the UI thread when the dispatcher is alive. If that fails, or no
    /// dispatcher exists, only the ringtone stops. On the UI thread every call is hung up with
    /// errors ignored, then calls, map, current and incoming call and timers are cleared without
    /// waiting for disconnect callbacks.
    /// </summary>
    public override void HangupAll()
    {
        if (!IsInitialized) { _log.Warning(" [SIP] HangupAll ignored — PJSIP not initialized"); return; }
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess() && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
        {
            try
            {
                dispatcher.Invoke(HangupAll);
                return;
            }
            catch (Exception ex)
            {
                _log.Warning(" [SIP] HangupAll could not be marshaled to the UI thread: " + ex.Message);
            }
        }

        if (dispatcher is null || !dispatcher.CheckAccess())
        {
            // No thread PJSIP knows is available: only stop the ringtone and
            // leave PJSIP and the call state alone. The OS reclaims the process
            // at exit regardless; a hard abort during cleanup is worse.
            Ringtone?.StopRingtone();
            _log.Warning(" [SIP] HangupAll skipped — no registered thread available for PJSIP");
            return;
        }

        Ringtone?.StopRingtone();

        // Iterates over a copy because Hangup can clear ActiveCalls mid-loop when a call has no
        // mapping.
        foreach (var call in ActiveCalls.ToList())
        {
            try { Hangup(call); } catch { }
        }

        ActiveCalls.Clear();
        _callIdMap.Clear();
        CurrentCall = null;
        IncomingCall = null;
        StopCallTimer();
    }

    /// <summary>
    /// The app call changes only after the bridge returns 0. Both State and IsHeld are set;
    /// PollMosScore reads IsHeld to pause the freeze watchdog while no RTP is expected.
    /// </summary>
    public override void Hold(ActiveCall? call = null)
    {
        if (!IsInitialized) { _log.Warning(" [SIP] Hold ignored — PJSIP not initialized"); return; }
        var callToHold = call ?? CurrentCall ?? throw new SIPException("No active call", SIPErrorType.NoActiveCall);

        var pjCallId = _callIdMap.FirstOrDefault(kvp => kvp.Value == callToHold.Id).Key;
        if (!_callIdMap.ContainsValue(callToHold.Id)) throw new SIPException("No active call", SIPErrorType.NoActiveCall);

        var res = PjsipBridge.pjsip_bridge_hold_call(pjCallId);
        if (res != 0)
        {
            var error = PjsipBridge.GetError();
            // No state change: the app must not report a hold the bridge refused.
            throw new SIPException("Could not put the call on hold: " + error, SIPErrorType.CallFailed);
        }

        var idx = ActiveCalls.FindIndex(c => c.Id == callToHold.Id);
        if (idx >= 0)
        {
            ActiveCalls[idx].State = CallState.Held;
            ActiveCalls[idx].IsHeld = true;
            if (CurrentCall?.Id == callToHold.Id) CurrentCall = ActiveCalls[idx];
            RaiseOnCallStateChanged(ActiveCalls[idx]);
        }
    }

    /// <summary>
    /// Mirror of Hold: after a 0 result the call returns to Connected with IsHeld false, which
    /// re-enables the freeze watchdog in PollMosScore.
    /// </summary>
    public override void Resume(ActiveCall? call = null)
    {
        if (!IsInitialized) { _log.Warning(" [SIP] Resume ignored — PJSIP not initialized"); return; }
        var callToResume = call ?? CurrentCall ?? throw new SIPException("No active call", SIPErrorType.NoActiveCall);

        var pjCallId = _callIdMap.FirstOrDefault(kvp => kvp.Value == callToResume.Id).Key;
        if (!_callIdMap.ContainsValue(callToResume.Id)) throw new SIPException("No active call", SIPErrorType.NoActiveCall);

        var res = PjsipBridge.pjsip_bridge_resume_call(pjCallId);
        if (res != 0)
        {
            var error = PjsipBridge.GetError();
            // Same shape as Hold: a failed resume leaves the call drawn as held.
            throw new SIPException("Could not take the call off hold: " + error, SIPErrorType.CallFailed);
        }

        var idx = ActiveCalls.FindIndex(c => c.Id == callToResume.Id);
        if (idx >= 0)
        {
            ActiveCalls[idx].State = CallState.Connected;
            ActiveCalls[idx].IsHeld = false;
            if (CurrentCall?.Id == callToResume.Id) CurrentCall = ActiveCalls[idx];
            RaiseOnCallStateChanged(ActiveCalls[idx]);
        }
    }

    /// <summary>
    /// The managed flag flips first and its new value is passed down; no call id is passed, so mute
    /// applies to the bridge as a whole rather than to one call.
    /// </summary>
    public override void ToggleMute()
    {
        if (!IsInitialized) { _log.Warning(" [SIP] ToggleMute ignored — PJSIP not initialized"); return; }
        IsMuted = !IsMuted;
        PjsipBridge.pjsip_bridge_set_mute(IsMuted);
    }

    /// <summary>
    /// Always targets CurrentCall, and the digit string is passed as given. DtmfMethod SipInfo uses
    /// the INFO path; any other value uses pjsip_bridge_send_dtmf.
    /// </summary>
    public override void SendDTMF(string digit)
    {
        if (!IsInitialized) { _log.Warning(" [SIP] SendDTMF ignored — PJSIP not initialized"); return; }
        if (CurrentCall == null) throw new SIPException("No active call", SIPErrorType.NoActiveCall);

        var pjCallId = _callIdMap.FirstOrDefault(kvp => kvp.Value == CurrentCall.Id).Key;
        if (!_callIdMap.ContainsValue(CurrentCall.Id)) throw new SIPException("No active call", SIPErrorType.NoActiveCall);

        if (DtmfMethod == DTMFMethod.SipInfo)
        {
            PjsipBridge.pjsip_bridge_send_dtmf_info(pjCallId, digit);
            _log.Info("DTMF (SIP INFO): " + digit);
        }
        else
        {
            PjsipBridge.pjsip_bridge_send_dtmf(pjCallId, digit);
            _log.Info("DTMF (RFC2833): " + digit);
        }
    }

    public override void BlindTransfer(string number, ActiveCall? call = null)
    {
        if (!IsInitialized) throw new SIPException("SIP not initialized", SIPErrorType.NotInitialized);
        var source = call ?? CurrentCall ?? throw new SIPException("No active call", SIPErrorType.NoActiveCall);

        var pjCallId = _callIdMap.FirstOrDefault(kvp => kvp.Value == source.Id).Key;
        if (!_callIdMap.ContainsValue(source.Id)) throw new SIPException("No active call", SIPErrorType.NoActiveCall);

        var fromAccount = _settings.Accounts.FirstOrDefault(a => a.Id == source.AccountId)
                          ?? _settings.DefaultAccount
                          ?? _settings.Accounts.FirstOrDefault()
                          ?? throw new SIPException("No SIP account available to route the transfer", SIPErrorType.TransferFailed);
        var destUri = number.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) ? number : $"sip:{number}@{fromAccount.Domain}";
        var result = PjsipBridge.pjsip_bridge_blind_transfer(pjCallId, destUri);
        if (result != 0)
        {
            var error = PjsipBridge.GetError();
            throw new SIPException(error, SIPErrorType.TransferFailed);
        }
        _log.Info("Blind transfer to: " + number);
    }

    /// <summary>
    /// Both calls must be mapped to bridge ids; they are passed to the bridge in the order source,
    /// then otherCall.
    /// </summary>
    public override void AttendedTransfer(ActiveCall otherCall, ActiveCall? call = null)
    {
        if (!IsInitialized) throw new SIPException("SIP not initialized", SIPErrorType.NotInitialized);
        var source = call ?? CurrentCall ?? throw new SIPException("No active call", SIPErrorType.NoActiveCall);

        var pjCallId1 = _callIdMap.FirstOrDefault(kvp => kvp.Value == source.Id).Key;
        var pjCallId2 = _callIdMap.FirstOrDefault(kvp => kvp.Value == otherCall.Id).Key;

        if (!_callIdMap.ContainsValue(source.Id) || !_callIdMap.ContainsValue(otherCall.Id))
            throw new SIPException("Both calls must be active", SIPErrorType.TransferFailed);

        var result = PjsipBridge.pjsip_bridge_attended_transfer(pjCallId1, pjCallId2);
        if (result != 0)
        {
            var error = PjsipBridge.GetError();
            throw new SIPException(error, SIPErrorType.TransferFailed);
        }
        _log.Info($"Attended transfer: call {pjCallId1} → call {pjCallId2}");
    }

    /// <summary>
    /// True while any recording of the call is unfinished; a call with no entry, or only finished
    /// ones, is not recording.
    /// </summary>
    public override bool IsRecordingCall(string callId)
    {
        if (_callRecordings.TryGetValue(callId, out var list))
            return list.Any(r => !r.IsFinished);
        return false;
    }

    /// <summary>
    /// Lists finished recordings only. MarkRecordingsFinished drops entries whose file was missing,
    /// so every path listed existed when the recorder was closed.
    /// </summary>
    public override IReadOnlyList<string> SavedRecordings(string callId)
    {
        return _callRecordings.TryGetValue(callId, out var list)
            ? list.Where(r => r.IsFinished).Select(r => r.Path).ToList()
            : [];
    }

    /// <summary>
    /// Checks, in order, the engine, the licence, an active mapped call, and an already running
    /// recording, which returns quietly. It then makes sure the folder exists, builds the file
    /// name, converts the path to one the recorder can open and starts the bridge recorder. The
    /// entry is stored with the managed path, not the engine path, so the UI shows the real folder.
    /// </summary>
    public override void StartRecording(string callId)
    {
        if (!IsInitialized)
            throw new SIPException("SIP engine not initialized", SIPErrorType.NotInitialized);

        if (!_featureGate.CanUseRecording)
        {
            _log.Warning("[Recording] Blocked — call recording is not included in this licence");
            throw new SIPException("Call recording is not included in your licence",
                SIPErrorType.CallFailed);
        }

        var call = ActiveCalls.FirstOrDefault(c => c.Id == callId);
        if (call == null || !_callIdMap.ContainsValue(callId))
        {
            _log.Warning("[Recording] StartRecording — call " + callId + " is not active");
            throw new SIPException("No active call", SIPErrorType.NoActiveCall);
        }
        if (IsRecordingCall(callId)) return;

        var pjCallId = _callIdMap.First(kvp => kvp.Value == callId).Key;

        var dir = RecordingsDirectory;
        try { Directory.CreateDirectory(dir); }
        catch (Exception ex)
        {
            // An unwritable destination throws from here rather than failing
            // inside PJSIP, which would surface as a misleading native error.
            _log.Error($"[Recording] Cannot create the recordings folder {dir}: {ex.Message}");
            throw new SIPException(
                "Cannot create the recordings folder " + dir + ": " + ex.Message, SIPErrorType.CallFailed);
        }

        var filename = RecordingFilename(call, DateTime.Now);
        var path = Path.Combine(dir, filename);
        var enginePath = PathForEngine(dir, filename);

        _log.Info($"[Recording] Starting: pj_call_id={pjCallId} → {path}" +
                  (enginePath != path ? $" (engine path {enginePath})" : ""));

        var result = PjsipBridge.pjsip_bridge_start_recording(pjCallId, enginePath);
        if (result != 0)
        {
            var error = PjsipBridge.GetError();
            _log.Error($"[Recording] pjsip_bridge_start_recording returned {result}: {error}");
            throw new SIPException(
                "Recording failed: " + error, SIPErrorType.CallFailed);
        }

        if (!_callRecordings.TryGetValue(callId, out var recordings))
            _callRecordings[callId] = recordings = new List<CallRecording>();
        recordings.Add(new CallRecording(path, false));
        RaiseRecordingsChanged(callId);
    }

    /// <summary>
    /// Recordings are marked finished before the bridge result is checked, so even a failed stop
    /// leaves no entry shown as running and the UI is notified; the error is thrown afterwards.
    /// </summary>
    public override void StopRecording(string callId)
    {
        if (!IsRecordingCall(callId)) return;
        if (!_callIdMap.ContainsValue(callId)) throw new SIPException("No active call", SIPErrorType.NoActiveCall);

        var pjCallId = _callIdMap.First(kvp => kvp.Value == callId).Key;
        var result = PjsipBridge.pjsip_bridge_stop_recording(pjCallId);
        MarkRecordingsFinished(callId);

        if (result != 0)
        {
            var error = PjsipBridge.GetError();
            _log.Error($"[Recording] pjsip_bridge_stop_recording returned {result}: {error}");
            throw new SIPException("Recording failed: " + error, SIPErrorType.CallFailed);
        }
    }

    /// <summary>
    /// Mark every still-running recording of the call as finished, dropping any
    /// whose file is missing, and notify the UI once at the end.
    /// </summary>
    private void MarkRecordingsFinished(string callId)
    {
        if (!_callRecordings.TryGetValue(callId, out var list)) return;
        // Returns without a notification when nothing is running, as happens when a call whose
        // recording was already stopped later disconnects.
        if (list.All(r => r.IsFinished)) return;

        // A new list replaces the old one, with each finished entry produced by a with-expression
        // rather than changed in place.
        var updated = new List<CallRecording>();
        foreach (var r in list)
        {
            if (r.IsFinished)
            {
                updated.Add(r);
                continue;
            }
            // An unfinished entry whose file is not on disk is dropped entirely, so it shows
            // neither as running nor as saved.
            if (!File.Exists(r.Path))
            {
                _log.Error($"[Recording] {r.Path} is missing after the recorder closed");
                continue;
            }
            _log.Info($"[Recording] Saved: {r.Path}");
            updated.Add(r with { IsFinished = true });
        }
        _callRecordings[callId] = updated;
        RaiseRecordingsChanged(callId);
    }

    /// <summary>
    /// The recorder cannot open a path with non-ASCII letters, so it would
    /// create the file and then not write to it. Use the short 8.3 name for
    /// the DIRECTORY only when the full path is not plain ASCII.
    /// </summary>
    private static string PathForEngine(string directory, string filename)
    {
        var direct = Path.Combine(directory, filename);
        // A path made only of ASCII characters goes to the recorder unchanged.
        if (direct.All(char.IsAscii)) return direct;

        var shortPath = new System.Text.StringBuilder(1024);
        // The call returns 0 on failure and the required length when the buffer is too small,
        // which is at or above its capacity; only a result strictly inside the 1024-character
        // buffer is used.
        var n = GetShortPathNameW(directory, shortPath, (uint)shortPath.Capacity);
        var shortDir = n > 0 && n < (uint)shortPath.Capacity ? shortPath.ToString() : null;
        // Only the directory is shortened; the file name is appended as is.
        if (shortDir is { Length: > 0 } && shortDir.All(char.IsAscii))
            return Path.Combine(shortDir, filename);

        // With 8.3 creation disabled on the volume there IS no ASCII form of
        // the folder. Failing here puts the refusal in the log instead of
        // leaving an empty folder and a "recording" message.
        throw new SIPException(
            "Recording failed: the folder " + directory +
            " has letters the recorder cannot use on this disk. Choose a folder " +
            "without diacritics in Settings → General → Recording location.",
            SIPErrorType.CallFailed);
    }

    /// <summary>
    /// Unicode variant of the Windows short-path API; the code here looks only at the returned
    /// length.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetShortPathNameW(string longPath, System.Text.StringBuilder shortPath, uint bufferLength);

    /// <summary>
    /// Needs a running bridge. Each extension already known is unsubscribed first, so
    /// re-subscribing replaces rather than duplicates. Every subscription uses the first configured
    /// account the bridge holds; a success resets its status to Unknown, and one property-change
    /// notification goes out after the loop.
    /// </summary>
    public override void SubscribeBLF(IEnumerable<BLFEntry> entries)
    {
        if (!IsNativeAvailable) return;
        if (!IsInitialized) { _log.Warning(" [BLF] Cannot subscribe — not initialized"); return; }
        if (PjsipBridge.pjsip_bridge_is_running() == 0) { _log.Warning(" [BLF] Cannot subscribe — PJSIP not running"); return; }

        var entryList = entries.ToList();
        _log.Info($"[BLF] Subscribing to {entryList.Count} entries");

        if (entryList.Count == 0)
        {
            _log.Warning(" [BLF] No entries to subscribe to");
            return;
        }

        foreach (var entry in entryList)
        {
            if (_blfSubscriptions.ContainsKey(entry.Extension))
            {
                PjsipBridge.pjsip_bridge_unsubscribe_blf(entry.Extension);
                _blfSubscriptions.Remove(entry.Extension);
            }

            _log.Info("[BLF] Processing entry: " + entry.Extension);

            var account = _settings.Accounts.FirstOrDefault(a => _accounts.ContainsKey(a.Id.ToString()));
            if (account != null)
            {
                if (_accounts.TryGetValue(account.Id.ToString(), out var pjsuaAccountId))
                {
                    _log.Info($"[BLF] Using account {account.Username} (pjAccountId={pjsuaAccountId})");

                    // A non-negative buddy id means the bridge accepted the subscription; the
                    // actual state arrives later through HandleBLFState.
                    var buddyId = PjsipBridge.pjsip_bridge_subscribe_blf(pjsuaAccountId, entry.Extension);
                    if (buddyId >= 0)
                    {
                        _blfSubscriptions[entry.Extension] = account.Id.ToString();
                        // Start from Unknown until the first notification for the
                        // new subscription arrives.
                        BlfStatuses[entry.Extension] = BLFStatus.Unknown;
                        _log.Info($"BLF subscription for {entry.Extension} (buddy_id={buddyId})");
                    }
                    else
                    {
                        _log.Error($"BLF subscription failed for {entry.Extension} (result={buddyId})");
                    }
                    continue;
                }
            }
            // Reached when no configured account is held by the bridge; the entry is skipped and
            // the loop goes on.
            _log.Warning(" [BLF] No registered account found for subscription");
        }
        OnPropertyChanged(nameof(BlfStatuses));
    }

    /// <summary>
    /// Asks the bridge to refresh all existing subscriptions; does nothing while paused for sleep
    /// or network loss, or before init.
    /// </summary>
    public void RefreshBLF()
    {
        if (_blfPaused) { _log.Info(" [BLF] Refresh skipped — paused for sleep/network"); return; }
        if (!IsInitialized) { _log.Warning(" [BLF] Refresh skipped — not initialized"); return; }
        _log.Info("Refreshing BLF subscriptions...");
        PjsipBridge.pjsip_bridge_refresh_blf();
    }

    /// <summary>
    /// Reads the status straight from the bridge rather than from BlfStatuses, with no init check;
    /// codes outside 1–4 map to Unknown.
    /// </summary>
    public override BLFStatus GetBLFStatus(string extension)
    {
        var status = PjsipBridge.pjsip_bridge_get_blf_status(extension);
        return status switch
        {
            1 => BLFStatus.Available,
            2 => BLFStatus.Busy,
            3 => BLFStatus.Ringing,
            4 => BLFStatus.Offline,
            _ => BLFStatus.Unknown
        };
    }

    /// <summary>
    /// Removes one extension from the bridge, the owner map and the status table; an extension
    /// never subscribed still gets the native call and a notification.
    /// </summary>
    public override void UnsubscribeBLF(string extension)
    {
        PjsipBridge.pjsip_bridge_unsubscribe_blf(extension);
        _blfSubscriptions.Remove(extension);
        BlfStatuses.Remove(extension);
        OnPropertyChanged(nameof(BlfStatuses));
    }

    /// <summary>
    /// Unsubscribes one extension at a time from a copy of the keys, unlike PauseForNetworkLoss,
    /// which uses the bridge's bulk call.
    /// </summary>
    public void UnsubscribeAllBLF()
    {
        foreach (var ext in _blfSubscriptions.Keys.ToList())
            PjsipBridge.pjsip_bridge_unsubscribe_blf(ext);
        _blfSubscriptions.Clear();
        BlfStatuses.Clear();
        OnPropertyChanged(nameof(BlfStatuses));
    }

    /// <summary>
    /// True if either pause flag is set; recovery and reinitialisation clear both together.
    /// </summary>
    public bool IsBLFPaused() => _blfPaused || _isPausedForNetwork;

    /// <summary>
    /// Sets both pause flags, which make MakeCall throw and RefreshBLF skip until recovery.
    /// Accounts and calls are left untouched.
    /// </summary>
    public override void PauseForNetworkLoss()
    {
        if (!IsNativeAvailable) return;
        _blfPaused = true;
        _isPausedForNetwork = true;
        // Remove every BLF buddy so the server drops us from its watcher list
        // instead of keeping stale subscriptions across the network change.
        PjsipBridge.pjsip_bridge_unsubscribe_all_blf();
        _blfSubscriptions.Clear();
        BlfStatuses.Clear();
        OnPropertyChanged(nameof(BlfStatuses));
        _log.Info(" [SIP] All operations paused + BLF buddies removed (sleep/network loss)");
    }

    /// <summary>
    /// Steps run in order: rebind transports, mark accounts Progress, re-register up to the licence
    /// cap, wait up to 12 s for any account to report Ok, force hold/resume on mapped calls, clear
    /// the pause flags, then re-subscribe BLF within its cap. If the bridge is not running the
    /// whole sequence is replaced by ReinitializePJSIPAsync. Every path that returns normally
    /// clears both pause flags.
    /// </summary>
    public override async Task HandleNetworkRecoveryAsync()
    {
        if (!_isPausedForNetwork && !_blfPaused)
            _log.Warning(" [SIP] handleNetworkRecovery called but not paused, running anyway");

        if (!IsInitialized)
        {
            _log.Warning(" [SIP] handleNetworkRecovery: not initialized");
            _isPausedForNetwork = false;
            _blfPaused = false;
            return;
        }

        _log.Info("[SIP] Starting network recovery...");

        // Pre-check: PJSIP must still be in the running state
        if (PjsipBridge.pjsip_bridge_is_running() == 0)
        {
            _log.Error("[SIP] PJSIP not in running state, attempting reinit...");
            await ReinitializePJSIPAsync();
            return;
        }

        // Let PJSIP restart its transports on the new address and queue
        // re-INVITEs for established calls before anything else is touched.
        // On failure the plain re-register and forced hold/resume below still run.
        int rebindResult;
        try
        {
            // Task.Run moves the blocking native call off the calling thread; an exception is
            // treated like a failure code and the fallback path runs.
            rebindResult = await Task.Run(() => PjsipBridge.pjsip_bridge_handle_ip_change());
        }
        catch (Exception ex)
        {
            _log.Error("[SIP] handle_ip_change threw: " + ex.GetType().Name + ": " + ex.Message);
            rebindResult = -1;
        }
        if (rebindResult == 0)
        {
            _log.Info("[SIP] handle_ip_change OK — transports restarted, re-INVITEs queued by PJSIP");
        }
        else
        {
            _log.Warning(" [SIP] handle_ip_change failed — falling back to plain re-register + forced hold/resume");
        }

        // Reset statuses
        foreach (var key in _accounts.Keys.ToList())
            if (Guid.TryParse(key, out var uuid))
                AccountStatuses[uuid] = new AccountStatus(uuid, RegistrationState.Progress, null, null);
        // Statuses now all read Progress, so the wait loop below only sees Ok after a fresh
        // registration callback.
        OnPropertyChanged(nameof(AccountStatuses));

        // Re-register accounts (capped by feature gate). refresh_registration
        // re-validates the already-bound transport instead of removing and
        // re-adding the account, which would tear down its dialogs.
        var maxAcc = _featureGate.MaxSipAccounts;
        var registered = 0;
        // Iterates over a copy because entries are removed inside the loop. Valid accounts within
        // the cap are refreshed in place, valid ones beyond it are removed from the bridge, and
        // invalid ones are dropped from the map and re-added through RegisterAccount if still
        // enabled. Example: with a cap of 2 and three valid accounts, the one visited third is
        // removed.
        foreach (var (key, pjsuaId) in _accounts.ToList())
        {
            if (PjsipBridge.pjsip_bridge_is_account_valid(pjsuaId) != 0)
            {
                if (registered < maxAcc)
                {
                    PjsipBridge.pjsip_bridge_refresh_registration(pjsuaId);
                    registered++;
                    _log.Info($"[SIP] Re-registering account {pjsuaId}");
                }
                else
                {
                    _log.Warning($" [SIP] Account {pjsuaId} skipped — license limit ({maxAcc})");
                    PjsipBridge.pjsip_bridge_remove_account(pjsuaId);
                    _accounts.Remove(key);
                }
            }
            else
            {
                _log.Warning($" [SIP] Account {pjsuaId} is invalid, will re-add");
                _accounts.Remove(key);
                if (registered < maxAcc && Guid.TryParse(key, out var uuid))
                {
                    var acc = _settings.Accounts.FirstOrDefault(a => a.Id == uuid && a.Enabled);
                    if (acc != null)
                    {
                        // RegisterAccount adds the account under a new bridge id and writes a
                        // fresh map entry; exceptions are swallowed so one account cannot stop
                        // recovery.
                        try { RegisterAccount(acc); registered++; }
                        catch { }
                    }
                }
            }
        }

        // Wait up to 12 s for a registration before going on: BLF subscriptions
        // sent while the account is still registering get rejected.
        var registrationConfirmed = false;
        // 48 steps of 250 ms give the 12-second limit; the loop ends at the first account in Ok
        // state, whichever account that is. The awaits let queued registration callbacks run in
        // between.
        for (int waitStep = 0; waitStep < 48; waitStep++)
        {
            if (AccountStatuses.Values.Any(s => s.State == RegistrationState.Ok))
            {
                registrationConfirmed = true;
                break;
            }
            await Task.Delay(250);
        }

        if (registrationConfirmed)
            _log.Info("[SIP] Registration confirmed — proceeding with BLF re-subscribe");
        else
            _log.Warning(" [SIP] Registration not confirmed within 12s — deferring BLF (C gate retries once registered)");

        // Force a real re-INVITE with an SDP offer on every established call:
        // re-registering alone does not refresh the call's media path. hold and
        // resume produce two re-INVITEs (sendonly, then sendrecv), so the server
        // refreshes its binding and remote RTP path.
        var activeCallIds = _callIdMap.Keys.ToList();
        // Every mapped bridge call id is included, snapshotted before the awaits. The gate is
        // awaited without a timeout here, so recovery waits for a watchdog renegotiation in
        // progress, whereas the watchdog gives up at once if recovery holds it.
        if (registrationConfirmed && activeCallIds.Count > 0)
        {
            await _reinviteGate.WaitAsync();
            try
            {
                _log.Info($"[SIP] Forcing re-INVITE on {activeCallIds.Count} active call(s) via hold+resume");
                foreach (var id in activeCallIds)
                {
                    try
                    {
                        PjsipBridge.pjsip_bridge_hold_call(id);
                        await Task.Delay(800);  // big enough for both re-INVITEs to fully negotiate
                        PjsipBridge.pjsip_bridge_resume_call(id);
                        _log.Info($"[SIP] Re-INVITE forced on call id={id}");
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"[SIP] Forced re-INVITE failed on call id={id}: {ex.Message}");
                    }
                }
            }
            finally
            {
                _reinviteGate.Release();
            }
        }
        else if (!registrationConfirmed)
        {
            _log.Warning(" [SIP] Skipping forced re-INVITE — registration not confirmed (transport may be dead)");
        }

        // Pause flags clear only now, after re-registration and re-INVITEs, so MakeCall keeps
        // refusing new calls until this point.
        _isPausedForNetwork = false;
        _blfPaused = false;

        // Re-subscribe BLF limited to the plan's BLF cap; a network change
        // drops the subscription state on the server side.
        var maxBlf = _featureGate.MaxBLF;
        var allBlf = _settings.BlfEntries;
        // MaxBLF of -1 means no cap and 0 means none at all; any other value takes that many
        // entries in settings order. Example: a cap of 10 with 25 entries subscribes the first 10.
        var allowedBlf = maxBlf == -1 ? allBlf : maxBlf == 0 ? Enumerable.Empty<BLFEntry>() : allBlf.Take(maxBlf);
        var blfList = allowedBlf.ToList();
        if (blfList.Count > 0)
        {
            _log.Info($"[SIP] Re-subscribing BLF ({blfList.Count} of {allBlf.Count} entries)");
            SubscribeBLF(blfList);
            // RefreshBLF runs a second after subscribing; _blfPaused is already false, so it is
            // not skipped.
            await Task.Delay(1000);
            RefreshBLF();
        }

        _log.Info("[SIP] Network recovery complete");
    }

    /// <summary>
    /// Drops every managed mapping, subscription and call before shutting the bridge down, since
    /// the ids they hold refer to the old stack. Initialize then runs again, enabled accounts up to
    /// the licence cap are re-added, and after a pause the flags clear and BLF is re-subscribed
    /// within its cap. Any failure still clears the pause flags.
    /// </summary>
    private async Task ReinitializePJSIPAsync()
    {
        _log.Info("[SIP] Full PJSIP reinitialization...");
        _accounts.Clear();
        _callIdMap.Clear();
        _blfSubscriptions.Clear();
        BlfStatuses.Clear();
        ActiveCalls.Clear();
        CurrentCall = null;
        IncomingCall = null;
        StopCallTimer();

        PjsipBridge.pjsip_bridge_shutdown();
        // Without clearing the flag, Initialize below would return at once.
        IsInitialized = false;

        await Task.Delay(500);

        try
        {
            Initialize();

            var maxAcc = _featureGate.MaxSipAccounts;
            // Take applies the cap in settings order.
            var toRegister = _settings.Accounts.Where(a => a.Enabled).Take(maxAcc);
            foreach (var acc in toRegister)
            {
                try { RegisterAccount(acc); }
                catch { }
            }

            // The pause before BLF reuses AnsweredElsewhereGraceMs; unlike the recovery path, no
            // registration is confirmed before subscribing.
            await Task.Delay(AnsweredElsewhereGraceMs);

            _isPausedForNetwork = false;
            _blfPaused = false;

            var maxBlf = _featureGate.MaxBLF;
            var allBlf = _settings.BlfEntries;
            var allowedBlf = maxBlf == -1 ? allBlf : maxBlf == 0 ? Enumerable.Empty<BLFEntry>() : allBlf.Take(maxBlf);
            SubscribeBLF(allowedBlf.ToList());

            _log.Info("[SIP] Full reinitialization complete");
        }
        catch (Exception ex)
        {
            _log.Error("[SIP] Reinitialization failed: " + ex.Message);
            _isPausedForNetwork = false;
            _blfPaused = false;
        }
    }

    /// <summary>
    /// Appends the optional extension to the feature code and dials the result as a normal number,
    /// so it uses the default account and passes through the digit filter and dial rules in
    /// MakeCall. Example: code *9 with extension 101 dials *9101.
    /// </summary>
    public ActiveCall? ExecuteFeatureCode(string code, string? extension = null)
    {
        var dialString = extension != null ? code + extension : code;
        return MakeCall(dialString);
    }

    /// <summary>
    /// The listen, whisper, barge and pickup helpers differ only in which configured code they
    /// pass; PickupCall dials its code alone.
    /// </summary>
    public ActiveCall? ListenToExtension(string ext, FeatureCodes featureCodes)
        => ExecuteFeatureCode(featureCodes.Listen, ext);

    public ActiveCall? WhisperToExtension(string ext, FeatureCodes featureCodes)
        => ExecuteFeatureCode(featureCodes.Whisper, ext);

    public ActiveCall? BargeToExtension(string ext, FeatureCodes featureCodes)
        => ExecuteFeatureCode(featureCodes.Barge, ext);

    public ActiveCall? PickupCall(FeatureCodes featureCodes)
        => ExecuteFeatureCode(featureCodes.Pickup);

    public ActiveCall? PickupExtension(string ext, FeatureCodes featureCodes)
        => ExecuteFeatureCode(featureCodes.PickupExtension, ext);

    /// <summary>
    /// Re-enumerates devices under the device lock and replaces AudioDevices with the filtered
    /// list; returns true only when enumeration ran. force bypasses the self-refresh latch. A
    /// skipped or failed refresh keeps the previous list.
    /// </summary>
    public override bool RefreshAudioDevices(bool force = false)
    {
        if (!IsNativeAvailable) return false;
        if (!IsInitialized) return false;

        // Skip, once, the refresh that our own SetAudioDevices call triggers.
        if (!force && _expectSelfTriggeredRefresh)
        {
            _expectSelfTriggeredRefresh = false;
            _log.Info("[Audio] Refresh skipped — echo of our own device set, latch consumed");
            return false;
        }

        lock (_audioDeviceLock)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Native re-scan first; an exception returns false before any list is built, and the
            // finally logs the elapsed time either way.
            try { PjsipBridge.pjsip_bridge_refresh_audio_devices(); }
            catch (Exception ex)
            {
                _log.Error("[Audio] pjsip_bridge_refresh_audio_devices threw: " + ex.Message);
                return false;
            }
            finally
            {
                sw.Stop();
                _log.Info($"[Perf] audio refresh took {sw.ElapsedMilliseconds}ms");
            }

            var allDevices = new List<AudioDevice>();
            int count;
            try { count = PjsipBridge.pjsip_bridge_get_audio_device_count(); }
            catch (Exception ex)
            {
                _log.Error("[Audio] get_audio_device_count threw: " + ex.Message);
                return false;
            }

            _log.Info($"[Audio] Enumerating {count} PJSIP audio devices:");
            // Device ids are the indexes 0..count-1 that SetAudioDevices later takes; a device
            // whose query throws is left out without stopping the loop.
            for (int id = 0; id < count; id++)
            {
                try
                {
                    var name = PjsipBridge.GetAudioDeviceName(id);
                    // Input and output channel counts of the device.
                    var recCh = PjsipBridge.pjsip_bridge_get_audio_device_input_count(id);
                    var playCh = PjsipBridge.pjsip_bridge_get_audio_device_output_count(id);

                    _log.Info($"   [{id}] {name} (in:{recCh} out:{playCh})");
                    allDevices.Add(new AudioDevice(id, name, recCh, playCh));
                }
                catch (Exception ex)
                {
                    _log.Error($"[Audio] Skipping device {id} — info query threw: {ex.Message}");
                }
            }

            // Filter dead Windows audio devices — entries with 0 in + 0 out
            // come from stale driver enumeration and cannot open a sound stream.
            var filtered = allDevices.Where(d => d.InputChannels > 0 || d.OutputChannels > 0).ToList();
            // Example: five devices where one reports 0 inputs and 0 outputs leave four, and the
            // dropped one is named in the warning.
            var droppedCount = allDevices.Count - filtered.Count;
            if (droppedCount > 0)
            {
                var dropped = string.Join(", ", allDevices.Where(d => d.InputChannels == 0 && d.OutputChannels == 0).Select(d => $"[{d.Id}] {d.Name}"));
                _log.Warning($"[Audio] Filtered out {droppedCount} dead device(s) (0 in + 0 out): {dropped}");
            }

            AudioDevices = filtered;

            _log.Info("[Audio] Input devices: " + string.Join(", ", InputDevices.Select(d => $"[{d.Id}] {d.Name}")));
            _log.Info("[Audio] Output devices: " + string.Join(", ", OutputDevices.Select(d => $"[{d.Id}] {d.Name}")));
        }

        return true;
    }

    /// <summary>
    /// Clamps negative ids to 0, refuses while any call exists, then under the device lock arms the
    /// latch and calls the bridge. On every path the latch stays armed until the next non-forced
    /// refresh consumes it.
    /// </summary>
    public override void SetAudioDevices(int input, int output)
    {
        if (!IsNativeAvailable) return;
        // Negative selections mean "let PJSIP choose", but still require devices to exist.
        if (input < 0) input = 0;
        if (output < 0) output = 0;

        // Refuse to switch devices while a call is in progress — it would drop the call.
        // The selection is already saved in settings and will apply once the call ends.
        if (ActiveCalls.Any())
        {
            _log.Warning("[Audio] SetAudioDevices skipped — active call in progress, devices will be applied when call ends");
            return;
        }

        lock (_audioDeviceLock)
        {
            // Setting devices makes PJSIP report a device change; the latch lets
            // RefreshAudioDevices skip that echo once.
            _expectSelfTriggeredRefresh = true;
            _log.Info($"[Audio] Setting devices — input:{input}, output:{output}");
            _log.Info("[Audio] Available input devices:");
            foreach (var d in InputDevices)
                _log.Info($"   [{d.Id}] {d.Name}");
            _log.Info("[Audio] Available output devices:");
            foreach (var d in OutputDevices)
                _log.Info($"   [{d.Id}] {d.Name}");
            _log.Info($"[Audio] → calling pjsip_bridge_set_audio_devices({input}, {output})");
            int result;
            try
            {
                result = PjsipBridge.pjsip_bridge_set_audio_devices(input, output);
            }
            catch (Exception ex)
            {
                _log.Error("[Audio] ← pjsip_bridge_set_audio_devices THREW: " + ex.GetType().Name + ": " + ex.Message);
                return;
            }
            _log.Info($"[Audio] ← pjsip_bridge_set_audio_devices returned {result}");

            // Names are looked up by id in the current AudioDevices; an id that was filtered out,
            // or not present, leaves the previous name in place.
            if (result == 0)
            {
                var inputDevice = AudioDevices.FirstOrDefault(d => d.Id == input);
                if (inputDevice != null)
                {
                    SelectedInputDevice = inputDevice.Name;
                    _log.Info("[Audio] Input now: " + inputDevice.Name);
                }
                var outputDevice = AudioDevices.FirstOrDefault(d => d.Id == output);
                if (outputDevice != null)
                {
                    SelectedOutputDevice = outputDevice.Name;
                    _log.Info("[Audio] Output now: " + outputDevice.Name);
                }
            }
            else if (result == -2)
            {
                _log.Error("[Audio] CRITICAL: pjsua_set_snd_dev2 crashed (caught by SEH) — using PJSIP defaults");
            }
            else
            {
                var error = PjsipBridge.GetError();
                _log.Error("[Audio] Failed to set devices: " + error);
            }
        }
    }

    /// <summary>
    /// The volume goes to the bridge unvalidated; PollSignalLevel reads the saved settings volumes
    /// separately to scale the meters.
    /// </summary>
    public override void SetInputVolume(int volume)
    {
        if (!IsNativeAvailable) return;
        PjsipBridge.pjsip_bridge_set_input_volume(volume);
    }

    public override void SetOutputVolume(int volume)
    {
        if (!IsNativeAvailable) return;
        PjsipBridge.pjsip_bridge_set_output_volume(volume);
    }

    public override void SetEchoCancellation(bool on)
    {
        if (!IsNativeAvailable) return;
        PjsipBridge.pjsip_bridge_set_echo_cancellation(on ? 1 : 0);
    }

    // MARK: - Codecs

    public override List<string> AvailableCodecs()
    {
        // Returns an empty list before init; codec ids are read by index from the bridge and empty
        // ids are skipped.
        var list = new List<string>();
        if (!IsInitialized) return list;
        var count = PjsipBridge.pjsip_bridge_get_codec_count();
        for (int i = 0; i < count; i++)
        {
            var id = PjsipBridge.GetCodecId(i);
            if (!string.IsNullOrEmpty(id)) list.Add(id);
        }
        return list;
    }

    /// <summary>
    /// Matching is case-insensitive by prefix in either direction, and a codec takes its first
    /// match in the preferred list. Example: preferred [PCMU, PCMA] gives a codec id beginning with
    /// "pcmu" priority 254, one beginning with "pcma" 253, every other codec 0; the floor of 1
    /// applies only from index 253 on. A null or empty list sets every codec to 0.
    /// </summary>
    public override void ApplyCodecPriorities(List<string>? preferred)
    {
        if (!IsInitialized) return;
        var available = AvailableCodecs();
        if (available.Count == 0) return;

        preferred ??= new List<string>();

        // Every codec gets set: ones not in the preferred list go to 0 (disabled),
        // ones at index i get priority 254 - i, never below 1.
        foreach (var codec in available)
        {
            var lower = codec.ToLowerInvariant();
            var idx = preferred.FindIndex(p =>
            {
                var pLower = p.ToLowerInvariant();
                return lower.StartsWith(pLower) || pLower.StartsWith(lower);
            });
            var priority = idx >= 0 ? Math.Max(1, 254 - idx) : 0;
            PjsipBridge.pjsip_bridge_set_codec_priority(codec, priority);
        }
        // The log repeats the preferred list as given, not which codecs actually matched.
        _log.Info("[Codecs] Applied priorities — enabled order: " + string.Join(", ", preferred));
    }

    // MARK: - PJSIP event handlers

    private void HandleRegistrationState(int accountId, int code, string reason)
    {
        // Reverse lookup of the bridge account id; an unknown id gives a null key and no GUID, so
        // only the overall state text changes.
        var key = _accounts.FirstOrDefault(kvp => kvp.Value == accountId).Key;
        var uuid = key != null && Guid.TryParse(key, out var g) ? g : (Guid?)null;

        var cleanedReason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();

        // 200 marks the account Ok and clears CurrentError; 401 and 407 are auth failures; 0 means
        // still registering; any other code of 400 or more is a failure shown as "code reason".
        // Codes 1–399 other than 200 change nothing but still raise the notification. Example: 403
        // with reason "Forbidden" shows "403 Forbidden". OverallRegistrationState reflects the
        // latest event from any account.
        switch (code)
        {
            case 200:
                OverallRegistrationState = "Registered";
                CurrentError = null;
                if (uuid is Guid g3)
                    AccountStatuses[g3] = new AccountStatus(g3, RegistrationState.Ok, null, null);
                var acc = uuid is Guid g4 ? _settings.Accounts.FirstOrDefault(a => a.Id == g4) : null;
                _log.Info(acc != null
                    ? $"Registered successfully — {acc.Username}@{acc.Domain}:{acc.Port} transport={acc.Transport.ToString().ToUpperInvariant()}"
                    : "Registered successfully");
                break;
            case 401:
            case 407:
                OverallRegistrationState = "Auth Failed";
                if (uuid is Guid g2)
                    AccountStatuses[g2] = new AccountStatus(g2, RegistrationState.Failed, cleanedReason != null ? "Auth failed: " + cleanedReason : "Auth failed (check username/password)", null);
                _log.Error($"Registration auth failed: {code} {reason}");
                break;
            case 0:
                OverallRegistrationState = "Registering...";
                if (uuid is Guid g6)
                    AccountStatuses[g6] = new AccountStatus(g6, RegistrationState.Progress, null, null);
                break;
            default:
                if (code >= 400)
                {
                    OverallRegistrationState = "Failed";
                    var displayReason = cleanedReason != null ? $"{code} {cleanedReason}" : $"Error {code}";
                    if (uuid is Guid g5)
                        AccountStatuses[g5] = new AccountStatus(g5, RegistrationState.Failed, displayReason, null);
                    _log.Error("Registration failed: " + displayReason);
                }
                break;
        }
        OnPropertyChanged(nameof(AccountStatuses));
    }

    /// <summary>
    /// RegisterAccount replaces any mapped bridge account, so this re-adds every enabled account;
    /// no licence cap is applied, and disabled accounts already mapped are left alone.
    /// </summary>
    public override void ReregisterAllAccounts()
    {
        if (!IsNativeAvailable)
        {
            _log.Warning(" [SIP] Reregister skipped — native unavailable");
            return;
        }
        var accounts = _settings.Accounts.Where(a => a.Enabled).ToList();
        _log.Info($" [SIP] Reregister requested — {accounts.Count} enabled account(s)");
        foreach (var acc in accounts)
        {
            try { RegisterAccount(acc); }
            catch (Exception ex) { _log.Error(" [SIP] Reregister failed for " + acc.DisplayName + ": " + ex.Message); }
        }
    }

    private void HandleCallState(int callId, int state, string stateText, int lastStatus, string lastReason)
    {
        // Example: state 6 with lastStatus 0 appends the no-response tag; lastStatus 486 appends "
        // sip=486" followed by the reason text.
        var causeTag = lastStatus > 0 ? $" sip={lastStatus} {lastReason}" :
                       state == 6 ? " sip=none (no response — INVITE timed out)" : "";
        _log.Info($"[CallState] callId={callId} state={state} ({stateText}){causeTag}");

        // Calls never mapped, such as ones hung up in HandleIncomingCall for a pending forced
        // update, are only logged.
        if (!_callIdMap.TryGetValue(callId, out var ourCallId))
        {
            _log.Warning($" [CallState] No mapping for callId {callId}");
            return;
        }

        var idx = ActiveCalls.FindIndex(c => c.Id == ourCallId);
        // A mapped id whose app call is already gone, for example after HangupAll cleared the
        // list, is ignored.
        if (idx < 0) return;

        // A state without a case leaves State unchanged but still raises the notifications after
        // the switch.
        switch (state)
        {
            case 1: // CALLING
                ActiveCalls[idx].State = CallState.Dialing;
                break;
            case 2: // INCOMING
                ActiveCalls[idx].State = CallState.Incoming;
                break;
            case 3: // EARLY
            case 4: // CONNECTING
                ActiveCalls[idx].State = CallState.Ringing;
                break;
            case 5: // CONFIRMED
                // StartCallTimer restarts CallDuration from 0 even when AnswerCall already started
                // the timers.
                ActiveCalls[idx].State = CallState.Connected;
                ActiveCalls[idx].ConnectTime = DateTime.UtcNow;
                StartCallTimer();
                Ringtone?.StopRingtone();
                CommandHooks?.ExecuteHook(CallHookEvent.Answered, ActiveCalls[idx]);
                PushCustomApiEvent("call_answered", ActiveCalls[idx]);
                break;
            case 6: // DISCONNECTED
                ActiveCalls[idx].State = CallState.Ended;
                // Whole seconds since connect, 0 for a call that never connected; passed to the
                // Ended hook.
                var duration = ActiveCalls[idx].ConnectTime.HasValue
                    ? (int)(DateTime.UtcNow - ActiveCalls[idx].ConnectTime.Value).TotalSeconds : 0;
                CommandHooks?.ExecuteHook(CallHookEvent.Ended, ActiveCalls[idx], duration);
                var wasConnected = ActiveCalls[idx].ConnectTime != null;
                var wasRejected = _rejectedCallIds.Contains(ActiveCalls[idx].Id);
                _rejectedCallIds.Remove(ActiveCalls[idx].Id);
                // Any recording still marked running is finished here, so its entry is kept or
                // dropped according to whether its file exists.
                MarkRecordingsFinished(ourCallId);
                Ringtone?.StopRingtone();
                var ended = ActiveCalls[idx];

                // Talk time measured from the moment the call connected.
                var talkSeconds = ended.ConnectTime.HasValue
                    ? (DateTime.UtcNow - ended.ConnectTime.Value).TotalSeconds : 0;

                // One-line media summary of the call from the last stream-stat snapshot.
                if (_haveStreamStat)
                {
                    var s = _lastStreamStat;
                    // Loss here is cumulative over the call, RxLoss over RxPkt plus RxLoss.
                    // Example: 980 received and 20 lost give 2.0%.
                    var framesTotal = s.RxPkt + s.RxLoss;
                    var lossPct = framesTotal > 0 ? s.RxLoss * 100.0 / framesTotal : 0;
                    _log.Info($"[Media] call ended codec={(string.IsNullOrEmpty(_callCodec) ? "?" : _callCodec)} " +
                              $"rx jitter avg/max={s.RxJitterAvgMs}/{s.RxJitterMaxMs} ms loss={lossPct:F1}% " +
                              $"discard={s.RxDiscard} pkts={s.RxPkt} dur={(int)talkSeconds}s " +
                              $"engine=pjsip");

                    // MosScore still holds the last poll's value here because StopCallTimer has
                    // not run yet; a score of 0 records no quality stats.
                    if (MosScore > 0)
                        _usageStats.RecordCallQuality(MosScore, s.RxJitterAvgMs, lossPct);
                }
                // Cleared so the next call reuses neither this snapshot nor this codec name.
                _haveStreamStat = false;
                _callCodec = "";

                // Popup call info and the cached PBX / CRM data, gathered here so
                // FinalizeEndedCall (which may also run after the grace delay below)
                // works off plain fields.
                CallInfo? popupCallInfo = null;
                AMICallInfo? ucmCachedCall = null;
                Dictionary<string, Models.IntegrationData>? crmDataCache = null;
                AppStateService? appState = null;
                try
                {
                    // An exception in any lookup leaves that value and the ones after it null and
                    // is logged; ending the call goes on.
                    popupCallInfo = App.GetService<FloatingCallWindowManager>()?.GetPopupCallInfo(ourCallId);
                    appState = App.GetService<AppStateService>();
                    if (appState != null)
                    {
                        ucmCachedCall = appState.GetCachedCallInfo(ended.RemoteAddress);
                        crmDataCache = appState.GetCachedCRMData(ended.RemoteAddress);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("[SIPService] PBX/CRM info lookup failed: " + ex.Message);
                }

                // An incoming call that never connected and was not declined here
                // may have been answered on another handset. The SIP cause decides
                // first; the flag set by the PBX connection is the fallback.
                var wasNeverAnswered = !wasConnected
                    && !wasRejected
                    && ended.Direction == CallDirection.Incoming;
                // The SIP reason text is checked first; the PBX flag is consumed only for incoming
                // calls that never connected and were not declined.
                bool answeredElsewhere = AppStateService.IsAnsweredElsewhereCause(lastReason);
                if (!answeredElsewhere && wasNeverAnswered && appState != null)
                    answeredElsewhere = appState.ConsumeAnsweredElsewhere(ended.RemoteAddress);

                var endContext = new EndedCallContext(ended, ourCallId, talkSeconds, wasConnected,
                    wasRejected, popupCallInfo, ucmCachedCall, crmDataCache);

                // When the PBX announces calls answered elsewhere, its notice can
                // arrive just after the call ends here, so wait briefly for it
                // before deciding. Other servers never wait.
                if (!answeredElsewhere && wasNeverAnswered && appState != null && appState.ExpectsPbxCallEndFrames)
                {
                    // Copied into a local for the closure. After the grace delay the flag is
                    // consumed on the UI thread and only then is the call finalised.
                    var appStateForGrace = appState;

                    // The continuation does not run on the UI thread by itself, so RunOnUI brings
                    // the finalisation back there.
                    Task.Delay(AnsweredElsewhereGraceMs).ContinueWith(_ =>
                    {
                        RunOnUI(() =>
                        {
                            var elsewhere = appStateForGrace.ConsumeAnsweredElsewhere(endContext.Call.RemoteAddress);
                            FinalizeEndedCall(endContext, elsewhere);
                        });
                    });
                }
                else
                {
                    FinalizeEndedCall(endContext, answeredElsewhere);
                }

                // The ended call stays in ActiveCalls, in Ended state, for one more second; its
                // map entry goes at the same time, after which late callbacks for this id are
                // logged as unmapped.
                Task.Delay(1000).ContinueWith(_ => RunOnUI(() =>
                {
                    ActiveCalls.RemoveAll(c => c.Id == ourCallId);
                    _callIdMap.Remove(callId);
                    // A second call may still be active; make it the current one
                    // instead of pointing at the call just removed.
                    if (CurrentCall?.Id == ourCallId)
                        CurrentCall = ActiveCalls.FirstOrDefault();
                    // Timers stop only when no call is left, so a remaining call keeps its
                    // duration counter and MOS polling.
                    if (ActiveCalls.Count == 0) StopCallTimer();
                    OnPropertyChanged(nameof(ActiveCalls));
                }));
                break;
        }

        // idx is still valid because removal is deferred; this points CurrentCall at the updated
        // entry.
        if (CurrentCall?.Id == ourCallId)
            CurrentCall = ActiveCalls.ElementAtOrDefault(idx);

        RaiseOnCallStateChanged(ActiveCalls[idx]);
        OnPropertyChanged(nameof(ActiveCalls));
    }

    private void HandleIncomingCall(int callId, int accId, string callerUri, string callerName, string paiUri = "", string paiName = "", string diversionUri = "")
    {
        // Order matters: the pending-update check hangs up before any mapping exists, while the
        // call id is mapped before the DND and blocked-number checks, so their 486 rejections come
        // back through HandleCallState, which ignores them because no ActiveCall was added. Only
        // accepted calls are added, become IncomingCall and fire events, ringtone and hooks, each
        // guarded so one failing listener does not stop the rest.
        _log.Info($"[SIPService] Raw incoming: acc={accId} uri='{callerUri}' name='{callerName}' pai='{paiUri}' paiName='{paiName}' diversion='{diversionUri}'");

        // Reject incoming calls when a forced update/downgrade is in progress only — NOT for mandatory
        // (soft) updates, which only close the app at its natural idle moment and must not block calls.
        if (RejectNewCalls)
        {
            _log.Info("[SIPService] Rejecting incoming call — forced update/downgrade pending");
            PjsipBridge.pjsip_bridge_hangup_call(callId);
            return;
        }

        // The P-Asserted-Identity number, when present and parseable, replaces the From number;
        // its name replaces the From name unless empty or unknown.
        var callerNumber = ParseSIPUri(callerUri);
        var cleanName = CleanCallerInfo(callerName);

        // P-Asserted-Identity carries the original caller on TRANSFERRED calls —
        // without it the caller shows as the transferring extension.
        if (!string.IsNullOrEmpty(paiUri))
        {
            var paiNumber = ParseSIPUri(paiUri);
            if (!string.IsNullOrEmpty(paiNumber))
            {
                _log.Info($"[SIPService] PAI override: '{callerNumber}' → '{paiNumber}'");
                callerNumber = paiNumber;
            }
            var paiClean = CleanCallerInfo(paiName);
            if (!string.IsNullOrEmpty(paiClean) && paiClean != "Unknown" && paiClean != "<unknown>")
                cleanName = paiClean;
        }

        _log.Info($"[SIPService] Parsed: number='{callerNumber}' name='{cleanName}'");

        var uuid = Guid.NewGuid().ToString();
        _callIdMap[callId] = uuid;

        // Always returns a GUID: an unknown bridge account id falls back to the default account.
        var accountGuid = ResolveAccountGuid(accId);

        // DND is checked per receiving account; 486 goes out through answer_call as the final
        // response.
        var matchingAccount = _settings.Accounts.FirstOrDefault(a => a.Id == accountGuid && _settings.IsDNDEnabled(a));
        if (matchingAccount != null)
        {
            _log.Info($"[SIPService] DND active on '{matchingAccount.DisplayName}' — rejecting call from {callerNumber} with 486 Busy Here");
            PjsipBridge.pjsip_bridge_answer_call(callId, 486);
            return;
        }

        if (_settings.IsNumberBlocked(callerNumber))
        {
            _log.Info($"[SIPService] Blocked number — rejecting call from {callerNumber}");
            PjsipBridge.pjsip_bridge_answer_call(callId, 486);
            return;
        }

        // Example: a name of "<Unknown>" or "UNKNOWN" shows the caller number instead; any other
        // non-empty name is shown as is.
        var resolvedCallerId = (string.IsNullOrEmpty(cleanName) || cleanName == "Unknown" || cleanName == "<unknown>" ||
                                cleanName.Equals("unknown", StringComparison.OrdinalIgnoreCase) ||
                                cleanName.Equals("<unknown>", StringComparison.OrdinalIgnoreCase))
            ? callerNumber
            : cleanName;

        var incomingCall = new ActiveCall(callerNumber, resolvedCallerId, CallState.Incoming, CallDirection.Incoming, accountGuid)
        {
            Id = uuid,
            StartTime = DateTime.UtcNow
        };
        // Raw PAI and Diversion headers are stored on the call; the diversion number is only
        // logged here.
        if (!string.IsNullOrEmpty(paiUri))
        {
            incomingCall.PaiUri = paiUri;
            incomingCall.PaiName = paiName;
        }
        if (!string.IsNullOrEmpty(diversionUri))
        {
            incomingCall.DiversionUri = diversionUri;
            var divNumber = ParseSIPUri(diversionUri);
            if (!string.IsNullOrEmpty(divNumber))
                _log.Info("[SIPService] Call redirected from: " + divNumber);
        }

        ActiveCalls.Add(incomingCall);
        IncomingCall = incomingCall;
        _usageStats.RecordCallReceived();

        var sw = System.Diagnostics.Stopwatch.StartNew();

        // Enrich the call from cached data before OnIncomingCall, so its
        // subscribers already see the enriched caller.
        try
        {
            App.GetService<AppStateService>()?.EnrichCallFromCachedWS(incomingCall);
        }
        catch (Exception ex)
        {
            _log.Error("[SIPService] EnrichCallFromCachedWS failed: " + ex.Message);
        }

        _log.Debug("[SIPService] HandleIncomingCall: firing OnIncomingCall");
        try { RaiseOnIncomingCall(incomingCall); }
        catch (Exception ex) { _log.Error("[SIPService] OnIncomingCall subscriber threw: " + ex.Message); }
        _log.Debug($"[SIPService] HandleIncomingCall: OnIncomingCall done [{sw.ElapsedMilliseconds}ms]");

        try { RaiseOnCallStateChanged(incomingCall); }
        catch (Exception ex) { _log.Error("[SIPService] OnCallStateChanged subscriber threw: " + ex.Message); }
        _log.Debug($"[SIPService] HandleIncomingCall: OnCallStateChanged done [{sw.ElapsedMilliseconds}ms]");

        _log.Debug("[SIPService] HandleIncomingCall: starting ringtone");
        try { Ringtone?.PlayRingtone(); }
        catch (Exception ex) { _log.Error("[SIPService] Ringtone play failed: " + ex.Message); }
        _log.Debug($"[SIPService] HandleIncomingCall: ringtone dispatched [{sw.ElapsedMilliseconds}ms]");

        try { CommandHooks?.ExecuteHook(CallHookEvent.Incoming, incomingCall); }
        catch (Exception ex) { _log.Error("[SIPService] Command hook (incoming) failed: " + ex.Message); }
        _log.Debug($"[SIPService] HandleIncomingCall: command hook done [{sw.ElapsedMilliseconds}ms]");

        PushCustomApiEvent("call_ringing", incomingCall);

        _log.Debug($"[SIPService] HandleIncomingCall: COMPLETE [{sw.ElapsedMilliseconds}ms total] — {callerNumber}");
        _log.Info("Incoming call from " + callerNumber);
        OnPropertyChanged(nameof(ActiveCalls));
    }

    private void HandleBLFState(string extensionUri, int state)
    {
        _log.Info($"[BLF] Callback received: uri={extensionUri} state={state}");

        // extensionUri is usually the SUBSCRIBE URI ("sip:533@pbx.example");
        // keep only the user part between "sip:" and "@" as the lookup key.
        var cleanUri = extensionUri;
        // Example: "<sip:201@host>" becomes "201". A value without "sip:" is kept whole, even if
        // it contains '@'.
        var sipIdx = extensionUri.IndexOf("sip:", StringComparison.OrdinalIgnoreCase);
        if (sipIdx >= 0)
        {
            cleanUri = extensionUri.Substring(sipIdx + 4);
            var atIdx = cleanUri.IndexOf('@');
            if (atIdx >= 0) cleanUri = cleanUri.Substring(0, atIdx);
        }

        var status = state switch
        {
            1 => BLFStatus.Available,
            2 => BLFStatus.Busy,
            3 => BLFStatus.Ringing,
            4 => BLFStatus.Offline,
            _ => BLFStatus.Unknown
        };

        var dot = status switch
        {
            BLFStatus.Available => "✅",
            BLFStatus.Busy => "🟡",
            BLFStatus.Ringing => "🟠",
            BLFStatus.Offline => "🔴",
            _ => "⚪"
        };
        _log.Info($"{dot} [BLF] {cleanUri} -> {status}");

        // GetValueOrDefault gives the enum default for an unseen extension, so a first
        // notification counts as a change unless it equals that default.
        var previous = BlfStatuses.GetValueOrDefault(cleanUri);
        BlfStatuses[cleanUri] = status;
        if (previous != status)
        {
            _log.Info($"[BLF] Status changed: {cleanUri} {previous} -> {status}");
            OnPropertyChanged(nameof(BlfStatuses));
        }
        // The per-extension event fires on every callback, even with no change; only the
        // collection notification is limited to changes.
        RaiseOnBLFStateChanged(cleanUri, status);
    }

    private void StartCallTimer()
    {
        // Stopping first means a second call, as CONFIRMED makes after AnswerCall, restarts the
        // count rather than running two timers.
        StopCallTimer();
        CallDuration = 0;
        _callTimer = new System.Timers.Timer(1000);
        // System.Timers callbacks arrive on pool threads; RunOnUI moves the count and MOS poll
        // onto the UI thread, where the call state is changed.
        _callTimer.Elapsed += (_, _) => RunOnUI(() =>
        {
            CallDuration += 1;
            PollMosScore();
        });
        _callTimer.AutoReset = true;
        _callTimer.Start();

        // 1000 / 14 ≈ 71.4 ms per level poll; polls are queued at Background priority so they
        // yield to more urgent UI work.
        _vuTimer = new System.Timers.Timer(1000 / VuTimerHz);
        _vuTimer.Elapsed += (_, _) => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(PollSignalLevel));
        _vuTimer.AutoReset = true;
        _vuTimer.Start();
    }

    private void StopCallTimer()
    {
        // Also zeroes duration, meters and MOS, so nothing stale is shown between calls.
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

    /// <summary>Poll the signal levels for the VU meters: hw_rx is what reaches
    /// the playback device (speaker), hw_tx what the capture device delivers
    /// (microphone).</summary>
    private void PollSignalLevel()
    {
        if (!IsInitialized || !IsNativeAvailable)
        {
            MicLevel = 0;
            SpeakerLevel = 0;
            return;
        }
        try
        {
            // A non-zero return or any exception drops both meters to 0.
            var rc = PjsipBridge.pjsip_bridge_get_signal_level(
                0, out var hwRxLevel, out var hwTxLevel);
            if (rc != 0)
            {
                MicLevel = 0;
                SpeakerLevel = 0;
                return;
            }
            // Scale each reading by the gain of its volume slider.
            var spkGain = VuVolumeToGain(_settings.AudioSettings.OutputVolume);
            var micGain = VuVolumeToGain(_settings.AudioSettings.InputVolume);
            // Example: a raw level of 64 with gain 1.0 gives 0.251, shown as sqrt 0.50; with gain
            // 4.0 it gives 1.004, clamped to 1.0 so the bar is full.
            var spkAmplified = hwRxLevel / 255.0 * spkGain;
            var micAmplified = hwTxLevel / 255.0 * micGain;
            // sqrt() spreads the 0..1 level onto the bar's perceptual scale;
            // values are clamped to 1.0 first so a high gain cannot pin the meter.
            var spkTarget = Math.Min(Math.Sqrt(Math.Min(spkAmplified, 1.0)), 1.0);
            var micTarget = Math.Min(Math.Sqrt(Math.Min(micAmplified, 1.0)), 1.0);
            // Hold the peak for a fraction of a second with a fast decay, so the
            // meter does not collapse to zero on the next poll.
            SpeakerLevel = Math.Max(spkTarget, SpeakerLevel * VuDecayFactor);
            // Example: a level of 0.8 followed by silence shows 0.8 × 0.756 ≈ 0.60 on the next
            // poll, then about 0.46, instead of dropping straight to 0.
            MicLevel = Math.Max(micTarget, MicLevel * VuDecayFactor);
        }
        catch
        {
            MicLevel = 0;
            SpeakerLevel = 0;
        }
    }

    // MARK: - Media freeze watchdog

    private int _mediaFrozenPollCount;
    /// <summary>
    /// Counted in MOS polls, one per second while the call timer runs; recovery fires on exactly
    /// the 30th consecutive empty poll and not again until the count resets.
    /// </summary>
    private const int MediaFrozenThreshold = 30; // ~30s of zero RTP on an active Confirmed call

    /// <summary>
    /// Set true once the watchdog has detected an RTP freeze on the active call
    /// and issued a recovery re-INVITE.
    /// </summary>
    public bool MediaFrozenDetected { get; private set; }

    /// <summary>Clear RTP packet-counter history + freeze flag. Called from
    /// MakeCall/AnswerCall so a fresh call never inherits a stale counter
    /// from the previous one.</summary>
    public void ResetMediaWatchdogState()
    {
        _prevRxPkt = 0;
        _prevRxLoss = 0;
        _mediaFrozenPollCount = 0;
        MediaFrozenDetected = false;
    }

    private void PollMosScore()
    {
        // Runs each second on the UI thread, for CurrentCall only. One stream-stat read feeds the
        // end-of-call snapshot, the freeze watchdog and the MOS estimate; a failed read or any
        // exception sets MosScore to 0.
        if (!IsInitialized || !IsNativeAvailable || CurrentCall == null)
        {
            MosScore = 0;
            return;
        }

        var entry = _callIdMap.FirstOrDefault(kvp => kvp.Value == CurrentCall.Id);
        if (!_callIdMap.ContainsValue(CurrentCall.Id))
        {
            MosScore = 0;
            return;
        }

        try
        {
            // entry.Key is the bridge call id found above.
            var statResult = PjsipBridge.pjsip_bridge_get_stream_stat(entry.Key, out var stat);
            if (statResult != 0)
            {
                MosScore = 0;
                return;
            }

            _lastStreamStat = stat;
            _haveStreamStat = true;

            if (string.IsNullOrEmpty(_callCodec))
            {
                // Fetched on the first good poll of a call; a throw leaves it empty so the next
                // poll tries again.
                try { _callCodec = PjsipBridge.GetCallCodec(entry.Key); } catch { }
            }

            // Per-second loss delta for the packet-loss term in the adaptive
            // E-model (instantaneous loss, separate from the cumulative counter).
            var lossDelta = stat.RxLoss - _prevRxLoss;
            // Example: a previous 1000 received and 5 lost against now 1050 and 6 give rxPktDelta
            // 50 and lossDelta 1, so lossPercent below is 2.0%.
            var rxPktDelta = stat.RxPkt - _prevRxPkt;
            _prevRxPkt = stat.RxPkt;
            _prevRxLoss = stat.RxLoss;

            // On hold no RTP is expected, so the watchdog resets and no MOS is computed; MosScore
            // keeps its previous value.
            if (CurrentCall.IsHeld)
            {
                _mediaFrozenPollCount = 0;
                MediaFrozenDetected = false;
                return;
            }

            // Each second without new packets counts toward the threshold; any new packet resets
            // it below.
            if (rxPktDelta == 0)
            {
                _mediaFrozenPollCount++;
                if (_mediaFrozenPollCount == MediaFrozenThreshold)
                {
                    MediaFrozenDetected = true;
                    _log?.Warning($"[MediaWatchdog] RTP freeze detected on call id={CurrentCall.Id} — rx stuck at {stat.RxPkt} for ~{MediaFrozenThreshold}s. Issuing hold+resume to renegotiate media.");
                    // Recovery is skipped if one ran within the last 120 seconds or a network
                    // pause is active, yet the freeze is still flagged and logged. As this check
                    // runs only at the threshold, a skipped recovery is not retried until RTP
                    // flows again and the count restarts.
                    if ((DateTime.UtcNow - _lastMediaRecoveryAt).TotalSeconds > 120 && !_isPausedForNetwork)
                    {
                        _lastMediaRecoveryAt = DateTime.UtcNow;
                        var pjId = entry.Key; // entry.Key is pj call_id, not CSharp Call.Id (GUID)
                        var dispatcher = System.Windows.Application.Current?.Dispatcher;
                        // Without a WPF dispatcher no recovery is queued.
                        if (dispatcher == null) return;
                        // WaitAsync(0) tries the gate without waiting, so if network recovery
                        // holds it the watchdog gives up instead of running a second hold/resume
                        // on the same call.
                        _ = dispatcher.BeginInvoke(new Action(async () =>
                        {
                            // The gate is released only in the finally below, so an
                            // unexpected exception cannot leave it taken forever.
                            if (!await _reinviteGate.WaitAsync(0))
                            {
                                _log?.Info("[MediaWatchdog] re-INVITE skipped — another renegotiation in progress");
                                return;
                            }
                            try
                            {
                                PjsipBridge.pjsip_bridge_hold_call(pjId);
                                // One second between hold and resume, against 800 ms in network
                                // recovery.
                                await Task.Delay(1000);
                                PjsipBridge.pjsip_bridge_resume_call(pjId);
                            }
                            catch (Exception ex)
                            {
                                _log?.Error($"[MediaWatchdog] recovery failed: {ex.Message}");
                            }
                            finally
                            {
                                _reinviteGate.Release();
                            }
                        }));
                    }
                }
            }
            else
            {
                if (_mediaFrozenPollCount > 0 && MediaFrozenDetected)
                    _log?.Info($"[MediaWatchdog] RTP flow recovered after {_mediaFrozenPollCount}s");
                _mediaFrozenPollCount = 0;
                MediaFrozenDetected = false;
            }

            // With no new packets there is no loss ratio to compute, so MosScore keeps its last
            // value during a freeze.
            if (rxPktDelta <= 0) return;

            var lossPercent = (double)lossDelta / rxPktDelta * 100.0;
            var jitterMs = stat.RxJitterMs;
            var rtt = stat.RttMs;

            // Adaptive E-model (ITU-T G.107 subset): delay impairment from half
            // the RTT plus jitter, equipment impairment from the per-second loss.
            const double Ro = 94.2;
            // Example: rtt 40 ms and jitter 10 ms give oneWayDelay = 20 + 10 = 30, so the delay impairment
            // is 0.024 × 30 = 0.72 and r = 93.48. With no loss, MOS = 1 + 3.27 + 0.14 ≈ 4.4.
            var oneWayDelay = (rtt / 2.0) + jitterMs;
            // Above 177.3 ms one way the impairment grows faster: at 200 ms it is 0.024 × 200 +
            // 0.11 × 22.7 = 4.8 + 2.5 = 7.3.
            var delayImpairment = oneWayDelay > 177.3 ? (0.024 * oneWayDelay) + (0.11 * (oneWayDelay - 177.3)) : 0.024 * oneWayDelay;
            var r = Ro - delayImpairment;

            // Zero with no loss, otherwise at least 7. Example: 1% loss gives 7 + 30 × ln(16) /
            // ln(16) = 37, so r falls from 93.48 to about 56.5.
            var equipmentImpairment = lossPercent > 0 ? 7.0 + (30.0 * Math.Log(1.0 + 15.0 * lossPercent) / Math.Log(16)) : 0;
            r -= equipmentImpairment;
            // Clamped to 0..100 before the MOS mapping.
            r = Math.Max(0, Math.Min(100, r));

            double mos;
            if (r < 6.5) mos = 1.0;
            else if (r > 100) mos = 4.5;
            else mos = 1.0 + 0.035 * r + (r * (r - 60.0) * (100.0 - r) * 7.0e-6);

            // Rounded to one decimal; the 1% loss example above ends at 1 + 1.98 − 0.06 ≈ 2.9.
            MosScore = Math.Round(mos, 1);
        }
        catch
        {
            MosScore = 0;
        }
    }
}
