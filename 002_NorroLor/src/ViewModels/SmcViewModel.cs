using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using NorroLor.Helpers;
using NorroLor.Models;
using NorroLor.Services;
using IntegrationData = NorroLor.Models.IntegrationData;

namespace NorroLor.ViewModels;

// The Smart Missed Calls screen.
//
// Nothing is fetched from here and nothing is cached: the list arrives over the
// provisioning WebSocket the phone already holds open. The server has already
// resolved access for this phone, so the phone only renders it and never
// assumes access.
public class SmcViewModel : ObservableObject, IDisposable
{
    private readonly ProvisioningService _provisioning;
    private readonly SIPService _sip;
    private readonly SettingsService _settings;
    private readonly LogService _log;
    private readonly Dispatcher _dispatcher;

    private AppStateService? _appState;
    private IntegrationService? _integration;
    private ContactsService? _contacts;

    private bool _disposed;

    // The callback this phone dialled after claiming an entry, watched until
    // the call ends.
    private PendingCallback? _pending;

    // The server confirms a claim with nothing but the next broadcast, so a
    // refused claim and a dropped frame both look like "no answer". Keyed by
    // entry id; cancelled when the entry is released or the screen is disposed.
    private const int ClaimConfirmTimeoutMs = 8000;
    private readonly object _pendingLock = new();
    private readonly Dictionary<int, CancellationTokenSource> _claimTimeouts = new();
    private readonly HashSet<int> _claimsInFlight = new();

    public ObservableCollection<SmcEntry> Entries { get; } = new();

    private bool _statusReceived;
    private bool _featureEnabled;
    private string _disabledMessage = "Waiting for the server…";
    private const string SmcLearnMoreUrl = "https://vendor.example/smart-missed-calls/";
    private string _upsellUrl = SmcLearnMoreUrl;
    private bool _showUpsell;
    private bool _isOffline;
    private bool _isNotProvisioned;
    private int _missedToday;
    private int _stillOpen;
    private int _resolutionRate;
    // Used when more than one scope contributes statistics.
    private const int ResolutionRateUnavailable = -1;
    private string _portalUrl = "";
    private SmcEntry? _detailEntry;
    private string _activeExtension = "";
    private string _statusMessage = "";
    private bool _hasDetailCrm;
    private bool _isDetailCrmLoading;
    private List<CRMDataEntry> _detailCrmRows = new();
    private string _detailCrmMessage = "";

    private readonly HashSet<string> _smcCrmAsked = new();

    // One latest view per scope the server has sent rows for, keyed by
    // SmcScope.Key. Stats are kept per scope and summed for the Home card.
    private readonly Dictionary<string, SmcBoard> _boards = new();

