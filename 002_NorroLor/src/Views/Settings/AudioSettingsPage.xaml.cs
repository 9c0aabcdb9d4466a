using System.Windows.Controls;

namespace NorroLor.Views.Settings;

/// <summary>
/// Audio device settings page.
/// </summary>
public partial class AudioSettingsPage : UserControl
{
    /// <summary>
    /// Shows only a static notice; nothing is bound.
    /// </summary>
    public AudioSettingsPage()
    {
        InitializeComponent();
    }
}
