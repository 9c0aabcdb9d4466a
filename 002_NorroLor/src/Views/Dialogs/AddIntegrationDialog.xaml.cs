/*
 * Turns the chosen integration type and an optional name into a new, disabled integration config
 * with a fresh Guid and empty settings, returned through Result.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using NorroLor.Models;

namespace NorroLor.Views.Dialogs;

/// <summary>
/// Dialog for adding an external integration.
/// </summary>
public partial class AddIntegrationDialog : Window
{
    public IntegrationConfig? Result { get; private set; }

    public AddIntegrationDialog()
    {
        InitializeComponent();
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        var selected = TypeComboBox.SelectedItem as ComboBoxItem;
        // The type comes from the item's Tag, not its visible text, and a missing or unknown tag
        // falls back to Custom.
        var typeStr = selected?.Tag?.ToString() ?? "Custom";
        if (!Enum.TryParse<IntegrationType>(typeStr, out var type))
            type = IntegrationType.Custom;

        // Don't allow adding "coming soon" integrations
        if (type.IsComingSoon())
            return;

        // A blank name uses the item's displayed text, or the enum name when nothing is selected.
        var name = NameBox.Text.Trim();
        if (string.IsNullOrEmpty(name))
            name = selected?.Content?.ToString() ?? type.ToString();

        Result = new IntegrationConfig
        {
            Id = Guid.NewGuid(),
            Type = type,
            Name = name,
            Enabled = false,
            Settings = new Dictionary<string, string>()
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
