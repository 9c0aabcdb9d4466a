/*
 * Writes timestamped log lines to a daily file in the user's roaming AppData and keeps the latest
 * lines in memory as well. Initialize opens the file writer, and WriteLog formats each line,
 * appends it to the file under a lock, and pushes it onto a bounded in-memory queue. GetLogSnippet
 * reads that queue for export. Only Debug messages depend on IsLoggingEnabled; Info, Warning and
 * Error lines are always formatted and queued, and written to file once initialized. Shutdown
 * closes the writer so a later Initialize can reopen it.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;

namespace NorroLor.Services;

/// <summary>
/// Centralized logging service for NorroLor.
/// Writes structured logs to %AppData%\NorroLor\logs\ with automatic rotation.
/// </summary>
public sealed class LogService : IDisposable
{
    private static readonly string LogDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "NorroLor", "logs");

    private readonly object _writeLock = new();
    private StreamWriter? _writer;
    /// <summary>
    /// Holds the most recent formatted lines, capped at MaxRecentLines; it fills even when no file
    /// writer is open.
    /// </summary>
    private readonly ConcurrentQueue<string> _recentLines = new();
    private const int MaxRecentLines = 6000;
    private bool _isInitialized;
    private bool _isDisposed;

    public bool IsLoggingEnabled { get; private set; }
    public string? CurrentLogFilePath { get; private set; }
    public string? LogDirectoryPath => LogDirectory;

    // ========== Lifecycle ==========

    public void Initialize()
    {
        // Repeat calls are no-ops until Shutdown resets the flag.
        if (_isInitialized) return;

        try
        {
            Directory.CreateDirectory(LogDirectory);

            // The file name is fixed from the local date when this runs; WriteLog never switches
            // it, so a long session keeps writing to one file.
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            var logFile = $"norrolor-{today}.log";
            CurrentLogFilePath = Path.Combine(LogDirectory, logFile);

            // AutoFlush pushes each line to disk as it is written, so the file stays current if
            // the process ends abruptly.
            _writer = new StreamWriter(CurrentLogFilePath, append: true, encoding: Encoding.UTF8)
            {
                AutoFlush = true
            };

            _isInitialized = true;
            IsLoggingEnabled = false; // starts as Off
            // Runs after the writer is open, so today's file is not among those it deletes.
            CleanOldLogs(keepDays: 7);
        }
        catch (Exception)
        {
            // Logging failure should never crash the app
        }
    }

    public void SetLoggingEnabled(bool enabled)
    {
        if (enabled && !_isInitialized)
            Initialize();
        // Set after Initialize, which starts detailed logging off.
        IsLoggingEnabled = enabled;
        // Logged at INFO, so the line is recorded whether detailed logging is being switched on or
        // off.
        WriteLog("INFO", enabled ? "Detailed logging ENABLED" : "Detailed logging DISABLED");
    }

    public void Shutdown()
    {
        // Written before the writer is closed, so this line still reaches the file.
        WriteLog("INFO", "Logging shutdown.");
        IsLoggingEnabled = false;
        lock (_writeLock)
        {
            _writer?.Flush();
            _writer?.Dispose();
            _writer = null;
            _isInitialized = false;
        }
    }

    // ========== Write Methods ==========

    public void Info(string message) => WriteLog("INFO", message);
    public void Warning(string message) => WriteLog("WARN", message);
    public void Error(string message) => WriteLog("ERROR", message);

    public void Error(string message, Exception ex)
    {
        // Interpolating the exception uses its ToString, which includes the type and stack trace.
        WriteLog("ERROR", $"{message}: {ex}");
    }

    public void Debug(string message)
    {
        if (IsLoggingEnabled) WriteLog("DEBUG", message);
    }

    // ========== Snippet / Export ==========

    public string? GetLogSnippet(int lines = 100)
    {
        if (CurrentLogFilePath is null || !File.Exists(CurrentLogFilePath))
            return null;

        try
        {
            // Prefers the in-memory queue; for example, with 6000 queued lines and lines = 100,
            // skip is 5900 and the last 100 are returned.
            var queued = _recentLines.ToArray();
            if (queued.Length > 0)
            {
                var skip = Math.Max(0, queued.Length - lines);
                return string.Join(Environment.NewLine, queued.Skip(skip));
            }

            // Falls back to the file only when the queue is empty; a request larger than the count
            // gives skip 0 and returns everything.
            var allLines = File.ReadAllLines(CurrentLogFilePath);
            var take = Math.Max(0, allLines.Length - lines);
            return string.Join(Environment.NewLine, allLines.Skip(take));
        }
        catch
        {
            return null;
        }
    }

    public void OpenLogDirectory()
    {
        try
        {
            // Creating the directory first gives Explorer an existing folder to open.
            Directory.CreateDirectory(LogDirectory);
            System.Diagnostics.Process.Start("explorer.exe", LogDirectory);
        }
        catch { }
    }

    // ========== Private ==========

    private void WriteLog(string level, string message)
    {
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        var threadId = Environment.CurrentManagedThreadId;
        var cleanMessage = StripEmoji(message);
        // Produces lines like "[time] [INFO ] [T007] text": the level is left-aligned to five
        // characters and the thread id padded to at least three digits.
        var line = $"[{timestamp}] [{level,-5}] [T{threadId:D3}] {cleanMessage}";

        if (_isInitialized)
        {
            lock (_writeLock)
            {
                try { _writer?.WriteLine(line); }
                catch { /* silent */ }
            }
        }

        _recentLines.Enqueue(line);
        // Trims the oldest entries after each enqueue to hold the cap.
        while (_recentLines.Count > MaxRecentLines)
            _recentLines.TryDequeue(out _);
    }

    private static void CleanOldLogs(int keepDays)
    {
        try
        {
            var cutoff = DateTime.Now.AddDays(-keepDays);
            foreach (var file in Directory.GetFiles(LogDirectory, "norrolor-*.log"))
            {
                // Age comes from the file's creation time, not from the date in its name; a failed
                // delete is skipped and the loop continues.
                if (File.GetCreationTime(file) < cutoff)
                {
                    try { File.Delete(file); } catch { }
                }
            }
        }
        catch { }
    }

    private static string StripEmoji(string? input)
    {
        if (string.IsNullOrEmpty(input)) return input ?? string.Empty;

        var sb = new StringBuilder(input.Length);
        // Walks text elements (grapheme clusters) and tests only the first code point of each, so
        // a whole cluster is dropped when its leading code point falls in the listed ranges.
        var enumerator = StringInfo.GetTextElementEnumerator(input);
        while (enumerator.MoveNext())
        {
            var elem = (string)enumerator.Current;
            if (elem.Length == 0) continue;
            var cp = char.ConvertToUtf32(elem, 0);
            var isEmoji = (cp >= 0x1F300 && cp <= 0x1FAFF) ||
                          (cp >= 0x2600 && cp <= 0x27BF)   ||
                          (cp >= 0x2300 && cp <= 0x23FF)   ||
                          (cp >= 0x2B00 && cp <= 0x2BFF)   ||
                          (cp >= 0x1F000 && cp <= 0x1F2FF) ||
                          cp == 0xFE0F || cp == 0x200D;
            if (!isEmoji) sb.Append(elem);
        }

        var result = sb.ToString();
        while (result.Contains("  ")) result = result.Replace("  ", " ");
        return result.Trim();
    }

    public void Dispose()
    {
        if (_isDisposed) return;
        _isDisposed = true;
        Shutdown();
    }
}
