namespace NorroLor.Views.Settings;

/// <summary>
/// Interaction logic for PopupSettingsPage.xaml
/// </summary>
public partial class PopupSettingsPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Code-behind only; the page's content and bindings live in its XAML.
    /// </summary>
    public PopupSettingsPage()
    {
        InitializeComponent();
    }
}
