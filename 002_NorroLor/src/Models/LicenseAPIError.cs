using System.Text.Json;

namespace NorroLor.Models;

/// <summary>
/// Represents an error from the Alsatia License API.
/// </summary>
public class LicenseAPIError : Exception
{
    /// <summary>
    /// Error code from API (e.g. "INVALID_KEY", "EXPIRED").
    /// </summary>
    public string Code { get; }

    /// <summary>
    /// Human-readable error message.
    /// </summary>
    public new string Message { get; }

    /// <summary>
    /// HTTP status code from API response.
    /// </summary>
    public int HttpStatus { get; }

    /// <summary>
    /// Additional response body (e.g. eviction candidates).
    /// </summary>
    public Dictionary<string, object>? ResponseBody { get; }

    /// <summary>
    /// Creates a new LicenseAPIError.
    /// </summary>
    public LicenseAPIError(
        string code,
        string message,
        int httpStatus,
        Dictionary<string, object>? responseBody = null) : base(message)
    {
        // Message hides Exception.Message with `new`. It is also passed to base so both views hold
        // the same text.
        Code = code;
        Message = message;
        HttpStatus = httpStatus;
        ResponseBody = responseBody;
    }

    /// <summary>
    /// User-friendly version of the error message.
    /// </summary>
    public string UserMessage => Code switch
    {
        "INVALID_KEY" => "Invalid license key.",
        "DISABLED" => "License has been disabled.",
        "EXPIRED" => "License has expired.",
        "MAX_ACTIVATIONS" => "Activation limit reached.",
        "NO_FREE_SLOTS" => "No activation slots available.",
        "RATE_LIMITED" => "Too many attempts. Wait 60 seconds.",
        "NOT_ACTIVATED" => "License is not activated on this computer.",
        _ => Message
    };

    /// <summary>
    /// Parsed eviction candidates from response body.
    /// </summary>
    public List<EvictCandidate> EvictCandidates
    {
        get
        {
            // The body is parsed JSON, so the list arrives as a JsonElement array; its objects are
            // read with integer numbers as int and everything else as text.
            if (ResponseBody?.GetValueOrDefault("candidates") is JsonElement { ValueKind: JsonValueKind.Array } candidates)
            {
                return EvictCandidate.FromArray(candidates.EnumerateArray()
                    .Where(c => c.ValueKind == JsonValueKind.Object)
                    .Select(c => c.EnumerateObject().ToDictionary(p => p.Name,
                        p => p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetInt32(out var n) ? (object)n : p.Value.ToString()))
                    .ToList());
            }
            // A new empty list is returned on every miss and is never null, so callers can
            // enumerate without checks.
            return new List<EvictCandidate>();
        }
    }
}
