using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorroLor.ViewModels;

namespace NorroLor.Views.Settings;

/// <summary>
/// Audio device settings page.
/// </summary>
public partial class AudioSettingsPage : UserControl
{
    /// <summary>
    /// Devices, volumes, ringtone, codecs and the recordings folder and list bind to the
    /// window's SettingsViewModel DataContext.
    /// </summary>
    public AudioSettingsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A recording's slider only holds the dragged or clicked position; releasing it seeks there.
    /// </summary>
    private void OnSeekReleased(object sender, MouseButtonEventArgs e) =>
        ((sender as FrameworkElement)?.DataContext as RecordingFileItem)?.CommitSeek();
}
