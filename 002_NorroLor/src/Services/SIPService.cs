using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Timers;
using IOPath = System.IO.Path;
using NorroLor.Models;
using NorroLor.Native;
using Threading = System.Threading.Tasks;
namespace NorroLor.Services;

public class SIPService : NorroLor.Helpers.ObservableObject
{
    public RingtoneService? Ringtone { get; set; }

    private readonly LogService _log;
    private readonly SettingsService _settings;
    private readonly FeatureGateService _featureGate;
    private readonly UsageStatsService _usageStats;

    private bool _isInitialized;
    public bool IsInitialized
    {
        get => _isInitialized;
        private set => SetProperty(ref _isInitialized, value);
    }

    private string _overallRegistrationState = "Unregistered";
    public string OverallRegistrationState
    {
        get => _overallRegistrationState;
        private set => SetProperty(ref _overallRegistrationState, value);
    }

    // True if pjsip_bridge.dll was found at startup. When false, all native P/Invoke
    // calls would throw DllNotFoundException, so methods short-circuit to no-ops.
    // App can keep running without SIP.
    public bool IsNativeAvailable { get; private set; } = true;

    private List<ActiveCall> _activeCalls = [];
    public List<ActiveCall> ActiveCalls
    {
        get => _activeCalls;
        private set => SetProperty(ref _activeCalls, value);
    }

    private ActiveCall? _currentCall;
    public ActiveCall? CurrentCall
    {
        get => _currentCall;
        private set => SetProperty(ref _currentCall, value);
    }

    public event Action<ActiveCall>? OnIncomingCall;
    public event Action<ActiveCall>? OnCallStateChanged;
    public event Action<string, BLFStatus>? OnBLFStateChanged;

    private ActiveCall? _incomingCall;
    public ActiveCall? IncomingCall
    {
        get => _incomingCall;
        private set => SetProperty(ref _incomingCall, value);
    }

    private bool _isMuted;
    public bool IsMuted
    {
        get => _isMuted;
        private set => SetProperty(ref _isMuted, value);
    }

    // When true, all incoming calls are hung up immediately while a forced
    // update/downgrade is pending.
    public bool RejectNewCalls
    {
        get => _rejectNewCalls;
        set => SetProperty(ref _rejectNewCalls, value);
    }

    private string? _currentError;
    public string? CurrentError
    {
        get => _currentError;
        private set => SetProperty(ref _currentError, value);
    }

    private List<AudioDevice> _audioDevices = [];
    public List<AudioDevice> AudioDevices
    {
        get => _audioDevices;
        private set => SetProperty(ref _audioDevices, value);
    }

    private string _selectedInputDevice = "";
    public string SelectedInputDevice
    {
        get => _selectedInputDevice;
        private set => SetProperty(ref _selectedInputDevice, value);
    }

    private string _selectedOutputDevice = "";
    public string SelectedOutputDevice
    {
        get => _selectedOutputDevice;
        private set => SetProperty(ref _selectedOutputDevice, value);
    }

    private double _callDuration;
    public double CallDuration
    {
        get => _callDuration;
        private set => SetProperty(ref _callDuration, value);
    }

    // Audio level meters (0.0 ... 1.0). Polled from pjsip while a call
    // is up; reset to 0 when no call is active. Drives the VU bars on the dial pad.
    private double _micLevel;
    public double MicLevel
    {
        get => _micLevel;
        private set => SetProperty(ref _micLevel, value);
    }

    private double _speakerLevel;
    public double SpeakerLevel
    {
        get => _speakerLevel;
        private set => SetProperty(ref _speakerLevel, value);
    }

    // Estimated MOS (Mean Opinion Score) for the current call, 1.0 (worst) to 4.5
    // (best). Computed from PJSIP-reported jitter + RTT + packet loss using a
    // simplified ITU-T G.107 E-model. Polled at ~1 Hz. 0 when no SIP stream is active.
    private double _mosScore;
    public double MosScore
    {
        get => _mosScore;
        private set => SetProperty(ref _mosScore, value);
    }

    private string _callCodec = "";
    private Native.PjsipBridge.PJStreamStat? _lastStreamStat;
    private bool _haveStreamStat;

    private Dictionary<Guid, AccountStatus> _accountStatuses = new();
    public Dictionary<Guid, AccountStatus> AccountStatuses
    {
        get => _accountStatuses;
        private set => SetProperty(ref _accountStatuses, value);
    }

    private Dictionary<string, BLFStatus> _blfStatuses = new();
    public Dictionary<string, BLFStatus> BlfStatuses
    {
        get => _blfStatuses;
        private set => SetProperty(ref _blfStatuses, value);
    }

    private bool _hasVoicemail;
    public bool HasVoicemail
    {
        get => _hasVoicemail;
        private set => SetProperty(ref _hasVoicemail, value);
    }

    private int _voicemailCount;
    public int VoicemailCount
    {
        get => _voicemailCount;
        private set => SetProperty(ref _voicemailCount, value);
    }

    public enum DTMFMethod { Rfc2833, SipInfo }
    public DTMFMethod DtmfMethod { get; set; } = DTMFMethod.Rfc2833;

    private bool _isRecording;
    public bool IsRecording
    {
        get => _isRecording;
        private set => SetProperty(ref _isRecording, value);
    }

    private readonly Dictionary<string, int> _accounts = new();
    private readonly Dictionary<int, string> _callIdMap = new();
    private readonly object _audioDeviceLock = new();
    private System.Timers.Timer? _callTimer;
    private System.Timers.Timer? _vuTimer;
    private Dictionary<string, string> _blfSubscriptions = new();
    private bool _blfPaused;
    private bool _isPausedForNetwork;
    // Monotonically growing set of call ids the user explicitly declined.
    // Read by HandleCallState(DISCONNECTED) to pick "call_rejected" vs
    // "call_missed" for soft-phone API notifications.
    private readonly HashSet<string> _rejectedCallIds = new();

    private NorroLor.Native.PJRegistrationCallback? _regCallback;
    private NorroLor.Native.PJCallStateCallback? _callStateCallback;
    private NorroLor.Native.PJIncomingCallCallback? _incomingCallCallback;
    private NorroLor.Native.PJBLFCallback? _blfCallback;
    private NorroLor.Native.PjsipBridge.MWICallbackDelegate? _mwiCallback;
    public CommandHookService? CommandHooks { get; set; }

    // Soft-phone API (IntegrationService) — fires call_answered / call_ended /
    // call_missed notifications based on call state changes.
    public IntegrationService? IntegrationService { get; set; }

    // Reinvite gate — prevents concurrent forced re-INVITEs when the
    // network-recovery path or the media watchdog fires while a previous
    // renegotiation is still in flight.
    private readonly System.Threading.SemaphoreSlim _reinviteGate = new(1, 1);

    // Resolve the SIPAccount that owns a given ActiveCall (used by the
    // soft-phone notify path so each outgoing event carries the right
    // account username).
    private SIPAccount? FindAccountForCall(ActiveCall call)
    {
        return _settings.Accounts.FirstOrDefault(a => a.Id == call.AccountId);
    }

    // The PBX data (DID, IVR, queue, wait) the call's open popup holds, as the history entry takes it.
    private static CallInfo? FindPopupCallInfo(ActiveCall call) =>
        App.GetService<FloatingCallWindowManager>()?.GetPopupCallInfo(call.Id);

    // Bind the UI-thread dispatcher lazily (Application.Current only exists once
    // WPF has finished startup; earlier calls fall back to the current thread).
    private System.Windows.Threading.Dispatcher Dispatcher
        => System.Windows.Application.Current?.Dispatcher
           ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;

