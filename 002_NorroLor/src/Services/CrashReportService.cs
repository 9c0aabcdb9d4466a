using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorroLor.Helpers;

namespace NorroLor.Services;

/// <summary>
/// Gets crash reports to the vendor without asking the user to do anything.
///
/// Two parts, split on purpose:
///
///  1. CAPTURE (<see cref="WriteArtifact"/>). Runs inside the dying process, so it never
///     throws. It writes a self-contained JSON artefact into
///     <c>Documents\NorroLor\CrashReports\pending</c> and returns. No network, no awaits,
///     no dependency injection.
///
///  2. DELIVERY (<see cref="SubmitPendingAsync"/>). Walks the pending artefacts and submits
///     them through <see cref="FeedbackService"/>.
///
/// Noise control (a broken client must not be able to flood the support inbox — neither
/// deliberately nor through a crash loop):
///
///  • Same crash, same app version: sent at most <see cref="MaxSendsPerFingerprint"/> times
///    ever. An app that dies on start-up every time cannot mail more than 3 copies of the
///    same bug, no matter how often it restarts in a loop.
///  • At most <see cref="MaxSendsPerLaunch"/> bug mails per start, regardless of how many
///    crash artefacts are waiting.
///  • Repeats of an already sent fingerprint within <see cref="MinIntervalPerFingerprint"/>
///    are counted locally and folded into the next mail for that fingerprint.
///  • Pending artefacts expire after <see cref="MaxArtifactAgeDays"/> days and are hard-capped
///    at <see cref="MaxPendingArtifacts"/> — a diagnostics folder must not grow without bound.
///  • An artefact that fails <see cref="MaxAttemptsPerArtifact"/> submissions is discarded.
///
/// The submission is identified as such (<c>category=crash</c> and the
/// <see cref="SubjectPrefix"/> in the subject), so it is distinguishable from anything a
/// human wrote.
/// </summary>
public sealed class CrashReportService
{
    /// <summary>An unhandled exception on the UI thread.</summary>
    public const string KindUiException = "ui_exception";
    /// <summary>A throw on a thread that is about to terminate the process.</summary>
    public const string KindBackgroundException = "background_exception";
    /// <summary>A faulted task nobody awaited — the process lives on, with broken state.</summary>
    public const string KindUnobservedTask = "unobserved_task";
    /// <summary>The app ended without running any managed termination path. Inferred at next start.</summary>
    public const string KindUncleanShutdown = "unclean_shutdown";
    /// <summary>A native fault caught by the in-process crash handler.</summary>
    public const string KindNativeFault = "native_fault";

    /// <summary>
    /// The exception type recorded for a process death that left no exception behind.
    /// </summary>
    public const string UncleanShutdownType = "UncleanShutdown";

    /// <summary>Subject prefix of every automatically generated bug mail — lets the report be
    /// recognised as automated at a glance.</summary>
    public const string SubjectPrefix = "[auto-crash] ";

    private const int MaxSendsPerFingerprint = 3;
    private const int MaxSendsPerLaunch = 2;
    private const int MaxAttemptsPerArtifact = 3;
    private const int MaxArtifactAgeDays = 14;
    private const int MaxPendingArtifacts = 40;
    private const int MaxBodyChars = 4800;
    private const int MaxLogTailChars = 60000;   // tail of the crashed session's log
    private const int MaxSystemEventsChars = 2400;
    private const int FingerprintFrames = 5;

    private static readonly TimeSpan MinIntervalPerFingerprint = TimeSpan.FromHours(24);

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private readonly LogService _log;
    private readonly FeedbackService _feedback;
    private readonly LicenseService _license;

    public CrashReportService(LogService log, FeedbackService feedback, LicenseService license)
    {
        _log = log;
        _feedback = feedback;
        _license = license;
    }

    #region Paths

