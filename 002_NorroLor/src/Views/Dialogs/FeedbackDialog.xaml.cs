/*
 * Modal bug-report or feedback form. The type combo box toggles the severity section, and Send
 * validates the subject, copies the inputs into read-only properties and closes with a true
 * DialogResult for the caller to read.
 */
using System.Windows;
using System.Windows.Controls;

namespace NorroLor.Views.Dialogs
{
    public partial class FeedbackDialog : Window
    {
        public string? Severity { get; private set; }
        public string? Subject { get; private set; }
        public string? Details { get; private set; }
        public bool AttachLog { get; private set; }
        public bool IsBugReport { get; private set; } = true;

        public FeedbackDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Index 0 of TypeBox is bug report and 1 is feedback; the handler is then called directly,
        /// passing null for its event argument, which it never reads.
        /// </summary>
        public FeedbackDialog(bool isBugReport) : this()
        {
            TypeBox.SelectedIndex = isBugReport ? 0 : 1;
            OnTypeChanged(TypeBox, null!);
        }

        private void OnTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            IsBugReport = TypeBox.SelectedIndex == 0;
            // The null check covers the handler running before SeverityPanel has been assigned.
            if (SeverityPanel != null)
            {
                SeverityPanel.Visibility = IsBugReport
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        private void OnSend(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(SubjectBox.Text))
            {
                MessageBox.Show("Subject is required.", "Validation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Severity is read whatever the type, and it is null when no ComboBoxItem is selected.
            Severity = (SeverityBox.SelectedItem as ComboBoxItem)?.Content?.ToString();
            Subject = SubjectBox.Text.Trim();
            Details = DetailsBox.Text.Trim();
            AttachLog = AttachLogCheck.IsChecked == true;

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
