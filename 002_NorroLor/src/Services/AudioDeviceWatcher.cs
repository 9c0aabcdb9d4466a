using NAudio.Wave;

namespace NorroLor.Services;

/// <summary>
/// Watches the Windows audio endpoints (USB / Bluetooth headset plugged or unplugged, a device
/// enabled or disabled) and raises <see cref="DevicesChanged"/> when the set of capture or
/// playback devices changes. The set is read through waveIn/waveOut every two seconds;
/// DevicesChanged is raised on a pool thread.
/// </summary>
public sealed class AudioDeviceWatcher
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly LogService _log;
    private System.Threading.Timer? _timer;
    private string? _devices;

    public event Action? DevicesChanged;

    public AudioDeviceWatcher(LogService log)
    {
        _log = log;
    }

    public void Start()
    {
        if (_timer is not null) return;
        _devices = Snapshot();
        if (_devices is null)
        {
            _log.Warning("[Audio] Device watcher: audio endpoints cannot be read — hotplug not watched");
            return;
        }
        _timer = new System.Threading.Timer(_ => Poll(), null, PollInterval, PollInterval);
    }

    private void Poll()
    {
        var devices = Snapshot();
        if (devices is null || devices == _devices) return;
        _devices = devices;
        _log.Info("[Audio] Audio endpoints changed");
        DevicesChanged?.Invoke();
    }

    /// <summary>The names of all capture and playback devices, or null when winmm is not there.</summary>
    private static string? Snapshot()
    {
        try
        {
            var names = new List<string>();
            for (var i = 0; i < WaveIn.DeviceCount; i++) names.Add("in:" + WaveIn.GetCapabilities(i).ProductName);
            for (var i = 0; i < WaveOut.DeviceCount; i++) names.Add("out:" + WaveOut.GetCapabilities(i).ProductName);
            return string.Join("\n", names);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
