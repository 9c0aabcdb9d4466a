/*
 * Builds the subscription page. SubscriptionViewModel reads the service's cached subscription and
 * turns each usage item into a SubscriptionUsageRow that carries display text and colour brushes.
 * A refresh starts from RefreshCommand or EnsureLoaded, awaits FetchSubscriptionAsync, and then
 * calls Sync to rebuild the rows. The service's SubscriptionChanged event also leads to Sync,
 * queued onto the UI dispatcher when it is raised from another thread. UpdateStatus chooses one
 * message from the plan, row, configuration, loading and failure flags, so it runs after any of
 * those flags change.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using NorroLor.Helpers;
using NorroLor.Models;
using NorroLor.Services;

namespace NorroLor.ViewModels;

/// One row of the usage table: a resource with its limit, used and remaining
/// figures, and the brushes that colour them by how much of the quota is used.
public sealed class SubscriptionUsageRow
{
    /// <summary>
    /// Created on first use and cached in statics, so every row shares the same brush instances.
    /// </summary>
    private static Brush? _red, _orange, _green;
    private static Brush? _accent, _primary, _secondary;

    public string Resource { get; }
    public string LimitText { get; }
    public string UsedText { get; }
    public string FreeText { get; }
    public double Percent { get; }
    public bool ShowBar { get; }

    public Brush LimitBrush { get; }
    public Brush UsedBrush { get; }
    public Brush FreeBrush { get; }
    public Brush BarBrush { get; }

    public SubscriptionUsageRow(SMSWapiUsageItem item)
    {
        Resource = TitleCase(item.Name);
        // A limit of zero or below is treated as unlimited: no bar, and the text shows "∞".
        bool unlimited = item.Limit <= 0;
        // With Limit 100 and Used 95 the fraction is 0.95. With Used 120 it is capped at 1, so
        // Percent never goes above 100.
        double fraction = unlimited ? 0 : Math.Min((double)item.Used / item.Limit, 1);
        // Clamped at zero, so an overdrawn quota shows 0 remaining rather than a negative number.
        int remaining = unlimited ? 0 : Math.Max(item.Limit - item.Used, 0);

        LimitText = unlimited ? "∞" : item.Limit.ToString(System.Globalization.CultureInfo.InvariantCulture);
        UsedText = item.Used.ToString(System.Globalization.CultureInfo.InvariantCulture);
        FreeText = unlimited ? "∞" : remaining.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Percent = fraction * 100;
        ShowBar = !unlimited;

        // The limit is information, not a verdict on the account, so it keeps the
        // theme colour even when it is nearly used up.
        LimitBrush = Secondary;

        if (unlimited)
        {
            UsedBrush = Primary;
            FreeBrush = Green;
            BarBrush = Accent;
            return;
        }

        // With fraction 0.8 all three brushes are orange. With 0.95 the used figure and the bar
        // turn red, and free stays orange until remaining reaches 0, which turns it red too.
        UsedBrush = fraction > 0.9 ? Red : fraction > 0.7 ? Orange : Primary;
        FreeBrush = remaining == 0 ? Red : fraction > 0.7 ? Orange : Green;
        BarBrush = fraction > 0.9 ? Red : fraction > 0.7 ? Orange : Accent;
    }

    private static string TitleCase(string? apiKey)
    {
        // ToTitleCase leaves all-capital words unchanged, so the text is lowered first.
        // "DAILY_LIMIT" becomes "Daily Limit", and a null or blank key becomes a dash.
        string text = (apiKey ?? "").Replace('_', ' ').Trim();
        return text.Length == 0
            ? "—"
            : System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(text.ToLowerInvariant());
    }

    private static Brush Red => _red ??= Frozen(Color.FromRgb(255, 59, 48));
    private static Brush Orange => _orange ??= Frozen(Color.FromRgb(255, 149, 0));
    private static Brush Green => _green ??= Frozen(Color.FromRgb(52, 199, 89));
    /// <summary>
    /// Theme brushes are looked up once and then cached. If there is no application, or the
    /// resource is not a Brush, the frozen fallback colour is used.
    /// </summary>
    private static Brush Accent => _accent ??= Themed("AlsatiaPrimaryBrush", Color.FromRgb(0, 122, 255));
    private static Brush Primary => _primary ??= Themed("TextFillColorPrimaryBrush", Colors.White);
    private static Brush Secondary => _secondary ??= Themed("TextFillColorSecondaryBrush", Colors.Gray);

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Frozen brushes are immutable and can be shared across threads and across rows.
        brush.Freeze();
        return brush;
    }

    private static Brush Themed(string key, Color fallback) =>
        Application.Current?.TryFindResource(key) as Brush ?? Frozen(fallback);
}

/// Subscription page — the SMSWapi plan and what is left of each resource.
public sealed class SubscriptionViewModel : ObservableObject
{
    private readonly SMSWapiService? _smsWapi;
    private readonly SettingsService? _settings;
    private readonly LogService? _log;

    private string _planName = "";
    private bool _hasPlan;
    private bool _hasUsageRows;
    private bool _isLoading;
    private bool _showStatus;
    private string _statusMessage = "";
    /// <summary>
    /// Stops overlapping fetches on its own terms, apart from the bindable IsLoading flag.
    /// </summary>
    private bool _refreshing;
    private bool _lastRefreshFailed;
    private DateTime? _lastUpdated;

    public ObservableCollection<SubscriptionUsageRow> UsageRows { get; } = [];

    public SubscriptionViewModel(SMSWapiService? smsWapi, SettingsService? settings, LogService? log)
    {
        _smsWapi = smsWapi;
        _settings = settings;
        _log = log;

        // The command is only offered while no load is in progress.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsLoading);
        if (_smsWapi is not null) _smsWapi.SubscriptionChanged += OnServiceSubscriptionChanged;

        // Shows any subscription the service already holds, without waiting for a fetch.
        Sync();
    }

    public string PlanName
    {
        get => _planName;
        private set => SetProperty(ref _planName, value);
    }

    public bool HasPlan
    {
        get => _hasPlan;
        private set => SetProperty(ref _hasPlan, value);
    }

    public bool HasUsageRows
    {
        get => _hasUsageRows;
        private set => SetProperty(ref _hasUsageRows, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public bool ShowStatus
    {
        get => _showStatus;
        private set => SetProperty(ref _showStatus, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public AsyncRelayCommand RefreshCommand { get; }

    /// Populate once when the tab is selected; later visits reuse the loaded state.
    public void EnsureLoaded()
    {
        // Skips the fetch if a plan is already shown, a load is running, or no API secret is set.
        if (HasPlan || IsLoading || !IsConfigured) return;
        _ = RefreshAsync();
    }

    public bool LastRefreshFailed
    {
        get => _lastRefreshFailed;
        // StaleWarning is derived from this flag, so it is named as a dependent property here.
        private set => SetProperty(ref _lastRefreshFailed, value, new[] { nameof(StaleWarning) });
    }

    /// <summary>
    /// After a failed refresh that followed a good one fetched at 14:05 UTC, this shows that time
    /// in local time. If no fetch has ever succeeded, it shows the plain failure text.
    /// </summary>
    public string StaleWarning => !LastRefreshFailed
        ? ""
        : _lastUpdated is DateTime s
            ? $"Could not refresh — showing the figures from {s.ToLocalTime():HH:mm}."
            : "Could not reach the messaging server.";

    private async Task RefreshAsync()
    {
        // With no service nothing happens, and with a refresh already running the call returns at
        // once.
        if (_smsWapi is null || _refreshing) return;
        _refreshing = true;
        IsLoading = true;
        // Runs before the await so the page can show the loading message.
        UpdateStatus();
        bool ok = false;
        try
        {
            ok = await _smsWapi.FetchSubscriptionAsync();
        }
        catch (Exception ex)
        {
            _log?.Error($"[Subscription] refresh failed: {ex.Message}");
        }
        finally
        {
            _refreshing = false;
            IsLoading = false;
            // If the fetch throws, ok stays false, so a failure is recorded. _lastUpdated only
            // moves forward on success, so the stale warning keeps the time of the last good data.
            LastRefreshFailed = !ok;
            if (ok) _lastUpdated = DateTime.UtcNow;
            Sync();
        }
    }

    private bool IsConfigured => _settings != null && !string.IsNullOrEmpty(_settings.SmsWapiSettings.ApiSecret);

    private void OnServiceSubscriptionChanged()
    {
        // The event may be raised off the UI thread, and the bound collection must be changed on
        // it. With no application dispatcher, Sync runs directly.
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(Sync));
            return;
        }
        Sync();
    }

    private void Sync()
    {
        SMSWapiSubscription? sub = _smsWapi?.Subscription;

        // Rows are rebuilt from scratch on every sync, never patched.
        UsageRows.Clear();
        if (sub is not null)
        {
            // A blank plan name still means a plan came back, so this has to gate
            // on the info, not on a name string.
            PlanName = string.IsNullOrWhiteSpace(sub.Name) ? "Unknown plan" : sub.Name;
            foreach (SMSWapiUsageItem item in sub.Usage) UsageRows.Add(new SubscriptionUsageRow(item));
        }
        else
        {
            PlanName = "";
        }

        // Set after the rows are built so UpdateStatus sees both flags together.
        HasPlan = sub is not null;
        HasUsageRows = UsageRows.Count > 0;
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        // Checks run in order of priority: a full table hides the status, a plan without rows
        // explains why, then a missing secret, then an active load, and last a failure or
        // not-yet-loaded message.
        if (HasPlan && HasUsageRows)
        {
            ShowStatus = false;
            StatusMessage = "";
            return;
        }

        ShowStatus = true;
        if (HasPlan)
        {
            StatusMessage = "This plan does not report any metered resources.";
            return;
        }

        if (!IsConfigured)
        {
            StatusMessage = "Enter your SMSWapi API secret to see your plan and remaining quota.";
            return;
        }

        if (IsLoading)
        {
            StatusMessage = "Loading plan and quota…";
            return;
        }

        // If the last attempt failed, say so rather than claiming we are still loading.
        StatusMessage = LastRefreshFailed
            ? "Could not reach the messaging server. Check the connection, then use Refresh."
            : "Plan and quota are not available yet. Use Refresh to try again.";
    }
}
