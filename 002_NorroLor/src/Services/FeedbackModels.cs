using System.Text.Json.Serialization;

namespace NorroLor.Services;

public enum FeedbackType
{
    Bug,
    Suggestion
}

public enum FeedbackSeverity
{
    Low,
    Medium,
    High,
    Critical
}

/// <summary>
/// Body of POST /api/license/feedback, also kept in feedback_queue.json until sent.
/// Type and Severity hold the API values (FeedbackType/FeedbackSeverity.ApiValue()).
/// </summary>
public class FeedbackSubmission
{
    [JsonPropertyName("license_key")]
    public string LicenseKey { get; set; } = "";

    [JsonPropertyName("machine_id")]
    public string MachineId { get; set; } = "";

    [JsonPropertyName("app_version")]
    public string AppVersion { get; set; } = "";

    [JsonPropertyName("platform")]
    public string Platform { get; set; } = "";

    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("severity")]
    public string? Severity { get; set; }

    [JsonPropertyName("subject")]
    public string Subject { get; set; } = "";

    [JsonPropertyName("body")]
    public string Body { get; set; } = "";

    /// <summary>
    /// Tail of the log; cleared when the server refuses it as too long.
    /// </summary>
    [JsonPropertyName("log_snippet")]
    public string? LogSnippet { get; set; }
}
