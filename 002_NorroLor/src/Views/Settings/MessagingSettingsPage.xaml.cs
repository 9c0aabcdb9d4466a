using System.Windows.Controls;

namespace NorroLor.Views.Settings;

/// <summary>
/// Messaging, Recording, and SOS settings page.
/// </summary>
public partial class MessagingSettingsPage : UserControl
{
    // The constructor and handlers are in MessagingSettingsPage.Handlers.xaml.cs.
}
