// Shared listener for the replacements in this folder (licence server, provisioning portal, feedback
// endpoint, update feed, usage/presence server, and through LocalHttpServer the plain HTTP ones): an
// HttpListener on 127.0.0.1 at a free port that hands each request (WebSocket upgrades included) to the
// server's own async handler.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace NorroLor.Stubs.Servers;

public abstract class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>Held data is read and changed under this lock.</summary>
    protected readonly object _lock = new();

    /// <summary>Base address without a trailing slash, e.g. http://127.0.0.1:41234</summary>
    public string Url { get; }

    /// <summary>The same address for WebSocket clients, e.g. ws://127.0.0.1:41234</summary>
    public string WsUrl => "ws" + Url[4..];

    protected LoopbackServer()
    {
        // HttpListener cannot bind port 0 itself: ask the system for a free port first.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(async () =>
            {
                try { await HandleAsync(ctx); }
                catch (Exception ex)
                {
                    try { Reply(ctx.Response, 500, new { message = ex.Message }); } catch { }
                }
                finally
                {
                    if (!ctx.Request.IsWebSocketRequest) { try { ctx.Response.Close(); } catch { } }
                }
            });
        }
    }

    /// <summary>Answers one request, or serves one WebSocket until it closes.</summary>
    protected abstract Task HandleAsync(HttpListenerContext ctx);

    /// <summary>The request body as JSON; null when it is missing or not JSON.</summary>
    protected static JsonElement? ReadJson(HttpListenerRequest req)
    {
        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
        try { return JsonDocument.Parse(reader.ReadToEnd()).RootElement.Clone(); }
        catch (JsonException) { return null; }
    }

    protected static string? Str(JsonElement? obj, string name) =>
        obj is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    protected static void Reply(HttpListenerResponse res, int status, object body) =>
        ReplyBytes(res, status, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body)), "application/json");

    protected static void ReplyBytes(HttpListenerResponse res, int status, byte[] bytes, string contentType)
    {
        res.StatusCode = status;
        res.ContentType = contentType;
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>Reads one whole text message; null once the client closes.</summary>
    protected static async Task<JsonElement?> ReceiveJsonAsync(WebSocket ws)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await ws.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); } catch { }
                return null;
            }
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            try { return JsonDocument.Parse(message.ToArray()).RootElement.Clone(); }
            catch (JsonException) { message.SetLength(0); }
        }
    }

    protected static Task SendJsonAsync(WebSocket ws, object payload) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload)), WebSocketMessageType.Text, true, CancellationToken.None);

    public virtual void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}
