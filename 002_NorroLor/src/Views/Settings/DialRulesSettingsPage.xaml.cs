using System.Windows.Controls;

namespace NorroLor.Views.Settings;

/// <summary>
/// Dial rules settings page.
/// </summary>
public partial class DialRulesSettingsPage : UserControl
{
    /// <summary>
    /// The rule list and the selected rule's form bind to the window's SettingsViewModel
    /// DataContext.
    /// </summary>
    public DialRulesSettingsPage()
    {
        InitializeComponent();
    }
}
