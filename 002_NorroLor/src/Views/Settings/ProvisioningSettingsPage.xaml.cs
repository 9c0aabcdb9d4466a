using Microsoft.Win32;

namespace NorroLor.Views.Settings;

/// <summary>
/// Interaction logic for ProvisioningSettingsPage.xaml
/// </summary>
public partial class ProvisioningSettingsPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Code-behind only; the page's content and bindings live in its XAML.
    /// </summary>
    public ProvisioningSettingsPage()
    {
        InitializeComponent();
    }
}
