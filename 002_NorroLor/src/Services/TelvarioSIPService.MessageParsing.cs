using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using NorroLor.Models;
using NorroLor.Networking;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;
using Telvario;

namespace NorroLor.Services;

/// <summary>
/// <see cref="SIPService"/> over Telvario.
/// </summary>
public sealed partial class TelvarioSIPService : SIPService
{
    /// <summary>
    /// Per-frame decay of the VU meters' level: it falls to 2% over 14 frames.
    /// </summary>
    private static readonly double VuDecayFactor = Math.Pow(0.02, 1.0 / VuTimerHz);

    /// <summary>
    /// The network captured for a stack: link kind, local address and interface.
    /// </summary>
    private sealed record NetworkSnapshot(TelvarioLink Link, string? Address, string? Interface);

    /// <summary>
    /// Everything which fixes the native stack, so that and only that decides between reusing a stack and restarting it.
    /// </summary>
    private sealed record StackConfig(
        int BindPort, string UserAgent, string Codecs, TelvarioSrtp Srtp, TelvarioIce Ice,
        string? StunServer, ulong KeepaliveMs, ushort RtpPortMin, ushort RtpPortMax,
        TelvarioTransport Transport, string Server, string? TlsServerName, NetworkSnapshot Network,
        bool DiagnosticTrace, bool EchoCancellation)
    {
        // Unknown network means loopback: it cannot stray past the machine while offline.
        public string BindHost => Network.Address ?? "127.0.0.1";
    }

    /// <summary>The stacks, accounts and calls that are closed together.</summary>
    private sealed record Closing(List<EngineStack> Stacks, List<EngineAccount> Accounts, List<EngineCall> Calls);

    /// <summary>The route which fixes one account's engine.</summary>
    private sealed partial record AccountRoute
    {
        public AccountRoute(TransportType Transport, int Port, string ServerHost,
                            int ServerPort, string? ServerIp, string[] Peers)
            => (this.Transport, this.Port, this.ServerHost, this.ServerPort, this.ServerIp,
                this.Peers) = (Transport, Port, ServerHost, ServerPort, ServerIp, Peers);

        public TransportType Transport { get; init; }
        public int Port { get; init; }
        public string ServerHost { get; init; }
        public int ServerPort { get; init; }
    }

    private static NetworkSnapshot CurrentNetwork(string? towardHost)
    {
        string? address = LocalIPv4Toward(towardHost);
        // No local address means no link and no interface, which makes the stack bind to loopback.
        if (address is null)
            return new NetworkSnapshot(TelvarioLink.None, null, null);

        // The interface which carries the address.
        try
        {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                if (ni.GetIPProperties().UnicastAddresses
                      .Any(u => u.Address.ToString() == address))
                    return new NetworkSnapshot(LinkKind(ni.NetworkInterfaceType),
                                               address, ni.Id);
        }
        catch (NetworkInformationException) { }
        // An address carried by no listed interface, or a failed enumeration, is treated as
        // Ethernet with no interface id.
        return new NetworkSnapshot(TelvarioLink.Ethernet, address, null);
    }

    private static TelvarioLink LinkKind(NetworkInterfaceType type) => type switch
    {
        NetworkInterfaceType.Wireless80211                       => TelvarioLink.WiFi,
        NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => TelvarioLink.Cellular,
        NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel  => TelvarioLink.Vpn,
        _                                                        => TelvarioLink.Ethernet,
    };

    /// <summary>
    /// The SIP response reason phrase from a raw response — <c>SIP/2.0 500 Internal
    /// Server Error</c> gives <c>"Internal Server Error"</c>.
    /// </summary>
    private static string? ReasonPhrase(byte[]? message)
    {
        if (message is null) return null;
        var line = FirstLine(message);
        // At most three parts, so a phrase keeps its spaces; a request line fails the SIP/2.0
        // prefix check, and "SIP/2.0 200" with no phrase yields null.
        var parts = line.Split(' ', 3);
        if (parts.Length != 3 || !parts[0].StartsWith("SIP/2.0", StringComparison.Ordinal))
            return null;
        var phrase = parts[2].Trim();
        return phrase.Length == 0 ? null : phrase;
    }

    private static string FirstLine(byte[] message)
    {
        // Only the first 512 bytes are decoded, so a longer start line is cut short.
        var text = Encoding.UTF8.GetString(message, 0, Math.Min(message.Length, 512));
        var end = text.IndexOfAny(['\r', '\n']);
        return end < 0 ? text : text[..end];
    }

    /// <summary>
    /// The user of the URI on a request's start line (<c>"INVITE sip:100@example.com SIP/2.0"</c>).
    /// </summary>
    private static string? RequestUser(byte[]? message)
        => message is null ? null : InviteScreenPolicy.RequestUser(FirstLine(message));

    /// <summary>The first present header of the given names, as text.</summary>
    private static string? HeaderValue(byte[]? message, params string[] names)
    {
        foreach (var name in names)
        {
            try
            {
                // Checking the count first avoids reading a header that is absent; a
                // TelvarioException on one name falls through to the next.
                if (Telvario.Telvario.MessageHeaderCount(message, name) == 0) continue;
                var (off, len) = Telvario.Telvario.MessageHeader(message, name);
                return Encoding.UTF8.GetString(message!, (int)off, (int)len);
            }
            catch (TelvarioException) { continue; }
        }
        return null;
    }

