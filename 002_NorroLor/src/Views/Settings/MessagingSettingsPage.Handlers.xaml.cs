/*
 * Mirrors the messaging API secret between the password box and SettingsViewModel. On load, when a
 * secret exists and messaging is enabled, it fetches devices, WhatsApp accounts and the
 * subscription in the background, then refreshes the view model's collections.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NorroLor.Services;
using NorroLor.ViewModels;

namespace NorroLor.Views.Settings;

public partial class MessagingSettingsPage : System.Windows.Controls.UserControl
{
    public MessagingSettingsPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // PasswordBox.Password cannot be data-bound, so the secret is copied in by hand here and
        // copied back in OnApiSecretChanged.
        if (DataContext is SettingsViewModel vm && !string.IsNullOrEmpty(vm.MessagingApiSecret))
            ApiSecretBox.Password = vm.MessagingApiSecret;

        // Auto-fetch on load
        if (DataContext is SettingsViewModel vm2 && !string.IsNullOrEmpty(vm2.MessagingApiSecret) && vm2.MessagingEnabled)
            _ = AutoFetchDevicesAsync();
    }

    private async Task AutoFetchDevicesAsync()
    {
        var smsWapi = App.GetService<Services.SMSWapiService>();
        if (smsWapi == null) return;
        try
        {
            // The three fetches run in sequence, and any exception skips the remaining calls and
            // the UI refresh.
            await smsWapi.FetchDevicesAsync();
            await smsWapi.FetchWhatsAppAccountsAsync();
            await smsWapi.FetchSubscriptionAsync();
            // Sync UI
            if (DataContext is SettingsViewModel settingsVm)
                settingsVm.RefreshMessagingCollectionsFromService();
        }
        catch { /* Silent */ }
    }

    private void OnApiSecretChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
            vm.MessagingApiSecret = ApiSecretBox.Password;
    }
}
