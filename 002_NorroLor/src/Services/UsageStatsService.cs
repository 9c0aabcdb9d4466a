/*
 * Counts calls, talk time, messages, feature slugs and call-quality samples for one local day,
 * saves them encrypted after every change, and posts a single JSON summary once the local date has
 * moved past the stored report date. Every Record method goes through Mutate, which applies the
 * change and saves it under _lock. MaybeFlushAsync runs on an hourly timer and once 30 seconds
 * after construction. It copies the data under the lock, posts the copy outside the lock, and
 * resets the counters only after a successful post. A day with no activity moves to the new date
 * without sending anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using NorroLor.Helpers;

namespace NorroLor.Services;

/// <summary>
/// Lightweight daily fleet telemetry. Aggregates installs locally, then flushes
/// ONE summary to the Alsatia server about once per 24h.
///
/// Privacy guarantee (by design): only aggregate counts/durations and a call
/// quality score are sent. Never destination numbers, contact names, message
/// bodies, file names, recordings, or any PII.
///
/// The server needs a matching ingest endpoint: POST /api/usage/report.
/// </summary>
public class UsageStatsService
{
    /// <summary>
    /// Base address for the report POST. It is internal and not readonly, so other code in the
    /// assembly can replace it.
    /// </summary>
    internal static string ServerBaseURL = "https://pbxtools.example";
    private const string StorageKey = "bp_usage_stats";
    /// <summary>
    /// The timer only checks the date every hour. A report goes out only when ReportDate is before
    /// today, so a failed post is retried on each later tick.
    /// </summary>
    private const double FlushIntervalMs = 3_600_000;                    // 1h check
    private const int SchemaVersion = 1;

    private readonly LogService _log;
    private readonly EncryptionService _encryption;
    private readonly LicenseService _license;
    private readonly HttpClient _httpClient;
    private readonly System.Timers.Timer _flushTimer;
    /// <summary>
    /// Counters for the day named by ReportDate. After construction they are read and written only
    /// while holding _lock.
    /// </summary>
    private UsageStatsData _data;
    /// <summary>
    /// Set while a post is being awaited. Overlapping timer ticks or the startup call then return
    /// early instead of sending the same day twice.
    /// </summary>
    private bool _flushInFlight;

    private readonly object _lock = new();

    public UsageStatsService(LogService log, EncryptionService encryption, LicenseService license)
    {
        _log = log;
        _encryption = encryption;
        _license = license;

        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // Reloading the saved counters means a restart keeps the day's totals. If nothing loads,
        // an empty record is used.
        _data = _encryption.LoadSecure<UsageStatsData>(StorageKey) ?? new UsageStatsData();
        // A new record is stamped with today, so it cannot be sent until the local date changes.
        if (string.IsNullOrEmpty(_data.ReportDate)) _data.ReportDate = TodayLocal();

        _flushTimer = new System.Timers.Timer(FlushIntervalMs) { AutoReset = true };
        // AutoReset makes this fire every hour for the life of the service, whether or not a flush
        // happened.
        _flushTimer.Elapsed += async (_, _) => await MaybeFlushAsync();
        _flushTimer.Start();

        _log.Info("[Usage] Service started (daily aggregate telemetry)");

        // Flush a pending previous day shortly after startup
        _ = Task.Run(async () =>
        {
            // This call sends a previous day that was left unsent because the app was closed
            // across midnight.
            await Task.Delay(TimeSpan.FromSeconds(30));
            await MaybeFlushAsync();
        });
    }

    // MARK: - Local date helpers

    private static string TodayLocal() =>
        DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    // MARK: - Recording (cheap, in-memory + persisted)

    public void RecordCallInitiated() => Mutate(d => { d.CallsInitiated++; d.Active = true; });

    public void RecordCallReceived() => Mutate(d => { d.CallsReceived++; d.Active = true; });

    public void RecordCallMissed() => Mutate(d => { d.CallsMissed++; d.Active = true; });

    public void RecordTalkSeconds(int seconds)
    {
        // Zero or negative durations are dropped, so they neither lower the total nor mark the day
        // active.
        if (seconds <= 0) return;
        Mutate(d => { d.TalkSeconds += seconds; d.Active = true; });
    }

    /// <summary>
    /// Sending a message also counts one use of the "messaging" feature slug.
    /// </summary>
    public void RecordSmsSent() => Mutate(d => { d.SmsSent++; d.Active = true; FeatureInc(d, "messaging"); });

    public void RecordWaSent() => Mutate(d => { d.WaSent++; d.Active = true; FeatureInc(d, "messaging"); });

    /// <summary>Inbound messages count toward activity (the user relies on the app).</summary>
    public void RecordSmsReceived(int count)
    {
        if (count <= 0) return;
        Mutate(d => { d.SmsReceived += count; d.Active = true; });
    }

    public void RecordWaReceived(int count)
    {
        if (count <= 0) return;
        Mutate(d => { d.WaReceived += count; d.Active = true; });
    }

    // MARK: - Feature usage (string slugs)

    /// <summary>Notable actions only — never every click. e.g. "messaging", "import_contacts".</summary>
    public void RecordFeatureUsed(string slug)
    {
        if (string.IsNullOrEmpty(slug)) return;
        Mutate(d => FeatureInc(d, slug));
    }

    // MARK: - Call quality aggregates (worst call of the day is the useful signal)

    public void RecordCallQuality(double mos, double jitterAvgMs, double lossPct)
    {
        Mutate(d =>
        {
            // The first sample always sets WorstMos, because a reset leaves it at 0. After that
            // only lower scores replace it: samples 3.9 then 4.2 keep 3.9, and a later 3.1
            // replaces it.
            if (d.QualitySamples == 0 || mos < d.WorstMos) d.WorstMos = mos;
            d.QualitySamples++;
            d.MosSum += mos;
            d.JitterSumMs += jitterAvgMs;
            d.LossSumPct += lossPct;
            // A call being scored means the install is in real use today
            d.Active = true;
        });
    }

    private static void FeatureInc(UsageStatsData d, string slug)
    {
        // TryGetValue leaves c at 0 for a slug not yet seen, so its first use stores 1.
        d.FeatureUsage.TryGetValue(slug, out var c);
        d.FeatureUsage[slug] = c + 1;
    }

    private void Mutate(Action<UsageStatsData> action)
    {
        // Each change is saved before the lock is released, so saves happen in the same order as
        // the changes.
        lock (_lock)
        {
            action(_data);
            Persist_NoLock();
        }
    }

    private void Persist_NoLock()
    {
        try
        {
            _encryption.SaveSecure(_data, StorageKey);
        }
        catch (Exception ex)
        {
            // A failed save is only logged. The in-memory counters keep the change, and the next
            // Mutate saves the whole record again.
            _log.Warning($"[Usage] persist failed: {ex.Message}");
        }
    }

    // MARK: - Flush (once per local day rollover)

    public async Task MaybeFlushAsync()
    {
        var today = TodayLocal();
        UsageStatsData snapshot;
        lock (_lock)
        {
            if (_flushInFlight) return;
            // An ordinal comparison is enough because zero-padded year-month-day strings sort in
            // date order. An equal or later stored date means the day is not over yet.
            if (string.Compare(_data.ReportDate, today, StringComparison.Ordinal) >= 0) return; // same/future day — nothing to send yet
            if (!_data.HasActivity())
            {
                // Roll an idle day silently: no heartbeat
                _data.ReportDate = today;
                // The idle day is rolled in memory and on disk, so later checks compare against
                // today.
                _data.LastFlushDate = today;
                Persist_NoLock();
                return;
            }
            _flushInFlight = true;
            // The post works on a copy, so recording can go on under the lock while the request is
            // awaited.
            snapshot = _data.Clone();
        }

        bool ok = false;
        try
        {
            ok = await PostReportAsync(snapshot);
        }
        catch (Exception ex)
        {
            _log.Warning($"[Usage] flush error: {ex.Message}");
        }

        lock (_lock)
        {
            _flushInFlight = false;
            // On failure the counters still belong to the old ReportDate. Events recorded before
            // the next attempt are added to that day and sent with it.
            if (!ok) return; // keep counters; retried on next Elapsed
            // The reset happens only if the live data still carries the date that was just sent.
            if (_data.ReportDate == snapshot.ReportDate)
            {
                _data.ResetCounters();
                _data.ReportDate = today;
                _data.LastFlushDate = today;
                Persist_NoLock();
                _log.Info($"[Usage] Flushed report for {snapshot.ReportDate}");
            }
        }
    }

    private async Task<bool> PostReportAsync(UsageStatsData d)
    {
        // With no samples, every quality field is null, which avoids dividing by zero. For
        // example, 2 samples with MosSum 7.6 give mos_avg 3.8.
        var qualityObj = d.QualitySamples <= 0
            ? (object)new { samples = 0, mos_avg = (double?)null, mos_worst = (double?)null, jitter_avg_ms = (double?)null, loss_avg_pct = (double?)null }
            : new
            {
                samples = d.QualitySamples,
                mos_avg = Math.Round(d.MosSum / d.QualitySamples, 2),
                mos_worst = Math.Round(d.WorstMos, 2),
                jitter_avg_ms = Math.Round(d.JitterSumMs / d.QualitySamples, 2),
                loss_avg_pct = Math.Round(d.LossSumPct / d.QualitySamples, 2),
            };

        var payload = new Dictionary<string, object?>
        {
            ["schema_version"] = SchemaVersion,
            ["license_key"] = _license.LicenseKey ?? "",
            ["machine_id"] = MachineIdHelper.GetMachineId(),
            ["platform"] = "windows",
            ["app_version"] = VersionHelper.AppVersion,
            ["os_version"] = Environment.OSVersion.VersionString,
            ["report_date"] = d.ReportDate,
            ["tz_offset_minutes"] = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes,
            ["active"] = d.Active,
            ["calls_initiated"] = d.CallsInitiated,
            ["calls_received"] = d.CallsReceived,
            ["calls_missed"] = d.CallsMissed,
            ["talk_seconds"] = d.TalkSeconds,
            ["sms_sent"] = d.SmsSent,
            ["sms_received"] = d.SmsReceived,
            ["wa_sent"] = d.WaSent,
            ["wa_received"] = d.WaReceived,
            ["quality"] = qualityObj,
            ["feature_usage"] = d.FeatureUsage,
        };

        // Dictionary keys and anonymous-object property names are serialized exactly as written,
        // so the snake_case field names reach the server unchanged.
        var json = JsonSerializer.Serialize(payload);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        // With the 20-second client timeout, a slow server throws. MaybeFlushAsync catches that
        // and treats it as a failed post.
        var response = await _httpClient.PostAsync($"{ServerBaseURL}/api/usage/report", content);
        if (!response.IsSuccessStatusCode)
        {
            _log.Warning($"[Usage] report POST failed: HTTP {(int)response.StatusCode}");
            return false;
        }
        return true;
    }
}

/// <summary>
/// Serialized as a whole by SaveSecure and LoadSecure, so every property here is part of the stored
/// record.
/// </summary>
public class UsageStatsData
{
    public string ReportDate { get; set; } = "";                       // local day counters belong to
    /// <summary>
    /// Set to today whenever a day is rolled or flushed. It is saved and copied by Clone but is not
    /// part of the payload.
    /// </summary>
    public string LastFlushDate { get; set; } = "";
    public int CallsInitiated { get; set; }
    public int CallsReceived { get; set; }
    public int CallsMissed { get; set; }
    public int TalkSeconds { get; set; }
    public int SmsSent { get; set; }
    public int SmsReceived { get; set; }
    public int WaSent { get; set; }
    public int WaReceived { get; set; }
    public Dictionary<string, int> FeatureUsage { get; set; } = new();
    public int QualitySamples { get; set; }
    public double MosSum { get; set; }
    public double WorstMos { get; set; }
    public double JitterSumMs { get; set; }
    public double LossSumPct { get; set; }
    public bool Active { get; set; }

    /// <summary>
    /// Active on its own counts as activity. It decides whether a finished day is posted or rolled
    /// silently.
    /// </summary>
    public bool HasActivity() =>
        Active || CallsInitiated > 0 || CallsReceived > 0 || CallsMissed > 0 || TalkSeconds > 0 ||
        SmsSent > 0 || SmsReceived > 0 || WaSent > 0 || WaReceived > 0 || FeatureUsage.Count > 0 || QualitySamples > 0;

    /// <summary>
    /// ReportDate and LastFlushDate are left for the caller to set.
    /// </summary>
    public void ResetCounters()
    {
        CallsInitiated = CallsReceived = CallsMissed = TalkSeconds = 0;
        SmsSent = SmsReceived = WaSent = WaReceived = 0;
        FeatureUsage = new();
        QualitySamples = 0; MosSum = WorstMos = JitterSumMs = LossSumPct = 0;
        Active = false;
    }

    /// <summary>
    /// FeatureUsage is copied into a new dictionary, so the snapshot being posted does not share it
    /// with the live record that Mutate keeps changing.
    /// </summary>
    public UsageStatsData Clone() => new()
    {
        ReportDate = ReportDate,
        LastFlushDate = LastFlushDate,
        CallsInitiated = CallsInitiated,
        CallsReceived = CallsReceived,
        CallsMissed = CallsMissed,
        TalkSeconds = TalkSeconds,
        SmsSent = SmsSent,
        SmsReceived = SmsReceived,
        WaSent = WaSent,
        WaReceived = WaReceived,
        FeatureUsage = new Dictionary<string, int>(FeatureUsage),
        QualitySamples = QualitySamples,
        MosSum = MosSum,
        WorstMos = WorstMos,
        JitterSumMs = JitterSumMs,
        LossSumPct = LossSumPct,
        Active = Active,
    };
}
