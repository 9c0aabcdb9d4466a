/*
 * Modal editor for one BLF entry. Its fields are prefilled from the entry, and Save writes trimmed
 * text back into that same object, so the caller sees changes only through the passed entry and a
 * true DialogResult.
 */
using System.Windows;

namespace NorroLor.Views.Dialogs
{
    public partial class EditBLFDialog : Window
    {
        private readonly Models.BLFEntry _entry;

        public EditBLFDialog(Models.BLFEntry entry)
        {
            _entry = entry;
            InitializeComponent();
            ExtensionBox.Text = entry.Extension;
            DisplayNameBox.Text = entry.DisplayName;
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // A blank or whitespace-only extension keeps the dialog open, while the display name
            // may be left empty.
            if (string.IsNullOrWhiteSpace(ExtensionBox.Text))
            {
                MessageBox.Show("Extension is required.", "Validation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _entry.Extension = ExtensionBox.Text.Trim();
            _entry.DisplayName = DisplayNameBox.Text.Trim();
            DialogResult = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
