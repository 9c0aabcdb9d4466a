using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NorroLor.Tests;

/// <summary>
/// A one-reply HTTP listener on 127.0.0.1 (port 0) for the service tests: every request gets the
/// status and body the test gave it; the last request body is kept.
/// </summary>
internal sealed class LocalHttpResponder : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly int _status;
    private readonly string _body;

    public string? LastRequestBody { get; private set; }
    public string BaseUrl => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";

    public LocalHttpResponder(int status, string body)
    {
        _status = status;
        _body = body;
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            using (client)
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.UTF8);
                var length = 0;
                string? line;
                while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync()))
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        length = int.Parse(line["Content-Length:".Length..].Trim());
                var body = new char[length];
                var read = 0;
                while (read < length) read += await reader.ReadAsync(body, read, length - read);
                LastRequestBody = new string(body);
                var payload = Encoding.UTF8.GetBytes(_body);
                var head = $"HTTP/1.1 {_status} Reply\r\nContent-Type: application/json\r\n" +
                           $"Content-Length: {payload.Length}\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
                await stream.WriteAsync(payload);
            }
        }
    }

    public void Dispose() => _listener.Stop();
}
