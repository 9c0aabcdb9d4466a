namespace Telvario;

/// <summary>Аргументы события неудачного получения токена доступа.</summary>
public sealed record TelvarioTokenEventInfo(
    TelvarioTokenError Error,
    string ErrorCode,
    bool Proxy,
    string Server,
    string? Realm,
    string? Scope,
    string? AuthzServer);
