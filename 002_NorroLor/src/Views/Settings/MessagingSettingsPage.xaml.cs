using System.Windows.Controls;

namespace NorroLor.Views.Settings;

/// <summary>
/// Messaging, Recording, and SOS settings page.
/// </summary>
public partial class MessagingSettingsPage : UserControl
{
    /// <summary>
    /// Shows only a placeholder notice; nothing is bound.
    /// </summary>
    public MessagingSettingsPage()
    {
        InitializeComponent();
    }
}
