using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Telvario;

/// <summary>
/// Where a <see cref="TelvarioClientCertificate"/> meets the TLS state machine.
/// </summary>
internal sealed class ClientCertificateUse
{
    /// <summary>
    /// The numbers are TLS alert descriptions, so platform codes below translate to them and can be
    /// compared with these constants directly.
    /// </summary>
    private const int HandshakeFailure = 40;
    private const int CertificateExpired = 45;
    private const int CertificateRequired = 116;
    private const int UnknownAlert = -1;

    /// <summary>
    /// La espera mínima a lo que el par manda tras el intercambio.
    /// </summary>
    private static readonly System.TimeSpan MinimumWait = System.TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// La espera máxima a lo que el par manda tras el intercambio.
    /// </summary>
    private static readonly System.TimeSpan MaximumWait = System.TimeSpan.FromSeconds(3);

    /// <summary>
    /// Los motivos por los que un par rechaza un certificado que es válido y se ha presentado.
    /// </summary>
    private static readonly HashSet<int> Refusals =
    [
        42, 43, 44, 46, 48, 49, CertificateRequired
    ];

    /// <summary>
    /// Códigos de Schannel y la alerta que nombran.
    /// </summary>
    private static readonly Dictionary<int, int> SchannelAlerts = new()
    {
        [-2146893016] = CertificateExpired, // SEC_E_CERT_EXPIRED
        [-2146893017] = 46, // SEC_E_CERT_UNKNOWN
        [-2146893018] = UnknownAlert, // SEC_E_ILLEGAL_MESSAGE: alerta sin motivo conocido
    };

    /// <summary>Los <c>errSSL</c> de Apple y la alerta que nombran.</summary>
    private static readonly Dictionary<int, int> AppleAlerts = new()
    {
        [-9824] = HandshakeFailure,  // errSSLPeerHandshakeFail
        [-9825] = 42,  // errSSLPeerBadCert
        [-9826] = 43,  // errSSLPeerUnsupportedCert
        [-9827] = 44,  // errSSLPeerCertRevoked
        [-9828] = CertificateExpired,  // errSSLPeerCertExpired
        [-9829] = 46,  // errSSLPeerCertUnknown
        [-9831] = 48,  // errSSLPeerUnknownCA
        [-9832] = 49,  // errSSLPeerAccessDenied
        [-9863] = CertificateRequired, // errSSLCertificateRequired
    };

    /// <summary>
    /// Los textos de alerta de OpenSSL y su número.
    /// </summary>
    private static readonly (string Text, int Number)[] OpenSslAlerts =
    [
        ("handshake failure", HandshakeFailure),
        ("bad certificate", 42),
        ("unsupported certificate", 43),
        ("certificate revoked", 44),
        ("certificate expired", CertificateExpired),
        ("certificate unknown", 46),
        ("unknown ca", 48),
        ("access denied", 49),
        ("certificate required", CertificateRequired),
    ];

