/*
 * Holds the settings for a manager-interface connection: host, credentials, plain and TLS ports,
 * reconnect options and the event names to subscribe to. ActivePort picks between the two ports.
 */
using System.Text.Json.Serialization;

namespace NorroLor.Models;

/// <summary>
/// Asterisk Manager Interface connection settings
/// </summary>
public class AMISettings
{
    public bool Enabled { get; set; } = false;
    public string Host { get; set; } = "";
    public int Port { get; set; } = 5038;
    public int TlsPort { get; set; } = 5039;
    public bool UseTLS { get; set; } = false;
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public bool AutoReconnect { get; set; } = true;
    public int ReconnectInterval { get; set; } = 5;
    
    public List<string> SubscribeToEvents { get; set; } = new()
    {
        "Newchannel",
        "Hangup",
        "Newstate",
        "VarSet",
        "QueueMember",
        "QueueCallerJoin",
        "QueueCallerLeave"
    };

    /// <summary>
    /// This is derived from UseTLS and left out of JSON. With the defaults it gives 5038, or 5039
    /// once UseTLS is true.
    /// </summary>
    [JsonIgnore]
    public int ActivePort => UseTLS ? TlsPort : Port;
}
