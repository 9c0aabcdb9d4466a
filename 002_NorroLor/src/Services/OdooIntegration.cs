/*
 * Looks up callers in an Odoo instance through its JSON-RPC web endpoints. ConnectAsync
 * authenticates and stores the user id, the server's major version and, where it can be read, the
 * session cookie. These become the shared state that the other members check. LookupContactAsync
 * cleans the number, searches CRM leads first and partners second, and on a session-expired error
 * re-authenticates once and retries. The major version decides whether the search domains and
 * field lists include the mobile field. Disconnect clears all of this state, so ConnectAsync must
 * run again before any lookup.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using NorroLor.Models;

namespace NorroLor.Services;

/// <summary>
/// Odoo ERP/CRM integration using JSON-RPC API.
/// </summary>
public class OdooIntegration : BaseHTTPIntegration
{
    /// <summary>
    /// Filled from the session_id cookie after authentication, when the handler's cookie container
    /// can be reached.
    /// </summary>
    private string _sessionId;
    /// <summary>
    /// A null value means not connected. Lookups, call logging and ticket creation throw
    /// NotConnected while it is null.
    /// </summary>
    private int? _uid;
    /// <summary>
    /// Stays 0 until a server_version is parsed. With 0, HasMobileField is false, so an unknown
    /// version falls back to the domains without the mobile field.
    /// </summary>
    private int _odooMajorVersion;

    /// <summary>
    /// Whether this Odoo instance supports the 'mobile' field on contacts.
    /// The mobile field was removed in Odoo 19.
    /// </summary>
    private bool HasMobileField => _odooMajorVersion > 0 && _odooMajorVersion < 19;

    private string _database = "";

    public OdooIntegration(IntegrationConfig config, LogService log)
        : base(config, log)
    {
        string url = config.Settings.GetValueOrDefault("url", "");
        if (!url.StartsWith("http://") && !url.StartsWith("https://"))
        {
            url = "https://" + url;
        }
        _baseURL = url.TrimEnd('/');
        _database = config.Settings.GetValueOrDefault("database", "");
    }

    public override async Task ConnectAsync()
    {
        string username = Config.Settings.GetValueOrDefault("username", "");
        string password = Config.Settings.GetValueOrDefault("password", "");
        if (string.IsNullOrEmpty(password))
        {
            // The password falls back to api_key, so either setting can supply the credential that
            // is sent as the password.
            password = Config.Settings.GetValueOrDefault("api_key", "");
        }

        // Configuration is checked in order (URL, then database, then credentials), and each
        // problem throws before any request is made.
        if (string.IsNullOrEmpty(_baseURL))
        {
            throw new IntegrationException(IntegrationErrorType.InvalidURL);
        }

        if (string.IsNullOrEmpty(_database))
        {
            throw new IntegrationException(IntegrationErrorType.ActionFailed, "Database name is required");
        }

        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            throw new IntegrationException(IntegrationErrorType.AuthenticationFailed);
        }

        // Authenticate via JSON-RPC.
        var authPayload = new
        {
            jsonrpc = "2.0",
            method = "call",
            @params = new
            {
                db = _database,
                login = username,
                password = password
            },
            id = 1
        };

        string authURL = _baseURL + "/web/session/authenticate";
        _log.Info($"[Odoo] Connecting to {_baseURL} database={_database} user={username}");
        string authBody = JsonSerializer.Serialize(authPayload);
        // The anonymous object serializes @params as "params", which is the JSON-RPC member name.
        // Request id 1 marks the authentication call; the searches use 2 and 3.
        var authEl = await HttpPostJsonRpcAsync(authURL, authBody);

        if (!authEl.TryGetProperty("result", out var resultEl))
        {
            throw new IntegrationException(IntegrationErrorType.AuthenticationFailed);
        }

        // A missing, false or null uid means the login was rejected.
        if (!resultEl.TryGetProperty("uid", out var uidVal)
            || uidVal.ValueKind == JsonValueKind.False
            || uidVal.ValueKind == JsonValueKind.Null)
        {
            throw new IntegrationException(IntegrationErrorType.AuthenticationFailed);
        }

        int uid;
        // A uid of any other type, such as a string, is also rejected, because only numbers are
        // accepted.
        if (uidVal.ValueKind == JsonValueKind.Number)
        {
            uid = uidVal.GetInt32();
        }
        else
        {
            throw new IntegrationException(IntegrationErrorType.AuthenticationFailed);
        }

        // The uid must be positive; zero or a negative value counts as an authentication failure.
        if (uid <= 0)
        {
            throw new IntegrationException(IntegrationErrorType.AuthenticationFailed);
        }

        // The uid is stored only after every check has passed, so a failed attempt leaves the
        // earlier value in place.
        _uid = uid;

        // Detect Odoo version (e.g., "18.0+e" or "19.0")
        if (resultEl.TryGetProperty("server_version", out var versionVal)
            && versionVal.ValueKind == JsonValueKind.String)
        {
            string versionStr = versionVal.GetString() ?? "";
            string[] versionParts = versionStr.Split('.');
            // Only the part before the first dot is parsed. "18.0+e" gives 18 (mobile field kept)
            // and "19.0" gives 19 (mobile field dropped). If parsing fails, the previous
            // _odooMajorVersion is kept.
            if (versionParts.Length > 0 && int.TryParse(versionParts[0], out int major))
            {
                _odooMajorVersion = major;
                _log.Info($"[Odoo] Detected Odoo version: {versionStr} (major={major}, hasMobile={HasMobileField})");
            }
        }

        // Removes any fixed Cookie default header, so later requests carry only what the handler's
        // cookie container supplies.
        if (_http.DefaultRequestHeaders.Contains("Cookie"))
        {
            _http.DefaultRequestHeaders.Remove("Cookie");
        }

        // Get session_id from the HttpClientHandler's cookie container
        var handler = _http.GetType().GetField("_handler",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            ?.GetValue(_http) as HttpClientHandler;

        if (handler?.CookieContainer != null)
        {
            // Only cookies stored for the base URL are searched for the session_id value.
            var cookies = handler.CookieContainer.GetCookies(new Uri(_baseURL));
            var sessionCookie = cookies["session_id"];
            if (sessionCookie != null)
            {
                _sessionId = sessionCookie.Value;
            }
        }

        _log.Info($"[Odoo] Connected successfully, uid={uid}");
    }

    public override void Disconnect()
    {
        // After this reset, TestConnectionAsync reports false and HasMobileField is false until
        // the next ConnectAsync.
        _sessionId = null;
        _uid = null;
        _odooMajorVersion = 0;
    }

    public override Task<bool> TestConnectionAsync()
    {
        // Makes no request; it only reports whether a successful authentication has stored a uid.
        return Task.FromResult(_uid != null);
    }

    public override async Task<IntegrationData?> LookupContactAsync(string phoneNumber)
    {
        if (_uid == null)
        {
            throw new IntegrationException(IntegrationErrorType.NotConnected);
        }

        // Sanitize phone: strip non-digits but keep leading +
        string cleanNumber = System.Text.RegularExpressions.Regex.Replace(phoneNumber, @"[^0-9+]", "");
        // The '+' is not counted, so "+123456" has 6 digits and is skipped.
        int digitCount = cleanNumber.Count(char.IsDigit);

        // Skip lookups for very short numbers (extensions, internal lines)
        if (digitCount < 7)
        {
            _log.Info($"[Odoo] Skipping lookup — number too short ({digitCount} digits): {cleanNumber}");
            return null;
        }

        // Odoo may store the number in local format only or in full international format.
        // Match on the last 9–10 digits so both variants hit the same lead/partner.
        string last9 = cleanNumber.Length > 9 ? cleanNumber[^9..] : cleanNumber;
        string last10 = cleanNumber.Length > 10 ? cleanNumber[^10..] : cleanNumber;

        _log.Info($"[Odoo] Looking up: {cleanNumber} (last9: {last9})");

        // Try CRM Leads/Opportunities first
        try
        {
            // A SessionExpired error triggers exactly one re-authentication and one retry. If the
            // retry throws SessionExpired again, the exception propagates to the caller.
            return await PerformContactLookupAsync(cleanNumber, last9, last10);
        }
        catch (IntegrationException ex) when (ex.ErrorType == IntegrationErrorType.SessionExpired)
        {
            _log.Info("[Odoo] Session expired — re-authenticating and retrying lookup");
            await ConnectAsync(); // throws if re-auth fails
            return await PerformContactLookupAsync(cleanNumber, last9, last10);
        }
    }

    /// <summary>
    /// A matching lead wins. A lead search that fails for a reason other than session expiry
    /// returns null, so the partner search still runs.
    /// </summary>
    private async Task<IntegrationData?> PerformContactLookupAsync(string cleanNumber, string last9, string last10)
    {
        var crmLead = await LookupCRMLeadAsync(cleanNumber, last9, last10);
        if (crmLead != null) return crmLead;

        return await LookupPartnerAsync(cleanNumber, last9, last10);
    }

    /// <summary>
    /// Returns true if an Odoo JSON-RPC error element represents an expired session.
    /// </summary>
    private static bool IsSessionExpired(JsonElement error)
    {
        // The message check ignores case; the data.name check below is case-sensitive.
        if (error.TryGetProperty("message", out var msgEl)
            && msgEl.ValueKind == JsonValueKind.String)
        {
            string msg = msgEl.GetString() ?? "";
            if (msg.Contains("session expired", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        if (error.TryGetProperty("data", out var dataEl)
            && dataEl.ValueKind == JsonValueKind.Object
            && dataEl.TryGetProperty("name", out var nameEl)
            && nameEl.ValueKind == JsonValueKind.String)
        {
            string name = nameEl.GetString() ?? "";
            if (name.Contains("SessionExpiredException"))
                return true;
        }

        return false;
    }

    private async Task<IntegrationData?> LookupCRMLeadAsync(string cleanNumber, string last9, string last10)
    {
        // Build search domain — only include mobile field if the Odoo version supports it
        object[] domain;
        string[] fieldNames;

        // Both domain shapes combine four conditions with OR in Odoo's prefix notation, where each
        // "|" joins the next two terms. "ilike" is a case-insensitive substring match, so last9
        // catches numbers stored with or without a country prefix.
        if (HasMobileField)
        {
            domain = new object[]
            {
                "|",
                new object[] { "phone", "ilike", last9 },
                "|",
                new object[] { "mobile", "ilike", last9 },
                "|",
                new object[] { "phone", "ilike", cleanNumber },
                new object[] { "mobile", "ilike", cleanNumber }
            };
            fieldNames = new[]
            {
                "id", "name", "phone", "mobile",
                "partner_name", "contact_name", "email_from",
                "user_id", "stage_id", "team_id",
                "description", "expected_revenue", "probability", "date_deadline"
            };
        }
        else
        {
            // Without the mobile field, the phone_sanitized field is searched in its place, with
            // the same two number variants.
            domain = new object[]
            {
                "|", "|", "|",
                new object[] { "phone", "ilike", last9 },
                new object[] { "phone", "ilike", cleanNumber },
                new object[] { "phone_sanitized", "ilike", last9 },
                new object[] { "phone_sanitized", "ilike", cleanNumber }
            };
            fieldNames = new[]
            {
                "id", "name", "phone", "phone_sanitized",
                "partner_name", "contact_name", "email_from",
                "user_id", "stage_id", "team_id",
                "description", "expected_revenue", "probability", "date_deadline"
            };
        }

        var searchPayload = new
        {
            jsonrpc = "2.0",
            method = "call",
            @params = new
            {
                model = "crm.lead",
                method = "search_read",
                args = new object[] { domain },
                kwargs = new
                {
                    fields = fieldNames,
                    limit = 1
                }
            },
            id = 3
        };

        string searchURL = _baseURL + "/web/dataset/call_kw";
        string searchBody = JsonSerializer.Serialize(searchPayload);
        var searchEl = await HttpPostJsonRpcAsync(searchURL, searchBody);

        // An expired session is rethrown so that LookupContactAsync can re-authenticate. Any other
        // error is logged and counted as no match.
        if (searchEl.TryGetProperty("error", out var searchError))
        {
            if (IsSessionExpired(searchError))
                throw new IntegrationException(IntegrationErrorType.SessionExpired);
            _log.Warning($"[Odoo] CRM Lead search error: {searchError}");
            return null;
        }

        if (!searchEl.TryGetProperty("result", out var resultArr)
            || resultArr.ValueKind != JsonValueKind.Array
            || resultArr.GetArrayLength() == 0)
        {
            return null;
        }

        var leadRecord = resultArr[0];

        var data = new IntegrationData("Odoo CRM");
        data.CustomFields["opportunity"] = GetJsonString(leadRecord, "name") ?? "";

        // contact_name is the individual person — more useful than the company name
        string contactName = GetJsonString(leadRecord, "contact_name");
        // An empty or missing contact_name falls back to partner_name, so CustomerName can end up
        // null when both are unset.
        if (!string.IsNullOrEmpty(contactName))
        {
            data.CustomerName = contactName;
        }
        else
        {
            data.CustomerName = GetJsonString(leadRecord, "partner_name");
        }

        data.CompanyName = GetJsonString(leadRecord, "partner_name");
        data.Email = GetJsonString(leadRecord, "email_from");

        // Relation fields arrive as [id, display name] pairs, and only the name at index 1 is
        // kept. An unset relation comes back as a non-array value, so the key is not added.
        if (leadRecord.TryGetProperty("user_id", out var userVal)
            && userVal.ValueKind == JsonValueKind.Array && userVal.GetArrayLength() > 1)
        {
            data.CustomFields["sales_agent"] = userVal[1].GetString() ?? "";
        }
        if (leadRecord.TryGetProperty("stage_id", out var stageVal)
            && stageVal.ValueKind == JsonValueKind.Array && stageVal.GetArrayLength() > 1)
        {
            data.CustomFields["stage"] = stageVal[1].GetString() ?? "";
        }
        if (leadRecord.TryGetProperty("team_id", out var teamVal)
            && teamVal.ValueKind == JsonValueKind.Array && teamVal.GetArrayLength() > 1)
        {
            data.CustomFields["team"] = teamVal[1].GetString() ?? "";
        }
        if (leadRecord.TryGetProperty("expected_revenue", out var revVal)
            && revVal.ValueKind == JsonValueKind.Number)
        {
            double rev = revVal.GetDouble();
            // Revenue is stored only when it is positive, formatted to two decimals in the current
            // culture. For example, 1500 becomes "1500.00".
            if (rev > 0) data.CustomFields["expected_revenue"] = rev.ToString("F2");
        }
        if (leadRecord.TryGetProperty("probability", out var probVal)
            && probVal.ValueKind == JsonValueKind.Number)
        {
            double prob = probVal.GetDouble();
            // Probability is stored even when it is 0, rounded to a whole percent. For example, 40
            // becomes "40%".
            data.CustomFields["probability"] = $"{prob:F0}%";
        }
        string dateDeadline = GetJsonString(leadRecord, "date_deadline");
        if (!string.IsNullOrEmpty(dateDeadline))
        {
            data.CustomFields["deadline"] = dateDeadline;
        }

        data.Notes = GetJsonString(leadRecord, "description");

        if (leadRecord.TryGetProperty("id", out var idVal)
            && idVal.ValueKind == JsonValueKind.Number)
        {
            // Builds a link to the lead's form view in the web client from the numeric record id.
            data.URL = $"{_baseURL}/web#id={idVal.GetInt32()}&model=crm.lead&view_type=form";
        }

        return data;
    }

    private async Task<IntegrationData?> LookupPartnerAsync(string cleanNumber, string last9, string last10)
    {
        // Build search domain — only include mobile field if the Odoo version supports it
        object[] domain;
        string[] fieldNames;

        if (HasMobileField)
        {
            // This is the same four-way OR as in the lead search, but the full number is listed
            // before last9. The order does not change which records match.
            domain = new object[]
            {
                "|", "|", "|",
                new object[] { "phone", "ilike", cleanNumber },
                new object[] { "mobile", "ilike", cleanNumber },
                new object[] { "phone", "ilike", last9 },
                new object[] { "mobile", "ilike", last9 }
            };
            fieldNames = new[]
            {
                "id", "name", "email", "phone", "mobile", "company_id", "comment",
                "street", "city", "country_id"
            };
        }
        else
        {
            domain = new object[]
            {
                "|", "|", "|",
                new object[] { "phone", "ilike", cleanNumber },
                new object[] { "phone", "ilike", last9 },
                new object[] { "phone_sanitized", "ilike", cleanNumber },
                new object[] { "phone_sanitized", "ilike", last9 }
            };
            fieldNames = new[]
            {
                "id", "name", "email", "phone", "phone_sanitized", "company_id", "comment",
                "street", "city", "country_id"
            };
        }

        // Request id 2 tells the partner search apart from the authentication call (1) and the
        // lead search (3).
        var searchPayload = new
        {
            jsonrpc = "2.0",
            method = "call",
            @params = new
            {
                model = "res.partner",
                method = "search_read",
                args = new object[] { domain },
                kwargs = new
                {
                    fields = fieldNames,
                    limit = 1
                }
            },
            id = 2
        };

        string searchURL = _baseURL + "/web/dataset/call_kw";
        string searchBody = JsonSerializer.Serialize(searchPayload);
        var searchEl = await HttpPostJsonRpcAsync(searchURL, searchBody);

        if (searchEl.TryGetProperty("error", out var searchError))
        {
            if (IsSessionExpired(searchError))
                throw new IntegrationException(IntegrationErrorType.SessionExpired);
            _log.Warning($"[Odoo] Partner search error: {searchError}");
            return null;
        }

        if (!searchEl.TryGetProperty("result", out var resultArr)
            || resultArr.ValueKind != JsonValueKind.Array
            || resultArr.GetArrayLength() == 0)
        {
            return null;
        }

        var partner = resultArr[0];

        // The source label "Odoo" separates partner hits from lead hits, which are labelled "Odoo
        // CRM".
        var data = new IntegrationData("Odoo");
        data.CustomerName = GetJsonString(partner, "name");

        // company_id is a relation pair, and only its display name becomes CompanyName.
        if (partner.TryGetProperty("company_id", out var companyVal)
            && companyVal.ValueKind == JsonValueKind.Array && companyVal.GetArrayLength() > 1)
        {
            data.CompanyName = companyVal[1].GetString();
        }

        data.Email = GetJsonString(partner, "email");
        data.Notes = GetJsonString(partner, "comment");

        if (partner.TryGetProperty("id", out var idVal)
            && idVal.ValueKind == JsonValueKind.Number)
        {
            data.URL = $"{_baseURL}/web#id={idVal.GetInt32()}&model=res.partner&view_type=form";
        }

        // Address parts are added to CustomFields only when they are non-empty.
        string street = GetJsonString(partner, "street");
        if (!string.IsNullOrEmpty(street))
        {
            data.CustomFields["address"] = street;
        }
        string city = GetJsonString(partner, "city");
        if (!string.IsNullOrEmpty(city))
        {
            data.CustomFields["city"] = city;
        }

        return data;
    }

    public override async Task LogCallAsync(string phoneNumber, string direction, int duration, string notes)
    {
        if (_uid == null)
        {
            throw new IntegrationException(IntegrationErrorType.NotConnected);
        }

        // Attempt to find contact
        var contact = await LookupContactAsync(phoneNumber);

        // Format call note
        string callNote = $"Phone Call ({direction})\n" +
            $"Duration: {duration / 60} min {duration % 60} sec\n" +
            $"{notes ?? ""}";

        // Newlines are replaced with " | ", so the note is written to the application log as a
        // single line.
        _log.Info($"[Odoo] LogCall: {callNote.Replace("\n", " | ")}");
    }

    public override Task<string?> CreateTicketAsync(string phoneNumber, string subject, string description)
    {
        // Checks the connection first, then completes with a null ticket id.
        if (_uid == null) throw new IntegrationException(IntegrationErrorType.NotConnected);
        return Task.FromResult<string?>(null);
    }

    private static string? GetJsonString(JsonElement el, string property)
    {
        if (!el.TryGetProperty(property, out var val)) return null;
        // Odoo reports empty fields as false, which maps to null here. Numbers are returned as
        // their raw JSON text, so 42 becomes "42".
        return val.ValueKind switch
        {
            JsonValueKind.String => val.GetString(),
            JsonValueKind.False => null,
            JsonValueKind.Null => null,
            JsonValueKind.Number => val.GetRawText(),
            _ => null
        };
    }
}
