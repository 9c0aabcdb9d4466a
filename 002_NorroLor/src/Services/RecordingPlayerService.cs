using System.IO;
using System.Windows.Threading;
using NorroLor.Helpers;
using NorroLor.Models;
using NAudio.Wave;
using Application = System.Windows.Application;

namespace NorroLor.Services;

/// <summary>
/// Plays a WAV recording back through the call-output device chosen in Settings.
/// The playback pane binds this singleton directly. Playback stops if a call comes in
/// or is placed (<see cref="ObserveCalls"/>), rather than talking over it.
/// </summary>
public sealed class RecordingPlayerService : ObservableObject
{
    /// <summary>
    /// One shared player, so the playback pane and the call hooks act on the same state.
    /// </summary>
    public static RecordingPlayerService Instance { get; } = new();

    private WaveOut? _output;
    private WaveFileReader? _reader;
    private readonly DispatcherTimer _ticker;
    private SIPService? _sip;

    private string? _path;
    private bool _isPlaying;
    private double _position;
    private double _duration;
    private string? _error;

    /// <summary>The file path of the recording currently playing, paused, or loaded — null
    /// when there is none.</summary>
    public string? Path { get => _path; private set => SetProperty(ref _path, value); }
    public bool IsPlaying { get => _isPlaying; private set => SetProperty(ref _isPlaying, value); }
    public double Position { get => _position; private set => SetProperty(ref _position, value); }
    public double Duration { get => _duration; private set => SetProperty(ref _duration, value); }
    public string? Error { get => _error; private set => SetProperty(ref _error, value); }

    private RecordingPlayerService()
    {
        // Created on the thread that builds the App object — the dispatcher thread, where
        // playback events are raised and which the position ticker fires on.
        _ticker = new DispatcherTimer(DispatcherPriority.Background, Application.Current!.Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(200),
        };
        // The clamp keeps Position from running past Duration when the reader reports a time
        // beyond the end.
        _ticker.Tick += (_, _) =>
        {
            if (_reader is not null && IsPlaying)
            {
                Position = Math.Min(Duration, _reader.CurrentTime.TotalSeconds);
            }
        };
    }

    /// <summary>
    /// Stop when a call comes in or is placed, rather than talking straight over it.
    /// The stop is deferred to the dispatcher so the softphone's own incoming-call and
    /// ring-device setup have finished first — it should not race that device switch.
    /// </summary>
    public void ObserveCalls(SIPService sip)
    {
        // Only the first SIPService is hooked. Later calls are ignored, so the handlers are never
        // attached twice.
        if (_sip is not null)
        {
            return;
        }
        _sip = sip;
        sip.OnIncomingCall += _ => OnCallEvent("A call came in");
        sip.OnCallStateChanged += call =>
        {
            if (call.State is CallState.Dialing
                or CallState.Held)
            {
                OnCallEvent(call.State == CallState.Dialing ? "A call was placed" : "A call ended");
            }
        };
    }

