// Stands in for the HubSpot CRM API v3 (contacts list and contacts search) that HubSpotIntegration calls.
// Holds its own contacts; Bearer key checked; search evaluates filterGroups (OR) of filters (AND) with
// CONTAINS_TOKEN and returns only the requested properties.
using System.Net;
using System.Text.Json;

namespace NorroLor.Stubs.Servers;

public sealed class HubSpotServer : LocalHttpServer
{
    private readonly string _apiKey;
    private readonly List<(string Id, Dictionary<string, string> Props)> _contacts = new();
    private int _nextId = 101;

    public HubSpotServer(string apiKey) => _apiKey = apiKey;

    public string AddContact(Dictionary<string, string> properties)
    {
        lock (_lock)
        {
            var id = (_nextId++).ToString();
            _contacts.Add((id, new Dictionary<string, string>(properties)));
            return id;
        }
    }

    protected override void Handle(HttpListenerRequest req, HttpListenerResponse res)
    {
        if (req.Headers["Authorization"] != "Bearer " + _apiKey)
        {
            Reply(res, 401, new { status = "error", category = "INVALID_AUTHENTICATION", message = "Authentication credentials not found." });
            return;
        }
        var path = req.Url!.AbsolutePath;
        if (req.HttpMethod == "GET" && path == "/crm/v3/objects/contacts")
        {
            int limit = int.TryParse(req.QueryString["limit"], out var l) ? l : 10;
            // The after cursor is ignored and no paging object is ever sent, while HubSpot adds
            // one when more contacts exist.
            Reply(res, 200, new { results = _contacts.Take(limit).Select(c => ToResult(c, null)).ToList() });
        }
        else if (req.HttpMethod == "POST" && path == "/crm/v3/objects/contacts/search")
        {
            using var doc = JsonDocument.Parse(ReadBody(req));
            var root = doc.RootElement;
            // With no properties list every held property comes back, whereas HubSpot returns only
            // its default set.
            var wanted = root.TryGetProperty("properties", out var p) ? p.EnumerateArray().Select(e => e.GetString()!).ToList() : null;
            int limit = root.TryGetProperty("limit", out var l) ? l.GetInt32() : 10;
            var groups = root.TryGetProperty("filterGroups", out var g) ? g.EnumerateArray().ToList() : new();
            // HubSpot also accepts EQ, NEQ, GT, IN, HAS_PROPERTY and more operators, but here any
            // operator other than CONTAINS_TOKEN gets a 400.
            foreach (var f in groups.SelectMany(gr => gr.GetProperty("filters").EnumerateArray()))
                if (f.GetProperty("operator").GetString() != "CONTAINS_TOKEN")
                {
                    Reply(res, 400, new { status = "error", category = "VALIDATION_ERROR", message = "Unsupported operator" });
                    return;
                }
            var hits = _contacts.Where(c => groups.Count == 0 || groups.Any(gr => gr.GetProperty("filters").EnumerateArray().All(f =>
                c.Props.TryGetValue(f.GetProperty("propertyName").GetString()!, out var v) && ContainsToken(v, f.GetProperty("value").GetString() ?? ""))))
                .ToList();
            Reply(res, 200, new { total = hits.Count, results = hits.Take(limit).Select(c => ToResult(c, wanted)).ToList() });
        }
        else Reply(res, 404, new { status = "error", message = "Not found" });
    }

    /// <summary>The value is split into whitespace-separated tokens; the search token must equal one
    /// of them (case-insensitive), a trailing * matching any ending.</summary>
    private static bool ContainsToken(string value, string token)
    {
        var tokens = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return tokens.Any(t => token.EndsWith('*')
            ? t.StartsWith(token.TrimEnd('*'), StringComparison.OrdinalIgnoreCase)
            : t.Equals(token, StringComparison.OrdinalIgnoreCase));
    }

    private static object ToResult((string Id, Dictionary<string, string> Props) c, List<string>? wanted) => new
    {
        id = c.Id,
        properties = c.Props.Where(kv => wanted == null || wanted.Contains(kv.Key))
            .Append(new KeyValuePair<string, string>("hs_object_id", c.Id))
            .ToDictionary(kv => kv.Key, kv => kv.Value),
        archived = false
    };
}
