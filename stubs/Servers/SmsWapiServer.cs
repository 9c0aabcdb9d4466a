// Stands in for the SMSwapi gateway API (https://smswapi.com/api) that SMSWapiService calls: the devices and
// WhatsApp accounts it holds, /send/sms and /send/whatsapp (multipart form) storing each message with an id,
// the sent/received lists read from that store, and /get/subscription with usage counted from what was sent.
// Every call is checked against the API secret. Times go out as the gateway sends them: epoch seconds of
// the server's EET wall clock.
using System.Net;
using System.Text.RegularExpressions;

namespace NorroLor.Stubs.Servers;

public sealed class SmsWapiServer : LocalHttpServer
{
    private sealed record Message(int Id, bool WhatsApp, bool Sent, string Phone, string Text, string? Device, int? Sim,
        string? Account, long Created);

    private readonly string _secret, _planName;
    private readonly int _smsLimit, _waLimit;
    private readonly List<(string Unique, string Name, string Manufacturer, string Version, bool Online)> _devices = new();
    private readonly List<(string Unique, string Phone)> _waAccounts = new();
    private readonly List<Message> _messages = new();
    private int _nextId = 1000;

    public SmsWapiServer(string secret, string planName = "Starter", int smsLimit = 100, int waLimit = 100)
        => (_secret, _planName, _smsLimit, _waLimit) = (secret, planName, smsLimit, waLimit);

    /// <summary>Base address the service calls, in the form of its own base (".../api").</summary>
    public string ApiUrl => Url + "/api";

    public void AddDevice(string unique, string name, string manufacturer = "", string version = "", bool online = true)
    { lock (_lock) _devices.Add((unique, name, manufacturer, version, online)); }

    public void AddWhatsAppAccount(string unique, string phone)
    { lock (_lock) _waAccounts.Add((unique, phone)); }

    /// <summary>A message arriving at one of the held devices (SMS) or WhatsApp accounts.</summary>
    public int Receive(string fromPhone, string text, string deviceOrAccount, bool whatsApp = false)
    {
        lock (_lock)
        {
            var m = new Message(_nextId++, whatsApp, false, fromPhone, text, whatsApp ? null : deviceOrAccount, whatsApp ? null : 1,
                whatsApp ? deviceOrAccount : null, ServerEpoch());
            _messages.Add(m);
            return m.Id;
        }
    }

    private static long ServerEpoch()
    {
        var eet = TimeZoneInfo.FindSystemTimeZoneById("E. Europe Standard Time");
        var now = DateTime.UtcNow;
        return new DateTimeOffset(now + eet.GetUtcOffset(now), TimeSpan.Zero).ToUnixTimeSeconds();
    }

