namespace Telvario
{
    /// <summary>Immutable view of the NAT mapping a <see cref="TelvarioNatCallback" /> has
    /// just been told about: the new mapping with the one it displaces, what
    /// that displacement implies, and how many calls are left to re-register.</summary>
    /// <param name="Mapping">The mapping now in force; <see cref="TelvarioNatMapping.Unknown" />
    /// once the keepalive path has failed and none has yet displaced it.</param>
    /// <param name="Signalling">Whether the displacement leaves the public signalling
    /// address changed and so requires every bound account re-registered.</param>
    /// <param name="Transport">The transport connection whose discovered public address
    /// changed; <see cref="TelvarioConstants.PjsuaInvalidId" /> for a STUN discovery.</param>
    /// <param name="Accounts">The bound accounts still holding a SIP-outbound
    /// registration.</param>
    /// <param name="Local">The local "host:port" the mapping translates.</param>
    /// <param name="Mapped">The public "host:port" the mapping now reports; empty while
    /// unknown.</param>
    /// <param name="Previous">The public "host:port" the mapping reported before this
    /// one; empty when this is the first discovery.</param>
    public sealed record TelvarioNatEventInfo(
        TelvarioNatMapping Mapping,
        bool Signalling,
        uint Transport,
        uint Accounts,
        string Local,
        string Mapped,
        string Previous);
}
