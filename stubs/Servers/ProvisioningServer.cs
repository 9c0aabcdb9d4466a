// Stands in for the provisioning portal (/api/provisioning/*) and its agent WebSocket (/ws/phone) that
// ProvisioningService uses. It serves one licence key and the extensions added to it: lists them,
// configures one for a machine (issuing a session token and the extension's provisioning block:
// sip, ami, agent_ws, popup_config, locked_settings), answers status and heartbeat for the sessions it
// issued, and deprovisions them. On the WebSocket a client authenticates with a session token it issued;
// a test asks it to send incoming_call / call_update / call_end frames for an extension's call.
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace NorroLor.Stubs.Servers;

public sealed class ProvisioningServer : LoopbackServer
{
    private sealed record Session(string Token, string Extension, string MachineId, string Platform);

    private readonly string _licenseKey;
    private readonly string _sipDomain;
    private readonly Dictionary<string, (string DisplayName, string Password)> _extensions = new();
    private readonly Dictionary<string, Session> _sessions = new();                        // by token
    private readonly Dictionary<string, (WebSocket Ws, SemaphoreSlim Send)> _agents = new(); // by token

    public string ServerName { get; init; } = "Local PBX";
    public int SipPort { get; init; } = 5060;
    public string SipTransport { get; init; } = "udp";
    /// <summary>Direct AMI access handed to provisioned phones; null hands none.</summary>
    public (string Host, int Port, string Username, string Secret)? Ami { get; init; }
    public Dictionary<string, bool> PopupConfig { get; init; } = new();
    public List<string> LockedSettings { get; init; } = new();

    public ProvisioningServer(string licenseKey, string sipDomain)
    {
        _licenseKey = licenseKey;
        _sipDomain = sipDomain;
    }

    public void AddExtension(string extension, string displayName, string password)
    {
        lock (_lock) _extensions[extension] = (displayName, password);
    }

    /// <summary>Extensions that hold a session now.</summary>
    public List<string> ProvisionedExtensions { get { lock (_lock) return _sessions.Values.Select(s => s.Extension).ToList(); } }

    protected override async Task HandleAsync(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath;
        if (path == "/ws/phone" && ctx.Request.IsWebSocketRequest)
        {
            await ServeAgentAsync(ctx);
            return;
        }
        if (ctx.Request.HttpMethod != "POST" || !path.StartsWith("/api/provisioning/"))
        {
            Reply(ctx.Response, 404, new { code = "NOT_FOUND", message = "Not found." });
            return;
        }
        var body = ReadJson(ctx.Request);
        if (Str(body, "license_key") != _licenseKey || Str(body, "machine_id") is not { Length: > 0 } machineId)
        {
            Reply(ctx.Response, 403, new { code = "PROVISIONING_NOT_AVAILABLE", message = "Provisioning is not available for this licence." });
            return;
        }
        lock (_lock)
        {
            (int Status, object Body) reply = path["/api/provisioning/".Length..] switch
            {
                "extensions" => (200, Extensions(machineId)),
                "configure" => Configure(body!.Value, machineId),
                "status" => SessionOf(body, machineId) is { } s
                    ? (200, new { success = true, status = "active", agent_online = _agents.ContainsKey(s.Token) })
                    : (404, (object)new { code = "SESSION_EXPIRED", message = "Session has expired." }),
                "heartbeat" => SessionOf(body, machineId) is not null
                    ? (200, new { status = "active" })
                    : (410, (object)new { code = "SESSION_REVOKED", message = "Session was revoked." }),
                "deprovision" => Deprovision(body, machineId),
                _ => (404, new { code = "NOT_FOUND", message = "Not found." }),
            };
            Reply(ctx.Response, reply.Status, reply.Body);
        }
    }

    private object Extensions(string machineId) => new
    {
        server_name = ServerName,
        extensions = _extensions.OrderBy(e => e.Key).Select(e =>
        {
            var holder = _sessions.Values.FirstOrDefault(s => s.Extension == e.Key);
            return new
            {
                extension = e.Key,
                display_name = e.Value.DisplayName,
                available = holder is null || holder.MachineId == machineId,
                logged_in_platform = holder?.Platform,
            };
        }).ToList(),
    };

