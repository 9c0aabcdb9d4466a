/*
 * Holds one machine record that can be read through System.Text.Json attributes or built by
 * FromArray from loosely typed dictionaries. It then derives two display strings from that record:
 * a short name and the relative age of the last heartbeat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace NorroLor.Models;

public class EvictCandidate
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("machine_id")]
    public string MachineId { get; set; } = "";

    [JsonPropertyName("machine_name")]
    public string? MachineName { get; set; }

    [JsonPropertyName("platform")]
    public string? Platform { get; set; }

    [JsonPropertyName("last_heartbeat_at")]
    public string? LastHeartbeatAt { get; set; }

    [JsonPropertyName("last_ip")]
    public string? LastIp { get; set; }

    /// <summary>
    /// Uses the machine name when it is present; otherwise a machine id longer than 12 characters
    /// is cut to its first 12 plus "…", so a 20-character id shows 12 characters and an ellipsis,
    /// while an id of 12 or fewer shows whole.
    /// </summary>
    [JsonIgnore]
    public string DisplayName =>
        !string.IsNullOrEmpty(MachineName) ? MachineName :
        MachineId.Length > 12 ? MachineId.Substring(0, 12) + "…" : MachineId;

    [JsonIgnore]
    public string LastSeenText
    {
        get
        {
            if (string.IsNullOrEmpty(LastHeartbeatAt))
                return "unknown";
            // A timestamp that fails to parse is returned as it is. The age is truncated by the
            // int casts: for example, 150 minutes gives TotalHours 2.5, which shows as "2 hours
            // ago".
            if (DateTimeOffset.TryParse(LastHeartbeatAt, out var last))
            {
                var age = DateTimeOffset.UtcNow - last;
                if (age.TotalMinutes < 1) return "just now";
                if (age.TotalHours < 1) return $"{(int)age.TotalMinutes} minutes ago";
                if (age.TotalDays < 1) return $"{(int)age.TotalHours} hours ago";
                return $"{(int)age.TotalDays} days ago";
            }
            return LastHeartbeatAt;
        }
    }

    /// <summary>
    /// A null array gives an empty list, and dictionaries lacking "id" or "machine_id" are dropped.
    /// The id is taken only when it is boxed as int; any other type, such as long, becomes 0.
    /// </summary>
    public static List<EvictCandidate> FromArray(List<Dictionary<string, object>> array) =>
        array?.Where(d => d.ContainsKey("id") && d.ContainsKey("machine_id"))
              .Select(d => new EvictCandidate
              {
                  Id = d.GetValueOrDefault("id") is int i ? i : 0,
                  MachineId = d.GetValueOrDefault("machine_id")?.ToString() ?? "",
                  MachineName = d.GetValueOrDefault("machine_name")?.ToString(),
                  Platform = d.GetValueOrDefault("platform")?.ToString(),
                  LastHeartbeatAt = d.GetValueOrDefault("last_heartbeat_at")?.ToString(),
                  LastIp = d.GetValueOrDefault("last_ip")?.ToString()
              }).ToList() ?? new();
}
