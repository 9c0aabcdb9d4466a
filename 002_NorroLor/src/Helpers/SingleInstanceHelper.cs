using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using NorroLor.Services;

namespace NorroLor.Helpers;

/// <summary>
/// The second instance hands its command-line arguments to the first over a named pipe and asks
/// it, by a broadcast window message, to bring its window forward; the first raises
/// <see cref="ArgsReceived"/> on the listener thread.
/// </summary>
public static class SingleInstanceHelper
{
    // A test gives its own name, so a run beside a live instance never crosses it.
    internal static string PipeName = "NorroLor_SingleInstance_Pipe";
    private const int ConnectTimeoutMs = 3000;
    private static readonly IntPtr HWND_BROADCAST = new(0xFFFF);
    private const int ASFW_ANY = -1;

    private static CancellationTokenSource? _listenerCts;
    private static int? _wmShowAlsatia;

    /// <summary>Where the listener writes what it does; set by the first instance.</summary>
    public static Action<string>? PipeListenerLog { get; set; }

    /// <summary>Raised in the first instance with the arguments a second instance was started with.</summary>
    public static event Action<string[]>? ArgsReceived;

    /// <summary>Registered once per session, so both instances get the same message number.</summary>
    public static int WM_SHOWALSATIA => _wmShowAlsatia ??= RegisterWindowMessage("WM_SHOWALSATIA_NorroLor");

    /// <summary>Called by the second instance just before it exits.</summary>
    public static void ActivateExistingInstance(string[] args)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            client.Connect(ConnectTimeoutMs);
            var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(args));
            client.Write(payload, 0, payload.Length);
            client.Flush();
        }
        catch (Exception)
        {
            // The first instance is not listening (still starting or hung): a provisioning link's
            // token goes to the pending file, which that instance's watcher (or its post-init drain)
            // consumes; other arguments are lost. The window is still asked to come forward.
            foreach (var arg in args)
            {
                if (!Uri.TryCreate(arg, UriKind.Absolute, out var uri) || uri.Scheme != "norrolor" ||
                    !uri.Host.Equals("provision", StringComparison.OrdinalIgnoreCase)) continue;
                var token = uri.Query.TrimStart('?').Split('&').Select(kv => kv.Split('=', 2))
                    .Where(kv => kv.Length == 2 && Uri.UnescapeDataString(kv[0]) == "token")
                    .Select(kv => Uri.UnescapeDataString(kv[1])).FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(token)) PendingProvisionToken.Write(token);
            }
        }

        try
        {
            // This process was started by the user, so it may hand the foreground right on.
            AllowSetForegroundWindow(ASFW_ANY);
            PostMessage(HWND_BROADCAST, WM_SHOWALSATIA, IntPtr.Zero, IntPtr.Zero);
        }
        catch (Exception) { /* no user32 (not Windows) */ }
    }

    public static void StartPipeListener()
    {
        if (_listenerCts != null) return;
        var cts = new CancellationTokenSource();
        _listenerCts = cts;
        _ = Task.Run(() => ListenAsync(cts.Token));
    }

    public static void StopPipeListener()
    {
        var cts = Interlocked.Exchange(ref _listenerCts, null);
        cts?.Cancel();
    }

    private static async Task ListenAsync(CancellationToken ct)
    {
        PipeListenerLog?.Invoke("[Pipe] Listener started on " + PipeName);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // One connection at a time: each second instance sends one message and closes.
                await using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(ct);
                using var reader = new StreamReader(server, Encoding.UTF8);
                var text = await reader.ReadToEndAsync(ct);
                var args = JsonSerializer.Deserialize<string[]>(text) ?? [];
                PipeListenerLog?.Invoke($"[Pipe] Received {args.Length} arg(s) from a second instance");
                ArgsReceived?.Invoke(args);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                PipeListenerLog?.Invoke("[Pipe] Listener error: " + ex.Message);
                // A broken message is dropped; a pipe that cannot be created is retried after a pause.
                try { await Task.Delay(1000, ct); } catch (OperationCanceledException) { break; }
            }
        }
        PipeListenerLog?.Invoke("[Pipe] Listener stopped");
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterWindowMessage(string message);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);
}
