using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorroLor.Models;
using NorroLor.ViewModels;

namespace NorroLor.Views.Settings;

/// <summary>
/// BLF settings page with right-click context support.
/// </summary>
public partial class BLFSettingsPage : UserControl
{
    /// <summary>
    /// Bindings and commands come from the inherited SettingsViewModel DataContext.
    /// </summary>
    public BLFSettingsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Selects the right-clicked item so context menu commands can access SelectedItem.
    /// </summary>
    private void ListBoxItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Select the right-clicked item so context menu commands can access SelectedItem
        if (sender is ListBoxItem item && !item.IsSelected)
        {
            // A right-click does not select an item by default; the SelectedItem binding then
            // updates SelectedBLFEntry.
            item.IsSelected = true;
        }
    }
}
