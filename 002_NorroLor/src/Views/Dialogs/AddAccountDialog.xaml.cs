/*
 * Collects a SIP account from the form, checks that username and domain are filled, and fills
 * defaults for port and transport. The built account is handed back through Result, and the dialog
 * closes with a true dialog result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NorroLor.Models;

namespace NorroLor.Views.Dialogs;

/// <summary>
/// Dialog for adding a new SIP account.
/// </summary>
public partial class AddAccountDialog : Window
{
    public SIPAccount? Result { get; private set; }

    public AddAccountDialog()
    {
        InitializeComponent();
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(UsernameBox.Text) || string.IsNullOrWhiteSpace(DomainBox.Text))
        {
            System.Windows.MessageBox.Show("Username and Domain are required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A failed parse leaves port at 0, so blank, non-numeric or non-positive text such as
        // "abc" or "-1" falls back to 5060.
        int.TryParse(PortBox.Text, out int port);
        if (port <= 0) port = 5060;

        // With no selection this gives "UDP", and any label that does not parse as a TransportType
        // also becomes UDP below.
        var transport = (TransportBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "UDP";

        Result = new SIPAccount
        {
            Name = AccountNameBox.Text.Trim(),
            Username = UsernameBox.Text.Trim(),
            Password = PasswordBox.Password,
            Domain = DomainBox.Text.Trim(),
            Port = port,
            Transport = Enum.TryParse<TransportType>(transport, out var t) ? t : TransportType.UDP,
            Enabled = true
        };

        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
