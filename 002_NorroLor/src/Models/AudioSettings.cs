namespace NorroLor.Models;

/// <summary>
/// Audio devices, volumes and codecs; saved with the other settings in settings.json.
/// </summary>
public class AudioSettings
{
    /// <summary>
    /// Device names as shown in the device lists; empty means the system default.
    /// </summary>
    public string InputDevice { get; set; } = "";
    public string OutputDevice { get; set; } = "";
    public string RingDevice { get; set; } = "";

    /// <summary>
    /// Volumes from 0 to 1.
    /// </summary>
    public float InputVolume { get; set; } = 1f;
    public float OutputVolume { get; set; } = 1f;
    public float RingVolume { get; set; } = 1f;

    public bool EchoCancellation { get; set; } = true;
    public bool NoiseSuppression { get; set; } = true;
    public bool AutoGainControl { get; set; }

    /// <summary>
    /// DTMF method as SIPService.DTMFMethod's index: 0 RFC 2833, 1 SIP INFO.
    /// </summary>
    public int DtmfMethod { get; set; }

    /// <summary>
    /// Codec ids or their prefixes (e.g. "PCMU/8000/1", "opus") in priority order; a codec not
    /// listed is disabled.
    /// </summary>
    public List<string> PreferredCodecs { get; set; } = ["opus", "G722", "PCMA", "PCMU"];

    /// <summary>
    /// Folder for call recordings; null or empty uses the default folder.
    /// </summary>
    public string? RecordingsDirectory { get; set; }
}
