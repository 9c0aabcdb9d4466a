// Shared base of the HTTP replacements in this folder that answer plain requests (HubSpot, Odoo,
// Custom API, SMSwapi, remote phonebook): the LoopbackServer listener, one request handled at a time.
using System.Net;
using System.Text;

namespace NorroLor.Stubs.Servers;

public abstract class LocalHttpServer : LoopbackServer
{
    protected override Task HandleAsync(HttpListenerContext ctx)
    {
        lock (_lock) Handle(ctx.Request, ctx.Response);
        return Task.CompletedTask;
    }

    /// <summary>Answers one request; runs under a lock, so the held data needs no other locking.</summary>
    protected abstract void Handle(HttpListenerRequest req, HttpListenerResponse res);

    protected static string ReadBody(HttpListenerRequest req)
    {
        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    protected static void ReplyText(HttpListenerResponse res, int status, string text, string contentType) =>
        ReplyBytes(res, status, Encoding.UTF8.GetBytes(text), contentType);

    protected static string Digits(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());
}
