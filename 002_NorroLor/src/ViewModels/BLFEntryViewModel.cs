/*
 * Wraps a BLF entry for binding, exposing its extension and display name plus a settable real-time
 * status. Status drives two computed properties, StatusText and IsBusyOrRinging, which are
 * re-announced whenever the status changes.
 */
using NorroLor.Helpers;
using NorroLor.Models;

namespace NorroLor.ViewModels;

/// <summary>
/// A single BLF entry with its current real-time status.
/// </summary>
public class BLFEntryViewModel : ObservableObject
{
    public BLFEntry Entry { get; }

    public string Extension => Entry.Extension;
    public string DisplayName => Entry.DisplayName;

    private BLFStatus _status = BLFStatus.Unknown;
    public BLFStatus Status
    {
        get => _status;
        set
        {
            // The computed properties have no setters, so bindings only refresh them through these
            // notifications, sent when SetProperty reports a change.
            if (SetProperty(ref _status, value))
            {
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(IsBusyOrRinging));
            }
        }
    }

    /// <summary>
    /// Any status without its own case, including Unknown, reads as "Unknown".
    /// </summary>
    public string StatusText => Status switch
    {
        BLFStatus.Available => "Available",
        BLFStatus.Busy => "Busy",
        BLFStatus.Ringing => "Ringing",
        BLFStatus.Offline => "Offline",
        _ => "Unknown"
    };

    public bool IsBusyOrRinging => Status == BLFStatus.Busy || Status == BLFStatus.Ringing;

    public BLFEntryViewModel(BLFEntry entry, BLFStatus status = BLFStatus.Unknown)
    {
        Entry = entry;
        // Assigns the field directly, so construction raises no change notifications.
        _status = status;
    }
}
