/*
 * Hosts a call popup whose buttons forward clicks to commands on the view model, and which redraws
 * two level meters whenever the view model reports a MicLevel or SpeakerLevel change. Each click
 * handler checks CanExecute before Execute, so a missing or disabled command makes the click do
 * nothing. Closing can start from the view model's CloseRequested event or from the window itself.
 * Both paths unsubscribe from CloseRequested and dispose the view model.
 */
using System;
using System.Windows.Input;
using NorroLor.ViewModels;
using System.Windows;
using System.Windows.Media;
using NorroLor.Models;

namespace NorroLor.Views;

public partial class CallPopupWindow : System.Windows.Window
{
    /// <summary>
    /// Injected view model shared by every handler; the window disposes it on close, so it is not
    /// usable after the popup goes away.
    /// </summary>
    private readonly CallPopupViewModel _viewModel;

    public CallPopupWindow(CallPopupViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        // Set after InitializeComponent so the XAML bindings resolve against the view model.
        DataContext = _viewModel;

        _viewModel.CloseRequested += OnCloseRequested;
        // Only MicLevel and SpeakerLevel are handled and other property names fall through; the
        // null checks skip updates if the named bars do not exist yet.
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CallPopupViewModel.MicLevel) && VuBar != null)
            {
                // Level is scaled to a 0..50 pixel width: a MicLevel of 0.4 gives 20, 1.3 clamps
                // to 50, and a negative value clamps to 0.
                VuBar.Width = Math.Max(0, Math.Min(50, _viewModel.MicLevel * 50));
                // A brush is chosen by band: above 0.9, above 0.6 up to 0.9, or 0.6 and below; a
                // new brush is created on every change.
                VuBar.Background = _viewModel.MicLevel > 0.9
                    ? new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35))
                    : _viewModel.MicLevel > 0.6
                        ? new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07))
                        : new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
            }
            else if (e.PropertyName == nameof(CallPopupViewModel.SpeakerLevel) && SpeakerBar != null)
            {
                // Same 0..50 scaling as the mic meter; only the brush for the lowest band differs.
                SpeakerBar.Width = Math.Max(0, Math.Min(50, _viewModel.SpeakerLevel * 50));
                SpeakerBar.Background = _viewModel.SpeakerLevel > 0.9
                    ? new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35))
                    : _viewModel.SpeakerLevel > 0.6
                        ? new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07))
                        : new SolidColorBrush(Color.FromRgb(0x21, 0x96, 0xF3));
            }
        };
    }

    /// <summary>Position top-left in screen coordinates.</summary>
    public void SetPosition(double left, double top)
    {
        Left = left;
        Top = top;
    }

    /// <summary>
    /// Reads through to the view model on each access, so it reflects any later change to the call
    /// id.
    /// </summary>
    public string? CallId => _viewModel.CallId;

    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws InvalidOperationException unless the left button is down, hence the
        // check.
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void OnDeclineClick(object sender, MouseButtonEventArgs e)
    {
        // The null-conditional compared with true treats a null command the same as one that
        // cannot execute.
        if (_viewModel.RejectCommand?.CanExecute(null) == true)
            _viewModel.RejectCommand.Execute(null);
    }

    private void OnAnswerClick(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel.AnswerCommand?.CanExecute(null) == true)
            _viewModel.AnswerCommand.Execute(null);
    }

    private void OnMuteClick(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel.MuteCommand?.CanExecute(null) == true)
            _viewModel.MuteCommand.Execute(null);
    }

    private void OnHoldClick(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel.HoldCommand?.CanExecute(null) == true)
            _viewModel.HoldCommand.Execute(null);
    }

    private void OnDTMFClick(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel.ToggleDTMFCommand?.CanExecute(null) == true)
            _viewModel.ToggleDTMFCommand.Execute(null);
    }

    private void OnTransferClick(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel.ToggleTransferCommand?.CanExecute(null) == true)
            _viewModel.ToggleTransferCommand.Execute(null);
    }

    private void OnHangupClick(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel.HangupCommand?.CanExecute(null) == true)
            _viewModel.HangupCommand.Execute(null);
    }

    private void OnRecordClick(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel.ToggleRecordingCommand?.CanExecute(null) == true)
            _viewModel.ToggleRecordingCommand.Execute(null);
    }

    private void OnCRMOpenClick(object sender, MouseButtonEventArgs e)
    {
        // Extract URL from the inline DataTemplate's FrameworkElement sender
        if (sender is System.Windows.FrameworkElement fe && fe.Tag is string url && !string.IsNullOrEmpty(url))
        {
            try
            {
                // UseShellExecute lets the shell open the URL with its default handler; without
                // it, where the default is false as on .NET Core, Process.Start would try to run
                // the URL as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
                {
                    UseShellExecute = true,
                });
            }
            catch
            {
                // Silently ignore URL-open failures
            }
        }
    }

    private void OnCloseRequested(object? sender, EventArgs e)
    {
        // Unsubscribe BEFORE disposing to avoid "collection modified" crashes,
        // then dispose BEFORE calling Close() so the ViewModel's event
        // subscriptions are torn down first.
        _viewModel.CloseRequested -= OnCloseRequested;
        _viewModel.Dispose();
        // Close raises OnClosed below, which repeats the unsubscribe and dispose.
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Covers closes not started by CloseRequested, such as the user closing the window;
        // removing a handler that is no longer attached does nothing.
        _viewModel.CloseRequested -= OnCloseRequested;
        _viewModel.Dispose();
        base.OnClosed(e);
    }
}
