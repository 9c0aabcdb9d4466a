namespace NorroLor.Views.Settings;

/// <summary>
/// Interaction logic for NetworkSettingsPage.xaml
/// </summary>
public partial class NetworkSettingsPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Code-behind only; the page's content and bindings live in its XAML.
    /// </summary>
    public NetworkSettingsPage()
    {
        InitializeComponent();
    }
}
