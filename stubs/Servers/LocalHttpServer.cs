// Shared listener for the HTTP replacements in this folder (HubSpot, Odoo, Custom API, SMSwapi,
// remote phonebook): an HttpListener on 127.0.0.1 at a free port, one request handled at a time.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace NorroLor.Stubs.Servers;

public abstract class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>Held data is read and changed under this lock.</summary>
    protected readonly object _lock = new();

    /// <summary>Base address without a trailing slash, e.g. http://127.0.0.1:41234</summary>
    public string Url { get; }

    protected LocalHttpServer()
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
            _ = Task.Run(() =>
            {
                try
                {
                    lock (_lock) Handle(ctx.Request, ctx.Response);
                }
                catch (Exception ex)
                {
                    try { Reply(ctx.Response, 500, new { error = ex.Message }); } catch { }
                }
                finally { try { ctx.Response.Close(); } catch { } }
            });
        }
    }

    /// <summary>Answers one request; runs under a lock, so the held data needs no other locking.</summary>
    protected abstract void Handle(HttpListenerRequest req, HttpListenerResponse res);

    protected static string ReadBody(HttpListenerRequest req)
    {
        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    protected static void Reply(HttpListenerResponse res, int status, object body) =>
        ReplyText(res, status, JsonSerializer.Serialize(body), "application/json");

    protected static void ReplyText(HttpListenerResponse res, int status, string text, string contentType)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        res.StatusCode = status;
        res.ContentType = contentType;
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes, 0, bytes.Length);
    }

    protected static string Digits(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}
