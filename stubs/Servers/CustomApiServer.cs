// Stands in for a customer's own CRM endpoint behind CustomAPIIntegration: GET /health, GET /lookup/{phone}
// over the contacts it holds (matched on the last nine digits), and POST /events whose
// X-Alsatia-Signature (sha256=hex HMAC-SHA256(secret, "<timestamp>." + raw body)) it verifies, refusing a
// bad one with 401. FailNext makes the next event posts fail with 503, as a server that is down.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorroLor.Stubs.Servers;

public sealed class CustomApiServer : LocalHttpServer
{
    public sealed record Field(string label, string value, string? icon = null, string? color = null);
    public sealed record Contact(string Phone, string Name, string? Company = null, string? Agent = null,
        string? Url = null, params Field[] Fields);

    private readonly string _apiKey, _hmacSecret;
    private readonly List<Contact> _contacts = new();
    private readonly List<JsonElement> _events = new();

    public int FailNext { get; set; }
    public int EventAttempts { get; private set; }
    public int RefusedSignatures { get; private set; }

    public CustomApiServer(string apiKey, string hmacSecret) => (_apiKey, _hmacSecret) = (apiKey, hmacSecret);

    public void AddContact(Contact c) { lock (_lock) _contacts.Add(c); }

    public List<JsonElement> Events { get { lock (_lock) return _events.ToList(); } }

    protected override void Handle(HttpListenerRequest req, HttpListenerResponse res)
    {
        if (req.Headers["Authorization"] != "Bearer " + _apiKey)
        {
            Reply(res, 401, new { error = "unauthorized" });
            return;
        }
        var segments = req.Url!.AbsolutePath.Trim('/').Split('/');
        if (req.HttpMethod == "GET" && segments is ["health"])
        {
            Reply(res, 200, new { status = "ok" });
        }
        else if (req.HttpMethod == "GET" && segments is ["lookup", var phone])
        {
            var digits = Digits(Uri.UnescapeDataString(phone));
            var c = _contacts.FirstOrDefault(x => Last9(Digits(x.Phone)) == Last9(digits) && digits.Length > 0);
            if (c == null) { Reply(res, 404, new { error = "not found" }); return; }
            Reply(res, 200, new { name = c.Name, company = c.Company, agent = c.Agent, url = c.Url, fields = c.Fields });
        }
        else if (req.HttpMethod == "POST" && segments is ["events"])
        {
            EventAttempts++;
            using var ms = new MemoryStream();
            req.InputStream.CopyTo(ms);
            var body = ms.ToArray();
            if (FailNext > 0)
            {
                FailNext--;
                Reply(res, 503, new { error = "unavailable" });
                return;
            }
            var ts = req.Headers["X-Alsatia-Timestamp"] ?? "";
            using var h = new HMACSHA256(Encoding.UTF8.GetBytes(_hmacSecret));
            var expected = "sha256=" + Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(ts + ".").Concat(body).ToArray())).ToLowerInvariant();
            if (ts.Length == 0 || req.Headers["X-Alsatia-Signature"] != expected)
            {
                RefusedSignatures++;
                Reply(res, 401, new { error = "bad signature" });
                return;
            }
            using var doc = JsonDocument.Parse(body);
            _events.Add(doc.RootElement.Clone());
            Reply(res, 202, new { received = true });
        }
        else Reply(res, 404, new { error = "not found" });
    }

    private static string Last9(string d) => d.Length > 9 ? d[^9..] : d;
}
