using System.Windows.Controls;

namespace NorroLor.Views.Settings;

/// <summary>
/// Command Triggered Actions settings page.
/// </summary>
public partial class CommandHooksSettingsPage : UserControl
{
    /// <summary>
    /// Hosted inside the General page; the hook URLs bind to the inherited SettingsViewModel.
    /// </summary>
    public CommandHooksSettingsPage()
    {
        InitializeComponent();
    }
}
