namespace NorroLor.Models;

/// <summary>
/// Information about a call including context data
/// </summary>
public class CallInfo
{
    /// <summary>
    /// Defaults to a fresh GUID string so every instance has a distinct key even before a channel
    /// identifier arrives.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public CallDirection Direction { get; set; }
    public string CallerNumber { get; set; } = "";
    public string CallerName { get; set; } = "";
    
    // Context data
    public string? DidNumber { get; set; }
    public string? DidDescription { get; set; }
    public string? InboundRouteLabel { get; set; }
    public string? IvrSelection { get; set; }
    public string? IvrName { get; set; }
    public string? QueueName { get; set; }
    public string? QueueDescription { get; set; }
    /// <summary>
    /// WaitTime and TotalWaitTime are nullable so a missing value stays distinct from a zero wait.
    /// </summary>
    public int? WaitTime { get; set; }
    public int? TotalWaitTime { get; set; }
    /// <summary>
    /// Records when the wait time arrived, letting a display add elapsed time since then to the
    /// reported value.
    /// </summary>
    public DateTime? WaitTimeReceivedAt { get; set; }
    
    // Technical
    public string? Channel { get; set; }
    public string? UniqueId { get; set; }
    
    // Integration data
    public Dictionary<string, IntegrationData> IntegrationData { get; set; } = new();
}

/// <summary>
/// Integration data from external systems
/// </summary>
public class IntegrationData
{
    public string Source { get; set; } = "";
    public string? CustomerName { get; set; }
    public string? CompanyName { get; set; }
    public string? Email { get; set; }
    public string? Notes { get; set; }
    public string? Agent { get; set; }
    public string? Url { get; set; }
    
    /// <summary>
    /// Alias of Url for code using the upper-case name; ignored by JSON so only Url is written and
    /// no duplicate key appears.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? URL { get => Url; set => Url = value; }
    
    public Dictionary<string, string> CustomFields { get; set; } = new();
    public List<DisplayField> DisplayFields { get; set; } = new();

    /// <summary>
    /// Parameterless constructor required by System.Text.Json deserialization.
    /// </summary>
    public IntegrationData() { }

    public IntegrationData(string source)
    {
        Source = source;
    }
}

/// <summary>
/// Display field for integration data shown in popup
/// </summary>
public class DisplayField
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
    public string? Icon { get; set; }
    public string? Color { get; set; }
}

/// <summary>
/// Call history entry
/// </summary>
public class CallHistoryEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string RemoteAddress { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// Defaults to outgoing with WasAnswered true, so a bare entry counts as neither missed nor
    /// no-answer.
    /// </summary>
    public CallDirection Direction { get; set; } = CallDirection.Outgoing;
    /// <summary>
    /// UTC; convert to local time for display.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Duration as a double, with zero for unanswered calls when the constructor default is used.
    /// </summary>
    public double Duration { get; set; }
    
    /// <summary>
    /// True if the call was answered, false if missed/no answer.
    /// For incoming: false = missed call
    /// For outgoing: false = no answer/busy
    /// </summary>
    public bool WasAnswered { get; set; } = true;
    
    /// <summary>
    /// True if this is a missed incoming call
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsMissed => Direction == CallDirection.Incoming && !WasAnswered;
    
    /// <summary>
    /// True if this is a no answer outgoing call
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsNoAnswer => Direction == CallDirection.Outgoing && !WasAnswered;
    
    public string? DidNumber { get; set; }
    public string? DidDescription { get; set; }
    public string? InboundRouteLabel { get; set; }
    public string? IvrSelection { get; set; }
    public string? IvrName { get; set; }
    public string? QueueName { get; set; }
    public string? QueueDescription { get; set; }
    public int? WaitTime { get; set; }
    public int? TotalWaitTime { get; set; }
    
    /// <summary>
    /// True if this entry is showing a remote address different from display name
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowRemoteAddress => !string.IsNullOrEmpty(RemoteAddress) && RemoteAddress != DisplayName;
    
    /// <summary>
    /// Integration lookup data stored with the call record
    /// </summary>
    public Dictionary<string, IntegrationData>? IntegrationData { get; set; }

    /// <summary>
    /// SIP account ID this call belongs to.
    /// </summary>
    public Guid? AccountId { get; set; }

    /// <summary>
    /// SIP PAI header URI (Session Initiation Protocol P-Asserted-Identity)
    /// </summary>
    public string? PaiUri { get; set; }

    /// <summary>
    /// SIP PAI header display name
    /// </summary>
    public string? PaiName { get; set; }

    /// <summary>
    /// SIP Diversion header URI
    /// </summary>
    public string? DiversionUri { get; set; }

    /// <summary>
    /// Needed for JSON deserialization; leaves DisplayName empty rather than copying the address.
    /// </summary>
    public CallHistoryEntry() { }
    
    public CallHistoryEntry(string remoteAddress, string displayName = "", 
        CallDirection direction = CallDirection.Outgoing, 
        DateTime? timestamp = null, double duration = 0, bool wasAnswered = true)
    {
        RemoteAddress = remoteAddress;
        // An empty or null name falls back to the address, e.g. ("0721", "") shows "0721".
        DisplayName = string.IsNullOrEmpty(displayName) ? remoteAddress : displayName;
        Direction = direction;
        // A null timestamp means now, in UTC.
        Timestamp = timestamp ?? DateTime.UtcNow;
        Duration = duration;
        WasAnswered = wasAnswered;
    }
}

/// <summary>
/// Active call state
/// </summary>
public class ActiveCall
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string RemoteAddress { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public CallState State { get; set; } = CallState.Idle;
    public CallDirection Direction { get; set; } = CallDirection.Outgoing;
    public DateTime? StartTime { get; set; }
    public DateTime? ConnectTime { get; set; }
    public bool IsHeld { get; set; }
    public bool IsMuted { get; set; }
    public bool IsRecording { get; set; }
    public CallInfo? CallInfo { get; set; }
    public Guid? AccountId { get; set; }

    /// <summary>
    /// SIP PAI header URI (Session Initiation Protocol P-Asserted-Identity)
    /// </summary>
    public string? PaiUri { get; set; }

    /// <summary>
    /// SIP PAI header display name
    /// </summary>
    public string? PaiName { get; set; }

    /// <summary>
    /// SIP Diversion header URI
    /// </summary>
    public string? DiversionUri { get; set; }

    public ActiveCall() { }
    
    public ActiveCall(string remoteAddress, string displayName = "", 
        CallState state = CallState.Idle, 
        CallDirection direction = CallDirection.Outgoing, Guid? accountId = null)
    {
        RemoteAddress = remoteAddress;
        // Same fallback as history: no name shows the remote address instead.
        DisplayName = string.IsNullOrEmpty(displayName) ? remoteAddress : displayName;
        State = state;
        Direction = direction;
        AccountId = accountId;
    }
}
