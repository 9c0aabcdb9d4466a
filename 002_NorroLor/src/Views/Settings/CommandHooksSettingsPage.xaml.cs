using System.Windows.Controls;

namespace NorroLor.Views.Settings;

/// <summary>
/// Command Triggered Actions settings page.
/// </summary>
public partial class CommandHooksSettingsPage : UserControl
{
    /// <summary>
    /// Shows only a notice, and SettingsWindow does not host this page.
    /// </summary>
    public CommandHooksSettingsPage()
    {
        InitializeComponent();
    }
}
