using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using NorroLor.ViewModels;

namespace NorroLor.Views.Settings;

/// <summary>
/// SIP accounts settings page with PasswordBox binding support.
/// </summary>
public partial class AccountsSettingsPage : UserControl
{
    /// <summary>
    /// Set while code writes to the PasswordBox, so the PasswordChanged it raises is not written
    /// back to the view model.
    /// </summary>
    private bool _syncingPassword;

    public AccountsSettingsPage()
    {
        InitializeComponent();

        Loaded += OnLoaded;
        // PasswordBox.Password is not bindable, so the page follows AccountPassword by hand
        // through PropertyChanged.
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Syncs the PasswordBox from ViewModel when page loads.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        SyncPasswordBox();
    }

    /// <summary>
    /// Subscribes to ViewModel property changes when DataContext changes.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is INotifyPropertyChanged oldVm)
        {
            // Detaches from the old view model so it does not keep pushing into this page.
            oldVm.PropertyChanged -= OnVMPropertyChanged;
        }

        if (e.NewValue is INotifyPropertyChanged newVm)
        {
            newVm.PropertyChanged += OnVMPropertyChanged;
        }
    }

    /// <summary>
    /// Handles ViewModel property changes to sync PasswordBox.
    /// </summary>
    private void OnVMPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SettingsViewModel.AccountPassword))
        {
            SyncPasswordBox();
        }
    }

    /// <summary>
    /// Syncs PasswordBox from ViewModel without triggering a loop.
    /// </summary>
    private void SyncPasswordBox()
    {
        // Re-entry guard: setting Password raises PasswordChanged, which could otherwise change
        // AccountPassword again.
        if (_syncingPassword)
            return;

        _syncingPassword = true;
        try
        {
            if (DataContext is SettingsViewModel vm)
            {
                AccountPasswordBox.Password = vm.AccountPassword;
            }
        }
        finally
        {
            // In finally so an exception from the setter cannot leave syncing stuck on and block
            // user input.
            _syncingPassword = false;
        }
    }

    /// <summary>
    /// Handles PasswordChanged - syncs user input to ViewModel.
    /// </summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        // Ignores the change this page made itself while syncing from the view model.
        if (_syncingPassword)
            return;

        if (DataContext is SettingsViewModel vm)
        {
            vm.AccountPassword = AccountPasswordBox.Password;
        }
    }
}
