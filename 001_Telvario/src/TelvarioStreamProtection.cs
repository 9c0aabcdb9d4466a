namespace Telvario;

/// <summary>
/// The media-plane security of one stream: whether it is encrypted and the key transport
/// that negotiated its keys.
/// </summary>
public sealed record TelvarioStreamProtection(TelvarioMediaKind Media, bool Encrypted,
    TelvarioKeyExchange KeyExchange, TelvarioSrtpSuite Suite, bool Authenticated, bool AwaitingKeys);