    public static string CrashReportsDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "NorroLor", "CrashReports");

    public static string PendingDir => Path.Combine(CrashReportsDir, "pending");

    private static string LedgerPath => Path.Combine(CrashReportsDir, "crash_ledger.json");

    #endregion

    #region Capture (crash path — must not throw, must not await, must not use DI)

    /// <summary>
    /// Writes one crash artefact. Every line is wrapped: if this method threw, the crash it
    /// was trying to report would be lost — so any problem is silently swallowed.
    /// </summary>
    /// <param name="kind">One of the KindX constants.</param>
    /// <param name="exceptionType">CLR type name, or <see cref="UncleanShutdownType"/>.</param>
    /// <param name="message">Exception message, empty when there is none.</param>
    /// <param name="stack">Full stack text.</param>
    /// <param name="uptimeSeconds">Seconds between start-up and the crash.</param>
    /// <param name="logTail">
    /// Raw log tail. Scrubbed here (<see cref="LogRedaction.Scrub"/>) before it is stored.
    /// </param>
    /// <param name="machineId">MachineId as known to the caller.</param>
    /// <param name="licenseKey">Optional. Empty string if none.</param>
    /// <param name="crashedAtUtc">
    /// When the crash happened, if known. Null means "now".
    /// </param>
    /// <param name="appVersionOverride">
    /// Version of the session that crashed, when it differs from this process's own.
    /// </param>
    /// <param name="systemEvents">
    /// Pre-collected Windows event-log evidence.
    /// </param>
    public static void WriteArtifact(
        string kind,
        string exceptionType,
        string message,
        string stack,
        double uptimeSeconds,
        string logTail,
        string machineId,
        string licenseKey,
        DateTime? crashedAtUtc = null,
        string? appVersionOverride = null,
        string? systemEvents = null,
        string? verdict = null,
        string? verdictDetail = null,
        bool osEvidenceUnavailable = false,
        string? crashDump = null,
        string? lastLogLine = null,
        string? hostEnv = null)
    {
        try
        {
            var appVersion = string.IsNullOrWhiteSpace(appVersionOverride)
                ? VersionHelper.AppVersion
                : appVersionOverride!;
            var artifact = new CrashArtifact
            {
                Kind = kind,
                CrashedAt = (crashedAtUtc ?? DateTime.UtcNow).ToString("O"),
                ExceptionType = Truncate(exceptionType, 200),
                Message = Truncate(message, 2000),
                Stack = Truncate(stack, 20000),
                UptimeSeconds = Math.Round(uptimeSeconds, 1),
                AppVersion = appVersion,
                Os = Environment.OSVersion.ToString(),
                Runtime = $"{Environment.Version} engine={(SIPService.RunningEngine == Models.SipEngine.Telvario ? "telvario" : "pjsip")}",
                MachineId = machineId ?? "",
                LicenseKey = licenseKey ?? "",
                Fingerprint = ComputeFingerprint(exceptionType, stack, appVersion,
                    extra: string.IsNullOrEmpty(verdict) && string.IsNullOrEmpty(lastLogLine)
                        ? null
                        : verdict + "|" + NormalizeLine(lastLogLine)),
                LogTail = TrimTail(LogRedaction.Scrub(logTail), MaxLogTailChars),
                SystemEvents = Truncate(systemEvents ?? "", MaxSystemEventsChars),
                Verdict = Truncate(verdict ?? "", 40),
                VerdictDetail = Truncate(verdictDetail ?? "", 500),
                OsEvidenceUnavailable = osEvidenceUnavailable,
                CrashDump = Truncate(crashDump ?? "", 200),
                LastLogLine = Truncate(lastLogLine ?? "", 200),
                HostEnv = Truncate(hostEnv ?? "", 600),
            };

            Directory.CreateDirectory(PendingDir);
            // The millisecond timestamp precedes the fingerprint so two crashes with the same
            // fingerprint get distinct names and sort by time.
            var fileName = $"{DateTime.UtcNow:yyyy-MM-dd_HH-mm-ss-fff}-{artifact.Fingerprint}.json";
            File.WriteAllText(Path.Combine(PendingDir, fileName),
                JsonSerializer.Serialize(artifact, JsonOpts));
        }
        catch
        {
            // Nothing to do from inside a crash handler — the log file may not even be
            // writable and the UI is already past saving.
        }
    }

    /// <summary>
    /// Stable identity of a crash: exception type + normalised top stack frames + version.
    ///
    /// Deliberately excludes the message, timestamps, memory addresses and anything that
    /// differs between occurrences of the same defect — otherwise every repeat would look
    /// new and <see cref="SubmitPendingAsync"/> could never learn to stop.
    /// </summary>
    public static string ComputeFingerprint(string? exceptionType, string? stack, string appVersion, string? extra = null)
    {
        var frames = NormalizeTopFrames(stack, FingerprintFrames);
        // The version is part of the basis, so the same defect in a new release gets a fresh
        // fingerprint and a fresh three-send budget.
        var basis = $"{exceptionType?.Trim()}\n{frames}\n{appVersion}";
        if (!string.IsNullOrWhiteSpace(extra))
            basis = basis + "\n" + extra.Trim();
        var bytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(basis));
        // 16 hex characters are the first 8 bytes of the SHA-256; lowercase so file names and
        // ledger keys compare the same.
        return Convert.ToHexString(bytes)[..16].ToLowerInvariant();
    }

    /// <summary>
    /// Collapses a log line to a stable shape for fingerprinting: each run of digits becomes
    /// '#', because PIDs and addresses inside otherwise identical crash lines must not split
    /// one defect into many issues.
    /// </summary>
    private static string NormalizeLine(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return "";
        var sb = new StringBuilder(line.Length);
        var lastDigit = false;
        foreach (var c in line.Trim())
        {
            if (char.IsDigit(c))
            {
                // A digit run collapses to one '#', e.g. "pid 4312 at 0x7ff" becomes "pid # at
                // #x#ff".
                if (!lastDigit) { sb.Append('#'); lastDigit = true; }
                continue;
            }
            lastDigit = false;
            sb.Append(c);
        }
        return Truncate(sb.ToString(), 120);
    }

    /// <summary>
    /// Keeps just the first N managed stack frames, with the file-path and IL-offset noise
    /// that varies between builds and checkouts stripped out.
    /// </summary>
    private static string NormalizeTopFrames(string? stack, int count)
    {
        if (string.IsNullOrWhiteSpace(stack)) return "";
        var frames = new List<string>(count);
        foreach (var raw in stack.Split('\n'))
        {
            var line = raw.Trim().TrimEnd('\r');
            // Only lines starting with "at " count as frames, so exception headers and
            // inner-exception separators never enter the fingerprint.
            if (!line.StartsWith("at ", StringComparison.Ordinal)) continue;
            // Drop " in <path>:line N" and " + 0x1A4" — both differ between builds of the
            // same source, neither says anything about the defect.
            var inIdx = line.IndexOf(" in ", StringComparison.Ordinal);
            // The check for > 0 keeps a frame whose text would otherwise be cut to nothing.
            if (inIdx > 0) line = line[..inIdx];
            var ilIdx = line.LastIndexOf(" + 0x", StringComparison.OrdinalIgnoreCase);
            if (ilIdx > 0) line = line[..ilIdx];
            frames.Add(line);
            if (frames.Count >= count) break;
        }
        return string.Join("\n", frames);
    }

    #endregion

    #region Delivery (next normal start)

    /// <summary>
    /// Submits every pending crash artefact, subject to the noise limits above.
    /// </summary>
    public async Task SubmitPendingAsync()
    {
        try
        {
            if (!Directory.Exists(PendingDir)) return;

            // Ordered oldest first; pruning removes from the front of this list and sending
            // favours older crashes.
            var files = new DirectoryInfo(PendingDir).GetFiles("*.json")
                .OrderBy(f => f.LastWriteTimeUtc)
                .ToList();
            if (files.Count == 0) return;

            // Expired and excess artefacts are discarded before anything else.
            files = PruneStaleArtifacts(files);
            if (files.Count == 0) return;

            // Hold everything until the installation has a license key. Nothing is
            // discarded: the artefacts stay pending and are retried on a later start, and
            // the MaxSendsPerFingerprint cap still applies at submission time.
            var licenseKey = _license.LicenseKey;
            // The key must be exactly 22 characters after trimming; a blank or differently sized
            // key holds every artefact on disk, while stale pruning above still runs on each
            // start.
            if (string.IsNullOrWhiteSpace(licenseKey) || licenseKey.Trim().Length != 22)
            {
                _log.Info($"[CrashReport] {files.Count} crash report(s) waiting — holding them until this installation has a license key.");
                return;
            }
            licenseKey = licenseKey.Trim();

            _log.Info($"[CrashReport] {files.Count} unsent crash report(s) from previous run(s) — reviewing for automatic submission.");

            var ledger = LoadLedger();
            var machineId = MachineIdHelper.GetMachineId();
            var sentThisLaunch = 0;

            foreach (var file in files)
            {
                // The cap is checked before reading the next file, so once two reports are
                // accepted or queued, the remaining files are left untouched and unread for a
                // later start.
                if (sentThisLaunch >= MaxSendsPerLaunch)
                {
                    _log.Info($"[CrashReport] Per-launch cap of {MaxSendsPerLaunch} report(s) reached — the rest stay on disk for the next start.");
                    break;
                }

                var artifact = TryReadArtifact(file);
                if (artifact is null)
                {
                    _log.Warning($"[CrashReport] {file.Name} is not a readable crash artefact — discarding it.");
                    TryDelete(file);
                    continue;
                }

                // Artefacts written without a fingerprint get one recomputed from type, stack and
                // version only, so they never match a fingerprint that also folded in a verdict or
                // last log line.
                var fp = string.IsNullOrEmpty(artifact.Fingerprint)
                    ? ComputeFingerprint(artifact.ExceptionType, artifact.Stack, artifact.AppVersion)
                    : artifact.Fingerprint;

                if (!ledger.TryGetValue(fp, out var entry))
                {
                    entry = new CrashLedgerEntry { AppVersion = artifact.AppVersion, FirstSeenUtc = DateTime.UtcNow };
                    ledger[fp] = entry;
                }
                // TotalCount rises for every artefact reviewed, including those later suppressed
                // or refused, so the "Occurrence #" in a mail counts all sightings on this
                // machine.
                entry.TotalCount++;

                // Already mailed MaxSendsPerFingerprint times for this version — this exact
                // crash is on record, more copies add nothing but inbox noise.
                if (entry.SentCount >= MaxSendsPerFingerprint)
                {
                    entry.SuppressedCount++;
                    _log.Info($"[CrashReport] Crash {fp} ({artifact.ExceptionType}) already reported {entry.SentCount}x for v{artifact.AppVersion} — not reporting again (seen {entry.TotalCount}x in total on this machine).");
                    TryDelete(file);
                    continue;
                }

                // Same crash keeps firing inside a day — summarise it in the next mail
                // instead of sending another one now.
                var sinceLastSent = DateTime.UtcNow - entry.LastSentUtc;
                // A fingerprint never sent has LastSentUtc at its default, so without the
                // SentCount check the first send would be measured against that value; the guard
                // makes first reports skip cooldown.
                var inCooldown = entry.SentCount > 0 &&
                                 sinceLastSent < MinIntervalPerFingerprint;
                if (inCooldown)
                {
                    entry.SuppressedCount++;
                    _log.Info($"[CrashReport] Crash {fp} ({artifact.ExceptionType}) was already reported {sinceLastSent.TotalHours:F1}h ago — counted locally ({entry.SuppressedCount} since), not reported again within {MinIntervalPerFingerprint.TotalHours:F0}h.");
                    TryDelete(file);
                    continue;
                }

                // Fall back to this machine's ID when the artefact carries none.
                artifact.MachineId = string.IsNullOrEmpty(artifact.MachineId) ? machineId : artifact.MachineId;

                var submission = BuildSubmission(artifact, fp, entry, licenseKey);

                _log.Warning($"[CrashReport] Sending an automatic crash report to the vendor: \"{submission.Subject}\" (crash {fp}, from {artifact.CrashedAt}, {artifact.LogTail.Length} chars of log attached).");

                var outcome = await _feedback.SubmitDetailedAsync(submission, queueIfOffline: true);

                switch (outcome)
                {
                    case FeedbackSendOutcome.Accepted:
                        _log.Info($"[CrashReport] Accepted by the server — crash {fp} reported.");
                        MarkSent(entry, artifact);
                        TryDelete(file);
                        sentThisLaunch++;
                        break;

                    case FeedbackSendOutcome.QueuedOffline:
                        // The offline queue owns delivery from here.
                        _log.Info($"[CrashReport] Server unreachable — crash {fp} handed to the offline feedback queue, it will go out automatically.");
                        // Queued offline counts as sent for the caps: the file is deleted here and
                        // a later retry by the queue does not pass through this ledger.
                        MarkSent(entry, artifact);
                        TryDelete(file);
                        sentThisLaunch++;
                        break;

                    case FeedbackSendOutcome.RateLimited:
                        // The ledger is saved before returning so the sends and suppressions
                        // counted so far this run are not lost; the current artefact is neither
                        // deleted nor charged an attempt.
                        _log.Warning("[CrashReport] Server rate limit reached — stopping here, the remaining reports go out on a later start.");
                        SaveLedger(ledger);
                        return;

                    case FeedbackSendOutcome.LicenseRejected:
                        _log.Warning($"[CrashReport] Server rejected the license key — crash {fp} stays on disk (attempt {artifact.Attempts + 1}/{MaxAttemptsPerArtifact}).");
                        // Licence rejections use the same three-attempt budget as other refusals,
                        // so a key the server keeps refusing discards the artefact after three
                        // starts.
                        BumpAttempts(file, artifact, fp);
                        break;

                    default:
                        _log.Warning($"[CrashReport] Server refused the report ({outcome}) — crash {fp} stays on disk (attempt {artifact.Attempts + 1}/{MaxAttemptsPerArtifact}).");
                        BumpAttempts(file, artifact, fp);
                        break;
                }
            }

            SaveLedger(ledger);
        }
        catch (Exception ex)
        {
            _log.Warning($"[CrashReport] Automatic crash-report submission failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static void MarkSent(CrashLedgerEntry entry, CrashArtifact artifact)
    {
        entry.SentCount++;
        entry.LastSentUtc = DateTime.UtcNow;
        // SuppressedCount resets because its count was just reported in the body of this mail.
        entry.SuppressedCount = 0;
        entry.AppVersion = artifact.AppVersion;
    }

    private void BumpAttempts(FileInfo file, CrashArtifact artifact, string fingerprint)
    {
        artifact.Attempts++;
        // On the third failed attempt the file is deleted instead of rewritten; earlier failures
        // persist the incremented count into the artefact itself.
        if (artifact.Attempts >= MaxAttemptsPerArtifact)
        {
            _log.Warning($"[CrashReport] Crash {fingerprint} was refused {artifact.Attempts} times — giving up on it.");
            TryDelete(file);
            return;
        }
        try
        {
            File.WriteAllText(file.FullName, JsonSerializer.Serialize(artifact, JsonOpts));
        }
        catch (Exception ex)
        {
            _log.Warning($"[CrashReport] Could not update {file.Name}: {ex.Message}");
        }
    }

    private FeedbackSubmission BuildSubmission(
        CrashArtifact a, string fingerprint, CrashLedgerEntry entry, string licenseKey)
    {
        var isShutdown = a.Kind == KindUncleanShutdown;

        string subject;
        if (isShutdown)
        {
            var what = a.Verdict switch
            {
                "os_hang_kill"            => "Closed by Windows — the app stopped responding",
                "wer_dump"                => "Crash with a Windows dump (faulting process)",
                "os_fault"                => "Crash — Windows recorded a fault",
                "machine_down_unrecorded" => "Ended when the machine went down (unrecorded)",
                "unexplained_kill"        => "Process ended from outside (no exception, no OS record)",
                _                         => "Unclean shutdown (no exception recorded)",
            };
            subject = SubjectPrefix + what;
        }
        else
        {
            subject = SubjectPrefix + (string.IsNullOrWhiteSpace(a.ExceptionType)
                ? "Unknown crash"
                : a.ExceptionType);
        }
        // Keep the subject within 255 characters.
        subject = Truncate(subject, 255);

        var body = new StringBuilder();
        body.AppendLine("Automatic crash report. Nobody typed this — the app submitted it by itself the");
        body.AppendLine("first time it started after the crash.");
        body.AppendLine();
        body.AppendLine($"Kind:         {DescribeKind(a.Kind)}");
        if (isShutdown)
        {
            body.AppendLine("Exception:    none recorded — the process died without running any managed");
            body.AppendLine("              handler (native abort, kill, power loss, or OS termination).");
            body.AppendLine("              Detected by the session sentinel at the next start.");
        }
        else
        {
            body.AppendLine($"Exception:    {a.ExceptionType}");
            if (!string.IsNullOrWhiteSpace(a.Message))
                body.AppendLine($"Message:      {a.Message}");
        }
        body.AppendLine(isShutdown
            ? $"Last seen:    {a.CrashedAt} (timestamp of the crashed session's last log line — the exact moment of death is unknown)"
            : $"Crashed at:   {a.CrashedAt}");
        body.AppendLine(isShutdown
            ? $"Ran for:      ~{a.UptimeSeconds:F0}s (approximate, see above)"
            : $"Uptime:       {a.UptimeSeconds:F1}s before the crash");
        if (!string.IsNullOrWhiteSpace(a.VerdictDetail))
        {
            body.AppendLine($"Verdict:      {a.Verdict}");
            foreach (var part in WrapAt(a.VerdictDetail, 66))
                body.AppendLine($"              {part}");
        }
        if (!string.IsNullOrWhiteSpace(a.LastLogLine))
            body.AppendLine($"Last log line:{Truncate(" " + a.LastLogLine, 90)}");
        if (!string.IsNullOrWhiteSpace(a.CrashDump))
            body.AppendLine($"Crash dump:   {a.CrashDump}");
        body.AppendLine($"App version:  {a.AppVersion}");
        body.AppendLine("Platform:     windows");
        body.AppendLine($"OS:           {a.Os}");
        body.AppendLine($".NET runtime: {a.Runtime}");
        body.AppendLine($"Machine ID:   {a.MachineId}");
        body.AppendLine($"Fingerprint:  {fingerprint}");
        body.AppendLine($"Occurrence:   #{entry.TotalCount} of this exact crash on this machine" +
                        (entry.SuppressedCount > 0 ? $" ({entry.SuppressedCount} occurred since the last report)" : ""));
        body.AppendLine();
        if (!string.IsNullOrWhiteSpace(a.HostEnv))
        {
            body.AppendLine("How the crashed session was started:");
            foreach (var v in a.HostEnv.Replace("\r\n", "\n").Split('\n'))
                body.AppendLine($"  {v.Trim()}");
            body.AppendLine();
        }
        if (!string.IsNullOrWhiteSpace(a.SystemEvents))
        {
            body.AppendLine("What Windows recorded at that moment (Event Viewer):");
            body.AppendLine(a.SystemEvents.TrimEnd());
            if (a.OsEvidenceUnavailable)
                body.AppendLine("(part of the event log could not be read, so this list may be incomplete)");
            body.AppendLine();
        }
        else if (isShutdown && a.OsEvidenceUnavailable)
        {
            body.AppendLine("The Windows event log could not be read on this machine (policy, permissions");
            body.AppendLine("or a timeout), so nothing can be concluded from the absence of an entry.");
            body.AppendLine();
        }
        else if (isShutdown)
        {
            body.AppendLine("Windows recorded no Application Error, Application Hang, .NET Runtime, WER,");
            body.AppendLine("Restart Manager or shutdown entry for this process around that moment — the");
            body.AppendLine("event log WAS read, and it is empty. The process was ended from outside, or");
            body.AppendLine("died in a way the OS never saw.");
            body.AppendLine();
        }
        if (!isShutdown && !string.IsNullOrWhiteSpace(a.Stack))
        {
            body.AppendLine("Stack trace:");
            body.AppendLine(a.Stack.TrimEnd());
            body.AppendLine();
        }
        body.AppendLine(string.IsNullOrEmpty(a.LogTail)
            ? "No log was captured for the crashed session."
            : "The tail of the crashed session's log is attached as the log snippet.");

        var bodyText = body.ToString();
        // At most 4800 characters are kept, and the truncation notice is appended after the cut.
        if (bodyText.Length > MaxBodyChars)
            bodyText = bodyText[..MaxBodyChars] + "\n… (report truncated to fit the server limit)";

        return new FeedbackSubmission
        {
            LicenseKey = licenseKey,
            MachineId  = a.MachineId,
            AppVersion = a.AppVersion,
            Platform   = "windows",
            Type       = "bug",
            Category   = "crash",
            Severity   = "critical",
            Subject    = subject,
            Body       = bodyText,
            LogSnippet = string.IsNullOrEmpty(a.LogTail) ? null : a.LogTail,
        };
    }

    private static string DescribeKind(string kind) => kind switch
    {
        KindUiException         => "unhandled exception on the UI thread",
        KindBackgroundException => "unhandled exception on a background thread (process terminating)",
        KindUnobservedTask      => "unobserved background task exception",
        KindUncleanShutdown     => "unclean shutdown, no exception recorded",
        KindNativeFault         => "native fault caught by the in-process crash handler",
        _                       => kind,
    };

    #endregion

    #region Pending / ledger I/O

    private List<FileInfo> PruneStaleArtifacts(List<FileInfo> files)
    {
        var kept = new List<FileInfo>(files.Count);
        var cutoff = DateTime.UtcNow.AddDays(-MaxArtifactAgeDays);
        foreach (var f in files)
        {
            if (f.LastWriteTimeUtc < cutoff)
            {
                _log.Info($"[CrashReport] Discarding {f.Name} — older than {MaxArtifactAgeDays} days and never sent.");
                TryDelete(f);
                continue;
            }
            kept.Add(f);
        }
        // After age pruning, the oldest survivors are dropped until 40 remain, e.g. 45 fresh files
        // lose their 5 oldest.
        while (kept.Count > MaxPendingArtifacts)
        {
            var oldest = kept[0];
            kept.RemoveAt(0);
            _log.Info($"[CrashReport] Discarding {oldest.Name} — more than {MaxPendingArtifacts} reports are pending.");
            TryDelete(oldest);
        }
        return kept;
    }

    private static CrashArtifact? TryReadArtifact(FileInfo file)
    {
        try
        {
            var a = JsonSerializer.Deserialize<CrashArtifact>(File.ReadAllText(file.FullName));
            // An artefact without a Kind counts as unreadable and is deleted by the caller.
            return string.IsNullOrEmpty(a?.Kind) ? null : a;
        }
        catch
        {
            return null;
        }
    }

    private void TryDelete(FileInfo file)
    {
        try { file.Delete(); }
        catch (Exception ex) { _log.Warning($"[CrashReport] Could not delete {file.Name}: {ex.Message}"); }
    }

    private Dictionary<string, CrashLedgerEntry> LoadLedger()
    {
        try
        {
            if (!File.Exists(LedgerPath)) return new Dictionary<string, CrashLedgerEntry>();
            return JsonSerializer.Deserialize<Dictionary<string, CrashLedgerEntry>>(
                       File.ReadAllText(LedgerPath))
                   ?? new Dictionary<string, CrashLedgerEntry>();
        }
        catch (Exception ex)
        {
            _log.Warning($"[CrashReport] Could not read the crash ledger: {ex.Message}");
            return new Dictionary<string, CrashLedgerEntry>();
        }
    }

    private void SaveLedger(Dictionary<string, CrashLedgerEntry> ledger)
    {
        try
        {
            // Forget crashes untouched for 180 days — the ledger is a rate limiter, not history.
            var cutoff = DateTime.UtcNow.AddDays(-180);
            // An entry goes only when both its last send and first sighting are past 180 days; a
            // never-sent entry carries the default LastSentUtc, so only its first sighting
            // decides.
            foreach (var key in ledger.Where(kv => kv.Value.LastSentUtc < cutoff && kv.Value.FirstSeenUtc < cutoff)
                                      .Select(kv => kv.Key)
                                      .ToList())
                ledger.Remove(key);

            Directory.CreateDirectory(CrashReportsDir);
            File.WriteAllText(LedgerPath, JsonSerializer.Serialize(ledger, JsonOpts));
        }
        catch (Exception ex)
        {
            _log.Warning($"[CrashReport] Could not write the crash ledger: {ex.Message}");
        }
    }

    #endregion

    #region Helpers

    private static string Truncate(string? s, int max) =>
        string.IsNullOrEmpty(s) ? "" : s.Length <= max ? s : s[..max];

    /// <summary>
    /// Keeps the end of the string, unlike Truncate, which keeps the start.
    /// </summary>
    private static string TrimTail(string s, int max) => s.Length <= max ? s : s[^max..];

    /// <summary>Greedy word-wrap for the crash mail, so a long text reads as lines.</summary>
    private static List<string> WrapAt(string text, int width)
    {
        var lines = new List<string>();
        var line = new StringBuilder();
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // A single word longer than the width is still placed on its own line, unbroken.
            if (line.Length > 0 && line.Length + 1 + word.Length > width)
            {
                lines.Add(line.ToString());
                line.Clear();
            }
            if (line.Length > 0) line.Append(' ');
            line.Append(word);
        }
        if (line.Length > 0) lines.Add(line.ToString());
        return lines;
    }
    #endregion
}
