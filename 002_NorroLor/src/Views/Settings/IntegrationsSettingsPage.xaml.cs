using System.Windows.Controls;

namespace NorroLor.Views.Settings;

/// <summary>
/// Webhook integrations settings page.
/// </summary>
public partial class IntegrationsSettingsPage : UserControl
{
    /// <summary>
    /// Add, edit and remove go through commands on the inherited view model.
    /// </summary>
    public IntegrationsSettingsPage()
    {
        InitializeComponent();
    }
}
