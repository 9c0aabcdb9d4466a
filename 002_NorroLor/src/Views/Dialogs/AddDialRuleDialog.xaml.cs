/*
 * Builds a dial rule from the name, pattern, replacement and priority fields and returns it
 * through Result once name and pattern are non-blank.
 */
using System.Windows;
using NorroLor.Models;

namespace NorroLor.Views.Dialogs;

/// <summary>
/// Dialog for adding a dial plan rule.
/// </summary>
public partial class AddDialRuleDialog : Window
{
    public DialRule? Result { get; private set; }

    public AddDialRuleDialog()
    {
        InitializeComponent();
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(RuleNameBox.Text) || string.IsNullOrWhiteSpace(PatternBox.Text))
        {
            System.Windows.MessageBox.Show("Name and Pattern are required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // TryParse leaves 0 on failure, so unparsable, zero or negative priority text all become
        // 100.
        int.TryParse(PriorityBox.Text, out int priority);
        if (priority <= 0) priority = 100;

        // Replacement may be empty, and new rules always start enabled.
        Result = new DialRule
        {
            Name = RuleNameBox.Text.Trim(),
            Pattern = PatternBox.Text.Trim(),
            Replacement = ReplacementBox.Text.Trim(),
            Priority = priority,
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
