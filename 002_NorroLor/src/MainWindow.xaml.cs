/*
 * Code-behind for the main window: it binds the main view model as the DataContext, puts the
 * shared messages view model on the messages panel, and turns view-model events into windows and
 * popups. On load it sets the title, hooks the native message loop so a restore message from
 * another process can surface the window, builds the account menu and starts following the update
 * service. Tab radio buttons collapse every panel, show one and report the choice back to the view
 * model. A flag keeps the compose and conversation-detail dialogs from opening over each other.
 * Closing either hides the window to the tray or unhooks the view model and disposes it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using NorroLor.Helpers;
using NorroLor.Models;
using NorroLor.Services;
using NorroLor.ViewModels;
using NorroLor.Views.Dialogs;
using Microsoft.Win32;
using Wpf.Ui.Appearance;

namespace NorroLor;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly LogService _log;
    private readonly AppStateService _appState;
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// True while the compose or conversation-detail modal is showing; both message handlers check
    /// it so a selection change during a modal cannot stack a second dialog.
    /// </summary>
    private bool _msgDialogOpen;

    public MainWindow(
        LogService log,
        AppStateService appState,
        MainViewModel viewModel)
    {
        _log = log;
        _appState = appState;
        _viewModel = viewModel;

        InitializeComponent();

        // Assigned after InitializeComponent so that bindings in the loaded markup resolve against
        // the view model.
        DataContext = _viewModel;

        // Set the MessagesPanel DataContext to the shared MessagesViewModel
        var messagesVM = App.GetService<MessagesViewModel>();
        // Without a registered messages view model, the panel keeps the DataContext it inherits
        // from the window.
        if (messagesVM is not null)
        {
            MessagesPanel.DataContext = messagesVM;
        }

        SystemThemeWatcher.Watch(this, Wpf.Ui.Controls.WindowBackdropType.Mica);

        // These four subscriptions are removed in OnWindowClosing, but only on the path where the
        // window really closes.
        _viewModel.SettingsRequested += OnSettingsRequested;
        _viewModel.CallPopupRequested += OnCallPopupRequested;
        _viewModel.FeedbackRequested += OnFeedbackRequested;
        _viewModel.MessageTabRequested += OnMessageTabRequested;

        // HWND-dependent setup waits for Loaded, when the window handle exists.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _log.Info("Main window loaded.");

        var version = $"NorroLor v{VersionHelper.AppVersion}";
        Title = version;
        TitleBar.Title = version;

        // Hook into HWND to handle WM_SHOWALSATIA cross-process restore
        var hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        // FromHwnd can return null, so the hook is only added when a source exists.
        hwndSource?.AddHook(WndProc);

        // Initialize account menu
        RebuildAccountMenu();

        // Bind account updates
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;

        // Bind update state
        var updateService = App.GetService<UpdateService>();
        if (updateService is not null)
        {
            updateService.PropertyChanged += OnUpdateServicePropertyChanged;
            SyncUpdateState(updateService);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.SelectedAccount) || e.PropertyName == nameof(MainViewModel.RegistrationState) || e.PropertyName == nameof(MainViewModel.Accounts))
        {
            // BeginInvoke queues the rebuild on the UI thread, so a change raised on another
            // thread can still touch the menu.
            Dispatcher.BeginInvoke(RebuildAccountMenu);
        }
    }

    private void RebuildAccountMenu()
    {
        // The menu is rebuilt from scratch on each change, and each item's click lambda captures
        // its own account; clicking sets SelectedAccount, which raises PropertyChanged and
        // triggers another rebuild that moves the check mark.
        AccountMenu.Items.Clear();
        if (_viewModel.Accounts is null) return;

        foreach (var acct in _viewModel.Accounts)
        {
            var item = new System.Windows.Controls.MenuItem
            {
                Header = acct.DisplayName,
                IsChecked = acct == _viewModel.SelectedAccount
            };
            item.Click += (_, _) =>
            {
                _viewModel.SelectedAccount = acct;
            };
            AccountMenu.Items.Add(item);
        }
    }

    private void OnWindowKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Keyboard shortcuts
        if (e.Key == Key.OemComma && Keyboard.Modifiers == ModifierKeys.Control)
        {
            _viewModel.OpenSettingsCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnDialInputKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // When the dial command cannot execute, the key is left unhandled and the event keeps
        // routing.
        if (e.Key == Key.Enter && _viewModel.DialCommand.CanExecute(null))
        {
            _viewModel.DialCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnTabChanged(object sender, RoutedEventArgs e)
    {
        // Every panel is collapsed first and then exactly one is shown; a radio button that
        // matches none of the four tabs leaves all panels hidden and SelectedTab unchanged.
        if (sender is not System.Windows.Controls.RadioButton rb) return;

        // Hide all panels
        DialerPanel.Visibility = Visibility.Collapsed;
        HistoryList.Visibility = Visibility.Collapsed;
        ContactsList.Visibility = Visibility.Collapsed;
        MessagesPanel.Visibility = Visibility.Collapsed;

        if (rb == TabDialer)
        {
            DialerPanel.Visibility = Visibility.Visible;
            _viewModel.SelectedTab = MainViewModel.MainTab.Dialer;
        }
        else if (rb == TabHistory)
        {
            HistoryList.Visibility = Visibility.Visible;
            _viewModel.SelectedTab = MainViewModel.MainTab.History;
        }
        else if (rb == TabContacts)
        {
            ContactsList.Visibility = Visibility.Visible;
            _viewModel.SelectedTab = MainViewModel.MainTab.Contacts;
        }
        else if (rb == TabMessages)
        {
            MessagesPanel.Visibility = Visibility.Visible;
            _viewModel.SelectedTab = MainViewModel.MainTab.Messages;
        }
    }

    private void OnHistoryDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (HistoryListBox.SelectedItem is CallHistoryEntry entry)
        {
            _viewModel.CallHistoryItemCommand.Execute(entry);
        }
    }

    private void OnHistoryClick(object sender, MouseButtonEventArgs e)
    {
        // Find the clicked ListBoxItem and its DataContext
        if (e.OriginalSource is not DependencyObject src) return;
        // OriginalSource may be a text element deep inside the item template, so the handler walks
        // up to the containing ListBoxItem to read its data item.
        var listBoxItem = FindAncestor<System.Windows.Controls.ListBoxItem>(src);
        if (listBoxItem?.DataContext is not CallHistoryEntry entry) return;

        // Open BLF popup for this number
        var manager = App.GetService<FloatingCallWindowManager>();
        manager?.ShowPopupForHistory(entry);
    }

    private void OnContactDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ContactsListBox.SelectedItem is ContactEntry contact)
        {
            _viewModel.CallContactCommand.Execute(contact);
        }
    }

    private void OnBLFItemClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is BLFEntryViewModel entry)
        {
            _viewModel.BLFCallCommand.Execute(entry.Extension);
        }
    }

    /// <summary>
    /// Walks up from the clicked element to the nearest ancestor of type T, or null when there is
    /// none. Text runs are not visuals, so they are left through their logical parent.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        // The loop ends at the first T or when a parent is null; for example, a Run has no visual
        // parent, so it steps to its TextBlock through the logical tree and then climbs visual
        // parents until it reaches a ListBoxItem.
        while (current is not null and not T)
        {
            current = current is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }
        return current as T;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // The message id comes from SingleInstanceHelper, so another process can post it to this
        // window to bring it back from the tray.
        if (msg == SingleInstanceHelper.WM_SHOWALSATIA)
        {
            _log.Info("Received WM_SHOWALSATIA — restoring window from tray");
            Show();
            WindowState = WindowState.Normal;
            Activate();
            // Setting Topmost on and then off forces the window in front of other windows without
            // leaving it pinned above them.
            Topmost = true;
            Topmost = false;
            Focus();
            handled = true;
        }
        // Zero is returned in both cases; setting handled is what stops the message from being
        // processed further.
        return IntPtr.Zero;
    }

    private void OnUpdateServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var us = sender as UpdateService;
        if (us is null) return;
        // The update service may raise changes off the UI thread, so the work is queued through
        // the Dispatcher.
        Dispatcher.BeginInvoke(() =>
        {
            if (e.PropertyName == nameof(UpdateService.UpdateAvailable) ||
                e.PropertyName == nameof(UpdateService.LatestVersion))
            {
                SyncUpdateState(us);
            }
            // The dialog opens only when ShowUpdateDialog changes to true, not when it is cleared.
            if (e.PropertyName == nameof(UpdateService.ShowUpdateDialog) && us.ShowUpdateDialog)
            {
                ShowUpdateDialogWindow(us);
            }
        });
    }

    private void SyncUpdateState(UpdateService us)
    {
        _viewModel.ShowUpdateBanner = us.UpdateAvailable;
        // A null LatestVersion is shown as an empty string.
        _viewModel.UpdateVersion = us.LatestVersion ?? "";
    }

    private void ShowUpdateDialogWindow(UpdateService us)
    {
        var dialog = new UpdateDialog(us) { Owner = this };
        dialog.ShowDialog();
    }

    private void OnUpdateBannerClick(object sender, MouseButtonEventArgs e)
    {
        var us = App.GetService<UpdateService>();
        if (us?.UpdateAvailable == true)
        {
            // The service is told first, then the dialog is shown directly here; ShowDialog blocks
            // until the user closes it.
            us.ShowUpdateDialogForBannerClick();
            ShowUpdateDialogWindow(us);
        }
    }

    private void OnSettingsRequested(object? sender, EventArgs e)
    {
        var window = App.GetService<NorroLor.Views.SettingsWindow>();
        if (window is not null)
        {
            window.Owner = this;
            window.ShowDialog();
            // This runs only after the modal settings window has closed, so the BLF list is
            // reloaded once per settings visit.
            _viewModel.LoadBLFEntries();
        }
    }

    private void OnCallPopupRequested(object? sender, ActiveCall call)
    {
        var manager = App.GetService<FloatingCallWindowManager>();
        manager?.ShowPopupForCall(call);
    }

    private void OnFeedbackRequested(object? sender, EventArgs e)
    {
        var feedbackService = App.GetService<FeedbackService>();
        var logService = App.GetService<LogService>();
        // If either service is missing, nothing is shown and no message is given.
        if (feedbackService is not null && logService is not null)
        {
            var feedbackWindow = new NorroLor.Views.FeedbackWindow(feedbackService, logService)
            {
                Owner = this
            };
            feedbackWindow.ShowDialog();
        }
    }

    private void OnMessageTabRequested(object? sender, EventArgs e)
    {
        // Switch the main tab selection to the Messages tab
        TabMessages.IsChecked = true;
        // Explicitly hide other panels
        DialerPanel.Visibility = Visibility.Collapsed;
        HistoryList.Visibility = Visibility.Collapsed;
        ContactsList.Visibility = Visibility.Collapsed;
        MessagesPanel.Visibility = Visibility.Visible;
    }

    private void OnMsgSearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var vm = App.GetService<MessagesViewModel>();
        if (vm is not null && sender is Wpf.Ui.Controls.TextBox tb)
        {
            // The search text is pushed on every keystroke, and the service is looked up on each
            // call.
            vm.SearchText = tb.Text;
        }
    }

    private void OnMsgRefreshClicked(object sender, RoutedEventArgs e)
    {
        var vm = App.GetService<MessagesViewModel>();
        vm?.RefreshCommand?.Execute(null);
    }

    private void OnMsgComposeClicked(object sender, RoutedEventArgs e)
    {
        // This guard blocks a second compose while any message modal is open.
        if (_msgDialogOpen)
            return;

        var vm = App.GetService<MessagesViewModel>();
        if (vm is null) return;
        // The compose command runs before the window is created, so the view model is prepared
        // before the window opens on it.
        vm.ComposeNewCommand?.Execute(null);
        var compose = new NorroLor.Views.ComposeMessageWindow(vm) { Owner = this };
        _msgDialogOpen = true;
        try
        {
            compose.ShowDialog();
        }
        finally
        {
            // The finally block clears the flag even if ShowDialog throws, so later dialogs are
            // not blocked for good.
            _msgDialogOpen = false;
        }
    }

    private void OnConversationSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var vm = App.GetService<MessagesViewModel>();
        // A selection change that happens while a message modal is open is ignored instead of
        // opening a detail window on top of it.
        if (_msgDialogOpen)
            return;
        if (vm?.SelectedConversation is not null)
        {
            // The selected conversation is loaded through the command before the detail window
            // opens on the same view model.
            vm.SelectConversationCommand?.Execute(vm.SelectedConversation);
            var detail = new NorroLor.Views.ConversationDetailWindow(vm) { Owner = this };
            _msgDialogOpen = true;
            try
            {
                detail.ShowDialog();
            }
            finally
            {
                _msgDialogOpen = false;
            }
        }
    }

    private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        var trayService = App.GetService<TrayIconService>();
        // When the tray service asks to minimize, cancelling the close keeps the window alive and
        // only hides it, so the restore message can show it again later.
        if (trayService is not null && trayService.ShouldMinimizeToTray())
        {
            e.Cancel = true;
            Hide();
            _log.Info("Main window hidden to tray.");
        }
        else
        {
            _log.Info("Main window closing — exiting application.");
            // The view model is unsubscribed before it is disposed, so no handler on this window
            // can be reached during or after disposal.
            _viewModel.SettingsRequested -= OnSettingsRequested;
            _viewModel.CallPopupRequested -= OnCallPopupRequested;
            _viewModel.FeedbackRequested -= OnFeedbackRequested;
            _viewModel.MessageTabRequested -= OnMessageTabRequested;
            _viewModel.Dispose();
        }
    }
}
