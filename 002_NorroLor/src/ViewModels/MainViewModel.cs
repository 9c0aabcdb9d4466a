/*
 * Backs the main window of a SIP softphone: the dial box, call history, contacts, BLF (busy lamp
 * field) panel, in-call controls, registration indicator, error banner and contact editor. The
 * text in DialNumber also works as a search filter. The visible history and contact lists are
 * recomputed on every read, filtered by that text and capped by both a feature-gate limit and a
 * growing page size. User commands mostly forward to SIPService, often prefixing a feature code
 * from settings to a number. The constructor builds the commands and subscribes to service events.
 * Each event handler defers its UI work through Application.Current's dispatcher and does nothing
 * when there is no application. Cleanup stops the timers and detaches the call events.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using NorroLor.Helpers;
using NorroLor.Models;
using NorroLor.Services;

namespace NorroLor.ViewModels;

public class MainViewModel : ObservableObject
{
    private readonly SIPService _sipService;
    private readonly SettingsService _settingsService;
    private readonly FeatureGateService _featureGate;
    private readonly LicenseService _licenseService;
    private readonly ContactsService _contactsService;
    private readonly LogService _log;

    /// <summary>
    /// The window opens on the History tab.
    /// </summary>
    private MainTab _selectedTab = MainTab.History;
    public MainTab SelectedTab
    {
        get => _selectedTab;
        set => SetProperty(ref _selectedTab, value);
    }

    private string _dialNumber = "";
    public string DialNumber
    {
        get => _dialNumber;
        set
        {
            // The filtered lists, their "more" flags and CanDial are all computed from DialNumber,
            // so each edit raises them all and the bound lists refilter as the user types.
            if (SetProperty(ref _dialNumber, value))
            {
                OnPropertyChanged(nameof(FilteredCallHistory));
                OnPropertyChanged(nameof(HasMoreHistory));
                OnPropertyChanged(nameof(FilteredContacts));
                OnPropertyChanged(nameof(HasMoreContacts));
                OnPropertyChanged(nameof(CanDial));
            }
        }
    }

    /// <summary>
    /// This is DialCommand's can-execute, so dialing is refused while the box is empty or only
    /// whitespace.
    /// </summary>
    public bool CanDial => !string.IsNullOrWhiteSpace(DialNumber);

    private SIPAccount? _selectedAccount;
    public SIPAccount? SelectedAccount
    {
        get => _selectedAccount;
        set
        {
            // DND and the registration indicator are per account, so picking another account
            // refreshes both.
            if (SetProperty(ref _selectedAccount, value))
            {
                UpdateRegistrationStates();
                OnPropertyChanged(nameof(IsDNDEnabled));
                OnPropertyChanged(nameof(DNDButtonText));
            }
        }
    }

    /// <summary>
    /// RefreshAccounts and OnActiveExtensionChanged replace this collection as a whole rather than
    /// editing it. The setter's change notification makes bound lists rebind to the new instance.
    /// </summary>
    private ObservableCollection<SIPAccount> _accounts = new();
    public ObservableCollection<SIPAccount> Accounts
    {
        get => _accounts;
        set => SetProperty(ref _accounts, value);
    }

    /// <summary>
    /// DND is read from the selected account, or from the settings' default account when none is
    /// selected. With neither account present, it reads false.
    /// </summary>
    public bool IsDNDEnabled
    {
        get
        {
            var acct = SelectedAccount ?? _settingsService.DefaultAccount;
            return acct != null && _settingsService.IsDNDEnabled(acct);
        }
        set
        {
            var acct = SelectedAccount ?? _settingsService.DefaultAccount;
            // With no account there is nothing to change. Raising the event anyway makes a bound
            // toggle read the value again and snap back to false.
            if (acct == null) { OnPropertyChanged(); return; }
            // ToggleDND flips the stored state, so it is called only when the stored state differs
            // from the requested one. Setting true when DND is already on does nothing.
            if (_settingsService.IsDNDEnabled(acct) != value)
                _settingsService.ToggleDND(acct);
            OnPropertyChanged();
            OnPropertyChanged(nameof(DNDButtonText));
        }
    }

    /// <summary>
    /// Holds the overall registration string that SIPService reports, copied in by
    /// UpdateRegistrationStates.
    /// </summary>
    private string _registrationStatusText = "Not registered";
    public string RegistrationStatusText
    {
        get => _registrationStatusText;
        set => SetProperty(ref _registrationStatusText, value);
    }

    /// <summary>
    /// Drives the registration indicator. UpdateRegistrationStates sets it from the selected
    /// account's status, or from the overall string when that status is missing.
    /// </summary>
    private RegistrationState _registrationState = RegistrationState.None;
    public RegistrationState RegistrationState
    {
        get => _registrationState;
        set => SetProperty(ref _registrationState, value);
    }

    /// <summary>
    /// LoadCallHistory clears and refills this collection in place, newest first, so bindings to it
    /// stay valid.
    /// </summary>
    public ObservableCollection<CallHistoryEntry> CallHistory { get; } = new();

    /// <summary>
    /// Starts at 50 rows and grows by 50 with each LoadMoreHistoryCommand.
    /// </summary>
    private int _historyPageSize = 50;
    public int HistoryPageSize
    {
        get => _historyPageSize;
        set
        {
            if (SetProperty(ref _historyPageSize, value))
            {
                OnPropertyChanged(nameof(FilteredCallHistory));
                OnPropertyChanged(nameof(HasMoreHistory));
            }
        }
    }

    /// <summary>
    /// Applies the same filter as FilteredCallHistory, then asks whether the rows that could be
    /// shown exceed the current page. With 120 matches, no gate limit and a page of 50,
    /// min(int.MaxValue, 120) = 120 &gt; 50 gives true. With a gate limit of 40, min(40, 120) = 40
    /// is not above 50, so "load more" is hidden once the gate cap is reached.
    /// </summary>
    public bool HasMoreHistory
    {
        get
        {
            var query = CallHistory.AsEnumerable();
            // The test is IsNullOrEmpty, not IsNullOrWhiteSpace, so a lone space still filters to
            // entries containing a space.
            if (!string.IsNullOrEmpty(DialNumber))
            {
                var filter = DialNumber.ToLowerInvariant();
                query = query.Where(h =>
                    h.RemoteAddress.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    h.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase));
            }
            // A null display limit means no cap, and int.MaxValue stands in for it.
            return Math.Min(_featureGate.CallHistoryDisplayLimit ?? int.MaxValue, query.Count()) > _historyPageSize;
        }
    }

    /// <summary>
    /// Raising the page by 50 goes through the HistoryPageSize setter, which raises the list and
    /// the flag, so the next 50 rows appear.
    /// </summary>
    public RelayCommand LoadMoreHistoryCommand => new(() =>
    {
        HistoryPageSize += 50;
    });

    /// <summary>
    /// Matching is a case-insensitive substring test on the remote address or the display name. The
    /// result is ordered newest first and cut to the smaller of the gate limit and the page size.
    /// With a limit of 100 and a page of 150, only 100 rows show.
    /// </summary>
    public IEnumerable<CallHistoryEntry> FilteredCallHistory
    {
        get
        {
            var query = CallHistory.AsEnumerable();
            if (!string.IsNullOrEmpty(DialNumber))
            {
                var filter = DialNumber.ToLowerInvariant();
                query = query.Where(h =>
                    h.RemoteAddress.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    h.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase));
            }
            var limit = _featureGate.CallHistoryDisplayLimit ?? int.MaxValue;
            return query.OrderByDescending(h => h.Timestamp).Take(Math.Min(limit, _historyPageSize));
        }
    }

    /// <summary>
    /// Starts at 50 contacts and grows by 50 with each LoadMoreContactsCommand.
    /// </summary>
    private int _contactsPageSize = 50;
    public int ContactsPageSize
    {
        get => _contactsPageSize;
        set
        {
            if (SetProperty(ref _contactsPageSize, value))
            {
                OnPropertyChanged(nameof(FilteredContacts));
                OnPropertyChanged(nameof(HasMoreContacts));
            }
        }
    }

    /// <summary>
    /// Mirrors HasMoreHistory for contacts: min(gate limit or no cap, match count) compared with
    /// the page size.
    /// </summary>
    public bool HasMoreContacts
    {
        get
        {
            var query = Contacts.AsEnumerable();
            if (!string.IsNullOrEmpty(DialNumber))
            {
                var filter = DialNumber.ToLowerInvariant();
                query = query.Where(c =>
                    c.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    c.Phone.Contains(filter, StringComparison.OrdinalIgnoreCase));
            }
            return Math.Min(_featureGate.ContactsDisplayLimit ?? int.MaxValue, query.Count()) > _contactsPageSize;
        }
    }

    /// <summary>
    /// Goes through the ContactsPageSize setter so the filtered contacts and their flag are raised
    /// together.
    /// </summary>
    public RelayCommand LoadMoreContactsCommand => new(() =>
    {
        ContactsPageSize += 50;
    });

    public ObservableCollection<ContactEntry> Contacts { get; } = new();

    /// <summary>
    /// Unlike the history list, this one is not sorted and keeps the order LoadContacts received
    /// from the service. Matching is a case-insensitive substring test on name or phone.
    /// </summary>
    public IEnumerable<ContactEntry> FilteredContacts
    {
        get
        {
            var query = Contacts.AsEnumerable();
            if (!string.IsNullOrEmpty(DialNumber))
            {
                var filter = DialNumber.ToLowerInvariant();
                query = query.Where(c =>
                    c.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    c.Phone.Contains(filter, StringComparison.OrdinalIgnoreCase));
            }
            var limit = _featureGate.ContactsDisplayLimit ?? int.MaxValue;
            return query.Take(Math.Min(limit, _contactsPageSize));
        }
    }

    /// <summary>
    /// LoadBLFEntries rebuilds this list. The OnBLFStateChanged handler and the 30-second timer
    /// update each entry's Status in place.
    /// </summary>
    public ObservableCollection<BLFEntryViewModel> BLFEntries { get; } = new();

    private double _blfDividerRatio = 0.65;
    public double BLFDividerRatio
    {
        get => _blfDividerRatio;
        // The stored ratio always stays within 0.30–0.85: a drag to 0.9 stores 0.85, and a drag to
        // 0.1 stores 0.30.
        set => SetProperty(ref _blfDividerRatio, Math.Clamp(value, 0.30, 0.85));
    }

    private ActiveCall? _activeCall;
    public ActiveCall? ActiveCall
    {
        get => _activeCall;
        set
        {
            // The derived call properties read through this object, so replacing it raises them
            // all.
            if (SetProperty(ref _activeCall, value))
            {
                OnPropertyChanged(nameof(HasActiveCall));
                OnPropertyChanged(nameof(IsIncoming));
                OnPropertyChanged(nameof(IsConnected));
                OnPropertyChanged(nameof(ActiveCallDisplayName));
                OnPropertyChanged(nameof(ActiveCallDuration));
            }
        }
    }

    /// <summary>
    /// An ended call left in ActiveCall counts as no call, so the in-call panel hides as soon as
    /// the state reaches Ended.
    /// </summary>
    public bool HasActiveCall => ActiveCall != null && ActiveCall.State != CallState.Ended;

    public bool IsIncoming => ActiveCall?.State == CallState.Incoming;
    /// <summary>
    /// Held counts as connected, so the in-call controls stay up while the call is on hold.
    /// </summary>
    public bool IsConnected => ActiveCall?.State == CallState.Connected || ActiveCall?.State == CallState.Held;

    public string ActiveCallDisplayName => ActiveCall?.DisplayName ?? "";

    public string ActiveCallRemoteAddress => ActiveCall?.RemoteAddress ?? "";

    /// <summary>
    /// Written by the one-second duration timer. StopCallDurationTimer resets it to "00:00".
    /// </summary>
    private string _activeCallDuration = "00:00";
    public string ActiveCallDuration
    {
        get => _activeCallDuration;
        set => SetProperty(ref _activeCallDuration, value);
    }

    /// <summary>
    /// ToggleTransferCommand flips this flag, and every transfer command closes the panel again.
    /// </summary>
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

    private bool _showDTMF;
    public bool ShowDTMF
    {
        get => _showDTMF;
        set => SetProperty(ref _showDTMF, value);
    }

    /// <summary>
    /// These pass straight through to the services. The constructor's PropertyChanged handlers
    /// raise them when the feature gate or the voicemail state changes.
    /// </summary>
    public bool CanUseContacts => _featureGate.CanUseContacts;
    public bool CanUseMessaging => _featureGate.CanUseMessaging;
    public bool CanUseBLF => _featureGate.CanUseBLF;
    public bool HasVoicemail => _sipService.HasVoicemail;
    public int VoicemailCount => _sipService.VoicemailCount;

    private bool _showUpdateBanner;
    public bool ShowUpdateBanner
    {
        get => _showUpdateBanner;
        set => SetProperty(ref _showUpdateBanner, value);
    }

    private string _updateVersion = "";
    public string UpdateVersion
    {
        get => _updateVersion;
        set => SetProperty(ref _updateVersion, value);
    }

    public RelayCommand DialCommand { get; }
    public RelayCommand HangupCommand { get; }
    public RelayCommand AnswerCommand { get; }
    public RelayCommand MuteCommand { get; }
    public RelayCommand HoldCommand { get; }
    public RelayCommand<string> DTMFCommand { get; }
    public RelayCommand ToggleTransferCommand { get; }
    public RelayCommand BlindTransferCommand { get; }
    public RelayCommand AttendedTransferCommand { get; }
    public RelayCommand CancelTransferCommand { get; }
    public RelayCommand ToggleDTMFCommand { get; }
    public RelayCommand<CallHistoryEntry> CallHistoryItemCommand { get; }
    public RelayCommand<CallHistoryEntry> CopyNumberCommand { get; }
    public RelayCommand<CallHistoryEntry> MessageHistoryItemCommand { get; }
    public RelayCommand<CallHistoryEntry> ToggleBlockNumberCommand { get; }
    public RelayCommand<ContactEntry> CallContactCommand { get; }
    public RelayCommand<string> BLFCallCommand { get; }
    public RelayCommand<string> BLFPickupCommand { get; }
    public RelayCommand<string> BLFListenCommand { get; }
    public RelayCommand<string> BLFWhisperCommand { get; }
    public RelayCommand<string> BLFBargeCommand { get; }
    public RelayCommand OpenSettingsCommand { get; }
    public RelayCommand RefreshBLFCommand { get; }
    public RelayCommand ClearDialCommand { get; }
    public RelayCommand<string> DialerDigitCommand { get; }
    public RelayCommand DialerBackspaceCommand { get; }
    public RelayCommand ReportBugCommand { get; }
    public RelayCommand SendSuggestionCommand { get; }
    public RelayCommand AddContactCommand { get; }
    public RelayCommand<ContactEntry> EditContactCommand { get; }
    public RelayCommand<ContactEntry> DeleteContactCommand { get; }
    public RelayCommand ImportCsvCommand { get; }

    /// <summary>
    /// Both timers are DispatcherTimers, so their ticks run on the UI thread and can touch bound
    /// properties directly.
    /// </summary>
    private DispatcherTimer? _blfRefreshTimer;
    private DispatcherTimer? _callDurationTimer;

    public bool IsTestingChannel
    {
        get
        {
            // Resolved on every read. When no UpdateService is registered, null compared with
            // Testing gives false.
            return App.GetService<UpdateService>()?.Channel == UpdateChannel.Testing;
        }
    }

    /// <summary>
    /// Derived from IsDNDEnabled, so every place that raises IsDNDEnabled raises this text as well.
    /// </summary>
    public string DNDButtonText => IsDNDEnabled ? "DND ON" : "DND OFF";

    // ── Current error banner ──

    private string? _currentError;
    /// <summary>
    /// Only ShowError and the dismiss paths write this property. HasError follows it through the
    /// setter.
    /// </summary>
    public string? CurrentError
    {
        get => _currentError;
        private set
        {
            if (SetProperty(ref _currentError, value))
                OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(_currentError);

    public RelayCommand DismissErrorCommand { get; }

    private DispatcherTimer? _errorDismissTimer;

    /// <summary>Display an error message banner. Auto-dismisses after 6 seconds.</summary>
    public void ShowError(string? message)
    {
        // Null or empty messages are ignored. When SIPService clears its error to null, any banner
        // already showing stays until its countdown ends.
        if (string.IsNullOrEmpty(message)) return;
        // BeginInvoke lets this run from any thread, including the command error bus and SIP
        // service events.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            CurrentError = message;
            // Each new message stops and replaces the previous timer. A second error arriving 4
            // seconds after the first therefore stays a full 6 seconds from its own arrival.
            _errorDismissTimer?.Stop();
            _errorDismissTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            _errorDismissTimer.Tick += (_, _) =>
            {
                // Stopping on the first tick makes the timer one-shot.
                _errorDismissTimer?.Stop();
                CurrentError = null;
            };
            _errorDismissTimer.Start();
        });
    }

    // ── Edit Contact ──

    private bool _isEditingContact;
    /// <summary>
    /// While this is true the contact editor form is shown. It is bound to the EditContact* fields
    /// below.
    /// </summary>
    public bool IsEditingContact
    {
        get => _isEditingContact;
        set => SetProperty(ref _isEditingContact, value);
    }

    /// <summary>
    /// A fresh GUID for a new contact or the existing id for an edit. It becomes the Id of the
    /// entry saved by ExecuteSaveContact.
    /// </summary>
    private string _editContactId = "";
    public string EditContactId
    {
        get => _editContactId;
        set => SetProperty(ref _editContactId, value);
    }

    private string _editContactName = "";
    public string EditContactName
    {
        get => _editContactName;
        set => SetProperty(ref _editContactName, value);
    }

    private string _editContactPhone = "";
    public string EditContactPhone
    {
        get => _editContactPhone;
        set => SetProperty(ref _editContactPhone, value);
    }

    private string _editContactEmail = "";
    public string EditContactEmail
    {
        get => _editContactEmail;
        set => SetProperty(ref _editContactEmail, value);
    }

    private string _editContactCompany = "";
    public string EditContactCompany
    {
        get => _editContactCompany;
        set => SetProperty(ref _editContactCompany, value);
    }

    private bool _isNewContact;
    public bool IsNewContact
    {
        get => _isNewContact;
        set => SetProperty(ref _isNewContact, value);
    }

    private RelayCommand? _saveContactCommand;
    private RelayCommand? _cancelEditContactCommand;
    /// <summary>
    /// Both commands are created on first read and then reused.
    /// </summary>
    public RelayCommand SaveContactCommand => _saveContactCommand ??= new(ExecuteSaveContact);
    /// <summary>
    /// Cancel only hides the form. The fields keep their values until the next Add or Edit
    /// overwrites them.
    /// </summary>
    public RelayCommand CancelEditContactCommand => _cancelEditContactCommand ??= new(() => IsEditingContact = false);

    private void ExecuteAddContact()
    {
        // The id is created when the form opens, so Save knows which record to add.
        EditContactId = Guid.NewGuid().ToString();
        EditContactName = "";
        EditContactPhone = "";
        EditContactEmail = "";
        EditContactCompany = "";
        IsNewContact = true;
        IsEditingContact = true;
    }

    private void ExecuteEditContact(ContactEntry? contact)
    {
        if (contact == null) return;
        EditContactId = contact.Id;
        EditContactName = contact.Name;
        EditContactPhone = contact.Phone;
        // A missing email or company is shown as empty text in the form.
        EditContactEmail = contact.Email ?? "";
        EditContactCompany = contact.Company ?? "";
        IsNewContact = false;
        IsEditingContact = true;
    }

    private void ExecuteDeleteContact(ContactEntry? contact)
    {
        if (contact == null) return;
        // The list is not edited here. The service's ContactsChanged event makes LoadContacts
        // reload it.
        _contactsService.RemoveContact(contact.Id);
    }

    private void ExecuteSaveContact()
    {
        // A form with both name and phone blank closes without saving. A name alone or a phone
        // alone is accepted.
        if (string.IsNullOrWhiteSpace(EditContactName) && string.IsNullOrWhiteSpace(EditContactPhone))
        {
            IsEditingContact = false;
            return;
        }
        // Blank optional fields become empty lists or a null company. Filled fields are trimmed
        // and stored as one-item lists.
        var entry = new LocalContactEntry
        {
            Id = EditContactId,
            Name = EditContactName.Trim(),
            PhoneNumbers = string.IsNullOrWhiteSpace(EditContactPhone) ? new List<string>() : new List<string> { EditContactPhone.Trim() },
            Emails = string.IsNullOrWhiteSpace(EditContactEmail) ? new List<string>() : new List<string> { EditContactEmail.Trim() },
            Company = string.IsNullOrWhiteSpace(EditContactCompany) ? null : EditContactCompany.Trim(),
        };
        // IsNewContact, set when the form opens, selects add or update.
        if (IsNewContact)
            _contactsService.AddContact(entry);
        else
            _contactsService.UpdateContact(entry);
        IsEditingContact = false;
    }

    private void ExecuteImportCsv()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import Contacts from CSV",
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            DefaultExt = ".csv",
        };
        // ShowDialog returns a nullable bool. Comparing with true treats both a cancel (false) and
        // null as no choice.
        if (dlg.ShowDialog() == true)
        {
            // The returned count picks the message: any positive count reports success, and zero
            // shows the warning about Name and Phone columns.
            int count = _contactsService.ImportFromCsv(dlg.FileName);
            if (count > 0)
                System.Windows.MessageBox.Show($"Successfully imported {count} contacts.", "CSV Import", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                System.Windows.MessageBox.Show("No contacts were imported. Check that the CSV file has Name and Phone columns.", "CSV Import", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    public MainViewModel(
        SIPService sipService,
        SettingsService settingsService,
        FeatureGateService featureGate,
        LicenseService licenseService,
        ContactsService contactsService,
        LogService log)
    {
        _sipService = sipService;
        _settingsService = settingsService;
        _featureGate = featureGate;
        _licenseService = licenseService;
        _contactsService = contactsService;
        _log = log;

        // The account list is copied from settings. The selection is set on the field, not the
        // setter, so nothing is raised yet. UpdateRegistrationStates runs at the end of the
        // constructor.
        _accounts = new ObservableCollection<SIPAccount>(_settingsService.Accounts);
        _selectedAccount = _settingsService.DefaultAccount;

        // The second argument gates DialCommand on CanDial.
        DialCommand = new RelayCommand(ExecuteDial, () => CanDial);
        HangupCommand = new RelayCommand(ExecuteHangup);
        AnswerCommand = new RelayCommand(ExecuteAnswer);
        MuteCommand = new RelayCommand(ExecuteMute);
        HoldCommand = new RelayCommand(ExecuteHold);
        DTMFCommand = new RelayCommand<string>(ExecuteDTMF);
        ToggleTransferCommand = new RelayCommand(() => ShowTransfer = !ShowTransfer);
        BlindTransferCommand = new RelayCommand(ExecuteBlindTransfer);
        AttendedTransferCommand = new RelayCommand(ExecuteAttendedTransfer);
        CancelTransferCommand = new RelayCommand(ExecuteCancelTransfer);
        ToggleDTMFCommand = new RelayCommand(() => ShowDTMF = !ShowDTMF);
        CallHistoryItemCommand = new RelayCommand<CallHistoryEntry>(ExecuteCallHistoryItem);
        CopyNumberCommand = new RelayCommand<CallHistoryEntry>(ExecuteCopyNumber);
        MessageHistoryItemCommand = new RelayCommand<CallHistoryEntry>(ExecuteMessageHistoryItem);
        ToggleBlockNumberCommand = new RelayCommand<CallHistoryEntry>(ExecuteToggleBlockNumber);
        CallContactCommand = new RelayCommand<ContactEntry>(ExecuteCallContact);
        // BLF calls dial the extension with no account argument, while history and contact calls
        // pass SelectedAccount.
        BLFCallCommand = new RelayCommand<string>(ext => { if (!string.IsNullOrEmpty(ext)) _sipService.MakeCall(ext); });
        BLFPickupCommand = new RelayCommand<string>(ExecuteBLFPickup);
        BLFListenCommand = new RelayCommand<string>(ExecuteBLFListen);
        BLFWhisperCommand = new RelayCommand<string>(ExecuteBLFWhisper);
        BLFBargeCommand = new RelayCommand<string>(ExecuteBLFBarge);
        OpenSettingsCommand = new RelayCommand(ExecuteOpenSettings);
        RefreshBLFCommand = new RelayCommand(ExecuteRefreshBLF);
        ClearDialCommand = new RelayCommand(() => DialNumber = "");
        // Each keypad digit goes through the DialNumber setter, so the lists refilter with every
        // press.
        DialerDigitCommand = new RelayCommand<string>(digit => DialNumber += digit);
        // The range [..^1] drops the last character. The can-execute disables the key once the box
        // is empty.
        DialerBackspaceCommand = new RelayCommand(
            () => { if (DialNumber.Length > 0) DialNumber = DialNumber[..^1]; },
            () => !string.IsNullOrEmpty(DialNumber));
        // The feedback service may not be registered. FeedbackRequested is raised either way.
        ReportBugCommand = new RelayCommand(() =>
        {
            var feedbackSvc = App.GetService<NorroLor.Services.FeedbackService>();
            feedbackSvc?.OpenDialog(NorroLor.Services.FeedbackType.Bug);
            FeedbackRequested?.Invoke(this, EventArgs.Empty);
        });
        SendSuggestionCommand = new RelayCommand(() =>
        {
            var feedbackSvc = App.GetService<NorroLor.Services.FeedbackService>();
            feedbackSvc?.OpenDialog(NorroLor.Services.FeedbackType.Suggestion);
            FeedbackRequested?.Invoke(this, EventArgs.Empty);
        });
        AddContactCommand = new RelayCommand(ExecuteAddContact);
        EditContactCommand = new RelayCommand<ContactEntry>(ExecuteEditContact);
        DeleteContactCommand = new RelayCommand<ContactEntry>(ExecuteDeleteContact);
        ImportCsvCommand = new RelayCommand(ExecuteImportCsv);

        // Stopping the countdown as well as clearing keeps the pending tick from running after a
        // manual dismiss.
        DismissErrorCommand = new RelayCommand(() => { _errorDismissTimer?.Stop(); CurrentError = null; });

        // Wire up command-layer errors
        CommandErrorBus.ErrorOccurred += ShowError;

        // The call event handlers are detached again in Cleanup.
        _sipService.OnCallStateChanged += HandleCallStateChanged;
        _sipService.OnIncomingCall += HandleIncomingCall;
        _sipService.PropertyChanged += OnSipServicePropertyChanged;
        // The provisioning service may switch the active extension later;
        // refresh the UI when that happens.
        var prov = App.GetService<ProvisioningService>();
        // Provisioning is optional. When the service is absent, no extension switch is ever
        // tracked.
        if (prov != null) prov.ActiveExtensionChanged += OnActiveExtensionChanged;

        _contactsService.ContactsChanged += () =>
        {
            // Any change in the contacts service, including saves, deletes and imports started
            // here, reloads the list on the UI thread.
            Application.Current?.Dispatcher.BeginInvoke(LoadContacts);
        };

        _sipService.OnBLFStateChanged += (ext, status) =>
        {
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                // Only an entry already in the list is updated. Extensions left out, for example
                // those past the MaxBLF cap, are ignored.
                var entry = BLFEntries.FirstOrDefault(e => e.Extension == ext);
                if (entry != null) entry.Status = status;
            });
        };

        _featureGate.PropertyChanged += (_, e) =>
        {
            // A change to BLF rights or to the BLF count rebuilds the whole panel, because
            // LoadBLFEntries applies the cap.
            if (e.PropertyName == nameof(FeatureGateService.CanUseBLF) ||
                e.PropertyName == nameof(FeatureGateService.MaxBLF))
            {
                Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    OnPropertyChanged(nameof(CanUseBLF));
                    LoadBLFEntries();
                });
            }
            // The Contacts and Messages tabs and the capped history and contacts lists follow too.
            else if (e.PropertyName is nameof(FeatureGateService.CanUseContacts) or nameof(FeatureGateService.CanUseMessaging)
                     or nameof(FeatureGateService.CanUseCallHistory))
            {
                // Changes to contacts, messaging or history rights also change the display limits,
                // so the tab flags and both lists are raised together.
                Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    OnPropertyChanged(nameof(CanUseContacts));
                    OnPropertyChanged(nameof(CanUseMessaging));
                    OnPropertyChanged(nameof(FilteredCallHistory));
                    OnPropertyChanged(nameof(HasMoreHistory));
                    OnPropertyChanged(nameof(FilteredContacts));
                    OnPropertyChanged(nameof(HasMoreContacts));
                });
            }
        };

        // The startup order is: refresh timer, history, BLF panel, contacts, and last the
        // registration indicator for the account selected above.
        StartBLFRefreshTimer();
        LoadCallHistory();
        LoadBLFEntries();
        LoadContacts();
        UpdateRegistrationStates();
    }

    private void ExecuteDial()
    {
        // The same whitespace check as CanDial is repeated here, so a direct call with an empty
        // box does nothing.
        if (string.IsNullOrWhiteSpace(DialNumber)) return;
        // MakeCall applies the dial rules to the trimmed input and logs the rewrite.
        _log.Info($"[MainVM] Dialing: {DialNumber}");
        // The number is trimmed before dialing. SelectedAccount may be null.
        _sipService.MakeCall(DialNumber.Trim(), SelectedAccount);
        // The box is cleared after dialing, which also resets the list filters.
        DialNumber = "";
    }

    private void ExecuteHangup()
    {
        // Does nothing when there is no call. The log line reads the id from the same object after
        // Hangup has returned.
        if (ActiveCall != null)
        {
            _sipService.Hangup(ActiveCall);
            _log.Info($"[MainVM] Hangup: {ActiveCall.Id}");
        }
    }

    private void ExecuteAnswer()
    {
        // Acts only while the panel's call is in the Incoming state. The call answered is the one
        // SIPService holds as IncomingCall.
        if (ActiveCall?.State == CallState.Incoming)
        {
            _sipService.AnswerCall(_sipService.IncomingCall);
            _log.Info($"[MainVM] Answer: {ActiveCall.Id}");
        }
    }

    private void ExecuteMute()
    {
        // Mute is toggled on the service as a whole. The call object is only checked to see that a
        // call exists.
        if (ActiveCall != null)
            _sipService.ToggleMute();
    }

    private void ExecuteHold()
    {
        if (ActiveCall == null) return;
        // The call's IsHeld flag selects resume or hold, so the button works as a toggle.
        if (ActiveCall.IsHeld)
            _sipService.Resume(ActiveCall);
        else
            _sipService.Hold(ActiveCall);
    }

    private void ExecuteDTMF(string? digit)
    {
        // Digits are dropped when there is no call or no digit.
        if (digit == null || ActiveCall == null) return;
        _sipService.SendDTMF(digit);
    }

    private void ExecuteBlindTransfer()
    {
        // The transfer is sent as in-call DTMF: the blind-transfer feature code followed by the
        // trimmed number. An input of " 101 " sends the code then "101". Afterwards the panel
        // closes and the number is cleared.
        if (ActiveCall == null || string.IsNullOrWhiteSpace(TransferNumber)) return;
        var fc = _settingsService.FeatureCodes;
        _sipService.SendDTMF(fc.BlindTransfer + TransferNumber.Trim());
        ShowTransfer = false;
        TransferNumber = "";
    }

    private void ExecuteAttendedTransfer()
    {
        // Same as the blind transfer but with the attended-transfer feature code as the prefix.
        if (ActiveCall == null || string.IsNullOrWhiteSpace(TransferNumber)) return;
        var fc = _settingsService.FeatureCodes;
        _sipService.SendDTMF(fc.AttendedTransfer + TransferNumber.Trim());
        ShowTransfer = false;
        TransferNumber = "";
    }

    private void ExecuteCancelTransfer()
    {
        if (ActiveCall == null) return;
        var fc = _settingsService.FeatureCodes;
        // Only the cancel code is sent. Any number typed into the transfer box is discarded.
        _sipService.SendDTMF(fc.CancelAttendedTransfer);
        ShowTransfer = false;
        TransferNumber = "";
    }

    private void ExecuteCallHistoryItem(CallHistoryEntry? entry)
    {
        if (entry == null) return;
        // Redials the history entry's remote address through the selected account.
        _sipService.MakeCall(entry.RemoteAddress, SelectedAccount);
    }

    private void ExecuteCopyNumber(CallHistoryEntry? entry)
    {
        if (entry == null) return;
        // Clipboard failures are swallowed, so a clipboard held by another process leaves the UI
        // unchanged.
        try { System.Windows.Clipboard.SetText(entry.RemoteAddress); } catch { }
    }

    private void ExecuteToggleBlockNumber(CallHistoryEntry? entry)
    {
        // Entries with a blank address are skipped. The reason text sent with the number includes
        // the entry's display name.
        if (entry == null || string.IsNullOrWhiteSpace(entry.RemoteAddress)) return;
        _settingsService.ToggleBlockedNumber(entry.RemoteAddress, $"Blocked via history ({entry.DisplayName})");
    }

    private void ExecuteMessageHistoryItem(CallHistoryEntry? entry)
    {
        if (entry == null) return;
        OpenMessageForPhone(entry.RemoteAddress);
    }

    private void ExecuteCallContact(ContactEntry? contact)
    {
        // Contacts without a phone are not dialed.
        if (contact == null || string.IsNullOrEmpty(contact.Phone)) return;
        _sipService.MakeCall(contact.Phone, SelectedAccount);
    }

    /// <summary>
    /// Reloads up to 1000 contacts from the service into the bound collection in place.
    /// </summary>
    public void LoadContacts()
    {
        Contacts.Clear();
        foreach (var c in _contactsService.GetAllContacts(1000))
        {
            Contacts.Add(new ContactEntry
            {
                Id = c.Id,
                Name = c.Name,
                Phone = c.Phone ?? "",
                Email = c.Email,
                Company = c.Company,
            });
        }
        // The filtered view is computed on read, so it has to be raised after the reload.
        OnPropertyChanged(nameof(FilteredContacts));
        OnPropertyChanged(nameof(HasMoreContacts));
    }

    /// <summary>
    /// Dials the pickup feature code followed by the extension as a new call. A null extension is
    /// ignored.
    /// </summary>
    private void ExecuteBLFPickup(string? ext)
    {
        if (ext == null) return;
        var fc = _settingsService.FeatureCodes;
        _sipService.MakeCall(fc.PickupExtension + ext);
    }

    /// <summary>
    /// Dials the listen feature code followed by the extension.
    /// </summary>
    private void ExecuteBLFListen(string? ext)
    {
        if (ext == null) return;
        var fc = _settingsService.FeatureCodes;
        _sipService.MakeCall(fc.Listen + ext);
    }

    /// <summary>
    /// Dials the whisper feature code followed by the extension.
    /// </summary>
    private void ExecuteBLFWhisper(string? ext)
    {
        if (ext == null) return;
        var fc = _settingsService.FeatureCodes;
        _sipService.MakeCall(fc.Whisper + ext);
    }

    /// <summary>
    /// Dials the barge feature code followed by the extension.
    /// </summary>
    private void ExecuteBLFBarge(string? ext)
    {
        if (ext == null) return;
        var fc = _settingsService.FeatureCodes;
        _sipService.MakeCall(fc.Barge + ext);
    }

    /// <summary>
    /// The view handles these events: opening settings, showing the call popup, showing feedback
    /// and switching to the Messages tab.
    /// </summary>
    public event EventHandler? SettingsRequested;
    public event EventHandler<ActiveCall>? CallPopupRequested;
    public event EventHandler? FeedbackRequested;
    public event EventHandler? MessageTabRequested;

    public void OpenMessageForPhone(string phoneNumber)
    {
        var msgVM = NorroLor.App.GetService<MessagesViewModel>();
        // Without a registered MessagesViewModel, no window opens and the tab does not switch.
        if (msgVM == null) return;

        // Invoke, unlike BeginInvoke elsewhere, waits until the tab switch and the window are done
        // before returning.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            // The main window switches to its Messages tab, where the new conversation will show.
            MessageTabRequested?.Invoke(this, EventArgs.Empty);
            // Each call opens a new compose window for the given number.
            var win = new Views.ComposeMessageWindow(msgVM, phoneNumber);
            win.Show();
        });
    }

    private void ExecuteOpenSettings() => SettingsRequested?.Invoke(this, EventArgs.Empty);

    private void ExecuteRefreshBLF()
    {
        // Subscribes again to every configured BLF entry, then rebuilds the panel under the
        // current cap.
        _sipService.SubscribeBLF(_settingsService.BlfEntries);
        LoadBLFEntries();
    }

    private void HandleCallStateChanged(ActiveCall call)
    {
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // The panel is updated first, so handlers of the popup event see the current call.
            UpdateActiveCall(call);
            // Only outgoing calls raise the popup here, in both Dialing and EarlyMedia, so a call
            // passing through both raises it twice. Incoming calls raise it from
            // HandleIncomingCall.
            if (call.Direction == CallDirection.Outgoing &&
                (call.State == CallState.Dialing || call.State == CallState.EarlyMedia))
            {
                CallPopupRequested?.Invoke(this, call);
            }

            if (call.State == CallState.Connected)
            {
                // The duration timer runs only from the Connected state. Ended stops it, and the
                // history SIPService has saved for the call is reloaded.
                StartCallDurationTimer();
            }
            else if (call.State == CallState.Ended)
            {
                StopCallDurationTimer();
                LoadCallHistory();
            }
            // Every call state change also refreshes the registration indicator.
            UpdateRegistrationStates();
        });
    }

    private void HandleIncomingCall(ActiveCall call)
    {
        // UI work is deferred to the dispatcher like the other SIP handlers. The popup is raised
        // after the panel takes the call.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            UpdateActiveCall(call);
            CallPopupRequested?.Invoke(this, call);
        });
    }

    /// <summary>
    /// The in-call panel follows the call whose state changed and, once it ends, the next call not
    /// ended. The call object changes in place, so the properties read from it are raised here.
    /// </summary>
    private void UpdateActiveCall(ActiveCall call)
    {
        // With call A connected, an incoming call B takes the panel. If A then ends, the panel
        // stays on B. If B ends, its object now reads Ended, so the first call in ActiveCalls not
        // yet ended is shown (A if still there), or null.
        if (call.State != CallState.Ended)
            ActiveCall = call;
        else if (ActiveCall == null || ActiveCall.State == CallState.Ended)
            ActiveCall = _sipService.ActiveCalls.FirstOrDefault(c => c.State != CallState.Ended);
        // The call object changes state in place, so ActiveCall may keep the same reference and
        // its setter would raise nothing. These are raised here in every case.
        OnPropertyChanged(nameof(HasActiveCall));
        OnPropertyChanged(nameof(IsIncoming));
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(ActiveCallRemoteAddress));
    }

    public void LoadCallHistory()
    {
        // The history is copied from settings, so calls saved by SIPService appear only after this
        // reload.
        CallHistory.Clear();
        // The list is kept newest first.
        foreach (var entry in _settingsService.CallHistory.OrderByDescending(h => h.Timestamp))
        {
            CallHistory.Add(entry);
        }
        OnPropertyChanged(nameof(FilteredCallHistory));
        OnPropertyChanged(nameof(HasMoreHistory));
    }

    /// <summary>
    /// A MaxBLF of 0 leaves the panel empty, a positive value keeps only the first that many
    /// configured entries, and a negative value keeps all of them. With 12 entries, MaxBLF 8 shows
    /// 8 and -1 shows 12.
    /// </summary>
    public void LoadBLFEntries()
    {
        BLFEntries.Clear();
        var maxBLF = _featureGate.MaxBLF;
        
        // MaxBLF of 0 means none allowed
        if (maxBLF == 0)
            return;
        
        var entries = _settingsService.BlfEntries.AsEnumerable();
        if (maxBLF > 0)
            entries = entries.Take(maxBLF);
        
        foreach (var entry in entries)
        {
            // Each entry starts from the status SIPService has cached. Later events and the timer
            // update it.
            var status = _sipService.GetBLFStatus(entry.Extension);
            BLFEntries.Add(new BLFEntryViewModel(entry, status));
        }
    }

    private void UpdateRegistrationStates()
    {
        // The overall text is always copied, even when the indicator below is driven by the
        // selected account.
        var status = _sipService.OverallRegistrationState;
        RegistrationStatusText = status;
        OnPropertyChanged(nameof(RegistrationStatusText));

        // For the indicator: prefer the SELECTED account's real state,
        // not a generic overall string.
        if (_selectedAccount != null &&
            _sipService.AccountStatuses.TryGetValue(_selectedAccount.Id, out var sac))
        {
            RegistrationState = sac.State;
            RegistrationStatusDetail = sac.State switch
            {
                RegistrationState.Ok =>
                    $"Registered as {_selectedAccount.Username}@{_selectedAccount.Domain}",
                RegistrationState.Progress =>
                    "Registering with the PBX…",
                RegistrationState.Failed =>
                    string.IsNullOrWhiteSpace(sac.Error) ? "Registration failed — check Settings → Accounts for details" : sac.Error,
                _ =>
                    "Not registered",
            };
            OnPropertyChanged(nameof(RegistrationStatusDetail));
            return;
        }

        // Fallback: no account selected or the selected account's status
        // hasn't landed in AccountStatuses yet — derive from overall.
        RegistrationState = status switch
        {
            "Registered"     => RegistrationState.Ok,
            "Registering..." => RegistrationState.Progress,
            "Failed" or "Auth Failed" => RegistrationState.Failed,
            _ => RegistrationState.None,
        };
        RegistrationStatusDetail = RegistrationState == RegistrationState.None
            ? "No account selected"
            : status;
        OnPropertyChanged(nameof(RegistrationStatusDetail));
    }

    /// <summary>
    /// The initial value matches the None state that the indicator starts in.
    /// </summary>
    private string _registrationStatusDetail = "No account selected";
    /// <summary>Registration status detail for the selected account, suitable for a tooltip.</summary>
    public string RegistrationStatusDetail
    {
        get => _registrationStatusDetail;
        set => SetProperty(ref _registrationStatusDetail, value);
    }

    private void OnSipServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SIPService.OverallRegistrationState) ||
            e.PropertyName == nameof(SIPService.AccountStatuses))
        {
            // A registration change also rebuilds the account list and keeps the selection by id.
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                UpdateRegistrationStates();
                RefreshAccounts();
            });
        }
        if (e.PropertyName == nameof(SIPService.HasVoicemail) ||
            e.PropertyName == nameof(SIPService.VoicemailCount))
        {
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                OnPropertyChanged(nameof(HasVoicemail));
                OnPropertyChanged(nameof(VoicemailCount));
            });
        }

        // SIP engine errors → banner.
        if (e.PropertyName == nameof(SIPService.CurrentError))
        {
            // ShowError marshals to the UI thread itself. A cleared error (null) is ignored there.
            ShowError(_sipService.CurrentError);
        }
    }

    /// <summary>Rebinds the UI to the account chosen by ProvisioningService.</summary>
    private void OnActiveExtensionChanged(object? sender, Guid accountId)
    {
        // When the new id is not found, SelectedAccount keeps its previous object, which is no
        // longer in the rebuilt list.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // Reload accounts from settings.
            Accounts = new ObservableCollection<SIPAccount>(_settingsService.Accounts);
            var active = Accounts.FirstOrDefault(a => a.Id == accountId);
            if (active != null)
            {
                SelectedAccount = active;
                _log.Info($"[MainVM] Active extension switched to {active.Username} after provisioning");
            }
            // DND is raised unconditionally, because the rebuilt list may change which account it
            // is read from.
            OnPropertyChanged(nameof(IsDNDEnabled));
            OnPropertyChanged(nameof(DNDButtonText));
        });
    }

    public void RefreshAccounts()
    {
        // The selection is kept by id across the rebuild. When the id is gone, the settings'
        // default account is used, which may be null.
        var keepId = SelectedAccount?.Id;
        Accounts = new ObservableCollection<SIPAccount>(_settingsService.Accounts);
        SelectedAccount = Accounts.FirstOrDefault(a => a.Id == keepId)
                          ?? _settingsService.DefaultAccount;
        OnPropertyChanged(nameof(IsDNDEnabled));
        OnPropertyChanged(nameof(DNDButtonText));
    }

    private void StartBLFRefreshTimer()
    {
        // Every 30 seconds each entry reads its cached status again, in case an OnBLFStateChanged
        // event was missed.
        _blfRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _blfRefreshTimer.Tick += (_, _) =>
        {
            foreach (var entry in BLFEntries)
                entry.Status = _sipService.GetBLFStatus(entry.Extension);
        };
        _blfRefreshTimer.Start();
    }

    private void StartCallDurationTimer()
    {
        // Any earlier timer is stopped first, so only one is ever ticking for the panel.
        StopCallDurationTimer();
        _callDurationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _callDurationTimer.Tick += (_, _) =>
        {
            if (ActiveCall?.ConnectTime != null)
            {
                // ConnectTime is taken as UTC. Past one hour the hours are shown without padding:
                // 3725 s gives "1:02:05", and 125 s gives "02:05".
                var elapsed = DateTime.UtcNow - ActiveCall.ConnectTime.Value;
                ActiveCallDuration = elapsed.TotalHours >= 1
                    ? $"{(int)elapsed.TotalHours}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}"
                    : $"{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
            }
        };
        _callDurationTimer.Start();
    }

    /// <summary>
    /// Runs when a call ends and before each start, dropping the timer and resetting the display to
    /// "00:00".
    /// </summary>
    private void StopCallDurationTimer()
    {
        _callDurationTimer?.Stop();
        _callDurationTimer = null;
        ActiveCallDuration = "00:00";
    }

    /// <summary>
    /// Stops both timers and detaches the two call event handlers.
    /// </summary>
    public void Cleanup()
    {
        _blfRefreshTimer?.Stop();
        _callDurationTimer?.Stop();
        _sipService.OnCallStateChanged -= HandleCallStateChanged;
        _sipService.OnIncomingCall -= HandleIncomingCall;
    }

    /// <summary>
    /// Delegates to Cleanup.
    /// </summary>
    public void Dispose()
    {
        Cleanup();
    }

    /// <summary>
    /// The explicit numbers keep each tab's integer value fixed if the members are reordered. The
    /// default tab is History (1).
    /// </summary>
    public enum MainTab
    {
        Dialer = 0,
        History = 1,
        Contacts = 2,
        Messages = 3,
    }
}