    /// <summary>
    /// El nombre de una alerta en un mensaje de OpenSSL.
    /// </summary>
    private static readonly Regex OpenSslAlert = new("alert ([a-z ]+?)(?:$|[^a-z ])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Tried before the alert-name pattern: when a message carries a numeric alert, the number wins
    /// over any text match.
    /// </summary>
    private static readonly Regex OpenSslAlertNumber = new("alert number (\\d+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly TelvarioClientCertificate? _certificate;
    // Se activa desde la devolución de llamada de selección.
    private int _asked;

    /// <summary>
    /// Construction goes only through Prepare, so a stored certificate has already passed its
    /// usability check.
    /// </summary>
    private ClientCertificateUse(TelvarioClientCertificate? certificate) => _certificate = certificate;

    private bool Presented => _certificate is not null;
    /// <summary>
    /// Si la devolución de llamada de selección se ha ejecutado.
    /// </summary>
    private bool Asked => Volatile.Read(ref _asked) != 0;

    /// <summary>
    /// El uso previsto de un certificado, declarado mientras todavía nada depende de él.
    /// </summary>
    /// <remarks>
    /// Uno no usable se rechaza aquí en vez de presentarse y esperar una alerta.
    /// </remarks>
    internal static ClientCertificateUse Prepare(TelvarioClientCertificate? certificate)
    {
        // A certificate that reports itself unusable fails here, before any connection option
        // depends on it; a null certificate means none is presented.
        var invalid = certificate?.Unusable();
        if (invalid is not null)
            throw invalid;
        return new(certificate);
    }

    /// <summary>
    /// Pone el certificado, si hay uno; si no, anota si el par lo pide.
    /// </summary>
    internal void Apply(SslClientAuthenticationOptions options)
    {
        // With a certificate, the context is fixed up front and no selection callback is
        // installed, so Asked stays false in that case.
        if (_certificate is { } certificate)
            options.ClientCertificateContext = SslStreamCertificateContext.Create(certificate.Certificate, certificate.Intermediates, offline: true);
        else
            options.LocalCertificateSelectionCallback = (_, _, _, _, _) =>
            {
                // Records that the server requested a certificate; Volatile because the callback
                // runs on the handshake's thread and the flag is read later from the caller's.
                Volatile.Write(ref _asked, 1);
                // Returning null declines to present any certificate.
                return null!;
            };
    }

    /// <summary>
    /// Lo que el par responde a la petición, y si el motor del SO ha acabado la negociación ya.
    /// </summary>
    /// <param name="tls">La conexión cuya negociación perdura.</param>
    /// <param name="handshake">Lo que ha costado la negociación.</param>
    /// <param name="bufferBytes">El tamaño de la lectura, tal como el motor lo pide.</param>
    /// <returns>
    /// <c>Task</c> y <c>Bytes</c> son <see langword="null"/> si no hay nada que esperar —no es TLS 1.3, o
    /// no se ha preguntado y nadie ha presentado nada—; si no, la lectura en curso y su <i>buffer</i>.
    /// </returns>
    internal (Task<int>? Task, byte[]? Bytes) AwaitVerdict(SslStream tls, System.TimeSpan handshake, int bufferBytes)
    {
        // Only TLS 1.3 can deliver a certificate verdict after the handshake returns, and there is
        // none to wait for unless a certificate was sent or asked for.
        if (tls.SslProtocol != SslProtocols.Tls13 || (!Asked && tls.LocalCertificate is null))
            return (null, null);
        // La espera máxima crece con la del intercambio.
        var wait = handshake * 2;
        // Clamped to 250 ms–3 s: a 80 ms handshake waits 250 ms, 1 s waits 2 s, 2 s would be 4 s
        // and waits 3 s.
        wait = wait < MinimumWait ? MinimumWait : wait > MaximumWait ? MaximumWait : wait;
        var bytes = new byte[bufferBytes];
        var task = tls.ReadAsync(bytes, 0, bytes.Length);
        try
        {
            // A timeout returns false without cancelling; the read keeps running and is handed
            // back to the caller along with its buffer.
            task.Wait(wait);
        }
        catch (System.AggregateException) { }
        // A fault during the wait is the server's verdict; if it isn't about the client
        // certificate, it surfaces as a plain connection reset.
        if (task.IsFaulted)
        {
            var failure = task.Exception!.GetBaseException();
            throw Explain(failure) ?? new SignallingRefusedException(TelvarioTransportError.ConnectionReset, TelvarioTlsFailure.None, failure.Message);
        }
        // A clean close with zero bytes carries no alert, so the reason is inferred: refused if
        // one was sent, required if one was asked for.
        if (task.IsCompletedSuccessfully && task.Result == 0)
        {
            var failure = tls.LocalCertificate is not null ? TelvarioTlsFailure.ClientCertificateRefused : Asked ? TelvarioTlsFailure.ClientCertificateRequired : TelvarioTlsFailure.None;
            throw new SignallingRefusedException(TelvarioTransportError.ConnectionReset, failure, failure == TelvarioTlsFailure.None
            ? "the server closed the connection as the handshake ended"
            : "the server asked for a client certificate and closed the connection as the handshake ended, no alert reaching this end");
        }
        // The read can still be pending or have returned data; the caller owns both task and
        // buffer from here.
        return (task, bytes);
    }

    /// <summary>
    /// El fallo que acaba el intercambio.
    /// </summary>
    /// <returns>
    /// <see langword="null"/> si el fallo no se debe al certificado de cliente.
    /// </returns>
    internal SignallingRefusedException? Explain(System.Exception failure)
    {
        // "said" is the message of the exception whose alert matched, or empty when none did.
        int? number = AlertOf(failure, out var said);
        var keyFailed = KeyFailed(failure);
        TelvarioTlsFailure? refusal = null;
        // With a certificate presented, an expired alert is singled out, and a key failure counts
        // only when no alert was found at all.
        if (Presented)
        {
            if (number == CertificateExpired)
                refusal = TelvarioTlsFailure.ClientCertificateExpired;
            else if (number is { } present && Refusals.Contains(present))
                refusal = TelvarioTlsFailure.ClientCertificateRefused;
            else if (number is null && keyFailed)
                refusal = TelvarioTlsFailure.ClientKeyUnavailable;
        }
        else if (number is { } absent && (Refusals.Contains(absent) || ((absent == UnknownAlert || absent == HandshakeFailure) && Asked)))
        {
            // Without a certificate, a generic handshake failure or an alert with no known reason
            // counts only if the server actually asked for one.
            refusal = TelvarioTlsFailure.ClientCertificateRequired;
        }
        // No se conoce el motivo cuando ni hay alerta ni viene a cuento: seguimos con `ConnectionReset`.
        if (refusal is not { } failureKind)
            return null;
        // Any other refusal kind falls through to the generic refused text.
        var headline = failureKind switch
        {
            TelvarioTlsFailure.ClientCertificateRequired => "the server requires a client certificate and none was given",
            TelvarioTlsFailure.ClientCertificateExpired => "the server refused the client certificate as expired",
            TelvarioTlsFailure.ClientKeyUnavailable => "the client certificate's private key could not sign",
            _ => "the server refused the client certificate",
        };
        // The platform message is appended when there is one, so the headline never ends in a bare
        // colon.
        return new(TelvarioTransportError.ConnectionReset, failureKind, said.Length is 0 ? headline : $"{headline}: {said}");
    }

    private static IEnumerable<System.Exception> Chain(System.Exception failure)
    {
        for (var one = failure; one is not null; one = one.InnerException)
            yield return one;
    }

    /// <summary>
    /// Walks innermost first, so the most specific platform error decides before wrapping
    /// exceptions.
    /// </summary>
    private static int? AlertOf(System.Exception failure, out string said)
    {
        // En orden del interior hacia el exterior.
        foreach (var inner in Chain(failure).Reverse())
        {
            said = inner.Message;
            // Apple codes arrive as HResult; Schannel codes arrive only through Win32Exception's
            // native code.
            if (AppleAlerts.TryGetValue(inner.HResult, out var code))
                return code;
            if (inner is Win32Exception native && SchannelAlerts.TryGetValue(native.NativeErrorCode, out var sch))
                return sch;
            if (OpenSslAlertNumber.Match(inner.Message) is { Success: true } numberMatch && int.TryParse(numberMatch.Groups[1].Value, out var alertNumber))
                return alertNumber;
            if (OpenSslAlert.Match(inner.Message) is { Success: true } nameMatch)
            {
                // The lazy group stops at the first character outside letters and spaces, so
                // "alert bad certificate." yields "bad certificate"; trimming drops a trailing
                // space before the exact-name comparison.
                var text = nameMatch.Groups[1].Value.Trim().ToLowerInvariant();
                foreach (var (name, number) in OpenSslAlerts)
                    if (text == name)
                        return number;
            }
        }
        // Reached for an empty chain or when no layer named an alert.
        said = string.Empty;
        return null;
    }

    /// <summary>
    /// Any layer in the chain counts; &amp;&amp; binds before ||, so the OpenSsl type-name
    /// exclusion applies only to the CryptographicException test.
    /// </summary>
    private static bool KeyFailed(System.Exception failure)
        => Chain(failure).Any(one => one is CryptographicException && one.GetType().FullName?.Contains("OpenSsl", System.StringComparison.Ordinal) != true
                || one is Win32Exception { NativeErrorCode: -2146893042 }
                || one.HResult is -25308 or -25293 or -128);
}
