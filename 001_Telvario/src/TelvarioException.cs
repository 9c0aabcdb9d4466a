using System;

namespace Telvario;

/// <summary>
/// A native call that returned anything but <see cref="TelvarioStatus.Ok"/>. The message carries
/// the engine's last-error text for that call.
/// </summary>
public sealed class TelvarioException : Exception
{
    public TelvarioException(TelvarioStatus status, string message)
        : base(message)
    {
        Status = status;
    }

    /// <summary>
    /// The engine's status code for the failed call.
    /// </summary>
    public TelvarioStatus Status { get; }

    /// <summary>
    /// The engine was busy with the same object, so the call may succeed when tried again.
    /// </summary>
    public bool Busy => Status == TelvarioStatus.Busy;
}

/// <summary>
/// The signalling connection was refused, with the TLS reason when the client certificate was the
/// cause.
/// </summary>
public sealed class SignallingRefusedException : Exception
{
    public SignallingRefusedException(TelvarioTransportError error, TelvarioTlsFailure tls, string message)
        : base(message)
    {
        Error = error;
        Tls = tls;
    }

    public TelvarioTransportError Error { get; }

    public TelvarioTlsFailure Tls { get; }
}