    /// <summary>
    /// When called on the UI thread the action runs inline; from any other thread it is queued
    /// without waiting, so the order of queued work follows the order of the calls.
    /// </summary>
    private void RunOnUI(Action action)
    {
        // If we're already on the UI thread, run directly; otherwise queue it
        // on the dispatcher without blocking the caller.
        if (Dispatcher.CheckAccess()) { action(); return; }
        Dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Failures here are logged and swallowed so a notification problem never interrupts call
    /// handling.
    /// </summary>
    private void PushCustomApiEvent(string eventName, ActiveCall call, int? durationSeconds = null)
    {
        try
        {
            string? accountUsername = FindAccountForCall(call)?.Username;
            IntegrationService?.PushCustomApiEvent(eventName, call, durationSeconds, FindPopupCallInfo(call), accountUsername);
        }
        catch (Exception ex)
        {
            _log.Warning($" [SIP] PushCustomApiEvent '{eventName}' failed: {ex.Message}");
        }
    }

    public SIPService(LogService log, SettingsService settings, FeatureGateService featureGate, UsageStatsService usageStats)
    {
        _log = log;
        _settings = settings;
        _featureGate = featureGate;
        _usageStats = usageStats;
        // A missing native DLL is caught here; IsNativeAvailable set to false makes the public
        // methods return early.
        try
        {
            SetupCallbacks();
        }
        catch (DllNotFoundException dllEx)
        {
            IsNativeAvailable = false;
            _log.Warning($" [SIP] pjsip_bridge.dll not found — SIP disabled. {dllEx.Message}");
            _log.Warning(" [SIP] App will run without VoIP functionality.");
        }
    }

    private static string ParseSIPUri(string uri)
    {
        // Example: " <sip:1001@pbx:5060> " becomes "1001". A string with no '@' keeps its host
        // part.
        var cleaned = uri.Trim();
        if (cleaned.StartsWith('<') && cleaned.EndsWith('>'))
            cleaned = cleaned[1..^1];
        if (cleaned.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
            cleaned = cleaned[4..];
        var atIndex = cleaned.IndexOf('@');
        if (atIndex >= 0)
            cleaned = cleaned[..atIndex];
        cleaned = cleaned.Replace("<", "").Replace(">", "");
        return cleaned;
    }

    // Strip carrier decorations from caller display names
    private static string CleanCallerInfo(string input)
    {
        // Surrounding brackets and quotes are trimmed first. Short results, or those still
        // containing '[', fall back to their dial characters when there are any.
        var cleaned = input.Trim().Trim(new[] { '<', '>', '[', ']', '(', ')', '"', '\'' });

        if (cleaned.Length < 3 || cleaned.Contains('['))
        {
            var digits = new string(cleaned.Where(c =>
                char.IsDigit(c) || c == '+' || c == '*' || c == '#').ToArray());
            if (!string.IsNullOrEmpty(digits))
                return digits;
        }

        // Empty input becomes "Unknown", and HandleIncomingCall treats that value as a generic
        // name.
        return string.IsNullOrEmpty(cleaned) ? "Unknown" : cleaned;
    }

    [DllImport("kernel32.dll", EntryPoint = "VirtualQuery")]
    private static extern nuint VirtualQuery(nint lpAddress, out MEMORY_BASIC_INFORMATION lpBuffer, nuint dwLength);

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

    // VirtualQuery-based pointer-readability check used by the bridge callback
    // trampolines. Validates the address is committed + readable before calling
    // Marshal.PtrToStringAnsi on it. Returns false for any pointer that points
    // into freed / unmapped / guard-page memory, so the callback reads an empty
    // string instead of crashing.
    private static bool IsSafeToRead(IntPtr p)
    {
        // VirtualQuery returns 0 on failure, which is treated as unreadable. The committed-state
        // and protection checks apply to the page holding the pointer only.
        if (p == IntPtr.Zero) return false;
        nuint structSize = (nuint)Marshal.SizeOf<MEMORY_BASIC_INFORMATION>();
        if (VirtualQuery(p, out var mbi, structSize) == UIntPtr.Zero) return false;
        const uint MEM_COMMIT        = 0x00001000;
        const uint PAGE_GUARD        = 0x00000100;
        const uint PAGE_NOACCESS     = 0x00000001;
        if (mbi.State != MEM_COMMIT) return false;
        if ((mbi.Protect & PAGE_NOACCESS) != 0) return false;
        if ((mbi.Protect & PAGE_GUARD) != 0) return false;
        return true;
    }

    internal static string SafeReadPointer(IntPtr p)
    {
        if (p == IntPtr.Zero) return string.Empty;
        if (!IsSafeToRead(p)) return string.Empty;
        // The page check cannot tell whether the string ends inside readable memory, so the read
        // is still wrapped in try/catch.
        try { return Marshal.PtrToStringAnsi(p) ?? string.Empty; }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Each delegate is kept in a field so the garbage collector cannot free it while native code
    /// still holds a pointer to it. String pointers are copied before the hop to the UI thread
    /// because they are only valid during the callback.
    /// </summary>
    private void SetupCallbacks()
    {
        // Native strings are copied immediately on the calling thread; the
        // handlers themselves run on the UI thread.
        _regCallback = (accountId, code, reasonPtr) =>
        {
            var reason = SafeReadPointer(reasonPtr);
            RunOnUI(() => HandleRegistrationState(accountId, code, reason));
        };
        // This first native call is where a missing DLL throws DllNotFoundException, which the
        // constructor catches.
        Native.PjsipBridge.pjsip_bridge_set_registration_callback(_regCallback);

        _callStateCallback = (callId, state, stateTextPtr) =>
        {
            var stateText = SafeReadPointer(stateTextPtr);
            RunOnUI(() => HandleCallState(callId, state, stateText));
        };
        Native.PjsipBridge.pjsip_bridge_set_call_state_callback(_callStateCallback);

        _incomingCallCallback = (callId, callerUriPtr, callerNamePtr, paiUriPtr, paiNamePtr, diversionUriPtr) =>
        {
            var uri  = SafeReadPointer(callerUriPtr);
            var name = SafeReadPointer(callerNamePtr);
            var pai  = SafeReadPointer(paiUriPtr);
            var paiN = SafeReadPointer(paiNamePtr);
            var div  = SafeReadPointer(diversionUriPtr);
            RunOnUI(() => HandleIncomingCall(callId, uri, name, pai, paiN, div));
        };
        Native.PjsipBridge.pjsip_bridge_set_incoming_call_callback(_incomingCallCallback);

        _blfCallback = (extensionPtr, state) =>
        {
            var ext = SafeReadPointer(extensionPtr);
            RunOnUI(() => HandleBLFState(ext, state));
        };
        Native.PjsipBridge.pjsip_bridge_set_blf_callback(_blfCallback);

        _mwiCallback = (accountId, hasMessages, newCount) =>
        {
            RunOnUI(() => HandleMWIUpdate(accountId, hasMessages != 0, newCount));
        };
        // A missing MWI entry point is tolerated on its own; the other callbacks stay registered.
        try
        {
            Native.PjsipBridge.pjsip_bridge_set_mwi_callback(_mwiCallback);
        }
        catch (EntryPointNotFoundException)
        {
            _log.Warning("[SIP] pjsip_bridge_set_mwi_callback not found in native DLL - MWI disabled (DLL needs recompilation)");
        }
    }

    /// <summary>
    /// Calling this again after success does nothing. On native failure it sets CurrentError and
    /// throws, and IsInitialized stays false.
    /// </summary>
    public void Initialize()
    {
        if (IsInitialized) return;
        if (!IsNativeAvailable)
        {
            _log.Warning(" [SIP] Initialize skipped — native DLL not available");
            return;
        }

        var nc = _settings.NetworkSettings;
        var nativeConfig = new Native.PJNetworkConfig
        {
            // STUN/NAT config, applied before pjsip_bridge_init.
            StunServer           = (nc.StunEnabled && !string.IsNullOrEmpty(nc.StunServer)) ? nc.StunServer! : "",
            StunEnabled          = nc.StunEnabled && !string.IsNullOrEmpty(nc.StunServer),
            LocalPort            = nc.LocalSipPort,
            RtpPortMin           = nc.RtpPortMin,
            RtpPortMax           = nc.RtpPortMax,
            KeepAliveInterval    = nc.KeepAliveInterval,
            IceEnabled           = nc.IceEnabled        != false ? 1 : 0,
            RportEnabled         = nc.EnableRport       != false ? 1 : 0,
            TlsVerify            = nc.TlsVerifyCertificate != false ? 1 : 0,
        };
        // The network config and user agent must be set before pjsip_bridge_init reads them.
        Native.PjsipBridge.pjsip_bridge_configure_network(ref nativeConfig);
        Native.PjsipBridge.pjsip_bridge_set_user_agent($"NorroLor/{Helpers.VersionHelper.AppVersion}");

        var result = Native.PjsipBridge.pjsip_bridge_init();
        if (result == 0)
        {
            IsInitialized = true;
            RefreshAudioDevices();
            // Apply codec preferences AFTER init — PJSIP creates its codec
            // list at init, which is what enumerates the codecs we rank.
            ApplyCodecPriorities(_settings.AudioSettings.PreferredCodecs);
            _log.Info("PJSIP initialized successfully");
        }
        else
        {
            var error = Native.PjsipBridge.GetError();
            CurrentError = "PJSIP init failed: " + error;
            _log.Error("PJSIP init failed: " + error);
            throw new SIPException("PJSIP initialization failed", SIPErrorType.NotInitialized);
        }
    }

    /// <summary>
    /// Calls are hung up before the stack is torn down. The 100 ms sleep blocks the calling thread
    /// so the BYE requests can go out before shutdown.
    /// </summary>
    public void Shutdown()
    {
        if (!IsNativeAvailable) return;
        _log.Info("[SIPService] Shutdown — hanging up all calls first");
        // CRITICAL: hang up any active calls BEFORE tearing down PJSIP.
        try { HangupAll(); } catch { }
        StopCallTimer();
        if (IsInitialized)
        {
            // Give BYE packets a moment to be sent
            System.Threading.Thread.Sleep(100);
            Native.PjsipBridge.pjsip_bridge_shutdown();
            IsInitialized = false;
            _accounts.Clear();
            _activeCalls.Clear();
            CurrentCall = null;
            IncomingCall = null;
        }
        _log.Info("[SIPService] Shutdown complete");
    }

    /// <summary>
    /// Re-registering an already known account first removes its old PJSUA account, so each Guid
    /// maps to at most one PJSUA account.
    /// </summary>
    public void RegisterAccount(SIPAccount account)
    {
        if (!IsNativeAvailable)
        {
            CurrentError = "PJSIP native library not available";
            _accountStatuses[account.Id] = new AccountStatus(account.Id, RegistrationState.Failed, "PJSIP native library not available");
            OnPropertyChanged(nameof(AccountStatuses));
            _log.Error($" [SIP] RegisterAccount({account.DisplayName}) skipped — PJSIP native library not available");
            return;
        }
        if (!IsInitialized)
        {
            CurrentError = "SIP engine not initialized";
            _accountStatuses[account.Id] = new AccountStatus(account.Id, RegistrationState.Failed, "SIP engine not initialized");
            OnPropertyChanged(nameof(AccountStatuses));
            _log.Error($" [SIP] RegisterAccount({account.DisplayName}) skipped — SIP engine not initialized");
            return;
        }

        // Perform port knock BEFORE SIP registration
        if (_featureGate.CanUsePortKnocking)
        {
            _settings.PerformPortKnock();
        }

        // Remove existing account if any — both PJSIP-side and local tracking.
        if (_accounts.TryGetValue(account.Id.ToString(), out var existingId))
        {
            Native.PjsipBridge.pjsip_bridge_remove_account(existingId);
            _accounts.Remove(account.Id.ToString());
        }

        // Mark as registering
        _accountStatuses[account.Id] = new AccountStatus(account.Id, RegistrationState.Progress, null);
        OnPropertyChanged(nameof(AccountStatuses));

        // Check transport is allowed by license
        var requestedTransport = account.IsProvisioned || _featureGate.IsTransportAllowed(account.Transport)
            ? account.Transport.ToString().ToLowerInvariant()
            : "udp"; // Default to UDP if transport not allowed

        // Use standard port (5060) unless license allows custom ports
        var port = (account.IsProvisioned || _featureGate.CanEditPort) ? account.Port : 5060;

        // SRTP enforcement: only apply if license allows
        int srtpMode = 0;
        if (_featureGate.CanUseSRTP)
        {
            // The mode numbers passed to the bridge are 0 off, 1 optional and 2 mandatory; without
            // the SRTP licence the mode is always 0.
            srtpMode = _settings.NetworkSettings.SrtpMode switch
            {
                SRTPMode.Disabled  => 0,
                SRTPMode.Optional  => 1,
                SRTPMode.Mandatory => 2,
                _ => 0
            };
        }

        var config = new Native.PJAccountConfig
        {
            Username = account.Username,
            AuthUsername = account.EffectiveAuthUsername,
            Password = account.Password,
            Domain = account.Domain,
            Port = port,
            Transport = requestedTransport,
            DisplayName = account.DisplayName,
            OutboundProxy = account.OutboundProxy,
            OutboundProxyPort = account.OutboundProxyPort,
            Enabled = account.Enabled,
            SrtpMode = srtpMode
        };

        var pjsipAccountId = Native.PjsipBridge.pjsip_bridge_add_account(ref config);
        // A non-negative id means only that the account was added. Registration success arrives
        // later through HandleRegistrationState.
        if (pjsipAccountId >= 0)
        {
            _accounts[account.Id.ToString()] = pjsipAccountId;
            OverallRegistrationState = "Registering...";
            _log.Info($"Account added with PJSUA ID: {pjsipAccountId}");
            UpdateInviteAcl();
        }
        else
        {
            var error = Native.PjsipBridge.GetError();
            CurrentError = "Failed to add account: " + error;
            OverallRegistrationState = "Failed";
            _accountStatuses[account.Id] = new AccountStatus(account.Id, RegistrationState.Failed, error);
            OnPropertyChanged(nameof(AccountStatuses));
            _log.Error("Failed to add account: " + error);
        }
    }

    /// <summary>
    /// This unregisters one account: the PJSIP account is removed, then the local maps, then the
    /// ACL is rebuilt from settings.
    /// </summary>
    public void UnregisterAccount(SIPAccount account)
    {
        if (!IsInitialized)
        {
            _log.Warning(" [SIP] UnregisterAccount ignored — PJSIP not initialized");
            return;
        }
        if (!_accounts.TryGetValue(account.Id.ToString(), out var pjsipId)) return;

        Native.PjsipBridge.pjsip_bridge_remove_account(pjsipId);
        _accounts.Remove(account.Id.ToString());
        _accountStatuses.Remove(account.Id);
        OnPropertyChanged(nameof(AccountStatuses));

        if (_accounts.Count == 0)
            OverallRegistrationState = "Unregistered";
        UpdateInviteAcl();
    }

    // Recompute the INVITE whitelist (extensions + server IPs) from current
    // account config and push it to the native layer. Called on register and
    // unregister since the set only changes when accounts do.
    private void UpdateInviteAcl()
    {
        try
        {
            var accounts = _settings?.Accounts ?? new List<SIPAccount>();
            // Usernames are joined into a comma list. An empty list produces an empty string, and
            // that is pushed to the bridge as is.
            var usernames = accounts.Select(a => a.Username ?? "").Where(u => !string.IsNullOrEmpty(u)).Distinct().ToList();
            var usernamesCsv = string.Join(",", usernames);

            // Resolve every configured domain & outbound proxy to its IPv4
            // addresses so the native layer can match requests by source IP.
            var serverIps = new System.Collections.Generic.HashSet<string>();
            foreach (var a in accounts)
            {
                AddResolvedIPv4(serverIps, a.Domain);
                AddResolvedIPv4(serverIps, a.OutboundProxy);
            }
            var ipsCsv = string.Join(",", serverIps);

            _log.Info($"[ACL] Pushing to bridge: extensions=[{usernamesCsv}] ips=[{ipsCsv}]");
            Native.PjsipBridge.pjsip_bridge_set_invite_acl(usernamesCsv, ipsCsv);
        }
        catch (Exception ex) { _log.Error($"[ACL] UpdateInviteAcl threw: {ex.Message}"); }
    }

    private static void AddResolvedIPv4(System.Collections.Generic.HashSet<string> sink, string? hostRaw)
    {
        if (string.IsNullOrEmpty(hostRaw)) return;
        // Strip port if the host includes one.
        var host = hostRaw.Split(':')[0];
        if (string.IsNullOrEmpty(host)) return;
        try
        {
            // The DNS lookup is synchronous, so every register and unregister blocks the caller
            // until each host resolves or fails.
            var addrs = System.Net.Dns.GetHostAddresses(host);
            foreach (var addr in addrs)
            {
                if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    sink.Add(addr.ToString());
            }
        }
        catch { /* DNS failure — skip this host */ }
    }

    public void UnregisterAllAccounts()
    {
        if (!IsInitialized)
        {
            _log.Warning(" [SIP] UnregisterAllAccounts ignored — PJSIP not initialized");
            return;
        }
        if (!IsNativeAvailable) return;
        // The PJSIP accounts are removed before the ACL update, but the ACL is rebuilt from
        // settings, not from _accounts, so the list it pushes is unchanged.
        foreach (var (_, pjsipId) in _accounts)
            Native.PjsipBridge.pjsip_bridge_remove_account(pjsipId);
        UpdateInviteAcl();
        _accounts.Clear();
        _accountStatuses.Clear();
        OnPropertyChanged(nameof(AccountStatuses));
        OverallRegistrationState = "Unregistered";
    }

    /// <summary>
    /// Throws SIPException on every failure path. On success the returned call is already tracked,
    /// is CurrentCall, and has fired OnCallStateChanged.
    /// </summary>
    public ActiveCall MakeCall(string destination, SIPAccount? account = null)
    {
        if (!IsNativeAvailable)
            throw new SIPException("SIP not available — native DLL missing", SIPErrorType.NotInitialized);
        _log.Info($"[SIPService] makeCall: destination={destination}");
        if (!IsInitialized)
            throw new SIPException("Not initialized", SIPErrorType.NotInitialized);
        if (_isPausedForNetwork)
            throw new SIPException("Network recovering, please wait...", SIPErrorType.CallFailed);

        // Strip non-dialable decoration (carriage returns, spaces, parentheses,
        // dashes...), keeping digits and the dial chars + * #. A destination with letters
        // (a SIP URI or named extension) is only trimmed.
        var strippedDestination = destination.Any(char.IsLetter) ? destination.Trim() : new string(destination.Where(c =>
            char.IsDigit(c) || c == '+' || c == '*' || c == '#').ToArray());

        // Apply dial rules (prefix/suffix manipulation)
        var finalDest = _settings.ApplyDialRules(strippedDestination);
        _log.Info($"[SIPService] After dial rules: '{destination}' → '{finalDest}'");

        // Select account
        string accountKey;
        SIPAccount selectedAccount;

        if (account != null)
        {
            accountKey = account.Id.ToString();
            selectedAccount = account;
            _log.Info($"[SIPService] Using specified account: {account.Username}");
        }
        else
        {
            // With no account given, the first settings account that is registered is chosen,
            // and its key into _accounts is used. It must exist.
            var firstAccount = _settings.Accounts.FirstOrDefault(a => _accounts.ContainsKey(a.Id.ToString()));
            var firstRegistered = firstAccount?.Id.ToString();
            if (firstRegistered == null || firstAccount == null)
                throw new SIPException("No registered account", SIPErrorType.RegistrationFailed);
            accountKey = firstRegistered;
            selectedAccount = firstAccount;
            _log.Info($"[SIPService] Using first registered account: {firstAccount.Username}");
        }

        // A specified account must also be registered; its Guid string is the key into _accounts.
        if (!_accounts.TryGetValue(accountKey, out var pjsipId))
            throw new SIPException("Account not registered", SIPErrorType.RegistrationFailed);

        var sipUri = finalDest;
        if (!finalDest.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
        {
            // The port is added to the URI only when it is not 5060. For example, 201 on pbx port
            // 5080 gives "sip:201@pbx:5080". The port follows the rule RegisterAccount applies.
            var port = (selectedAccount.IsProvisioned || _featureGate.CanEditPort) ? selectedAccount.Port : 5060;
            sipUri = port != 5060
                ? $"sip:{finalDest}@{selectedAccount.Domain}:{port}"
                : $"sip:{finalDest}@{selectedAccount.Domain}";
        }
        _log.Info($"[SIPService] Calling SIP URI: {sipUri}");

        // Pre-flight: refresh the device list and refuse to dial if there's no usable
        // audio path. Between calls Windows can swap or remove devices (USB unplug,
        // Bluetooth suspend), leaving PJSIP pointing at an invalid device.
        // Better to surface a clear error than to crash.
        RefreshAudioDevices();
        var inputs = InputDevices;
        var outputs = OutputDevices;
        if (inputs.Count == 0 || outputs.Count == 0)
        {
            var missing = inputs.Count == 0 && outputs.Count == 0
                ? "audio input AND output"
                : inputs.Count == 0 ? "microphone (audio input)" : "speakers (audio output)";
            var alert = $"Cannot place call: no usable {missing} on this PC.\n\n" +
                        $"Plug in / enable a working microphone and speakers (Settings → System → Sound), then try again.\n\n" +
                        $"Total audio devices reported by the system: {AudioDevices.Count} (after filtering dead drivers).";
            _log.Error($"[SIPService] MakeCall aborted — no usable audio devices (input={inputs.Count} output={outputs.Count}, total={AudioDevices.Count})");
            CurrentError = alert;
            PresentNoAudioAlert(alert);
            // Throw — never crash. Callers catch the SIPException and surface it.
            throw new SIPException("No usable " + missing + " device", SIPErrorType.CallFailed);
        }

        // Reset watchdog state + per-call media stats so MOS doesn't read
        // stale baseline from the previous call.
        ResetMediaWatchdogState();

        var callId = Native.PjsipBridge.pjsip_bridge_make_call(pjsipId, sipUri);
        if (callId >= 0)
        {
            var ourCallId = Guid.NewGuid().ToString();
            // The PJSIP id is mapped to our Guid before any callback for this call is handled on
            // the UI thread. Those callbacks are queued, so they run after this method returns.
            _callIdMap[callId] = ourCallId;

            var call = new ActiveCall(finalDest, destination, CallState.Dialing, CallDirection.Outgoing, selectedAccount.Id)
            {
                Id = ourCallId,
                StartTime = DateTime.UtcNow,
                // The bridge's mute holds for every call, so a new call starts with it.
                IsMuted = IsMuted
            };

            _activeCalls.Add(call);
            _usageStats.RecordCallInitiated();
            CurrentCall = call;
            OnCallStateChanged?.Invoke(call);
            CommandHooks?.ExecuteHook(CallHookEvent.Outgoing, call);
            PushCustomApiEvent("call_outgoing", call);
            _log.Info($"[SIPService] Call initiated, callId: {callId}, UUID: {ourCallId}");
            return call;
        }
        else
        {
            var error = Native.PjsipBridge.GetError();
            CurrentError = "Failed to make call: " + error;
            _log.Error($"[SIPService] Failed to make call: {error}");
            throw new SIPException(error, SIPErrorType.CallFailed);
        }
    }

    public void AnswerCall(ActiveCall? call = null)
    {
        if (!IsInitialized)
        {
            _log.Warning(" [SIP] AnswerCall ignored — PJSIP not initialized");
            return;
        }
        // The target is the given call, or else the pending incoming call; if neither exists it
        // throws.
        var targetCall = call ?? IncomingCall ?? throw new SIPException("No incoming call", SIPErrorType.NoActiveCall);

        // Stop ring tone before answering (would otherwise keep looping through
        // the answered call).
        Ringtone?.StopRingtone();

        // When the Guid is not mapped, FirstOrDefault returns a default pair whose Key is 0. The
        // ContainsValue check below is what prevents answering PJSIP call 0 by mistake.
        var pjsipCallId = _callIdMap.FirstOrDefault(kvp => kvp.Value == targetCall.Id).Key;
        if (!_callIdMap.ContainsValue(targetCall.Id))
            throw new SIPException("No active call", SIPErrorType.NoActiveCall);

        // Reset RTP baseline so MOS reads start from this call's media.
        ResetMediaWatchdogState();
        // The status passed to the answer call sets the SIP response code; 200 answers the call.
        var result = Native.PjsipBridge.pjsip_bridge_answer_call(pjsipCallId, 200);
        if (result != 0)
        {
            var error = Native.PjsipBridge.GetError();
            throw new SIPException(error, SIPErrorType.CallFailed);
        }

        var index = _activeCalls.FindIndex(c => c.Id == targetCall.Id);
        if (index >= 0)
        {
            _activeCalls[index].State = CallState.Connected;
            _activeCalls[index].ConnectTime = DateTime.UtcNow;
            CurrentCall = _activeCalls[index];
            OnCallStateChanged?.Invoke(_activeCalls[index]);
        }

        IncomingCall = null;
        StartCallTimer();
    }

    public void DeclineCall(ActiveCall? call = null)
    {
        if (!IsInitialized)
        {
            _log.Warning(" [SIP] DeclineCall ignored — PJSIP not initialized");
            return;
        }
        var callToDecline = call ?? IncomingCall;
        if (callToDecline == null)
        {
            _log.Warning(" [SIP] declineCall: no call to decline");
            throw new SIPException("No call to decline", SIPErrorType.NoActiveCall);
        }

        _log.Info($"[SIP] Declining call: {callToDecline.Id}");

        // Mark as an explicit user decline so the DISCONNECTED handler
        // emits "call_rejected" (not "call_missed") on this callId.
        _rejectedCallIds.Add(callToDecline.Id);

        // Stop ring tone before rejecting incoming call.
        Ringtone?.StopRingtone();

        // The same default-pair rule applies here: the Key is used only after ContainsValue
        // confirms the mapping exists.
        var pjsipCallId = _callIdMap.FirstOrDefault(kvp => kvp.Value == callToDecline.Id);
        if (_callIdMap.ContainsValue(callToDecline.Id))
        {
            Native.PjsipBridge.pjsip_bridge_hangup_call(pjsipCallId.Key);
            _log.Info($"[SIP] Sent hangup for pjCallId={pjsipCallId.Key}");
        }

        if (IncomingCall?.Id == callToDecline.Id)
            IncomingCall = null;
    }

    public void Hangup(ActiveCall? call = null)
    {
        if (!IsInitialized)
        {
            _log.Warning(" [SIP] Hangup ignored — PJSIP not initialized");
            return;
        }
        var callToHangup = call ?? CurrentCall ?? IncomingCall;
        if (callToHangup == null)
        {
            _log.Warning(" [SIP] hangup: no call to hangup");
            throw new SIPException("No call to hangup", SIPErrorType.NoActiveCall);
        }

        _log.Info($"[SIP] Hanging up call: {callToHangup.Id} state={callToHangup.State}");

        // Stop ring tone before hanging up the call.
        Ringtone?.StopRingtone();

        var pjsipCallId = _callIdMap.FirstOrDefault(kvp => kvp.Value == callToHangup.Id);
        if (_callIdMap.ContainsValue(callToHangup.Id))
        {
            Native.PjsipBridge.pjsip_bridge_hangup_call(pjsipCallId.Key);
            _log.Info($"[SIP] Sent hangup for pjCallId={pjsipCallId.Key}");
        }
        else
        {
            _log.Warning($" [SIP] No pjCallId found for call {callToHangup.Id}, trying all...");
            // Fallback: hang up any calls we have tracked
            foreach (var (pjId, _) in _callIdMap.ToList())
                Native.PjsipBridge.pjsip_bridge_hangup_call(pjId);
            _callIdMap.Clear();
            _activeCalls.Clear();
        }

        if (IncomingCall?.Id == callToHangup.Id)
            IncomingCall = null;
    }

    public void HangupAll()
    {
        if (!IsInitialized)
        {
            _log.Warning(" [SIP] HangupAll ignored — PJSIP not initialized");
            return;
        }
        // Stop ring tone before hanging up all calls.
        Ringtone?.StopRingtone();

        // The loop iterates over a copy because Hangup's fallback path can clear _activeCalls.
        foreach (var call in _activeCalls.ToList())
        {
            try { Hangup(call); }
            catch { }
        }
        _activeCalls.Clear();
        _callIdMap.Clear();
        CurrentCall = null;
        IncomingCall = null;
        StopCallTimer();
    }

    public void Hold(ActiveCall? call = null)
    {
        if (!IsInitialized)
        {
            _log.Warning(" [SIP] Hold ignored — PJSIP not initialized");
            return;
        }
        var targetCall = call ?? CurrentCall ?? throw new SIPException("No active call", SIPErrorType.NoActiveCall);
        var pjsipCallId = _callIdMap.FirstOrDefault(kvp => kvp.Value == targetCall.Id);
        if (!_callIdMap.ContainsValue(targetCall.Id))
            throw new SIPException("No active call", SIPErrorType.NoActiveCall);

        // Local state changes only when the native hold returns 0. On failure nothing is reported
        // and no exception is raised.
        var result = Native.PjsipBridge.pjsip_bridge_hold_call(pjsipCallId.Key);
        if (result == 0)
        {
            var index = _activeCalls.FindIndex(c => c.Id == targetCall.Id);
            if (index >= 0)
            {
                _activeCalls[index].State = CallState.Held;
                _activeCalls[index].IsHeld = true;
                if (CurrentCall?.Id == targetCall.Id)
                    CurrentCall = _activeCalls[index];
                OnCallStateChanged?.Invoke(_activeCalls[index]);
            }
        }
    }

    public void Resume(ActiveCall? call = null)
    {
        if (!IsInitialized)
        {
            _log.Warning(" [SIP] Resume ignored — PJSIP not initialized");
            return;
        }
        var targetCall = call ?? CurrentCall ?? throw new SIPException("No active call", SIPErrorType.NoActiveCall);
        var pjsipCallId = _callIdMap.FirstOrDefault(kvp => kvp.Value == targetCall.Id);
        if (!_callIdMap.ContainsValue(targetCall.Id))
            throw new SIPException("No active call", SIPErrorType.NoActiveCall);

        // As with Hold, local state is updated only when the native call succeeds.
        var result = Native.PjsipBridge.pjsip_bridge_resume_call(pjsipCallId.Key);
        if (result == 0)
        {
            var index = _activeCalls.FindIndex(c => c.Id == targetCall.Id);
            if (index >= 0)
            {
                _activeCalls[index].State = CallState.Connected;
                _activeCalls[index].IsHeld = false;
                if (CurrentCall?.Id == targetCall.Id)
                    CurrentCall = _activeCalls[index];
                OnCallStateChanged?.Invoke(_activeCalls[index]);
            }
        }
    }

    public void ToggleMute()
    {
        if (!IsInitialized)
        {
            _log.Warning(" [SIP] ToggleMute ignored — PJSIP not initialized");
            return;
        }
        // The flag flips before the native call, so IsMuted shows the requested state even if the
        // bridge ignores it.
        IsMuted = !IsMuted;
        Native.PjsipBridge.pjsip_bridge_set_mute(IsMuted);
        // The bridge mutes the microphone for every call, so each call reports the same state.
        foreach (var c in _activeCalls) c.IsMuted = IsMuted;
    }

    public void SendDTMF(string digit)
    {
        if (!IsInitialized)
        {
            _log.Warning(" [SIP] SendDTMF ignored — PJSIP not initialized");
            return;
        }
        if (CurrentCall == null)
            throw new SIPException("No active call", SIPErrorType.NoActiveCall);

        var pjsipCallId = _callIdMap.FirstOrDefault(kvp => kvp.Value == CurrentCall.Id);
        if (!_callIdMap.ContainsValue(CurrentCall.Id))
            throw new SIPException("No active call", SIPErrorType.NoActiveCall);

        if (DtmfMethod == DTMFMethod.SipInfo)
        {
            Native.PjsipBridge.pjsip_bridge_send_dtmf_info(pjsipCallId.Key, digit);
            _log.Info($"DTMF (SIP INFO): {digit}");
        }
        else
        {
            Native.PjsipBridge.pjsip_bridge_send_dtmf(pjsipCallId.Key, digit);
            _log.Info($"DTMF (RFC2833): {digit}");
        }
    }

    public void BlindTransfer(string number)
    {
        if (!IsInitialized)
        {
            _log.Warning(" [SIP] BlindTransfer ignored — PJSIP not initialized");
            return;
        }
        if (CurrentCall == null)
            throw new SIPException("No active call", SIPErrorType.NoActiveCall);

        var pjsipCallId = _callIdMap.FirstOrDefault(kvp => kvp.Value == CurrentCall.Id);
        if (!_callIdMap.ContainsValue(CurrentCall.Id))
            throw new SIPException("No active call", SIPErrorType.NoActiveCall);

        var account = _settings.Accounts.FirstOrDefault(a => a.Id == CurrentCall.AccountId);
        if (account != null)
        {
            // The transfer target always uses the account domain without its port. If the call's
            // account is no longer in settings, the method returns without doing anything.
            var destUri = $"sip:{number}@{account.Domain}";
            var result = Native.PjsipBridge.pjsip_bridge_blind_transfer(pjsipCallId.Key, destUri);
            if (result != 0)
            {
                var error = Native.PjsipBridge.GetError();
                throw new SIPException(error, SIPErrorType.TransferFailed);
            }
            _log.Info($"Blind transfer to: {number}");
        }
    }

    public void AttendedTransfer(ActiveCall otherCall)
    {
        if (!IsInitialized)
        {
            _log.Warning(" [SIP] AttendedTransfer ignored — PJSIP not initialized");
            return;
        }
        if (CurrentCall == null)
            throw new SIPException("No active call", SIPErrorType.NoActiveCall);

        var currentPjId = _callIdMap.FirstOrDefault(kvp => kvp.Value == CurrentCall.Id);
        var otherPjId = _callIdMap.FirstOrDefault(kvp => kvp.Value == otherCall.Id);

        if (!_callIdMap.ContainsValue(CurrentCall.Id) || !_callIdMap.ContainsValue(otherCall.Id))
            throw new SIPException("Both calls must be active", SIPErrorType.TransferFailed);

        var result = Native.PjsipBridge.pjsip_bridge_attended_transfer(currentPjId.Key, otherPjId.Key);
        if (result != 0)
        {
            var error = Native.PjsipBridge.GetError();
            throw new SIPException(error, SIPErrorType.TransferFailed);
        }
        _log.Info($"Attended transfer: call {currentPjId.Key} → call {otherPjId.Key}");
    }

    public void StartRecording()
    {
        if (!IsInitialized) { _log.Warning("[Recording] StartRecording called but SIP engine not initialized"); return; }
        // Recording falls back to the last connected or held call when there is no CurrentCall.
        var activeCall = CurrentCall ?? ActiveCalls.LastOrDefault(c => c.State == CallState.Connected || c.State == CallState.Held);
        if (activeCall == null) { _log.Warning("[Recording] StartRecording — no active connected call"); throw new SIPException("No active call", SIPErrorType.NoActiveCall); }

        if (!_callIdMap.ContainsValue(activeCall.Id)) { _log.Warning($"[Recording] StartRecording — call {activeCall.Id} not in _callIdMap"); throw new SIPException("No active call", SIPErrorType.NoActiveCall); }
        var pjsipCallId = _callIdMap.FirstOrDefault(kvp => kvp.Value == activeCall.Id);

        // Build filename: YYYYMMDD-HHMMSS-{remote}-{direction}.wav
        var timestamp   = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // Only the user part of the remote address goes into the file name. For example,
        // "sip:201@pbx" gives "201", and a name like "20260101-120000-201-in.wav" results.
        var remoteIP    = ToFileNamePart(activeCall.RemoteAddress?.Replace("sip:", "").Split('@').FirstOrDefault() ?? "unknown");
        var direction   = activeCall.Direction == CallDirection.Outgoing ? "out" : "in";
        var filename    = $"{timestamp}-{remoteIP}-{direction}.wav";

        var recordingsDir = !string.IsNullOrWhiteSpace(_settings.AudioSettings.RecordingsDirectory)
            ? _settings.AudioSettings.RecordingsDirectory
            : System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "NorroLor", "Recordings");
        System.IO.Directory.CreateDirectory(recordingsDir);
        var filePath = System.IO.Path.Combine(recordingsDir, filename);

        _log.Info($"[Recording] Starting: pj_call_id={pjsipCallId.Key} → {filePath}");
        var result = Native.PjsipBridge.pjsip_bridge_start_recording(pjsipCallId.Key, filePath);
        if (result != 0)
        {
            var error = Native.PjsipBridge.GetError();
            _log.Error($"[Recording] pjsip_bridge_start_recording returned {result}: {error}");
            throw new SIPException($"Recording failed: {error}", SIPErrorType.CallFailed);
        }
        IsRecording = true;
        _log.Info($"[Recording] Started: {filename} (folder: {recordingsDir})");
    }

    // Turns a remote identifier into a single file-name segment: characters
    // that are not valid in a file name become '_'.
    private static string ToFileNamePart(string value)
    {
        var invalid = IOPath.GetInvalidFileNameChars();
        var part = new string(value.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray());
        // Names left blank or made only of dots become "unknown", so the segment can never be "."
        // or "..".
        return string.IsNullOrWhiteSpace(part) || part.Trim('.').Length == 0 ? "unknown" : part;
    }

    public void StopRecording()
    {
        if (!IsInitialized || !IsRecording) return;
        // Recording stops on CurrentCall, or else on the last tracked call. IsRecording is cleared
        // even if that call is no longer mapped.
        var call = CurrentCall ?? ActiveCalls.LastOrDefault();
        if (call == null) return;
        var pjsipCallId = _callIdMap.FirstOrDefault(kvp => kvp.Value == call.Id);
        if (_callIdMap.ContainsValue(call.Id))
            Native.PjsipBridge.pjsip_bridge_stop_recording(pjsipCallId.Key);
        IsRecording = false;
        _log.Info("Recording stopped");
    }

    // ==================== MWI / VOICEMAIL ====================

    private void HandleMWIUpdate(int accountId, bool hasMessages, int newCount)
    {
        // The last MWI update from any account wins; the account id is not used.
        HasVoicemail      = hasMessages;
        VoicemailCount    = newCount;
        _log.Info($"MWI update: hasMessages={hasMessages} count={newCount}");
    }

    // ==================== BLF ====================

    public void SubscribeBLF(IEnumerable<BLFEntry> entries)
    {
        if (!IsNativeAvailable) return;
        if (!IsInitialized)
        {
            _log.Warning(" [BLF] Cannot subscribe — not initialized");
            return;
        }
        if (Native.PjsipBridge.pjsip_bridge_is_running() == 0)
        {
            _log.Warning(" [BLF] Cannot subscribe — PJSIP not running");
            return;
        }
        var list = entries.ToList();
        _log.Info($"[BLF] Subscribing to {list.Count} entries");
        if (list.Count == 0)
        {
            _log.Warning(" [BLF] No entries to subscribe to");
            return;
        }

        foreach (var entry in list)
        {
            _log.Info($"[BLF] Processing entry: {entry.Extension}");

            // Find the registered account FIRST before subscribing
            var fallbackAccount = _settings.Accounts.FirstOrDefault(a => _accounts.ContainsKey(a.Id.ToString()));

            if (fallbackAccount != null &&
                _accounts.TryGetValue(fallbackAccount.Id.ToString(), out var pjAccountId))
            {
                _log.Info($"[BLF] Using account {fallbackAccount.Username} (pjAccountId={pjAccountId})");

                // A negative buddy index means the subscription failed. Only successful
                // subscriptions are tracked and set to Unknown.
                var buddyIndex = Native.PjsipBridge.pjsip_bridge_subscribe_blf(
                    pjAccountId,
                    entry.Extension);

                if (buddyIndex >= 0)
                {
                    _blfSubscriptions[entry.Extension] = fallbackAccount.Id.ToString();
                    _blfStatuses[entry.Extension] = BLFStatus.Unknown;
                    _log.Info($"BLF subscription for {entry.Extension} (buddy_id={buddyIndex})");
                }
                else
                {
                    _log.Error($"BLF subscription failed for {entry.Extension} (result={buddyIndex})");
                }
            }
            else
            {
                _log.Warning(" [BLF] No registered account found for subscription");
            }
        }

        OnPropertyChanged(nameof(BlfStatuses));
    }

    public void RefreshBLF()
    {
        if (_blfPaused) { _log.Info(" [BLF] Refresh skipped — paused for sleep/network"); return; }
        if (!IsInitialized) { _log.Warning(" [BLF] Refresh skipped — not initialized"); return; }
        _log.Info("Refreshing BLF subscriptions...");
        Native.PjsipBridge.pjsip_bridge_refresh_blf();
    }

    /// <summary>
    /// The bridge's status codes map as 1 Available, 2 Busy, 3 Ringing and 4 Offline; anything else
    /// is Unknown. HandleBLFState uses the same mapping.
    /// </summary>
    public BLFStatus GetBLFStatus(string extension)
    {
        if (!IsNativeAvailable) return BLFStatus.Unknown;
        var state = Native.PjsipBridge.pjsip_bridge_get_blf_status(extension);
        return state switch
        {
            1 => BLFStatus.Available,
            2 => BLFStatus.Busy,
            3 => BLFStatus.Ringing,
            4 => BLFStatus.Offline,
            _ => BLFStatus.Unknown
        };
    }

    public void UnsubscribeBLF(string extension)
    {
        if (!IsNativeAvailable) return;
        Native.PjsipBridge.pjsip_bridge_unsubscribe_blf(extension);
        _blfSubscriptions.Remove(extension);
        _blfStatuses.Remove(extension);
        OnPropertyChanged(nameof(BlfStatuses));
    }

    public void UnsubscribeAllBLF()
    {
        if (!IsNativeAvailable) return;
        foreach (var ext in _blfSubscriptions.Keys.ToList())
            Native.PjsipBridge.pjsip_bridge_unsubscribe_blf(ext);
        _blfSubscriptions.Clear();
        _blfStatuses.Clear();
        OnPropertyChanged(nameof(BlfStatuses));
    }

    /// <summary>
    /// BLF counts as paused while either flag is set; the two flags are always set together and
    /// always cleared together.
    /// </summary>
    public bool IsBLFPaused() => _blfPaused || _isPausedForNetwork;

    public void PauseForNetworkLoss()
    {
        if (!IsNativeAvailable) return;
        _blfPaused = true;
        _isPausedForNetwork = true;
        // All native buddies are dropped, not only the tracked ones. HandleNetworkRecoveryAsync
        // then re-subscribes from settings.
        Native.PjsipBridge.pjsip_bridge_unsubscribe_all_blf();
        _blfSubscriptions.Clear();
        _blfStatuses.Clear();
        OnPropertyChanged(nameof(BlfStatuses));
        _log.Info(" [SIP] All operations paused + BLF buddies removed (sleep/network loss)");
    }

    /// <summary>
    /// The order of steps matters. Transports are restarted first, then accounts re-register, then
    /// at least one registration must be confirmed before calls are re-INVITEd and BLF is
    /// re-subscribed. The pause flags are cleared even if registration is never confirmed.
    /// </summary>
    public async Threading.Task HandleNetworkRecoveryAsync()
    {
        if (!_isPausedForNetwork && !_blfPaused)
            _log.Warning(" [SIP] handleNetworkRecovery called but not paused, running anyway");

        // The pause flags are cleared even on this early exit, so MakeCall is not blocked forever.
        if (!IsInitialized)
        {
            _log.Warning(" [SIP] handleNetworkRecovery: not initialized");
            _isPausedForNetwork = false;
            _blfPaused = false;
            return;
        }

        _log.Info("[SIP] Starting network recovery...");

        // Check if PJSIP is still alive
        if (Native.PjsipBridge.pjsip_bridge_is_running() == 0)
        {
            _log.Error("[SIP] PJSIP not in running state, attempting reinit...");
            await ReinitializePJSIPAsync();
            return;
        }

        // STEP 1: Restart transports (pjsua_handle_ip_change).
        int handleResult;
        try
        {
            // Offload the blocking transport restart to a pool thread so the
            // UI thread stays free meanwhile.
            handleResult = await Threading.Task.Run(() =>
                Native.PjsipBridge.pjsip_bridge_handle_ip_change());
        }
        catch (Exception ex)
        {
            _log.Error($"[SIP] handle_ip_change threw: {ex.GetType().Name}: {ex.Message}");
            handleResult = -1;
        }

        if (handleResult == 0)
        {
            // pjsua_handle_ip_change re-creates transports, updates the accounts
            // and re-invites dialogs using those accounts.
            _log.Info("[SIP] handle_ip_change OK — transports restarted, re-INVITEs queued by PJSIP");
        }
        else
        {
            _log.Warning(" [SIP] handle_ip_change failed — falling back to plain re-register + forced hold/resume");
        }

        // Mark every tracked account as registering again.
        foreach (var kvp in _accounts.ToList())
        {
            if (Guid.TryParse(kvp.Key, out var uuid))
                _accountStatuses[uuid] = new AccountStatus(uuid, RegistrationState.Progress, null);
        }
        OnPropertyChanged(nameof(AccountStatuses));

        // STEP 2: Re-register accounts (after transport restart)
        var accountLimit = _featureGate.MaxSipAccounts;
        var reregisteredCount = 0;

        // The loop iterates over a copy of _accounts because entries are removed, and
        // RegisterAccount may re-add them, inside it.
        foreach (var kvp in _accounts.ToList())
        {
            var key = kvp.Key;
            var pjAccountId = kvp.Value;

            // Valid accounts up to the licence limit are refreshed. Any valid account beyond the
            // limit is removed from PJSIP and from tracking.
            if (Native.PjsipBridge.pjsip_bridge_is_account_valid(pjAccountId) != 0)
            {
                if (reregisteredCount < accountLimit)
                {
                    Native.PjsipBridge.pjsip_bridge_refresh_registration(pjAccountId);
                    reregisteredCount++;
                    _log.Info($"[SIP] Re-registering account {pjAccountId}");
                }
                else
                {
                    _log.Warning($" [SIP] Account {pjAccountId} skipped — license limit ({accountLimit})");
                    Native.PjsipBridge.pjsip_bridge_remove_account(pjAccountId);
                    _accounts.Remove(key);
                }
            }
            else
            {
                _log.Warning($" [SIP] Account {pjAccountId} is invalid, will re-add");
                // An invalid id is dropped first, so RegisterAccount does not try to remove a
                // PJSIP account that is already gone.
                _accounts.Remove(key);
                if (reregisteredCount < accountLimit && Guid.TryParse(key, out var uuid))
                {
                    var dbAccount = _settings.Accounts.FirstOrDefault(a => a.Id == uuid && a.Enabled);
                    if (dbAccount != null)
                    {
                        try
                        {
                            RegisterAccount(dbAccount);
                            reregisteredCount++;
                        }
                        catch { }
                    }
                }
            }
        }

        // STEP 3: Wait up to 12 s for at least one account to confirm
        // registration before re-INVITEs and BLF re-subscribe.
        const int registrationTimeoutMs = 12000;
        const int registrationPollMs = 250;
        bool registrationConfirmed = false;
        // The loop polls every 250 ms for up to 12 s, so at most 48 checks.
        // HandleRegistrationState updates _accountStatuses on the UI thread between the awaits.
        for (int waited = 0; waited < registrationTimeoutMs; waited += registrationPollMs)
        {
            // Any single account reporting Ok ends the wait.
            if (_accountStatuses.Values.Any(s => s.State == RegistrationState.Ok))
            {
                registrationConfirmed = true;
                break;
            }
            await Threading.Task.Delay(registrationPollMs);
        }

        if (registrationConfirmed)
            _log.Info("[SIP] Registration confirmed — proceeding with BLF re-subscribe");
        else
            _log.Warning(" [SIP] Registration not confirmed within 12s — deferring BLF (C gate retries once registered)");

        // STEP 4: Forced re-INVITE on any in-progress calls via hold+resume.
        // The old media target is unreachable and the other party has our old
        // IP in their SDP; a hold+resume pair forces each active dialog to send
        // a fresh INVITE with updated Contact + SDP.
        // Gated on the reinvite semaphore so only one forced re-INVITE runs at a time.
        if (registrationConfirmed)
        {
            // A snapshot of the PJSIP call ids is taken, so calls that end during the delays are
            // still attempted; failures are only logged.
            var activeCallIds = _callIdMap.Keys.ToList();
            if (activeCallIds.Count > 0)
            {
                // This waits for the gate instead of skipping, so a watchdog renegotiation already
                // in flight finishes before the forced re-INVITEs start.
                await _reinviteGate.WaitAsync();
                try
                {
                    _log.Info($"[SIP] Forcing re-INVITE on {activeCallIds.Count} active call(s) via hold+resume");
                    foreach (var pjCallId in activeCallIds)
                    {
                        try
                        {
                            Native.PjsipBridge.pjsip_bridge_hold_call(pjCallId);
                            // The 800 ms gap lets the hold re-INVITE complete before the resume is
                            // sent.
                            await Threading.Task.Delay(800);
                            Native.PjsipBridge.pjsip_bridge_resume_call(pjCallId);
                            _log.Info($"[SIP] Re-INVITE forced on call id={pjCallId}");
                        }
                        catch (Exception ex)
                        {
                            _log.Error($"[SIP] Forced re-INVITE failed on call id={pjCallId}: {ex.Message}");
                        }
                    }
                }
                finally { _reinviteGate.Release(); }
            }
        }
        else
        {
            _log.Warning(" [SIP] Skipping forced re-INVITE — registration not confirmed (transport may be dead)");
        }

        _isPausedForNetwork = false;
        _blfPaused = false;

        // STEP 5: Re-subscribe BLF
        var blfLimit = _featureGate.MaxBLF;
        var blfEntries = _settings.BlfEntries;
        // A BLF limit of -1 means no limit and 0 means none at all; any other value takes that
        // many entries from the top of the list.
        var entriesToSub = blfLimit == -1 ? blfEntries :
            blfLimit == 0 ? (IEnumerable<BLFEntry>)[] :
            blfEntries.Take(blfLimit);
        var list = entriesToSub.ToList();
        if (list.Count > 0)
        {
            _log.Info($"[SIP] Re-subscribing BLF ({list.Count} of {blfEntries.Count} entries)");
            SubscribeBLF(list);
            // Wait for BLF responses to arrive
            await Threading.Task.Delay(1000);
            RefreshBLF();
        }

        _log.Info("[SIP] Network recovery complete");
    }

    /// <summary>
    /// All local tracking is cleared before shutdown because every PJSIP id (accounts, calls,
    /// buddies) becomes meaningless after it.
    /// </summary>
    private async Threading.Task ReinitializePJSIPAsync()
    {
        _log.Info("[SIP] Full PJSIP reinitialization...");
        _accounts.Clear();
        _callIdMap.Clear();
        _blfSubscriptions.Clear();
        _blfStatuses.Clear();
        _activeCalls.Clear();
        CurrentCall = null;
        IncomingCall = null;
        StopCallTimer();

        Native.PjsipBridge.pjsip_bridge_shutdown();
        IsInitialized = false;

        // The 500 ms pause between shutdown and Initialize gives the native teardown time to
        // finish before init runs again.
        await Threading.Task.Delay(500);

        try
        {
            Initialize();

            var accountLimit = _featureGate.MaxSipAccounts;
            foreach (var a in _settings.Accounts.Where(a => a.Enabled).Take(accountLimit))
            {
                try { RegisterAccount(a); } catch { }
            }
            await Threading.Task.Delay(2000);

            // The pause flags are cleared before SubscribeBLF on purpose. They are also cleared if
            // Initialize throws, so the app does not stay paused.
            _isPausedForNetwork = false;
            _blfPaused = false;

            var blfLimit = _featureGate.MaxBLF;
            var blfEntries = _settings.BlfEntries;
            var entriesToSub = blfLimit == -1 ? blfEntries :
                blfLimit == 0 ? (IEnumerable<BLFEntry>)[] :
                blfEntries.Take(blfLimit);
            SubscribeBLF(entriesToSub.ToList());

            _log.Info("[SIP] Full reinitialization complete");
        }
        catch (Exception ex)
        {
            _log.Error($"[SIP] Reinitialization failed: {ex.Message}");
            _isPausedForNetwork = false;
            _blfPaused = false;
        }
    }

    // ==================== FEATURE CODES ====================

    public ActiveCall ExecuteFeatureCode(string code, string? extension = null)
    {
        // The code and extension are joined as is, so "*33" with "201" dials "*33201". The call
        // then goes through MakeCall's stripping and dial rules.
        var dialCode = extension != null ? $"{code}{extension}" : code;
        return MakeCall(dialCode);
    }

    public ActiveCall ListenToExtension(string ext, FeatureCodes featureCodes)
        => ExecuteFeatureCode(featureCodes.Listen, ext);

    public ActiveCall WhisperToExtension(string ext, FeatureCodes featureCodes)
        => ExecuteFeatureCode(featureCodes.Whisper, ext);

    public ActiveCall BargeToExtension(string ext, FeatureCodes featureCodes)
        => ExecuteFeatureCode(featureCodes.Barge, ext);

    public ActiveCall PickupCall(FeatureCodes featureCodes)
        => ExecuteFeatureCode(featureCodes.Pickup, null);

    public ActiveCall PickupExtension(string ext, FeatureCodes featureCodes)
        => ExecuteFeatureCode(featureCodes.PickupExtension, ext);

    // ==================== AUDIO DEVICES ====================

    public void RefreshAudioDevices()
    {
        if (!IsNativeAvailable)
            return;
        if (!IsInitialized)
        {
            // No-op: PJSUA isn't running yet, so enumeration would be meaningless.
            return;
        }

        // Serialize against SetAudioDevices so enumeration and a device swap
        // never run at the same time from different threads.
        lock (_audioDeviceLock)
        {
            // Step 1: ask PJSIP to re-enumerate so devices plugged / unplugged
            // mid-session show up, using the same index table SetAudioDevices uses.
            try { NorroLor.Native.PjsipBridge.pjsip_bridge_refresh_audio_devices(); }
            catch (Exception ex) { _log.Error($"[Audio] pjsip_bridge_refresh_audio_devices threw: {ex.Message}"); return; }

            var allDevices = new List<AudioDevice>();
            int count;
            try { count = NorroLor.Native.PjsipBridge.pjsip_bridge_get_audio_device_count(); }
            catch (Exception ex) { _log.Error($"[Audio] get_audio_device_count threw: {ex.Message}"); return; }
            _log.Info($"[Audio] Enumerating {count} PJSIP audio devices:");
            for (int i = 0; i < count; i++)
            {
                try
                {
                    var name = Native.PjsipBridge.GetAudioDeviceName(i);
                    var inputChannels = NorroLor.Native.PjsipBridge.pjsip_bridge_get_audio_device_input_count(i);
                    var outputChannels = NorroLor.Native.PjsipBridge.pjsip_bridge_get_audio_device_output_count(i);

                    _log.Info($"   [{i}] {name} (in:{inputChannels} out:{outputChannels})");

                    allDevices.Add(new AudioDevice(i, name, inputChannels, outputChannels));
                }
                catch (Exception ex)
                {
                    // Per-device info query threw — log and skip this entry
                    // rather than poisoning the whole enumeration.
                    _log.Error($"[Audio] Skipping device {i} — info query threw: {ex.Message}");
                }
            }

            // Filter out dummy / placeholder drivers. A "dummy" device reports
            // 0 input AND 0 output channels; real microphones report ≥1 input,
            // speakers ≥1 output, headsets typically both.
            var usable = allDevices.Where(d => d.InputChannels > 0 || d.OutputChannels > 0).ToList();
            var droppedCount = allDevices.Count - usable.Count;
            if (droppedCount > 0)
            {
                var dropped = string.Join(", ",
                    allDevices.Where(d => d.InputChannels == 0 && d.OutputChannels == 0)
                              .Select(d => $"[{d.Id}] {d.Name}"));
                _log.Warning($"[Audio] Filtered out {droppedCount} dead device(s) (0 in + 0 out): {dropped}");
            }
            AudioDevices = usable;

            _log.Info($"[Audio] Input devices: {string.Join(", ", InputDevices.Select(d => $"[{d.Id}] {d.Name}"))}");
            _log.Info($"[Audio] Output devices: {string.Join(", ", OutputDevices.Select(d => $"[{d.Id}] {d.Name}"))}");
        }
    }

    /// <summary>
    /// This list is rebuilt on every read. The Id is PJSIP's device index, which SetAudioDevices
    /// takes as is.
    /// </summary>
    public IReadOnlyList<AudioDevice> InputDevices => AudioDevices.Where(d => d.InputChannels > 0).ToList();
    public IReadOnlyList<AudioDevice> OutputDevices => AudioDevices.Where(d => d.OutputChannels > 0).ToList();

    public void SetAudioDevices(int input, int output)
    {
        if (!IsNativeAvailable)
            return;

        // Clamp -1 ("Default" in the UI) to PJSIP device 0, which follows the
        // system default device.
        if (input < 0)  input  = 0;
        if (output < 0) output = 0;

        // Defer the actual swap if a call is in progress; tearing the device down
        // while the call's audio path is running is a known crash source. The
        // saved settings still hold the user's choice for later.
        if (ActiveCalls.Any())
        {
            _log.Warning("[Audio] SetAudioDevices skipped — active call in progress, devices will be applied when call ends");
            return;
        }

        // Serialize against RefreshAudioDevices: reading device names while a
        // re-enumeration is in progress on another thread is unsafe.
        lock (_audioDeviceLock)
        {
            _log.Info($"[Audio] Setting devices — input:{input}, output:{output}");

            // Dump our own enumeration before swapping, so the log shows which
            // PJSIP index is which device name.
            _log.Info("[Audio] Available input devices:");
            foreach (var d in InputDevices)  _log.Info($"   [{d.Id}] {d.Name}");
            _log.Info("[Audio] Available output devices:");
            foreach (var d in OutputDevices) _log.Info($"   [{d.Id}] {d.Name}");

            _log.Info($"[Audio] → calling pjsip_bridge_set_audio_devices({input}, {output})");
            int result;
            try
            {
                result = NorroLor.Native.PjsipBridge.pjsip_bridge_set_audio_devices(input, output);
            }
            catch (Exception ex)
            {
                _log.Error($"[Audio] ← pjsip_bridge_set_audio_devices THREW: {ex.GetType().Name}: {ex.Message}");
                return;
            }
            _log.Info($"[Audio] ← pjsip_bridge_set_audio_devices returned {result}");
            // The selected names update only on success, and only if the index is in the filtered
            // list, so a filtered-out device leaves the old name.
            if (result == 0)
            {
                var inputDevice = AudioDevices.FirstOrDefault(d => d.Id == input);
                if (inputDevice != null)
                {
                    SelectedInputDevice = inputDevice.Name;
                    _log.Info($"[Audio] Input now: {inputDevice.Name}");
                }
                var outputDevice = AudioDevices.FirstOrDefault(d => d.Id == output);
                if (outputDevice != null)
                {
                    SelectedOutputDevice = outputDevice.Name;
                    _log.Info($"[Audio] Output now: {outputDevice.Name}");
                }
            }
            else if (result == -2)
            {
                // The native bridge caught a hard exception inside the device swap
                // and falls back to PJSIP defaults. Do not crash the app here.
                _log.Error("[Audio] CRITICAL: pjsua_set_snd_dev2 crashed (caught by SEH) — using PJSIP defaults");
            }
            else
            {
                var error = Native.PjsipBridge.GetError();
                _log.Error($"[Audio] Failed to set devices: {error}");
            }
        }
    }

    public void SetInputVolume(int volume)
    {
        if (!IsNativeAvailable)
            return;
        Native.PjsipBridge.pjsip_bridge_set_input_volume(volume);
    }

    public void SetOutputVolume(int volume)
    {
        if (!IsNativeAvailable)
            return;
        Native.PjsipBridge.pjsip_bridge_set_output_volume(volume);
    }

    public void SetEchoCancellation(bool on)
    {
        if (!IsNativeAvailable)
            return;
        Native.PjsipBridge.pjsip_bridge_set_echo_cancellation(on ? 1 : 0);
    }

    // ==================== CODEC PREFERENCES ====================

    /// <summary>
    /// Returns PJSIP's known codec IDs in their canonical form (e.g. "opus/48000/2",
    /// "PCMU/8000/1", "G729/8000/1"). Empty if SIP is not initialized.
    /// </summary>
    public List<string> AvailableCodecs()
    {
        var result = new List<string>();
        if (!IsInitialized) return result;
        var count = Native.PjsipBridge.pjsip_bridge_get_codec_count();
        for (int i = 0; i < count; i++)
        {
            var id = Native.PjsipBridge.GetCodecId(i);
            if (!string.IsNullOrEmpty(id)) result.Add(id);
        }
        return result;
    }

    /// <summary>
    /// Apply a user-defined codec preference order to PJSIP. Codecs in `preferred`
    /// get progressively lower priority (254 down to 1); codecs NOT in `preferred`
    /// are disabled entirely, so they will not even be offered.
    /// Passing an empty list disables ALL codecs.
    /// Safe to call multiple times — takes effect for the next call.
    /// </summary>
    public void ApplyCodecPriorities(List<string> preferred)
    {
        // The codec list is enumerated from the running stack, so this does nothing before
        // Initialize.
        if (!IsInitialized) return;
        var allKnown = AvailableCodecs();
        if (allKnown.Count == 0) return;

        // A null list is treated as empty, which disables every codec.
        if (preferred == null) preferred = new();

        // Enabled (in user-defined order): 254 down to 1. Not in list: 0 (disabled).
        // Every known codec is set explicitly, otherwise codecs left at PJSIP's
        // default priority would still be negotiable.
        foreach (var codec in allKnown)
        {
            // Match preferred entries by case-insensitive prefix in either
            // direction so e.g. "opus/48000/1" and "opus/48000/2" match.
            var lower = codec.ToLowerInvariant();
            // The prefix match runs in both directions. For example, "opus" matches
            // "opus/48000/2", and "pcmu/8000/1/x" would match "PCMU/8000/1".
            var idx = preferred.FindIndex(p =>
            {
                var pl = p.ToLowerInvariant();
                return lower.StartsWith(pl) || pl.StartsWith(lower);
            });
            // Position 0 gets 254, position 2 gets 252, and anything at position 253 or beyond is
            // held at 1 so it stays enabled.
            int priority = idx >= 0 ? Math.Max(1, 254 - idx) : 0;
            Native.PjsipBridge.pjsip_bridge_set_codec_priority(codec, priority);
        }
        _log.Info($"[Codecs] Applied priorities — enabled order: {string.Join(", ", preferred)}");
    }

    // ==================== CALLBACK HANDLERS ====================

    private bool _rejectNewCalls;

    /// <summary>
    /// Runs on the UI thread. accountId is the PJSUA account id, which is mapped back to the Guid
    /// key in _accounts.
    /// </summary>
    private void HandleRegistrationState(int accountId, int code, string reason)
    {
        // Reverse lookup: PJSUA account id → our account Guid.
        var accountKey = _accounts.FirstOrDefault(kvp => kvp.Value == accountId).Key;
        var accountGuid = accountKey != null && Guid.TryParse(accountKey, out var g) ? g : (Guid?)null;
        var cleanedReason = string.IsNullOrWhiteSpace(reason) ? (string?)null : reason.Trim();

        switch (code)
        {
            case 200:
                OverallRegistrationState = "Registered";
                CurrentError = null;
                if (accountGuid.HasValue)
                    _accountStatuses[accountGuid.Value] = new AccountStatus(accountGuid.Value, RegistrationState.Ok);
                _log.Info("Registered successfully");
                break;
            case 401:
            case 407:
                OverallRegistrationState = "Auth Failed";
                if (accountGuid.HasValue)
                    _accountStatuses[accountGuid.Value] = new AccountStatus(accountGuid.Value, RegistrationState.Failed,
                        cleanedReason != null ? $"Auth failed: {cleanedReason}" : "Auth failed (check username/password)");
                _log.Error($"Registration auth failed: {code} {reason}");
                break;
            // Code 0 is treated as registration still in progress.
            case 0:
                OverallRegistrationState = "Registering...";
                if (accountGuid.HasValue)
                    _accountStatuses[accountGuid.Value] = new AccountStatus(accountGuid.Value, RegistrationState.Progress);
                break;
            default:
                // Codes below 400 that are not 200 or 0 change nothing, apart from the
                // AccountStatuses notification below.
                if (code >= 400)
                {
                    OverallRegistrationState = "Failed";
                    var displayMessage = cleanedReason != null ? $"{code} {cleanedReason}" : $"Error {code}";
                    if (accountGuid.HasValue)
                        _accountStatuses[accountGuid.Value] = new AccountStatus(accountGuid.Value, RegistrationState.Failed, displayMessage);
                    _log.Error($"Registration failed: {displayMessage}");
                }
                break;
        }
        OnPropertyChanged(nameof(AccountStatuses));
    }

    /// <summary>
    /// Every enabled account is re-added through RegisterAccount, which removes any existing PJSUA
    /// account for it first.
    /// </summary>
    public void ReregisterAllAccounts()
    {
        if (!IsNativeAvailable) { _log.Warning(" [SIP] Reregister skipped — native unavailable"); return; }
        var enabled = _settings.Accounts.Where(a => a.Enabled).ToList();
        _log.Info($" [SIP] Reregister requested — {enabled.Count} enabled account(s)");
        foreach (var a in enabled)
        {
            try { RegisterAccount(a); } catch (Exception ex) { _log.Error($" [SIP] Reregister failed for {a.DisplayName}: {ex.Message}"); }
        }
    }

    private void HandleCallState(int callId, int state, string stateText)
    {
        _log.Info($"[CallState] callId={callId} state={state} ({stateText})");

        // Callbacks can arrive for PJSIP calls this service never mapped, or for calls already
        // removed after hangup. Those are ignored.
        if (!_callIdMap.TryGetValue(callId, out var ourCallId))
        {
            _log.Warning($" [CallState] No mapping for callId {callId}");
            return;
        }

        var index = _activeCalls.FindIndex(c => c.Id == ourCallId);
        if (index < 0) return;

        switch (state)
        {
            // These numbers are the call states reported by the native bridge. Values not listed
            // still raise the state-change events, but they leave the state unchanged.
            case 1: // CALLING
                _activeCalls[index].State = CallState.Dialing;
                break;
            case 2: // INCOMING
                _activeCalls[index].State = CallState.Incoming;
                break;
            case 3: // RINGING (alert)
                _activeCalls[index].State = CallState.Ringing;
                break;
            // The CONNECTING state also shows as Ringing, so early-media progress looks like
            // ringing in the UI.
            case 4: // CONNECTING (SIP 183 progress) — still a ringing-type state
                _activeCalls[index].State = CallState.Ringing;
                break;
            // The call timer is started on CONFIRMED for both directions. AnswerCall also starts
            // it, and StartCallTimer stops any previous timer first.
            case 5: // CONFIRMED (answered)
                _activeCalls[index].State = CallState.Connected;
                _activeCalls[index].ConnectTime = DateTime.UtcNow;
                StartCallTimer();
                Ringtone?.StopRingtone();  // defensive in case a tone is still playing
                CommandHooks?.ExecuteHook(CallHookEvent.Answered, _activeCalls[index]);
                PushCustomApiEvent("call_answered", _activeCalls[index]);
                break;
            case 6: // DISCONNECTED
                _activeCalls[index].State = CallState.Ended;
                // The duration counts from connect, not from start, so unanswered calls report 0.
                var duration = _activeCalls[index].ConnectTime is { } ct ? (int)(DateTime.UtcNow - ct).TotalSeconds : 0;
                CommandHooks?.ExecuteHook(CallHookEvent.Ended, _activeCalls[index], duration);
                // Tag the soft-phone notification. If the call was answered
                // it's "call_ended"; otherwise _rejectedCallIds decides
                // whether it was a user decline vs a remote cancel / timeout.
                var endedCall = _activeCalls[index];
                string kind;
                // The notification kind is decided in this order. Any call that was connected is
                // "call_ended". An unanswered call the user declined is "call_rejected". Any other
                // unanswered incoming call is "call_missed". An unanswered outgoing call is
                // "call_ended".
                if (endedCall.ConnectTime != null)        kind = "call_ended";
                else if (_rejectedCallIds.Contains(endedCall.Id)) kind = "call_rejected";
                else if (endedCall.Direction == CallDirection.Incoming) kind = "call_missed";
                else                                       kind = "call_ended";
                // The duration is sent only for answered calls; unanswered ones send null.
                PushCustomApiEvent(kind, endedCall, endedCall.ConnectTime is { } ? duration : (int?)null);
                if (kind == "call_missed") _usageStats.RecordCallMissed();
                // The id is removed once consumed, so the rejected set only holds calls that have
                // not yet disconnected.
                _rejectedCallIds.Remove(endedCall.Id);
                if (IsRecording) StopRecording();
                // Defensive: ring tone may still be on if the call ended in
                // a non-obvious transition.
                Ringtone?.StopRingtone();
                var finalDuration = endedCall.ConnectTime is { } et ? (DateTime.UtcNow - et).TotalSeconds : 0;
                bool wasAnswered = endedCall.ConnectTime is not null;
                if (wasAnswered)
                    _usageStats.RecordTalkSeconds((int)finalDuration);

                // RTP media quality at hangup, logged so calls that connected
                // with no actual media can be spotted afterwards.
                if (_haveStreamStat)
                {
                    // _haveStreamStat is only true after a successful stream poll, so the stored
                    // value is present here.
                    var s = _lastStreamStat!.Value;
                    var rxTotal = s.RxPkt + s.RxLoss;
                    // Loss is counted against received plus lost packets. For example, 990
                    // received and 10 lost gives 1.0%.
                    var lossPct = rxTotal > 0 ? (s.RxLoss * 100.0 / rxTotal) : 0.0;
                    _log.Info($"[Media] call ended codec={( string.IsNullOrEmpty(_callCodec) ? "?" : _callCodec )} " +
                              $"rx jitter avg/max={s.RxJitterAvgMs}/{s.RxJitterMaxMs} ms loss={lossPct:F1}% " +
                              $"discard={s.RxDiscard} pkts={s.RxPkt} dur={(int)finalDuration}s");
                    // Quality is recorded only when a MOS was actually computed. MosScore stays 0
                    // if no sample with packets was taken.
                    if (MosScore > 0)
                        _usageStats.RecordCallQuality(MosScore, s.RxJitterAvgMs, lossPct);
                }
                // The per-call media state is cleared here so the next call's end-of-call log does
                // not reuse this call's stats or codec.
                _haveStreamStat = false;
                _callCodec = "";

                _log.Info($"[SIPService] Saving to history: remote={endedCall.RemoteAddress}, name={endedCall.DisplayName}, direction={endedCall.Direction}, wasAnswered={wasAnswered}");

                // Grab popup and cached PBX/CRM metadata for the history entry;
                // popup data wins, cached data fills the gaps.
                CallInfo? popupInfo = null;
                AMICallInfo? cachedCallInfo = null;
                Dictionary<string, IntegrationData>? crmData = null;
                try
                {
                    popupInfo = App.GetService<FloatingCallWindowManager>()?.GetPopupCallInfo(ourCallId);
                    var appState = App.GetService<AppStateService>();
                    if (appState != null)
                    {
                        cachedCallInfo = appState.GetCachedCallInfo(endedCall.RemoteAddress);
                        crmData = appState.GetCachedCRMData(endedCall.RemoteAddress);
                    }
                }
                catch (Exception ex) { _log.Error($"[SIPService] PBX/CRM info lookup failed: {ex.Message}"); }

                var historyEntry = new CallHistoryEntry(
                    endedCall.RemoteAddress,
                    endedCall.DisplayName,
                    endedCall.Direction,
                    endedCall.StartTime ?? DateTime.UtcNow,
                    finalDuration,
                    wasAnswered)
                {
                    DidNumber           = popupInfo?.DidNumber           ?? cachedCallInfo?.DidNumber,
                    DidDescription      = popupInfo?.DidDescription      ?? cachedCallInfo?.DidDescription,
                    InboundRouteLabel   = popupInfo?.InboundRouteLabel   ?? cachedCallInfo?.InboundRouteLabel,
                    IvrSelection        = popupInfo?.IvrSelection        ?? cachedCallInfo?.IvrPath,
                    IvrName             = popupInfo?.IvrName             ?? cachedCallInfo?.IvrName,
                    QueueName           = popupInfo?.QueueName           ?? cachedCallInfo?.QueueName,
                    QueueDescription    = popupInfo?.QueueDescription    ?? cachedCallInfo?.QueueDescription,
                    WaitTime            = popupInfo?.WaitTime            ?? cachedCallInfo?.QueueWaitTime,
                    TotalWaitTime       = popupInfo?.TotalWaitTime
                };
                // CRM data from the popup is used only if it is non-empty; otherwise the cached
                // CRM data is used.
                var integrationData = popupInfo?.IntegrationData?.Count > 0 ? popupInfo.IntegrationData : crmData;
                if (integrationData is { Count: > 0 })
                {
                    historyEntry.IntegrationData = integrationData;
                }
                _settings.AddToHistory(historyEntry);
                _log.Info($"[SIPService] Call saved to history: {endedCall.RemoteAddress}, duration: {(int)finalDuration}s, entries: {_settings.CallHistory.Count}");

                // Small delay before removing from active calls so UI can show final state
                // Removal is delayed by 1 s so the UI can show the Ended state. It is posted back
                // through RunOnUI because the continuation runs on a pool thread, and the lists
                // here are only touched on the UI thread.
                Threading.Task.Delay(1000).ContinueWith(_ => RunOnUI(() =>
                {
                    _activeCalls.RemoveAll(c => c.Id == ourCallId);
                    _callIdMap.Remove(callId);
                    if (CurrentCall?.Id == ourCallId)
                        CurrentCall = _activeCalls.FirstOrDefault();
                    if (_activeCalls.Count == 0)
                        StopCallTimer();
                    OnPropertyChanged(nameof(ActiveCalls));
                }));
                break;
        }

        // After DISCONNECTED the call is still in the list until the delayed removal, so index is
        // still valid here. CurrentCall is reassigned to the updated element so bindings refresh.
        if (CurrentCall?.Id == ourCallId)
            CurrentCall = _activeCalls.ElementAtOrDefault(index);

        OnCallStateChanged?.Invoke(_activeCalls[index]);
        OnPropertyChanged(nameof(ActiveCalls));
    }

    /// <summary>
    /// Runs on the UI thread with strings already copied from native memory. Every branch that
    /// returns early has already answered or hung up the PJSIP call.
    /// </summary>
    private void HandleIncomingCall(int callId, string callerUri, string callerName, string paiUri = "", string paiName = "", string diversionUri = "")
    {
        _log.Info($"[SIPService] Raw incoming: uri='{callerUri}' name='{callerName}' pai='{paiUri}' paiName='{paiName}' diversion='{diversionUri}'");

        // A hangup is sent before any mapping is made, so a rejected call never enters _callIdMap
        // or _activeCalls.
        if (RejectNewCalls)
        {
            _log.Info("[SIPService] Rejecting incoming call — forced update/downgrade pending");
            Native.PjsipBridge.pjsip_bridge_hangup_call(callId);
            return;
        }

        var number = ParseSIPUri(callerUri);
        var cleanedCallerName = CleanCallerInfo(callerName);

        // ── P-Asserted-Identity override ──────────────────────────────
        // Some PBX configurations put an internal extension in the raw From:
        // header instead of the caller's external number. The real caller ID
        // is carried in P-Asserted-Identity (RFC 3325), so prefer it.
        if (!string.IsNullOrEmpty(paiUri))
        {
            var paiNumber = ParseSIPUri(paiUri);
            if (!string.IsNullOrEmpty(paiNumber))
            {
                _log.Info($"[SIPService] PAI override: '{number}' → '{paiNumber}'");
                number = paiNumber;
            }
            // Also prefer the PAI display name when it is meaningful.
            var paiCleanName = CleanCallerInfo(paiName);
            if (!string.IsNullOrEmpty(paiCleanName) && paiCleanName != "Unknown" && paiCleanName != "<unknown>")
                cleanedCallerName = paiCleanName;
        }

        _log.Info($"[SIPService] Parsed: number='{number}' name='{cleanedCallerName}'");

        var ourCallId = Guid.NewGuid().ToString();
        // The mapping is added before the DND and blocklist checks. On those paths the 486 is sent
        // and no ActiveCall is created.
        _callIdMap[callId] = ourCallId;

        // Attribute the call to the first registered account
        var firstKey = _accounts.Keys.FirstOrDefault();
        var accountGuid = firstKey != null && Guid.TryParse(firstKey, out var g) ? g : Guid.NewGuid();

        // DND check — reject the call with 486 Busy Here if any account is in DND.
        var dndAccount = _settings.Accounts.FirstOrDefault(a => _settings.IsDNDEnabled(a));
        if (dndAccount != null)
        {
            _log.Info($"[SIPService] DND active on '{dndAccount.DisplayName}' — rejecting call from {number} with 486 Busy Here");
            // The status passed to the answer call sets the SIP response code; 486 is Busy Here.
            Native.PjsipBridge.pjsip_bridge_answer_call(callId, 486);
            return;
        }

        // Personal blocklist check — reject with 486 Busy Here if the caller is on
        // the user's blocklist.
        if (_settings.IsNumberBlocked(number))
        {
            _log.Info($"[SIPService] Blocked number — rejecting call from {number}");
            Native.PjsipBridge.pjsip_bridge_answer_call(callId, 486);
            return;
        }

        // If callerName is empty or unknown, use the number
        var isGenericName = string.IsNullOrEmpty(cleanedCallerName)
            || cleanedCallerName == "Unknown"
            || cleanedCallerName == "<unknown>"
            || cleanedCallerName.Equals("unknown", StringComparison.OrdinalIgnoreCase)
            || cleanedCallerName.Equals("<unknown>", StringComparison.OrdinalIgnoreCase);

        var displayName = isGenericName ? number : cleanedCallerName;
        var call = new ActiveCall(number, displayName, CallState.Incoming, CallDirection.Incoming, accountGuid)
        {
            Id = ourCallId,
            StartTime = DateTime.UtcNow,
            IsMuted = IsMuted
        };

        // Store PAI values on the call for caller info display
        if (!string.IsNullOrEmpty(paiUri))
        {
            call.PaiUri = paiUri;
            call.PaiName = paiName;
        }

        // Store Diversion URI for redirected-call tracking
        if (!string.IsNullOrEmpty(diversionUri))
        {
            call.DiversionUri = diversionUri;
            var divNumber = ParseSIPUri(diversionUri);
            if (!string.IsNullOrEmpty(divNumber))
                _log.Info($"[SIPService] Call redirected from: {divNumber}");
        }

        _activeCalls.Add(call);
        IncomingCall = call;
        _usageStats.RecordCallReceived();
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        // Pre-enrich the call metadata from cached data BEFORE the ring
        // notification fires.
        try
        {
            App.GetService<AppStateService>()?.EnrichCallFromCachedWS(call);
        }
        catch (Exception ex)
        {
            _log.Error($"[SIPService] EnrichCallFromCachedWS failed: {ex.Message}");
        }

        // Ordering: fire OnIncomingCall first, then OnCallStateChanged, so
        // incoming-call handlers start before state-change UI takes focus.
        _log.Debug($"[SIPService] HandleIncomingCall: firing OnIncomingCall");
        // Each subscriber call is wrapped in try/catch, so one failing handler does not stop the
        // ringtone or the later notifications.
        try { OnIncomingCall?.Invoke(call); }
        catch (Exception ex) { _log.Error($"[SIPService] OnIncomingCall subscriber threw: {ex.Message}"); }
        _log.Debug($"[SIPService] HandleIncomingCall: OnIncomingCall done [{stopwatch.ElapsedMilliseconds}ms]");

        _log.Debug($"[SIPService] HandleIncomingCall: firing OnCallStateChanged");
        try { OnCallStateChanged?.Invoke(call); }
        catch (Exception ex) { _log.Error($"[SIPService] OnCallStateChanged subscriber threw: {ex.Message}"); }
        _log.Debug($"[SIPService] HandleIncomingCall: OnCallStateChanged done [{stopwatch.ElapsedMilliseconds}ms]");

        // Play ring tone AFTER both notifications have dispatched.
        _log.Debug($"[SIPService] HandleIncomingCall: starting ringtone");
        try { Ringtone?.PlayRingtone(); }
        catch (Exception ex) { _log.Error($"[SIPService] Ringtone play failed: {ex.Message}"); }
        _log.Debug($"[SIPService] HandleIncomingCall: ringtone dispatched [{stopwatch.ElapsedMilliseconds}ms]");

        try { CommandHooks?.ExecuteHook(CallHookEvent.Incoming, call); }
        catch (Exception ex) { _log.Error($"[SIPService] Command hook (incoming) failed: {ex.Message}"); }
        _log.Debug($"[SIPService] HandleIncomingCall: command hook done [{stopwatch.ElapsedMilliseconds}ms]");
        PushCustomApiEvent("call_ringing", call);

        _log.Debug($"[SIPService] HandleIncomingCall: COMPLETE [{stopwatch.ElapsedMilliseconds}ms total] — {number}");
        _log.Info($"Incoming call from {number}");
        OnPropertyChanged(nameof(ActiveCalls));
    }

    private void HandleBLFState(string extensionUri, int state)
    {
        _log.Info($"[BLF] Callback received: uri={extensionUri} state={state}");

        // Strip sip: prefix and domain from URI
        var ext = extensionUri;
        // The search is for "sip:" anywhere in the string, so a display-name prefix before the URI
        // is dropped too. For example, "<sip:201@pbx>" becomes "201".
        var sipIdx = extensionUri.IndexOf("sip:", StringComparison.OrdinalIgnoreCase);
        if (sipIdx >= 0)
        {
            ext = extensionUri[(sipIdx + 4)..];
            var atIdx = ext.IndexOf('@');
            if (atIdx >= 0) ext = ext[..atIdx];
        }

        var blfStatus = state switch
        {
            1 => BLFStatus.Available,
            2 => BLFStatus.Busy,
            3 => BLFStatus.Ringing,
            4 => BLFStatus.Offline,
            _ => BLFStatus.Unknown
        };

        var emoji = blfStatus switch
        {
            BLFStatus.Available => "✅",
            BLFStatus.Busy => "🟡",
            BLFStatus.Ringing => "🟠",
            BLFStatus.Offline => "🔴",
            _ => "⚪"
        };
        _log.Info($"{emoji} [BLF] {ext} -> {blfStatus}");

        // An extension seen for the first time compares against the default BLFStatus.
        // OnBLFStateChanged fires on every callback, but the collection notification fires only on
        // a change.
        var oldStatus = _blfStatuses.GetValueOrDefault(ext);
        _blfStatuses[ext] = blfStatus;

        if (oldStatus != blfStatus)
        {
            _log.Info($"[BLF] Status changed: {ext} {oldStatus} -> {blfStatus}");
            OnPropertyChanged(nameof(BlfStatuses));
        }

        OnBLFStateChanged?.Invoke(ext, blfStatus);
    }

    /// <summary>
    /// The previous timers are stopped first, so repeated calls (answer plus CONFIRMED) never leave
    /// two timers ticking.
    /// </summary>
    private void StartCallTimer()
    {
        StopCallTimer();
        CallDuration = 0;
        _callTimer = new System.Timers.Timer(1000);
        // Timer ticks fire on pool threads. All state changes go through RunOnUI so the properties
        // and lists are only touched on the UI thread.
        _callTimer.Elapsed += (_, _) => RunOnUI(() => { CallDuration += 1; PollMosScore(); });
        _callTimer.AutoReset = true;
        _callTimer.Start();

        // VU meter polls signal levels at ~30 fps (every 33 ms) for a smooth
        // animation; the decay constant gives the bars a weighted fall-off.
        _vuTimer = new System.Timers.Timer(1000.0 / 30.0);
        _vuTimer.Elapsed += (_, _) => RunOnUI(() => PollSignalLevel());
        _vuTimer.AutoReset = true;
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

    // Poll PJSIP's per-call signal level for mic + speaker. The bridge reports
    // 0..255 per direction; we normalise to 0..1 and apply decay on every UI tick.
    private const double VuDecayFactor = 0.88;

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
            // Scale the raw level by a display gain that follows the user's
            // volume setting, then apply a sqrt perceptual curve so normal
            // speech fills a useful part of the bar.
            double outputDisplayGain = VuVolumeToGain(_settings.AudioSettings.OutputVolume);
            double inputDisplayGain  = VuVolumeToGain(_settings.AudioSettings.InputVolume);

            // The first argument selects which signal is read; the result code must be 0 before
            // either level is used.
            int rcRx = Native.PjsipBridge.pjsip_bridge_get_signal_level(0, out var rawRxLevel, out var rawTxLevel);
            if (rcRx != 0)
            {
                // Bridge or PJSUA not ready — silent zero.
                MicLevel = 0;
                SpeakerLevel = 0;
                return;
            }

            // The raw levels run from 0 to 255. For example, a raw 64 at gain 1.0 is about 0.25,
            // and its square root gives a bar of 0.5.
            double rxScaled = (rawRxLevel / 255.0) * outputDisplayGain;
            double txScaled = (rawTxLevel / 255.0) * inputDisplayGain;
            double speakerTarget = Math.Min(Math.Sqrt(Math.Min(rxScaled, 1.0)), 1.0);
            double micTarget     = Math.Min(Math.Sqrt(Math.Min(txScaled, 1.0)), 1.0);

            // Fast attack, decaying fall: the bar jumps up immediately when the
            // level exceeds the decayed previous value.
            SpeakerLevel = Math.Max(speakerTarget, SpeakerLevel * VuDecayFactor);
            MicLevel     = Math.Max(micTarget,     MicLevel     * VuDecayFactor);
        }
        catch
        {
            MicLevel = 0;
            SpeakerLevel = 0;
        }
    }

    // Slider → display-gain multiplier. Linear in the bottom half (0 → 1.0),
    // then steeper above 50 % up to 4.0 at full volume.
    private static double VuVolumeToGain(float sliderValue)
    {
        double v = sliderValue * 100.0;     // 0..100 percent
        if (v <= 0) return 0;
        if (v >= 100) return 4.0;            // hard clip guard at full
        if (v <= 50) return v / 50.0;        // 0..50% maps to 0..1.0
        return 1.0 + (v - 50.0) * 0.06;      // 50..100% → 1.0..4.0
    }

    // ==================== MOS (MEDIA QUALITY) ====================

    /// <summary>
    /// True when PollMosScore saw the received RTP packet count unchanged
    /// for 30 consecutive polls (~30 s) on the current call — i.e. the
    /// media stream froze. Cleared when packets flow again.
    /// </summary>
    public bool MediaFrozenDetected { get; private set; }

    /// <summary>Reset watchdog state on new call so a fresh call doesn't inherit
    /// a stuck classification from the previous one.</summary>
    public void ResetMediaWatchdogState()
    {
        // The baselines go back to zero, so on the first poll the whole cumulative packet count
        // counts as that poll's delta.
        _prevRxPkt = 0;
        _prevRxLoss = 0;
        _mediaFrozenPollCount = 0;
        MediaFrozenDetected = false;
    }

    private uint _prevRxPkt;
    private uint _prevRxLoss;
    private int  _mediaFrozenPollCount;
    private DateTime _lastMediaRecoveryAt = DateTime.MinValue;
    // 30 polls × ~1s = ~30 s of frozen media before we announce the freeze,
    // comfortably past the media warm-up at call start.
    private const int MediaFrozenThreshold = 30;

    /// <summary>
    /// Runs once a second from the call timer on the UI thread. It does three jobs: keeps the last
    /// stream stats for the call-end log, watches for frozen RTP, and updates MosScore. MosScore
    /// becomes 0 whenever stats cannot be read.
    /// </summary>
    private void PollMosScore()
    {
        if (!IsInitialized || !IsNativeAvailable || CurrentCall is null)
        {
            MosScore = 0;
            return;
        }
        var pjsipCallId = _callIdMap.FirstOrDefault(kvp => kvp.Value == CurrentCall.Id);
        if (!_callIdMap.ContainsValue(CurrentCall.Id))
        {
            MosScore = 0;
            return;
        }
        try
        {
            var rc = Native.PjsipBridge.pjsip_bridge_get_stream_stat(pjsipCallId.Key, out var stat);
            if (rc != 0) { MosScore = 0; return; }
            // Stash the last successful stat for the call-end summary log.
            _lastStreamStat = stat;
            _haveStreamStat = true;
            // Read the negotiated codec once per call. Used for the call-end Media line.
            if (string.IsNullOrEmpty(_callCodec))
            {
                try { _callCodec = Native.PjsipBridge.GetCallCodec(pjsipCallId.Key); } catch { }
            }

            // Media-frozen detection: if the received packet count stays flat
            // for 30 polls (~30 s), the media path died mid-call. Latch the flag
            // and unlatch when packets resume.
            double deltaLoss = stat.RxLoss - _prevRxLoss;
            double deltaPkt  = stat.RxPkt  - _prevRxPkt;
            _prevRxPkt  = stat.RxPkt;
            _prevRxLoss = stat.RxLoss;
            // A zero delta is a frozen interval. Returning early here also keeps the division at
            // the loss-rate step from running with zero packets.
            if (deltaPkt <= 0)
            {
                _mediaFrozenPollCount++;
                // The check is '==' rather than '>=', so the warning and the recovery attempt fire
                // once per freeze. A longer freeze keeps counting past the threshold without
                // retrying until packets flow and the counter resets.
                if (_mediaFrozenPollCount == MediaFrozenThreshold)
                {
                    MediaFrozenDetected = true;
                    // The freeze duration in the log assumes one poll per second.
                    _log?.Warning($"[MediaWatchdog] RTP freeze detected on call id={CurrentCall.Id} — rx stuck at {stat.RxPkt} for ~{MediaFrozenThreshold}s. Issuing hold+resume to renegotiate media.");

                    // Auto-recover: force a fresh SDP exchange via hold+resume.
                    // Throttle: only run the recovery once per 120 s so the
                    // hold+resume cycle doesn't spam renegotiations.
                    bool skipThrottle = (DateTime.UtcNow - _lastMediaRecoveryAt).TotalSeconds <= 120;
                    if (!skipThrottle && !_isPausedForNetwork)
                    {
                        _lastMediaRecoveryAt = DateTime.UtcNow;
                        // The PJSIP call id is captured now because the async body runs later,
                        // when CurrentCall may already point elsewhere.
                        int pjId = pjsipCallId.Key;
                        var dispatcher = System.Windows.Application.Current?.Dispatcher;
                        if (dispatcher != null)
                        {
                            dispatcher.BeginInvoke(new System.Action(async () =>
                            {
                                // Only one renegotiation at a time — if network
                                // recovery or another watchdog run holds the gate,
                                // skip silently.
                                var acquired = await _reinviteGate.WaitAsync(0);
                                if (!acquired)
                                {
                                    _log?.Info("[MediaWatchdog] re-INVITE skipped — another renegotiation in progress");
                                    return;
                                }
                                try
                                {
                                    Native.PjsipBridge.pjsip_bridge_hold_call(pjId);
                                    await System.Threading.Tasks.Task.Delay(1000);
                                    Native.PjsipBridge.pjsip_bridge_resume_call(pjId);
                                }
                                catch (Exception ex)
                                {
                                    _log?.Error($"[MediaWatchdog] recovery failed: {ex.Message}");
                                }
                                finally { _reinviteGate.Release(); }
                            }));
                        }
                    }
                }
                // Skip the MOS update for any poll without packets — there is
                // no representative sample for this interval.
                return;
            }
            // Packets are flowing again, so any freeze run is cleared. The logged seconds assume
            // the one-second poll interval.
            if (_mediaFrozenPollCount > 0)
            {
                if (MediaFrozenDetected)
                    _log?.Info($"[MediaWatchdog] RTP flow recovered after {_mediaFrozenPollCount}s");
                _mediaFrozenPollCount = 0;
                MediaFrozenDetected = false;
            }
            // Loss rate during the receive interval
            // The loss is expressed as a percentage of the packets received in this interval only.
            // For example, 2 lost and 48 received gives about 4.17.
            double lossRate = deltaLoss / deltaPkt * 100.0;  // %

            // Current RTT + jitter used as the delay/variance inputs to G.107.
            double jitterMs = stat.RxJitterMs;
            double rttMs = stat.RttMs;

            // G.107 simplified: R = 94.2 − Id − Ie, MOS = f(R).
            // Id (delay impairment) grows with end-to-end delay.
            // Ie (effective equipment impairment) grows with loss.
            double r = 94.2;
            // Effective one-way delay is half the RTT plus jitter. For example, RTT 40 ms and
            // jitter 5 ms gives ed = 25.
            double ed = rttMs / 2.0 + jitterMs;
            // Delay impairment is 0.024 per ms, with an extra 0.11 per ms above 177.3 ms. For ed =
            // 25 it is 0.6, so R = 93.6 when there is no loss.
            double delayImpair = ed > 177.3 ? 0.024 * ed + 0.11 * (ed - 177.3) : 0.024 * ed;
            r -= delayImpair;
            // Any non-zero loss costs at least 7 points, then grows logarithmically with the loss
            // figure. A loss of 0 leaves R untouched.
            double equipImpair = lossRate > 0 ? 7.0 + 30.0 * Math.Log(1 + 15.0 * lossRate) / Math.Log(16) : 0;
            r -= equipImpair;
            // R is clamped to 0..100 before mapping, so the 'r > 100' branch below never fires
            // after this clamp.
            r = Math.Max(0, Math.Min(100, r));
            // Classic ITU-T R → MOS mapping
            double mos;
            if (r < 6.5) mos = 1.0;
            else if (r > 100) mos = 4.5;
            else mos = 1.0 + 0.035 * r + r * (r - 60) * (100 - r) * 7.0e-6;
            // The score is rounded to one decimal place for display.
            MosScore = Math.Round(mos, 1);
        }
        catch { MosScore = 0; }
    }

    /// <summary>
    /// Show a modal alert on the UI thread.
    /// </summary>
    private static void PresentNoAudioAlert(string message)
    {
        try
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            System.Action show = () => System.Windows.MessageBox.Show(
                message, "Cannot place call",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            // Invoke blocks the calling thread until the user dismisses the dialog.
            if (dispatcher.CheckAccess()) show();
            else dispatcher.Invoke(show);
        }
        catch { /* never let alert presentation crash the call path */ }
    }

}
