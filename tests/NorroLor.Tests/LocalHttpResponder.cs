using System.Net;
using System.Text;
using NorroLor.Stubs.Servers;

namespace NorroLor.Tests;

/// <summary>
/// A one-reply HTTP listener on 127.0.0.1 (port 0) for the service tests: every request gets the
/// status and body the test gave it; the last request body is kept.
/// </summary>
internal sealed class LocalHttpResponder(int status, string body) : LoopbackServer
{
    public string? LastRequestBody { get; private set; }
    public string BaseUrl => Url;

    protected override async Task HandleAsync(HttpListenerContext ctx)
    {
        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        LastRequestBody = await reader.ReadToEndAsync();
        ReplyBytes(ctx.Response, status, Encoding.UTF8.GetBytes(body), "application/json");
    }
}
