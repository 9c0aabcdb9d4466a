namespace Telvario
{
    /// <summary>Immutable view a host hands to <see cref="TelvarioResolvingCallback" />
    /// before an identifier is converted: the call that produced it and
    /// the transport the destination will be dialled over.</summary>
    /// <param name="Dialog">The dialogue that requested the lookup.</param>
    /// <param name="Host">The identifier being resolved, exactly as profiled.</param>
    /// <param name="Port">The port presumed until resolution supplies one, or zero.</param>
    /// <param name="Protocol">The transport the destination will be dialled over.</param>
    public sealed record TelvarioResolveEventInfo(
        ulong Dialog,
        string Host,
        uint Port,
        TelvarioTransport Protocol);
}
