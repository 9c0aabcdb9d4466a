/*
 * Connects the app to the HubSpot CRM v3 REST API, using a bearer key taken from the settings. The
 * constructor sets the base address and the default headers. ConnectAsync only runs
 * TestConnectionAsync and turns a false result into an authentication error. LookupContactAsync
 * posts a phone search through the shared POST helper and maps the first hit into IntegrationData.
 * LogCallAsync and CreateTicketAsync finish without sending anything.
 */
using System.Net.Http;
using System.Text.Json;
using NorroLor.Models;

namespace NorroLor.Services;

/// <summary>
/// HubSpot CRM integration using API v3.
/// </summary>
public class HubSpotIntegration : BaseHTTPIntegration
{
    internal static string BaseURL = "https://api.hubapi.com";

    public HubSpotIntegration(IntegrationConfig config, LogService log) : base(config, log)
    {
        _baseURL = BaseURL;
        // A missing api_key still sets this header, to "Bearer " with no token after it; nothing
        // here checks the value.
        _headers["Authorization"] = "Bearer " + config.Settings.GetValueOrDefault("api_key", "");
        _headers["Content-Type"] = "application/json";
    }

    public override async Task ConnectAsync()
    {
        // Test connection
        bool success = await TestConnectionAsync();
        // There is no separate handshake, so any failed probe becomes AuthenticationFailed. That
        // includes network errors, because TestConnectionAsync turns exceptions into false.
        if (!success)
        {
            throw new IntegrationException(IntegrationErrorType.AuthenticationFailed);
        }
    }

    public override void Disconnect()
    {
        // No-op
    }

    public override async Task<bool> TestConnectionAsync()
    {
        try
        {
            // Simple GET to verify credentials
            var request = new HttpRequestMessage(HttpMethod.Get, _baseURL + "/crm/v3/objects/contacts?limit=1");
            // The Authorization header is added to each request because this call goes straight
            // through _http. TryAddWithoutValidation skips header format checks.
            request.Headers.TryAddWithoutValidation("Authorization", _headers.GetValueOrDefault("Authorization", ""));
            var response = await _http.SendAsync(request);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            // Every exception, such as a DNS failure or a timeout, collapses into false, so
            // callers get a single failure signal.
            return false;
        }
    }

    public override async Task<IntegrationData> LookupContactAsync(string phoneNumber)
    {
        // Asks for at most one contact whose phone property matches the number with
        // CONTAINS_TOKEN, and returns only the listed properties.
        var searchPayload = new
        {
            filterGroups = new[]
            {
                new
                {
                    filters = new[]
                    {
                        new
                        {
                            propertyName = "phone",
                            @operator = "CONTAINS_TOKEN",
                            value = phoneNumber
                        }
                    }
                }
            },
            properties = new[] { "firstname", "lastname", "email", "phone", "company", "notes" },
            limit = 1
        };

        string searchURL = _baseURL + "/crm/v3/objects/contacts/search";
        string searchBody = JsonSerializer.Serialize(searchPayload);
        var searchEl = await HttpPostJsonRpcAsync(searchURL, searchBody);

        // A missing results key, a non-array value and an empty array all count as no match.
        if (!searchEl.TryGetProperty("results", out var resultsEl)
            || resultsEl.ValueKind != JsonValueKind.Array || resultsEl.GetArrayLength() == 0)
        {
            return null!;
        }

        var firstResult = resultsEl[0];

        // Without a properties object there is nothing to map, so the hit is treated as no match.
        if (!firstResult.TryGetProperty("properties", out var propertiesEl))
        {
            return null!;
        }

        var data = new IntegrationData("HubSpot");

        string firstName = GetHubSpotString(propertiesEl, "firstname") ?? "";
        string lastName = GetHubSpotString(propertiesEl, "lastname") ?? "";
        // With firstname "Ana" and no lastname, the result is "Ana " trimmed to "Ana"; with
        // neither name it is an empty string.
        data.CustomerName = (firstName + " " + lastName).Trim();

        data.CompanyName = GetHubSpotString(propertiesEl, "company");
        data.Email = GetHubSpotString(propertiesEl, "email");
        data.Notes = GetHubSpotString(propertiesEl, "notes");

        if (firstResult.TryGetProperty("id", out var idEl)
            && idEl.ValueKind == JsonValueKind.String)
        {
            // The record link is set only when the id arrives as a JSON string; otherwise URL
            // stays unset.
            data.URL = "https://app.hubspot.com/contacts/" + idEl.GetString();
        }

        return data;
    }

    /// <summary>
    /// Completes at once; no call record is sent to HubSpot.
    /// </summary>
    public override Task LogCallAsync(string phoneNumber, string direction, int duration, string notes)
    {
        return Task.CompletedTask;
    }

    public override Task<string?> CreateTicketAsync(string phoneNumber, string subject, string description)
    {
        return Task.FromResult<string?>(null);
    }

    private static string? GetHubSpotString(JsonElement el, string property)
    {
        if (!el.TryGetProperty(property, out var val)) return null;
        // Non-string values, JSON null among them, are returned as null, just like a missing
        // property.
        return val.ValueKind == JsonValueKind.String ? val.GetString() : null;
    }
}
