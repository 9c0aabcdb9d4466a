// Stands in for the usage/presence server: the usage report endpoint (POST /api/usage/report) that
// UsageStatsService posts its daily counters to, and the presence WebSocket (/ws/presence) that
// PresenceService sends hello and ping to. It records what it receives; a report without machine_id
// or report_date gets 422.
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;

namespace NorroLor.Stubs.Servers;

public sealed class PbxToolsServer : LoopbackServer
{
    private readonly List<JsonElement> _reports = new();
    private readonly List<JsonElement> _presence = new();

    public List<JsonElement> Reports { get { lock (_lock) return _reports.ToList(); } }
    /// <summary>Every presence message received (hello, ping), in order.</summary>
    public List<JsonElement> PresenceMessages { get { lock (_lock) return _presence.ToList(); } }

    protected override async Task HandleAsync(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath;
        if (path == "/ws/presence" && ctx.Request.IsWebSocketRequest)
        {
            var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            try
            {
                while (await ReceiveJsonAsync(ws) is { } msg)
                    lock (_lock) _presence.Add(msg);
            }
            catch (WebSocketException) { }
            return;
        }
        if (ctx.Request.HttpMethod == "POST" && path == "/api/usage/report")
        {
            var report = ReadJson(ctx.Request);
            if (Str(report, "machine_id") is not { Length: > 0 } || Str(report, "report_date") is not { Length: > 0 })
            {
                Reply(ctx.Response, 422, new { message = "machine_id and report_date are required." });
                return;
            }
            lock (_lock) _reports.Add(report!.Value);
            Reply(ctx.Response, 200, new { status = "ok" });
            return;
        }
        Reply(ctx.Response, 404, new { message = "Not found." });
    }
}
