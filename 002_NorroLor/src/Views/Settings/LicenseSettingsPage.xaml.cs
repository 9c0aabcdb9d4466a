namespace NorroLor.Views.Settings;

/// <summary>
/// Interaction logic for LicenseSettingsPage.xaml
/// </summary>
public partial class LicenseSettingsPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Code-behind only; the page's content and bindings live in its XAML.
    /// </summary>
    public LicenseSettingsPage()
    {
        InitializeComponent();
    }
}
