/*
 * A WPF view model behind a tabbed settings window. LoadAllSettings copies stored values from
 * SettingsService and a few other services into private fields, and SaveAllSettings writes them
 * back when Save or Apply runs. Secrets show a fixed mask in the form while the real value stays
 * in a private field; ResolvePassword swaps the real value back in on save or test. Adding,
 * deleting or editing accounts, BLF entries, dial rules and integrations goes straight to the
 * settings service, and the bound collection is then rebuilt from the stored list. Events from the
 * SIP, license, AMI, provisioning and update services are moved onto the UI dispatcher and turned
 * into PropertyChanged notifications. Some setters act at once instead of waiting for Save, such
 * as volumes, audio devices, logging, launch at login and the recordings folder.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Sockets;
using System.Windows.Threading;
using NorroLor.Helpers;
using NorroLor.Models;
using NorroLor.Services;
using NorroLor.ViewModels;

namespace NorroLor.ViewModels;

/// <summary>
/// Setters here use the bool that SetProperty returns to decide whether to raise notifications for
/// computed properties that depend on the changed value.
/// </summary>
public class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// These five services come in through the constructor and are never null here. The label
    /// mapping and command hook services are fetched from App's service locator instead, and every
    /// use of them allows for null.
    /// </summary>
    private readonly Services.SettingsService _settingsService;
    private readonly Services.FeatureGateService _featureGate;
    private readonly Services.SIPService _sipService;
    private readonly Services.LicenseService _licenseService;
    private readonly Services.LogService _log;
    /// <summary>
    /// Nullable because App.GetService may return nothing. LoadLabels and every label helper check
    /// for null or use ?. before touching it.
    /// </summary>
    private Services.LabelMappingService? _labelMapping;
    private SettingsTab _selectedTab;
    /// <summary>
    /// Starts on the "Accounts" tab. Nothing in this class keeps SelectedTabTag and SelectedTab in
    /// step with each other.
    /// </summary>
    private string _selectedTabTag = "Accounts";
    /// <summary>
    /// Only the hook, remote phonebook and codec edits set this flag. Most form fields never set
    /// it. Save, Apply and Cancel clear it.
    /// </summary>
    private bool _hasUnsavedChanges;

    /// <summary>
    /// Backs the TURNPassword box. LoadAllSettings never fills it, so it stays empty until the user
    /// types. SaveAllSettings treats an empty box as "keep the stored TURN password".
    /// </summary>
    private string _turnPassword = "";
    /// <summary>
    /// Each _actual* field holds the real secret captured at load time. When a stored secret
    /// exists, the matching form field shows PasswordMask instead of it.
    /// </summary>
    private string _actualAccountPassword = "";
    private string _actualAmiPassword = "";
    private string _actualMessagingApiSecret = "";
    private string _actualTurnPassword = "";

    /// <summary>
    /// Shown in place of a stored secret. ResolvePassword treats any form value equal to this
    /// string as "unchanged", so the mask text itself can never be saved as a password.
    /// </summary>
    public const string PasswordMask = "••••••••";

    public enum SettingsTab { Accounts, BLF, DialRules, PBX, Integrations, Messaging, FeatureCodes, Phonebook, Popup, Network, Audio, License, General }

    public SettingsTab SelectedTab { get => _selectedTab; set => SetProperty(ref _selectedTab, value); }
    public string SelectedTabTag { get => _selectedTabTag; set => SetProperty(ref _selectedTabTag, value); }
    public bool HasUnsavedChanges { get => _hasUnsavedChanges; set => SetProperty(ref _hasUnsavedChanges, value); }
    public string TURNPassword { get => _turnPassword; set => SetProperty(ref _turnPassword, value); }

    /// <summary>
    /// Example with a stored value of "abc": a form showing the mask returns "abc", a form holding
    /// "new1" returns "new1", and an empty form returns "", which clears the secret. Every save and
    /// test path for the account, AMI, messaging and TURN secrets goes through this method.
    /// </summary>
    private string ResolvePassword(string uiValue, string actualStored)
    {
        // If UI value equals the mask placeholder, the user didn't change it — return actual stored value
        if (uiValue == PasswordMask)
            return actualStored;
        return uiValue; // User typed a new password
    }

    /// <summary>
    /// Public entry point that reloads every tab's backing fields from storage. Any unsaved edits
    /// held in those fields are overwritten.
    /// </summary>
    public void LoadSettings() => LoadAllSettings();

    // MARK: - Feature Gating

    public bool CanUseBLF => _featureGate.CanUseBLF;
    /// <summary>
    /// Like CanUseBLF above, these read the feature gate on every get. The view learns of a change
    /// only when OnLicenseChanged raises each of these names.
    /// </summary>
    public bool CanUseDialRules => _featureGate.CanUseDialRules;
    public bool CanUseAMI => _featureGate.CanUseAMI;
    public bool CanUseLabelMapping => _featureGate.CanUseLabelMapping;
    public bool CanUseCRM => _featureGate.CanUseCRM;
    public bool CanUseMessaging => _featureGate.CanUseMessaging;
    public bool CanUseFeatureCodes => _featureGate.CanUseFeatureCodes;
    /// <summary>
    /// Reads the same license flag as AutoProvisioningEnabled further down. Only this name is
    /// raised again on a license change.
    /// </summary>
    public bool ShowProvisioning => _licenseService.AutoProvisioningEnabled;

    // MARK: - Account Settings

    private ObservableCollection<SIPAccount> _accounts = new();
    /// <summary>
    /// Every add, delete or set-default rebuilds this collection from _settingsService.Accounts.
    /// The new reference always differs from the old one, so CanAddAccount is raised each time.
    /// LoadAllSettings writes _accounts directly and relies on its final blanket notification
    /// instead.
    /// </summary>
    public ObservableCollection<SIPAccount> Accounts
    {
        get => _accounts;
        // The plan's account limit is counted on the stored list, which the collection is rebuilt from.
        set { if (SetProperty(ref _accounts, value)) OnPropertyChanged(nameof(CanAddAccount)); }
    }

    private SIPAccount? _selectedAccount;
    /// <summary>
    /// Selecting an account fills the account form from it without saving the previous account's
    /// unsaved form edits. Selecting null leaves the form values in place, because
    /// LoadAccountDetails returns early.
    /// </summary>
    public SIPAccount? SelectedAccount
    {
        get => _selectedAccount;
        set
        {
            if (SetProperty(ref _selectedAccount, value))
            {
                LoadAccountDetails();
                OnPropertyChanged(nameof(IsSelectedAccountProvisioned));
                NotifySelectedAccountStatus();
            }
        }
    }

    /// <summary>Incremented by SIPService.PropertyChanged so the view updates on registration changes.</summary>
    private int _accountStatusTick;
    /// <summary>
    /// Written only by BumpAndNotify, which runs on the UI thread. Views can bind to it to
    /// re-evaluate per-account indicators that have no property of their own to watch.
    /// </summary>
    public int AccountStatusTick
    {
        get => _accountStatusTick;
        private set => SetProperty(ref _accountStatusTick, value);
    }

    /// <summary>
    /// Looks up the selected account by Id in SIPService.AccountStatuses. It returns null when
    /// nothing is selected or no status has been reported yet. The four status properties below all
    /// derive from it.
    /// </summary>
    private AccountStatus? CurrentSelectedStatus
    {
        get
        {
            var acc = SelectedAccount;
            if (acc == null) return null;
            return _sipService.AccountStatuses.TryGetValue(acc.Id, out var s) ? s : null;
        }
    }

    public string SelectedAccountStatusText =>
        CurrentSelectedStatus?.State.GetDisplayName() ?? "Not registered";

    /// <summary>
    /// The order of checks matters. A Failed state with an error shows that error, and a Failed
    /// state without one falls through to "Not registered.". Ok shows the last update time
    /// converted with ToLocalTime as HH:mm:ss, and Progress shows the REGISTER text.
    /// </summary>
    public string SelectedAccountStatusDetail
    {
        get
        {
            var s = CurrentSelectedStatus;
            if (s == null) return "No status reported yet — click Reconnect to attempt a registration.";
            if (s.State == RegistrationState.Failed && !string.IsNullOrWhiteSpace(s.Error))
                return s.Error!;
            if (s.State == RegistrationState.Ok)
                return $"Registered — last update {s.LastUpdate.ToLocalTime():HH:mm:ss}";
            if (s.State == RegistrationState.Progress)
                return "Sending SIP REGISTER…";
            return "Not registered.";
        }
    }

    public RegistrationState SelectedAccountState =>
        CurrentSelectedStatus?.State ?? RegistrationState.None;

    public bool SelectedAccountHasError =>
        CurrentSelectedStatus?.State == RegistrationState.Failed;

    /// <summary>
    /// The four status properties are computed and have no backing fields, so the view only learns
    /// they changed through this method. It runs on selection change and on SIP status events.
    /// </summary>
    private void NotifySelectedAccountStatus()
    {
        OnPropertyChanged(nameof(SelectedAccountStatusText));
        OnPropertyChanged(nameof(SelectedAccountStatusDetail));
        OnPropertyChanged(nameof(SelectedAccountState));
        OnPropertyChanged(nameof(SelectedAccountHasError));
    }

    /// <summary>
    /// Only AccountStatuses and OverallRegistrationState changes matter here. Every other
    /// SIPService property change is ignored before any thread switch.
    /// </summary>
    private void OnSipServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // SIPService fires these from background threads; bounce to UI thread.
        if (e.PropertyName != nameof(SIPService.AccountStatuses) &&
            e.PropertyName != nameof(SIPService.OverallRegistrationState)) return;

        // Bumps the tick first so bindings on AccountStatusTick re-evaluate, then raises the
        // selected account's status names.
        void BumpAndNotify()
        {
            AccountStatusTick++;
            NotifySelectedAccountStatus();
        }

        // Without an Application there is no dispatcher, and the update runs inline on the calling
        // thread. On the UI thread it also runs inline; from any other thread it is posted with
        // BeginInvoke.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
            dispatcher.BeginInvoke(BumpAndNotify);
        else
            BumpAndNotify();
    }

    /// <summary>
    /// Reconnect is really a save of the account form. If the form has the account disabled, this
    /// unregisters it instead of registering. SaveAccountDetails already catches errors from
    /// RegisterAccount, so this outer catch handles failures from UpdateAccount or the unregister
    /// path.
    /// </summary>
    private void ExecuteReconnectAccount()
    {
        if (SelectedAccount == null) return;
        try
        {
            SaveAccountDetails();         // applies any edits and triggers RegisterAccount
            _log.Info($"[SettingsVM] Reconnect requested for {SelectedAccount.DisplayName}");
        }
        catch (Exception ex) { _log.Error($"[SettingsVM] Reconnect failed: {ex.Message}"); }
    }

    /// <summary>
    /// Commands marked null! are assigned in the constructor. The null! only silences the
    /// nullability warning until then.
    /// </summary>
    public RelayCommand ReconnectAccountCommand { get; private set; } = null!;
    public RelayCommand ReconnectAllAccountsCommand { get; private set; } = null!;

    // Account form properties
    private string _accountName = "";
    /// <summary>
    /// The account form fields are an edit buffer. LoadAccountDetails fills them from
    /// SelectedAccount, and only SaveAccountDetails copies them back, on Save, Apply or Reconnect.
    /// </summary>
    public string AccountName { get => _accountName; set => SetProperty(ref _accountName, value); }

    private string _accountUsername = "";
    public string AccountUsername { get => _accountUsername; set => SetProperty(ref _accountUsername, value); }

    private string _accountAuthUsername = "";
    public string AccountAuthUsername { get => _accountAuthUsername; set => SetProperty(ref _accountAuthUsername, value); }

    private string _accountPassword = "";
    public string AccountPassword { get => _accountPassword; set => SetProperty(ref _accountPassword, value); }

    private string _accountDomain = "";
    public string AccountDomain { get => _accountDomain; set => SetProperty(ref _accountDomain, value); }

    /// <summary>
    /// Kept as text for the input box. SaveAccountDetails parses it and falls back to 5060 when the
    /// text is not a number, so "50a0" is saved as 5060.
    /// </summary>
    private string _accountPort = "5060";
    public string AccountPort { get => _accountPort; set => SetProperty(ref _accountPort, value); }

    private TransportType _accountTransport;
    public TransportType AccountTransport { get => _accountTransport; set => SetProperty(ref _accountTransport, value); }

    private string _accountOutboundProxy = "";
    public string AccountOutboundProxy { get => _accountOutboundProxy; set => SetProperty(ref _accountOutboundProxy, value); }

    /// <summary>
    /// An empty string means no outbound proxy port. It is saved as 0, and any stored value of 0 or
    /// less loads back as "".
    /// </summary>
    private string _accountOutboundProxyPort = "";
    public string AccountOutboundProxyPort { get => _accountOutboundProxyPort; set => SetProperty(ref _accountOutboundProxyPort, value); }

    private bool _accountEnabled = true;
    public bool AccountEnabled { get => _accountEnabled; set => SetProperty(ref _accountEnabled, value); }

    private bool _showAdvancedAccount;
    public bool ShowAdvancedAccount { get => _showAdvancedAccount; set => SetProperty(ref _showAdvancedAccount, value); }

    /// <summary>
    /// Unlike the BLF, dial rule and integration checks, this passes no count to the gate. It is
    /// raised again by the gate's PropertyChanged handler and by the Accounts setter.
    /// </summary>
    public bool CanAddAccount => _featureGate.CanAddMoreAccounts;
    public bool CanEditPort => _featureGate.CanEditPort;
    public List<TransportType> AvailableTransports => _featureGate.AvailableTransports();
    /// <summary>
    /// True only when ProvisioningService exists, has a current config, and some session's
    /// ProvisionedAccountId equals the selected account's Id. The "== true" turns the null from a
    /// missing service or config into false.
    /// </summary>
    public bool IsSelectedAccountProvisioned =>
        SelectedAccount != null &&
        App.GetService<ProvisioningService>()?.CurrentConfig?.Sessions.Any(s => s.ProvisionedAccountId == SelectedAccount.Id) == true;

    // MARK: - BLF Settings

    private ObservableCollection<BLFEntry> _blfEntries = new();
    public ObservableCollection<BLFEntry> BLFEntries
    {
        get => _blfEntries;
        // The plan's limit is counted on the stored list, which the collection is rebuilt from.
        set { if (SetProperty(ref _blfEntries, value)) OnPropertyChanged(nameof(CanAddBLF)); }
    }

    private BLFEntry? _selectedBLFEntry;
    /// <summary>
    /// Selecting a BLF entry loads no form. Editing goes through EditBLFCommand, which raises
    /// ShowAddDialog with "EditBLF".
    /// </summary>
    public BLFEntry? SelectedBLFEntry
    {
        get => _selectedBLFEntry;
        set
        {
            if (SetProperty(ref _selectedBLFEntry, value))
            {
                OnPropertyChanged(nameof(HasSelectedBLFEntry));
            }
        }
    }

    public bool HasSelectedBLFEntry => _selectedBLFEntry != null;

    public RelayCommand AddBLFCommand { get; }
    public RelayCommand<BLFEntry?> DeleteBLFCommand { get; }
    public RelayCommand RefreshBLFCommand { get; }
    public RelayCommand<BLFEntry?> EditBLFCommand { get; }

    /// <summary>
    /// Counts the stored list, not the bound collection. The two agree because every BLF change
    /// rebuilds the collection from the stored list.
    /// </summary>
    public bool CanAddBLF => _featureGate.CanAddMoreBLF(_settingsService.BlfEntries.Count);
    public int MaxBLF => _featureGate.MaxBLF;
    /// <summary>
    /// A maximum of -1 means unlimited and shows "∞". Any other value is shown as is, so 10 becomes
    /// "10".
    /// </summary>
    public string MaxBLFDisplay => MaxBLF == -1 ? "∞" : MaxBLF.ToString();

    // MARK: - Dial Rules Settings

    private ObservableCollection<DialRule> _dialRules = new();
    /// <summary>
    /// A new rule list changes the counter text, the cap flag, the counter visibility and the add
    /// permission, so all four are raised together.
    /// </summary>
    public ObservableCollection<DialRule> DialRules
    {
        get => _dialRules;
        set
        {
            if (SetProperty(ref _dialRules, value))
            {
                OnPropertyChanged(nameof(DialRulesCountText));
                OnPropertyChanged(nameof(DialRulesAtCap));
                OnPropertyChanged(nameof(ShowDialRulesCount));
                OnPropertyChanged(nameof(CanAddDialRule));
            }
        }
    }

    public bool CanAddDialRule => _featureGate.CanAddMoreDialRules(_settingsService.DialRules.Count);
    public int MaxDialRules => _featureGate.MaxDialRules;
    /// <summary>
    /// With MaxDialRules at 0 or -1 the counter is hidden and the cap never applies. With a maximum
    /// of 5 and 5 rules, the text reads "5 / 5" and DialRulesAtCap is true. The text uses the bound
    /// collection, while CanAddDialRule counts the stored list.
    /// </summary>
    public bool ShowDialRulesCount => MaxDialRules > 0;
    public string DialRulesCountText => $"{DialRules.Count} / {MaxDialRules}";
    public bool DialRulesAtCap => MaxDialRules > 0 && DialRules.Count >= MaxDialRules;

    private DialRule? _selectedDialRule;
    /// <summary>
    /// Selecting a rule loads the rule form and clears the test fields. Selecting null leaves the
    /// form values as they were.
    /// </summary>
    public DialRule? SelectedDialRule
    {
        get => _selectedDialRule;
        set
        {
            if (SetProperty(ref _selectedDialRule, value))
            {
                LoadDialRuleDetails();
            }
        }
    }

    // Dial rule form properties
    private string _ruleName = "";
    /// <summary>
    /// The rule form fields are an edit buffer like the account form. SaveDialRuleDetails writes
    /// them into SelectedDialRule on Save or Apply, and ExecuteTestDialRule reads them without
    /// saving.
    /// </summary>
    public string RuleName { get => _ruleName; set => SetProperty(ref _ruleName, value); }

    private bool _ruleEnabled = true;
    public bool RuleEnabled { get => _ruleEnabled; set => SetProperty(ref _ruleEnabled, value); }

    private int _rulePriority;
    public int RulePriority { get => _rulePriority; set => SetProperty(ref _rulePriority, value); }

    private DialRuleCondition _ruleCondition;
    /// <summary>
    /// The condition's help text depends on the condition, so ConditionHelp is raised with every
    /// change. RuleAction below does the same for ActionHelp.
    /// </summary>
    public DialRuleCondition RuleCondition
    {
        get => _ruleCondition;
        set
        {
            if (SetProperty(ref _ruleCondition, value))
                OnPropertyChanged(nameof(ConditionHelp));
        }
    }

    private string _rulePattern = "";
    public string RulePattern { get => _rulePattern; set => SetProperty(ref _rulePattern, value); }

    private DialRuleAction _ruleAction;
    public DialRuleAction RuleAction
    {
        get => _ruleAction;
        set
        {
            if (SetProperty(ref _ruleAction, value))
                OnPropertyChanged(nameof(ActionHelp));
        }
    }

    private string _ruleReplacement = "";
    public string RuleReplacement { get => _ruleReplacement; set => SetProperty(ref _ruleReplacement, value); }

    private string _ruleTestInput = "";
    public string RuleTestInput { get => _ruleTestInput; set => SetProperty(ref _ruleTestInput, value); }

    private string _ruleTestOutput = "";
    public string RuleTestOutput { get => _ruleTestOutput; set => SetProperty(ref _ruleTestOutput, value); }

    /// <summary>
    /// An enum value with no case here gets empty help text, as does an unlisted action in
    /// ActionHelp.
    /// </summary>
    public string ConditionHelp => RuleCondition switch
    {
        DialRuleCondition.StartsWith        => "Number must start with this text",
        DialRuleCondition.EndsWith          => "Number must end with this text",
        DialRuleCondition.Contains          => "Number must contain this text",
        DialRuleCondition.Equals            => "Number must equal this exactly",
        DialRuleCondition.Regex             => "Regular expression pattern to match",
        DialRuleCondition.LengthEquals      => "Enter the exact length (e.g., 9)",
        DialRuleCondition.LengthGreaterThan => "Enter minimum length",
        DialRuleCondition.LengthLessThan    => "Enter maximum length",
        _                                   => ""
    };

    public string ActionHelp => RuleAction switch
    {
        DialRuleAction.Remove  => "Leave empty - matched pattern will be removed",
        DialRuleAction.Replace => "Replace matched pattern with this text",
        DialRuleAction.Prefix  => "Add this before the number",
        DialRuleAction.Suffix  => "Add this after the number",
        _                      => ""
    };

    /// <summary>
    /// Built once per view model from every value of DialRuleCondition, in declaration order.
    /// </summary>
    public List<DialRuleCondition> AvailableConditions { get; } = Enum.GetValues<DialRuleCondition>().ToList();

    public RelayCommand AddDialRuleCommand { get; }
    public RelayCommand DeleteDialRuleCommand { get; }
    public RelayCommand TestDialRuleCommand { get; }
    /// <summary>
    /// These quick-add commands insert a preset from DialRule's factory methods through
    /// AddDialRule, which stores the rule and selects it.
    /// </summary>
    public RelayCommand AddStripPrefixRuleCommand { get; }
    public RelayCommand AddStrip4PrefixRuleCommand { get; }
    public RelayCommand AddZeroPrefixRuleCommand { get; }

    // MARK: - PBX Settings

    private PBXConnectionMode _pbxConnectionMode;
    /// <summary>
    /// A mode change switches which panel is shown, so the three visibility flags and the
    /// description are raised together.
    /// </summary>
    public PBXConnectionMode PBXConnectionMode
    {
        get => _pbxConnectionMode;
        set
        {
            if (SetProperty(ref _pbxConnectionMode, value))
            {
                OnPropertyChanged(nameof(ShowAMISettings));
                OnPropertyChanged(nameof(ShowAgentSettings));
                OnPropertyChanged(nameof(ShowDisabledSettings));
                OnPropertyChanged(nameof(PBXConnectionModeDescription));
            }
        }
    }
    /// <summary>
    /// At most one of these flags is true. A mode other than the three named here leaves all three
    /// false, and its description falls to the default text.
    /// </summary>
    public bool ShowAMISettings => PBXConnectionMode == PBXConnectionMode.AMI;
    public bool ShowAgentSettings => PBXConnectionMode == PBXConnectionMode.Agent;
    public bool ShowDisabledSettings => PBXConnectionMode == PBXConnectionMode.Disabled;

    public string PBXConnectionModeDescription
    {
        get
        {
            return PBXConnectionMode switch
            {
                PBXConnectionMode.AMI => "Direct TCP connection to Asterisk Manager Interface.",
                PBXConnectionMode.Agent => "Real-time events via PBXTools WebSocket relay.",
                _ => "No PBX event source is active."
            };
        }
    }

    // AMI settings
    private bool _amiEnabled;
    /// <summary>
    /// The AMI form fields are a buffer. SaveAllSettings builds a new AMISettings from them, and
    /// TestAMIConnectionCommand reads them without saving.
    /// </summary>
    public bool AMIEnabled { get => _amiEnabled; set => SetProperty(ref _amiEnabled, value); }

    private string _amiHost = "";
    public string AMIHost { get => _amiHost; set => SetProperty(ref _amiHost, value); }

    /// <summary>
    /// Kept as text. Both save and test parse it and fall back to 5038 when it is not a number.
    /// </summary>
    private string _amiPort = "5038";
    public string AMIPort { get => _amiPort; set => SetProperty(ref _amiPort, value); }

    private string _amiUsername = "";
    public string AMIUsername { get => _amiUsername; set => SetProperty(ref _amiUsername, value); }

    /// <summary>
    /// Holds PasswordMask whenever a stored password exists. The real value stays in
    /// _actualAmiPassword.
    /// </summary>
    private string _amiPassword = "";
    public string AMIPassword { get => _amiPassword; set => SetProperty(ref _amiPassword, value); }

    private bool _amiUseTLS;
    public bool AMIUseTLS { get => _amiUseTLS; set => SetProperty(ref _amiUseTLS, value); }

    private bool _amiAutoReconnect = true;
    public bool AMIAutoReconnect { get => _amiAutoReconnect; set => SetProperty(ref _amiAutoReconnect, value); }

    public bool CanUseAMIDirect => _featureGate.CanUseAMIDirect;
    public bool CanUseAgent => _featureGate.CanUseAgent;

    /// <summary>
    /// These two mirror the app's own AMIService connection, not the test connection.
    /// OnAMIConnectionStateChanged and the constructor set them.
    /// </summary>
    private bool _isAMIConnected;
    public bool IsAMIConnected { get => _isAMIConnected; set => SetProperty(ref _isAMIConnected, value); }

    private string? _amiConnectionError;
    public string? AMIConnectionError { get => _amiConnectionError; set => SetProperty(ref _amiConnectionError, value); }

    private string? _amiTestResult;
    /// <summary>
    /// Only TestAMIConnectionCommand writes the test result, success and busy fields.
    /// </summary>
    public string? AMITestResult { get => _amiTestResult; set => SetProperty(ref _amiTestResult, value); }

    private bool _amiTestSuccess;
    public bool AMITestSuccess { get => _amiTestSuccess; set => SetProperty(ref _amiTestSuccess, value); }

    private bool _isTestingAMI;
    public bool IsTestingAMI { get => _isTestingAMI; set => SetProperty(ref _isTestingAMI, value); }

    public AsyncRelayCommand TestAMIConnectionCommand { get; }

    // Agent integration status
    public bool IsProvisioned => App.GetService<ProvisioningService>()?.IsProvisioned ?? false;
    /// <summary>
    /// Reads the same flag as ShowProvisioning, but only ShowProvisioning is raised on license
    /// changes. This one refreshes through LoadAllSettings' blanket notification.
    /// </summary>
    public bool AutoProvisioningEnabled => _licenseService.AutoProvisioningEnabled;

    /// <summary>
    /// The ProvisioningWS*, ProvisioningAgentOnline, extensions list and server name fields are
    /// written only by UpdateProvisioningStatus, inside its dispatcher callback.
    /// </summary>
    private string _provisioningWSStatusLabel = "Disconnected";
    public string ProvisioningWSStatusLabel
    {
        get => _provisioningWSStatusLabel;
        set => SetProperty(ref _provisioningWSStatusLabel, value);
    }

    private System.Windows.Media.Brush _provisioningWSStatusColor = System.Windows.Media.Brushes.Gray;
    public System.Windows.Media.Brush ProvisioningWSStatusColor
    {
        get => _provisioningWSStatusColor;
        set => SetProperty(ref _provisioningWSStatusColor, value);
    }

    private bool _provisioningAgentOnline;
    public bool ProvisioningAgentOnline
    {
        get => _provisioningAgentOnline;
        set => SetProperty(ref _provisioningAgentOnline, value);
    }

    private string _provisioningExtensionsList = "";
    public string ProvisioningExtensionsList
    {
        get => _provisioningExtensionsList;
        set => SetProperty(ref _provisioningExtensionsList, value);
    }

    private string _provisioningServerName = "";
    public string ProvisioningServerName
    {
        get => _provisioningServerName;
        set => SetProperty(ref _provisioningServerName, value);
    }

    /// <summary>
    /// Both read the current provisioning config on every get. A missing service or config gives 0
    /// or an empty string. UpdateProvisioningStatus raises them again.
    /// </summary>
    public int ProvisioningSessionsCount => App.GetService<ProvisioningService>()?.CurrentConfig?.ActiveSessions.Count ?? 0;
    public string ProvisioningWsUrl => App.GetService<ProvisioningService>()?.CurrentConfig?.WsUrl ?? "";

    /// <summary>
    /// Static and shared by every instance. Values are seconds, as the labels show (120 is "2
    /// minutes"), and they match MessagingPollingInterval's default of 30.
    /// </summary>
    public static List<PollingIntervalOption> PollingIntervalOptions { get; } = new()
    {
        new PollingIntervalOption(15, "15 seconds"),
        new PollingIntervalOption(30, "30 seconds"),
        new PollingIntervalOption(60, "60 seconds"),
        new PollingIntervalOption(120, "2 minutes"),
        new PollingIntervalOption(300, "5 minutes"),
    };

    // MARK: - Integrations Settings

    private ObservableCollection<Models.IntegrationConfig> _integrations = new();
    public ObservableCollection<Models.IntegrationConfig> Integrations
    {
        get => _integrations;
        // The plan's limit is counted on the stored list, which the collection is rebuilt from.
        set { if (SetProperty(ref _integrations, value)) OnPropertyChanged(nameof(CanAddIntegration)); }
    }

    private Models.IntegrationConfig? _selectedIntegration;
    /// <summary>
    /// A new selection fills the integration form and its settings fields, then raises the five
    /// flags that depend on the selected type.
    /// </summary>
    public Models.IntegrationConfig? SelectedIntegration
    {
        get => _selectedIntegration;
        set
        {
            if (SetProperty(ref _selectedIntegration, value))
            {
                LoadIntegrationDetails();
                OnPropertyChanged(nameof(IntegrationIsComingSoon));
                OnPropertyChanged(nameof(IntegrationIsLookupOnly));
                OnPropertyChanged(nameof(IntegrationIsConfigurable));
                OnPropertyChanged(nameof(IntegrationIsCustom));
                OnPropertyChanged(nameof(HasSelectedIntegration));
            }
        }
    }

    public bool HasSelectedIntegration => _selectedIntegration != null;

    /// <summary>
    /// "== true" turns a null selection into false. An integration is configurable when one is
    /// selected and its type is not coming soon. The lookup-only and custom flags are independent
    /// of that.
    /// </summary>
    public bool IntegrationIsComingSoon => SelectedIntegration?.Type.IsComingSoon() == true;
    public bool IntegrationIsLookupOnly => SelectedIntegration?.Type.IsLookupOnly() == true;
    public bool IntegrationIsConfigurable => SelectedIntegration != null && !IntegrationIsComingSoon;
    public bool IntegrationIsCustom => SelectedIntegration?.Type == IntegrationType.Custom;

    private string _integrationName = "";
    public string IntegrationName { get => _integrationName; set => SetProperty(ref _integrationName, value); }

    private bool _integrationEnabled;
    public bool IntegrationEnabled { get => _integrationEnabled; set => SetProperty(ref _integrationEnabled, value); }

    private ObservableCollection<SettingField> _integrationSettings = new();
    /// <summary>
    /// LoadIntegrationDetails clears and refills this same instance for each selection.
    /// SaveIntegrationDetails writes each field's Value back under its Key.
    /// </summary>
    public ObservableCollection<SettingField> IntegrationSettings
    {
        get => _integrationSettings;
        set => SetProperty(ref _integrationSettings, value);
    }

    /// <summary>
    /// With a maximum above 0 the text reads like "2 / 3". Unlimited (-1) or 0 shows only the
    /// count, such as "2".
    /// </summary>
    public bool CanAddIntegration => _featureGate.CanAddMoreIntegrations(_settingsService.Integrations.Count);
    public int MaxIntegrations => _featureGate.MaxIntegrations;
    public string IntegrationCountText => MaxIntegrations > 0
        ? $"{Integrations.Count} / {MaxIntegrations}"
        : $"{Integrations.Count}";

    public RelayCommand AddIntegrationCommand { get; }
    public RelayCommand DeleteIntegrationCommand { get; }
    public AsyncRelayCommand TestIntegrationCommand { get; }

    private bool _isTestingIntegration;
    public bool IsTestingIntegration { get => _isTestingIntegration; set => SetProperty(ref _isTestingIntegration, value); }

    private string? _integrationTestResult;
    public string? IntegrationTestResult { get => _integrationTestResult; set => SetProperty(ref _integrationTestResult, value); }

    private bool _integrationTestSuccess;
    public bool IntegrationTestSuccess { get => _integrationTestSuccess; set => SetProperty(ref _integrationTestSuccess, value); }

    // MARK: - Feature Codes Settings

    private FeatureCodes _featureCodes = new();
    /// <summary>
    /// Taken from _settingsService.FeatureCodes at load. ResetFeatureCodesCommand replaces it with
    /// a new default FeatureCodes, which is stored on the next Save or Apply.
    /// </summary>
    public FeatureCodes FeatureCodes { get => _featureCodes; set => SetProperty(ref _featureCodes, value); }

    public RelayCommand ResetFeatureCodesCommand { get; }

    // MARK: - Call Popup Settings

    private CallPopupSettings _popupSettings = new();
    public CallPopupSettings PopupSettings { get => _popupSettings; set => SetProperty(ref _popupSettings, value); }

    /// <summary>
    /// These five properties adapt one Position value to radio buttons. Setting one true writes
    /// Position and raises only that property's name. Setting false does nothing, because the radio
    /// group checks another button.
    /// </summary>
    public bool IsPopupTopRight
    {
        get => PopupSettings.Position == PopupPosition.TopRight;
        set { if (value) { PopupSettings.Position = PopupPosition.TopRight; OnPropertyChanged(nameof(IsPopupTopRight)); } }
    }
    public bool IsPopupTopLeft
    {
        get => PopupSettings.Position == PopupPosition.TopLeft;
        set { if (value) { PopupSettings.Position = PopupPosition.TopLeft; OnPropertyChanged(nameof(IsPopupTopLeft)); } }
    }
    public bool IsPopupCenter
    {
        get => PopupSettings.Position == PopupPosition.Center;
        set { if (value) { PopupSettings.Position = PopupPosition.Center; OnPropertyChanged(nameof(IsPopupCenter)); } }
    }
    public bool IsPopupBottomRight
    {
        get => PopupSettings.Position == PopupPosition.BottomRight;
        set { if (value) { PopupSettings.Position = PopupPosition.BottomRight; OnPropertyChanged(nameof(IsPopupBottomRight)); } }
    }
    public bool IsPopupBottomLeft
    {
        get => PopupSettings.Position == PopupPosition.BottomLeft;
        set { if (value) { PopupSettings.Position = PopupPosition.BottomLeft; OnPropertyChanged(nameof(IsPopupBottomLeft)); } }
    }

    // MARK: - Network Settings

    private Models.NetworkSettings _networkSettings = new();
    public Models.NetworkSettings NetworkSettings { get => _networkSettings; set => SetProperty(ref _networkSettings, value); }

    public bool CanUseSRTP => _featureGate.CanUseSRTP;
    public bool CanUseTLS => _featureGate.CanUseTLS;
    public bool CanUsePortKnocking => _featureGate.CanUsePortKnocking;
    public Models.PortKnockingSettings PortKnockingSettings => _settingsService.PortKnockingSettings;

    /// <summary>
    /// DscpValue and KeepAliveInterval write straight into the NetworkSettings object without
    /// SetProperty, so the change notification fires even when the value did not change.
    /// </summary>
    public int DscpValue
    {
        get => NetworkSettings.Dscp;
        set { NetworkSettings.Dscp = value; OnPropertyChanged(nameof(DscpValue)); }
    }
    public int KeepAliveInterval
    {
        get => NetworkSettings.KeepAliveInterval;
        set { NetworkSettings.KeepAliveInterval = value; OnPropertyChanged(nameof(KeepAliveInterval)); }
    }

    // MARK: - Audio Settings

    private AudioSettings _audioSettings = new();
    public AudioSettings AudioSettings { get => _audioSettings; set => SetProperty(ref _audioSettings, value); }

    /// <summary>
    /// Converts between percent and a fraction: 75 is stored as 0.75. Reading truncates, so 0.755
    /// reads back as 75. Input and output volumes are pushed to the SIP service at once as
    /// percents, while the ring volume only changes AudioSettings. All three are persisted by
    /// SaveAllSettings.
    /// </summary>
    public int InputVolumePercent
    {
        get => (int)(AudioSettings.InputVolume * 100);
        set { AudioSettings.InputVolume = value / 100f; _sipService.SetInputVolume(value); OnPropertyChanged(nameof(InputVolumePercent)); }
    }
    public int OutputVolumePercent
    {
        get => (int)(AudioSettings.OutputVolume * 100);
        set { AudioSettings.OutputVolume = value / 100f; _sipService.SetOutputVolume(value); OnPropertyChanged(nameof(OutputVolumePercent)); }
    }
    public int RingVolumePercent
    {
        get => (int)(AudioSettings.RingVolume * 100);
        set { AudioSettings.RingVolume = value / 100f; OnPropertyChanged(nameof(RingVolumePercent)); }
    }
    /// <summary>
    /// Applied to the SIP service at once, and stored with AudioSettings on Save.
    /// </summary>
    public bool EchoCancellation
    {
        get => AudioSettings.EchoCancellation;
        set { AudioSettings.EchoCancellation = value; _sipService.SetEchoCancellation(value); OnPropertyChanged(nameof(EchoCancellation)); }
    }
    /// <summary>
    /// The index is cast directly to SIPService.DTMFMethod, so the order of the options in the view
    /// must match that enum's order.
    /// </summary>
    public int DtmfMethodIndex
    {
        get => AudioSettings.DtmfMethod;
        set { AudioSettings.DtmfMethod = value; _sipService.DtmfMethod = (Services.SIPService.DTMFMethod)value; OnPropertyChanged(nameof(DtmfMethodIndex)); }
    }

    public RelayCommand RefreshAudioDevicesCommand { get; }

    // MARK: - Ringtone Settings

    public bool CanUseRingtones => _featureGate.CanUseRingtones;
    /// <summary>
    /// Names of every RingtoneService.RingtoneType value. SelectedRingtone maps a name back with
    /// Enum.TryParse. Unknown names are ignored, and a missing service reads as "System". The
    /// choice reaches RingtoneService at once and is persisted by SaveAllSettings.
    /// </summary>
    public List<string> AvailableRingtones { get; } = Enum.GetNames(typeof(Services.RingtoneService.RingtoneType)).ToList();

    public string SelectedRingtone
    {
        get => App.GetService<Services.RingtoneService>()?.SelectedRingtone.ToString() ?? "System";
        set
        {
            if (App.GetService<Services.RingtoneService>() is { } rt && Enum.TryParse<Services.RingtoneService.RingtoneType>(value, out var type))
            {
                rt.SelectedRingtone = type;
                OnPropertyChanged(nameof(SelectedRingtone));
            }
        }
    }

    public RelayCommand PreviewRingtoneCommand { get; private set; } = null!;

    // Audio devices and codec priority
    public ObservableCollection<AudioDevice> InputDevices { get; } = new();
    /// <summary>
    /// RefreshAudioDevices rebuilds both lists in place, each headed by a "System Default" entry
    /// with Id -1.
    /// </summary>
    public ObservableCollection<AudioDevice> OutputDevices { get; } = new();

    /// <summary>
    /// -1 selects the "System Default" head entry. A change runs ApplyAudioDevice, which persists
    /// the choice and switches the live device. LoadAllSettings writes these backing fields
    /// directly, so restoring a selection neither persists nor applies it.
    /// </summary>
    private int _selectedInputDeviceId = -1;
    public int SelectedInputDeviceId
    {
        get => _selectedInputDeviceId;
        set { if (SetProperty(ref _selectedInputDeviceId, value)) ApplyAudioDevice("input", value); }
    }
    private int _selectedOutputDeviceId = -1;
    public int SelectedOutputDeviceId
    {
        get => _selectedOutputDeviceId;
        set { if (SetProperty(ref _selectedOutputDeviceId, value)) ApplyAudioDevice("output", value); }
    }
    private int _selectedRingDeviceId = -1;
    public int SelectedRingDeviceId
    {
        get => _selectedRingDeviceId;
        set { if (SetProperty(ref _selectedRingDeviceId, value)) ApplyAudioDevice("ring", value); }
    }
    /// <summary>
    /// The list order is the codec priority, and each item's Enabled flag decides whether it is
    /// saved. Only SaveAllSettings turns the list into AudioSettings.PreferredCodecs.
    /// </summary>
    public ObservableCollection<CodecItem> PreferredCodecs { get; } = new();
    private CodecItem? _selectedCodec;
    public CodecItem? SelectedCodec { get => _selectedCodec; set => SetProperty(ref _selectedCodec, value); }
    /// <summary>
    /// Both commands move the given item by one place through MoveCodec, and moves past either end
    /// are ignored.
    /// </summary>
    public RelayCommand<CodecItem> MoveCodecUpCommand { get; private set; } = null!;
    public RelayCommand<CodecItem> MoveCodecDownCommand { get; private set; } = null!;

    // MARK: - License Settings

    private string _licenseKeyInput = "";
    /// <summary>
    /// Every assignment is normalized by FormatLicenseKey before it is stored, so the text box
    /// shows the formatted key. IsLicenseKeyValid is raised only when the normalized value changed.
    /// </summary>
    public string LicenseKeyInput
    {
        get => _licenseKeyInput;
        set { if (SetProperty(ref _licenseKeyInput, FormatLicenseKey(value))) OnPropertyChanged(nameof(IsLicenseKeyValid)); }
    }

    /// <summary>
    /// These read the license service on every get. ExecuteActivateLicense and OnLicenseChanged
    /// raise them again.
    /// </summary>
    public bool IsLicenseKeyValid => LicenseService.IsValidKeyFormat(LicenseKeyInput);
    public bool IsActivated => _licenseService.IsActivated;
    public LicenseTier CurrentTier => _licenseService.Tier;
    public string? LicenseKey => _licenseService.LicenseKey;
    public string? MaskedLicenseKey => _licenseService.MaskedLicenseKey;
    public string? PackageSlug => _licenseService.CurrentPackageSlug;
    public string? PackageName => _licenseService.CurrentPackageName;
    public string PackageDisplayName => _licenseService.PackageDisplayName;
    public DateTime? ExpiresAt => _licenseService.ExpiresAt;
    public string? LicenseEmail => _licenseService.CustomerName;
    /// <summary>
    /// PRO and ENTERPRISE get their own icon, and every other tier gets the person icon.
    /// </summary>
    public string TierIcon => CurrentTier switch { LicenseTier.PRO => "⭐", LicenseTier.ENTERPRISE => "🏢", _ => "👤" };

    private bool _showDeactivateConfirm;
    public bool ShowDeactivateConfirm
    {
        get => _showDeactivateConfirm;
        set => SetProperty(ref _showDeactivateConfirm, value);
    }

    public ObservableCollection<LicensePackage> Packages { get; } = new();
    public ObservableCollection<FeatureComparisonRow> FeatureRows { get; } = new();

    /// <summary>
    /// Both are computed from their collections. ExecuteFetchPackages raises them after rebuilding
    /// the collections.
    /// </summary>
    public bool HasPackages => Packages.Count > 0;
    public bool HasFeatureRows => FeatureRows.Count > 0;

    /// <summary>Localized header for the first column of the feature comparison table.</summary>
    public string FeatureHeaderLabel =>
        System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ro"
            ? "Caracteristică" : "Feature";

    // Table header data (populated after FetchPackagesAsync)
    private string _pkgHeader0 = "Free";
    /// <summary>
    /// These header defaults are shown until BuildFeatureComparisonRows overwrites them from
    /// fetched packages. The third color matches the one PkgColor gives "enterprise".
    /// </summary>
    private string _pkgHeader1 = "Pro";
    private string _pkgHeader2 = "Ent.";
    private System.Windows.Media.Brush _pkgHeader0Color = System.Windows.Media.Brushes.Gray;
    private System.Windows.Media.Brush _pkgHeader1Color = System.Windows.Media.Brushes.DodgerBlue;
    private System.Windows.Media.Brush _pkgHeader2Color = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x8A, 0x2B, 0xE2));
    private System.Windows.TextDecorationCollection? _pkgHeader0Decoration;
    private System.Windows.TextDecorationCollection? _pkgHeader1Decoration;
    private System.Windows.TextDecorationCollection? _pkgHeader2Decoration;
    private System.Windows.FontWeight _pkgHeader0Weight = System.Windows.FontWeights.SemiBold;
    private System.Windows.FontWeight _pkgHeader1Weight = System.Windows.FontWeights.SemiBold;
    private System.Windows.FontWeight _pkgHeader2Weight = System.Windows.FontWeights.SemiBold;

    public string PkgHeader0 { get => _pkgHeader0; set => SetProperty(ref _pkgHeader0, value); }
    public string PkgHeader1 { get => _pkgHeader1; set => SetProperty(ref _pkgHeader1, value); }
    public string PkgHeader2 { get => _pkgHeader2; set => SetProperty(ref _pkgHeader2, value); }
    public System.Windows.Media.Brush PkgHeader0Color { get => _pkgHeader0Color; set => SetProperty(ref _pkgHeader0Color, value); }
    public System.Windows.Media.Brush PkgHeader1Color { get => _pkgHeader1Color; set => SetProperty(ref _pkgHeader1Color, value); }
    public System.Windows.Media.Brush PkgHeader2Color { get => _pkgHeader2Color; set => SetProperty(ref _pkgHeader2Color, value); }
    public System.Windows.TextDecorationCollection? PkgHeader0Decoration { get => _pkgHeader0Decoration; set => SetProperty(ref _pkgHeader0Decoration, value); }
    public System.Windows.TextDecorationCollection? PkgHeader1Decoration { get => _pkgHeader1Decoration; set => SetProperty(ref _pkgHeader1Decoration, value); }
    public System.Windows.TextDecorationCollection? PkgHeader2Decoration { get => _pkgHeader2Decoration; set => SetProperty(ref _pkgHeader2Decoration, value); }
    public System.Windows.FontWeight PkgHeader0Weight { get => _pkgHeader0Weight; set => SetProperty(ref _pkgHeader0Weight, value); }
    public System.Windows.FontWeight PkgHeader1Weight { get => _pkgHeader1Weight; set => SetProperty(ref _pkgHeader1Weight, value); }
    public System.Windows.FontWeight PkgHeader2Weight { get => _pkgHeader2Weight; set => SetProperty(ref _pkgHeader2Weight, value); }

    private string? _activationError;
    public string? ActivationError { get => _activationError; set => SetProperty(ref _activationError, value); }

    public AsyncRelayCommand ActivateLicenseCommand { get; }
    public AsyncRelayCommand DeactivateLicenseCommand { get; }
    public RelayCommand ContinueAsFreeCommand { get; }
    public AsyncRelayCommand FetchPackagesCommand { get; }
    public RelayCommand ConfirmDeactivateCommand { get; }
    public RelayCommand CancelDeactivateCommand { get; }
    public AsyncRelayCommand CheckForUpdatesCommand { get; }
    public AsyncRelayCommand DownloadUpdateCommand { get; }
    public RelayCommand OpenLogFolderCommand { get; }
    public RelayCommand ChooseRecordingsFolderCommand { get; }
    public RelayCommand OpenRecordingsFolderCommand { get; }
    public RelayCommand ResetRecordingsFolderCommand { get; }

    /// <summary>
    /// Sits under the user's Documents folder. RecordingsPath falls back to it whenever no custom
    /// folder is stored.
    /// </summary>
    private static string DefaultRecordingsPath =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "NorroLor", "Recordings");

    /// <summary>User-chosen call recordings folder (empty/default = Documents/NorroLor/Recordings).</summary>
    public string RecordingsPath
    {
        get
        {
            var custom = _settingsService.AudioSettings.RecordingsDirectory;
            return string.IsNullOrWhiteSpace(custom) ? DefaultRecordingsPath : custom;
        }
        // The setter saves settings at once instead of waiting for Save. A blank value, or one
        // exactly equal to the default path, stores "". For example, "  D:\Calls  " stores
        // "D:\Calls". The comparison with the default is case-sensitive. The recordings list is
        // reloaded afterwards.
        set
        {
            var trimmed = (value ?? "").Trim();
            // Clearing or selecting the default location stores an empty path (sane fallback).
            _settingsService.AudioSettings.RecordingsDirectory =
                trimmed.Length == 0 || trimmed == DefaultRecordingsPath ? "" : trimmed;
            _settingsService.SaveSettings();
            OnPropertyChanged(nameof(RecordingsPath));
            LoadRecordings();
        }
    }

    /// <summary>One row per WAV file in the recordings folder.</summary>
    public ObservableCollection<RecordingFileItem> Recordings { get; } = new();
    public RelayCommand<RecordingFileItem?> PlayRecordingCommand { get; }

    /// <summary>
    /// Calls Detach on each old row before clearing the list. A missing folder leaves the list
    /// empty. Only .wav files directly in the folder are listed, in the order Directory.GetFiles
    /// returns them.
    /// </summary>
    private void LoadRecordings()
    {
        foreach (var row in Recordings) row.Detach();
        Recordings.Clear();
        if (!System.IO.Directory.Exists(RecordingsPath)) return;
        foreach (var file in System.IO.Directory.GetFiles(RecordingsPath, "*.wav"))
            Recordings.Add(new RecordingFileItem(file));
    }

    public RelayCommand OpenDefaultAppsSettingsCommand { get; }
    public RelayCommand ReportBugCommand { get; }
    public RelayCommand SendSuggestionCommand { get; }
    /// <summary>
    /// Raised after the feedback service is asked to open its dialog, even when that service is
    /// missing.
    /// </summary>
    public event EventHandler? FeedbackRequested;
    public RelayCommand ExportCallHistoryCommand { get; }

    // MARK: - Messaging Settings

    private bool _messagingEnabled;
    /// <summary>
    /// The messaging form fields are a buffer. SaveAllSettings builds a new SMSWapiSettings from
    /// them and saves it with its own call.
    /// </summary>
    public bool MessagingEnabled { get => _messagingEnabled; set => SetProperty(ref _messagingEnabled, value); }

    private string _messagingApiSecret = "";
    /// <summary>
    /// Holds PasswordMask whenever a stored secret exists. The real value stays in
    /// _actualMessagingApiSecret.
    /// </summary>
    public string MessagingApiSecret { get => _messagingApiSecret; set => SetProperty(ref _messagingApiSecret, value); }

    private string _messagingDefaultDeviceId = "";
    /// <summary>
    /// These stored ids pick the initial device and WhatsApp account in
    /// RefreshMessagingCollections. SaveAllSettings replaces them with the current choice when one
    /// is made.
    /// </summary>
    public string MessagingDefaultDeviceId { get => _messagingDefaultDeviceId; set => SetProperty(ref _messagingDefaultDeviceId, value); }

    private int _messagingDefaultSim = 1;
    public int MessagingDefaultSim { get => _messagingDefaultSim; set => SetProperty(ref _messagingDefaultSim, value); }

    private string _messagingDefaultWhatsApp = "";
    public string MessagingDefaultWhatsApp { get => _messagingDefaultWhatsApp; set => SetProperty(ref _messagingDefaultWhatsApp, value); }

    private int _messagingPollingInterval = 30;
    public int MessagingPollingInterval { get => _messagingPollingInterval; set => SetProperty(ref _messagingPollingInterval, value); }

    private ObservableCollection<SMSDevice> _messagingDevices = new();
    public ObservableCollection<SMSDevice> MessagingDevices { get => _messagingDevices; set => SetProperty(ref _messagingDevices, value); }

    private SMSDevice? _messagingDevice;
    /// <summary>
    /// A new device changes the online indicator, so MessagingDeviceOnline is raised.
    /// </summary>
    public SMSDevice? MessagingDevice
    {
        get => _messagingDevice;
        set
        {
            if (SetProperty(ref _messagingDevice, value))
                OnPropertyChanged(nameof(MessagingDeviceOnline));
        }
    }

    private int _messagingSim = 1;
    public int MessagingSim
    {
        get => _messagingSim;
        set
        {
            if (SetProperty(ref _messagingSim, value))
                OnPropertyChanged(nameof(MessagingSimIndex));
        }
    }

    /// <summary>
    /// Converts the 1-based SIM number to a 0-based index clamped to 0..1. SIM 1 gives 0, SIM 2
    /// gives 1, SIM 3 gives 1 and SIM 0 gives 0. Setting index 1 stores SIM 2.
    /// </summary>
    public int MessagingSimIndex
    {
        get => Math.Clamp(_messagingSim - 1, 0, 1);
        set => MessagingSim = value + 1;
    }

    private ObservableCollection<WhatsAppAccount> _messagingWhatsAppAccounts = new();
    public ObservableCollection<WhatsAppAccount> MessagingWhatsAppAccounts { get => _messagingWhatsAppAccounts; set => SetProperty(ref _messagingWhatsAppAccounts, value); }

    private WhatsAppAccount? _messagingWhatsAppAccount;
    public WhatsAppAccount? MessagingWhatsAppAccount { get => _messagingWhatsAppAccount; set => SetProperty(ref _messagingWhatsAppAccount, value); }

    private string? _messagingTestResult;
    public string? MessagingTestResult { get => _messagingTestResult; set => SetProperty(ref _messagingTestResult, value); }

    private bool _messagingTestSuccess;
    public bool MessagingTestSuccess { get => _messagingTestSuccess; set => SetProperty(ref _messagingTestSuccess, value); }

    private bool _isTestingMessaging;
    public bool IsTestingMessaging { get => _isTestingMessaging; set => SetProperty(ref _isTestingMessaging, value); }

    /// <summary>
    /// Computed from the collections and raised in RefreshMessagingCollections after they are
    /// replaced.
    /// </summary>
    public bool HasDevices => MessagingDevices.Count > 0;
    public bool HasWhatsAppAccounts => MessagingWhatsAppAccounts.Count > 0;
    public bool MessagingDeviceOnline => MessagingDevice?.Online == true;

    public AsyncRelayCommand TestMessagingConnectionCommand { get; }
    public AsyncRelayCommand RefreshDevicesCommand { get; }
    public AsyncRelayCommand RefreshWhatsAppCommand { get; }

    // MARK: - Plan & Usage (read-only display)

    private string _messagingPlanName = "";
    public string MessagingPlanName { get => _messagingPlanName; set => SetProperty(ref _messagingPlanName, value); }

    private double _messagingSmsUsagePercent;
    public double MessagingSmsUsagePercent { get => _messagingSmsUsagePercent; set => SetProperty(ref _messagingSmsUsagePercent, value); }

    private string _messagingSmsUsageText = "";
    public string MessagingSmsUsageText { get => _messagingSmsUsageText; set => SetProperty(ref _messagingSmsUsageText, value); }

    private double _messagingWaUsagePercent;
    public double MessagingWaUsagePercent { get => _messagingWaUsagePercent; set => SetProperty(ref _messagingWaUsagePercent, value); }

    private string _messagingWaUsageText = "";
    public string MessagingWaUsageText { get => _messagingWaUsageText; set => SetProperty(ref _messagingWaUsageText, value); }

    // MARK: - General Settings

    public string AppVersion => Helpers.VersionHelper.AppVersion;

    /// <summary>
    /// Applied at once through StartupHelper. LoadAllSettings reads the real state from
    /// StartupHelper.IsEnabled and writes the backing field directly, so loading never calls
    /// SetEnabled.
    /// </summary>
    private bool _launchAtLogin;
    public bool LaunchAtLogin
    {
        get => _launchAtLogin;
        set { if (SetProperty(ref _launchAtLogin, value)) Helpers.StartupHelper.SetEnabled(value); }
    }

    private UpdateChannel _updateChannel;
    public UpdateChannel UpdateChannel
    {
        get => _updateChannel;
        set => SetProperty(ref _updateChannel, value);
    }

    /// <summary>
    /// Radio-button adapters over UpdateChannel. Setting false is ignored. The channel reaches
    /// UpdateService only on Save or Apply.
    /// </summary>
    public bool IsStableChannel
    {
        get => UpdateChannel == UpdateChannel.Stable;
        set { if (value) UpdateChannel = UpdateChannel.Stable; }
    }
    public bool IsTestingChannel
    {
        get => UpdateChannel == UpdateChannel.Testing;
        set { if (value) UpdateChannel = UpdateChannel.Testing; }
    }

    private bool _autoUpdate = true;
    public bool AutoUpdate { get => _autoUpdate; set => SetProperty(ref _autoUpdate, value); }

    private bool _detailedLogging;
    /// <summary>
    /// Turns logging on or off at once. The value is also stored in the UI settings on Save.
    /// </summary>
    public bool DetailedLogging
    {
        get => _detailedLogging;
        set { if (SetProperty(ref _detailedLogging, value)) _log.SetLoggingEnabled(value); }
    }

    private bool _allowCommandApi;
    public bool AllowCommandApi
    {
        get => _allowCommandApi;
        set => SetProperty(ref _allowCommandApi, value);
    }

    private bool _showInSystemTray = true;
    public bool ShowInSystemTray
    {
        get => _showInSystemTray;
        set => SetProperty(ref _showInSystemTray, value);
    }

    /// <summary>
    /// Turning this off only changes the value. The setting itself is stored in the UI settings on
    /// Save.
    /// </summary>
    private bool _setAsDefaultCallApp = true;
    /// <summary>Reclaim the protocol Default-App registration from another softphone.</summary>
    public bool SetAsDefaultCallApp
    {
        get => _setAsDefaultCallApp;
        set
        {
            if (SetProperty(ref _setAsDefaultCallApp, value))
            {
                // Reclaim the default-app registration right away when switched on.
                if (value) App.ReclaimDefaultCallAppNow();
            }
        }
    }

    // MARK: - Update Service Properties

    public bool IsCheckingForUpdates => App.GetService<UpdateService>()?.IsChecking ?? false;
    /// <summary>
    /// Like IsCheckingForUpdates above, these read UpdateService on every get.
    /// RefreshUpdateProperties raises them again.
    /// </summary>
    public bool IsDownloadingUpdate => App.GetService<UpdateService>()?.IsDownloading ?? false;
    public bool ShowDownloadButton => App.GetService<UpdateService>()?.UpdateAvailable ?? false;

    /// <summary>
    /// The first match wins: applying, then downloading, then available. While a download runs and
    /// an update is available, the text is "Downloading...".
    /// </summary>
    public string UpdateButtonText
    {
        get
        {
            var u = App.GetService<UpdateService>();
            if (u == null) return "Check for Updates";
            if (u.IsApplying) return "Applying...";
            if (u.IsDownloading) return "Downloading...";
            if (u.UpdateAvailable) return "Download v" + u.LatestVersion;
            return "Check for Updates";
        }
    }

    /// <summary>
    /// Empty without an update service. Otherwise checking comes first, then an available update,
    /// then "up to date".
    /// </summary>
    public string UpdateStatusText
    {
        get
        {
            var u = App.GetService<UpdateService>();
            if (u == null) return "";
            if (u.IsChecking) return "Checking for updates...";
            if (u.UpdateAvailable) return "Update available: v" + u.LatestVersion;
            return "You're up to date";
        }
    }

    public string UpdateStatusIcon
    {
        get
        {
            var u = App.GetService<UpdateService>();
            if (u == null) return "✓";
            if (u.IsChecking) return "⟳";
            if (u.UpdateAvailable) return "⬆";
            return "✓";
        }
    }

    public string? UpdateReleaseNotes => App.GetService<UpdateService>()?.ReleaseNotes;
    public double UpdateDownloadProgress => App.GetService<UpdateService>()?.DownloadProgress ?? 0;
    public string? UpdateErrorMessage => App.GetService<UpdateService>()?.DownloadError;

    /// <summary>
    /// An example: 90 seconds ago gives TotalMinutes 1.5 and "1m ago", 5 hours 20 minutes gives "5h
    /// ago", and a day or more shows the full timestamp. The text only changes when
    /// RefreshUpdateProperties or LoadAllSettings raises it.
    /// </summary>
    public string LastUpdateCheckText
    {
        get
        {
            var u = App.GetService<UpdateService>();
            if (u == null || u.LastCheckedAt == null) return "Never checked";
            var elapsed = DateTime.Now - u.LastCheckedAt.Value;
            if (elapsed.TotalMinutes < 1) return "Last checked: just now";
            if (elapsed.TotalHours < 1) return $"Last checked: {(int)elapsed.TotalMinutes}m ago";
            if (elapsed.TotalDays < 1) return $"Last checked: {(int)elapsed.TotalHours}h ago";
            return $"Last checked: {u.LastCheckedAt.Value:yyyy-MM-dd HH:mm}";
        }
    }

    /// <summary>
    /// Picks the newest *.log file by last write time. Any IO error is swallowed, and the fallback
    /// path to app.log is returned even if that file does not exist.
    /// </summary>
    public string LogFilePath
    {
        get
        {
            var logDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "NorroLor", "logs");
            // Return the latest log file
            try
            {
                if (System.IO.Directory.Exists(logDir))
                {
                    var latest = System.IO.Directory.GetFiles(logDir, "*.log")
                        .OrderByDescending(System.IO.File.GetLastWriteTime)
                        .FirstOrDefault();
                    if (latest != null) return latest;
                }
            }
            catch { }
            return System.IO.Path.Combine(logDir, "app.log");
        }
    }

    // MARK: - Provisioning Settings

    private string _provisionExtension = "";
    /// <summary>
    /// Trimmed before use by ProvisionCommand, and a blank value makes the command do nothing.
    /// </summary>
    public string ProvisionExtension { get => _provisionExtension; set => SetProperty(ref _provisionExtension, value); }

    private System.Windows.Media.Brush _wsStatusColor = System.Windows.Media.Brushes.Gray;
    /// <summary>
    /// WSStatus* and AgentStatus* get the same values as the ProvisioningWS* properties, assigned
    /// in UpdateProvisioningStatus, so both sets of bindings show the same state.
    /// </summary>
    public System.Windows.Media.Brush WSStatusColor { get => _wsStatusColor; set => SetProperty(ref _wsStatusColor, value); }

    private string _wsStatusText = "Disconnected";
    public string WSStatusText { get => _wsStatusText; set => SetProperty(ref _wsStatusText, value); }

    private System.Windows.Media.Brush _agentStatusColor = System.Windows.Media.Brushes.Gray;
    public System.Windows.Media.Brush AgentStatusColor { get => _agentStatusColor; set => SetProperty(ref _agentStatusColor, value); }

    private string _agentStatusText = "Disconnected";
    public string AgentStatusText { get => _agentStatusText; set => SetProperty(ref _agentStatusText, value); }

    /// <summary>
    /// Rebuilt by UpdateProvisioningStatus from the config's ActiveSessions. DeprovisionAllCommand
    /// works through a copy of it.
    /// </summary>
    public ObservableCollection<Models.ProvisionedSession> ProvisionedSessions { get; } = new();
    public bool HasProvisionedSessions => ProvisionedSessions.Count > 0;
    /// <summary>
    /// True when any listed session reports IsActive as false.
    /// </summary>
    public bool IsProvisioningExpired => ProvisionedSessions.Any(s => !s.IsActive);
    public bool HasMultipleSessions => ProvisionedSessions.Count > 1;

    private string? _provisioningError;
    public string? ProvisioningError { get => _provisioningError; set => SetProperty(ref _provisioningError, value); }

    /// <summary>
    /// Lifted to int?, so "&gt; 0" is false when the service or config is missing.
    /// </summary>
    public bool HasLockedSettings => App.GetService<ProvisioningService>()?.CurrentConfig?.LockedSettings.Count > 0;
    public string LockedSettingsText
    {
        get
        {
            var locked = App.GetService<ProvisioningService>()?.CurrentConfig?.LockedSettings;
            if (locked == null || locked.Count == 0) return "";
            // Locked settings ["port", "transport"] produce "Settings locked by administrator:
            // port, transport".
            return $"Settings locked by administrator: {string.Join(", ", locked)}";
        }
    }

    public AsyncRelayCommand ProvisionCommand { get; private set; } = null!;
    public RelayCommand<Models.ProvisionedSession> DeprovisionCommand { get; private set; } = null!;
    public AsyncRelayCommand DeprovisionAllCommand { get; private set; } = null!;

    /// <summary>
    /// DeprovisionCommand starts this without awaiting it, so this try/catch is the only place its
    /// failures are caught. The status refreshes only when deprovisioning succeeds.
    /// </summary>
    private async Task DeprovisionSingleAsync(ProvisioningService provisioning, string sipExtension)
    {
        try
        {
            await provisioning.DeprovisionAsync(sipExtension, "user_logout");
            UpdateProvisioningStatus();
        }
        catch (Exception ex)
        {
            _log.Error($"Deprovision failed for {sipExtension}: {ex.Message}");
        }
    }

    /// <summary>
    /// Always posts its work to the dispatcher, even when already on the UI thread, so the refresh
    /// happens later. Without a ProvisioningService or an Application, nothing happens.
    /// </summary>
    private void UpdateProvisioningStatus()
    {
        try
        {
            var prov = App.GetService<ProvisioningService>();
            if (prov == null) return;
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                OnPropertyChanged(nameof(IsProvisioned));
                ProvisioningAgentOnline = prov.AgentOnline;
                ProvisioningWSStatusLabel = prov.WsStatusLabel ?? "Disconnected";
                // Connected shows green, Connecting and Reconnecting show orange, and every other
                // state shows red.
                ProvisioningWSStatusColor = prov.WsStatus switch
                {
                    ProvisioningWSStatus.Connected    => System.Windows.Media.Brushes.Green,
                    ProvisioningWSStatus.Connecting or ProvisioningWSStatus.Reconnecting
                                                      => System.Windows.Media.Brushes.Orange,
                    _                                  => System.Windows.Media.Brushes.Red
                };
                WSStatusText = ProvisioningWSStatusLabel;
                WSStatusColor = ProvisioningWSStatusColor;
                AgentStatusText = prov.AgentOnline ? "Online" : "Offline";
                AgentStatusColor = prov.AgentOnline ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Gray;

                var cfg = prov.CurrentConfig;
                if (cfg != null)
                {
                    var sessions = cfg.ActiveSessions;
                    // Sessions for extensions 101 and 102 give "101, 102". A null or empty list
                    // gives "".
                    ProvisioningExtensionsList = sessions is { Count: > 0 }
                        ? string.Join(", ", sessions.Select(s => s.SipExtension))
                        : "";
                    ProvisioningServerName = cfg.ServerName ?? "";
                    // Clear, then refill, so the list holds exactly the config's active sessions.
                    // A null list leaves it empty.
                    ProvisionedSessions.Clear();
                    if (sessions != null)
                        foreach (var s in sessions) ProvisionedSessions.Add(s);
                }
                else
                {
                    ProvisionedSessions.Clear();
                    ProvisioningExtensionsList = "";
                    ProvisioningServerName = "";
                }

                // These computed properties read the config again on get, so raising them makes
                // the view pick up the new config.
                OnPropertyChanged(nameof(ProvisioningSessionsCount));
                OnPropertyChanged(nameof(ProvisioningWsUrl));
                OnPropertyChanged(nameof(HasMultipleSessions));
                OnPropertyChanged(nameof(HasLockedSettings));
                OnPropertyChanged(nameof(LockedSettingsText));
                OnPropertyChanged(nameof(HasProvisionedSessions));
                OnPropertyChanged(nameof(IsSelectedAccountProvisioned));
            });
        }
        catch (Exception ex)
        {
            _log?.Info($"[SettingsVM] UpdateProvisioningStatus error: {ex.Message}");
        }
    }

    public RelayCommand SaveCommand { get; }
    public RelayCommand ApplyCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand AddAccountCommand { get; }
    public RelayCommand DeleteAccountCommand { get; }
    public RelayCommand SetDefaultAccountCommand { get; }

    // MARK: - Business Integrations

    public bool CanUseHooks => _featureGate?.CanUseCommandHooks == true;

    public RelayCommand AddIVRLabelCommand { get; }
    public RelayCommand AddQueueLabelCommand { get; }
    public RelayCommand AddDIDLabelCommand { get; }
    public RelayCommand<LabelRow?> DeleteIVRLabelCommand { get; }
    public RelayCommand<LabelRow?> DeleteQueueLabelCommand { get; }
    public RelayCommand<LabelRow?> DeleteDIDLabelCommand { get; }

    // MARK: - Generic Labels Management

    public ObservableCollection<LabelRow> IVRLabels { get; } = new();
    /// <summary>
    /// Like IVRLabels above, each row writes a rename straight to the label mapping service through
    /// its handler from MakeLabelRow, not on Save.
    /// </summary>
    public ObservableCollection<LabelRow> QueueLabels { get; } = new();
    public ObservableCollection<LabelRow> DIDLabels { get; } = new();

    private string _newLabelId = "";
    /// <summary>
    /// The inline add form shared by all three label lists. AddLabelFromInline clears both fields
    /// after adding.
    /// </summary>
    public string NewLabelId { get => _newLabelId; set => SetProperty(ref _newLabelId, value); }

    private string _newLabelName = "";
    public string NewLabelName { get => _newLabelName; set => SetProperty(ref _newLabelName, value); }

    /// <summary>
    /// Picks which label dictionary SetLabel and DeleteLabelRow use.
    /// </summary>
    private enum LabelKind { Ivr, Queue, Did }

    // MARK: - Command Hooks

    private Services.CommandHookService? _commandHookService;

    /// <summary>
    /// Writes straight into CommandHookService.HookSettings. SaveAllSettings persists it through
    /// the hook service's SaveSettings. Without that service the getter is false and the setter
    /// does nothing.
    /// </summary>
    public bool HooksEnabled
    {
        get => _commandHookService?.HookSettings.Enabled ?? false;
        set { if (_commandHookService != null) { _commandHookService.HookSettings.Enabled = value; OnPropertyChanged(nameof(HooksEnabled)); HasUnsavedChanges = true; } }
    }

    /// <summary>
    /// Each hook URL setter raises its name and marks unsaved changes even when the hook service is
    /// missing.
    /// </summary>
    public string HookIncomingUrl
    {
        get => _commandHookService?.HookSettings.GetUrl(CallHookEvent.Incoming) ?? "";
        set { _commandHookService?.HookSettings.SetUrl(CallHookEvent.Incoming, value); OnPropertyChanged(nameof(HookIncomingUrl)); HasUnsavedChanges = true; }
    }
    public string HookOutgoingUrl
    {
        get => _commandHookService?.HookSettings.GetUrl(CallHookEvent.Outgoing) ?? "";
        set { _commandHookService?.HookSettings.SetUrl(CallHookEvent.Outgoing, value); OnPropertyChanged(nameof(HookOutgoingUrl)); HasUnsavedChanges = true; }
    }
    public string HookAnsweredUrl
    {
        get => _commandHookService?.HookSettings.GetUrl(CallHookEvent.Answered) ?? "";
        set { _commandHookService?.HookSettings.SetUrl(CallHookEvent.Answered, value); OnPropertyChanged(nameof(HookAnsweredUrl)); HasUnsavedChanges = true; }
    }
    public string HookEndedUrl
    {
        get => _commandHookService?.HookSettings.GetUrl(CallHookEvent.Ended) ?? "";
        set { _commandHookService?.HookSettings.SetUrl(CallHookEvent.Ended, value); OnPropertyChanged(nameof(HookEndedUrl)); HasUnsavedChanges = true; }
    }

    // MARK: - Remote Phonebook

    private string _remotePhonebookURL = "";
    /// <summary>
    /// The SetProperty result is ignored, so every assignment marks unsaved changes, even one with
    /// the same value.
    /// </summary>
    public string RemotePhonebookURL { get => _remotePhonebookURL; set { SetProperty(ref _remotePhonebookURL, value); HasUnsavedChanges = true; } }

    private int _remotePhonebookRefreshMinutes = 60;
    public int RemotePhonebookRefreshMinutes { get => _remotePhonebookRefreshMinutes; set { SetProperty(ref _remotePhonebookRefreshMinutes, value); HasUnsavedChanges = true; } }

    private int _remoteContactCount;
    /// <summary>Number of contacts loaded from the remote phonebook.</summary>
    public int RemoteContactCount { get => _remoteContactCount; set => SetProperty(ref _remoteContactCount, value); }

    private bool _isRefreshingPhonebook;
    public bool IsRefreshingPhonebook { get => _isRefreshingPhonebook; set => SetProperty(ref _isRefreshingPhonebook, value); }

    public AsyncRelayCommand RefreshRemotePhonebookCommand { get; private set; } = null!;

    /// <summary>
    /// Pushes the form's URL to ContactsService before fetching, so a refresh uses the unsaved URL
    /// and leaves it set on the service. The count is copied back after the fetch.
    /// </summary>
    private async Task ExecuteRefreshRemotePhonebook()
    {
        var cs = App.GetService<ContactsService>();
        if (cs == null) return;
        IsRefreshingPhonebook = true;
        cs.RemotePhonebookURL = RemotePhonebookURL;
        await cs.FetchRemotePhonebookAsync();
        RemoteContactCount = cs.RemoteContactCount;
        IsRefreshingPhonebook = false;
    }

    // MARK: - Events

    public event EventHandler? CloseRequested;
    /// <summary>
    /// CloseRequested comes from Cancel, and SaveCompleted comes from Save but not from Apply.
    /// ShowAddDialog carries "Account", "BLF", "DialRule", "Integration" or "EditBLF" so the view
    /// can open the matching dialog.
    /// </summary>
    public event EventHandler? SaveCompleted;
    public event EventHandler<string>? ShowAddDialog;

    // MARK: - Constructor

    public SettingsViewModel(Services.SettingsService settingsService, Services.FeatureGateService featureGate,
        Services.SIPService sipService, Services.LicenseService licenseService,
        Services.LogService log)
    {
        // Services are stored first, because LoadLabels and the command lambdas use them.
        // LoadAllSettings runs only after every command exists, so the blanket notification it
        // raises finds none of them null.
        _settingsService = settingsService;
        _featureGate = featureGate;
        _sipService = sipService;
        _licenseService = licenseService;
        _log = log;
        _commandHookService = App.GetService<Services.CommandHookService>();
        _labelMapping = App.GetService<Services.LabelMappingService>();
        LoadLabels();

        // Any gate property change raises these three names, whichever gate property changed.
        _featureGate.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(AvailableTransports));
            OnPropertyChanged(nameof(CanAddAccount));
            OnPropertyChanged(nameof(CanEditPort));
        };

        RefreshRemotePhonebookCommand = new AsyncRelayCommand(ExecuteRefreshRemotePhonebook);
        SaveCommand = new RelayCommand(ExecuteSave);
        ApplyCommand = new RelayCommand(ExecuteApply);
        CancelCommand = new RelayCommand(ExecuteCancel);

        // Add commands only raise ShowAddDialog. Storing the new item goes through AddAccount,
        // AddBLFEntry, AddDialRule or AddIntegration.
        AddAccountCommand = new RelayCommand(() => ShowAddDialog?.Invoke(this, "Account"));
        DeleteAccountCommand = new RelayCommand(ExecuteDeleteAccount);
        SetDefaultAccountCommand = new RelayCommand(ExecuteSetDefaultAccount);
        ReconnectAccountCommand = new RelayCommand(ExecuteReconnectAccount);
        // Re-registers every account. A failure is logged and not rethrown.
        ReconnectAllAccountsCommand = new RelayCommand(() =>
        {
            try { _sipService.ReregisterAllAccounts(); }
            catch (Exception ex) { _log.Error($"[SettingsVM] ReconnectAll failed: {ex.Message}"); }
        });

        // Subscribe to SIP service to refresh status indicators
        _sipService.PropertyChanged += OnSipServicePropertyChanged;

        AddBLFCommand = new RelayCommand(() => ShowAddDialog?.Invoke(this, "BLF"));
        DeleteBLFCommand = new RelayCommand<BLFEntry?>(ExecuteDeleteBLF);
        // Subscribes the whole stored BLF list again, not only the selected entry.
        RefreshBLFCommand = new RelayCommand(() => _sipService.SubscribeBLF(_settingsService.BlfEntries));

        AddDialRuleCommand = new RelayCommand(() => ShowAddDialog?.Invoke(this, "DialRule"));
        DeleteDialRuleCommand = new RelayCommand(ExecuteDeleteDialRule);
        TestDialRuleCommand = new RelayCommand(ExecuteTestDialRule);
        AddStripPrefixRuleCommand = new RelayCommand(ExecuteAddStripPrefixRule);
        AddStrip4PrefixRuleCommand = new RelayCommand(() => AddDialRule(DialRule.CreateStrip4PrefixRule()));
        AddZeroPrefixRuleCommand = new RelayCommand(() => AddDialRule(DialRule.CreateAdd0PrefixRule()));

        AddIntegrationCommand = new RelayCommand(() => ShowAddDialog?.Invoke(this, "Integration"));
        DeleteIntegrationCommand = new RelayCommand(ExecuteDeleteIntegration);
        TestIntegrationCommand = new AsyncRelayCommand(ExecuteTestIntegration);

        // Assigns a new default instance through the setter. It is stored only on Save or Apply.
        ResetFeatureCodesCommand = new RelayCommand(() => FeatureCodes = new FeatureCodes());

        // Audio
        RefreshAudioDevicesCommand = new RelayCommand(RefreshAudioDevices);
        // Plays whichever ringtone RingtoneService currently holds. With no service, nothing
        // happens.
        PreviewRingtoneCommand = new RelayCommand(() =>
        {
            var rt = App.GetService<Services.RingtoneService>();
            rt?.PreviewRingtone(rt.SelectedRingtone);
        });
        // "c!" passes a null parameter through, and MoveCodec's own null check returns.
        MoveCodecUpCommand = new RelayCommand<CodecItem?>(c => MoveCodec(c!, -1));
        MoveCodecDownCommand = new RelayCommand<CodecItem?>(c => MoveCodec(c!, +1));

        // License
        ActivateLicenseCommand = new AsyncRelayCommand(ExecuteActivateLicense);
        DeactivateLicenseCommand = new AsyncRelayCommand(ExecuteDeactivateLicense);
        // Calls OnLicenseChanged directly so the view refreshes the same way it does after a
        // license service event.
        ContinueAsFreeCommand = new RelayCommand(() => { _licenseService.ContinueAsFree(); OnLicenseChanged(this, EventArgs.Empty); });
        FetchPackagesCommand = new AsyncRelayCommand(ExecuteFetchPackages);
        // Starts deactivation without awaiting it. ExecuteDeactivateLicense reports its own result
        // and closes the confirmation.
        ConfirmDeactivateCommand = new RelayCommand(() => { _ = ExecuteDeactivateLicense(); });
        CancelDeactivateCommand = new RelayCommand(() => ShowDeactivateConfirm = false);

        // Updates
        CheckForUpdatesCommand = new AsyncRelayCommand(async () =>
        {
            // A manual check, after which the update properties are raised so the view shows the
            // new state.
            var updates = App.GetService<UpdateService>();
            if (updates != null) await updates.CheckForUpdates(manualCheck: true);
            RefreshUpdateProperties();
        });
        DownloadUpdateCommand = new AsyncRelayCommand(async () =>
        {
            var updates = App.GetService<UpdateService>();
            if (updates != null)
            {
                // Raised once before the await so the view shows the downloading state. Progress
                // events also refresh through the constructor's subscriptions.
                RefreshUpdateProperties();
                await updates.DownloadAndApply();
                RefreshUpdateProperties();
            }
        });

        // Folders
        OpenLogFolderCommand = new RelayCommand(() =>
        {
            // The same folder LogFilePath searches. Explorer opens only when the folder exists.
            var logDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorroLor", "logs");
            if (System.IO.Directory.Exists(logDir))
                System.Diagnostics.Process.Start("explorer.exe", logDir);
        });

        ChooseRecordingsFolderCommand = new RelayCommand(() =>
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                InitialDirectory = RecordingsPath
            };
            // Goes through the RecordingsPath setter, which saves the folder at once and reloads
            // the list.
            if (dialog.ShowDialog() == true) RecordingsPath = dialog.FolderName;
        });
        OpenRecordingsFolderCommand = new RelayCommand(() =>
        {
            try
            {
                // Creates the folder first so Explorer can open it before any recording exists.
                // Errors are swallowed.
                System.IO.Directory.CreateDirectory(RecordingsPath);
                System.Diagnostics.Process.Start("explorer.exe", RecordingsPath);
            }
            catch { }
        });
        // An empty value makes the setter store "" and fall back to the default folder.
        ResetRecordingsFolderCommand = new RelayCommand(() => RecordingsPath = "");
        // Toggles playback of the row's file. A null row is ignored.
        PlayRecordingCommand = new RelayCommand<RecordingFileItem?>(r => { if (r != null) RecordingPlayerService.Instance.Toggle(r.Path); });

        OpenDefaultAppsSettingsCommand = new RelayCommand(() => App.OpenDefaultAppsSettings());
        ReportBugCommand = new RelayCommand(() =>
        {
            var fb = App.GetService<FeedbackService>();
            fb?.OpenDialog(FeedbackType.Bug);
            FeedbackRequested?.Invoke(this, EventArgs.Empty);
        });
        SendSuggestionCommand = new RelayCommand(() =>
        {
            var fb = App.GetService<FeedbackService>();
            fb?.OpenDialog(FeedbackType.Suggestion);
            FeedbackRequested?.Invoke(this, EventArgs.Empty);
        });
        ExportCallHistoryCommand = new RelayCommand(() =>
        {
            try
            {
                // The CSV is built before the dialog opens, so it is built even if the user
                // cancels. The suggested file name carries today's date as yyyy-MM-dd.
                var csv = _settingsService.ExportCallHistoryCSV();
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                    FileName = $"NorroLor-CallHistory-{DateTime.Now:yyyy-MM-dd}.csv",
                    Title = "Export Call History",
                    DefaultExt = ".csv"
                };
                if (dlg.ShowDialog() == true) System.IO.File.WriteAllText(dlg.FileName, csv);
            }
            catch (Exception ex) { _log.Error($"[Export] Call history export failed: {ex.Message}"); }
        });

        // Tests with the form's values, not the saved ones. An unparsable port falls back to 5038,
        // and the masked password resolves to the stored one. The test runs on a throwaway service
        // that never reconnects, so the app's own connection is left alone.
        TestAMIConnectionCommand = new AsyncRelayCommand(async () =>
        {
            // "using var" disposes the throwaway service when the lambda ends. IsTestingAMI is
            // reset after the try/catch, which catches every exception, so it is reset on failure
            // too.
            using var ami = new Services.AMIService(_log);
            IsTestingAMI = true;
            AMITestResult = null;
            try
            {
                var settings = new AMISettings
                {
                    Enabled = true, Host = AMIHost, Port = int.TryParse(AMIPort, out var p) ? p : 5038,
                    Username = AMIUsername, Password = ResolvePassword(AMIPassword, _actualAmiPassword), UseTLS = AMIUseTLS,
                    AutoReconnect = false
                };
                await ami.ConnectAsync(settings);
                AMITestResult = "✅ Connection successful";
                AMITestSuccess = true;
            }
            catch (Exception ex)
            {
                AMITestResult = $"❌ {ex.Message}";
                AMITestSuccess = false;
            }
            IsTestingAMI = false;
        });

        TestMessagingConnectionCommand = new AsyncRelayCommand(async () =>
        {
            // Configures the app's shared messaging service with the form's secret before testing,
            // so that service keeps the unsaved secret until something configures it again. Device
            // and WhatsApp lists are fetched only after a successful test.
            var smsWapi = App.GetService<Services.SMSWapiService>();
            if (smsWapi == null) return;
            IsTestingMessaging = true;
            MessagingTestResult = null;
            var secret = ResolvePassword(MessagingApiSecret, _actualMessagingApiSecret);
            smsWapi.Configure(new SMSWapiSettings { ApiSecret = secret, Enabled = true });
            var (success, message) = await smsWapi.TestConnectionAsync();
            MessagingTestResult = message;
            MessagingTestSuccess = success;
            IsTestingMessaging = false;
            if (success)
            {
                await smsWapi.FetchDevicesAsync();
                await smsWapi.FetchWhatsAppAccountsAsync();
                RefreshMessagingCollections(smsWapi);
            }
        });

        // Both refresh commands configure the shared service with the form's secret before
        // fetching, then copy its lists into the bound collections.
        RefreshDevicesCommand = new AsyncRelayCommand(async () =>
        {
            var smsWapi = App.GetService<Services.SMSWapiService>();
            if (smsWapi == null) return;
            smsWapi.Configure(new SMSWapiSettings { ApiSecret = ResolvePassword(MessagingApiSecret, _actualMessagingApiSecret), Enabled = true });
            await smsWapi.FetchDevicesAsync();
            RefreshMessagingCollections(smsWapi);
        });

        RefreshWhatsAppCommand = new AsyncRelayCommand(async () =>
        {
            var smsWapi = App.GetService<Services.SMSWapiService>();
            if (smsWapi == null) return;
            smsWapi.Configure(new SMSWapiSettings { ApiSecret = ResolvePassword(MessagingApiSecret, _actualMessagingApiSecret), Enabled = true });
            await smsWapi.FetchWhatsAppAccountsAsync();
            RefreshMessagingCollections(smsWapi);
        });

        // Labels (generic)
        AddIVRLabelCommand   = new RelayCommand(() => AddLabelFromInline(IVRLabels,   LabelKind.Ivr));
        // Like the IVR command above, each command ties one collection to its LabelKind, so the
        // generic helpers know which mapping to change.
        AddQueueLabelCommand = new RelayCommand(() => AddLabelFromInline(QueueLabels, LabelKind.Queue));
        AddDIDLabelCommand   = new RelayCommand(() => AddLabelFromInline(DIDLabels,   LabelKind.Did));
        DeleteIVRLabelCommand   = new RelayCommand<LabelRow?>(row => DeleteLabelRow(IVRLabels,   row, LabelKind.Ivr));
        DeleteQueueLabelCommand = new RelayCommand<LabelRow?>(row => DeleteLabelRow(QueueLabels, row, LabelKind.Queue));
        DeleteDIDLabelCommand   = new RelayCommand<LabelRow?>(row => DeleteLabelRow(DIDLabels,   row, LabelKind.Did));

        // BLF entries exposed via EditBLFCommand to open edit dialog
        EditBLFCommand = new RelayCommand<BLFEntry?>(entry =>
        {
            // Uses the row's parameter or, failing that, the selection. The target is selected
            // first so a handler of ShowAddDialog can read it from SelectedBLFEntry.
            var target = entry ?? SelectedBLFEntry;
            if (target == null) return;
            SelectedBLFEntry = target;
            ShowAddDialog?.Invoke(this, "EditBLF");
        });

        ProvisionCommand = new AsyncRelayCommand(async () =>
        {
            if (string.IsNullOrWhiteSpace(ProvisionExtension)) return;
            ProvisioningError = null;
            var provisioning = App.GetService<ProvisioningService>();
            if (provisioning != null)
            {
                // Any error the service records in ConfigureError after the call is shown in the
                // view.
                await provisioning.ConfigureAsync(ProvisionExtension.Trim());
                if (!string.IsNullOrEmpty(provisioning.ConfigureError))
                    ProvisioningError = provisioning.ConfigureError;
            }
        });

        DeprovisionCommand = new RelayCommand<Models.ProvisionedSession>(session =>
        {
            if (session == null) return;
            var provisioning = App.GetService<ProvisioningService>();
            if (provisioning == null) return;
            // Started without awaiting. DeprovisionSingleAsync logs its own failures.
            _ = DeprovisionSingleAsync(provisioning, session.SipExtension);
        });

        DeprovisionAllCommand = new AsyncRelayCommand(async () =>
        {
            var provisioning = App.GetService<ProvisioningService>();
            if (provisioning == null) return;
            // Works through a copy, because UpdateProvisioningStatus, posted by service events
            // during the loop, clears and refills ProvisionedSessions. A failed session is logged
            // and the loop goes on, and the status refreshes once at the end.
            foreach (var session in ProvisionedSessions.ToList())
            {
                try { await provisioning.DeprovisionAsync(session.SipExtension, "user_logout"); }
                catch (Exception ex) { _log.Error($"DeprovisionAll failed for {session.SipExtension}: {ex.Message}"); }
            }
            UpdateProvisioningStatus();
        });

        LoadAllSettings();

        // Subscribe to license changes so UI updates in real time
        _licenseService.LicenseActivated += OnLicenseChanged;
        // Both events go to OnLicenseChanged. Each event's delegate type picks one of the two
        // overloads.
        _licenseService.LicenseDowngraded += OnLicenseChanged;

        // Subscribe to AMI connection state changes
        try
        {
            var ami = App.GetService<Services.AMIService>();
            if (ami != null)
            {
                // The handler is removed again in Cleanup. The current state is copied right away
                // so the view is correct before the first event.
                ami.ConnectionStateChanged += OnAMIConnectionStateChanged;
                IsAMIConnected = ami.IsConnected;
                AMIConnectionError = ami.ConnectionError;
            }
        }
        catch (Exception ex) { log.Info($"[SettingsVM] AMI subscription error: {ex.Message}"); }

        // Subscribe to provisioning config events to refresh settings tab status
        try
        {
            var prov = App.GetService<ProvisioningService>();
            if (prov != null)
            {
                // These handlers post UpdateProvisioningStatus to the dispatcher, and that method
                // posts its own work again.
                prov.WsStatusChanged += (_, _) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(UpdateProvisioningStatus);
                prov.DeprovisionCompleted += (_, _) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(UpdateProvisioningStatus);
                // Populate immediately with current state
                UpdateProvisioningStatus();
            }
        }
        catch (Exception ex) { log.Info($"[SettingsVM] Provisioning subscription error: {ex.Message}"); }

        // Subscribe to UpdateService changes
        try
        {
            var updateSvc = App.GetService<Services.UpdateService>();
            if (updateSvc != null)
            {
                // Update service events can fire off the UI thread, so both are posted to the
                // dispatcher before the properties are raised.
                updateSvc.UpdateAvailableChanged += () =>
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(RefreshUpdateProperties);
                updateSvc.DownloadProgressChanged += () =>
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(RefreshUpdateProperties);
            }
        }
        catch (Exception ex) { log.Info($"[SettingsVM] UpdateService subscription error: {ex.Message}"); }
    }

    /// <summary>
    /// Raises every update-related computed property. It runs on the UI thread, either through the
    /// dispatcher or from a command.
    /// </summary>
    private void RefreshUpdateProperties()
    {
        OnPropertyChanged(nameof(IsCheckingForUpdates));
        OnPropertyChanged(nameof(IsDownloadingUpdate));
        OnPropertyChanged(nameof(ShowDownloadButton));
        OnPropertyChanged(nameof(UpdateButtonText));
        OnPropertyChanged(nameof(UpdateStatusText));
        OnPropertyChanged(nameof(UpdateStatusIcon));
        OnPropertyChanged(nameof(UpdateReleaseNotes));
        OnPropertyChanged(nameof(UpdateDownloadProgress));
        OnPropertyChanged(nameof(UpdateErrorMessage));
        OnPropertyChanged(nameof(LastUpdateCheckText));
    }

    /// <summary>
    /// Fetches the service again and reads its state inside the dispatcher callback, so both values
    /// are taken together on the UI thread.
    /// </summary>
    private void OnAMIConnectionStateChanged()
    {
        var ami = App.GetService<Services.AMIService>();
        if (ami == null) return;
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            IsAMIConnected = ami.IsConnected;
            AMIConnectionError = ami.ConnectionError;
        });
    }

    /// <summary>
    /// Removes the license and AMI handlers, so those service events stop reaching this view model
    /// once its window is done.
    /// </summary>
    public void Cleanup()
    {
        _licenseService.LicenseActivated -= OnLicenseChanged;
        _licenseService.LicenseDowngraded -= OnLicenseChanged;
        var ami = App.GetService<Services.AMIService>();
        if (ami != null) ami.ConnectionStateChanged -= OnAMIConnectionStateChanged;
    }

    // MARK: - Dialog Callbacks

    public void AddAccount(SIPAccount account)
    {
        // The order is: store the account, register it, rebuild the list, then select it.
        // Selecting it fills the account form from it.
        _settingsService.AddAccount(account);
        _sipService.RegisterAccount(account);
        Accounts = new ObservableCollection<SIPAccount>(_settingsService.Accounts);
        SelectedAccount = account;
    }

    public void AddBLFEntry(BLFEntry entry)
    {
        // Only the new entry is subscribed. Existing subscriptions are left as they are.
        _settingsService.AddBLFEntry(entry);
        // Subscribe to BLF for real-time lamp updates
        _sipService.SubscribeBLF(new[] { entry });
        BLFEntries = new ObservableCollection<BLFEntry>(_settingsService.BlfEntries);
    }

    /// <summary>Refresh the BLF entries list from settings (after external edits).</summary>
    public void RefreshBLFEntries()
    {
        BLFEntries = new ObservableCollection<BLFEntry>(_settingsService.BlfEntries);
    }

    /// <summary>
    /// Saves an entry edited in place: the old extension's lamp is dropped and the entry
    /// subscribed under its new one.
    /// </summary>
    public void UpdateBLFEntry(BLFEntry entry, string oldExtension)
    {
        // An example: moving an entry from 201 to 202 drops the lamp for 201, stores the entry,
        // then subscribes it under 202.
        _sipService.UnsubscribeBLF(oldExtension);
        _settingsService.UpdateBLFEntry(entry);
        _sipService.SubscribeBLF(new[] { entry });
        RefreshBLFEntries();
    }

    private void ExecuteDeleteBLF(BLFEntry? entry)
    {
        // A row button passes its entry. Without one, the selection is used. The selection is
        // cleared when its Id matches the deleted entry.
        var target = entry ?? SelectedBLFEntry;
        if (target == null) return;
        _sipService.UnsubscribeBLF(target.Extension);
        _settingsService.DeleteBLFEntry(target);
        if (SelectedBLFEntry?.Id == target.Id) SelectedBLFEntry = null;
        BLFEntries = new ObservableCollection<BLFEntry>(_settingsService.BlfEntries);
        // Re-subscribe remaining entries (dedicated-Line ids changed when one was removed)
        _sipService.SubscribeBLF(_settingsService.BlfEntries);
    }

    public void AddDialRule(DialRule rule)
    {
        // Selecting the new rule fills the rule form from it.
        _settingsService.AddDialRule(rule);
        DialRules = new ObservableCollection<DialRule>(_settingsService.DialRules);
        SelectedDialRule = rule;
    }

    private void ExecuteDeleteDialRule()
    {
        // The selection is cleared before the list is rebuilt. The rule form keeps the deleted
        // rule's values, because LoadDialRuleDetails returns on null.
        if (SelectedDialRule == null) return;
        _settingsService.RemoveDialRule(SelectedDialRule.Id);
        SelectedDialRule = null;
        DialRules = new ObservableCollection<DialRule>(_settingsService.DialRules);
    }

    private void ExecuteTestDialRule()
    {
        // Needs a selected rule and non-empty test input. The rule tested is built from the form
        // fields, so unsaved edits are tested and the stored rule is untouched. A null result
        // shows the input unchanged.
        if (SelectedDialRule == null || string.IsNullOrEmpty(RuleTestInput)) return;
        var testRule = new DialRule
        {
            Enabled = RuleEnabled,
            Condition = RuleCondition,
            Pattern = RulePattern,
            Action = RuleAction,
            Replacement = RuleReplacement
        };
        var result = testRule.Apply(RuleTestInput);
        RuleTestOutput = result ?? RuleTestInput;
    }

    private void ExecuteAddStripPrefixRule()
    {
        AddDialRule(DialRule.CreateDefaultStripPrefixRule());
    }

    public void AddIntegration(Models.IntegrationConfig config)
    {
        _settingsService.AddIntegration(config);
        Integrations = new ObservableCollection<Models.IntegrationConfig>(_settingsService.Integrations);
        SelectedIntegration = config;
    }

    private void ExecuteDeleteIntegration()
    {
        if (SelectedIntegration == null) return;
        // The live integration is shut down before its config is removed from settings.
        App.GetService<Services.IntegrationService>()?.ShutdownIntegration(SelectedIntegration.Id);
        _settingsService.DeleteIntegration(SelectedIntegration);
        SelectedIntegration = null;
        Integrations = new ObservableCollection<Models.IntegrationConfig>(_settingsService.Integrations);
        OnPropertyChanged(nameof(IntegrationCountText));
    }

    private async Task ExecuteTestIntegration()
    {
        if (SelectedIntegration == null) return;
        // Saves the form first, which restarts the live integration, so the test runs against the
        // values currently on screen. The finally block clears the busy flag on every path.
        SaveIntegrationDetails();
        IsTestingIntegration = true;
        IntegrationTestResult = null;
        try
        {
            var intSvc = App.GetService<Services.IntegrationService>();
            if (intSvc == null)
            {
                IntegrationTestSuccess = false;
                IntegrationTestResult = "Integration service not available";
                return;
            }
            var (success, message) = await intSvc.TestIntegrationAsync(SelectedIntegration);
            IntegrationTestSuccess = success;
            IntegrationTestResult = message;
        }
        catch (Exception ex)
        {
            IntegrationTestSuccess = false;
            IntegrationTestResult = ex.Message;
        }
        finally { IsTestingIntegration = false; }
    }

    // MARK: - Labels CRUD (generic helpers)

    private void LoadLabels()
    {
        // Runs once from the constructor. A missing label service leaves all three lists empty.
        if (_labelMapping == null) return;
        PopulateLabels(IVRLabels, _labelMapping.IvrLabels, LabelKind.Ivr);
        PopulateLabels(QueueLabels, _labelMapping.QueueLabels, LabelKind.Queue);
        PopulateLabels(DIDLabels, _labelMapping.DidLabels, LabelKind.Did);
    }

    /// <summary>
    /// Clears the list, then adds one row per dictionary entry, in the dictionary's enumeration
    /// order.
    /// </summary>
    private void PopulateLabels(ObservableCollection<LabelRow> col,
                                IReadOnlyDictionary<string, string> src,
                                LabelKind kind)
    {
        col.Clear();
        foreach (var kv in src)
            col.Add(MakeLabelRow(kv.Key, kv.Value, kind));
    }

    private LabelRow MakeLabelRow(string id, string name, LabelKind kind)
    {
        var row = new LabelRow(id, name);
        // Only Name changes are written through. Rows with an empty Id are skipped, and Id changes
        // are not tracked.
        row.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LabelRow.Name) && !string.IsNullOrEmpty(row.Id))
                SetLabel(kind, row.Id, row.Name);
        };
        return row;
    }

    /// <summary>
    /// Writes one label into the dictionary for its kind. Does nothing when the label service is
    /// missing.
    /// </summary>
    private void SetLabel(LabelKind kind, string id, string name)
    {
        switch (kind)
        {
            case LabelKind.Ivr:   _labelMapping?.SetIVRLabel(id, name); break;
            case LabelKind.Queue: _labelMapping?.SetQueueLabel(id, name); break;
            case LabelKind.Did:   _labelMapping?.SetDIDLabel(id, name); break;
        }
    }

    private void DeleteLabelRow(ObservableCollection<LabelRow> col, LabelRow? row, LabelKind kind)
    {
        if (row == null) return;
        // Removes the label from the mapping by Id first, then removes the row from the list.
        switch (kind)
        {
            case LabelKind.Ivr:   _labelMapping?.RemoveIVRLabel(row.Id);   break;
            case LabelKind.Queue: _labelMapping?.RemoveQueueLabel(row.Id); break;
            case LabelKind.Did:   _labelMapping?.RemoveDIDLabel(row.Id);   break;
        }
        col.Remove(row);
    }

    private void AddLabelFromInline(ObservableCollection<LabelRow> collection, LabelKind kind)
    {
        // Both values are trimmed, so " 600 " and " Sales " become "600" and "Sales". An empty id
        // adds nothing, while an empty name is allowed.
        var id   = NewLabelId?.Trim()   ?? "";
        var name = NewLabelName?.Trim() ?? "";
        if (string.IsNullOrEmpty(id)) return;
        SetLabel(kind, id, name);
        collection.Add(MakeLabelRow(id, name, kind));
        NewLabelId   = "";
        NewLabelName = "";
    }

    // MARK: - Audio Devices

    /// <summary>
    /// Re-enumerate audio devices from the SIP service and rebuild the
    /// bound device lists, each headed by a "System Default" entry.
    /// </summary>
    private void RefreshAudioDevices()
    {
        _sipService.RefreshAudioDevices();
        // `OnPropertyChanged(nameof(InputDevices))` alone doesn't refresh the UI —
        // the collection reference hasn't changed, only its contents did.
        // Mutate the observable collection in place so the bound ComboBox re-renders.
        InputDevices.Clear();
        OutputDevices.Clear();
        // The head entry's Id of -1 matches the default value of the Selected*DeviceId properties.
        InputDevices.Add(new AudioDevice(-1, "System Default", 0, 0));
        OutputDevices.Add(new AudioDevice(-1, "System Default", 0, 0));
        foreach (var d in _sipService.InputDevices) InputDevices.Add(d);
        foreach (var d in _sipService.OutputDevices) OutputDevices.Add(d);
    }

    /// <summary>
    /// The list is rebuilt from the codecs the SIP engine reports, ordered by the saved list. For
    /// example, with available ["PCMU/8000", "opus/48000", "G722/16000"] and saved ["opus",
    /// "pcmu"], the result is opus on, PCMU on, then G722 off.
    /// </summary>
    private void LoadCodecItems()
    {
        PreferredCodecs.Clear();

        // Source of truth: the codecs the SIP engine actually registered.
        // Nothing to list when the endpoint isn't up yet.
        var available = _sipService.AvailableCodecs();
        if (available.Count == 0) return;

        var saved = _audioSettings.PreferredCodecs ?? new List<string>();
        var seen = new HashSet<string>();

        // 1) Codecs the user has seen before — keep their saved priority order and enabled flag.
        foreach (var key in saved)
        {
            var lower = key.ToLowerInvariant();
            // Matching works by case-insensitive prefix in either direction, so saved "opus"
            // matches "opus/48000", and so would saved "opus/48000/2". The first available codec
            // that matches wins.
            var match = available.FirstOrDefault(a =>
            {
                var l = a.ToLowerInvariant();
                return l.StartsWith(lower) || lower.StartsWith(l);
            });
            // "seen" stops one codec from being listed twice when two saved keys match it.
            if (match != null && seen.Add(match))
                AddCodecItem(match, enabled: true);
        }

        // 2) Codecs registered since the last save — added disabled,
        //    in the engine's own priority order, so the user can opt them in.
        foreach (var id in available)
        {
            // Only enabled codecs are saved, so a codec the user turned off comes back here,
            // disabled and at the end, not in its old place.
            if (!seen.Add(id)) continue;
            AddCodecItem(id, enabled: false);
        }
    }

    private void AddCodecItem(string id, bool enabled)
    {
        var item = new CodecItem(id, FriendlyCodecName(id), enabled);
        // Toggling a codec marks unsaved changes. Priority changes are marked in MoveCodec.
        item.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CodecItem.Enabled)) HasUnsavedChanges = true;
        };
        PreferredCodecs.Add(item);
    }

    private void MoveCodec(CodecItem item, int delta)
    {
        if (item == null) return;
        // With three codecs, moving the first one up gives j = -1 and is ignored, while moving it
        // down moves it from 0 to 1. An item not in the list gives i = -1 and is also ignored.
        int i = PreferredCodecs.IndexOf(item);
        int j = i + delta;
        if (i < 0 || j < 0 || j >= PreferredCodecs.Count) return;
        PreferredCodecs.Move(i, j);
        SelectedCodec = item; // keep selection so the user can move it again
        HasUnsavedChanges = true;
    }

    /// <summary>
    /// Makes a raw codec id readable: quality first ("Opus (48 kHz, HD)"),
    /// wire name second. Unknown codecs pass through unchanged.
    /// </summary>
    private static string FriendlyCodecName(string id)
    {
        // Checks run in order, so the sample-rate Speex entries come before the plain "speex" one.
        // "speex/16000" gives "Speex (16 kHz)", and "speex/48000" gives "Speex".
        var lower = id.ToLowerInvariant();
        if (lower.StartsWith("opus"))    return "Opus (48 kHz, HD)";
        if (lower.StartsWith("g722"))    return "G.722 (HD, 16 kHz)";
        if (lower.StartsWith("pcma"))    return "G.711 A-law (PCMA)";
        if (lower.StartsWith("pcmu"))    return "G.711 µ-law (PCMU)";
        if (lower.StartsWith("g729"))    return "G.729";
        if (lower.StartsWith("ilbc"))    return "iLBC";
        if (lower.StartsWith("gsm"))     return "GSM";
        if (lower.StartsWith("speex/8000"))  return "Speex (8 kHz)";
        if (lower.StartsWith("speex/16000")) return "Speex (16 kHz)";
        if (lower.StartsWith("speex/32000")) return "Speex (32 kHz)";
        if (lower.StartsWith("speex"))   return "Speex";
        if (lower.StartsWith("g726"))    return "G.726";
        if (lower.StartsWith("l16"))     return "Linear PCM (L16)";
        return id;
    }

    private void ApplyAudioDevice(string type, int deviceId)
    {
        // Persist selection first (synchronous, no side effects on audio).
        try
        {
            // The name is looked up in the bound list. Input uses InputDevices, while output and
            // ring both use OutputDevices. An id of -1, or one not found in the list, is stored as
            // "System Default". AudioSettings is saved at once.
            var list = type == "input" ? InputDevices : OutputDevices;
            string? name = list.FirstOrDefault(d => d.Id == deviceId)?.Name;
            var displayName = name ?? "System Default";

            switch (type)
            {
                case "input":  _audioSettings.InputDevice  = displayName; break;
                case "output": _audioSettings.OutputDevice = displayName; break;
                case "ring":   _audioSettings.RingDevice   = displayName; break;
            }

            _settingsService.AudioSettings = _audioSettings;
            _settingsService.SaveSettings();
        }
        catch (Exception ex)
        {
            _log.Error($"[Audio] Failed to persist {type} device selection: {ex.Message}");
        }

        // Ids are PJSIP device indices from the filtered device list; an id that list does not
        // hold falls back to device 0.
        var devices = _sipService.AudioDevices;
        // Checked against _sipService.AudioDevices, not the bound lists. With device ids [0, 2,
        // 5], -1 gives 0, 4 gives 0 and 5 stays 5. When that list is empty, every id of 0 or above
        // passes unchanged.
        int Known(int id) => id < 0 || (devices.Count > 0 && !devices.Any(d => d.Id == id)) ? 0 : id;
        var inputId  = Known(SelectedInputDeviceId);
        var outputId = Known(SelectedOutputDeviceId);
        var safeDeviceId = Known(deviceId);

        // Defer the actual endpoint change so WPF's ComboBox Binding can finish
        // updating the source property first.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        Action action = () =>
        {
            try
            {
                switch (type)
                {
                    case "input":  _sipService.SetAudioDevices(safeDeviceId, outputId); break;
                    case "output": _sipService.SetAudioDevices(inputId,      safeDeviceId); break;
                    // The ring device only carries the ringtone (RingtoneService reads
                    // AudioSettings.RingDevice); the call's devices stay as they are.
                    case "ring":   break;
                }
            }
            catch (Exception ex)
            {
                _log.Error($"[Audio] Failed to apply {type} device {deviceId}", ex);
            }
        };

        // Without a dispatcher, or on the UI thread, the change runs inline. Otherwise it is
        // posted.
        if (dispatcher is null || dispatcher.CheckAccess())
            action();
        else
            dispatcher.BeginInvoke(action);
    }

    // MARK: - License Methods

    private async Task ExecuteActivateLicense()
    {
        // A key in the wrong format returns without contacting the service and without setting an
        // error message.
        if (!LicenseService.IsValidKeyFormat(LicenseKeyInput)) return;
        ActivationError = null;
        await _licenseService.ActivateAsync(LicenseKeyInput);
        ActivationError = _licenseService.ActivationError;
        OnPropertyChanged(nameof(IsActivated));
        OnPropertyChanged(nameof(CurrentTier));
        OnPropertyChanged(nameof(LicenseKey));
        OnPropertyChanged(nameof(MaskedLicenseKey));
        OnPropertyChanged(nameof(PackageSlug));
        // The eviction dialog opens only when the service asks for it and has at least one
        // candidate.
        OnPropertyChanged(nameof(PackageDisplayName));

        // Show eviction dialog when the activation offers devices to free up
        if (_licenseService.ShowEvictDialog && _licenseService.EvictCandidates.Count > 0)
            await ShowEvictCandidatesDialogAsync();
    }

    /// <summary>
    /// Shows the modal dialog on the UI thread through InvokeAsync. Its owner is the active window,
    /// or the main window if none is active. A confirmed choice retries activation after evicting
    /// that device, while closing the dialog any other way cancels the eviction.
    /// </summary>
    private async Task ShowEvictCandidatesDialogAsync()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null) return;

        var selected = await dispatcher.InvokeAsync<EvictCandidate?>(() =>
        {
            var dlg = new Views.Dialogs.EvictCandidatesDialog(_licenseService.EvictCandidates);
            dlg.Owner = System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive)
                      ?? System.Windows.Application.Current?.MainWindow;
            return dlg.ShowDialog() == true ? dlg.SelectedCandidate : null;
        }).Task;

        if (selected != null)
        {
            await _licenseService.EvictAndRetryActivationAsync(selected);
            ActivationError = _licenseService.ActivationError;
            OnPropertyChanged(nameof(IsActivated));
            OnPropertyChanged(nameof(CurrentTier));
            OnPropertyChanged(nameof(LicenseKey));
            OnPropertyChanged(nameof(MaskedLicenseKey));
            OnPropertyChanged(nameof(PackageSlug));
            OnPropertyChanged(nameof(PackageDisplayName));
        }
        else
        {
            _licenseService.CancelEviction();
        }
    }

    private async Task ExecuteDeactivateLicense()
    {
        ActivationError = null;
        // A failed deactivation shows the service's error, or a generic message when it has none.
        // The license properties refresh and the confirmation closes in either case.
        var success = await _licenseService.DeactivateAsync();
        if (!success)
        {
            ActivationError = _licenseService.ActivationError ?? "Failed to deactivate license. Please try again.";
        }
        OnLicenseChanged(this, EventArgs.Empty);
        ShowDeactivateConfirm = false;
    }

    private async Task ExecuteFetchPackages()
    {
        // Replaces the package list with the service's packages after the fetch, then rebuilds the
        // comparison table from them.
        await _licenseService.FetchPackagesAsync(false);
        Packages.Clear();
        foreach (var pkg in _licenseService.AvailablePackages)
            Packages.Add(pkg);
        BuildFeatureComparisonRows();
        OnPropertyChanged(nameof(HasPackages));
        OnPropertyChanged(nameof(HasFeatureRows));
    }

    private void BuildFeatureComparisonRows()
    {
        FeatureRows.Clear();
        // Packages are sorted by SortOrder, and only the first three fill the three columns. The
        // current package's column is underlined and set in extra-bold type, and its cells get
        // IsBold. Grouped feature data from the service is used when present; otherwise a fixed
        // list of rows is built.
        if (Packages.Count < 1) return;

        var packages = Packages.OrderBy(p => p.SortOrder).ToList();

        // Colors follow the package Id. Any Id other than the three listed here gets white.
        System.Windows.Media.Brush PkgColor(string slug) => slug switch
        {
            "free"       => System.Windows.Media.Brushes.Gray,
            "pro"        => System.Windows.Media.Brushes.DodgerBlue,
            "enterprise" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x8A, 0x2B, 0xE2)),
            _            => System.Windows.Media.Brushes.White
        };

        if (packages.Count > 0) PkgHeader0 = packages[0].Name;
        if (packages.Count > 1) PkgHeader1 = packages[1].Name;
        // A third package name longer than 6 characters is shown as "Ent.", so "Enterprise"
        // becomes "Ent." and "Team" stays "Team".
        if (packages.Count > 2) PkgHeader2 = packages.Count > 2 ? (packages[2].Name.Length > 6 ? "Ent." : packages[2].Name) : "";

        // With no package slug, the current package is taken to be "free".
        var currentSlug = PackageSlug ?? "free";
        if (packages.Count > 0) PkgHeader0Color = PkgColor(packages[0].Id);
        if (packages.Count > 1) PkgHeader1Color = PkgColor(packages[1].Id);
        if (packages.Count > 2) PkgHeader2Color = PkgColor(packages[2].Id);
        PkgHeader0Decoration = packages.Count > 0 && packages[0].Id == currentSlug ? System.Windows.TextDecorations.Underline : null;
        PkgHeader1Decoration = packages.Count > 1 && packages[1].Id == currentSlug ? System.Windows.TextDecorations.Underline : null;
        PkgHeader2Decoration = packages.Count > 2 && packages[2].Id == currentSlug ? System.Windows.TextDecorations.Underline : null;
        PkgHeader0Weight = packages.Count > 0 && packages[0].Id == currentSlug ? System.Windows.FontWeights.ExtraBold : System.Windows.FontWeights.SemiBold;
        PkgHeader1Weight = packages.Count > 1 && packages[1].Id == currentSlug ? System.Windows.FontWeights.ExtraBold : System.Windows.FontWeights.SemiBold;
        PkgHeader2Weight = packages.Count > 2 && packages[2].Id == currentSlug ? System.Windows.FontWeights.ExtraBold : System.Windows.FontWeights.SemiBold;

        // === GROUPED TABLE FROM FeatureGroups ===
        var groups = _licenseService.AvailableFeatureGroups;
        if (groups.Count > 0)
        {
            // UI strings follow the app's current UI culture.
            var useRo = UseRomanian;
            // Each group adds a header row followed by one row per feature definition. Labels and
            // suffixes follow the UI culture.
            foreach (var group in groups)
            {
                FeatureRows.Add(new FeatureComparisonRow
                {
                    IsGroupHeader = true,
                    Feature = useRo ? group.TitleRo : group.TitleEn
                });

                foreach (var rowDef in group.Rows)
                {
                    var featureRow = new FeatureComparisonRow
                    {
                        Feature = useRo ? rowDef.LabelRo : rowDef.LabelEn
                    };
                    var suffix = (useRo ? rowDef.SuffixRo : rowDef.SuffixEn) ?? "";

                    if (packages.Count > 0) {
                        featureRow.Value0 = FormatGroupedValue(packages[0].RawFeatures, rowDef, suffix, useRo);
                        featureRow.IsBold0 = packages[0].Id == currentSlug;
                    }
                    if (packages.Count > 1) {
                        featureRow.Value1 = FormatGroupedValue(packages[1].RawFeatures, rowDef, suffix, useRo);
                        featureRow.IsBold1 = packages[1].Id == currentSlug;
                    }
                    if (packages.Count > 2) {
                        featureRow.Value2 = FormatGroupedValue(packages[2].RawFeatures, rowDef, suffix, useRo);
                        featureRow.IsBold2 = packages[2].Id == currentSlug;
                    }

                    FeatureRows.Add(featureRow);
                }
            }
            return;
        }

        // === HARDCODED FALLBACK (backward compat) ===
        (string Feature, Func<LicensePackageFeatures, string> Value)[] rows =
        [
            ("SIP Accounts",   f => FormatInt(f.MaxSipAccounts)),
            ("Transports",     f => string.Join(", ", f.Transports)),
            ("Custom Port",    f => FormatBool(f.CustomPort)),
            ("SRTP",           f => FormatBool(f.Srtp)),
            ("BLF",            f => FormatInt(f.MaxBlf)),
            ("Dial Rules",     f => FormatInt(f.MaxDialRules)),
            ("Feature Codes",  f => FormatBool(f.FeatureCodes)),
            ("Call History",   f => FormatInteger(f.CallHistoryLimit)),
            ("Contacts",       f => FormatInteger(f.ContactsLimit)),
            ("Ringtones",      f => FormatBool(f.Ringtones)),
            ("PBX Mode",       f => FormatPbxMode(f.PbxMode)),
            ("Integrations",   f => FormatInt(f.MaxIntegrations)),
            ("Webhooks",       f => FormatBool(f.Webhooks)),
            ("PBX Labels",     f => FormatBool(f.LabelMapping)),
            ("Messaging",      f => FormatBool(f.Messaging)),
            ("Msg Polling",    f => FormatPollingInterval(f.MessagingPollingInterval)),
        ];

        // Used when the service sends no feature groups. Each row's getter reads a package's typed
        // Features to fill that package's column.
        foreach (var (feature, getter) in rows)
        {
            var row = new FeatureComparisonRow { Feature = feature };
            if (packages.Count > 0) { row.Value0 = getter(packages[0].Features); row.IsBold0 = packages[0].Id == currentSlug; }
            if (packages.Count > 1) { row.Value1 = getter(packages[1].Features); row.IsBold1 = packages[1].Id == currentSlug; }
            if (packages.Count > 2) { row.Value2 = getter(packages[2].Features); row.IsBold2 = packages[2].Id == currentSlug; }
            FeatureRows.Add(row);
        }
    }

    /// <summary>Formats a specific feature key from raw feature data using its type.</summary>
    private static string FormatGroupedValue(Dictionary<string, object> raw, LicenseFeatureRow rowDef, string suffix, bool useRomanian)
    {
        // A missing key leaves val null, which every case turns into "—" or false.
        raw.TryGetValue(rowDef.Key, out var val);
        switch (rowDef.Type)
        {
            case "bool":
                // Accepts a real bool or a string bool.TryParse understands, so "true" shows "✔"
                // and anything else shows "—".
                bool b = val switch { bool bv => bv, string sv => bool.TryParse(sv, out var r) && r, _ => false };
                return b ? "✔" : "—";
            case "int":
                // Accepts int, long or double, and double is cast with truncation, so 2.9 shows 2.
                // -1 means unlimited, and 0 or a missing value shows "—". 500 with the suffix
                // "/day" shows "500/day".
                int? i = val switch { int iv => iv, long lv => (int)lv, double dv => (int)dv, _ => null };
                if (i == null) return "—";
                if (i == -1) return useRomanian ? "Nelimitat" : "Unlimited";
                if (i == 0) return "—";
                return $"{i}{suffix}";
            case "text":
                return val as string ?? "—";
            case "list":
                // List values are joined with " / ". For a List<object>, only the string items are
                // kept.
                if (val is List<string> sl) return string.Join(" / ", sl);
                if (val is List<object> ol) return string.Join(" / ", ol.OfType<string>());
                return val?.ToString() ?? "—";
            default:
                return "—";
        }
    }

    /// <summary>
    /// The same culture test as FeatureHeaderLabel. Only the two-letter code "ro" selects the
    /// Romanian strings.
    /// </summary>
    private static bool UseRomanian =>
        System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ro";

    /// <summary>
    /// -1 shows "Unlimited", 0 shows "—" and 5 shows "5". FormatInteger gives the same results.
    /// </summary>
    internal static string FormatInt(int v) => v == -1 ? "Unlimited" : v == 0 ? "—" : v.ToString();
    internal static string FormatBool(bool v) => v ? "✔" : "—";
    internal static string FormatInteger(int v) => v == -1 ? "Unlimited" : v == 0 ? "—" : v.ToString();
    /// <summary>
    /// Known modes map to short labels, and any other mode string is shown as it is.
    /// </summary>
    internal static string FormatPbxMode(string m) => m switch { "disabled" => "—", "ami_only" => "AMI", "full" => "Full", _ => m };
    /// <summary>
    /// -1 shows "30s", 0 shows "—" and 60 shows "60s".
    /// </summary>
    internal static string FormatPollingInterval(int v) => v == -1 ? "30s" : v == 0 ? "—" : $"{v}s";

    private void OnLicenseChanged(object? sender, EventArgs e)
    {
        // The notifications are posted to the UI dispatcher, whichever thread fired the event.
        // Without an Application nothing is raised.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            OnPropertyChanged(nameof(IsActivated));
            OnPropertyChanged(nameof(CurrentTier));
            OnPropertyChanged(nameof(MaskedLicenseKey));
            OnPropertyChanged(nameof(PackageSlug));
            OnPropertyChanged(nameof(PackageName));
            OnPropertyChanged(nameof(PackageDisplayName));
            OnPropertyChanged(nameof(ExpiresAt));
            OnPropertyChanged(nameof(LicenseEmail));
            OnPropertyChanged(nameof(TierIcon));
            OnPropertyChanged(nameof(ShowProvisioning));
            OnPropertyChanged(nameof(CanUseBLF));
            OnPropertyChanged(nameof(CanUseDialRules));
            OnPropertyChanged(nameof(CanUseAMI));
            OnPropertyChanged(nameof(CanUseAMIDirect));
            OnPropertyChanged(nameof(CanUseLabelMapping));
            OnPropertyChanged(nameof(CanUseCRM));
            OnPropertyChanged(nameof(CanUseMessaging));
            OnPropertyChanged(nameof(CanUseFeatureCodes));
            OnPropertyChanged(nameof(CanUseHooks));
            OnPropertyChanged(nameof(CanUseRingtones));
            OnPropertyChanged(nameof(CanUsePortKnocking));
            OnPropertyChanged(nameof(CanAddBLF));
            OnPropertyChanged(nameof(MaxBLF));
            OnPropertyChanged(nameof(MaxBLFDisplay));
            OnPropertyChanged(nameof(CanEditPort));
            OnPropertyChanged(nameof(CanUseSRTP));
            OnPropertyChanged(nameof(CanUseTLS));
        });
    }

    /// <summary>
    /// The reason string is ignored, and the refresh is the same as for the EventArgs overload.
    /// </summary>
    private void OnLicenseChanged(object? sender, string reason) => OnLicenseChanged(sender, EventArgs.Empty);

    private static string FormatLicenseKey(string input)
    {
        // Keeps only letters, digits and dashes, then upper-cases them. Anything not starting with
        // "BP-" loses its leading B, P and dash characters before the prefix is added, so "pq12"
        // becomes "BP-Q12" and "xyz" becomes "BP-XYZ".
        var filtered = new string(input.Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray()).ToUpper();
        if (!filtered.StartsWith("BP-")) { filtered = filtered.TrimStart('B', 'P', '-'); filtered = "BP-" + filtered; }
        // The characters after the prefix are regrouped into at most four groups of four, and
        // anything beyond 16 characters is dropped. For example, "bp-abcd efgh12" becomes
        // "BP-ABCD-EFGH-12". A key already in this form comes back unchanged, which matters
        // because the setter formats it on every keystroke.
        var rest = filtered[3..].Replace("-", "");
        var chunks = new List<string>();
        for (int i = 0; i < rest.Length && chunks.Count < 4; i += 4)
            chunks.Add(rest[i..Math.Min(i + 4, rest.Length)]);
        return "BP-" + string.Join("-", chunks);
    }

    // MARK: - Messaging Collection Refresh

    /// <summary>Public wrapper to refresh messaging devices/accounts from HTTP sync.</summary>
    public void RefreshMessagingCollectionsFromService()
    {
        var svc = App.GetService<SMSWapiService>();
        if (svc != null) RefreshMessagingCollections(svc);
    }

    /// <summary>
    /// Both collections are replaced, not changed in place. ??= fills a device or WhatsApp account
    /// only when none is chosen, by matching the stored default id. No match leaves it null.
    /// </summary>
    private void RefreshMessagingCollections(SMSWapiService smsWapi)
    {
        // Property setters trigger PropertyChanged events and the UI reads these from
        // a WPF DataBinding context — must land on the UI thread, not the WS background thread.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            MessagingDevices = new ObservableCollection<SMSDevice>(smsWapi.Devices);
            MessagingWhatsAppAccounts = new ObservableCollection<WhatsAppAccount>(smsWapi.WhatsAppAccounts);
            OnPropertyChanged(nameof(HasDevices));
            OnPropertyChanged(nameof(HasWhatsAppAccounts));
            // Pre-select the saved default device/account if none was explicitly chosen
            MessagingDevice ??= MessagingDevices.FirstOrDefault(d => d.Id == _messagingDefaultDeviceId);
            MessagingWhatsAppAccount ??= MessagingWhatsAppAccounts.FirstOrDefault(a => a.Id == _messagingDefaultWhatsApp);
            OnPropertyChanged(nameof(MessagingSimIndex));
        });
    }

    // MARK: - Save/Load

    private void ExecuteSave()
    {
        // Save and Apply both write everything and clear the unsaved flag. Only Save raises
        // SaveCompleted.
        SaveAllSettings();
        HasUnsavedChanges = false;
        _log.Info("[SettingsVM] Settings saved");
        SaveCompleted?.Invoke(this, EventArgs.Empty);
    }

    private void ExecuteApply()
    {
        SaveAllSettings();
        HasUnsavedChanges = false;
        _log.Info("[SettingsVM] Settings applied");
    }

    private void ExecuteCancel()
    {
        // Nothing is reloaded or written. The flag is cleared and the view is asked to close.
        HasUnsavedChanges = false;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Writes backing fields directly, which skips the setters' side effects: no device switching,
    /// no StartupHelper or logging toggles, and no dependent notifications. A single
    /// OnPropertyChanged(string.Empty) at the end tells WPF bindings that every property changed.
    /// </summary>
    public void LoadAllSettings()
    {
        // Accounts
        _accounts = new ObservableCollection<SIPAccount>(_settingsService.Accounts);

        // BLF entries
        _blfEntries = new ObservableCollection<BLFEntry>(_settingsService.BlfEntries);

        // Dial rules
        _dialRules = new ObservableCollection<DialRule>(_settingsService.DialRules);

        // Integrations
        _integrations = new ObservableCollection<Models.IntegrationConfig>(_settingsService.Integrations);

        // PBX
        _pbxConnectionMode = _settingsService.PbxConnectionMode;
        var ami = _settingsService.AmiSettings;
        _amiEnabled = ami.Enabled;
        _amiHost = ami.Host;
        _amiPort = ami.Port.ToString();
        _amiUsername = ami.Username;
        _actualAmiPassword = ami.Password;
        // The form shows the mask only when a password is stored. An empty stored password leaves
        // the box empty.
        _amiPassword = string.IsNullOrEmpty(ami.Password) ? "" : PasswordMask;
        _amiUseTLS = ami.UseTLS;
        _amiAutoReconnect = ami.AutoReconnect;

        // Feature codes
        _featureCodes = _settingsService.FeatureCodes;

        // Popup
        _popupSettings = _settingsService.CallPopupSettings;

        // Network
        _networkSettings = _settingsService.NetworkSettings;
        // The NetworkSettings object is the settings service's own instance, so the real TURN
        // password stays in it: a mask there would be saved by any other save and read back as
        // the password by the next load. The form's TURNPassword box replaces it only when typed.
        _actualTurnPassword = _networkSettings.TurnPassword;

        // Audio
        _audioSettings = _settingsService.AudioSettings;
        // The device lists must be rebuilt before the stored device names are matched to ids
        // below. A name that is no longer present, or "System Default", resolves to -1.
        // LoadCodecItems further down reads _audioSettings, so it runs after that field is set.
        RefreshAudioDevices();
        // Restore selected device IDs by name
        _selectedInputDeviceId = InputDevices.FirstOrDefault(d => d.Name == _audioSettings.InputDevice)?.Id ?? -1;
        _selectedOutputDeviceId = OutputDevices.FirstOrDefault(d => d.Name == _audioSettings.OutputDevice)?.Id ?? -1;
        _selectedRingDeviceId = OutputDevices.FirstOrDefault(d => d.Name == _audioSettings.RingDevice)?.Id ?? -1;
        OnPropertyChanged(nameof(SelectedInputDeviceId));
        OnPropertyChanged(nameof(SelectedOutputDeviceId));
        OnPropertyChanged(nameof(SelectedRingDeviceId));

        // Codec priority list
        LoadCodecItems();
        // Loads the recordings list from the current RecordingsPath.
        LoadRecordings();

        // Messaging (wAPI Smart SMS)
        var sms = _settingsService.SmsWapiSettings;
        _messagingEnabled = sms.Enabled;
        _actualMessagingApiSecret = sms.ApiSecret;
        // Same masking rule as the AMI password: the mask appears only when a secret is stored.
        _messagingApiSecret = string.IsNullOrEmpty(sms.ApiSecret) ? "" : PasswordMask;
        _messagingDefaultDeviceId = sms.DefaultDeviceId;
        _messagingDefaultSim = sms.DefaultSim;
        _messagingDefaultWhatsApp = sms.DefaultWhatsAppAccount;
        _messagingPollingInterval = sms.PollingIntervalSeconds;
        // The current SIM starts at the stored default. The chosen device and WhatsApp account are
        // not reset here.
        _messagingSim = sms.DefaultSim;

        // General
        var ui = _settingsService.UiSettings;
        // Launch at login comes from the real startup registration, not from the stored UI
        // setting.
        _launchAtLogin = Helpers.StartupHelper.IsEnabled();
        _detailedLogging = ui.DetailedLogging;
        _allowCommandApi = ui.AllowCommandApi;
        _showInSystemTray = ui.ShowInSystemTray;
        _setAsDefaultCallApp = ui.SetAsDefaultCallApp;

        // Update service
        try
        {
            // If the update service is missing or throws, the channel and auto-update fields keep
            // their previous values.
            var updateSvc = App.GetService<Services.UpdateService>();
            if (updateSvc != null)
            {
                _updateChannel = updateSvc.Channel;
                _autoUpdate = updateSvc.AutoUpdate;
            }
        }
        catch { }

        // Remote phonebook
        var cs = App.GetService<ContactsService>();
        // Without ContactsService, the phonebook fields keep their current values, which start as
        // an empty URL, 60 minutes and 0 contacts.
        if (cs != null)
        {
            _remotePhonebookURL = cs.RemotePhonebookURL;
            _remotePhonebookRefreshMinutes = cs.RemotePhonebookRefreshMinutes;
            _remoteContactCount = cs.RemoteContactCount;
        }

        OnPropertyChanged(string.Empty);
    }

    private void SaveAllSettings()
    {
        // The three form buffers are written into their selected items first. Saving the account
        // also registers or unregisters it, and saving the integration restarts it. Each settings
        // group then goes back to the settings service, and SaveSettings and SaveAccounts at the
        // end write them out.
        SaveAccountDetails();
        SaveDialRuleDetails();
        SaveIntegrationDetails();

        // PBX
        _settingsService.PbxConnectionMode = PBXConnectionMode;
        // A new AMISettings is built each time. An unparsable port falls back to 5038, and a
        // masked password resolves to the stored one.
        var amiSettings = new AMISettings
        {
            Enabled = AMIEnabled, Host = AMIHost,
            Port = int.TryParse(AMIPort, out var amiP) ? amiP : 5038,
            Username = AMIUsername,
            Password = ResolvePassword(AMIPassword, _actualAmiPassword), UseTLS = AMIUseTLS, AutoReconnect = AMIAutoReconnect
        };
        _settingsService.AmiSettings = amiSettings;

        // Feature codes
        _settingsService.FeatureCodes = FeatureCodes;

        // Popup
        _settingsService.CallPopupSettings = PopupSettings;

        // Network
        NetworkSettings.TurnPassword = ResolvePassword(TURNPassword is { Length: > 0 } ? TURNPassword : NetworkSettings.TurnPassword, _actualTurnPassword);
        // By this point TurnPassword is resolved. An empty TURNPassword box keeps the stored
        // value, so a stored "x1" with an empty box stays "x1". A typed value replaces it, and a
        // box holding the mask resolves to _actualTurnPassword.
        _settingsService.NetworkSettings = NetworkSettings;

        // Audio — build preferred codecs from the saved priority list (enabled items, in order).
        // PreferredCodecs may be empty if no codecs were listed; preserve the
        // existing stored list in that case (AudioSettings already holds it from load).
        if (PreferredCodecs.Count > 0)
        {
            // Keeps the enabled items in the order shown. With opus on, PCMU off and G722 on, the
            // result is ["opus/48000", "G722/16000"]. The engine's codec ids are stored, not the
            // earlier saved keys.
            AudioSettings.PreferredCodecs = PreferredCodecs
                .Where(c => c.Enabled)
                .Select(c => c.Id)
                .ToList();
        }
        // The codec priority goes to the live SIP endpoint right after the settings are stored.
        _settingsService.AudioSettings = AudioSettings;

        // Apply the codec priority to the live endpoint right away (and on future registrations)
        _sipService.ApplyCodecPriorities(AudioSettings.PreferredCodecs);

        // Persist the ringtone selection (independent of the SettingsService round-trip)
        try { App.GetService<Services.RingtoneService>()?.SaveSettings(); } catch { }

        // Messaging (write to dedicated key, then save it separately from the generic SettingsService round-trip)
        if (MessagingDevice != null)
            MessagingDefaultDeviceId = MessagingDevice.Id;
        // A chosen device or WhatsApp account becomes the new default only when one is selected;
        // otherwise the previous default stays. The SIM is always copied.
        MessagingDefaultSim = MessagingSim;
        if (MessagingWhatsAppAccount != null)
            MessagingDefaultWhatsApp = MessagingWhatsAppAccount.Id;
        // The LastUsed* values are copied from the previous object, so replacing it with a new
        // SMSWapiSettings does not lose them.
        var lastSms = _settingsService.SmsWapiSettings;
        _settingsService.SmsWapiSettings = new SMSWapiSettings
        {
            Enabled = MessagingEnabled, ApiSecret = ResolvePassword(MessagingApiSecret, _actualMessagingApiSecret),
            DefaultDeviceId = MessagingDefaultDeviceId, DefaultSim = MessagingDefaultSim,
            DefaultWhatsAppAccount = MessagingDefaultWhatsApp, PollingIntervalSeconds = MessagingPollingInterval,
            LastUsedChannelRawValue = lastSms.LastUsedChannelRawValue, LastUsedDeviceId = lastSms.LastUsedDeviceId,
            LastUsedSim = lastSms.LastUsedSim, LastUsedWhatsAppAccount = lastSms.LastUsedWhatsAppAccount
        };
        // The messaging settings are persisted by their own call, separately from the general
        // SaveSettings at the end, and applied to the running service at once.
        _settingsService.SaveSMSWapiSettings();
        App.GetService<Services.SMSWapiService>()?.Configure(_settingsService.SmsWapiSettings);

        // General
        var ui = _settingsService.UiSettings;
        // The UI settings object is fetched, updated field by field, then assigned back.
        ui.LaunchAtLogin = LaunchAtLogin;
        ui.DetailedLogging = DetailedLogging;
        ui.AllowCommandApi = AllowCommandApi;
        ui.ShowInSystemTray = ShowInSystemTray;
        ui.SetAsDefaultCallApp = SetAsDefaultCallApp;
        _settingsService.UiSettings = ui;

        // Update service
        try
        {
            var updateSvc = App.GetService<Services.UpdateService>();
            if (updateSvc != null)
            {
                // Errors from the update service are swallowed, so the rest of the save goes on.
                updateSvc.SetChannel(UpdateChannel);
                updateSvc.SetAutoUpdate(AutoUpdate);
            }
        }
        catch { }

        // Command Hooks
        _commandHookService?.SaveSettings();

        // Remote phonebook
        var cs = App.GetService<ContactsService>();
        if (cs != null)
        {
            // Stores the phonebook settings, then restarts the refresh timer so a new interval
            // takes effect.
            cs.RemotePhonebookURL = RemotePhonebookURL;
            cs.RemotePhonebookRefreshMinutes = RemotePhonebookRefreshMinutes;
            cs.SaveRemotePhonebookSettings();
            cs.StartRemoteRefreshTimer();
        }

        _settingsService.SaveSettings();
        _settingsService.SaveAccounts();
    }

    /// <summary>
    /// Fills the account form from SelectedAccount and returns on null. The password shows the mask
    /// when one is stored, and an outbound proxy port of 0 or less shows as empty.
    /// </summary>
    private void LoadAccountDetails()
    {
        if (SelectedAccount == null) return;
        var a = SelectedAccount;
        AccountName = a.Name;
        AccountUsername = a.Username;
        AccountAuthUsername = a.AuthUsername;
        _actualAccountPassword = a.Password;
        AccountPassword = string.IsNullOrEmpty(a.Password) ? "" : PasswordMask;
        AccountDomain = a.Domain;
        AccountPort = a.Port.ToString();
        AccountTransport = a.Transport;
        AccountOutboundProxy = a.OutboundProxy;
        AccountOutboundProxyPort = a.OutboundProxyPort > 0 ? a.OutboundProxyPort.ToString() : "";
        AccountEnabled = a.Enabled;
    }

    /// <summary>
    /// Copies the form into SelectedAccount and stores it, then registers or unregisters it at
    /// once. Unparsable ports fall back to 5060 for the account and 0 for the outbound proxy.
    /// </summary>
    private void SaveAccountDetails()
    {
        if (SelectedAccount == null) return;
        var a = SelectedAccount;
        a.Name = AccountName;
        a.Username = AccountUsername;
        a.AuthUsername = AccountAuthUsername;
        a.Password = ResolvePassword(AccountPassword, _actualAccountPassword);
        a.Domain = AccountDomain;
        a.Port = int.TryParse(AccountPort, out var port) ? port : 5060;
        a.Transport = AccountTransport;
        a.OutboundProxy = AccountOutboundProxy;
        a.OutboundProxyPort = int.TryParse(AccountOutboundProxyPort, out var opp) ? opp : 0;
        a.Enabled = AccountEnabled;
        _settingsService.UpdateAccount(a);

        // Register (or unregister) the account with the SIP service right away.
        if (a.Enabled)
        {
            try { _sipService.RegisterAccount(a); }
            catch (Exception ex) { _log.Error($"[SettingsVM] RegisterAccount({a.DisplayName}) threw: {ex.Message}"); }
        }
        else
        {
            _sipService.UnregisterAccount(a);

            // An account that can't register may not hold the default slot:
            // the app dials from it and nothing would ever go out.
            if (a.IsDefault)
            {
                // An example: disabling default account A while B is enabled makes B the default.
                // When no other account is enabled, A stays the default.
                var fallback = _settingsService.Accounts.FirstOrDefault(x => x.Id != a.Id && x.Enabled);
                if (fallback != null) _settingsService.SetDefaultAccount(fallback);
            }
        }
    }

    /// <summary>
    /// Fills the rule form from SelectedDialRule and clears the test input and output, so a result
    /// from another rule is not left on screen.
    /// </summary>
    private void LoadDialRuleDetails()
    {
        if (SelectedDialRule == null) return;
        var r = SelectedDialRule;
        RuleName = r.Name;
        RuleEnabled = r.Enabled;
        RulePriority = r.Priority;
        RuleCondition = r.Condition;
        RulePattern = r.Pattern;
        RuleAction = r.Action;
        RuleReplacement = r.Replacement;
        RuleTestInput = "";
        RuleTestOutput = "";
    }

    /// <summary>
    /// Copies the rule form into SelectedDialRule and stores it. Returns without doing anything
    /// when no rule is selected.
    /// </summary>
    private void SaveDialRuleDetails()
    {
        if (SelectedDialRule == null) return;
        var r = SelectedDialRule;
        r.Name = RuleName;
        r.Enabled = RuleEnabled;
        r.Priority = RulePriority;
        r.Condition = RuleCondition;
        r.Pattern = RulePattern;
        r.Action = RuleAction;
        r.Replacement = RuleReplacement;
        _settingsService.UpdateDialRule(r);
    }

    /// <summary>
    /// Builds one field per required key of the integration type. A key with no stored value gets
    /// "". A key is marked secret when it contains "password", "secret" or "key" (case-sensitive),
    /// so "api_key" is secret and "username" is not. Only one integration type gets hints.
    /// </summary>
    private void LoadIntegrationDetails()
    {
        if (SelectedIntegration == null) return;
        var i = SelectedIntegration;
        IntegrationName = i.Name;
        IntegrationEnabled = i.Enabled;

        IntegrationSettings.Clear();
        foreach (var key in i.Type.GetRequiredSettings())
        {
            var value = i.Settings.GetValueOrDefault(key) ?? "";
            IntegrationSettings.Add(new SettingField
            {
                Key = key,
                Value = value,
                IsSecret = key.Contains("password") || key.Contains("secret") || key.Contains("key"),
                Hint = i.Type == IntegrationType.Odoo ? OdooHint(key) : ""
            });
        }
    }

    /// <summary>
    /// Hints for the one integration type that LoadIntegrationDetails passes here. Any other key
    /// gets empty text.
    /// </summary>
    private static string OdooHint(string key) => key switch
    {
        "url"      => "e.g. erp.example:8069 (defaults to https) — use http://server:8069 only on a local network",
        "database" => "Odoo database name (e.g. odoo_demo)",
        "username" => "User email/login (e.g. user@company.example)",
        "password" => "User password (Odoo 12) or API key (Odoo 14+)",
        _           => ""
    };

    private void SaveIntegrationDetails()
    {
        if (SelectedIntegration == null) return;
        var i = SelectedIntegration;
        i.Name = IntegrationName;
        // A coming-soon type is always saved as disabled, whatever the checkbox shows.
        i.Enabled = !i.Type.IsComingSoon() && IntegrationEnabled;
        // Each field overwrites its key. Stored keys that have no field keep their values.
        foreach (var field in IntegrationSettings)
            i.Settings[field.Key] = field.Value;
        _settingsService.UpdateIntegration(i);
        // The live integration is rebuilt from the saved config; a disabled one is not started.
        if (App.GetService<Services.IntegrationService>() is { } intSvc)
        {
            intSvc.ShutdownIntegration(i.Id);
            _ = intSvc.InitializeIntegrationAsync(i);
        }
    }

    private void ExecuteDeleteAccount()
    {
        // The account is unregistered before it is deleted from settings. The form keeps its
        // values, because LoadAccountDetails returns on a null selection.
        if (SelectedAccount == null) return;
        _sipService.UnregisterAccount(SelectedAccount);
        _settingsService.DeleteAccount(SelectedAccount);
        SelectedAccount = null;
        Accounts = new ObservableCollection<SIPAccount>(_settingsService.Accounts);
    }

    private void ExecuteSetDefaultAccount()
    {
        if (SelectedAccount == null) return;
        // The list is rebuilt from storage so the view shows the new default account.
        _settingsService.SetDefaultAccount(SelectedAccount);
        Accounts = new ObservableCollection<SIPAccount>(_settingsService.Accounts);
    }
}
