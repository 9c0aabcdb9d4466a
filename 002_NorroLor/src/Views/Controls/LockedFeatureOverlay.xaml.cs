/*
 * Overlay whose button, inside a SettingsWindow bound to a SettingsViewModel, switches that view
 * model to its "License" tab; anywhere else the click does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace NorroLor.Views.Controls;

public partial class LockedFeatureOverlay : UserControl
{
    public LockedFeatureOverlay()
    {
        InitializeComponent();
    }

    private void OnViewPlans(object sender, RoutedEventArgs e)
    {
        var settingsWindow = Window.GetWindow(this);
        if (settingsWindow is SettingsWindow sw && sw.DataContext is ViewModels.SettingsViewModel vm)
        {
            vm.SelectedTabTag = "License";
        }
    }
}
