namespace Telvario
{
    /// <summary>Immutable view of a TURN allocation <see cref="TelvarioNatRelayCallback" />
    /// reports: where it ended up and, where that is its own
    /// reflexive address, the public candidate it now stands for.</summary>
    /// <param name="Outcome">Whether the allocation was granted and whether the relayed
    /// address is the transport's own server-reflexive reflection.</param>
    /// <param name="Code">The SIP-style status code when the allocation was refused; zero
    /// on success.</param>
    /// <param name="Local">The local "host:port" carrying the allocation; empty when it
    /// was never granted.</param>
    /// <param name="Relayed">The granted relayed "host:port"; empty when refused.</param>
    /// <param name="Mapped">The reflexive "host:port" the allocation represents; empty
    /// unless <paramref name="Outcome" /> reports <see cref="TelvarioNatRelay.Srflx" />.</param>
    /// <param name="Reason">How the allocation was refused; empty on success.</param>
    public sealed record TelvarioNatRelayEventInfo(
        TelvarioNatRelay Outcome,
        uint Code,
        string Local,
        string Relayed,
        string Mapped,
        string Reason);
}
