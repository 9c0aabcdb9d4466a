/*
 * Modal picker that lists the given evict candidates and returns the chosen one through
 * SelectedCandidate with a true DialogResult; cancelling leaves SelectedCandidate null.
 */
using System.Collections.Generic;
using System.Windows;
using NorroLor.Models;

namespace NorroLor.Views.Dialogs
{
    public partial class EvictCandidatesDialog : Window
    {
        public EvictCandidate? SelectedCandidate { get; private set; }

        public EvictCandidatesDialog(IEnumerable<EvictCandidate> candidates)
        {
            InitializeComponent();
            CandidatesList.ItemsSource = candidates;
        }

        private void OnEvict(object sender, RoutedEventArgs e)
        {
            // With nothing selected the dialog stays open and only shows a notice, so Evict never
            // closes it with a null result.
            if (CandidatesList.SelectedItem is EvictCandidate candidate)
            {
                SelectedCandidate = candidate;
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show("Please select a device to deactivate.",
                    "No Selection", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
