/*
 * Base for integrations that talk to a service over HTTP with JSON. Subclasses set `_baseURL` and
 * `_headers`, then call `HttpRequestAsync` for relative-path requests that return the root
 * object's properties, or `HttpPostJsonRpcAsync` to post a prepared JSON string to a full URL.
 * Both copy `_headers` onto each request and share one client whose handler keeps cookies between
 * calls. On a non-success status, both log an excerpt of the body and throw
 * `IntegrationException`.
 */
using NorroLor.Models;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace NorroLor.Services;

public abstract class BaseHTTPIntegration : IIntegration
{
    protected readonly LogService _log;
    protected readonly HttpClient _http;
    protected string _baseURL = "";
    protected Dictionary<string, string> _headers = new();

    public IntegrationConfig Config { get; }

    protected BaseHTTPIntegration(IntegrationConfig config, LogService log)
    {
        Config = config;
        _log = log;
        // The cookie container lets cookies set by one response, such as a session cookie after
        // login, go out with later requests from this instance.
        var handler = new HttpClientHandler
        {
            CookieContainer = new CookieContainer(),
            UseCookies = true
        };
        _http = new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    protected async Task<Dictionary<string, JsonElement>> HttpRequestAsync(string method, string path, object? body = null)
    {
        // This is plain concatenation with no slash handling, so a base ending "/v1" plus path
        // "/contacts" gives ".../v1/contacts".
        var url = _baseURL + path;
        var request = new HttpRequestMessage(new HttpMethod(method), url);

        // The result of `TryAddWithoutValidation` is ignored, so a header the request rejects is
        // dropped silently.
        foreach (var (key, value) in _headers)
            request.Headers.TryAddWithoutValidation(key, value);

        if (body != null)
        {
            var json = JsonSerializer.Serialize(body);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        var response = await _http.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync();
            // The log keeps at most 300 characters plus an ellipsis, while the exception carries
            // the full body.
            var excerpt = errorBody.Length > 300 ? errorBody.Substring(0, 300) + "…" : errorBody;
            _log.Warning($"[HTTP] {(int)response.StatusCode} {response.StatusCode} from {url} — {excerpt}");
            throw new IntegrationException(IntegrationErrorType.HttpError, $"HTTP {(int)response.StatusCode}: {errorBody}");
        }

        var responseBody = await response.Content.ReadAsStringAsync();
        // An empty or whitespace body, as from a 204 response, yields an empty dictionary instead
        // of a parse error.
        if (string.IsNullOrWhiteSpace(responseBody))
            return new Dictionary<string, JsonElement>();

        using var doc = JsonDocument.Parse(responseBody);
        var result = new Dictionary<string, JsonElement>();
        // `EnumerateObject` throws if the root is not a JSON object. `Clone` keeps the values
        // valid after `doc` is disposed.
        foreach (var prop in doc.RootElement.EnumerateObject())
            result[prop.Name] = prop.Value.Clone();

        return result;
    }

    protected async Task<JsonElement> HttpPostJsonRpcAsync(string url, string jsonBody)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

        foreach (var (key, value) in _headers)
            request.Headers.TryAddWithoutValidation(key, value);

        var response = await _http.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var excerpt = body.Length > 300 ? body.Substring(0, 300) + "…" : body;
            _log.Warning($"[HTTP] {(int)response.StatusCode} {response.StatusCode} from {url} — {excerpt}");
            throw new IntegrationException(IntegrationErrorType.HttpError, $"HTTP {(int)response.StatusCode}: {body}");
        }

        var responseBody = await response.Content.ReadAsStringAsync();
        // There is no empty-body check here, so an empty response makes `Parse` throw, and a root
        // of any JSON kind is returned.
        using var doc = JsonDocument.Parse(responseBody);
        return doc.RootElement.Clone();
    }

    public abstract Task ConnectAsync();
    public abstract void Disconnect();
    public abstract Task<bool> TestConnectionAsync();
    public abstract Task<IntegrationData?> LookupContactAsync(string phoneNumber);
    public abstract Task LogCallAsync(string phoneNumber, string direction, int duration, string notes);
    public abstract Task<string?> CreateTicketAsync(string phoneNumber, string subject, string description);
}
