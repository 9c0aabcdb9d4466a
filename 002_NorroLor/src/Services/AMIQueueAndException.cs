/*
 * Holds the queue snapshot that AMIService fills from queue status events, and the exception type
 * its connection and action methods throw. Each static member builds a new exception with a fixed
 * message.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NorroLor.Helpers;

namespace NorroLor.Services;

// ------------------------------------------------------------------
// Models
// ------------------------------------------------------------------

/// <summary>
/// Represents an AMI queue.
/// </summary>
public class AMIQueue
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Set from the Calls header of QueueParams, then raised to the highest caller position that a
    /// QueueEntry event reports.
    /// </summary>
    public int Callers { get; set; }
    public int MaxLen { get; set; }
    /// <summary>
    /// Emptied on each QueueParams event and refilled by the QueueMember events that follow it.
    /// </summary>
    public List<AMIQueueMember> Members { get; set; } = new();
}

// ------------------------------------------------------------------
// Exceptions
// ------------------------------------------------------------------

public class AMIException : Exception
{
    /// <summary>
    /// Each read of these properties builds a new instance, so no exception object is shared
    /// between throws.
    /// </summary>
    public static AMIException NotConfigured =>
        new("AMI not configured");
    public static AMIException NotConnected =>
        new("Not connected to AMI");
    public static AMIException LoginFailed(string msg)
        => new($"AMI login failed: {msg}");
    public static AMIException ActionFailed(string msg)
        => new($"AMI action failed: {msg}");
    public static AMIException Timeout =>
        new("AMI request timeout");

    public AMIException(string message) : base(message) { }
    public AMIException(string message, Exception inner) : base(message, inner) { }
}
