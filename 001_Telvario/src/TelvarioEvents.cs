namespace Telvario;

/// <summary>
/// The payload of an incoming-transfer event.
/// </summary>
/// <param name="StatusCode">The SIP final-response code sent on the refer-subscription
/// NOTIFY.</param>
/// <param name="Attended">True when the Refer-To carried a Replaces (attended
/// transfer).</param>
/// <param name="Target">The Refer-To target URI, without angle brackets.</param>
public sealed record TelvarioTransferEventInfo(uint StatusCode, bool Attended, string Target);

/// <summary>
/// The payload of an incoming-referral event.
/// </summary>
/// <param name="StatusCode">The SIP final-response code sent on the refer-subscription
/// NOTIFY.</param>
/// <param name="Attended">True when the Refer-To carried a Replaces (attended
/// transfer).</param>
/// <param name="Target">The Refer-To target URI, without angle brackets.</param>
/// <param name="ReferredBy">The Referred-By party string; empty when the REFER omitted
/// it.</param>
public sealed record TelvarioReferralEventInfo(uint StatusCode, bool Attended, string Target, string ReferredBy);