    protected override void Handle(HttpListenerRequest req, HttpListenerResponse res)
    {
        var path = req.Url!.AbsolutePath;
        var form = req.HttpMethod == "POST" ? ParseMultipart(req) : new Dictionary<string, string>();
        var secret = req.HttpMethod == "POST" ? form.GetValueOrDefault("secret") : req.QueryString["secret"];
        if (secret != _secret)
        {
            Reply(res, 401, new { status = 401, message = "Invalid API secret supplied!", data = false });
            return;
        }
        int limit = int.TryParse(req.QueryString["limit"], out var l) ? l : 10;
        int page = int.TryParse(req.QueryString["page"], out var pg) ? Math.Max(pg, 1) : 1;
        object List(Func<Message, bool> which, Func<Message, object> shape) =>
            new { status = 200, message = "Messages", data = _messages.Where(which).OrderByDescending(m => m.Id)
                .Skip((page - 1) * limit).Take(limit).Select(shape).ToList() };

        switch (req.HttpMethod + " " + path)
        {
            case "GET /api/get/devices":
                Reply(res, 200, new { status = 200, message = "Devices", data = _devices.Take(limit).Select(d => new
                    { unique = d.Unique, name = d.Name, manufacturer = d.Manufacturer, version = d.Version, online = d.Online }).ToList() });
                break;
            case "GET /api/get/wa.accounts":
                Reply(res, 200, new { status = 200, message = "WhatsApp Accounts", data = _waAccounts.Take(limit).Select(a => new
                    { unique = a.Unique, phone = a.Phone }).ToList() });
                break;
            case "GET /api/get/subscription":
                Reply(res, 200, new { status = 200, message = "Subscription", data = new { name = _planName, usage = new Dictionary<string, object>
                {
                    ["sms_send"] = new { used = Count(false, true), limit = _smsLimit },
                    ["wa_send"] = new { used = Count(true, true), limit = _waLimit },
                    ["sms_received"] = Count(false, false),
                } } });
                break;
            case "GET /api/get/sms.sent":
                Reply(res, 200, List(m => !m.WhatsApp && m.Sent, m => new
                    { id = m.Id, device = m.Device, sim = m.Sim, phone = m.Phone, message = m.Text, status = "sent", created = m.Created }));
                break;
            case "GET /api/get/sms.received":
                Reply(res, 200, List(m => !m.WhatsApp && !m.Sent, m => new
                    { id = m.Id, device = m.Device, sim = m.Sim, phone = m.Phone, message = m.Text, created = m.Created }));
                break;
            case "GET /api/get/wa.sent":
                Reply(res, 200, List(m => m.WhatsApp && m.Sent, m => new
                    { id = m.Id, account = m.Account, recipient = m.Phone, message = m.Text, status = "sent", created = m.Created }));
                break;
            case "GET /api/get/wa.received":
                Reply(res, 200, List(m => m.WhatsApp && !m.Sent, m => new
                    { id = m.Id, account = m.Account, recipient = m.Phone, message = m.Text, created = m.Created }));
                break;
            case "POST /api/send/sms":
                Send(res, false, form.GetValueOrDefault("phone"), form.GetValueOrDefault("message"),
                    _devices.Any(d => d.Unique == form.GetValueOrDefault("device")) ? form["device"] : null,
                    form.GetValueOrDefault("sim") is "1" or "2" ? int.Parse(form["sim"]) : null, null);
                break;
            case "POST /api/send/whatsapp":
                Send(res, true, form.GetValueOrDefault("recipient"), form.GetValueOrDefault("message"), null, null,
                    _waAccounts.Any(a => a.Unique == form.GetValueOrDefault("account")) ? form["account"] : null);
                break;
            default:
                Reply(res, 404, new { status = 404, message = "Invalid endpoint", data = false });
                break;
        }
    }

    private int Count(bool whatsApp, bool sent) => _messages.Count(m => m.WhatsApp == whatsApp && m.Sent == sent);

    private void Send(HttpListenerResponse res, bool whatsApp, string? phone, string? text, string? device, int? sim, string? account)
    {
        string? error =
            phone == null || !Regex.IsMatch(phone, @"^\+[1-9]\d{7,14}$") ? "Invalid phone number format!" :
            string.IsNullOrEmpty(text) ? "Message cannot be empty!" :
            whatsApp && account == null ? "Invalid WhatsApp account!" :
            !whatsApp && (device == null || sim == null) ? "Invalid device or SIM slot!" :
            Count(whatsApp, true) >= (whatsApp ? _waLimit : _smsLimit) ? "Maximum allowed messages reached for your subscription!" : null;
        if (error != null)
        {
            Reply(res, 200, new { status = 400, message = error, data = new { messageId = 0 } });
            return;
        }
        var m = new Message(_nextId++, whatsApp, true, phone!, text!, device, sim, account, ServerEpoch());
        _messages.Add(m);
        Reply(res, 200, new { status = 200, message = whatsApp ? "WhatsApp message has been queued for sending!" : "SMS has been queued for sending!",
            data = new { messageId = m.Id } });
    }

    private static Dictionary<string, string> ParseMultipart(HttpListenerRequest req)
    {
        var result = new Dictionary<string, string>();
        var boundary = req.ContentType?.Split(';').Select(p => p.Trim())
            .FirstOrDefault(p => p.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))?[9..].Trim('"');
        if (boundary == null) return result;
        foreach (var part in ReadBody(req).Split("--" + boundary))
        {
            var split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (split < 0) continue;
            var name = Regex.Match(part[..split], @"name=""?([^"";\r\n]+)""?").Groups[1].Value;
            var value = part[(split + 4)..];
            if (value.EndsWith("\r\n")) value = value[..^2];
            if (name.Length > 0) result[name] = value;
        }
        return result;
    }
}
