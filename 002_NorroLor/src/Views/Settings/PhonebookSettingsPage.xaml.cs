namespace NorroLor.Views.Settings;

/// <summary>
/// Interaction logic for PhonebookSettingsPage.xaml
/// </summary>
public partial class PhonebookSettingsPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Code-behind only; the page's content and bindings live in its XAML.
    /// </summary>
    public PhonebookSettingsPage()
    {
        InitializeComponent();
    }
}
