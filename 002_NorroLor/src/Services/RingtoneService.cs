using System.IO;
using System.Text.Json;
using NAudio.Wave;

namespace NorroLor.Services;

/// <summary>
/// Plays the incoming-call ringtone on the ring device chosen in Settings
/// (<c>AudioSettings.RingDevice</c>) at the ring volume, looping until StopRingtone. The tones
/// other than System need the Ringtones licence feature; without it System plays.
/// The choice of tone is kept in ringtone.json beside the settings; the volume is saved with them.
/// </summary>
public sealed class RingtoneService : IDisposable
{
    public enum RingtoneType { System, Classic, Digital, Chime }

    private const int SampleRate = 16000;

    private readonly LogService _log;
    private readonly SettingsService _settings;
    private readonly FeatureGateService _featureGate;
    private readonly string _path;
    private readonly object _lock = new();
    private WaveOut? _output;

    public RingtoneType SelectedRingtone { get; set; } = RingtoneType.System;

    /// <summary>0..1; the same value as <c>AudioSettings.RingVolume</c>.</summary>
    public float Volume
    {
        get => _settings.AudioSettings.RingVolume;
        set => _settings.AudioSettings.RingVolume = Math.Clamp(value, 0f, 1f);
    }

    public RingtoneService(LogService log, SettingsService settings, FeatureGateService featureGate)
    {
        _log = log;
        _settings = settings;
        _featureGate = featureGate;
        _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "NorroLor", "ringtone.json");
        LoadSettings();
    }

    /// <summary>Starts the looping ring for an incoming call.</summary>
    public void PlayRingtone() => Start(SelectedRingtone, loop: true);

    /// <summary>Plays one ring cycle of the given tone, as the call would hear it.</summary>
    public void PreviewRingtone(RingtoneType type) => Start(type, loop: false);

    public void StopRingtone()
    {
        WaveOut? output;
        lock (_lock)
        {
            output = _output;
            _output = null;
        }
        if (output is null) return;
        output.Stop();
        output.Dispose();
    }

    public void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(new Stored(SelectedRingtone)));
        }
        catch (Exception ex)
        {
            _log.Error($"[Ringtone] Failed to save settings: {ex.Message}");
        }
    }

    public void Dispose() => StopRingtone();

    private record Stored(RingtoneType Ringtone);

    private void LoadSettings()
    {
        try
        {
            if (!File.Exists(_path)) return;
            var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(_path));
            if (stored is null) return;
            SelectedRingtone = Enum.IsDefined(stored.Ringtone) ? stored.Ringtone : RingtoneType.System;
        }
        catch (Exception ex)
        {
            _log.Warning($"[Ringtone] Could not read {_path}: {ex.Message}");
        }
    }

    private void Start(RingtoneType type, bool loop)
    {
        StopRingtone();
        if (type != RingtoneType.System && !_featureGate.CanUseRingtones) type = RingtoneType.System;
        var device = _settings.AudioSettings.RingDevice;
        try
        {
            var (format, cycle) = Cycle(type);
            var output = new WaveOut { DeviceNumber = RecordingPlayerService.OutputDeviceNumber(device) };
            output.Init(new RingProvider(format, cycle, loop, Volume).ToWaveProvider16());
            lock (_lock)
            {
                _output = output;
            }
            output.Play();
            _log.Info($"[Ringtone] Playing {type} on '{(string.IsNullOrEmpty(device) ? "Windows default" : device)}'");
        }
        catch (Exception ex)
        {
            _log.Error($"[Ringtone] Cannot play {type}: {ex.Message}");
        }
    }

    /// <summary>One ring cycle, sound then pause. System is Windows' own ring sound when the
    /// machine has it, else the classic ring.</summary>
    private static (WaveFormat, float[]) Cycle(RingtoneType type)
    {
        if (type == RingtoneType.System)
        {
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media", "Ring01.wav");
            if (File.Exists(file)) return ReadFile(file);
            type = RingtoneType.Classic;
        }
        // (frequency 1, frequency 2, seconds, decays); frequency 0 is silence
        (double, double, double, bool)[] parts = type switch
        {
            RingtoneType.Digital => [(1209, 1477, 0.08, false), (0, 0, 0.06, false), (1209, 1477, 0.08, false),
                                     (0, 0, 0.06, false), (1209, 1477, 0.08, false), (0, 0, 1.6, false)],
            RingtoneType.Chime => [(880, 0, 0.45, true), (659, 0, 0.45, true), (523, 0, 0.9, true), (0, 0, 1.5, false)],
            _ => [(440, 480, 2.0, false), (0, 0, 4.0, false)],
        };
        var samples = new List<float>();
        foreach (var (f1, f2, seconds, decays) in parts)
        {
            var n = (int)(seconds * SampleRate);
            for (var i = 0; i < n; i++)
            {
                var t = (double)i / SampleRate;
                var level = decays ? Math.Exp(-4 * t / seconds) : 1.0;
                var s = f1 == 0 ? 0 : Math.Sin(2 * Math.PI * f1 * t) + (f2 == 0 ? 0 : Math.Sin(2 * Math.PI * f2 * t));
                samples.Add((float)(0.4 * level * s));
            }
        }
        return (WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 1), samples.ToArray());
    }

    private static (WaveFormat, float[]) ReadFile(string path)
    {
        using var reader = new WaveFileReader(path);
        var provider = reader.ToSampleProvider();
        var samples = new List<float>();
        var buffer = new float[provider.WaveFormat.SampleRate * provider.WaveFormat.Channels];
        int read;
        while ((read = provider.Read(buffer)) > 0) samples.AddRange(buffer.AsSpan(0, read).ToArray());
        return (provider.WaveFormat, samples.ToArray());
    }

    /// <summary>Plays the cycle once, or over and over, scaled by the volume.</summary>
    private sealed class RingProvider(WaveFormat format, float[] cycle, bool loop, float volume) : ISampleProvider
    {
        private int _position;

        public WaveFormat WaveFormat { get; } = format;

        public int Read(Span<float> buffer)
        {
            var written = 0;
            while (written < buffer.Length && cycle.Length > 0)
            {
                if (_position == cycle.Length)
                {
                    if (!loop) break;
                    _position = 0;
                }
                var n = Math.Min(buffer.Length - written, cycle.Length - _position);
                for (var i = 0; i < n; i++) buffer[written + i] = cycle[_position + i] * volume;
                _position += n;
                written += n;
            }
            return written;
        }
    }
}
