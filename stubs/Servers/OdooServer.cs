// Stands in for an Odoo server's JSON-RPC web API as OdooIntegration uses it: /web/session/authenticate
// (database, login and password checked, session cookie set) and /web/dataset/call_kw search_read on
// crm.lead and res.partner over the records it holds, evaluating the prefix-notation domain.
// ExpireSessions() ends every open session, as Odoo does when a session times out.
using System.Net;
using System.Text.Json;

namespace NorroLor.Stubs.Servers;

public sealed class OdooServer : LocalHttpServer
{
    private readonly string _db, _login, _password, _version;
    private readonly HashSet<string> _sessions = new();
    private readonly Dictionary<string, List<Dictionary<string, object?>>> _records = new()
    {
        ["crm.lead"] = new(), ["res.partner"] = new()
    };
    private int _nextId = 1;

    public int Logins { get; private set; }

    public OdooServer(string db, string login, string password, string serverVersion = "17.0")
        => (_db, _login, _password, _version) = (db, login, password, serverVersion);

    private int Major => int.TryParse(_version.Split('.')[0], out var m) ? m : 0;

    /// <summary>The fields each model has; `mobile` was removed in Odoo 19.</summary>
    private HashSet<string> Fields(string model)
    {
        // Each model holds only these fields, so any other Odoo field named in fields or in a
        // domain gets the Invalid field error here.
        var f = model == "crm.lead"
            ? new HashSet<string> { "id", "name", "phone", "phone_sanitized", "partner_name", "contact_name", "email_from",
                "user_id", "stage_id", "team_id", "description", "expected_revenue", "probability", "date_deadline" }
            : new HashSet<string> { "id", "name", "email", "phone", "phone_sanitized", "company_id", "comment",
                "street", "city", "country_id" };
        if (Major < 19) f.Add("mobile");
        return f;
    }

    /// <summary>Adds a record to crm.lead or res.partner; returns its id.</summary>
    public int AddRecord(string model, Dictionary<string, object?> values)
    {
        lock (_lock)
        {
            var rec = new Dictionary<string, object?>(values) { ["id"] = _nextId++ };
            // phone_sanitized here only keeps a leading plus and the digits, whereas Odoo formats
            // it to E.164 using the record's country.
            if (rec.TryGetValue("phone", out var ph) && ph is string phone)
                rec["phone_sanitized"] = (phone.TrimStart().StartsWith('+') ? "+" : "") + Digits(phone);
            _records[model].Add(rec);
            return (int)rec["id"]!;
        }
    }

    public void ExpireSessions() { lock (_lock) _sessions.Clear(); }

    protected override void Handle(HttpListenerRequest req, HttpListenerResponse res)
    {
        using var doc = JsonDocument.Parse(ReadBody(req));
        var root = doc.RootElement;
        object? id = root.TryGetProperty("id", out var i) ? i.Clone() : null;
        var p = root.GetProperty("params");
        switch (req.Url!.AbsolutePath)
        {
            case "/web/session/authenticate":
                if (p.GetProperty("db").GetString() != _db || p.GetProperty("login").GetString() != _login
                    || p.GetProperty("password").GetString() != _password)
                {
                    Reply(res, 200, Error(id, 200, "Odoo Server Error", "odoo.exceptions.AccessDenied", "Access Denied"));
                    return;
                }
                var session = Guid.NewGuid().ToString("N");
                _sessions.Add(session);
                Logins++;
                res.Headers.Add("Set-Cookie", $"session_id={session}; Path=/; HttpOnly");
                // uid is always 2 here, whatever login is used, whereas Odoo returns that user's
                // own id.
                Reply(res, 200, new { jsonrpc = "2.0", id, result = new { uid = 2, name = "Administrator", username = _login, db = _db, server_version = _version } });
                return;
            case "/web/dataset/call_kw":
                if (req.Cookies["session_id"] is not { } c || !_sessions.Contains(c.Value))
                {
                    Reply(res, 200, Error(id, 100, "Odoo Session Expired", "odoo.http.SessionExpiredException", "Session expired"));
                    return;
                }
                var model = p.GetProperty("model").GetString()!;
                if (!_records.ContainsKey(model) || p.GetProperty("method").GetString() != "search_read")
                {
                    Reply(res, 200, Error(id, 200, "Odoo Server Error", "builtins.ValueError", "Unsupported call"));
                    return;
                }
                var known = Fields(model);
                var domain = p.GetProperty("args")[0].EnumerateArray().ToList();
                var kw = p.GetProperty("kwargs");
                var fields = kw.TryGetProperty("fields", out var fl) ? fl.EnumerateArray().Select(e => e.GetString()!).ToList() : known.ToList();
                var bad = fields.Concat(domain.Where(t => t.ValueKind == JsonValueKind.Array).Select(t => t[0].GetString()!))
                    .FirstOrDefault(f => !known.Contains(f));
                if (bad != null)
                {
                    Reply(res, 200, Error(id, 200, "Odoo Server Error", "builtins.ValueError", $"Invalid field {model}.{bad}"));
                    return;
                }
                // offset and order in kwargs are ignored, unlike Odoo, and a many2one value is
                // returned as stored rather than as Odoo's [id, name] pair.
                int limit = kw.TryGetProperty("limit", out var l) && l.ValueKind == JsonValueKind.Number ? l.GetInt32() : int.MaxValue;
                var rows = _records[model].Where(r => Matches(domain, r)).Take(limit)
                    .Select(r => fields.Append("id").Distinct().ToDictionary(f => f, f => r.TryGetValue(f, out var v) && v != null ? v : false))
                    .ToList();
                Reply(res, 200, new { jsonrpc = "2.0", id, result = rows });
                return;
            default:
                Reply(res, 404, new { error = "not found" });
                return;
        }
    }

    private static object Error(object? id, int code, string message, string name, string detail) =>
        new { jsonrpc = "2.0", id, error = new { code, message, data = new { name, message = detail } } };

    /// <summary>Prefix notation: "|" and "&" take the next two expressions, "!" the next one;
    /// terms left side by side are joined with AND.</summary>
    private static bool Matches(List<JsonElement> domain, Dictionary<string, object?> rec)
    {
        int pos = 0;
        bool result = true;
        while (pos < domain.Count) result &= Eval(domain, ref pos, rec);
        return result;
    }

    private static bool Eval(List<JsonElement> d, ref int pos, Dictionary<string, object?> rec)
    {
        var e = d[pos++];
        if (e.ValueKind == JsonValueKind.String)
        {
            switch (e.GetString())
            {
                case "|": { var a = Eval(d, ref pos, rec); var b = Eval(d, ref pos, rec); return a || b; }
                case "&": { var a = Eval(d, ref pos, rec); var b = Eval(d, ref pos, rec); return a && b; }
                case "!": return !Eval(d, ref pos, rec);
                default: throw new InvalidOperationException("Bad domain operator " + e.GetString());
            }
        }
        var field = e[0].GetString()!;
        var op = e[1].GetString();
        var value = e[2].ValueKind == JsonValueKind.String ? e[2].GetString()! : e[2].GetRawText();
        var actual = rec.TryGetValue(field, out var v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : null;
        // Only ilike and = are known, and any other operator Odoo accepts throws here. The
        // listener turns that into an HTTP 500 rather than a JSON-RPC error.
        return op switch
        {
            "ilike" => actual != null && actual.Contains(value, StringComparison.OrdinalIgnoreCase),
            "=" => actual == value,
            _ => throw new InvalidOperationException("Unsupported domain operator " + op)
        };
    }
}
