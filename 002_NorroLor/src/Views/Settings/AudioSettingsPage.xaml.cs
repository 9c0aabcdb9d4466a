using System.Windows.Controls;

namespace NorroLor.Views.Settings;

/// <summary>
/// Audio device settings page.
/// </summary>
public partial class AudioSettingsPage : UserControl
{
    /// <summary>
    /// Devices, volumes, ringtone, codecs and the recordings folder bind to the window's
    /// SettingsViewModel DataContext.
    /// </summary>
    public AudioSettingsPage()
    {
        InitializeComponent();
    }
}
