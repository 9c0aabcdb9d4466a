using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using NorroLor.Models;

namespace NorroLor.Services
{
    /// <summary>
    /// Generic CRM / helpdesk integration over HTTP.
    ///
    /// Every setting is optional so only the parts a CRM needs are active:
    ///   • <c>url</c>          — base URL; appended with /health for the Test button.
    ///   • <c>api_key</c>      — sent as <c>Authorization: Bearer &lt;key&gt;</c>
    ///                           on the health probe, the screen-pop GET and event POSTs.
    ///   • <c>headers</c>      — JSON object of extra request headers.
    ///                           E.g. <c>{"X-Tenant":"tenant1"}</c>.
    ///   • <c>lookup_url</c>   — optional screen-pop endpoint. The <c>{phone}</c>
    ///                           placeholder is replaced by the escaped number and
    ///                           the response JSON is mapped onto IntegrationData.
    ///
    /// Event logging channel:
    ///   • <c>events_enabled</c>        — master switch ("true"/"false").
    ///   • <c>event_started</c>, <c>event_ended</c>, … — per-event switches,
    ///                                    keyed on the event name without its
    ///                                    <c>call_</c> prefix.
    ///   • <c>event_url</c>             — endpoint URL the events are POSTed to.
    ///   • <c>hmac_secret</c>           — optional shared secret — if set,
    ///                                    every event POST carries
    ///                                    <c>X-Alsatia-Signature: sha256=&lt;hex&gt;</c>
    ///                                    over <c>{timestamp}.{body}</c>.
    ///   • Retries: 3 attempts with backoff (5 s / 15 s between attempts)
    ///     on any non-2xx response or HTTP-level exception.
    /// </summary>
    public class CustomAPIIntegration : BaseHTTPIntegration
    {
        public CustomAPIIntegration(IntegrationConfig config, LogService log) : base(config, log) { }

        public override Task ConnectAsync()
        {
            // A missing url leaves _baseURL empty, which makes TestConnectionAsync return false
            // before any request.
            _baseURL = Config.Settings.GetValueOrDefault("url", "");

            string headersJson = Config.Settings.GetValueOrDefault("headers", "");
            if (!string.IsNullOrEmpty(headersJson))
            {
                try
                {
                    // Values must all be JSON strings. A number or nested object makes
                    // deserialisation throw, and the whole headers setting is then ignored with a
                    // warning.
                    var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(headersJson);
                    if (parsed != null) _headers = parsed;
                }
                catch { _log.Warning("[CustomAPI] Failed to parse headers JSON"); }
            }
            return Task.CompletedTask;
        }

        public override void Disconnect() { }

