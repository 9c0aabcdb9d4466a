/*
 * Update prompt that mirrors the update service's state. A 100 ms DispatcherTimer reruns
 * RefreshUI, which rebuilds the title, badges, versions, notes, size, error, progress and buttons
 * from the service on each tick, and progress events update the bar between ticks. Install starts
 * the service's download-and-apply, Remind Later dismisses through the service, and the dialog
 * closes itself once the service stops asking for it while idle. Closing stops the timer, detaches
 * the progress handler and dismisses only a non-critical, idle update.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;
using NorroLor.Models;
using NorroLor.Services;

namespace NorroLor.Views.Dialogs
{
    public partial class UpdateDialog : Window
    {
        private readonly UpdateService _updateService;
        private readonly System.Windows.Threading.DispatcherTimer _refreshTimer;

        public UpdateDialog(UpdateService updateService)
        {
            InitializeComponent();
            _updateService = updateService;
            // RefreshUI runs once before the timer exists; its self-close check needs IsVisible,
            // which is false here, so this call never reaches _refreshTimer.Stop.
            RefreshUI();

            _refreshTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            _refreshTimer.Tick += (_, _) => RefreshUI();
            _refreshTimer.Start();

            // The event may arrive off the UI thread, so OnProgressChanged marshals its work
            // through the dispatcher.
            _updateService.DownloadProgressChanged += OnProgressChanged;
            Closed += OnDialogClosed;
        }

        private void RefreshUI()
        {
            // Downgrade outranks critical for the title, while the critical badge below is shown
            // independently.
            if (_updateService.UpdateAction == "downgrade")
            {
                TitleText.Text = "Downgrade Required";
            }
            else if (_updateService.IsCritical)
            {
                TitleText.Text = "Critical Update";
            }
            else
            {
                TitleText.Text = "Update Available";
            }
            Title = TitleText.Text;

            CriticalBadge.Visibility = _updateService.IsCritical ? Visibility.Visible : Visibility.Collapsed;

            CurrentVersionText.Text = Helpers.VersionHelper.AppVersion;
            NewVersionText.Text = _updateService.LatestVersion ?? "—";

            var isDowngrade = _updateService.UpdateAction == "downgrade";
            ActionBadgeText.Text = isDowngrade ? "Downgrade" : "Upgrade";
            // Red marks a downgrade and green an upgrade, and a new brush is built on each tick.
            ActionBadge.Background = new SolidColorBrush(
                isDowngrade ? Color.FromRgb(0xE5, 0x39, 0x35) : Color.FromRgb(0x43, 0xA0, 0x47));
            ActionBadgeText.Foreground = System.Windows.Media.Brushes.White;

            ChannelText.Text = _updateService.Channel.GetDisplayName();

            ReleaseNotesText.Text = string.IsNullOrEmpty(_updateService.ReleaseNotes)
                ? "No release notes available."
                : _updateService.ReleaseNotes;

            if (!string.IsNullOrEmpty(_updateService.FileSize))
            {
                FileSizePanel.Visibility = Visibility.Visible;
                FileSizeText.Text = $"Size: {_updateService.FileSize}";
            }
            else
            {
                FileSizePanel.Visibility = Visibility.Collapsed;
            }

            if (!string.IsNullOrEmpty(_updateService.DownloadError))
            {
                ErrorPanel.Visibility = Visibility.Visible;
                ErrorText.Text = _updateService.DownloadError;
            }
            else
            {
                ErrorPanel.Visibility = Visibility.Collapsed;
            }

            // All three panels are reset, then at most one is shown: applying beats waiting for a
            // call to end, which beats downloading.
            ProgressPanel.Visibility = Visibility.Collapsed;
            ApplyingPanel.Visibility = Visibility.Collapsed;
            WaitingPanel.Visibility = Visibility.Collapsed;

            if (_updateService.IsApplying)
            {
                ApplyingPanel.Visibility = Visibility.Visible;
            }
            else if (_updateService.WaitingForCallEnd)
            {
                WaitingPanel.Visibility = Visibility.Visible;
            }
            else if (_updateService.IsDownloading)
            {
                ProgressPanel.Visibility = Visibility.Visible;
                // DownloadProgress is a fraction, so 0.456 gives a bar value of 45.6 and, after
                // the int cast truncates, "45% downloaded".
                DownloadProgressBar.Value = _updateService.DownloadProgress * 100;
                ProgressText.Text = $"{(int)(_updateService.DownloadProgress * 100)}% downloaded";
            }

            var updateInProgress = _updateService.IsDownloading || _updateService.IsApplying;
            // Remind Later is offered only for a non-critical update that is not downloading,
            // applying or waiting for a call to end.
            RemindLaterButton.Visibility = !_updateService.IsCritical && !updateInProgress && !_updateService.WaitingForCallEnd
                ? Visibility.Visible
                : Visibility.Collapsed;
            InstallButton.IsEnabled = !updateInProgress && !_updateService.WaitingForCallEnd;

            if (_updateService.IsApplying)
            {
                InstallButton.Content = "Applying update...";
            }
            else if (_updateService.IsDownloading)
            {
                InstallButton.Content = "Downloading...";
            }
            else
            {
                InstallButton.Content = "Install Now";
            }

            // A critical update held until a call ends hides Install entirely rather than showing
            // it disabled.
            if (_updateService.WaitingForCallEnd && _updateService.IsCritical)
            {
                InstallButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                InstallButton.Visibility = Visibility.Visible;
            }

            // Closes once the service no longer wants the dialog, but never mid-download or
            // mid-apply, and not before the window is shown.
            if (!_updateService.ShowUpdateDialog && IsVisible && !_updateService.IsDownloading && !_updateService.IsApplying)
            {
                _refreshTimer.Stop();
                Close();
            }
        }

        private void OnProgressChanged()
        {
            Dispatcher.BeginInvoke(() =>
            {
                DownloadProgressBar.Value = _updateService.DownloadProgress * 100;
                ProgressText.Text = $"{(int)(_updateService.DownloadProgress * 100)}% downloaded";
            });
        }

        /// <summary>
        /// The button is not disabled here; the next timer tick disables it once the service
        /// reports downloading or applying.
        /// </summary>
        private async void OnInstallNow(object sender, RoutedEventArgs e)
        {
            await _updateService.DownloadAndApply();
        }

        private void OnRemindLater(object sender, RoutedEventArgs e)
        {
            // Dismissal is recorded before closing, and OnDialogClosed then runs as it does for
            // any other close.
            _updateService.DismissDialog();
            Close();
        }

        private void OnDialogClosed(object? sender, EventArgs e)
        {
            _refreshTimer.Stop();
            _updateService.DownloadProgressChanged -= OnProgressChanged;

            // Closing a critical or busy update does not dismiss it, so the service's dismissal is
            // skipped in those cases.
            if (!_updateService.IsCritical && !_updateService.IsDownloading && !_updateService.IsApplying)
            {
                _updateService.DismissDialog();
            }
        }
    }
}
