using System;
using System.ComponentModel;
using System.IO;
using NorroLor.Helpers;
using NorroLor.Services;

namespace NorroLor.ViewModels;

/// <summary>
/// One Recordings-page row, driven by the one
/// <see cref="RecordingPlayerService"/>. A row renders a player ONLY while it is
/// the loaded file — the other rows are timestamps and a path — so exactly one
/// row can paint itself as playing.
/// </summary>
public sealed class RecordingFileItem : ObservableObject
{
    readonly RecordingPlayerService _player = RecordingPlayerService.Instance;

    public RecordingFileItem(string path)
    {
        Path = path;
        // Existence is read ONCE. A file removed while the page is open keeps its
        // row and its button, which then surfaces the player's own "not found"
        // through Error rather than vanishing the row mid-page.
        IsPresent = File.Exists(path);
        // The singleton player holds this row through the handler until Detach runs, so discarded
        // rows must be detached or they keep updating.
        _player.PropertyChanged += OnPlayerChanged;
    }

    /// <summary>Stop listening when the page reloads and this row is discarded.</summary>
    public void Detach() => _player.PropertyChanged -= OnPlayerChanged;

    public string Path { get; }

    /// <summary>Whether the file existed when the list was read.</summary>
    public bool IsPresent { get; }

    public bool IsMissing => !IsPresent;

    public string FileName => System.IO.Path.GetFileName(Path);

    /// <summary>The folder the file is shown under, or a note that it is gone.</summary>
    public string FolderText => IsPresent
        ? RecordingFiles.DisplayFolder(Path)
        : "Moved or deleted";

    /// <summary>
    /// Whether the shared player has this row's file loaded.
    /// </summary>
    public bool IsCurrent => _player.IsCurrent(Path);

    public bool ShowPlayer => IsPresent && IsCurrent;
    public string PlayLabel => !IsCurrent || !_player.IsPlaying ? "Play" : "Pause";

    /// <summary>
    /// The clock's maximum, and 0.1 never zero, so a bound slider's track does
    /// not collapse before the file has been opened.
    /// </summary>
    public double Duration => IsCurrent ? Math.Max(_player.Duration, 0.1) : 0.1;

    /// <summary>
    /// This row's own failure, never the service's. The service's Error is left
    /// set from the last playback and is only cleared by the next Play, so reading
    /// it unconditionally would make every other row report a failure its own
    /// file had not had.
    /// </summary>
    public string? PlayerError => IsCurrent ? _player.Error : null;
    public bool HasPlayerError => !string.IsNullOrEmpty(PlayerError);

    // The scrub position is this row's own state: it moves with the service
    // while nothing is being dragged, and a drag is HELD here and committed on
    // release, because re-seeking on every sample reopens the file on each
    // movement and the thumb fights the readout during the drag.
    double? _scrubbing;

    public double Position
    {
        // During a drag the held value wins, so player ticks cannot pull the thumb back under the
        // pointer.
        get => _scrubbing ?? (IsCurrent ? _player.Position : 0);
        set
        {
            // Setting only holds the value; nothing seeks until CommitSeek.
            _scrubbing = value;
            OnPropertyChanged(nameof(Position));
            OnPropertyChanged(nameof(TimeText));
        }
    }

    /// <summary>Seek once, at the end of a drag.</summary>
    public void CommitSeek()
    {
        // A release without a drag seeks nothing.
        if (_scrubbing is not { } at) return;
        _scrubbing = null;
        _player.Seek(at);
    }

    public string TimeText => $"{Clock(Position)} / {Clock(IsCurrent ? _player.Duration : 0)}";

    static string Clock(double seconds)
    {
        // Floored so 59.9 seconds reads 0:59, and negatives clamp to 0:00; e.g. 3725 s reads
        // 1:02:05.
        var time = TimeSpan.FromSeconds(Math.Max(0, Math.Floor(seconds)));
        // m:ss, growing to h:mm:ss — a recording is not always two minutes.
        return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : $"{(int)time.TotalMinutes}:{time.Seconds:00}";
    }

    void OnPlayerChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the row the service is actually loaded on reports Position, so the
        // other rows do not repaint on every position tick.
        if (e.PropertyName == nameof(RecordingPlayerService.Position))
        {
            // Ignored while scrubbing so the readout keeps showing the dragged position.
            if (!IsCurrent || _scrubbing is not null) return;
            OnPropertyChanged(nameof(Position));
            OnPropertyChanged(nameof(TimeText));
            return;
        }

        // Every other transition of the one player re-reads what this row derives:
        // starting another row's file must return THIS row to Play, and clearing
        // the file is what brings Stop back to Play.
        OnPropertyChanged(nameof(IsCurrent));
        OnPropertyChanged(nameof(ShowPlayer));
        OnPropertyChanged(nameof(PlayLabel));
        // Position before Duration: a slider whose maximum shrank first would clamp its value
        // and write it back here as a held drag.
        OnPropertyChanged(nameof(Position));
        OnPropertyChanged(nameof(Duration));
        OnPropertyChanged(nameof(TimeText));
        OnPropertyChanged(nameof(PlayerError));
        OnPropertyChanged(nameof(HasPlayerError));
    }
}
