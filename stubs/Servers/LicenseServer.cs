// Stands in for the licensing server's licence API (/api/license/*) that LicenseService and
// ProvisionConsumeService call. It holds no licence and ALWAYS refuses: activate → INVALID_KEY, verify,
// heartbeat, deactivate and the seat requests → NOT_ACTIVATED, consume → INVALID_CODE, features and
// packages → 403. It never hands out a token. Malformed requests get 422. Each request is recorded.
using System.Net;
using System.Text.Json;

namespace NorroLor.Stubs.Servers;

public sealed class LicenseServer : LoopbackServer
{
    private readonly Dictionary<string, object>? _freeFeatures;
    private readonly List<(string Path, JsonElement? Body)> _requests = new();

    /// <param name="freeFeatures">The free-tier feature map this server ships with a NOT_ACTIVATED
    /// refusal (as the real server does with DISABLED); null sends none.</param>
    public LicenseServer(Dictionary<string, object>? freeFeatures = null) => _freeFeatures = freeFeatures;

    /// <summary>Every request received: path and JSON body (null for GET).</summary>
    public List<(string Path, JsonElement? Body)> Requests { get { lock (_lock) return _requests.ToList(); } }

    protected override Task HandleAsync(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var path = req.Url!.AbsolutePath;
        var body = req.HttpMethod == "POST" ? ReadJson(req) : null;
        lock (_lock) _requests.Add((path, body));

        if (req.HttpMethod == "GET" && path is "/api/license/features" or "/api/license/packages")
        {
            Reply(ctx.Response, 403, new { code = "FORBIDDEN", message = "No licence." });
            return Task.CompletedTask;
        }
        if (req.HttpMethod != "POST" || !path.StartsWith("/api/license/"))
        {
            Reply(ctx.Response, 404, new { code = "NOT_FOUND", message = "Not found." });
            return Task.CompletedTask;
        }
        var endpoint = path["/api/license/".Length..];
        // consume takes the provisioning token or the administrator's code instead of a key.
        if (endpoint != "consume" && (Str(body, "license_key") is not { Length: > 0 } || Str(body, "machine_id") is not { Length: > 0 }))
        {
            Reply(ctx.Response, 422, new { code = "VALIDATION_ERROR", message = "license_key and machine_id are required." });
            return Task.CompletedTask;
        }
        switch (endpoint)
        {
            case "activate":
                Reply(ctx.Response, 404, new { code = "INVALID_KEY", message = "License key not found." });
                break;
            case "verify" or "heartbeat" or "deactivate" or "evict-candidates" or "evict":
                Reply(ctx.Response, 403, _freeFeatures is null
                    ? new Dictionary<string, object> { ["code"] = "NOT_ACTIVATED", ["message"] = "License is not activated on this machine." }
                    : new Dictionary<string, object> { ["code"] = "NOT_ACTIVATED", ["message"] = "License is not activated on this machine.", ["features"] = _freeFeatures });
                break;
            case "consume":
                Reply(ctx.Response, 404, new { code = "INVALID_CODE", message = "Unknown or used provisioning code." });
                break;
            default:
                Reply(ctx.Response, 404, new { code = "NOT_FOUND", message = "Not found." });
                break;
        }
        return Task.CompletedTask;
    }
}