    public SmcViewModel(
        ProvisioningService provisioning,
        SIPService sip,
        SettingsService settings,
        LogService log)
    {
        _provisioning = provisioning;
        _sip = sip;
        _settings = settings;
        _log = log;
        _dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        // Grouping by SectionKey gives one header per section. Those headers are shown only when
        // ShowSections is true.
        EntriesView = new CollectionViewSource { Source = Entries }.View;
        EntriesView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(SmcEntry.SectionKey)));

        OpenPortalCommand = new RelayCommand(OpenPortal, () => HasPortalUrl);
        OpenUpsellCommand = new RelayCommand(OpenUpsell);
        ReleaseCommand = new RelayCommand<SmcEntry?>(ManualRelease);

        CloseDetailCommand = new RelayCommand(CloseDetail);
        ClaimOnlyCommand = new RelayCommand(ClaimFromDetail, () => CanClaimDetail);
        CallBackCommand = new RelayCommand(CallBackFromDetail, () => CanCallBackDetail);
        UnclaimCommand = new RelayCommand(UnclaimFromDetail, () => CanUnclaimDetail && IsListEnabled);

        _provisioning.SmcStatusReceived += OnSmcStatus;
        _provisioning.SmcListReceived += OnSmcList;
        _provisioning.DeprovisionCompleted += OnDeprovisionCompleted;
        _provisioning.SessionRevoked += OnSessionRevoked;
        _provisioning.WsStatusChanged += OnWsStatusChanged;
        _provisioning.PropertyChanged += OnProvisioningPropertyChanged;
        _sip.OnCallStateChanged += OnCallStateChanged;

        // Initial state is read once here. After that it changes only on events, never on a timer.
        RefreshConnectionState();
        RefreshActiveExtension();
    }

    public ICollectionView EntriesView { get; }

    // Nothing has been received yet: the server has not answered since the
    // phone connected. This is distinct from "disabled".
    public bool StatusReceived
    {
        get => _statusReceived;
        private set => SetProperty(ref _statusReceived, value,
            nameof(ShowList), nameof(ShowDisabledMessage), nameof(ShowEmptyState),
            nameof(ShowWaitingState), nameof(ShowOfflineBanner), nameof(ShowCountBadge));
    }

    // "Enabled" only — it is the server's gate. It is never derived from
    // absent data.
    public bool FeatureEnabled
    {
        get => _featureEnabled;
        private set => SetProperty(ref _featureEnabled, value,
            nameof(ShowList), nameof(ShowDisabledMessage), nameof(ShowEmptyState),
            nameof(ShowOfflineBanner), nameof(ShowCountBadge));
    }

    public string DisabledMessage
    {
        get => _disabledMessage;
        private set => SetProperty(ref _disabledMessage, value);
    }

    // Upsells the product in place of the data there is not yet a licence for
    // (reason "no_license"). Set and cleared by OnSmcStatus, the same place
    // DisabledMessage is, and reset with the rest of the screen.
    public bool ShowUpsell
    {
        get => _showUpsell;
        private set => SetProperty(ref _showUpsell, value);
    }

    // The server's learn-more URL when it sent one, otherwise the hardcoded
    // fallback.
    public string UpsellUrl
    {
        get => _upsellUrl;
        private set => SetProperty(ref _upsellUrl, value);
    }

    // --- Connection state. Computed per event, never a timer ----------------

    // The provisioning WebSocket is down. Whatever list is on screen may be
    // stale, so the whole panel is locked rather than left clickable.
    public bool IsOffline
    {
        get => _isOffline;
        private set => SetProperty(ref _isOffline, value, ConnectionDependents);
    }

    // The phone is running without a provisioning session (standalone, or
    // deprovisioned). A different problem with a different remedy, so it gets a
    // different message.
    public bool IsNotProvisioned
    {
        get => _isNotProvisioned;
        private set => SetProperty(ref _isNotProvisioned, value, ConnectionDependents);
    }

    public bool ShowConnectionBanner => IsNotProvisioned || IsOffline;

    /// <summary>
    /// The wording depends on Entries.Count, so callers that change the list raise
    /// ConnectionBannerText again.
    /// </summary>
    public string ConnectionBannerText => IsNotProvisioned
        ? "Not linked to a PBX — Smart Missed Calls needs a provisioned extension."
        : (Entries.Count == 0
            ? "Offline — reconnecting."
            : "Offline — reconnecting. This list may be out of date.");

    // Per-row actions and the detail pane need both a provisioning session and
    // a live connection: the action crosses the same WebSocket that just died.
    public bool IsListEnabled => !IsOffline && !IsNotProvisioned;

    // --- View state --------------------------------------------------------

    // No first message yet: the phone has not received anything since it
    // connected. Shown explicitly so "waiting" is never mistaken for either
    // "disabled" or an empty list.
    public bool ShowWaitingState => !StatusReceived;

    public string WaitingTitle => IsNotProvisioned
        ? "Not linked to a PBX"
        : "Waiting for the server…";

    public string WaitingDetail => IsNotProvisioned
        ? "Smart Missed Calls needs a provisioned extension."
        : IsOffline ? "Offline — reconnecting." : "";

    public bool ShowDisabledMessage => StatusReceived && !FeatureEnabled;

    public bool ShowList => StatusReceived && FeatureEnabled;

    // enabled:true with no data is a common healthy state (every call answered)
    // and must say so, never look like a missing render.
    public bool ShowEmptyState => StatusReceived && FeatureEnabled && Entries.Count == 0;

    public bool ShowOfflineBanner => ShowList && ShowConnectionBanner;

    // --- Statistics ---------------------------------------------------------

    public int MissedToday
    {
        get => _missedToday;
        private set => SetProperty(ref _missedToday, value, nameof(ShowCountBadge));
    }

    public int StillOpen
    {
        get => _stillOpen;
        private set => SetProperty(ref _stillOpen, value, nameof(ShowCountBadge));
    }

    // Driven by the server's own counters alone — never by how many rows the
    // current response happens to carry.
    public bool ShowCountBadge => StatusReceived && FeatureEnabled
        && (MissedToday > 0 || StillOpen > 0);

    public int ResolutionRate
    {
        get => _resolutionRate;
        private set => SetProperty(ref _resolutionRate, value, nameof(ResolutionRateText));
    }

    public string ResolutionRateText =>
        ResolutionRate == ResolutionRateUnavailable ? "—" : $"{ResolutionRate}%";

    public string PortalUrl
    {
        get => _portalUrl;
        private set => SetProperty(ref _portalUrl, value, nameof(HasPortalUrl));
    }

    public bool HasPortalUrl => !string.IsNullOrWhiteSpace(PortalUrl);

    public string ActiveExtension
    {
        get => _activeExtension;
        private set => SetProperty(ref _activeExtension, value, nameof(ActiveExtensionText));
    }

    public string ActiveExtensionText =>
        string.IsNullOrWhiteSpace(ActiveExtension) ? "No extension" : "Ext. " + ActiveExtension;

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public SmcEntry? DetailEntry
    {
        get => _detailEntry;
        private set => SetProperty(ref _detailEntry, value,
            nameof(IsDetailOpen), nameof(CanClaimDetail), nameof(CanCallBackDetail),
            nameof(CanUnclaimDetail), nameof(DetailBlockedReason));
    }

    public bool IsDetailOpen => DetailEntry != null;
    /// <summary>
    /// Claim-only needs an Open entry, while call back needs IsActionable. These are two separate
    /// rules.
    /// </summary>
    public bool CanClaimDetail => IsListEnabled && DetailEntry?.HoldState == SmcHoldState.Open;
    public bool CanCallBackDetail => IsListEnabled && DetailEntry?.IsActionable == true;

    // Only an entry this phone holds, or is waiting to have confirmed, can be
    // released.
    public bool CanUnclaimDetail => DetailEntry is { HoldState: SmcHoldState.HeldByMe or SmcHoldState.AwaitingConfirmation };

    /// <summary>
    /// The first matching reason wins. Connection problems are shown before entry-specific ones.
    /// </summary>
    public string DetailBlockedReason => DetailEntry is not { } e ? "" :
        !IsListEnabled ? ConnectionBannerText :
        e.IsHeldByOther ? "Another agent is already handling this call." :
        !e.IsDialable ? "This caller has no dialable number." :
        e.HoldState switch
        {
            SmcHoldState.AwaitingConfirmation => "Waiting for the server to confirm this call.",
            SmcHoldState.Unknown => "This call is in a state this app does not recognise.",
            _ => ""
        };

    public IEnumerable<CRMDataEntry> DetailCrmRows => _detailCrmRows;
    public bool HasDetailCrm
    {
        get => _hasDetailCrm;
        private set => SetProperty(ref _hasDetailCrm, value);
    }
    public bool IsDetailCrmLoading
    {
        get => _isDetailCrmLoading;
        private set => SetProperty(ref _isDetailCrmLoading, value);
    }
    public string DetailCrmMessage
    {
        get => _detailCrmMessage;
        private set => SetProperty(ref _detailCrmMessage, value);
    }

    public ICommand OpenPortalCommand { get; }
    public ICommand OpenUpsellCommand { get; }
    public ICommand ReleaseCommand { get; }
    public ICommand CloseDetailCommand { get; }
    public ICommand ClaimOnlyCommand { get; }
    public ICommand CallBackCommand { get; }
    public ICommand UnclaimCommand { get; }

    // ------------------------------------------------------------------ sections

    // Section headers are shown once more than one scope is enabled.
    public bool ShowSections => _boards.Values.Count(b => b.Enabled) > 1;

    // One latest view per scope. A snapshot for a scope replaces that scope's
    // rows and nothing else, and never touches another one's statistics.
    private SmcBoard BoardFor(string? key, SmcScope? scope)
    {
        key ??= "";
        if (key.Length == 0)
        {
            // The home scope is the user's own extension and can be listed once.
            // Drop any stale named board left over from before a re-provision.
            foreach (var other in _boards.Keys.Where(k => k.Length > 0).ToList())
                _boards.Remove(other);
        }
        else
        {
            // A named scope and the unnamed home scope never coexist. The first named board drops
            // the home board, and an unnamed key drops every named board. For example, boards {""
            // } followed by a frame for "sales" leaves only {"sales"}.
            _boards.Remove("");
        }

        // The first frame for a key creates its board. SmcBoard starts with Enabled = true, so a
        // list that arrives before any status still shows.
        if (!_boards.TryGetValue(key, out var board))
            _boards[key] = board = new SmcBoard();

        // A frame without a scope keeps the board's earlier scope, so SortKey and the scope sent
        // with claims do not go blank.
        if (scope != null)
            board.Scope = scope;
        return board;
    }

    // ----------------------------------------------------------- incremental result feed

    // A status change is applied the moment the frame arrives.
    private void OnSmcStatus(object? sender, SmcStatusPayload payload)
    {
        RunOnUI(() =>
        {
            var board = BoardFor(payload.Scope?.Key, payload.Scope);
            board.Enabled = payload.Enabled;
            // Disabling only clears this board. The other boards keep their rows, and
            // FeatureEnabled below stays true while any board is enabled.
            if (!payload.Enabled)
            {
                // A disabled scope's stale rows go with its access to them.
                board.Entries.Clear();
                board.Stats = null;
            }

            StatusReceived = true;
            // The gate is "any scope enabled". It is never inferred from rows or stats, so an
            // enabled scope with zero rows still shows the empty state.
            FeatureEnabled = _boards.Values.Any(b => b.Enabled);
            UpsellUrl = string.IsNullOrWhiteSpace(payload.LearnMoreUrl) ? SmcLearnMoreUrl : payload.LearnMoreUrl;
            // The upsell follows the latest frame's own reason. A disabled frame for one scope can
            // show it even while another scope keeps the list enabled.
            ShowUpsell = !payload.Enabled && payload.Reason == "no_license";
            if (FeatureEnabled)
            {
                StatusMessage = "";
            }
            else
            {
                // Only the all-disabled case resets the counters and closes the detail pane.
                // Partial disabling goes through ApplyBoards, which sums the remaining boards.
                DisabledMessage = MessageForReason(payload.Reason);

                // A disabled extension keeps no rows — and must not keep the
                // numbers of the list it no longer has either.
                MissedToday = 0;
                StillOpen = 0;
                ResolutionRate = 0;
                CloseDetail();
            }

            // This runs on every status frame, even an enabled one, so rows hidden by an earlier
            // disable come back as soon as their scope's list returns.
            ApplyBoards(logStatsKept: false);
            OnPropertyChanged(nameof(ShowEmptyState));
            OnPropertyChanged(nameof(ConnectionBannerText));
        });
    }

    // One scope's latest list only. "has_stats":false means this scope's
    // numbers did not change since the last announce — the board of another
    // scope may have changed, so the Home card is always refreshed to the sum.
    private void OnSmcList(object? sender, SmcListPayload payload)
    {
        RunOnUI(() =>
        {
            var board = BoardFor(payload.Scope?.Key, payload.Scope);
            // The list replaces the board's rows outright. The server's snapshot is complete for
            // that scope, and a row it leaves out disappears.
            board.Entries = payload.Entries;
            // Stats are replaced only when the frame says it carries them. Otherwise the previous
            // numbers stay, and ApplyBoards logs that they were kept.
            if (payload.HasStats)
                board.Stats = payload.Stats;
            // An empty portal_url leaves the previous URL in place rather than clearing it.
            if (!string.IsNullOrWhiteSpace(payload.PortalUrl))
                board.PortalUrl = payload.PortalUrl;

            ApplyBoards(logStatsKept: !payload.HasStats);
        });
    }

    // Recomputes the one flat `Entries` collection, the Home card and the
    // single-panel PortalUrl from the boards. A single remaining board keeps
    // the original UI exactly; more than one turns on the section rendering.
    private void ApplyBoards(bool logStatsKept)
    {
        // Disabled boards are filtered out here, so their rows and stats drop out of the flat list
        // and the sums even though the board itself is kept for ShowSections and FeatureEnabled.
        var boards = _boards.Values
            .Where(b => b.Enabled)
            .OrderBy(b => b.SortKey, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(b => b.Scope?.Key ?? "", StringComparer.Ordinal)
            .ToList();

        var rows = new List<SmcEntry>();
        foreach (var board in boards)
        {
            // Each row carries its own section's open count and portal URL, because one flat
            // collection is grouped by SectionKey instead of holding a collection per section.
            var sectionOpen = board.Stats?.StillOpen ?? 0;
            foreach (var entry in board.Entries)
            {
                // These writes land on the incoming objects. SyncEntries then copies them onto any
                // existing row through UpdateFrom.
                entry.Scope = board.Scope;
                entry.SectionOpenCount = sectionOpen;
                entry.SectionPortalUrl = board.PortalUrl;
                rows.Add(entry);
            }
        }
        SyncEntries(rows);

        var stats = boards.Where(b => b.Stats != null).Select(b => b.Stats!).ToList();
        // With no board reporting stats, the card keeps its last numbers rather than dropping to
        // zero. OnSmcStatus and OnDeprovisionCompleted zero them where that is required.
        if (stats.Count > 0)
        {
            MissedToday = stats.Sum(s => s.MissedToday);
            StillOpen = stats.Sum(s => s.StillOpen);
            // A percentage cannot be summed across scopes. Two boards with 80% and 50% show "—"
            // (ResolutionRateUnavailable, -1), never 130% or an average.
            ResolutionRate = stats.Count == 1 ? stats[0].ResolutionRate : ResolutionRateUnavailable;
        }

        // The single-panel portal link only makes sense for one board. With several boards, each
        // section uses SectionPortalUrl instead.
        PortalUrl = boards.Count == 1 ? boards[0].PortalUrl ?? "" : "";

        OnPropertyChanged(nameof(ShowSections));
        RefreshActiveExtension();
        RefreshDetailFromEntries();

        if (logStatsKept)
            _log.Info($"[SMC] list applied: {Entries.Count} row(s) shown, stats kept at " +
                $"missed_today={MissedToday} still_open={StillOpen} resolution_rate={ResolutionRateText}");
        else if (boards.Count > 1)
            _log.Info($"[SMC] {boards.Count} windows applied ({string.Join(" + ", boards.Select(b => b.SortKey))}): " +
                $"{Entries.Count} row(s), missed_today={MissedToday} still_open={StillOpen}");
    }

    // Updates rows in place so an agent reading one does not have it rebuilt
    // under them by every incoming event.
    private void SyncEntries(List<SmcEntry> incoming)
    {
        // After step i, positions 0..i hold exactly incoming[0..i]. Rows that are no longer sent
        // are pushed toward the end, and the loop after this one trims them off.
        for (var i = 0; i < incoming.Count; i++)
        {
            var item = incoming[i];
            // This scans the whole list on each item, so a sync costs O(n²). Ids are expected to
            // be unique across all boards.
            var existing = IndexOfEntry(item.Id);
            if (existing < 0)
            {
                Entries.Insert(i, item);
            }
            else
            {
                // The existing object is updated and kept, so a bound or selected row, and
                // DetailEntry, stays the same instance.
                Entries[existing].UpdateFrom(item);
                if (existing != i)
                    Entries.Move(existing, i);
            }
        }

        // Everything past incoming.Count is what the server stopped listing. With an empty
        // snapshot, this removes every row.
        while (Entries.Count > incoming.Count)
            Entries.RemoveAt(Entries.Count - 1);

        ResolveCallerNames();

        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ConnectionBannerText));
    }

    // Resolves a caller's name in this order:
    //
    //   1. The contacts service.
    //   2. The call history.
    //   3. The cached CRM callerId lookup.
    //
    // Any row still without a name is then looked up in the CRM in the
    // background.
    private void ResolveCallerNames()
    {
        // The optional services are resolved lazily and cached in the fields. A null result is
        // resolved again next time.
        var contacts = _contacts ??= App.GetService<ContactsService>();
        var appState = _appState ??= App.GetService<AppStateService>();

        var historyNames = new Dictionary<string, string>();
        try
        {
            // Only the first name found per normalised number is kept. A display name that is just
            // the number itself is skipped so it never passes for a name.
            foreach (var entry in _settings.CallHistory)
            {
                var name = entry.DisplayName?.Trim();
                if (string.IsNullOrEmpty(name) || CallHistoryEntry.IsSamePhoneNumber(name, entry.RemoteAddress))
                    continue;
                var historyKey = AppStateService.NormalizePhoneKey(entry.RemoteAddress);
                if (!string.IsNullOrEmpty(historyKey) && !historyNames.ContainsKey(historyKey))
                    historyNames[historyKey] = name;
            }
        }
        catch (Exception ex)
        {
            _log.Error("[SMC] history name index failed", ex);
        }

        foreach (var entry in Entries)
        {
            // DialNumber is preferred over CallerNumber, the same choice the CRM lookups make, so
            // all sources key on one number.
            var number = string.IsNullOrWhiteSpace(entry.DialNumber) ? entry.CallerNumber : entry.DialNumber;
            if (string.IsNullOrWhiteSpace(number))
            {
                entry.ContactName = null;
                continue;
            }

            string? name = null;
            try
            {
                name = contacts?.LookupContact(number)?.DisplayName;
            }
            catch (Exception ex)
            {
                _log.Error($"[SMC] contact lookup failed for entry {entry.Id}", ex);
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                var key = AppStateService.NormalizePhoneKey(number);
                if (!string.IsNullOrEmpty(key) && historyNames.TryGetValue(key, out var historyName))
                    name = historyName;
            }

            if (string.IsNullOrWhiteSpace(name))
                name = appState?.CrmDisplayName(number);
            // The name is reset on every sync, so a name removed from all sources disappears
            // instead of sticking.
            entry.ContactName = string.IsNullOrWhiteSpace(name) ? null : name;
        }

        // This is not awaited. Names from the CRM arrive later through RunOnUI.
        _ = EnsureCrmNamesAsync();
    }

    // Fills the name in once the CRM has answered. Each number is asked once
    // per session.
    private async Task EnsureCrmNamesAsync()
    {
        var appState = _appState ??= App.GetService<AppStateService>();
        if (appState == null) return;
        if (!_settings.CallPopupSettings.ShowIntegrationData) return;

        var pending = Entries.Where(e => string.IsNullOrWhiteSpace(e.ContactName))
            .Select(e => (entry: e, number: string.IsNullOrWhiteSpace(e.DialNumber) ? e.CallerNumber : e.DialNumber))
            .Where(x => !string.IsNullOrWhiteSpace(x.number))
            .ToList();

        foreach (var (entry, number) in pending)
        {
            var phoneKey = AppStateService.NormalizePhoneKey(number);
            // _smcCrmAsked is never cleared, so a number whose lookup failed or found nothing is
            // not asked again in this screen's lifetime.
            if (string.IsNullOrEmpty(phoneKey) || !_smcCrmAsked.Add(phoneKey)) continue;
            try
            {
                await appState.EnsureCRMLookupAsync(phoneKey, number);
                var name = appState.CrmDisplayName(number);
                if (string.IsNullOrWhiteSpace(name)) continue;

                RunOnUI(() =>
                {
                    // The check runs again on the UI thread, because a sync in between may already
                    // have named the entry from another source.
                    if (string.IsNullOrWhiteSpace(entry.ContactName))
                        entry.ContactName = name;
                });
                _log.Info($"[SMC] Caller name for entry {entry.Id} taken from the CRM: {name}");
            }
            catch (Exception ex)
            {
                _log.Error($"[SMC] CRM name lookup failed for entry {entry.Id}", ex);
            }
        }
    }

    private int IndexOfEntry(int id)
    {
        for (var i = 0; i < Entries.Count; i++)
            if (Entries[i].Id == id)
                return i;
        return -1;
    }

    // ------------------------------------------------------------- connection

    private void OnWsStatusChanged(object? sender, ProvisioningWSStatus status)
        => RunOnUI(() =>
        {
            RefreshConnectionState();
            RefreshActiveExtension();
        });

    // CurrentConfig comes and goes around provisioning and deprovisioning.
    private void OnProvisioningPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ProvisioningService.CurrentConfig))
            return;
        RunOnUI(() =>
        {
            RefreshConnectionState();
            RefreshActiveExtension();
        });
    }

    private void RefreshConnectionState()
    {
        var hasSession = _provisioning.HasProvisioningSession;
        IsNotProvisioned = !hasSession;
        IsOffline = hasSession && _provisioning.WsStatus != ProvisioningWSStatus.Connected;

        if (IsNotProvisioned)
        {
            _log.Info("[SMC] No provisioning session — SMC unavailable until the phone is linked to a PBX");
            return;
        }

        if (IsOffline)
            _log.Warning("[SMC] Provisioning WS down — list may be stale and is locked");
    }

    // An extension can be revoked while the phone stays provisioned. Without
    // this the board would keep its rows of an extension the phone no longer
    // owns.
    private void OnSessionRevoked(object? sender, EventArgs e) => RunOnUI(() =>
    {
        CloseDetail();
        // Every board is dropped, but StatusReceived and FeatureEnabled are kept. The screen shows
        // an enabled, empty list until the server sends each scope again.
        _boards.Clear();
        ApplyBoards(logStatsKept: false);
        RefreshActiveExtension();
        _log.Info("[SMC] An extension was revoked — sections cleared until the server re-sends them");
    });

    private void OnDeprovisionCompleted(object? sender, EventArgs e) => RunOnUI(() =>
    {
        CloseDetail();
        // Unlike a revoke, deprovisioning resets to "waiting", because the next session's
        // entitlement has not been answered yet.
        StatusReceived = false;
        FeatureEnabled = false;
        ShowUpsell = false;
        DisabledMessage = "Waiting for the server…";
        _boards.Clear();
        // Entries is cleared directly as well, since ApplyBoards is not called here to resync it.
        Entries.Clear();

        // The numbers of the deprovisioned extension must not survive into the
        // next session and read as that account's statistics.
        MissedToday = 0;
        StillOpen = 0;
        ResolutionRate = 0;
        PortalUrl = "";
        RefreshConnectionState();
        RefreshActiveExtension();
        _log.Info("[SMC] Deprovisioned — cleared the list, the statistics and the entitlement answer");
    });

    private void RefreshActiveExtension()
    {
        var config = _provisioning.CurrentConfig;
        // The most recently provisioned active session wins. All sessions are the fallback, so an
        // extension still shows while none is marked active.
        var session = config?.ActiveSessions.OrderByDescending(s => s.ProvisionedAt).FirstOrDefault()
                      ?? config?.Sessions.OrderByDescending(s => s.ProvisionedAt).FirstOrDefault();
        ActiveExtension = session?.SipExtension ?? "";
    }

    // Machine strings from the server are mapped to wording here rather than
    // shown raw.
    private static string MessageForReason(string? reason) => reason switch
    {
        "no_license" => "See every missed and abandoned call for your whole company, and call people back before they call a competitor. One tap claims a call so two colleagues never ring the same person, and it closes itself once the call is returned.",
        "not_active" => "Your Smart Missed Calls subscription is not active.",
        "suspended" => "Smart Missed Calls is suspended for this account.",
        "billing_blocked" => "Smart Missed Calls is blocked because of an outstanding invoice.",
        "no_client" => "This extension is not linked to a client account.",
        _ => "Smart Missed Calls is not available for this account.",
    };

    // ------------------------------------------------------------- actions

    public void ActivateEntry(SmcEntry? entry)
    {
        if (entry is null || !FeatureEnabled)
            return;

        if (!IsListEnabled)
        {
            StatusMessage = ConnectionBannerText;
            _log.Warning($"[SMC] Activate blocked for entry {entry.Id} — notProvisioned={IsNotProvisioned} offline={IsOffline}");
            return;
        }

        // There is no fallback to the internal extension: the phone must not
        // ring a number of its own when the caller has no number.
        if (!entry.IsDialable)
        {
            StatusMessage = "This caller has no dialable number.";
            _log.Warning($"[SMC] Entry {entry.Id} has no dial_number (caller_number='{entry.CallerNumber}') — not dialling");
            return;
        }

        if (!entry.IsActionable)
        {
            StatusMessage = entry.IsHeldByOther
                ? "Another agent is already handling this call."
                : entry.StateText;
            _log.Warning($"[SMC] Activate blocked for entry {entry.Id} — hold state '{entry.HoldState}' is not actionable");
            return;
        }

        // This blocks a second activation while the first claim is in flight or its call is placed.
        lock (_pendingLock)
        {
            if (_pending?.EntryId == entry.Id || !_claimsInFlight.Add(entry.Id))
            {
                _log.Warning($"[SMC] Ignoring repeat activation of entry {entry.Id} — a callback is already in progress");
                return;
            }
        }

        // The claim goes out before any call attempt, so the server can
        // attribute the resulting call to the entry.
        _ = ClaimAndDialAsync(entry);
    }

    // Dials only if the claim was actually sent, and surfaces the failure
    // rather than swallowing it.
    private async Task ClaimAndDialAsync(SmcEntry entry)
    {
        bool sent;
        try
        {
            // false means the socket could not take the message. An exception means the send
            // itself failed. Both stop before dialling.
            sent = await _provisioning.SendSmcClaimAsync(entry.Id, entry.Scope);
        }
        catch (Exception ex)
        {
            _log.Error($"[SMC] Claim failed for entry {entry.Id}", ex);
            lock (_pendingLock) _claimsInFlight.Remove(entry.Id);
            RunOnUI(() => StatusMessage = "Could not claim this call.");
            return;
        }

        if (!sent)
        {
            lock (_pendingLock) _claimsInFlight.Remove(entry.Id);
            _log.Warning($"[SMC] Claim for entry {entry.Id} could not be sent — not dialling");
            RunOnUI(() => StatusMessage = "Could not claim this call — not connected.");
            return;
        }

        // The dial does not wait for the server's confirmation; the timeout
        // only warns when it never comes.
        StartClaimConfirmTimeout(entry);

        // The dial is marshalled back because MakeCall, StatusMessage and _pending are driven from
        // the UI thread.
        RunOnUI(() =>
        {
            DialEntry(entry);
            lock (_pendingLock) _claimsInFlight.Remove(entry.Id);
        });
    }

    // Warns the agent when the entry is still not held by this phone once the
    // deadline has passed.
    private void StartClaimConfirmTimeout(SmcEntry entry)
    {
        CancellationTokenSource cts;
        CancellationToken token;
        // A new claim on the same entry cancels the earlier timer, so at most one warning is
        // pending per entry.
        lock (_claimTimeouts)
        {
            if (_claimTimeouts.Remove(entry.Id, out var previous))
                previous.Cancel();
            cts = new CancellationTokenSource();
            _claimTimeouts[entry.Id] = cts;
            token = cts.Token;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // Cancellation comes from ManualRelease, a repeat claim or Dispose. In each case
                // the delay ends with no warning.
                await Task.Delay(ClaimConfirmTimeoutMs, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            RunOnUI(() =>
            {
                var current = Entries.FirstOrDefault(e => e.Id == entry.Id);
                // The entry is looked up again by id because the captured object may no longer be
                // listed. Once it is gone or confirmed, the warning is dropped.
                if (current == null || current.IsHeldByMe)
                    return;
                // The timer is removed only when it fires and warns. A confirmed claim leaves its
                // source in the dictionary until release or dispose.
                lock (_claimTimeouts) _claimTimeouts.Remove(entry.Id);
                _log.Warning($"[SMC] Claim for entry {entry.Id} not confirmed within {ClaimConfirmTimeoutMs} ms");
                StatusMessage = "Claim not confirmed by the server — check with your colleagues before calling again.";
            });
        });
    }

    // Dials the entry's dial number, never the internal extension.
    private void DialEntry(SmcEntry entry)
    {
        // DialNumber is checked again because a broadcast between the claim and this dispatch can
        // have updated the row through UpdateFrom.
        var target = entry.DialNumber;
        if (string.IsNullOrWhiteSpace(target))
            return;

        try
        {
            // The claimant's own extension (the active provisioning session's
            // SIP account) places the call; null falls back to the default
            // account.
            var account = ResolveActiveAccount();
            var call = _sip.MakeCall(target, account, CallSupervisionMode.None, null);
            _log.Info($"[SMC] Dialling entry {entry.Id}: dial_number='{target}' " +
                $"(display caller_number='{entry.CallerNumber}') as ext '{ActiveExtension}' " + $"account='{account?.Username ?? "(default)"}' callId={call.Id}");

            // _pending is set only after MakeCall returns a call id. A throw leaves no pending
            // callback, while the claim stays sent.
            lock (_pendingLock)
                _pending = new PendingCallback
                {
                    EntryId = entry.Id, CallId = call.Id, Scope = entry.Scope,
                };

            StatusMessage = "";
        }
        catch (Exception ex)
        {
            _log.Error($"[SMC] Dial failed for entry {entry.Id} (dial_number='{target}')", ex);
            StatusMessage = "Call failed: " + ex.Message;
        }
    }

    private SIPAccount? ResolveActiveAccount()
    {
        var session = _provisioning.CurrentConfig?
                          .ActiveSessions.OrderByDescending(s => s.ProvisionedAt).FirstOrDefault()
                      ?? _provisioning.CurrentConfig?
                          .Sessions.OrderByDescending(s => s.ProvisionedAt).FirstOrDefault();

        // An account id that no longer matches any configured account returns null, so the call is
        // placed on the default account.
        if (session?.ProvisionedAccountId is { } accountId)
            return _settings.Accounts.FirstOrDefault(a => a.Id == accountId);

        return null;
    }

    // --- detail and manual re-claim --------------------------------------

    // Opens the detail pane for a row. The CRM lookup is advisory and the pane
    // opens without waiting for it.
    public void OpenDetail(SmcEntry? entry)
    {
        if (entry is null || !FeatureEnabled) return;
        // Reopening the same row does nothing, so an open pane does not lose its CRM rows or start
        // a second lookup.
        if (ReferenceEquals(DetailEntry, entry)) return;

        DetailEntry = entry;
        // The list is replaced, not cleared, because the old instance may still be bound. Raising
        // DetailCrmRows makes bindings read the new one.
        _detailCrmRows = new List<CRMDataEntry>();
        HasDetailCrm = false;
        DetailCrmMessage = "";
        IsDetailCrmLoading = false;
        OnPropertyChanged(nameof(DetailCrmRows));

        _log.Info($"[SMC] Detail opened for entry {entry.Id} (hold={entry.HoldState}, dialable={entry.IsDialable})");
        LoadDetailCrm(entry);
    }

    public void CloseDetail()
    {
        if (DetailEntry is null) return;
        DetailEntry = null;
        _detailCrmRows = new List<CRMDataEntry>();
        HasDetailCrm = false;
        DetailCrmMessage = "";
        IsDetailCrmLoading = false;
        OnPropertyChanged(nameof(DetailCrmRows));
    }

    // A broadcast may replace the entry the detail pane shows — or make it stop
    // existing, which the server signals by simply leaving it out of the next
    // snapshot. In that case the pane closes.
    private void RefreshDetailFromEntries()
    {
        var open = DetailEntry;
        if (open is null) return;

        // Matching is by id, not by reference. A row that moved to another section or position
        // keeps its open pane.
        var fresh = Entries.FirstOrDefault(e => e.Id == open.Id);
        if (fresh is null)
        {
            _log.Info($"[SMC] Detail for entry {open.Id} closed — the server no longer lists it");
            CloseDetail();
            return;
        }

        // Re-point at the freshest instance, because a selected row is never
        // replaced (UpdateFrom keeps the object), so this assignment is a no-op
        // in practice — but it guards against a detail opened on a stale copy.
        if (!ReferenceEquals(fresh, open))
        {
            DetailEntry = fresh;
            return;
        }

        // Same object, new state: re-evaluate what the pane offers.
        OnPropertyChanged(nameof(CanClaimDetail));
        OnPropertyChanged(nameof(CanCallBackDetail));
        OnPropertyChanged(nameof(CanUnclaimDetail));
        OnPropertyChanged(nameof(DetailBlockedReason));
    }

    private void ClaimFromDetail()
    {
        var entry = DetailEntry;
        if (entry is null || !CanClaimDetail)
        {
            return;
        }

        _log.Info($"[SMC] Claim-only requested for entry {entry.Id}");
        _ = ClaimOnlyAsync(entry);
    }

    // Claims without dialling, over the same WebSocket message.
    private async Task ClaimOnlyAsync(SmcEntry entry)
    {
        try
        {
            // The result is not checked here. A send that returns false still starts the
            // confirmation timer, which then warns after ClaimConfirmTimeoutMs.
            await _provisioning.SendSmcClaimAsync(entry.Id, entry.Scope);
        }
        catch (Exception ex)
        {
            _log.Error($"[SMC] Claim failed for entry {entry.Id}", ex);
            RunOnUI(() => StatusMessage = "Could not claim this call.");
            return;
        }

        StartClaimConfirmTimeout(entry);
    }

    // Closes the pane and goes through the same claim-then-dial path as a row.
    private void CallBackFromDetail()
    {
        var entry = DetailEntry;
        if (entry is null || !CanCallBackDetail) return;
        // The pane is closed before activating, so the detail view does not stay open over the
        // call.
        CloseDetail();
        ActivateEntry(entry);
    }

    // --- CRM display ------------------------------------------------------
    //
    // Nothing here alters a call flow or the server contract. Every failure is
    // logged and leaves the section empty; the existing SMC rows never depend
    // on this.
    private void LoadDetailCrm(SmcEntry entry)
    {
        // The toggle is the user's opt-out for integration data on the call
        // popup; it is respected here as well.
        if (!_settings.CallPopupSettings.ShowIntegrationData)
            return;

        var number = string.IsNullOrWhiteSpace(entry.DialNumber) ? entry.CallerNumber : entry.DialNumber;
        if (string.IsNullOrWhiteSpace(number)) return;

        var appState = _appState ??= App.GetService<AppStateService>();
        if (appState == null) return;

        var phoneKey = AppStateService.NormalizePhoneKey(number);
        // The cache is read with the raw number, while a lookup is keyed by the normalised
        // phoneKey.
        var cached = appState.GetCachedCRMData(number);
        if (cached != null)
        {
            _log.Info($"[SMC] CRM for entry {entry.Id}: cache hit ({cached.Count} source(s)) — no lookup");
            ApplyDetailCrm(entry.Id, cached);
            return;
        }

        var integration = _integration ??= App.GetService<IntegrationService>();
        // With no active integration, nothing can answer, so the pane shows nothing rather than a
        // "no record" message.
        if (integration == null || integration.ActiveIntegrations.Count == 0)
        {
            DetailCrmMessage = "";
            return;
        }

        IsDetailCrmLoading = true;
        // Fire and discard: this must never block the UI or the call flow, and
        // the open pane keeps working.
        _ = LookupDetailCrmAsync(entry.Id, phoneKey, number);
    }

    private async Task LookupDetailCrmAsync(int entryId, string phoneKey, string rawPhone)
    {
        try
        {
            // _appState was set in LoadDetailCrm before this task started. A failed lookup still
            // falls through so the loading flag is cleared.
            await _appState!.EnsureCRMLookupAsync(phoneKey, rawPhone);
        }
        catch (Exception ex)
        {
            _log.Error($"[SMC] CRM lookup failed for entry {entryId}", ex);
        }

        RunOnUI(() =>
        {
            // Loading is cleared even when the pane has moved on to another entry. That entry's
            // own lookup, if any, sets it again.
            IsDetailCrmLoading = false;

            var current = DetailEntry;
            // A result for an entry the pane no longer shows is dropped.
            if (current is null || current.Id != entryId) return;

            var rows = _appState?.GetCachedCRMData(rawPhone);
            if (rows is { Count: > 0 })
            {
                ApplyDetailCrm(entryId, rows);
                return;
            }

            DetailCrmMessage = "No CRM record for this number.";
        });
    }

    private void ApplyDetailCrm(int entryId, Dictionary<string, IntegrationData> data)
    {
        // The entry can have scrolled away and been replaced while the lookup
        // ran; showing another row's record there would be worse than nothing.
        if (DetailEntry?.Id != entryId)
            return;

        _detailCrmRows = BuildCrmRows(data);
        HasDetailCrm = _detailCrmRows.Count > 0;
        DetailCrmMessage = HasDetailCrm ? "" : "No CRM record for this number.";
        OnPropertyChanged(nameof(DetailCrmRows));
    }

    private static List<CRMDataEntry> BuildCrmRows(Dictionary<string, IntegrationData> data)
        => CRMDataEntry.BuildRows(data);

    // Follows the call placed for the pending callback until it ends.
    private void OnCallStateChanged(ActiveCall call)
    {
        PendingCallback pending;
        lock (_pendingLock)
        {
            // The state switch runs inside the lock so that a Released arriving on another thread
            // cannot clear _pending between the id check and the Progressed update.
            pending = _pending!;
            if (pending == null || call.Id != pending.CallId)
                return;

            switch (call.State)
            {
                case CallState.OutgoingRinging:
                case CallState.OutgoingEarlyMedia:
                case CallState.Connected:
                    pending.Progressed = true;
                    return;
                // Released and Rejected are the only states that end the callback. Any state not
                // listed falls through to default and leaves _pending unchanged.
                case CallState.Released:
                case CallState.Rejected:
                    _pending = null;
                    break;
                default:
                    return;
            }
        }

        // Progressed is read after the lock is left, which works because _pending has already been
        // cleared and no other thread reaches this object again.
        if (pending.Progressed)
        {
            // The callback progressed and ended. The hold did its job — give
            // the entry back instead of leaving it held by the agent.
            _log.Info($"[SMC] Callback for entry {pending.EntryId} ended after progressing — releasing");
            // The release is sent once, only for a call that reached at least ringing, and it
            // is tagged "callback" so the server can tell it from a manual release.
            _ = _provisioning.SendSmcReleaseAsync(pending.EntryId, pending.Scope, "callback");
            return;
        }

        // Never got past dialling. The hold is kept so a colleague does not
        // pick the entry up while the agent is still on it.
        _log.Info($"[SMC] Callback for entry {pending.EntryId} failed before ringing — hold kept");
        // A call that ended without any outgoing state leaves the claim held, so the agent can
        // retry without a colleague taking the entry in the meantime.
        RunOnUI(() =>
            StatusMessage = "Call did not go through — the entry is still claimed by you.");
    }

    // Manual release, for intended cases only: the agent decided the call is
    // not coming back. Not the normal completion path.
    private void UnclaimFromDetail()
    {
        var entry = DetailEntry;
        // IsListEnabled is checked again because the command can run after the connection dropped
        // but before CanExecute was re-queried.
        if (entry is null || !CanUnclaimDetail || !IsListEnabled)
            return;

        ManualRelease(entry);
        StatusMessage = "Released — the call is available to your colleagues again.";
    }

    private void ManualRelease(SmcEntry? entry)
    {
        if (entry is null)
            return;

        lock (_pendingLock)
        {
            // A manual release forgets the pending callback, so the call's end does not send a
            // second "callback" release.
            if (_pending?.EntryId == entry.Id)
                _pending = null;
        }

        lock (_claimTimeouts)
        {
            if (_claimTimeouts.Remove(entry.Id, out var cts))
                cts.Cancel();
        }

        _log.Info($"[SMC] Manual release of entry {entry.Id}");
        _ = _provisioning.SendSmcReleaseAsync(entry.Id, entry.Scope, "manual");
        StatusMessage = "";
    }

    // --- external links ---------------------------------------------------
    //
    // Process.Start with UseShellExecute opens whatever scheme the string
    // names, so a URL from the announces channel is validated here rather
    // than trusted.

    private void OpenUpsell()
    {
        // Only absolute http and https are opened. Anything else is logged and ignored.
        if (!Uri.TryCreate(UpsellUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            _log.Warning("[SMC] Refusing to open learn-more URL with unsupported scheme: " + UpsellUrl);
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            _log.Info("[SMC] Opened learn-more page: " + uri.AbsoluteUri);
        }
        catch (Exception ex)
        {
            _log.Error("[SMC] Could not open the learn-more URL", ex);
            StatusMessage = "Could not open the page in your browser.";
        }
    }

    private void OpenPortal()
    {
        if (!HasPortalUrl)
            return;

        if (!Uri.TryCreate(PortalUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            _log.Warning("[SMC] Refusing to open portal_url with unsupported scheme: " + PortalUrl);
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            _log.Info("[SMC] Opened portal: " + uri.AbsoluteUri);
        }
        catch (Exception ex)
        {
            _log.Error("[SMC] Could not open the portal URL", ex);
            StatusMessage = "Could not open the portal in your browser.";
        }
    }

    private void RunOnUI(Action action)
    {
        // Work already on the UI thread runs inline. Otherwise it is queued without waiting, so
        // callers must not rely on it having run.
        if (_dispatcher.CheckAccess())
            action();
        else
            _dispatcher.BeginInvoke(action);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        // Unsubscribing stops the long-lived services from holding this view model and calling
        // into it after disposal.
        _provisioning.SmcStatusReceived -= OnSmcStatus;
        _provisioning.SmcListReceived -= OnSmcList;
        _provisioning.DeprovisionCompleted -= OnDeprovisionCompleted;
        _provisioning.SessionRevoked -= OnSessionRevoked;
        _provisioning.WsStatusChanged -= OnWsStatusChanged;
        _provisioning.PropertyChanged -= OnProvisioningPropertyChanged;
        _sip.OnCallStateChanged -= OnCallStateChanged;

        lock (_claimTimeouts)
        {
            // Pending timers are cancelled so none of them posts a warning to a disposed screen.
            foreach (var cts in _claimTimeouts.Values)
                cts.Cancel();
            _claimTimeouts.Clear();
        }

        GC.SuppressFinalize(this);
    }

    // Properties whose value depends on IsListEnabled, which in turn depends on
    // two other flags. Raised together so no binding is left reading a stale
    // combination during an offline/online transition.
    private static readonly string[] ConnectionDependents =
    {
        nameof(IsListEnabled),
        nameof(ShowConnectionBanner),
        nameof(ConnectionBannerText),
        nameof(ShowOfflineBanner),
        nameof(WaitingTitle),
        nameof(WaitingDetail),
        nameof(CanClaimDetail),
        nameof(CanCallBackDetail),
        nameof(CanUnclaimDetail),
        nameof(DetailBlockedReason),
    };

    private sealed class PendingCallback
    {
        public string CallId { get; init; } = "";
        public int EntryId { get; init; }
        public bool Progressed { get; set; }
        public SmcScope? Scope { get; init; }
    }

    private sealed class SmcBoard
    {
        public SmcScope? Scope;
        public List<SmcEntry> Entries = new();
        /// <summary>
        /// A board starts enabled so that a list arriving before its status frame is shown.
        /// </summary>
        public bool Enabled = true;
        public SmcStats? Stats;
        public string? PortalUrl;
        /// <summary>
        /// Boards without a scope or display name sort first, with the empty string as their key.
        /// </summary>
        public string SortKey => Scope?.DisplayName ?? "";
    }
}
