using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorroLor.Models;
using NorroLor.ViewModels;
using NorroLor.Views.Dialogs;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using NorroLor.Services;

namespace NorroLor.Views;

/// <summary>
/// Settings dialog window with tab navigation and system-synced Fluent theme.
/// </summary>
public partial class SettingsWindow : FluentWindow
{
    /// <summary>
    /// Held for the window's lifetime; its events are unsubscribed in OnClosing so the view model
    /// does not keep this window alive.
    /// </summary>
    private readonly SettingsViewModel _viewModel;
    /// <summary>
    /// Snapshot of the map's values, so ShowPage can collapse every page without touching the
    /// dictionary.
    /// </summary>
    private readonly UIElement[] _allPages;
    /// <summary>
    /// Keys must match the RadioButton Tag values in the XAML; a tag with no entry collapses every
    /// page and shows nothing.
    /// </summary>
    private readonly Dictionary<string, UIElement> _pageMap;

    public SettingsWindow(SettingsViewModel viewModel)
    {
        _viewModel = viewModel;
        // The named page fields are only assigned by InitializeComponent, so the map below must be
        // built after it.
        InitializeComponent();
        DataContext = _viewModel;

        // Build page lookup map
        _pageMap = new Dictionary<string, UIElement>
        {
            ["Accounts"] = AccountsPage,
            ["BLF"] = BLFPage,
            ["DialRules"] = DialRulesPage,
            ["PBX"] = PBXPage,
            ["Integrations"] = IntegrationsPage,
            ["Messaging"] = MessagingPage,
            ["FeatureCodes"] = FeatureCodesPage,
            ["Phonebook"] = PhonebookPage,
            ["Popup"] = PopupPage,
            ["Network"] = NetworkPage,
            ["Audio"] = AudioPage,
            ["License"] = LicensePage,
            ["General"] = GeneralPage

        };
        // ShowPage guards on this being null, which covers a call before construction finishes.
        _allPages = _pageMap.Values.ToArray();

        // Wire up view model events
        _viewModel.CloseRequested += OnCloseRequested;
        _viewModel.SaveCompleted += OnSaveCompleted;
        _viewModel.ShowAddDialog += OnShowAddDialog;
        _viewModel.FeedbackRequested += OnFeedbackRequested;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;

        // Keeps the window's light or dark theme and Mica backdrop in step with the system setting
        // while it is open.
        SystemThemeWatcher.Watch(this, WindowBackdropType.Mica);

        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Load settings and show the first page
        _viewModel.LoadSettings();
        // Matches the Accounts tab being checked in the XAML, and sets SelectedTabTag after
        // settings are loaded.
        ShowPage("Accounts");
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Exact match, so Ctrl+Shift+S or Ctrl+Alt+S does not save.
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
        {
            _viewModel.SaveCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Cancel goes through the view model, so the close and the unsaved-changes prompt
            // follow the same path as the Cancel button.
            _viewModel.CancelCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnTabClicked(object sender, RoutedEventArgs e)
    {
        // Buttons without a string Tag are ignored.
        if (sender is RadioButton radio && radio.Tag is string tag)
        {
            ShowPage(tag);
        }
    }

    /// <summary>
    /// Shows the add dialog for the appropriate item type.
    /// </summary>
    private void OnShowAddDialog(object? sender, string dialogType)
    {
        // Unknown dialog types do nothing. Each add only happens when the dialog returns true and
        // yields a non-null Result.
        switch (dialogType)
        {
            case "Account":
                var addAccountDialog = new AddAccountDialog { Owner = this };
                if (addAccountDialog.ShowDialog() == true && addAccountDialog.Result != null)
                {
                    _viewModel.AddAccount(addAccountDialog.Result);
                }
                break;

            case "BLF":
                var addBLFDialog = new AddBLFDialog { Owner = this };
                if (addBLFDialog.ShowDialog() == true && addBLFDialog.Result != null)
                {
                    _viewModel.AddBLFEntry(addBLFDialog.Result);
                }
                break;

            case "DialRule":
                var addRuleDialog = new AddDialRuleDialog { Owner = this };
                if (addRuleDialog.ShowDialog() == true && addRuleDialog.Result != null)
                {
                    _viewModel.AddDialRule(addRuleDialog.Result);
                }
                break;

            case "EditBLF":
                if (_viewModel.SelectedBLFEntry != null)
                {
                    // The dialog edits the selected entry itself, so its old extension is kept
                    // first for the view model to unsubscribe.
                    var oldExtension = _viewModel.SelectedBLFEntry.Extension;
                    var editBLFDialog = new EditBLFDialog(_viewModel.SelectedBLFEntry) { Owner = this };
                    if (editBLFDialog.ShowDialog() == true)
                    {
                        _viewModel.UpdateBLFEntry(_viewModel.SelectedBLFEntry, oldExtension);
                    }
                }
                break;

            case "Integration":
                var addIntegrationDialog = new AddIntegrationDialog { Owner = this };
                if (addIntegrationDialog.ShowDialog() == true && addIntegrationDialog.Result != null)
                {
                    _viewModel.AddIntegration(addIntegrationDialog.Result);
                }
                break;
        }
    }

    /// <summary>
    /// Shows the specified tab page and hides all others.
    /// </summary>
    private void ShowPage(string tag)
    {
        if (_allPages == null || _pageMap == null)
            return;

        // Hide all pages
        foreach (var page in _allPages)
        {
            page.Visibility = Visibility.Collapsed;
        }

        // Show the selected page
        if (_pageMap.TryGetValue(tag, out var targetPage))
        {
            targetPage.Visibility = Visibility.Visible;
        }

        _viewModel.SelectedTabTag = tag;

        // Auto-fetch packages when License tab is shown
        if (tag == "License" && !_viewModel.HasPackages)
        {
            // Fetches only when no packages are held yet, so switching back to License does not
            // refetch.
            _viewModel.FetchPackagesCommand.Execute(null);
        }
    }

    /// <summary>
    /// A tab chosen from outside the tab bar (LockedFeatureOverlay's "View Plans" sets
    /// SelectedTabTag) is shown, and its radio button checked. ShowPage sets the same tag, so a
    /// change made by ShowPage finds its page already visible and stops here.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SettingsViewModel.SelectedTabTag)) return;
        var tag = _viewModel.SelectedTabTag;
        if (_pageMap == null || !_pageMap.TryGetValue(tag, out var page) || page.Visibility == Visibility.Visible)
            return;
        foreach (var radio in TabBar.Children.OfType<RadioButton>())
        {
            if (radio.Tag as string == tag) radio.IsChecked = true;
        }
        ShowPage(tag);
    }

    /// <summary>
    /// Handles close request from ViewModel.
    /// </summary>
    private void OnCloseRequested(object? sender, EventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Handles save completion - closes the window after a brief delay.
    /// </summary>
    private async void OnSaveCompleted(object? sender, EventArgs e)
    {
        // Waits 150 ms before closing. The window closes through OnClosing, so the unsaved-changes
        // check still runs.
        await Task.Delay(150);
        Close();
    }

    /// <summary>
    /// Handles feedback icon click from the General settings page.
    /// </summary>
    private void OnFeedbackRequested(object? sender, EventArgs e)
    {
        var feedbackService = App.GetService<FeedbackService>();
        var logService = App.GetService<LogService>();
        // If either service cannot be resolved, the dialog is silently skipped.
        if (feedbackService == null || logService == null) return;

        var dialog = new FeedbackWindow(feedbackService, logService)
        {
            Owner = this
        };
        dialog.ShowDialog();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Prompt if unsaved changes
        if (_viewModel.HasUnsavedChanges)
        {
            var result = System.Windows.MessageBox.Show(
                "You have unsaved changes. Discard them?",
                "Unsaved Changes",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (result == System.Windows.MessageBoxResult.No)
            {
                // Keeps the window open and the event handlers attached, so a later close can
                // prompt again.
                e.Cancel = true;
                return;
            }
        }

        // Unsubscribe from events
        _viewModel.CloseRequested -= OnCloseRequested;
        _viewModel.SaveCompleted -= OnSaveCompleted;
        _viewModel.ShowAddDialog -= OnShowAddDialog;
        _viewModel.FeedbackRequested -= OnFeedbackRequested;
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;

        base.OnClosing(e);
    }
}
