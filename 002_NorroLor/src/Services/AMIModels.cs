using System.Collections.Generic;

namespace NorroLor.Services;

/// <summary>
/// Represents a channel in the PBX.
/// </summary>
public class AMIChannel
{
    /// <summary>Channel name (e.g. "PJSIP/1000-00000001")</summary>
    public string Channel { get; set; } = "";

    /// <summary>Unique channel ID</summary>
    public string UniqueId { get; set; } = "";

    /// <summary>Caller ID number</summary>
    public string? CallerIdNum { get; set; }
    
    /// <summary>Caller ID name</summary>
    public string? CallerIdName { get; set; }

    /// <summary>Connected line number (for answered calls)</summary>
    public string? ConnectedLineNum { get; set; }

    /// <summary>Connected line name (for answered calls)</summary>
    public string? ConnectedLineName { get; set; }
    
    /// <summary>The number that was dialed (the destination extension)</summary>
    public string? DialedNumber { get; set; }

    /// <summary>Channel state code</summary>
    public string State { get; set; } = "0";

    /// <summary>Human-readable state</summary>
    public string StateDesc { get; set; } = "";

    /// <summary>Channel variables from the PBX</summary>
    public Dictionary<string, string> Variables { get; set; } = new();
}

/// <summary>
/// Represents parsed call information derived from AMI events and channel state.
/// </summary>
public class AMICallInfo
{
    /// <summary>The channel name (e.g. "PJSIP/2000-00000001")</summary>
    public string Channel { get; set; } = "";

    /// <summary>Unique ID of the call</summary>
    public string UniqueId { get; set; } = "";

    /// <summary>Caller ID number</summary>
    public string? CallerIdNum { get; set; }
    
    /// <summary>Caller ID name</summary>
    public string? CallerIdName { get; set; }

    /// <summary>Direction of the call</summary>
    public Models.CallDirection Direction { get; set; }

    /// <summary>The DID number (the public number that was called)</summary>
    public string? DidNumber { get; set; }

    /// <summary>DID description/CNAM</summary>
    public string? DidDescription { get; set; }

    /// <summary>Inbound route name if available</summary>
    public string? InboundRouteLabel { get; set; }

    /// <summary>IVR name or path if interacting with an IVR</summary>
    public string? IvrPath { get; set; }
    
    /// <summary>Name of the IVR or voicemail box</summary>
    public string? IvrName { get; set; }

    /// <summary>Queue name if in a queue</summary>
    public string? QueueName { get; set; }
    
    /// <summary>Queue description</summary>
    public string? QueueDescription { get; set; }

    /// <summary>Position in the queue</summary>
    public int? QueuePosition { get; set; }

    /// <summary>Time waiting in queue (seconds)</summary>
    public int? QueueWaitTime { get; set; }
    
    /// <summary>Bridge ID if the call is connected</summary>
    public string? BridgeId { get; set; }
    
    /// <summary>The application the call is currently in (e.g. "Dial", "Queue", "Background")</summary>
    public string? PbxAppType { get; set; }

    /// <summary>The extension handling the call (for in-progress / connected calls)</summary>
    public string? DestinationExtension { get; set; }
}

/// <summary>
/// Represents an AMI call event.
/// </summary>
public abstract class AMICallEvent
{
    /// <summary>
    /// Each nested type is one event kind; consumers tell them apart by type, as the base class
    /// carries no data.
    /// </summary>
    public class NewCall : AMICallEvent
    {
        /// <summary>
        /// Set with null! to satisfy nullability; every producer is expected to supply Info via
        /// init.
        /// </summary>
        public AMICallInfo Info { get; init; } = null!;
    }

    public class Hangup : AMICallEvent
    {
        public string UniqueId { get; init; } = "";
        /// <summary>
        /// Cause stays as the PBX text; "0" stands in when none is given.
        /// </summary>
        public string Cause { get; init; } = "0";
    }

    public class QueueJoin : AMICallEvent
    {
        /// <summary>
        /// UniqueId links this event back to the call reported by NewCall.
        /// </summary>
        public string UniqueId { get; init; } = "";
        public string Queue { get; init; } = "";
        /// <summary>
        /// Default 0 when the PBX gave no position.
        /// </summary>
        public int Position { get; init; }
    }

    public class QueueLeave : AMICallEvent
    {
        public string UniqueId { get; init; } = "";
        public string Queue { get; init; } = "";
        /// <summary>
        /// Wait time in whole seconds, matching AMICallInfo.QueueWaitTime.
        /// </summary>
        public int WaitTime { get; init; }
    }

    public class StateChange : AMICallEvent
    {
        public string UniqueId { get; init; } = "";
        /// <summary>
        /// Empty by default, unlike AMIChannel.State, which defaults to "0".
        /// </summary>
        public string State { get; init; } = "";
    }
}

/// <summary>
/// Reply to an AMI action, matched to it by ActionID.
/// </summary>
public class AMIResponse
{
    public string ActionId { get; set; } = "";

    /// <summary>True when the reply says "Response: Success".</summary>
    public bool Success { get; set; }

    public string? Message { get; set; }

    /// <summary>Every header of the reply.</summary>
    public Dictionary<string, string> Headers { get; set; } = new();
}

/// <summary>
/// A member (agent) of an AMI queue, from a QueueMember event.
/// </summary>
public class AMIQueueMember
{
    public string Name { get; set; } = "";
    public string Interface { get; set; } = "";

    /// <summary>Asterisk device state number (0 unknown, 1 not in use, 2 in use, …).</summary>
    public int Status { get; set; }

    public bool Paused { get; set; }
    public int CallsTaken { get; set; }
}
