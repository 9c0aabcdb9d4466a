/*
 * Shows one conversation bound to a shared MessagesViewModel and keeps the message list scrolled
 * to the newest item. When the AllMessages property is replaced, the CollectionChanged
 * subscription moves to the new collection, and any change in the current collection scrolls to
 * the end. The SIM selector is synced in both directions between its zero-based index and the view
 * model's one-based SelectedSim. Closing removes both subscriptions and runs
 * DismissConversationCommand.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorroLor.ViewModels;
using Wpf.Ui.Appearance;

namespace NorroLor.Views;

/// <summary>
/// Window for viewing a full SMS conversation with chat bubbles and reply.
/// Supports live updates when new messages arrive while the window is open.
/// </summary>
public partial class ConversationDetailWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly MessagesViewModel _viewModel;
    /// <summary>
    /// Holds the exact instance that was subscribed, so the handler can be removed from it even
    /// after AllMessages points to another collection.
    /// </summary>
    private INotifyCollectionChanged? _currentMessagesCollection;
    /// <summary>
    /// Set in OnLoaded; until then selector changes are not written back to SelectedSim.
    /// </summary>
    private bool _isLoaded;

    public ConversationDetailWindow(MessagesViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = _viewModel;

        // Subscribe to property changes for live updates
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        SubscribeToMessagesCollection();

        Loaded += OnLoaded;
        SystemThemeWatcher.Watch(this, Wpf.Ui.Controls.WindowBackdropType.Mica, true);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _isLoaded = true;
        // Maps the one-based SelectedSim to an index clamped to 0..1: SIM 2 gives 1, SIM 0 gives
        // 0, and SIM 5 gives 1.
        SimSelector.SelectedIndex = Math.Clamp(_viewModel.SelectedSim - 1, 0, 1);
        ScrollToBottom();
        ReplyInput.Focus();
    }

    private void SubscribeToMessagesCollection()
    {
        // Unsubscribe from old collection
        if (_currentMessagesCollection != null)
        {
            _currentMessagesCollection.CollectionChanged -= OnMessagesCollectionChanged;
        }

        // Subscribe to new collection
        _currentMessagesCollection = _viewModel.AllMessages;
        // A null AllMessages leaves nothing subscribed, so there is no auto-scroll until the
        // property changes again.
        if (_currentMessagesCollection != null)
        {
            _currentMessagesCollection.CollectionChanged += OnMessagesCollectionChanged;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MessagesViewModel.AllMessages):
                // Conversation changed, re-subscribe to new collection
                SubscribeToMessagesCollection();
                // Auto-scroll when loading a new conversation
                ScrollToBottom();
                break;
            case nameof(MessagesViewModel.SelectedSim):
                if (_isLoaded)
                    SimSelector.SelectedIndex = Math.Clamp(_viewModel.SelectedSim - 1, 0, 1);
                break;
        }
    }

    private void OnMessagesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Auto-scroll when new messages are added
        ScrollToBottom();
    }

    /// <summary>
    /// Background priority runs the scroll after pending layout work, so ScrollToEnd sees the
    /// extent that includes the new messages.
    /// </summary>
    private void ScrollToBottom()
    {
        // Use Dispatcher to ensure scroll happens after layout
        Dispatcher.InvokeAsync(() =>
        {
            MessagesScrollViewer.ScrollToEnd();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void OnSimSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // An index of -1 means no selection and is ignored, so SelectedSim never becomes 0; index
        // 1 sets SIM 2.
        if (_isLoaded && SimSelector.SelectedIndex >= 0)
            _viewModel.SelectedSim = SimSelector.SelectedIndex + 1;
    }

    private void OnInputKeyDown(object sender, KeyEventArgs e)
    {
        // Plain Enter sends and Shift+Enter passes through to the input. Enter is marked handled
        // even when sending cannot execute, so it never reaches the text box.
        if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            if (_viewModel.SendMessageCommand.CanExecute(null))
            {
                _viewModel.SendMessageCommand.Execute(null);
            }
            e.Handled = true;
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        if (_currentMessagesCollection != null)
        {
            _currentMessagesCollection.CollectionChanged -= OnMessagesCollectionChanged;
        }
        // Runs on every close, so the view model leaves the conversation whichever way the window
        // is closed.
        _viewModel.DismissConversationCommand.Execute(null);
        base.OnClosing(e);
    }
}
