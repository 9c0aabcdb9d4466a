// Stands in for the update feed that UpdateService reads: serves the files published to it (the update
// manifest, an installer) by path, with their length; a manifest published for a channel goes only to a
// check that asks for that channel. Anything else is 404. It cannot sign a manifest: it serves the bytes
// it is given.
using System.Net;

namespace NorroLor.Stubs.Servers;

public sealed class UpdateFeedServer : LoopbackServer
{
    private readonly Dictionary<(string Path, string? Channel), (byte[] Data, string ContentType)> _files = new();
    private readonly List<string> _requested = new();

    /// <summary>Serves data at path (e.g. "/setup.exe") from now on; with a channel (e.g. "stable"), only
    /// to a request whose query asks for that channel.</summary>
    public void Publish(string path, byte[] data, string contentType = "application/json", string? channel = null)
    {
        lock (_lock) _files[(path, channel)] = (data, contentType);
    }

    /// <summary>Paths requested so far with their query, in order.</summary>
    public List<string> Requested { get { lock (_lock) return _requested.ToList(); } }

    protected override Task HandleAsync(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath;
        lock (_lock)
        {
            _requested.Add(ctx.Request.Url.PathAndQuery);
            if (ctx.Request.HttpMethod == "GET" && _files.TryGetValue((path, ctx.Request.QueryString["channel"]), out var f))
                ReplyBytes(ctx.Response, 200, f.Data, f.ContentType);
            else
                Reply(ctx.Response, 404, new { message = "Not found." });
        }
        return Task.CompletedTask;
    }
}
