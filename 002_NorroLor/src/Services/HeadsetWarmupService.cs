using NorroLor.Models;
using NAudio.Wave;

namespace NorroLor.Services;

/// <summary>
/// Plays digital silence through the currently selected output device while a call is being
/// set up, so Windows has woken the device *before* the first sample of speech is written.
///
/// Silence rather than a tone: nothing is audible through speakers or headphones, yet the
/// output stream counts as alive, which keeps the device from going back to sleep.
///
/// The device warmed is <c>SelectedOutputDevice</c> — the one the call itself plays through.
///  • While any call is dialling, ringing, in early media, connecting or incoming, the
///    stream plays.
///  • Once the calls move on to the answered states, it keeps playing for
///    <see cref="OverlapAfterAnswer"/> and then stops.
///  • In every other case, it stops right away.
/// </summary>
public sealed class HeadsetWarmupService
{
    /// <summary>Lets the warm-up stream overlap the first moment after the answer.</summary>
    private static readonly TimeSpan OverlapAfterAnswer = TimeSpan.FromSeconds(2);

    private static readonly HashSet<CallState> BeforeAnswer =
    [
        CallState.Dialing, CallState.Ringing, CallState.EarlyMedia, CallState.Connecting,
        CallState.Incoming
    ];

    public static HeadsetWarmupService Instance { get; } = new();

    private SIPService? _sip;
    private WaveOut? _output;
    private System.Windows.Threading.DispatcherTimer? _stopTimer;

    private HeadsetWarmupService() { }

    public void ObserveCalls(SIPService sip)
    {
        // Only the first SIPService is subscribed; later calls are ignored, so handlers are never
        // attached twice.
        if (_sip is not null) return;
        _sip = sip;
        // Events may arrive off the UI thread; marshalling to the dispatcher keeps Update, the
        // timer and the WaveOut fields on one thread.
        sip.OnIncomingCall += _ => System.Windows.Application.Current?.Dispatcher
            .BeginInvoke(new Action(Update));
        sip.OnCallStateChanged += _ => System.Windows.Application.Current?.Dispatcher
            .BeginInvoke(new Action(Update));
    }

    private void Update()
    {
        if (_sip is null) return;
        var states = _sip.ActiveCalls.Select(c => c.State).ToList();

        // Any pre-answer call wins over an answered one, e.g. a second call ringing during a
        // connected call restarts or keeps the stream and cancels a pending stop.
        if (states.Any(BeforeAnswer.Contains))
        {
            CancelStopTimer();
            Start(_sip.SelectedOutputDevice);
        }
        else if (states.Any(s => s is CallState.Connected or CallState.Held))
        {
            // Answered — keep the stream for the overlap, then let it go.
            if (_output is null || _stopTimer is not null) return;
            // Only one stop timer runs; a second answered-state update while it is pending does
            // not push the stop back.
            _stopTimer = new System.Windows.Threading.DispatcherTimer { Interval = OverlapAfterAnswer };
            _stopTimer.Tick += (_, _) => { CancelStopTimer(); Stop(); };
            _stopTimer.Start();
        }
        else
        {
            CancelStopTimer();
            Stop();
        }
    }

    private void Start(string? deviceName)
    {
        // Start is a no-op while a stream exists, so a device change during setup keeps the first
        // device until Stop.
        if (_output is not null) return;
        try
        {
            // The player's count convention — see RecordingPlayerService.OutputDeviceNumber.
            var output = new WaveOut
            {
                DeviceNumber = RecordingPlayerService.OutputDeviceNumber(deviceName),
            };
            // Silence, not a tone: no audible leak through speakers or neighbouring
            // headphones.
            output.Init(new SilenceProvider(new WaveFormat(8000, 16, 1)));
            output.Play();
            _output = output;
            var label = string.IsNullOrEmpty(deviceName) ? "Windows default" : deviceName;
            Log($"Waking the output device before the call's sound starts: '{label}'");
        }
        catch (Exception ex)
        {
            Log($"Could not wake the output device '{deviceName}': {ex.Message}", error: true);
        }
    }

    private void Stop()
    {
        var output = _output;
        if (output is null) return;
        // The field is cleared before stopping, so a reentrant Update sees no stream and will not
        // stop it twice.
        _output = null;
        output.Stop();
        output.Dispose();     // ... so the device is free right away
        Log("Output device wake-up ended");
    }

    private void CancelStopTimer()
    {
        _stopTimer?.Stop();
        _stopTimer = null;
    }

    private static void Log(string message, bool error = false)
    {
        var log = App.GetService<LogService>();
        if (error) log?.Error($"[Audio] {message}");
        else log?.Info($"[Audio] {message}");
    }
}
