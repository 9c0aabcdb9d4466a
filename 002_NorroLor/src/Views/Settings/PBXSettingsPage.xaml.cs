/*
 * Copies the AMI password from SettingsViewModel into the password box on load and writes every
 * change back, since PasswordBox.Password cannot be bound in XAML.
 */
using System.Windows;
using System.Windows.Controls;
using NorroLor.ViewModels;

namespace NorroLor.Views.Settings;

public partial class PBXSettingsPage : System.Windows.Controls.UserControl
{
    public PBXSettingsPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm && !string.IsNullOrEmpty(vm.AMIPassword))
            AMIPasswordBox.Password = vm.AMIPassword;
    }

    private void OnAMIPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm) vm.AMIPassword = AMIPasswordBox.Password;
    }
}
