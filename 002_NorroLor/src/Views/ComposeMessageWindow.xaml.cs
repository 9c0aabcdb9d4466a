using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorroLor.ViewModels;
using Wpf.Ui.Appearance;

namespace NorroLor.Views;

/// <summary>
/// Window for composing a new SMS/MMS message.
/// </summary>
public partial class ComposeMessageWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly MessagesViewModel _viewModel;
    private bool _isLoaded;
    /// <summary>
    /// Holds the last seen IsSending so a true-to-false change can be detected.
    /// </summary>
    private bool _wasSending;

    public ComposeMessageWindow(MessagesViewModel viewModel, string? phone = null,
        Models.MessageChannel? channel = null)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = _viewModel;

        // Marks the shared view model as being in compose mode; OnClosing uses this flag to decide
        // whether the draft still needs dismissing.
        _viewModel.IsComposing = true;

        // Pre-fill phone number if provided
        if (!string.IsNullOrEmpty(phone))
        {
            _viewModel.ComposePhone = phone;
        }

        // Pre-select channel if provided
        if (channel.HasValue)
        {
            _viewModel.SelectedChannel = channel.Value;
        }

        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        Loaded += OnLoaded;
        SystemThemeWatcher.Watch(this, Wpf.Ui.Controls.WindowBackdropType.Mica, true);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _isLoaded = true;
        // SelectedSim is 1-based and the selector has two entries, so SIM 1 maps to index 0, SIM 2
        // to index 1, and any other value is clamped into that range.
        ComposeSimSelector.SelectedIndex = Math.Clamp(_viewModel.SelectedSim - 1, 0, 1);

        // Focus phone input if empty, message input if phone is pre-filled
        if (string.IsNullOrEmpty(_viewModel.ComposePhone))
        {
            PhoneInput.Focus();
        }
        else
        {
            MessageInput.Focus();
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MessagesViewModel.IsSending):
                // Send finished → close the modal that's still hosting the
                // spinner state. We use the IsSending transition (true →
                // false) rather than letting SendMessageCommand's
                // ExecuteAsync close synchronously, because closing during
                // the command leaves Send SMS permanently disabled — the
                // window's just been destroyed by the time IsSending
                // resets to false.
                if (_wasSending && !_viewModel.IsSending && !_viewModel.HasError)
                {
                    Dispatcher.InvokeAsync(Close);
                }
                // Updated on every change, including a failed send, so a later retry starts from a
                // correct previous state.
                _wasSending = _viewModel.IsSending;
                break;
            case nameof(MessagesViewModel.SelectedSim):
                // Before Loaded the selector has not been set from the view model yet, so writing
                // it now would be overwritten in OnLoaded anyway.
                if (_isLoaded)
                    ComposeSimSelector.SelectedIndex = Math.Clamp(_viewModel.SelectedSim - 1, 0, 1);
                break;
        }
    }

    private void OnComposeSimSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A SelectedIndex of -1 means nothing is selected and is not written back; the _isLoaded
        // check stops setup changes from overwriting the view model's SIM.
        if (_isLoaded && ComposeSimSelector.SelectedIndex >= 0)
            _viewModel.SelectedSim = ComposeSimSelector.SelectedIndex + 1;
    }

    private void OnInputKeyDown(object sender, KeyEventArgs e)
    {
        // Only Ctrl+Enter sends, so a plain Enter can still add line breaks to the message.
        if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            if (_viewModel.SendMessageCommand.CanExecute(null))
            {
                _viewModel.SendMessageCommand.Execute(null);
            }
            e.Handled = true;
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        // After a successful send IsComposing may already be cleared, so the conversation is
        // dismissed only when the window closes in mid-compose.
        if (_viewModel.IsComposing)
        {
            _viewModel.DismissConversationCommand.Execute(null);
        }
        base.OnClosing(e);
    }
}