    private void OnCallEvent(string why)
    {
        // The stop is queued rather than run inline, and IsPlaying is checked when the queued work
        // runs on the dispatcher, not when the call event is raised.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (!IsPlaying)
            {
                return;
            }
            Log($"{why} — stopping playback");
            Pause();
        });
    }

    /// <summary>
    /// Paths compare case-insensitively, so two spellings of the same file toggle one playback.
    /// </summary>
    public bool IsCurrent(string path) =>
        Path is not null && string.Equals(Path, path, StringComparison.OrdinalIgnoreCase);

    public void Toggle(string path)
    {
        if (IsCurrent(path))
        {
            if (IsPlaying)
            {
                Pause();
            }
            else
            {
                Resume();
            }
            return;
        }
        Play(path);
    }

    public void Play(string path)
    {
        // Stop runs first, so if the file is missing, nothing stays loaded from the previous
        // recording.
        Stop();
        if (!File.Exists(path))
        {
            RecordingFiles.ReportMissing(path);
            return;
        }
        // Path is set before opening the file, so after a failure Fail can name it and the
        // recording still reads as current.
        Path = path;
        try
        {
            _reader = new WaveFileReader(path);
            Duration = _reader.TotalTime.TotalSeconds;
            Position = 0;
            Error = null;
            Start();
        }
        catch (Exception ex)
        {
            Fail(path, ex);
        }
    }

    public void Pause()
    {
        if (!IsPlaying || _output is null)
        {
            return;
        }
        _output.Pause();
        _ticker.Stop();
        if (_reader is not null)
        {
            Position = Math.Min(Duration, _reader.CurrentTime.TotalSeconds);
        }
        IsPlaying = false;
    }

    public void Resume()
    {
        if (Path is null || _reader is null || IsPlaying)
        {
            return;
        }
        if (!File.Exists(Path))
        {
            var missing = Path;
            Stop();
            RecordingFiles.ReportMissing(missing);
            return;
        }
        try
        {
            // A recording that played to the end restarts from zero instead of finishing at once.
            if (Position >= Duration)
            {
                _reader.CurrentTime = TimeSpan.Zero;
            }
            if (_output is not null)
            {
                _output.Play();
                _ticker.Start();
                IsPlaying = true;
            }
            else
            {
                // There is no output after a natural end or a Fail, so Start builds a new one on
                // the currently chosen device.
                Start();
            }
        }
        catch (Exception ex)
        {
            Fail(Path, ex);
        }
    }

    /// <summary>Move the playhead, in seconds. Playback state is unchanged: paused stays paused.</summary>
    public void Seek(double seconds)
    {
        if (_reader is null)
        {
            return;
        }
        var target = Math.Clamp(seconds, 0, Duration);
        _reader.CurrentTime = TimeSpan.FromSeconds(target);
        Position = target;
    }

    public void Stop()
    {
        TearDownOutput();
        _reader?.Dispose();
        _reader = null;
        IsPlaying = false;
        Path = null;
        Position = 0;
        Duration = 0;
    }

    private void Start()
    {
        if (_reader is null)
        {
            return;
        }
        // A fresh WaveOut is made on every Start, so a change of call output device in Settings
        // takes effect at the next start.
        TearDownOutput();
        var output = new WaveOut { DeviceNumber = CallOutputDeviceNumber() };
        output.PlaybackStopped += OnPlaybackStopped;
        output.Init(_reader);
        output.Play();
        _output = output;
        IsPlaying = true;
        _ticker.Start();
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        if (sender != _output) // a device swap already replaced this output
        {
            return;
        }
        if (e.Exception is not null)
        {
            Fail(Path ?? "", e.Exception);
            return;
        }
        // At a natural end the reader rewinds and the output is dropped, but Path stays set, so
        // Toggle replays the same file.
        TearDownOutput();
        IsPlaying = false;
        Position = 0;
        if (_reader is not null)
        {
            _reader.CurrentTime = TimeSpan.Zero;
        }
    }

    private void TearDownOutput()
    {
        _ticker.Stop();
        var output = _output;
        _output = null;
        if (output is null)
        {
            return;
        }
        // Unsubscribing before Stop keeps this output's own stop from reaching OnPlaybackStopped.
        output.PlaybackStopped -= OnPlaybackStopped;
        output.Stop();
        output.Dispose();
    }

    /// <summary>
    /// The reader and Path are kept, so the error shows against this recording and Resume can try
    /// again with a new output.
    /// </summary>
    private void Fail(string path, Exception ex)
    {
        Log($"Cannot play {path}: {ex.Message}", error: true);
        TearDownOutput();
        IsPlaying = false;
        Error = "Cannot play this recording: " + ex.Message;
    }

    /// <summary>
    /// The waveOut index of the Settings name chosen as the call output
    /// (<c>SIPService.SelectedOutputDevice</c>), or -1 (the system default) when that is
    /// unset or not found. MME truncates product names to 31 characters, so a name that
    /// starts with such a truncated product name matches too.
    /// </summary>
    public static int OutputDeviceNumber(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return -1;
        }
        for (var i = 0; i < WaveOut.DeviceCount; i++)
        {
            var product = WaveOut.GetCapabilities(i).ProductName;
            // MME truncates product names, so a name such as "Speakers (USB Headset Pro Series 2)"
            // matches a device reporting only its first 31 characters.
            if (string.Equals(product, name, StringComparison.Ordinal)
                || (product.Length == 31 && name.StartsWith(product, StringComparison.Ordinal)))
            {
                return i;
            }
        }
        Log($"Call output device '{name}' not found — using the Windows default output");
        return -1;
    }

    private int CallOutputDeviceNumber() => OutputDeviceNumber(_sip?.SelectedOutputDevice);

    private static void Log(string message, bool error = false)
    {
        // The log service may be unavailable, in which case the message is dropped.
        var log = App.GetService<LogService>();
        if (error)
        {
            log?.Error("[RecordingPlayer] " + message);
        }
        else
        {
            log?.Info("[RecordingPlayer] " + message);
        }
    }
}