    private (int, object) Configure(JsonElement body, string machineId)
    {
        var ext = Str(body, "sip_extension") ?? "";
        if (!_extensions.TryGetValue(ext, out var e))
            return (404, new { code = "EXTENSION_NOT_FOUND", message = $"Extension {ext} not found." });
        var held = _sessions.Values.FirstOrDefault(s => s.Extension == ext);
        if (held is not null && held.MachineId != machineId)
            return (409, new { code = "EXTENSION_IN_USE", message = $"Extension {ext} is in use on another device." });
        if (held is not null)
            EndSession(held.Token); // the same machine configuring again gets a fresh session

        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        _sessions[token] = new Session(token, ext, machineId, Str(body, "platform") ?? "");
        var provisioning = new Dictionary<string, object>
        {
            ["sip"] = new
            {
                domain = _sipDomain, port = SipPort, transport = SipTransport,
                username = ext, auth_username = ext, password = e.Password, display_name = e.DisplayName,
            },
            ["agent_ws"] = new { url = WsUrl + "/ws/phone", server_id = 1 },
            ["popup_config"] = PopupConfig,
            ["locked_settings"] = LockedSettings,
        };
        if (Ami is { } ami)
            provisioning["ami"] = new { direct_enabled = true, host = ami.Host, port = ami.Port, username = ami.Username, password = ami.Secret };
        return (200, new
        {
            success = true,
            session_token = token,
            provisioned_at = DateTime.UtcNow.ToString("O"),
            server_name = ServerName,
            provisioning,
        });
    }

    private (int, object) Deprovision(JsonElement? body, string machineId)
    {
        if (SessionOf(body, machineId) is not { } s)
            return (404, new { code = "SESSION_EXPIRED", message = "Session has expired." });
        EndSession(s.Token);
        return (200, new { success = true });
    }

    private Session? SessionOf(JsonElement? body, string machineId) =>
        Str(body, "session_token") is { } token && _sessions.TryGetValue(token, out var s) && s.MachineId == machineId ? s : null;

    private void EndSession(string token)
    {
        _sessions.Remove(token);
        if (_agents.Remove(token, out var agent))
            _ = agent.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "deprovisioned", CancellationToken.None);
    }

    // ─── Agent WebSocket ───

    private async Task ServeAgentAsync(HttpListenerContext ctx)
    {
        var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
        var send = new SemaphoreSlim(1, 1);
        string? token = null;
        try
        {
            while (await ReceiveJsonAsync(ws) is { } msg)
            {
                switch (Str(msg, "type"))
                {
                    case "auth":
                        bool known;
                        lock (_lock)
                        {
                            token = Str(msg, "session_token");
                            known = token is not null && _sessions.ContainsKey(token);
                            if (known) _agents[token!] = (ws, send);
                        }
                        if (!known)
                        {
                            await SendAsync(ws, send, new { type = "auth_error", message = "Unknown session token." });
                            await ws.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "auth", CancellationToken.None);
                            return;
                        }
                        await SendAsync(ws, send, new
                        {
                            type = "auth_ok",
                            data = new { agent_online = true },
                            config = new { heartbeat_interval = 60, reconnect_delay = 5, reconnect_max_delay = 60 },
                        });
                        break;
                    case "heartbeat" when token is not null:
                        await SendAsync(ws, send, new { type = "heartbeat_ack" });
                        break;
                }
            }
        }
        catch (WebSocketException) { }
        finally
        {
            lock (_lock)
                if (token is not null && _agents.TryGetValue(token, out var a) && a.Ws == ws) _agents.Remove(token);
        }
    }

    /// <summary>Sends a call frame (incoming_call, call_update or call_end) for a call ringing on the
    /// extension to the phone authenticated with that extension's session.</summary>
    public async Task SendCallEventAsync(string type, string extension, string uniqueId, string callerNumber,
        string? callerName = null, string? did = null, string? queueName = null)
    {
        if (type is not ("incoming_call" or "call_update" or "call_end"))
            throw new ArgumentException("not a call frame: " + type, nameof(type));
        (WebSocket Ws, SemaphoreSlim Send) agent;
        lock (_lock)
        {
            var session = _sessions.Values.FirstOrDefault(s => s.Extension == extension)
                ?? throw new InvalidOperationException($"extension {extension} is not provisioned");
            if (!_agents.TryGetValue(session.Token, out agent))
                throw new InvalidOperationException($"no phone connected for extension {extension}");
        }
        await SendAsync(agent.Ws, agent.Send, new
        {
            type,
            data = new
            {
                unique_id = uniqueId,
                caller_id_num = callerNumber,
                caller_id_name = callerName,
                did,
                queue_name = queueName,
                destination_extension = extension,
                direction = "inbound",
                channel = $"PJSIP/{callerNumber}-{uniqueId}",
            },
        });
    }

    private static async Task SendAsync(WebSocket ws, SemaphoreSlim gate, object payload)
    {
        await gate.WaitAsync();
        try { await SendJsonAsync(ws, payload); }
        finally { gate.Release(); }
    }
}