        public override async Task<bool> TestConnectionAsync()
        {
            if (string.IsNullOrEmpty(_baseURL)) return false;
            var probe = _baseURL.TrimEnd('/') + "/health";
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Get, probe);
                // The health probe sends no custom headers, unlike the lookup and event requests.
                req.Headers.TryAddWithoutValidation("X-Alsatia-Version", "NorroLor/" + AppVersion);
                string apiKey = Config.Settings.GetValueOrDefault("api_key", "");
                if (!string.IsNullOrEmpty(apiKey))
                    req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
                // The timeout covers the whole send, and its expiry is caught below as a failed
                // probe.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(8));
                var resp = await _http.SendAsync(req, cts.Token);
                // Any status below 400 counts as reachable, including 3xx.
                return (int)resp.StatusCode < 400;
            }
            catch (Exception ex)
            {
                _log.Warning("[CustomAPI] Health probe failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Optional screen-pop. Surfaces CRM record data to the agent when a
        /// call arrives. The response is expected to be a JSON object with
        /// optional <c>name</c>, <c>company</c>, <c>agent</c>, <c>url</c> and
        /// <c>fields</c> entries; unknown keys are ignored.
        /// </summary>
        public override async Task<IntegrationData?> LookupContactAsync(string phoneNumber)
        {
            string lookupUrl = Config.Settings.GetValueOrDefault("lookup_url", "");
            if (string.IsNullOrEmpty(lookupUrl)) return null;
            // The number is escaped, so a leading "+" is sent as "%2B". Only the exact text
            // {phone} is replaced; with no placeholder the URL is used as is.
            string url = lookupUrl.Replace("{phone}", Uri.EscapeDataString(phoneNumber));

            try
            {
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.TryAddWithoutValidation("X-Alsatia-Version", "NorroLor/" + AppVersion);
                string apiKey = Config.Settings.GetValueOrDefault("api_key", "");
                if (!string.IsNullOrEmpty(apiKey))
                    req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
                foreach (var (k, v) in _headers) req.Headers.TryAddWithoutValidation(k, v);

                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(8));
                var resp = await _http.SendAsync(req, cts.Token);
                // Every failure path returns null, so a failed lookup looks the same to callers as
                // no match.
                if (!resp.IsSuccessStatusCode) return null;

                string body = await resp.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(body)) return null;

                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // A JSON array or scalar at the root is treated as no match, as is a non-string
                // name or similar field, which is skipped.
                if (root.ValueKind != JsonValueKind.Object) return null;

                var data = new IntegrationData(Config.Name);
                if (root.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String)
                    data.CustomerName = n.GetString();
                if (root.TryGetProperty("company", out var c) && c.ValueKind == JsonValueKind.String)
                    data.CompanyName = c.GetString();
                if (root.TryGetProperty("agent", out var a) && a.ValueKind == JsonValueKind.String)
                    data.Agent = a.GetString();
                if (root.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String)
                    data.URL = u.GetString();
                if (root.TryGetProperty("fields", out var fields) && fields.ValueKind == JsonValueKind.Array)
                {
                    foreach (var f in fields.EnumerateArray())
                    {
                        // A field entry needs both a string label and a string value or it is
                        // skipped. A non-string icon or color becomes null rather than dropping
                        // the entry.
                        if (f.ValueKind != JsonValueKind.Object) continue;
                        if (!f.TryGetProperty("label", out var lbl)) continue;
                        if (!f.TryGetProperty("value", out var val)) continue;
                        if (lbl.ValueKind != JsonValueKind.String || val.ValueKind != JsonValueKind.String) continue;
                        string? icon  = f.TryGetProperty("icon",  out var ic) && ic.ValueKind  == JsonValueKind.String ? ic.GetString()  : null;
                        string? color = f.TryGetProperty("color", out var co) && co.ValueKind == JsonValueKind.String ? co.GetString() : null;
                        data.DisplayFields.Add(new DisplayField
                        {
                            Label = lbl.GetString() ?? "",
                            Value = val.GetString() ?? "",
                            Icon  = icon,
                            Color = color,
                        });
                    }
                }
                return data;
            }
            catch (Exception ex)
            {
                _log.Error("[CustomAPI] Lookup failed: " + ex.Message);
                return null;
            }
        }

        public override async Task LogCallAsync(string phoneNumber, string direction, int duration, string notes)
        {
            var extras = new Dictionary<string, object?>();
            if (!string.IsNullOrEmpty(notes))
                extras["notes"] = notes;
            // The duration is always sent, even when zero. "notes" is left out when empty, and no
            // call id is passed.
            await SendEventAsync("call_ended", phoneNumber, direction, duration, null, extras);
        }

        public override Task<string?> CreateTicketAsync(string phoneNumber, string subject, string description)
        {
            // No canonical POST-to-create endpoint.
            return Task.FromResult<string?>(null);
        }

