namespace Telvario
{
    /// <summary>Immutable view of a TURN socket's lifecycle a
    /// <see cref="TelvarioTurnStreamCallback" /> reports, so a host can keep one dialog's
    /// stream-oriented media alive across the idle timeout.</summary>
    /// <param name="State">Where the TURN socket is in its lifecycle.</param>
    /// <param name="Protocol">The stream-oriented transport the allocation carries, or
    /// <see cref="TelvarioTransport.Udp" /> when unknown.</param>
    /// <param name="Local">The local "host:port" the allocation is bound to, or empty
    /// while unknown.</param>
    /// <param name="Server">The TURN server "host:port", or empty while unknown.</param>
    public sealed record TelvarioTurnStreamEventInfo(
        TelvarioTurnStream State,
        TelvarioTransport Protocol,
        string Local,
        string Server);
}
