using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Telvario;

/// <summary>Сертификат клиента для взаимной аутентификации на этапе TLS.</summary>
public sealed class TelvarioClientCertificate
{
    /// <summary>
    /// Filled on first read of Tag and reused afterwards; the certificate never changes, so the
    /// hash stays valid.
    /// </summary>
    private string? _tag;

    /// <param name="certificate">Сертификат, предъявляемый серверу. У объекта должен быть закрытый ключ.</param>
    /// <param name="intermediates">
    /// Цепочка сертификации до корня, предъявляемая вместе с листовым.
    /// </param>
    public TelvarioClientCertificate(
        X509Certificate2 certificate,
        X509Certificate2Collection? intermediates = null)
    {
        // A null certificate fails at construction, so Certificate is never null for later checks
        // such as Unusable and Tag.
        Certificate = certificate ?? throw new ArgumentNullException(nameof(certificate));
        // A missing chain becomes an empty collection, so callers never have to test Intermediates
        // for null.
        Intermediates = intermediates ?? [];
    }

    /// <summary>Сертификат. У объекта должен быть закрытый ключ.</summary>
    public X509Certificate2 Certificate { get; }

    /// <summary>Цепочка сертификации до корня.</summary>
    public X509Certificate2Collection Intermediates { get; }

    /// <summary>Метка, выделяющая сервер среди прочих, чей корень не поддается сравнению.</summary>
    internal string Tag => _tag ??= "leaf " + Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(Certificate.RawData)).ToLowerInvariant();

    /// <summary>Сертификат и закрытый ключ к нему из PEM-файлов.</summary>
    /// <param name="certificatePath">Файл с сертификатом и цепочкой сертификации до корня.</param>
    /// <param name="keyPath">Файл с закрытым ключом. Допускается единый с сертификатом.</param>
    public static TelvarioClientCertificate FromPemFiles(string certificatePath, string keyPath)
    {
        var certificate = X509Certificate2.CreateFromPemFile(certificatePath, keyPath);
        var chain = new X509Certificate2Collection();
        chain.ImportFromPemFile(certificatePath);
        var intermediates = new X509Certificate2Collection();
        // The first certificate in the file is the leaf, already loaded with its key; only the
        // certificates after it count as chain.
        foreach (var intermediate in chain.Cast<X509Certificate2>().Skip(1))
            intermediates.Add(intermediate);

        // Пара, созданная из PEM, живет в памяти процесса, а не в хранилище операционной системы: канал Secure Channel от нее откажется. Перезагрузка пары через PFX — известный обход.
        if (OperatingSystem.IsWindows())
            using (var full = certificate)
                certificate = new X509Certificate2(full.Export(X509ContentType.Pfx));

        // On Windows the leaf passed here is the PFX reload, and the PEM-loaded pair has been
        // disposed.
        return new TelvarioClientCertificate(certificate, intermediates);
    }

    /// <summary>Отказ о непригодной паре, если у нее есть что сообщить заранее.</summary>
    internal SignallingRefusedException? Unusable()
    {
        // Certificates with an empty subject still get a readable phrase in the refusal messages.
        var subject = Certificate.Subject.Length == 0
            ? "the client certificate"
            : "the client certificate " + Certificate.Subject;
        if (!Certificate.HasPrivateKey)
            return new SignallingRefusedException(TelvarioTransportError.Other,
                TelvarioTlsFailure.ClientKeyUnavailable, subject + " has no private key");

        try
        {
            // ECDSA is tried first; a null result falls through to RSA, and a key of any other
            // kind leaves both null.
            using var key = (System.Security.Cryptography.AsymmetricAlgorithm?)
                Certificate.GetECDsaPrivateKey() ?? Certificate.GetRSAPrivateKey();
            if (key is null)
                return new SignallingRefusedException(TelvarioTransportError.Other,
                    TelvarioTlsFailure.ClientKeyUnavailable, subject + " has a key that is neither ECDSA nor RSA");
        }
        catch (System.Security.Cryptography.CryptographicException exception)
        {
            // A key that is present but cannot be opened is reported as unavailable rather than
            // thrown to the caller.
            return new SignallingRefusedException(TelvarioTransportError.Other,
                TelvarioTlsFailure.ClientKeyUnavailable,
                "the private key of " + subject + " cannot be used: " + exception.Message);
        }

        // NotBefore and NotAfter are local times, so the comparison uses local time; messages
        // convert them to UTC.
        var now = DateTime.Now;
        if (now < Certificate.NotBefore)
            return new SignallingRefusedException(TelvarioTransportError.Other, TelvarioTlsFailure.ExpiredClient,
                $"{subject} is not valid until {Certificate.NotBefore.ToUniversalTime():u}");
        if (now > Certificate.NotAfter)
            return new SignallingRefusedException(TelvarioTransportError.Other, TelvarioTlsFailure.ExpiredClient,
                $"{subject} expired on {Certificate.NotAfter.ToUniversalTime():u}");
        // Null means no early refusal; the handshake can still fail for other reasons.
        return null;
    }
}
