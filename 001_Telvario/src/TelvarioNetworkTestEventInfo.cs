namespace Telvario;

/// <summary>Аргументы события завершения проверки сетевого окружения.</summary>
public sealed record TelvarioNetworkTestEventInfo(
    uint Test,
    TelvarioNetworkVerdict Verdict,
    TelvarioNetworkProbe Stun,
    TelvarioNatKind Nat,
    TelvarioNetworkProbe Turn,
    TelvarioServerReach Server,
    uint ServerStatus,
    uint ServerRoundTripMs,
    TelvarioNetworkProbe Echo,
    TelvarioNetworkVerdict EchoVerdict,
    float LossPercent,
    float JitterMs,
    uint? RoundTripMs,
    uint RFactor,
    float Mos,
    string Local,
    string Mapped);
