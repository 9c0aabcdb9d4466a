using System.Windows.Controls;

namespace NorroLor.Views.Settings;

/// <summary>
/// Messaging settings page. The constructor, the API-secret box and the device fetch on load are
/// in MessagingSettingsPage.2.xaml.cs.
/// </summary>
public partial class MessagingSettingsPage : UserControl
{
}