        // ── Per-call event logging ──────────────────────────────────
        // Best-effort POST of a call lifecycle event to the configured
        // event URL. All fields except `phoneNumber` and `direction` are
        // optional; the event is dropped after the last failed attempt.
        public async Task SendEventAsync(string eventName,
                                          string phoneNumber,
                                          string direction,
                                          int? durationSeconds = null,
                                          string? callId = null,
                                          Dictionary<string, object?>? extraFields = null)
        {
            if (Config.Settings.GetValueOrDefault("events_enabled", "") != "true") return;

            // Each event has its own subscription toggle.
            string eventKey = eventName.StartsWith("call_") ? eventName.Substring(5) : eventName;
            // The toggle key drops a leading "call_": "call_ended" reads event_ended, while a name
            // without the prefix is used whole. Both switches must be exactly "true", in lower
            // case.
            if (Config.Settings.GetValueOrDefault("event_" + eventKey, "") != "true") return;

            string eventUrl = Config.Settings.GetValueOrDefault("event_url", "");
            if (string.IsNullOrEmpty(eventUrl)) return;

            var payload = new Dictionary<string, object?>
            {
                ["event"]         = eventName,
                ["timestamp"]     = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                ["call_id"]       = callId ?? Guid.NewGuid().ToString(),
                ["direction"]     = direction,
                ["caller_number"] = phoneNumber,
            };
            // Extra fields are copied after the standard keys, so an extra named "event",
            // "call_id" or the like overwrites the standard value.
            if (durationSeconds.HasValue) payload["duration_seconds"] = durationSeconds.Value;
            if (extraFields != null)
                foreach (var kvp in extraFields) payload[kvp.Key] = kvp.Value;

            string payloadJson = JsonSerializer.Serialize(payload);
            var body = Encoding.UTF8.GetBytes(payloadJson);
            // The timestamp is taken once, before the loop, so every retry carries the same
            // X-Alsatia-Timestamp and the same signature over the same body bytes. A receiver
            // that rejects old timestamps may refuse later retries, which can come about 20 s
            // after the first try.
            string timestamp = ((DateTimeOffset)DateTime.UtcNow).ToUnixTimeSeconds().ToString();

            // 3-attempt retry with backoff between attempts.
            int[] delaysMs = { 5_000, 15_000, 45_000 };

            // Up to three sends. A 2xx response ends the loop; anything else, including a timeout,
            // only logs and goes on. After the third failure the event is dropped without a throw,
            // so callers never see a delivery failure.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    var req = new HttpRequestMessage(HttpMethod.Post, eventUrl);
                    req.Content = new ByteArrayContent(body);
                    req.Content!.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                    req.Headers.TryAddWithoutValidation("X-Alsatia-Version", "NorroLor/" + AppVersion);
                    // Tells the receiver when this signature was minted so it
                    // can reject stale replays. HMAC input is computed over
                    // `timestamp + "." + body` to bind both.
                    req.Headers.TryAddWithoutValidation("X-Alsatia-Timestamp", timestamp);
                    string apiKey = Config.Settings.GetValueOrDefault("api_key", "");
                    if (!string.IsNullOrEmpty(apiKey))
                        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);

                    // Optional HMAC signature — X-Alsatia-Signature: sha256=<hex>.
                    string hmacSecret = Config.Settings.GetValueOrDefault("hmac_secret", "");
                    if (!string.IsNullOrEmpty(hmacSecret))
                    {
                        // The signed input is the ASCII timestamp, a dot, then the exact body
                        // bytes sent, e.g. "1700000000." followed by {"event":...}. The receiver
                        // must hash the raw body, not a re-serialised copy, or the hex will not
                        // match.
                        var signed = Encoding.UTF8.GetBytes(timestamp + ".");
                        var combined = new byte[signed.Length + body.Length];
                        Buffer.BlockCopy(signed, 0, combined, 0, signed.Length);
                        Buffer.BlockCopy(body, 0, combined, signed.Length, body.Length);
                        using var h = new System.Security.Cryptography.HMACSHA256(Encoding.UTF8.GetBytes(hmacSecret));
                        var sig = h.ComputeHash(combined);
                        // Convert.ToHexString returns upper case, so the hex is lowered to give a
                        // 64-character lower-case value after "sha256=".
                        string hex = Convert.ToHexString(sig).ToLowerInvariant();
                        req.Headers.TryAddWithoutValidation("X-Alsatia-Signature", "sha256=" + hex);
                    }

                    // Custom headers are added last. TryAddWithoutValidation appends to a header
                    // that already exists, so a custom Authorization or X-Alsatia-* entry is sent
                    // beside the built-in one rather than replacing it.
                    foreach (var (k, v) in _headers) req.Headers.TryAddWithoutValidation(k, v);

                    using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
                    var resp = await _http.SendAsync(req, cts.Token);
                    if (resp.IsSuccessStatusCode) break;
                    _log.Warning($"[CustomAPI] event {eventName} attempt {attempt+1} HTTP {(int)resp.StatusCode}");
                }
                catch (Exception ex)
                {
                    _log.Warning($"[CustomAPI] event {eventName} attempt {attempt+1} failed: {ex.Message}");
                }
                // The wait follows attempts one and two only (5 s, then 15 s). The 45 000 entry in
                // delaysMs is never read, and no wait follows the last attempt.
                if (attempt < 2)
                {
                    try { await Task.Delay(delaysMs[attempt]); } catch { }
                }
            }
        }

        /// <summary>
        /// The version is Major.Minor.Build of the entry assembly. The fixed fallback is used only
        /// when no entry assembly or version is available.
        /// </summary>
        private static string AppVersion =>
            System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version is { } v
                ? $"{v.Major}.{v.Minor}.{v.Build}" : "3.3.0";
    }
}
