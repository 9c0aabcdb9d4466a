namespace Telvario;

/// <summary>
/// The payload of a verification lifecycle event. <c>Outcome</c> resolves through
/// <see cref="TelvarioVerificationOutcome"/>.
/// </summary>
/// <param name="Stage">The verification stage (a <see cref="TelvarioVerificationStage"/> value).</param>
/// <param name="Outcome">The verification outcome (a <see cref="TelvarioVerificationOutcome"/> value).</param>
/// <param name="Failure">The underlying reason when the outcome is Failed, as a
/// TelvarioVerificationFailure value; None otherwise.</param>
/// <param name="Attestation">The attestation when known, as a TelvarioAttestation value;
/// Unknown otherwise.</param>
/// <param name="Verstat">The STIR/SHAKEN verstat for the INVITE, as a TelvarioVerstat
/// value; None when not applicable.</param>
/// <param name="ResponseCode">The SIP code of a refusal; 0 when none.</param>
/// <param name="Refused">True when the call was rejected with that code.</param>
/// <param name="CertificateUrl">The STIR/SHAKEN Identity header certificate URL when
/// present; "" when absent.</param>
/// <param name="Orig">The originating telephone number when present; "" when
/// absent.</param>
/// <param name="Origid">The origination identifier minted by the authenticating service
/// when present; "" when absent.</param>
/// <param name="Detail">The STIR/SHAKEN Identity header strict-mode diagnostic when
/// available; "" when absent.</param>
public sealed record TelvarioVerificationEventInfo(TelvarioVerificationStage Stage,
    TelvarioVerificationOutcome Outcome, TelvarioVerificationFailure Failure,
    TelvarioAttestation Attestation, TelvarioVerstat Verstat, uint ResponseCode,
    bool Refused, string CertificateUrl, string Orig, string Origid, string Detail);
