/*
 * Presents one SIP call in a WPF popup. It exposes the call's state, caller identity, audio
 * levels, and PBX and CRM details as bindable properties, and turns button commands into
 * SIPService calls. A popup is set up either by InitializeFromCall, for a live call that starts
 * the 500 ms poll and maybe the duration timer, or by InitializeFromHistory, for an ended snapshot
 * that starts no timers. Live changes arrive through SIPService events, which are marshalled to
 * the dispatcher, and through the poll, which detects a removed call and merges cached data via
 * UpdateFromAMI and UpdateFromCRM. Properties computed from other properties only refresh because
 * each source setter or update method raises PropertyChanged for them. Cleanup or Dispose stops
 * the timers and unsubscribes from SIPService.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using NorroLor.Helpers;
using NorroLor.Models;
using NorroLor.Services;

namespace NorroLor.ViewModels;

/// <summary>
/// ViewModel for the in-call popup.
/// Full AMI callerID parsing, CRM integration data, per-event visibility toggles,
/// PBX info section, auto-close countdown, wait time timer.
/// </summary>
public class CallPopupViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Source for every call action, the audio meters, MOS and recording state. The constructor
    /// subscribes to its events, so the publisher holds a reference to this instance until Cleanup
    /// or Dispose removes the handlers.
    /// </summary>
    private readonly SIPService _sipService;
    private readonly SettingsService _settingsService;
    private readonly LogService _log;
    /// <summary>
    /// Can be null when the constructor gets no mapping service; the label getters use ?. so they
    /// fall back to the AMI descriptions.
    /// </summary>
    private readonly LabelMappingService _labelMapping;
    /// <summary>
    /// Can be null, and CanUseRecording then reports false.
    /// </summary>
    private readonly FeatureGateService _featureGate;
    /// <summary>
    /// Can be null, and TryEnrichDisplayNameFromContacts then returns at once.
    /// </summary>
    private readonly ContactsService _contacts;
    /// <summary>
    /// Set only by InitializeFromCall, so it stays null for history popups; it is the argument
    /// passed to answer, decline, hangup, hold and resume.
    /// </summary>
    private ActiveCall? _activeCall;
    /// <summary>
    /// Matched against ActiveCall.Id in OnCallStateChanged and in the poll, so events and list
    /// entries for other calls are ignored.
    /// </summary>
    private string _callId = "";
    private bool _isFromHistory;
    private CallState _callState;
    private CallDirection _callDirection;
    private bool _autoCloseActive;

    // ── Core call properties ──

    public string CallId
    {
        get => _callId;
        set => SetProperty(ref _callId, value);
    }

    public bool IsFromHistory
    {
        get => _isFromHistory;
        set => SetProperty(ref _isFromHistory, value);
    }

    public CallState CallState
    {
        get => _callState;
        set
        {
            // SetProperty returns true only when the value actually changed. Every property
            // computed from CallState must be raised here, or its binding keeps a stale value.
            if (SetProperty(ref _callState, value))
            {
                OnPropertyChanged(nameof(CallStateText));
                OnPropertyChanged(nameof(IsIncoming));
                OnPropertyChanged(nameof(IsConnected));
                OnPropertyChanged(nameof(IsEnded));
                OnPropertyChanged(nameof(IsActive));
                OnPropertyChanged(nameof(ShowAnswerReject));
                OnPropertyChanged(nameof(ShowCallControls));
                OnPropertyChanged(nameof(ShowOutgoingCancel));
                OnPropertyChanged(nameof(ShowEndedActions));
                OnPropertyChanged(nameof(StatusDotText));
            }
        }
    }

    public CallDirection CallDirection
    {
        get => _callDirection;
        set
        {
            // Only the two caption properties are raised here; they are the ones computed from
            // direction alone.
            if (SetProperty(ref _callDirection, value))
            {
                OnPropertyChanged(nameof(DirectionText));
                OnPropertyChanged(nameof(DirectionLabel));
            }
        }
    }

    /// <summary>
    /// Connected shows the live Duration text, which stays current because the Duration setter
    /// re-raises this property on every tick. For example, a call ended after 95 s reads "Call
    /// Ended — 01:35". States not listed use GetDisplayName.
    /// </summary>
    public string CallStateText => CallState switch
    {
        Models.CallState.Incoming => "Ringing...",
        Models.CallState.Ringing => "Ringing...",
        Models.CallState.EarlyMedia => "Ringing...",
        Models.CallState.Connecting => "Connecting...",
        Models.CallState.Dialing => "Dialing...",
        Models.CallState.Connected => Duration,
        Models.CallState.Held => "On Hold",
        Models.CallState.Ended => $"Call Ended — {Duration}",
        _ => CallState.GetDisplayName()
    };
    /// <summary>
    /// Needs both an incoming direction and a state before answering. Connecting still counts as
    /// ringing here, so the answer UI stays until the state becomes Connected.
    /// </summary>
    public bool IsIncoming => CallDirection == CallDirection.Incoming &&
        (CallState is Models.CallState.Incoming or Models.CallState.Ringing or Models.CallState.EarlyMedia or Models.CallState.Connecting);
    public bool IsConnected => CallState is Models.CallState.Connected or Models.CallState.Held;
    public bool IsEnded => CallState == Models.CallState.Ended;
    /// <summary>
    /// Idle and Ended both count as inactive.
    /// </summary>
    public bool IsActive => !IsEnded && CallState != Models.CallState.Idle;

    // ── Call action visibility ──
    // Ringing + Incoming → Answer / Reject
    public bool ShowAnswerReject => CallDirection == CallDirection.Incoming &&
        (CallState is Models.CallState.Incoming or Models.CallState.Ringing or Models.CallState.EarlyMedia or Models.CallState.Connecting);
    // Connected / On Hold → Mute, Hold, DTMF, Transfer, Record, Hang Up
    public bool ShowCallControls => IsConnected;
    // Ringing + Outgoing → Cancel / Hang Up
    public bool ShowOutgoingCancel => CallDirection == CallDirection.Outgoing &&
        (CallState is Models.CallState.Dialing or Models.CallState.Connecting or Models.CallState.Ringing or Models.CallState.EarlyMedia);
    // Ended → (no action buttons)
    public bool ShowEndedActions => IsEnded;

    // ── Recording ──
    public bool IsRecording => _sipService.IsRecording;
    /// <summary>
    /// Whether this licence tier allows in-call recording.
    /// </summary>
    public bool CanUseRecording => _featureGate?.CanUseRecording ?? false;

    /// <summary>
    /// Background paint for the Rec button. Idle: subtle gray fill (matches other
    /// control buttons like Mute / Hold). Recording: solid red, surfacing the
    /// active state at a glance.
    /// </summary>
    public System.Windows.Media.Brush RecordButtonBackground => IsRecording
        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE5, 0x39, 0x35))   // strong red
        : (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("SubtleFillColorTertiaryBrush");

    /// <summary>
    /// Foreground (text + icon) paint for the Rec button. White on red when
    /// recording (high contrast); the standard primary text color otherwise.
    /// </summary>
    public System.Windows.Media.Brush RecordButtonForeground => IsRecording
        ? System.Windows.Media.Brushes.White
        : (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("TextFillColorPrimaryBrush");

    /// <summary>
    /// Caption for the Rec button. Recording shows "Stop" so the operator sees an
    /// explicit toggleable state. Idle shows the standard "Rec" caption.
    /// </summary>
    public string RecordButtonLabel => IsRecording ? "Stop" : "Rec";

    /// <summary>
    /// DirectionText is the full heading and DirectionLabel the short tag; any other direction
    /// value falls back to "Call" in both.
    /// </summary>
    public string DirectionText => CallDirection switch
    {
        CallDirection.Incoming => "Incoming Call",
        CallDirection.Outgoing => "Outgoing Call",
        _ => "Call"
    };
    public string DirectionLabel => CallDirection switch
    {
        CallDirection.Incoming => "Incoming",
        CallDirection.Outgoing => "Outgoing",
        _ => "Call"
    };

    /// <summary>
    /// Set true by HandleCallEnded while the countdown runs. Cleared when the countdown reaches
    /// zero or when KeepOpen is used.
    /// </summary>
    public bool AutoCloseActive
    {
        get => _autoCloseActive;
        set => SetProperty(ref _autoCloseActive, value);
    }

    /// <summary>
    /// Kept fresh because the Duration setter raises it.
    /// </summary>
    public string EndedDurationText => $"Duration: {Duration}";

    /// <summary>
    /// Status glyph for the top-bar — filled circle for every state.
    /// </summary>
    public string StatusDotText => CallState switch
    {
        Models.CallState.Ringing or Models.CallState.Incoming => "●",
        Models.CallState.Connected => "●",
        Models.CallState.Held => "●",
        Models.CallState.Dialing or Models.CallState.Connecting => "●",
        Models.CallState.Ended => "●",
        _ => "●"
    };

    // ── Caller info ──

    private string _displayName = "";
    /// <summary>
    /// Can be replaced after InitializeFromCall by a contact name from
    /// TryEnrichDisplayNameFromContacts.
    /// </summary>
    public string DisplayName
    {
        get => _displayName;
        set => SetProperty(ref _displayName, value);
    }

    private string _displayNumber = "";
    /// <summary>
    /// Holds the remote address. It is also the key for the cache poll (through PhoneNumber) and
    /// the text copied by CopyNumberCommand.
    /// </summary>
    public string DisplayNumber
    {
        get => _displayNumber;
        set => SetProperty(ref _displayNumber, value);
    }
    /// <summary>
    /// Read from the current settings object each time it is evaluated; no change notification for
    /// it is raised in this class.
    /// </summary>
    public bool ShowCallerID => _settingsService.CallPopupSettings.ShowCallerID;

    // ── Call diversion display ──
    private string _diversionDisplay = "";
    /// <summary>"Redirected from {number}" — populated when the call carries a
    /// diversion URI. Empty for normal direct-dial calls.</summary>
    public string DiversionDisplay
    {
        // Setting this does not raise HasDiversion itself; InitializeFromCall raises that after
        // assigning the text.
        get => _diversionDisplay;
        set => SetProperty(ref _diversionDisplay, value);
    }
    /// <summary>True when DiversionDisplay is non-empty.</summary>
    public bool HasDiversion => !string.IsNullOrEmpty(DiversionDisplay);

    // ── Call state flags ──

    private bool _isMuted;
    private bool _isHeld;

    /// <summary>
    /// ExecuteMute flips this locally, and every state event then overwrites it with the call's own
    /// IsMuted value.
    /// </summary>
    public bool IsMuted
    {
        get => _isMuted;
        set => SetProperty(ref _isMuted, value);
    }

    /// <summary>
    /// ExecuteHold flips this before the call confirms. OnCallStateChanged overwrites it with
    /// call.IsHeld and also reads the previous value to detect a bounced attended transfer.
    /// </summary>
    public bool IsHeld
    {
        get => _isHeld;
        set => SetProperty(ref _isHeld, value);
    }

    // ── Duration ──

    private string _duration = "00:00";
    /// <summary>
    /// Text from FormatDuration, either "mm:ss" or "h:mm:ss". A change re-raises the two strings
    /// built from it.
    /// </summary>
    public string Duration
    {
        get => _duration;
        set
        {
            if (SetProperty(ref _duration, value))
            {
                OnPropertyChanged(nameof(CallStateText));
                OnPropertyChanged(nameof(EndedDurationText));
            }
        }
    }
    /// <summary>
    /// Plain pass-throughs to SIPService; their change notifications are forwarded by
    /// OnSipPropertyChanged.
    /// </summary>
    public double MicLevel => _sipService.MicLevel;
    public double SpeakerLevel => _sipService.SpeakerLevel;

    /// <summary>
    /// A score of zero or below means there is no measurement yet, so MosText is empty and
    /// HasMosScore is false. A score of 4.27 shows as "MOS 4.3".
    /// </summary>
    public double MosScore => _sipService.MosScore;
    public string MosText => MosScore > 0 ? $"MOS {MosScore:F1}" : "";
    public bool HasMosScore => MosScore > 0;

    // ── Volume ──

    public float InputVolume
    {
        // Stored as a fraction in the audio settings and sent to SIP as an integer percent. The
        // cast truncates, so 0.75 becomes 75 and 0.999 becomes 99. Equal values skip both the
        // write and the SIP call.
        get => _settingsService.AudioSettings.InputVolume;
        set
        {
            if (_settingsService.AudioSettings.InputVolume != value)
            {
                _settingsService.AudioSettings.InputVolume = value;
                _sipService.SetInputVolume((int)(value * 100f));
                OnPropertyChanged(nameof(InputVolume));
            }
        }
    }

    /// <summary>
    /// Same fraction-to-percent conversion as InputVolume, applied to playback volume.
    /// </summary>
    public float OutputVolume
    {
        get => _settingsService.AudioSettings.OutputVolume;
        set
        {
            if (_settingsService.AudioSettings.OutputVolume != value)
            {
                _settingsService.AudioSettings.OutputVolume = value;
                _sipService.SetOutputVolume((int)(value * 100f));
                OnPropertyChanged(nameof(OutputVolume));
            }
        }
    }

    // ── PBX AMI data ──

    private CallInfo? _callInfo;
    /// <summary>
    /// Dependents are raised only when a different object is assigned. Changing fields inside the
    /// same CallInfo needs the explicit raises done in UpdateFromAMI and UpdateFromCRM.
    /// </summary>
    public CallInfo? PBXCallInfo
    {
        get => _callInfo;
        set
        {
            if (SetProperty(ref _callInfo, value))
            {
                OnPropertyChanged(nameof(HasPBXInfo));
                OnPropertyChanged(nameof(DIDDisplay));
                OnPropertyChanged(nameof(IVRDisplay));
                OnPropertyChanged(nameof(QueueDisplay));
                OnPropertyChanged(nameof(WaitTimeDisplay));
                OnPropertyChanged(nameof(HasCRMData));
                OnPropertyChanged(nameof(ShowCRMData));
                OnPropertyChanged(nameof(CRMDataEntries));
            }
        }
    }

    /// <summary>
    /// True when any DID, IVR, queue or wait field is present; the caller-side fields do not count.
    /// </summary>
    public bool HasPBXInfo => PBXCallInfo != null &&
        (!string.IsNullOrEmpty(PBXCallInfo.DidNumber) ||
         !string.IsNullOrEmpty(PBXCallInfo.DidDescription) ||
         !string.IsNullOrEmpty(PBXCallInfo.IvrSelection) ||
         !string.IsNullOrEmpty(PBXCallInfo.IvrName) ||
         !string.IsNullOrEmpty(PBXCallInfo.QueueName) ||
         PBXCallInfo.WaitTime != null ||
         PBXCallInfo.TotalWaitTime != null);

    /// <summary>
    /// DID display: "DID Number (Label)"
    /// </summary>
    public string? DIDDisplay
    {
        get
        {
            // A null result hides the row. The suffix comes from the first of these that is set:
            // the configured label, then the AMI DID description, then the inbound route label;
            // with none, the bare number is shown. For example, DID "200" mapped to "Sales" shows
            // as "200 (Sales)".
            if (!_settingsService.CallPopupSettings.ShowDID) return null;
            var did = PBXCallInfo?.DidNumber;
            if (string.IsNullOrEmpty(did)) return null;
            // Apply inverse label lookup
            var label = _labelMapping?.GetDIDLabel(did);
            if (!string.IsNullOrEmpty(label)) return $"{did} ({label})";
            // Fallback to AMI inbound route label
            var desc = PBXCallInfo?.DidDescription;
            if (!string.IsNullOrEmpty(desc)) return $"{did} ({desc})";
            var route = PBXCallInfo?.InboundRouteLabel;
            if (!string.IsNullOrEmpty(route)) return $"{did} ({route})";
            return did;
        }
    }

    /// <summary>
    /// IVR display with label lookup: "Press 2 → Sales"
    /// </summary>
    public string? IVRDisplay
    {
        get
        {
            if (!_settingsService.CallPopupSettings.ShowIVR) return null;
            var ivrName = PBXCallInfo?.IvrName;
            var ivrPath = PBXCallInfo?.IvrSelection;
            // The IVR name is the lookup key when it is not null; otherwise the selection is used.
            // Unlike DID and queue, a mapped label replaces the value entirely rather than being
            // appended in parentheses.
            var connector = ivrName ?? ivrPath;
            if (string.IsNullOrEmpty(connector)) return null;
            var label = _labelMapping?.GetIVRLabel(connector);
            if (!string.IsNullOrEmpty(label)) return label;
            return !string.IsNullOrEmpty(ivrName) ? ivrName : ivrPath;
        }
    }

    /// <summary>
    /// Queue display with label lookup: "200 (Reception)"
    /// </summary>
    public string? QueueDisplay
    {
        get
        {
            // A configured queue label is preferred, then the AMI queue description, both shown in
            // parentheses after the queue name.
            if (!_settingsService.CallPopupSettings.ShowQueue) return null;
            var queue = PBXCallInfo?.QueueName;
            if (string.IsNullOrEmpty(queue)) return null;
            var label = _labelMapping?.GetQueueLabel(queue);
            if (!string.IsNullOrEmpty(label)) return $"{queue} ({label})";
            var desc = PBXCallInfo?.QueueDescription;
            if (!string.IsNullOrEmpty(desc)) return $"{queue} ({desc})";
            return queue;
        }
    }

    /// <summary>
    /// Wait time display with AMI timestamp base + local 1-second count-up.
    /// </summary>
    public string? WaitTimeDisplay
    {
        get
        {
            if (!_settingsService.CallPopupSettings.ShowWaitTime) return null;
            // The base is TotalWaitTime when present, otherwise WaitTime, and the local count-up
            // is added to it. For example, base 50 plus 25 ticks gives 75, shown as "1m 15s"; a
            // total of 42 gives "42s".
            var totalBase = PBXCallInfo?.TotalWaitTime ?? PBXCallInfo?.WaitTime;
            if (totalBase == null) return null;
            var elapsed = totalBase.Value + _waitTimeElapsed;
            return elapsed < 60 ? $"{elapsed}s" : $"{elapsed / 60}m {elapsed % 60}s";
        }
    }

    /// <summary>
    /// Whether any CRM data is available to display.
    /// </summary>
    public bool HasCRMData => PBXCallInfo?.IntegrationData?.Count > 0;

    /// <summary>CRM rows show when the popup setting allows them and there is CRM data.</summary>
    public bool ShowCRMData => _settingsService.CallPopupSettings.ShowIntegrationData && HasCRMData;

    /// <summary>
    /// Parsed CRM/integration data entries for rendering.
    /// </summary>
    public IEnumerable<CRMDataEntry> CRMDataEntries
    {
        get
        {
            // An iterator that rebuilds the rows on each enumeration, so raising CRMDataEntries
            // makes the binding re-read the current dictionary. Each source gives a header, then
            // Name, Company, Agent, Email, Notes and Link when they are not empty, then custom
            // fields, then display fields.
            var data = PBXCallInfo?.IntegrationData;
            if (data == null) yield break;

            // The header label upper-cases the first character of the source key, so "crm" becomes
            // "Crm". The header carries the URL so it can act as a link, and the URL is listed
            // again as a "Link" row.
            foreach (var (source, integData) in data)
            {
                // Header with URL; its FieldIcon is the source's icon.
                yield return new CRMDataEntry
                {
                    Source = source,
                    Label = $"{char.ToUpper(source[0])}{source[1..]}",
                    IsHeader = true,
                    HasUrl = !string.IsNullOrEmpty(integData.Url),
                    UrlValue = integData.Url ?? ""
                };

                // Customer name if available
                if (!string.IsNullOrEmpty(integData.CustomerName))
                {
                    yield return new CRMDataEntry
                    {
                        Source = source,
                        Label = "Name",
                        Value = integData.CustomerName
                    };
                }

                // Company
                if (!string.IsNullOrEmpty(integData.CompanyName))
                    yield return new CRMDataEntry
                    {
                        Source = source,
                        Label = "Company",
                        Value = integData.CompanyName
                    };

                // Agent
                if (!string.IsNullOrEmpty(integData.Agent))
                    yield return new CRMDataEntry
                    {
                        Source = source,
                        Label = "Agent",
                        Value = integData.Agent
                    };

                // Email
                if (!string.IsNullOrEmpty(integData.Email))
                    yield return new CRMDataEntry
                    {
                        Source = source,
                        Label = "Email",
                        Value = integData.Email
                    };

                // Notes
                if (!string.IsNullOrEmpty(integData.Notes))
                    yield return new CRMDataEntry
                    {
                        Source = source,
                        Label = "Notes",
                        Value = integData.Notes
                    };

                // URL
                if (!string.IsNullOrEmpty(integData.Url))
                    yield return new CRMDataEntry
                    {
                        Source = source,
                        Label = "Link",
                        Value = integData.Url
                    };

                // Custom fields
                foreach (var (label, value) in integData.CustomFields)
                {
                    // Custom fields come out in the dictionary's enumeration order, with no icon
                    // or colour.
                    yield return new CRMDataEntry
                    {
                        Source = source,
                        Label = label,
                        Value = value
                    };
                }

                // Display fields
                foreach (var field in integData.DisplayFields)
                {
                    // Display fields bring their own icon and colour, which the view can use in
                    // place of the defaults.
                    yield return new CRMDataEntry
                    {
                        Source = source,
                        Label = field.Label,
                        Value = field.Value,
                        CustomIcon = field.Icon,
                        CustomColor = field.Color
                    };
                }
            }
        }
    }

    /// <summary>
    /// Phone number shortcut.
    /// </summary>
    public string PhoneNumber => DisplayNumber;

    // ── Update from AMI/Integration ──

    // Track wait timer state
    private DispatcherTimer? _waitTimer;
    /// <summary>
    /// Reset to 0 when the wait timer starts and increased by one on each tick. WaitTimeDisplay
    /// adds it to the AMI base.
    /// </summary>
    private int _waitTimeElapsed; // seconds elapsed since AMI data received

    /// <summary>
    /// Update popup with parsed AMI caller ID data.
    /// Also starts the wait time timer on first receipt of wait time data.
    /// </summary>
    public void UpdateFromAMI(AMICallInfo amiInfo, int? totalWait = null)
    {
        // Reuses the existing CallInfo or creates one. isNewInfo is true only when none existed;
        // the setter below then raises everything. Otherwise the reference is unchanged, the
        // setter raises nothing, and the explicit raises at the end are needed.
        var info = PBXCallInfo ?? new CallInfo();
        var isNewInfo = info != _callInfo;

        // Each AMI field overwrites only when it is not null, so later partial events add to
        // earlier data and never erase it.
        info.DidNumber = amiInfo.DidNumber ?? info.DidNumber;
        info.DidDescription = amiInfo.DidDescription ?? info.DidDescription;
        info.InboundRouteLabel = amiInfo.InboundRouteLabel ?? info.InboundRouteLabel;
        info.IvrName = amiInfo.IvrName ?? info.IvrName;
        info.IvrSelection = amiInfo.IvrPath ?? info.IvrSelection;
        info.QueueName = amiInfo.QueueName ?? info.QueueName;
        info.QueueDescription = amiInfo.QueueDescription ?? info.QueueDescription;
        info.WaitTime = amiInfo.QueueWaitTime ?? info.WaitTime;
        // TotalWaitTime is replaced only when the caller passes a value; the poll calls this
        // without one.
        if (totalWait != null) info.TotalWaitTime = totalWait.Value;
        if ((info.TotalWaitTime ?? info.WaitTime) != null)
        {
            // Start timer on first receipt
            if (info.WaitTimeReceivedAt == null)
            {
                info.WaitTimeReceivedAt = DateTime.UtcNow;
                StartWaitTimer();
            }
        }
        info.Channel = amiInfo.Channel ?? info.Channel;
        info.UniqueId = amiInfo.UniqueId ?? info.UniqueId;

        PBXCallInfo = info;

        // Only the PBX properties are raised because AMI data never touches the CRM fields.
        if (!isNewInfo)
        {
            OnPropertyChanged(nameof(HasPBXInfo));
            OnPropertyChanged(nameof(DIDDisplay));
            OnPropertyChanged(nameof(IVRDisplay));
            OnPropertyChanged(nameof(QueueDisplay));
            OnPropertyChanged(nameof(WaitTimeDisplay));
        }
    }

    /// <summary>
    /// Update popup with CRM integration data.
    /// </summary>
    public void UpdateFromCRM(Dictionary<string, IntegrationData> crmData)
    {
        // Merges per source: a source key that arrives again replaces that source's earlier data,
        // and other sources are kept.
        var info = PBXCallInfo ?? new CallInfo();
        var isNewInfo = info != _callInfo;

        foreach (var (source, data) in crmData)
        {
            info.IntegrationData[source] = data;
        }

        PBXCallInfo = info;

        if (!isNewInfo)
        {
            OnPropertyChanged(nameof(HasCRMData));
            OnPropertyChanged(nameof(ShowCRMData));
            OnPropertyChanged(nameof(CRMDataEntries));
        }

        // sameRef shows whether the explicit raises were used or the setter raised everything.
        _log.Info($"[CallPopupVM] CRM data applied: {crmData.Count} sources, sameRef={!isNewInfo}, HasCRMData={HasCRMData}");
    }

    // ── Transfer ──

    private bool _showTransfer;
    public bool ShowTransfer
    {
        get => _showTransfer;
        set => SetProperty(ref _showTransfer, value);
    }

    private string _transferNumber = "";
    public string TransferNumber
    {
        get => _transferNumber;
        set => SetProperty(ref _transferNumber, value);
    }

    // ── DTMF ──

    private bool _showDTMF;
    public bool ShowDTMF
    {
        get => _showDTMF;
        set => SetProperty(ref _showDTMF, value);
    }

    // ── Auto-close ──

    private int _autoCloseCountdown;
    public int AutoCloseCountdown
    {
        get => _autoCloseCountdown;
        // AutoCloseText is empty whenever the countdown is zero or below, which hides the caption.
        set { if (SetProperty(ref _autoCloseCountdown, value)) OnPropertyChanged(nameof(AutoCloseText)); }
    }

    public string AutoCloseText => AutoCloseCountdown > 0 ? $"Closing in {AutoCloseCountdown}s" : "";

    private bool _showCopiedFeedback;
    public bool ShowCopiedFeedback
    {
        get => _showCopiedFeedback;
        set => SetProperty(ref _showCopiedFeedback, value);
    }

    /// <summary>
    /// Read once in the constructor, so a later settings change does not affect this popup. The
    /// delay itself is re-read in HandleCallEnded.
    /// </summary>
    private bool _autoCloseEnabled;
    private DispatcherTimer? _autoCloseTimer;
    private DispatcherTimer? _durationTimer;
    /// <summary>
    /// The 500 ms poll is started only by InitializeFromCall; history popups never create it.
    /// </summary>
    private DispatcherTimer? _callCheckTimer;

    // ── Commands ──

    public RelayCommand AnswerCommand { get; }
    public RelayCommand RejectCommand { get; }
    public RelayCommand HangupCommand { get; }
    public RelayCommand MuteCommand { get; }
    public RelayCommand HoldCommand { get; }
    public RelayCommand<string> DTMFCommand { get; }
    public RelayCommand ToggleDTMFCommand { get; }
    public RelayCommand ToggleTransferCommand { get; }
    public RelayCommand ToggleRecordingCommand { get; }
    public RelayCommand BlindTransferCommand { get; }

    /// <summary>
    /// Attended transfer — sends the configured attended-transfer DTMF code followed by
    /// the target extension. The caller can be introduced to the recipient before the
    /// transfer completes, or it can be aborted with <see cref="CancelTransferCommand"/>.
    /// </summary>
    public RelayCommand AttendedTransferCommand { get; }

    /// <summary>
    /// Opposite of attended transfer — sends the configured cancel-attended-transfer
    /// DTMF code.
    /// </summary>
    public RelayCommand CancelTransferCommand { get; }
    public RelayCommand CopyNumberCommand { get; }
    public RelayCommand KeepOpenCommand { get; }
    public RelayCommand MessageCommand { get; }
    public RelayCommand CloseCommand { get; }

    // ── Events ──

    public event EventHandler? CloseRequested;
    public event EventHandler? SendMessageRequested;

    // ── Constructor ──

    public CallPopupViewModel(
        SIPService sipService,
        SettingsService settingsService,
        LogService log,
        LabelMappingService? labelMapping = null,
        FeatureGateService? featureGate = null,
        ContactsService? contacts = null)
    {
        // The optional services are stored with the null-forgiving operator but can still be null;
        // every member that uses them checks for null first.
        _sipService = sipService;
        _settingsService = settingsService;
        _log = log;
        _labelMapping = labelMapping!;
        _featureGate = featureGate!;
        _contacts = contacts!;

        // Each command wraps a private Execute method or a short lambda. MessageCommand and
        // CloseCommand only raise events for the owning window to handle.
        AnswerCommand = new RelayCommand(ExecuteAnswer);
        RejectCommand = new RelayCommand(ExecuteReject);
        HangupCommand = new RelayCommand(ExecuteHangup);
        MuteCommand = new RelayCommand(ExecuteMute);
        HoldCommand = new RelayCommand(ExecuteHold);
        DTMFCommand = new RelayCommand<string>(ExecuteDTMF);
        ToggleDTMFCommand = new RelayCommand(() => ShowDTMF = !ShowDTMF);
        ToggleTransferCommand = new RelayCommand(() => ShowTransfer = !ShowTransfer);
        ToggleRecordingCommand = new RelayCommand(ExecuteToggleRecording);
        BlindTransferCommand = new RelayCommand(ExecuteBlindTransfer);
        AttendedTransferCommand = new RelayCommand(ExecuteAttendedTransfer);
        CancelTransferCommand = new RelayCommand(ExecuteCancelTransfer);
        CopyNumberCommand = new RelayCommand(ExecuteCopyNumber);
        KeepOpenCommand = new RelayCommand(ExecuteKeepOpen);
        MessageCommand = new RelayCommand(() => SendMessageRequested?.Invoke(this, EventArgs.Empty));
        CloseCommand = new RelayCommand(() => CloseRequested?.Invoke(this, EventArgs.Empty));

        // Subscribe to call state changes
        _sipService.OnCallStateChanged += OnCallStateChanged;
        // Subscribe to level meter + MOS + recording updates
        _sipService.PropertyChanged += OnSipPropertyChanged;

        // Load settings
        var settings = _settingsService.CallPopupSettings;
        // The countdown starts from the configured delay; HandleCallEnded loads it again before
        // counting down.
        _autoCloseEnabled = settings.AutoClose;
        _autoCloseCountdown = settings.AutoCloseDelay;
    }

    /// <summary>
    /// Try to resolve a friendlier display name from the local contacts list. Only runs
    /// when DisplayName is empty, equal to the raw number, or "Unknown".
    /// Display-only resolution, never pushed back to the call.
    /// </summary>
    private void TryEnrichDisplayNameFromContacts(string? phoneNumber)
    {
        // Returns at once without a contacts service or a usable number.
        if (_contacts == null || string.IsNullOrWhiteSpace(phoneNumber)) return;

        var current = (DisplayName ?? "").Trim();
        var raw = phoneNumber.Trim();
        // A contact name replaces only a placeholder: an empty name, the number itself, the number
        // with or without a leading '+' (so "+1234" against "1234" matches), or "Unknown" in any
        // case.
        var needsLookup = string.IsNullOrEmpty(current)
            || current == raw
            || current.TrimStart('+') == raw.TrimStart('+')
            || string.Equals(current, "Unknown", StringComparison.OrdinalIgnoreCase);
        if (!needsLookup) return;

        try
        {
            var match = _contacts.LookupContact(phoneNumber);
            // A match whose name is blank or equals the number is ignored, so a contact stored
            // without a name never overwrites anything.
            if (match != null && !string.IsNullOrWhiteSpace(match.Name) && match.Name != phoneNumber)
            {
                DisplayName = match.Name;
                _log.Info($"[CallPopupVM] Resolved contact name '{match.Name}' for {phoneNumber}");
            }
        }
        catch (Exception ex)
        {
            // Contact lookup is a UX nicety, not a correctness gate — log and continue.
            _log.Error($"[CallPopupVM] Contact lookup failed for {phoneNumber}: {ex.Message}");
        }
    }

    private void OnSipPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Re-raises SIPService changes under this view model's own property names. Any other
        // property name is ignored.
        switch (e.PropertyName)
        {
            case nameof(SIPService.MicLevel): OnPropertyChanged(nameof(MicLevel)); break;
            case nameof(SIPService.SpeakerLevel): OnPropertyChanged(nameof(SpeakerLevel)); break;
            case nameof(SIPService.MosScore):
                OnPropertyChanged(nameof(MosScore));
                OnPropertyChanged(nameof(MosText));
                OnPropertyChanged(nameof(HasMosScore));
                break;
            case nameof(SIPService.IsRecording):
                // Toggle drives several derived props
                OnPropertyChanged(nameof(IsRecording));
                OnPropertyChanged(nameof(RecordButtonBackground));
                OnPropertyChanged(nameof(RecordButtonForeground));
                OnPropertyChanged(nameof(RecordButtonLabel));
                break;
        }
    }

    /// <summary>
    /// Initialize from an active call.
    /// </summary>
    public void InitializeFromCall(ActiveCall call)
    {
        // Takes a snapshot of the call. After this, only state events and the poll update it.
        _activeCall = call;
        CallId = call.Id;
        CallState = call.State;
        CallDirection = call.Direction;
        DisplayName = call.DisplayName;
        DisplayNumber = call.RemoteAddress;
        IsMuted = call.IsMuted;
        IsHeld = call.IsHeld;

        PBXCallInfo = call.CallInfo;

        // Copied so the duration counts from the real connect moment. A null value means the call
        // is not connected yet, and OnCallStateChanged uses that to start the timer only once.
        _connectTime = call.ConnectTime;

        // Fall back to the local contacts list when no caller name was passed
        TryEnrichDisplayNameFromContacts(call.RemoteAddress);

        // Diversion — show "Redirected from <ext>" line under the caller name
        if (!string.IsNullOrEmpty(call.DiversionUri))
        {
            // Removes "sip:" and keeps the part before '@', so "sip:205@host" shows "Redirected
            // from 205". A URI without '@' is shown whole.
            var beforeHost = call.DiversionUri.Replace("sip:", "").Split('@').FirstOrDefault() ?? call.DiversionUri;
            DiversionDisplay = $"Redirected from {beforeHost}";
            OnPropertyChanged(nameof(HasDiversion));
        }

        // Calls that are not yet connected start the timer later, when the Connected event
        // arrives.
        if (call.State == Models.CallState.Connected)
        {
            StartDurationTimer();
        }

        // Poll for call end and cached AMI/CRM data
        StartCallCheckTimer();

        // Logs the state the popup was opened with.
        _log.Info($"[CallPopupVM] Initialized for call {call.Id}: {call.DisplayName} ({call.State})");
    }

    /// <summary>
    /// Initialize from a call history entry.
    /// </summary>
    public void InitializeFromHistory(CallHistoryEntry entry)
    {
        // A history popup starts no timers and has no active call. IsFromHistory also stops
        // HandleCallEnded from starting the auto-close.
        IsFromHistory = true;
        CallId = entry.Id.ToString();
        CallState = Models.CallState.Ended;
        CallDirection = entry.Direction;
        DisplayName = entry.DisplayName;
        DisplayNumber = entry.RemoteAddress;
        // entry.Duration is passed as seconds to FormatDuration.
        Duration = FormatDuration(entry.Duration);

        // Create CallInfo from history entry's AMI data
        // so the popup can display PBX info (DID, IVR, etc.) and CRM data
        if (entry.DidNumber != null || entry.InboundRouteLabel != null ||
            entry.QueueName != null || entry.IvrName != null || entry.IvrSelection != null ||
            entry.TotalWaitTime != null || entry.WaitTime != null ||
            (entry.IntegrationData?.Count > 0))
        {
            // Built only when at least one of the checked AMI or CRM fields is present; otherwise
            // PBXCallInfo stays null and the PBX and CRM sections stay hidden.
            PBXCallInfo = new CallInfo
            {
                Id = entry.Id.ToString(),
                CallerNumber = entry.RemoteAddress,
                CallerName = entry.DisplayName,
                Direction = entry.Direction,
                DidNumber = entry.DidNumber,
                DidDescription = entry.DidDescription,
                InboundRouteLabel = entry.InboundRouteLabel,
                IvrSelection = entry.IvrSelection,
                IvrName = entry.IvrName,
                QueueName = entry.QueueName,
                QueueDescription = entry.QueueDescription,
                WaitTime = entry.WaitTime,
                TotalWaitTime = entry.TotalWaitTime,
                IntegrationData = entry.IntegrationData ?? new()
            };
        }
    }

    // ── Commands ──

    private void ExecuteAnswer()
    {
        // The state change that follows comes back through OnCallStateChanged and moves the UI to
        // Connected.
        _sipService.AnswerCall(_activeCall);
    }

    private void ExecuteReject()
    {
        // Decline an incoming call and close the popup.
        _sipService.DeclineCall(_activeCall);
        // Unlike hangup, reject closes the popup straight away without waiting for the Ended
        // event.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ExecuteHangup()
    {
        // The popup closes when the call-state Ended event fires (via the auto-close path),
        // so the user first sees "Call Ended" as confirmation.
        _sipService.Hangup(_activeCall);
    }

    /// <summary>
    /// Toggle call recording — click once to start, click again to stop.
    /// </summary>
    private void ExecuteToggleRecording()
    {
        // Logs the state before the toggle, to help trace recording problems.
        _log.Info($"[CallPopupVM] Record button clicked — currentlyRecording={_sipService.IsRecording}, callConnected={IsConnected}, callId={CallId}");
        try
        {
            // The direction is chosen from the service's current IsRecording value. The raises
            // below run right after the call, in addition to any that OnSipPropertyChanged
            // forwards.
            if (_sipService.IsRecording)
                _sipService.StopRecording();
            else
                _sipService.StartRecording();
            // Notify bindings so the button background/foreground and label flip.
            OnPropertyChanged(nameof(IsRecording));
            OnPropertyChanged(nameof(RecordButtonBackground));
            OnPropertyChanged(nameof(RecordButtonForeground));
            OnPropertyChanged(nameof(RecordButtonLabel));
        }
        catch (Exception ex)
        {
            // On failure the raises above are skipped and the error is only logged, so the button
            // keeps its previous look.
            _log.Error($"[CallPopupVM] Recording toggle failed: {ex.Message}");
        }
    }

    private void ExecuteMute()
    {
        // The local flag flips on the assumption that the toggle worked; the next state event
        // replaces it with the call's value.
        _sipService.ToggleMute();
        IsMuted = !IsMuted;
    }

    private void ExecuteHold()
    {
        // Chooses resume or hold from the local IsHeld flag, then flips the flag to match.
        if (IsHeld)
        {
            _sipService.Resume(_activeCall);
        }
        else
        {
            _sipService.Hold(_activeCall);
        }
        IsHeld = !IsHeld;
    }

    private void ExecuteDTMF(string? digit)
    {
        if (!string.IsNullOrEmpty(digit))
        {
            // A null or empty digit sends nothing.
            _sipService.SendDTMF(digit);
        }
    }

    private void ExecuteBlindTransfer()
    {
        // Nothing happens when no target is entered. The feature code and the trimmed target are
        // sent as one DTMF string, so " 205 " becomes the code followed by "205".
        if (string.IsNullOrWhiteSpace(TransferNumber)) return;

        // Send the blind-transfer feature code plus target as DTMF.
        FeatureCodes codes = _settingsService!.FeatureCodes;
        _sipService.SendDTMF(codes.BlindTransfer + TransferNumber.Trim());
        ShowTransfer = false;
        TransferNumber = "";
    }

    /// <summary>
    /// Tracks one attended transfer. The pending flag is cleared by the 60 s timeout, by cancel, or
    /// by bounce detection in OnCallStateChanged.
    /// </summary>
    private bool _attendedTransferPending;
    private string _attendedTransferTarget = "";
    private DateTime _attendedTransferStartedUtc;
    private DispatcherTimer? _attendedTransferTimer;
    private string _transferStatusMessage = "";

    /// <summary>Transient status message shown in the transfer panel after an attended
    /// transfer initiates / cancels / bounces. Empty string when no message.</summary>
    public string TransferStatusMessage
    {
        get => _transferStatusMessage;
        private set
        {
            if (SetProperty(ref _transferStatusMessage, value))
                OnPropertyChanged(nameof(HasTransferStatus));
        }
    }
    /// <summary>
    /// Lets the view hide the status line when the message is empty.
    /// </summary>
    public bool HasTransferStatus => !string.IsNullOrEmpty(_transferStatusMessage);

    /// <summary>
    /// Send the attended-transfer feature code + target as DTMF via SIPService.
    /// </summary>
    private void ExecuteAttendedTransfer()
    {
        if (string.IsNullOrWhiteSpace(TransferNumber)) return;
        FeatureCodes codes = _settingsService!.FeatureCodes;
        string target = TransferNumber.Trim();
        _sipService.SendDTMF(codes.AttendedTransfer + target);
        ShowTransfer = false;
        TransferNumber = "";

        // The target and start time are kept for the cancel message and the bounce log entry.
        _attendedTransferPending = true;
        _attendedTransferTarget = target;
        _attendedTransferStartedUtc = DateTime.UtcNow;
        TransferStatusMessage = $"Transferring to {target}… press Cancel ({codes.CancelAttendedTransfer}) to abort";

        // Any earlier timeout is stopped first, so an older transfer's tick cannot clear the
        // message for this one.
        _attendedTransferTimer?.Stop();
        // If neither cancel nor bounce happens within 60 s, the pending flag and the message are
        // cleared without further notice.
        _attendedTransferTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _attendedTransferTimer.Tick += (_, _) =>
        {
            _attendedTransferTimer?.Stop();
            if (_attendedTransferPending)
            {
                _attendedTransferPending = false;
                TransferStatusMessage = "";
            }
        };
        _attendedTransferTimer.Start();

        _log.Info($"[Transfer] Attended transfer initiated to {target} (DTMF {codes.AttendedTransfer})");
    }
    private void ExecuteCancelTransfer()
    {
        FeatureCodes codes = _settingsService!.FeatureCodes;
        // The cancel code is sent even when no transfer is pending; the status message and log
        // entry appear only when one was pending.
        _sipService.SendDTMF(codes.CancelAttendedTransfer);
        ShowTransfer = false;
        TransferNumber = "";

        if (_attendedTransferPending)
        {
            _attendedTransferPending = false;
            _attendedTransferTimer?.Stop();
            TransferStatusMessage = "Transfer to " + _attendedTransferTarget + " cancelled — back on original call";
            // The cancel message stays for 8 s.
            ScheduleClearTransferStatus(TimeSpan.FromSeconds(8));
            _log.Info($"[Transfer] User cancelled attended transfer to {_attendedTransferTarget}");
        }
    }

    private void ScheduleClearTransferStatus(TimeSpan after)
    {
        // A one-shot timer: it stops itself on its first tick and then clears the message.
        DispatcherTimer t = new DispatcherTimer { Interval = after };
        t.Tick += (_, _) => { t.Stop(); TransferStatusMessage = ""; };
        t.Start();
    }

    private void ExecuteCopyNumber()
    {
        try
        {
            // Any clipboard exception is swallowed, and the copied feedback is then not shown.
            System.Windows.Clipboard.SetText(DisplayNumber);
            ShowCopiedFeedback = true;
            // Reset after 2 seconds
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // The feedback flag resets 2 s later through its own one-shot timer.
            timer.Tick += (_, _) => { ShowCopiedFeedback = false; timer.Stop(); };
            timer.Start();
        }
        catch { /* clipboard may fail in some environments */ }
    }

    private void ExecuteKeepOpen()
    {
        // Stops the countdown and zeroes it, which also empties AutoCloseText; the popup then
        // stays open until closed by hand.
        _autoCloseTimer?.Stop();
        _autoCloseTimer = null;
        AutoCloseCountdown = 0;
        AutoCloseActive = false;
    }

    // ── Call State Monitoring ──

    private void OnCallStateChanged(ActiveCall call)
    {
        // Events for other calls are dropped before anything is sent to the dispatcher.
        if (call.Id != CallId) return;

        // Dispatch to WPF UI thread (this callback can fire from SIP service thread)
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // The previous hold flag is captured before IsHeld is overwritten, so the
            // held-to-unheld change can be detected below.
            var wasHeld = IsHeld;
            CallState = call.State;
            IsMuted = call.IsMuted;
            IsHeld = call.IsHeld;

            // Update CallInfo if AMI data arrived
            if (call.CallInfo != null)
            {
                // Only a non-null CallInfo replaces the current one, so an event without AMI data
                // keeps what the popup already shows.
                PBXCallInfo = call.CallInfo;
            }

            // The null check means only the first Connected event starts the duration, and a
            // return from hold does not reset it. The wait count-up stops because the caller is no
            // longer waiting.
            if (call.State == Models.CallState.Connected && _connectTime == null)
            {
                _connectTime = DateTime.UtcNow;
                StartDurationTimer();
                StopWaitTimer();
            }
            else if (call.State == Models.CallState.Ended)
            {
                // Stops the timers and may start the auto-close countdown.
                HandleCallEnded();
            }

            // A call coming back from hold to Connected while an attended transfer is
            // pending means the consult call bounced back to the original party.
            if (_attendedTransferPending &&
                wasHeld && !IsHeld &&
                call.State == NorroLor.Models.CallState.Connected)
            {
                // A bounce needs all four conditions: a pending transfer, a call that was held, is
                // no longer held and is Connected. The timeout is stopped, and the message stays
                // for 12 s.
                _attendedTransferPending = false;
                _attendedTransferTimer?.Stop();
                TransferStatusMessage = "Consult call to " + _attendedTransferTarget + " did not connect — back on the original call";
                _log.Warning($" [Transfer] Attended transfer to {_attendedTransferTarget} bounced back after {(DateTime.UtcNow - _attendedTransferStartedUtc).TotalSeconds:F0}s");
                ScheduleClearTransferStatus(TimeSpan.FromSeconds(12));
            }
        });
    }

    private void HandleCallEnded()
    {
        // This can run more than once for one call, once from the state event and once from the
        // poll. The old countdown timer is stopped before a new one is made, so only one counts
        // down.
        StopDurationTimer();
        StopWaitTimer();

        // Don't auto-close popups opened from history — user needs time to copy contact info
        if (IsFromHistory) return;

        if (_autoCloseEnabled)
        {
            // The delay is re-read from settings at this point. With a delay of 5, the ticks count
            // 4, 3, 2, 1, 0 and the popup closes after about 5 s. With a delay of 0, the first
            // tick reaches -1 and the popup closes after 1 s.
            AutoCloseCountdown = _settingsService.CallPopupSettings.AutoCloseDelay;
            AutoCloseActive = true;
            _autoCloseTimer?.Stop();
            _autoCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _autoCloseTimer.Tick += (_, _) =>
            {
                AutoCloseCountdown--;
                if (AutoCloseCountdown <= 0)
                {
                    _autoCloseTimer.Stop();
                    AutoCloseActive = false;
                    CloseRequested?.Invoke(this, EventArgs.Empty);
                }
            };
            _autoCloseTimer.Start();
        }
    }

    // ── Duration Timer ──

    private void StartDurationTimer()
    {
        // Any previous timer is removed first, so only one updates Duration. The first update
        // comes 1 s after start, because no tick runs at once.
        StopDurationTimer();
        _durationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _durationTimer.Tick += (_, _) =>
        {
            // Elapsed time is measured from _connectTime in UTC, so delayed ticks never add drift.
            if (_connectTime.HasValue)
            {
                var elapsed = DateTime.UtcNow - _connectTime.Value;
                Duration = FormatDuration(elapsed.TotalSeconds);
            }
        };
        _durationTimer.Start();
    }

    private void StopDurationTimer()
    {
        _durationTimer?.Stop();
        _durationTimer = null;
    }

    // ── Wait Timer ──

    private void StartWaitTimer()
    {
        // The guard keeps a running count-up; the count resets to 0 only when a new timer is
        // created.
        if (_waitTimer != null) return; // Already running
        _waitTimeElapsed = 0;
        _waitTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _waitTimer.Tick += (_, _) =>
        {
            // The timer stops itself once the call is connected or ended, which leaves the last
            // wait value shown.
            if (IsConnected || IsEnded) { StopWaitTimer(); return; }
            _waitTimeElapsed++;
            OnPropertyChanged(nameof(WaitTimeDisplay));
        };
        _waitTimer.Start();
    }

    private void StopWaitTimer()
    {
        _waitTimer?.Stop();
        _waitTimer = null;
    }

    // When the call was connected
    private DateTime? _connectTime;

    /// <summary>
    /// Runs every 500 ms until Cleanup or Dispose.
    /// </summary>
    private void StartCallCheckTimer()
    {
        _callCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _callCheckTimer.Tick += (_, _) =>
        {
            // Check if call was removed from active calls
            var call = _sipService.ActiveCalls.FirstOrDefault(c => c.Id == CallId);
            // A call missing from ActiveCalls is treated as ended, which covers calls that end
            // without a state event reaching this popup.
            if (call == null && CallState != Models.CallState.Ended)
            {
                CallState = Models.CallState.Ended;
                HandleCallEnded();
            }

            // Poll the AppStateService cache for AMI and CRM data the popup may have missed.
            try
            {
                // The service is looked up from the app on every tick, and any exception in this
                // block is swallowed.
                var appState = App.GetService<AppStateService>();
                if (appState != null)
                {
                    // Apply cached AMI data if present
                    var amiData = appState.GetCachedCallInfo(PhoneNumber);
                    // Cached AMI data is merged on every tick. WaitTimeReceivedAt keeps the merge
                    // from restarting the wait timer, though the PBX properties are raised each
                    // time.
                    if (amiData != null)
                        UpdateFromAMI(amiData);

                    // Apply CRM data if popup is missing it
                    var crmData = appState.GetCachedCRMData(PhoneNumber);
                    // CRM data is taken from the cache only while the popup has none, so cache
                    // changes after that are not merged.
                    if (crmData != null && !HasCRMData)
                        UpdateFromCRM(crmData);
                }
            }
            catch { /* Cache poll is best-effort */ }
        };
        _callCheckTimer.Start();
    }

    private void StopCallCheckTimer()
    {
        _callCheckTimer?.Stop();
        _callCheckTimer = null;
    }

    /// <summary>
    /// Hours appear only from one hour up and are not wrapped at 24. For example, 95 s gives
    /// "01:35" and 3725 s gives "1:02:05".
    /// </summary>
    private static string FormatDuration(double seconds)
    {
        var ts = TimeSpan.FromSeconds(seconds);
        return ts.TotalHours >= 1
            ? $"{(int)ts.TotalHours}:{ts.Minutes:D2}:{ts.Seconds:D2}"
            : $"{ts.Minutes:D2}:{ts.Seconds:D2}";
    }

    /// <summary>
    /// Stops the timers through the Stop helpers, which also null the fields. Removing a handler
    /// that is not subscribed does nothing, so calling both Cleanup and Dispose is harmless.
    /// </summary>
    public void Cleanup()
    {
        StopDurationTimer();
        StopCallCheckTimer();
        StopWaitTimer();
        _autoCloseTimer?.Stop();
        _sipService.OnCallStateChanged -= OnCallStateChanged;
        _sipService.PropertyChanged -= OnSipPropertyChanged;
    }

    /// <summary>
    /// Same teardown as Cleanup, except the timer fields are only stopped and not set to null.
    /// </summary>
    public void Dispose()
    {
        _durationTimer?.Stop();
        _callCheckTimer?.Stop();
        _waitTimer?.Stop();
        _autoCloseTimer?.Stop();
        _sipService.OnCallStateChanged -= OnCallStateChanged;
        _sipService.PropertyChanged -= OnSipPropertyChanged;
    }
}
