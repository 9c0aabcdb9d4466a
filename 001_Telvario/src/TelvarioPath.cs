namespace Telvario
{
    /// <summary>Immutable account of one candidate pair the connectivity check
    /// evaluated, nominated, succeeded and failed; what a
    /// <see cref="TelvarioPathCallback" /> carries.</summary>
    /// <param name="Kind">Whether the check is still under way, has completed, or is
    /// being withdrawn after the negotiation moved on.</param>
    /// <param name="Outcome">How the check turned out; meaningful only when
    /// <paramref name="Kind" /> is <see cref="TelvarioPathKind.Succeeded" />.</param>
    /// <param name="Code">The SIP-style status code when <paramref name="Outcome" /> is
    /// <see cref="TelvarioPathOutcome.Failed" />, zero otherwise.</param>
    /// <param name="LocalKind">How the local candidate is listed in the stream's SDP
    /// block; <see cref="TelvarioCandidateKind.None" /> when Telvario collected that block
    /// itself.</param>
    /// <param name="RemoteKind">How the remote candidate is listed in the stream's SDP
    /// block; <see cref="TelvarioCandidateKind.None" /> when Telvario collected that block
    /// itself.</param>
    /// <param name="Priority">The pair's combined priority; zero when PJSUA 3.0.2
    /// leaves it unset.</param>
    /// <param name="Local">The local candidate's IP address, without the transport or
    /// port; empty when PJSUA 3.0.2 leaves it unset.</param>
    /// <param name="Remote">The remote candidate's IP address, without the transport or
    /// port; empty when PJSUA 3.0.2 leaves it unset.</param>
    public sealed record TelvarioPath(
        TelvarioPathKind Kind,
        TelvarioPathOutcome Outcome,
        uint Code,
        TelvarioCandidateKind LocalKind,
        TelvarioCandidateKind RemoteKind,
        ulong Priority,
        string Local,
        string Remote);
}
