/*
 * Holds caller identity details as a positional record, so its properties are init-only and
 * equality compares values.
 */
namespace Telvario
{
    /// <summary>
    /// The last three parameters default to None, so a caller can build one without giving
    /// verification, attestation or failure details.
    /// </summary>
    public sealed record TelvarioCallerIdentity(
        bool Trusted,
        string AssertedUri,
        string AssertedDisplay,
        TelvarioVerstat Verstat,
        uint Privacy,
        string DivertedFrom,
        string DiversionReason,
        uint DiversionCount,
        uint HistoryCount,
        TelvarioVerificationOutcome Verification = TelvarioVerificationOutcome.None,
        TelvarioAttestation Attestation = TelvarioAttestation.None,
        TelvarioVerificationFailure VerificationFailure = TelvarioVerificationFailure.None);
}
