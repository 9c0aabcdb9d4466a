namespace NorroLor.Models;

/// <summary>
/// Network and protocol settings for phone.
/// </summary>
public class NetworkSettings
{
    /// <summary>
    /// Enable TURN server.
    /// </summary>
    public bool TurnEnabled { get; set; }

    /// <summary>
    /// Local SIP port (0 = random).
    /// </summary>
    public int LocalSipPort { get; set; }

    /// <summary>
    /// Enable IPv6 support.
    /// </summary>
    public bool EnableIPv6 { get; set; }

    /// <summary>
    /// Verify TLS certificate.
    /// </summary>
    public bool TlsVerifyCertificate { get; set; } = true;

    /// <summary>
    /// STUN server address.
    /// </summary>
    public string StunServer { get; set; } = "stun.l.google.com:19302";

    /// <summary>
    /// Enable STUN server.
    /// </summary>
    public bool StunEnabled { get; set; } = true;

    /// <summary>
    /// TURN server address.
    /// </summary>
    public string TurnServer { get; set; } = "";

    /// <summary>
    /// TURN server username.
    /// </summary>
    public string TurnUsername { get; set; } = "";

    /// <summary>
    /// TURN server password.
    /// </summary>
    public string TurnPassword { get; set; } = "";

    /// <summary>
    /// Minimum port for RTP media.
    /// </summary>
    public int RtpPortMin { get; set; } = 10000;

    /// <summary>
    /// Maximum port for RTP media.
    /// </summary>
    public int RtpPortMax { get; set; } = 20000;

    /// <summary>
    /// Enables priority TOS/DSCP for media packets.
    /// </summary>
    public bool EnableQoS { get; set; } = true;

    /// <summary>
    /// DSCP value for EF (Expedited Forwarding).
    /// </summary>
    public int Dscp { get; set; } = 46;

    /// <summary>
    /// Interval for NAT keep-alive (seconds).
    /// </summary>
    public int KeepAliveInterval { get; set; } = 30;

    /// <summary>
    /// Enables SRTP encryption for media.
    /// </summary>
    public bool SrtpEnabled { get; set; } = true;

    /// <summary>
    /// SRTP encryption mode.
    /// </summary>
    public SRTPMode SrtpMode { get; set; } = SRTPMode.Optional;

    /// <summary>
    /// Enables ICE for NAT traversal.
    /// </summary>
    public bool IceEnabled { get; set; } = true;

    /// <summary>
    /// Enables rport (RFC 3581).
    /// </summary>
    public bool EnableRport { get; set; } = true;
}
