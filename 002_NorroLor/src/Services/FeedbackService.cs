/*
 * Sends user feedback to the license server as JSON and reports send state to the UI through
 * StateChanged. Submissions that fail for network reasons go into a local JSON queue file for
 * later retry. The usual flow is OpenDialog to pick the type, then CreateSubmission to build the
 * payload with an optional log snippet, then SubmitAsync, which maps each HTTP status to success
 * or a LastError message. A 422 that blames the log snippet triggers one resend without it.
 * RetryQueuedFeedbackAsync replays the queue and keeps only items that still could not reach the
 * server.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using NorroLor.Helpers;

namespace NorroLor.Services;

/// <summary>
/// Feedback submission to the license server.
/// Auth: license key in JSON body.
/// </summary>
public class FeedbackService
{
    private readonly LogService _log;
    private readonly LicenseService _license;
    private readonly HttpClient _httpClient;

    internal static string ServerBaseURL = "https://licensing.example";
    private const int RequestTimeoutSeconds = 15;

    // Observable state for UI binding
    private bool _isSending;
    public bool IsSending
    {
        get => _isSending;
        // Each state setter fires StateChanged only when the value actually changes, so assigning
        // the same value again causes no refresh.
        private set { if (_isSending != value) { _isSending = value; StateChanged?.Invoke(); } }
    }

    private string? _lastError;
    public string? LastError
    {
        get => _lastError;
        private set { if (_lastError != value) { _lastError = value; StateChanged?.Invoke(); } }
    }

    private bool _lastSuccess;
    public bool LastSuccess
    {
        get => _lastSuccess;
        private set { if (_lastSuccess != value) { _lastSuccess = value; StateChanged?.Invoke(); } }
    }

    private bool _showFeedbackDialog;
    public bool ShowFeedbackDialog
    {
        get => _showFeedbackDialog;
        // Unlike the other state setters, this one is public, so the view can close the dialog
        // directly.
        set { if (_showFeedbackDialog != value) { _showFeedbackDialog = value; StateChanged?.Invoke(); } }
    }

    private FeedbackType _feedbackType;
    public FeedbackType FeedbackTypeValue
    {
        get => _feedbackType;
        private set { if (_feedbackType != value) { _feedbackType = value; StateChanged?.Invoke(); } }
    }

    public event Action? StateChanged;

    public FeedbackService(LogService log, LicenseService license)
    {
        _log = log;
        _license = license;
        // One client per service instance; hitting the 15-second timeout raises
        // TaskCanceledException, which SubmitAsync treats as a network failure and queues.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(RequestTimeoutSeconds) };
    }

    /// <summary>
    /// Clears the previous outcome before showing the dialog; the chosen type is what
    /// CreateSubmission later writes into the payload.
    /// </summary>
    public void OpenDialog(FeedbackType type)
    {
        FeedbackTypeValue = type;
        LastError = null;
        LastSuccess = false;
        ShowFeedbackDialog = true;
    }

    public async Task<bool> SubmitAsync(FeedbackSubmission feedback)
    {
        // Clearing LastError up front matters for queue replay, which reads LastError after each
        // call to decide whether to keep the item.
        IsSending = true;
        LastError = null;
        LastSuccess = false;

        try
        {
            var url = $"{ServerBaseURL}/api/license/feedback";
            var json = JsonSerializer.Serialize(feedback);
            var httpContent = new StringContent(json, Encoding.UTF8, "application/json");

            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = httpContent;
            request.Headers.Accept.ParseAdd("application/json");

            using var response = await _httpClient.SendAsync(request);
            var responseJson = await response.Content.ReadAsStringAsync();

            // A body that is not JSON leaves parsedDoc null, and each branch below then falls back
            // to its default value or message.
            JsonDocument? parsedDoc = null;
            try { parsedDoc = JsonDocument.Parse(responseJson); } catch { }

            switch ((int)response.StatusCode)
            {
                // 201 is the only success status; any other code not listed, including other 2xx
                // codes, reaches the default branch.
                case 201:
                    var feedbackId = parsedDoc?.RootElement.TryGetProperty("feedback_id", out var idEl) == true
                        ? idEl.GetInt32() : -1;
                    _log.Info($"[Feedback] Sent successfully (id={feedbackId})");
                    LastSuccess = true;
                    ShowFeedbackDialog = false;
                    return true;

                case 429:
                    // retry_after is read as seconds and shown as whole minutes, never below 1:
                    // the default 1800 gives 30, 90 gives 1, and 30 gives Max(1, 0) = 1.
                    var retryAfter = parsedDoc?.RootElement.TryGetProperty("retry_after", out var retryEl) == true
                        ? retryEl.GetInt32() : 1800;
                    var minutes = Math.Max(1, retryAfter / 60);
                    LastError = $"Too many submissions. Please try again in {minutes} minutes.";
                    return false;

                case 403:
                    LastError = parsedDoc?.RootElement.TryGetProperty("message", out var msg403El) == true
                        ? msg403El.GetString() ?? "Invalid license key." : "Invalid license key.";
                    return false;

                case 422:
                    // Special-case: if the validation errors include log_snippet,
                    // retry once with log_snippet stripped. Server caps may be
                    // lower than our client-side MaxSnippetChars, and dropping
                    // logs is better than dropping the whole request.
                    var isLongLog = parsedDoc?.RootElement.TryGetProperty("errors", out var errs) == true
                                    && errs.ValueKind == JsonValueKind.Object
                                    && errs.TryGetProperty("log_snippet", out _);
                    // The resend changes the caller's submission object, and because LogSnippet is
                    // then null the recursive call cannot take this branch again, so at most one
                    // resend happens.
                    if (isLongLog && !string.IsNullOrEmpty(feedback.LogSnippet))
                    {
                        _log.Warning("[Feedback] 422 on log_snippet (server cap < payload) — retrying without log");
                        feedback.LogSnippet = null;
                        return await SubmitAsync(feedback);
                    }
                    // Otherwise the first non-empty error array, in the object's property order,
                    // supplies LastError, and only that array's first message is shown.
                    if (parsedDoc?.RootElement.TryGetProperty("errors", out var errorsEl) == true
                        && errorsEl.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var kv in errorsEl.EnumerateObject())
                        {
                            if (kv.Value.ValueKind == JsonValueKind.Array && kv.Value.GetArrayLength() > 0)
                            {
                                LastError = kv.Value[0].GetString() ?? "Validation error.";
                                return false;
                            }
                        }
                    }
                    LastError = parsedDoc?.RootElement.TryGetProperty("message", out var msg422El) == true
                        ? msg422El.GetString() ?? "Validation error." : "Validation error.";
                    return false;

                default:
                    LastError = $"Server error (HTTP {(int)response.StatusCode}).";
                    return false;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only transport failures and timeouts are queued; RetryQueuedFeedbackAsync matches
            // the LastError text set here, so changing it changes which items stay queued.
            _log.Warning($" [Feedback] Network error, queueing for later: {ex.Message}");
            QueueFeedback(feedback);
            LastError = "Could not reach server. Your feedback has been saved and will be sent automatically.";
            return false;
        }
        catch (Exception ex)
        {
            // Any other exception, such as a response field with an unexpected JSON type, is
            // reported but not queued.
            _log.Error($"[Feedback] Unexpected error: {ex.Message}");
            LastError = $"Unexpected error: {ex.Message}";
            return false;
        }
        finally
        {
            // Runs on every exit, including each return inside the switch and after the 422
            // resend.
            IsSending = false;
        }
    }

    // -------------------------------------------------------------------
    // Offline queue
    // -------------------------------------------------------------------

    private static readonly string QueueFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "NorroLor",
        "feedback_queue.json");

    /// <summary>
    /// Rewrites the whole queue file; during a replay, the later SaveQueue(remaining) in
    /// RetryQueuedFeedbackAsync overwrites what this writes.
    /// </summary>
    public void QueueFeedback(FeedbackSubmission feedback)
    {
        var queue = LoadQueue();
        queue.Add(feedback);
        SaveQueue(queue);
        _log.Info($"[Feedback] Queued feedback for later ({queue.Count} in queue)");
    }

    /// <summary>
    /// Items are resent in queue order, and a failed item is kept only if SubmitAsync set the
    /// network-error message, so items the server refuses are dropped. A kept item is also
    /// re-queued inside SubmitAsync, but the final SaveQueue replaces the file, so it ends up
    /// listed once.
    /// </summary>
    public async Task RetryQueuedFeedbackAsync()
    {
        var queue = LoadQueue();
        if (queue.Count == 0) return;

        _log.Info($"[Feedback] Retrying {queue.Count} queued submissions...");

        var remaining = new List<FeedbackSubmission>();
        foreach (var feedback in queue)
        {
            if (!await SubmitAsync(feedback))
            {
                if (LastError?.Contains("Could not reach") == true)
                    remaining.Add(feedback);
            }
        }

        SaveQueue(remaining);

        // An empty remaining list means the server answered every item, whether it accepted or
        // refused it.
        if (remaining.Count == 0 && queue.Count > 0)
            _log.Info("[Feedback] All queued feedback sent successfully");
    }

    /// <summary>
    /// A missing, null-valued or unreadable file yields an empty list, so a corrupt file is
    /// replaced by the next save.
    /// </summary>
    private List<FeedbackSubmission> LoadQueue()
    {
        try
        {
            if (!File.Exists(QueueFilePath)) return new List<FeedbackSubmission>();
            var json = File.ReadAllText(QueueFilePath);
            return JsonSerializer.Deserialize<List<FeedbackSubmission>>(json) ?? new List<FeedbackSubmission>();
        }
        catch (Exception ex)
        {
            _log.Warning($"[Feedback] Failed to load queue: {ex.Message}");
            return new List<FeedbackSubmission>();
        }
    }

    /// <summary>
    /// Creates the folder on first use and overwrites the file with the full list; any write
    /// failure is only logged.
    /// </summary>
    private void SaveQueue(List<FeedbackSubmission> queue)
    {
        try
        {
            var dir = Path.GetDirectoryName(QueueFilePath);
            if (dir != null && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(queue, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(QueueFilePath, json);
        }
        catch (Exception ex)
        {
            _log.Warning($"[Feedback] Failed to save queue: {ex.Message}");
        }
    }

    // -------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------

    /// <summary>
    /// Build a tail of the log file plus, if present, the most recent
    /// crash-report file, prepended so the stack of a prior crash is
    /// included with the report.
    /// </summary>
    private const int MaxSnippetChars = 64_000;

    /// <summary>
    /// Asks the log service for a tail, passing 3500. When a crash report exists it goes first,
    /// capped at 3000 characters, and the live tail gets what remains of the 64,000-character
    /// budget after 80 characters reserved for the two headers. A 3000-character report leaves
    /// 64000 - 3000 - 80 = 60920 characters. Without a report the live tail is used alone. A blank
    /// result becomes null, and anything longer is cut to its last 64,000 characters.
    /// </summary>
    private string? BuildLogSnippet()
    {
        // Live log tail first
        var liveLog = (_log.GetLogSnippet(3500) ?? "").TrimEnd();

        // Prepend the most recent crash report if there is one.
        var crashReport = TryReadLatestCrashReport();

        string combined;
        if (!string.IsNullOrEmpty(crashReport))
        {
            // Keep crash report intact, then layer in whatever live-log
            // fits in the remaining budget.
            if (crashReport.Length > 3000) crashReport = crashReport[^3000..];
            var liveBudget = MaxSnippetChars - crashReport.Length - 80;
            // The [^liveBudget..] slice keeps the newest end of the log.
            var liveSlice = liveLog.Length <= liveBudget ? liveLog : liveLog[^liveBudget..];
            combined = "=== PRIOR CRASH CONTEXT ===\n" + crashReport + "\n\n=== CURRENT SESSION (tail) ===\n" + liveSlice;
        }
        else
        {
            combined = liveLog;
        }

        if (string.IsNullOrWhiteSpace(combined)) return null;
        return combined.Length <= MaxSnippetChars ? combined : combined[^MaxSnippetChars..];
    }

    /// <summary>
    /// Look in %MyDocuments%\NorroLor\CrashReports for the most recent
    /// crash report (last 72h) and read its tail. Returns null if none found.
    /// </summary>
    private static string? TryReadLatestCrashReport()
    {
        try
        {
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var dir = Path.Combine(docs, "NorroLor", "CrashReports");
            if (!Directory.Exists(dir)) return null;

            // Age is measured from each file's last write time in UTC, so a file last written 73
            // hours ago is skipped.
            var newest = new DirectoryInfo(dir)
                .GetFiles("crash-*.log")
                .Where(f => (DateTime.UtcNow - f.LastWriteTimeUtc).TotalHours < 72)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();

            if (newest == null) return null;

            // FileShare.ReadWrite — the file may still be open with a write handle.
            using var fs = new FileStream(newest.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs);
            var content = sr.ReadToEnd().TrimEnd();
            // Keeps only the final 3000 characters, the same cap BuildLogSnippet applies again.
            return content.Length <= 3000 ? content : content[^3000..];
        }
        catch
        {
            // Crash report read is best-effort; never break the submit path.
            return null;
        }
    }

    /// <summary>
    /// A null license key becomes an empty string, and Type comes from the last OpenDialog call. A
    /// null severity stays null, and attachLogs false skips log and crash-report collection
    /// entirely.
    /// </summary>
    public FeedbackSubmission CreateSubmission(
        string subject,
        string body,
        FeedbackSeverity? severity = null,
        bool attachLogs = true)
    {
        return new FeedbackSubmission
        {
            LicenseKey = _license.LicenseKey ?? "",
            MachineId = MachineIdHelper.GetMachineId(),
            AppVersion = VersionHelper.AppVersion,
            Type = FeedbackTypeValue.ApiValue(),
            Subject = subject,
            Body = body,
            Severity = severity?.ApiValue(),
            LogSnippet = attachLogs ? BuildLogSnippet() : null,
            Platform = "windows"
        };
    }
}
