using System.Windows.Controls;

namespace NorroLor.Views.Settings;

/// <summary>
/// General preferences settings page.
/// </summary>
public partial class GeneralSettingsPage : UserControl
{
    /// <summary>
    /// All preferences bind to the window's SettingsViewModel DataContext.
    /// </summary>
    public GeneralSettingsPage()
    {
        InitializeComponent();
    }
}
