// Stands in for the PBX's Asterisk Manager Interface (TCP, "Key: Value" lines, a blank line ends each
// message) as AMIService uses it: greeting, Login checked against the user and secret it holds (a failed
// login is answered with an error and the connection closed, as Asterisk does), Ping, Logoff, ActionID
// echoed on every response. PlayCall / Hangup send a call's events (Newchannel, VarSet FROM_DID, Newexten
// NoOp "IVR:<name>", VarSet QUEUENAME, Hangup) to every logged-in session. Given a certificate, it speaks
// AMI over TLS.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace NorroLor.Stubs.Servers;

public sealed class AmiServer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly string _user, _secret;
    private readonly X509Certificate2? _certificate;
    private readonly List<Stream> _sessions = new();
    private int _channelSeq;

    public int Port { get; }

    public AmiServer(string user, string secret, X509Certificate2? certificate = null)
    {
        (_user, _secret, _certificate) = (user, secret, certificate);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(AcceptLoopAsync);
    }

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; }
            _ = Task.Run(() => SessionAsync(client));
        }
    }

    private async Task SessionAsync(TcpClient client)
    {
        using var _ = client;
        Stream stream = client.GetStream();
        if (_certificate != null)
        {
            var tls = new SslStream(stream);
            try { await tls.AuthenticateAsServerAsync(_certificate); } catch { return; }
            stream = tls;
        }
        Write(stream, "Asterisk Call Manager/5.0.2\r\n");
        var buffer = new StringBuilder();
        var chunk = new byte[4096];
        bool loggedIn = false;
        try
        {
            while (true)
            {
                int n = await stream.ReadAsync(chunk);
                if (n == 0) break;
                buffer.Append(Encoding.UTF8.GetString(chunk, 0, n));
                int end;
                while ((end = buffer.ToString().IndexOf("\r\n\r\n", StringComparison.Ordinal)) >= 0)
                {
                    var frame = buffer.ToString(0, end);
                    buffer.Remove(0, end + 4);
                    var h = frame.Split("\r\n").Select(l => l.Split(':', 2)).Where(p => p.Length == 2)
                        .GroupBy(p => p[0].Trim(), StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.First()[1].Trim(), StringComparer.OrdinalIgnoreCase);
                    var id = h.TryGetValue("ActionID", out var a) ? $"ActionID: {a}\r\n" : "";
                    switch (h.GetValueOrDefault("Action")?.ToLowerInvariant())
                    {
                        case "login":
                            if (h.GetValueOrDefault("Username") == _user && h.GetValueOrDefault("Secret") == _secret)
                            {
                                loggedIn = true;
                                Write(stream, $"Response: Success\r\n{id}Message: Authentication accepted\r\n\r\n");
                                lock (_sessions) _sessions.Add(stream);
                            }
                            else
                            {
                                Write(stream, $"Response: Error\r\n{id}Message: Authentication failed\r\n\r\n");
                                return;
                            }
                            break;
                        // Logoff sent before Login also gets Permission denied here, whereas
                        // Asterisk accepts Logoff without a login.
                        case var _ when !loggedIn:
                            Write(stream, $"Response: Error\r\n{id}Message: Permission denied\r\n\r\n");
                            break;
                        // Asterisk also sends a Timestamp line with the Pong; this stub sends only
                        // Ping: Pong.
                        case "ping":
                            Write(stream, $"Response: Success\r\n{id}Ping: Pong\r\n\r\n");
                            break;
                        case "logoff":
                            Write(stream, $"Response: Goodbye\r\n{id}Message: Thanks for all the fish.\r\n\r\n");
                            return;
                        default:
                            Write(stream, $"Response: Error\r\n{id}Message: Invalid/unknown command\r\n\r\n");
                            break;
                    }
                }
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        finally { lock (_sessions) _sessions.Remove(stream); }
    }

    private static void Write(Stream s, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        lock (s) s.Write(bytes, 0, bytes.Length);
    }

    /// <summary>Plays an incoming call from a trunk to every logged-in session; returns its Uniqueid.</summary>
    public string PlayCall(string callerId, string did, string? ivrName = null, string ivrContext = "ivr-1", string? queue = null)
    {
        int seq = Interlocked.Increment(ref _channelSeq);
        var uniqueId = $"{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.{seq}";
        var channel = $"PJSIP/trunk-{seq:x8}";
        var common = $"Channel: {channel}\r\nCallerIDNum: {callerId}\r\nUniqueid: {uniqueId}\r\nLinkedid: {uniqueId}\r\n";
        var events = new List<string>
        {
            $"Event: Newchannel\r\nPrivilege: call,all\r\n{common}ChannelState: 0\r\nChannelStateDesc: Down\r\nCallerIDName: <unknown>\r\nContext: from-trunk\r\nExten: {did}\r\nPriority: 1\r\n\r\n",
            $"Event: VarSet\r\nPrivilege: dialplan,all\r\n{common}Variable: FROM_DID\r\nValue: {did}\r\n\r\n",
        };
        if (ivrName != null)
            events.Add($"Event: Newexten\r\nPrivilege: dialplan,all\r\n{common}Context: {ivrContext}\r\nExtension: s\r\nPriority: 1\r\nApplication: NoOp\r\nAppData: IVR: {ivrName}\r\n\r\n");
        if (queue != null)
            events.Add($"Event: VarSet\r\nPrivilege: dialplan,all\r\n{common}Variable: QUEUENAME\r\nValue: {queue}\r\n\r\n");
        Broadcast(events);
        return uniqueId;
    }

    /// <summary>
    /// Asterisk's Hangup event also names the Channel and caller; this stub sends only Uniqueid and
    /// the cause.
    /// </summary>
    public void Hangup(string uniqueId) =>
        Broadcast(new() { $"Event: Hangup\r\nPrivilege: call,all\r\nUniqueid: {uniqueId}\r\nCause: 16\r\nCause-txt: Normal Clearing\r\n\r\n" });

    /// <summary>
    /// Asterisk sends events only to sessions whose read permissions and event mask allow them;
    /// this stub sends every event to every logged-in session.
    /// </summary>
    private void Broadcast(List<string> events)
    {
        List<Stream> targets;
        lock (_sessions) targets = _sessions.ToList();
        foreach (var s in targets)
            foreach (var e in events)
                try { Write(s, e); } catch { }
    }

    public void Dispose()
    {
        _listener.Stop();
        lock (_sessions) foreach (var s in _sessions) try { s.Dispose(); } catch { }
    }
}
