using System.Windows.Controls;

namespace NorroLor.Views.Settings;

/// <summary>
/// Dial rules settings page.
/// </summary>
public partial class DialRulesSettingsPage : UserControl
{
    /// <summary>
    /// Shows only a placeholder notice; nothing is bound.
    /// </summary>
    public DialRulesSettingsPage()
    {
        InitializeComponent();
    }
}
