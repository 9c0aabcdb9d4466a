using System.Text;
using System.Text.Json;

namespace NorroLor.Services;

/// <summary>
/// A reply off the Alsatia command API: the HTTP status and the JSON body it
/// carried.
/// </summary>
public sealed class AlsatiaPbxReply
{
    public int Status { get; init; }
    /// <summary>
    /// Any 2xx status counts as success.
    /// </summary>
    public bool Ok => Status is >= 200 and <= 299;
    public Dictionary<string, JsonElement> Json { get; init; } = new();

    /// <summary>A string field of the body, or null.</summary>
    public string? Text(string key) =>
        Json.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>What the server said went wrong, for log and error messages.</summary>
    public string Error => Text("error") ?? "";

    /// <summary>The "message" field of the body, or null.</summary>
    public string? Message => Text("message");
}
