/*
 * Declares two immutable records, one for a pinned certificate's validity window and one grouping
 * an account's server connection settings.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Telvario
{
    public sealed record TelvarioPinnedCertificateInfo(ulong NotBefore, ulong NotAfter, bool Expired, bool NotYetValid);

    /// <summary>
    /// Record equality compares Realms and Headers by reference, so copies holding equal items in
    /// separate collections are unequal.
    /// </summary>
    internal sealed record AccountLocation(string ServerUri, bool ServerNaptr, ulong KeepaliveMs, string TlsPin, string Advertised, TelvarioTransport StreamProtocol = default, IEnumerable<string> Realms = null, string WebsocketHost = null, string WebsocketResource = null, TelvarioClientCertificate ClientCertificate = null, string InstanceId = null, (string, string)[] Headers = null)
    {
    }
}
