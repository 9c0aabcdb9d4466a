/*
 * Keeps a WebSocket open to a presence endpoint, sending a hello message on connect and a ping
 * every 25 seconds. Connect disposes any previous socket and then runs connect, hello and receive
 * loop on a background task. A connection or receive failure, or a server close, calls
 * ScheduleReconnect, which waits with backoff and jitter before calling Connect again.
 * StartupConnect and EnsureConnected reset the backoff and connect at once. DisconnectForSleep and
 * Dispose cancel the current token so the receive loop exits without scheduling a reconnect, and
 * _disposed stops any pending work from reconnecting.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using NorroLor.Helpers;

namespace NorroLor.Services;

/// <summary>
/// WebSocket presence connection to PBX.
/// Reports machine ID, platform, version, and license to the server on connect.
/// Keeps the connection alive with periodic pings.
/// </summary>
public class PresenceService : IDisposable
{
    /// <summary>
    /// The endpoint is read on each connection attempt.
    /// </summary>
    internal static string PresenceWsUrl = "wss://pbxtools.example/ws/presence";

    private const double PingIntervalSeconds = 25;
    private const double InitialReconnectDelaySeconds = 5;
    private const double MaxReconnectDelaySeconds = 60;
    private const double LongReconnectDelaySeconds = 300;

    private readonly LogService _log;
    private readonly LicenseService _license;

    private ClientWebSocket? _wsClient;
    private CancellationTokenSource? _wsCts;
    private System.Timers.Timer? _pingTimer;
    private CancellationTokenSource? _reconnectCts;
    private int _reconnectAttempts;
    private bool _disposed;
    /// <summary>
    /// Grows on each scheduled reconnect and returns to the initial value after a successful
    /// connect.
    /// </summary>
    private double _reconnectDelay = InitialReconnectDelaySeconds;

    public PresenceService(LogService log, LicenseService license)
    {
        _log = log;
        _license = license;
    }

    public void StartupConnect()
    {
        if (_disposed) return;
        _log.Info("[Presence] Startup — connecting");
        _reconnectAttempts = 0;
        _reconnectDelay = InitialReconnectDelaySeconds;
        Connect();
    }

    private void Connect()
    {
        if (_disposed) return;
        // Stops the old ping timer and disposes the previous socket and token before new ones
        // replace them.
        CleanupSocket();

        var cts = new CancellationTokenSource();
        var client = new ClientWebSocket();
        _wsCts = cts;
        _wsClient = client;

        // The task uses the local client and cts, so a later Connect replacing the fields cannot
        // redirect this run to another socket.
        _ = Task.Run(async () =>
        {
            try
            {
                await client.ConnectAsync(new Uri(PresenceWsUrl), cts.Token);
                _log.Info("[Presence] Connected — sending hello");
                // A successful connect resets the backoff, so the next failure starts from a short
                // delay again.
                _reconnectAttempts = 0;
                _reconnectDelay = InitialReconnectDelaySeconds;

                await SendHelloAsync(client, cts.Token);
                StartPingTimer();
                await ReceiveLoopAsync(client, cts.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _log.Warning("[Presence] Connection error: " + ex.Message);
                if (!_disposed) ScheduleReconnect();
            }
        });
    }

    private async Task SendHelloAsync(ClientWebSocket client, CancellationToken ct)
    {
        var payload = new Dictionary<string, object?>
        {
            ["type"] = "hello",
            ["machine_id"] = MachineIdHelper.GetMachineId(),
            ["platform"] = "windows",
            ["app_version"] = VersionHelper.AppVersion,
            ["license_key"] = _license.LicenseKey ?? "",
        };

        await SendJsonAsync(client, payload, ct);
    }

    private static async Task SendJsonAsync(ClientWebSocket client, object payload, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(payload);
        var bytes = Encoding.UTF8.GetBytes(json);
        await client.SendAsync(
            new ArraySegment<byte>(bytes),
            WebSocketMessageType.Text,
            endOfMessage: true,
            ct);
    }

    private void StartPingTimer()
    {
        _pingTimer?.Stop();
        _pingTimer?.Dispose();
        _pingTimer = new System.Timers.Timer(PingIntervalSeconds * 1000)
        {
            AutoReset = true,
        };
        _pingTimer.Elapsed += async (_, _) =>
        {
            // Reads the current fields on each tick rather than captured values, and skips the
            // send unless that socket is open.
            var ws = _wsClient;
            var cts = _wsCts;
            if (ws is null || cts is null || ws.State != WebSocketState.Open)
                return;

            try
            {
                var ping = new Dictionary<string, object?>
                {
                    ["type"] = "ping",
                };
                await SendJsonAsync(ws, ping, cts.Token);
            }
            catch (Exception ex)
            {
                _log.Warning("[Presence] Ping failed: " + ex.Message);
            }
        };
        _pingTimer.Start();
    }

    private async Task ReceiveLoopAsync(ClientWebSocket client, CancellationToken ct)
    {
        // Incoming data is read and discarded; the loop only watches for a Close message, errors
        // or cancellation.
        var buffer = new byte[1024];
        while (client.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            WebSocketReceiveResult result;
            try
            {
                result = await client.ReceiveAsync(
                    new ArraySegment<byte>(buffer), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Receive errors are handled here and the loop breaks normally, so the outer catch
                // in Connect does not schedule a second reconnect.
                _log.Warning("[Presence] Receive error: " + ex.Message);
                if (!_disposed) ScheduleReconnect();
                break;
            }

            if (result.MessageType == WebSocketMessageType.Close)
            {
                _log.Info("[Presence] Server closed connection");
                if (!_disposed) ScheduleReconnect();
                return;
            }
        }
    }

    private void ScheduleReconnect()
    {
        if (_disposed) return;

        // Cancelling any pending delay leaves at most one delayed Connect waiting.
        _reconnectCts?.Cancel();
        _reconnectAttempts++;

        // Starting from 5 seconds, the delay doubles to 10, 20, 40 and then caps at 60; after more
        // than ten attempts it switches to 300 seconds.
        if (_reconnectAttempts > 10)
            _reconnectDelay = LongReconnectDelaySeconds;
        else
            _reconnectDelay = Math.Min(_reconnectDelay * 2, MaxReconnectDelaySeconds);

        // Multiplies by a factor between 0.5 and 1.0, so a 60-second delay becomes a wait of 30 to
        // 60 seconds.
        var jittered = _reconnectDelay * (0.5 + Random.Shared.NextDouble() * 0.5);
        _log.Info($"[Presence] Reconnect in {(int)jittered}s (attempt {_reconnectAttempts})");

        var cts = new CancellationTokenSource();
        _reconnectCts = cts;
        var token = cts.Token;

        _ = Task.Run(async () =>
        {
            try { await Task.Delay(TimeSpan.FromSeconds(jittered), token); }
            catch (OperationCanceledException) { return; }
            // Re-checks after the delay in case Dispose ran while it waited.
            if (!token.IsCancellationRequested && !_disposed)
                Connect();
        });
    }

    public void EnsureConnected()
    {
        if (_disposed) return;
        // An open or connecting socket is left alone; any other state, including a closed or
        // aborted socket left after sleep, triggers an immediate connect with reset backoff.
        if (_wsClient?.State == WebSocketState.Open ||
            _wsClient?.State == WebSocketState.Connecting)
            return;

        _reconnectCts?.Cancel();
        _reconnectCts = null;
        _reconnectAttempts = 0;
        _reconnectDelay = InitialReconnectDelaySeconds;
        _log.Info("[Presence] EnsureConnected — re-arming");
        Connect();
    }

    public void DisconnectForSleep()
    {
        _log.Info("[Presence] Pausing for sleep — disconnecting");
        _pingTimer?.Stop();
        _pingTimer?.Dispose();
        _pingTimer = null;
        _reconnectCts?.Cancel();
        _reconnectCts = null;
        var ws = _wsClient;
        try
        {
            if (ws?.State == WebSocketState.Open)
                _ = ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "sleep", CancellationToken.None);
        }
        catch { }
        // Cancelling the token makes the receive loop exit through OperationCanceledException,
        // which schedules no reconnect.
        _wsCts?.Cancel();
    }

    private void CleanupSocket()
    {
        _pingTimer?.Stop();
        _pingTimer?.Dispose();
        _pingTimer = null;

        try
        {
            if (_wsClient?.State == WebSocketState.Open ||
                _wsClient?.State == WebSocketState.Connecting)
                _ = _wsClient.CloseAsync(WebSocketCloseStatus.NormalClosure, "reconnect", CancellationToken.None);
        }
        catch { }

        _wsCts?.Cancel();
        _wsCts?.Dispose();
        _wsCts = null;
        _wsClient?.Dispose();
        _wsClient = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before cleanup so in-flight tasks see it and skip ScheduleReconnect and Connect.
        _disposed = true;
        _log.Info("[Presence] Shutting down");
        _reconnectCts?.Cancel();
        _reconnectCts = null;
        CleanupSocket();
    }
}