    /// <summary>
    /// The <c>To:</c> header's AOR, as <see cref="SIPService.ParseSIPUri"/> gives it,
    /// and the host of its URI.
    /// </summary>
    private static (string? AOR, string? Host) ToHeaderAor(byte[]? message)
    {
        // The compact form is used only when no full To header is present.
        var to = HeaderValue(message, "To", "t");   // RFC 3261 §7.3.3 compact form of To
        if (to is null) return (null, null);

        // Addr-spec forms: "<sip:100@host:port;tag=...>" or bare "sip:100@host:port;...".
        int lt = to.IndexOf('<'), gt = to.IndexOf('>');
        // Without angle brackets, parameters after ';' are dropped: "sip:100@host;tag=x" gives
        // "sip:100@host".
        var uri = (lt >= 0 && gt > lt) ? to[(lt + 1)..gt] : to.Split(';')[0];
        uri = uri.Trim();

        // Any parameters left on the parsed AOR are cut at the first ';'.
        var aor = ParseSIPUri(uri).Split(';')[0];

        return (aor.Length == 0 ? null : aor, UriHost(uri));
    }

    /// <summary>
    /// The host component of a SIP URI or name-addr (<c>"...sip:user@host:port;tags"</c>
    /// or a URI already stripped of its leading <c>sip:</c>),
    /// <c>null</c> when the host cannot be made out.
    /// </summary>
    private static string? UriHost(string uri)
    {
        int at = uri.IndexOf('@');
        int colon = uri.IndexOf(':');
        var hostPort = at >= 0 ? uri[(at + 1)..]
                    : colon >= 0 ? uri[(colon + 1)..]
                    : uri;                       // bare host
        hostPort = hostPort.Split([';', '?', '>'])[0];
        if (hostPort.StartsWith('['))            // bracketed IPv6 literal
        {
            int close = hostPort.IndexOf(']');
            // "[::1]:5060" gives "::1"; "[]" or a missing ']' gives null.
            return close <= 1 ? null : hostPort[1..close];
        }
        int portColon = hostPort.IndexOf(':');
        var host = portColon >= 0 ? hostPort[..portColon] : hostPort;
        return host.Length == 0 ? null : host;
    }

    /// <summary>
    /// A null host matches every account; otherwise the host must equal the domain or the server
    /// IP, ignoring case.
    /// </summary>
    private static bool HostMatches(EngineAccount ea, string? host)
        => host is null
        || string.Equals(ea.Domain, host, StringComparison.OrdinalIgnoreCase)
        || string.Equals(ea.ServerIp, host, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The Call-ID from a request's <c>Replaces:</c> header, or
    /// <c>null</c> when absent.
    ///
    /// <para>
    /// The Call-ID is the value before the <c>;to-tag</c>/<c>;from-tag</c>
    /// parameter list.
    /// </para>
    /// </summary>
    private static string? ReplacedCallId(byte[]? message)
    {
        if (message is null) return null;
        var replaces = HeaderValue(message, "Replaces");   // RFC 3891
        if (replaces is null) return null;
        // "abc@host;to-tag=1;from-tag=2" gives "abc@host"; an empty Call-ID yields null.
        var cid = replaces.Split(';')[0].Trim();
        return cid.Length == 0 ? null : cid;
    }
    private static readonly string[] UdpSrtpSuites = ["AES_CM_128_HMAC_SHA1_80"];

    // ---- Audio cues ----

    /// <summary>425 Hz ringback at 8 kHz: one second of tone, then four of silence.</summary>
    private static readonly short[] RingbackTone = Enumerable.Range(0, 8000 * 5)
                                                             .Select(i => i >= 8000 ? (short)0
                                                                : (short)(5000.0 * Math.Sin(2 * Math.PI * 425 * i / 8000)))
                                                             .ToArray();
    /// <summary>
    /// A pending registration is current only while its token is still the latest one issued for
    /// the account and no engine account with that id exists yet.
    /// </summary>
    private bool IsCurrentPending(PendingAccount p)
        => _registrationTokens.GetValueOrDefault(p.Account.Id) == p.Token
        && !_accounts.ContainsKey(p.Account.Id.ToString());

    private bool SelectEngineDevice(string? name, TelvarioAudioRole role,
        Func<TelvarioDeviceInfo, bool> usable, ref PublicationState state)
    {
        // A null name selects the system route, so device stays null; a named device must be
        // present, pass the usable check and match by exact name.
        var device = name is null ? null : state.listed.FirstOrDefault(d => d.Name == name && d.Present && usable(d));
        // A named device that is not listed returns false before the stack is touched, so the
        // previous selection stays in force.
        if (name is not null && device is null)
        {
            _log.Warning($"[Audio] {role} '{name}' is not in stack '{state.entry.Key}''s device list");
            return false;
        }
        try { state.entry.Stack.Audio.Select(role, device); return true; }
        catch (TelvarioException e) { _log.Error($"[Audio] Selecting {role} '{name ?? "system route"}' failed: {e.Message}"); return false; }
    }
}
