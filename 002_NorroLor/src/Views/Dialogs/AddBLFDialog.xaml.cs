/*
 * Builds a BLF entry from the form and returns it through Result, closing with a true dialog
 * result only when an extension was entered.
 */
using System.Windows;
using NorroLor.Models;

namespace NorroLor.Views.Dialogs;

/// <summary>
/// Dialog for adding a BLF (Busy Lamp Field) entry.
/// </summary>
public partial class AddBLFDialog : Window
{
    public BLFEntry? Result { get; private set; }

    public AddBLFDialog()
    {
        InitializeComponent();
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ExtensionBox.Text))
        {
            System.Windows.MessageBox.Show("Extension is required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The display name falls back to the trimmed extension, so extension " 201 " with no name
        // gives "201" for both fields.
        Result = new BLFEntry
        {
            Extension = ExtensionBox.Text.Trim(),
            DisplayName = string.IsNullOrWhiteSpace(DisplayNameBox.Text) ? ExtensionBox.Text.Trim() : DisplayNameBox.Text.Trim()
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
