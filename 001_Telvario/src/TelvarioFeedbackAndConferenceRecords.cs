/*
 * Two sealed positional records carry counters and event fields as immutable data, with no
 * behavior of their own.
 */
namespace Telvario;

using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Threading.Channels;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;

/// <summary>
/// Equality compares all nine values.
/// </summary>
public sealed record TelvarioFeedbackStatistics(
	uint TrrIntervalMs,
	ulong NacksSent,
	ulong PacketsNacked,
	ulong NacksReceived,
	ulong PacketsAskedFor,
	ulong EarlyPackets,
	ulong ReducedSizePackets,
	ulong FeedbackSuppressed
);

/// <summary>
/// Two instances are equal when all four members match.
/// </summary>
public sealed record TelvarioConferenceEventInfo(
	ulong Subscription,
	TelvarioConferenceUpdate Update,
	uint Version,
	uint Users
);
