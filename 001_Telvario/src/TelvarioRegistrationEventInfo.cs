namespace Telvario;

/// <summary>
/// The payload of a registration lifecycle event.
/// </summary>
/// <param name="State">The registration state (a <see cref="TelvarioRegistrationState"/> value).</param>
/// <param name="Failure">The failure reason (a <see cref="TelvarioRegistrationFailure"/> value).</param>
/// <param name="StatusCode">The SIP final-response code; zero when no response was involved.</param>
/// <param name="ExpiresMs">The granted registration lifetime in milliseconds.</param>
/// <param name="RefreshInMs">The milliseconds until the next refresh; zero when none is scheduled.</param>
/// <param name="RetryInMs">The milliseconds until a scheduled retry; zero when none is scheduled.</param>
public sealed record TelvarioRegistrationEventInfo(TelvarioRegistrationState State,
    TelvarioRegistrationFailure Failure,
    uint StatusCode, ulong ExpiresMs, ulong RefreshInMs, ulong RetryInMs);
