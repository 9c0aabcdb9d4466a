/*
 * Collects a subject and description and submits them through FeedbackService. The service's
 * FeedbackTypeValue, read once, picks the header wording and the severity. OnSubmit validates the
 * input and disables the button while awaiting SubmitAsync. On success it shows a banner and
 * closes after a short pause; on failure it shows an error and re-enables the button. Cancel
 * clears the service's ShowFeedbackDialog flag before closing.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NorroLor.Services;
using Wpf.Ui.Appearance;

namespace NorroLor.Views;

public partial class FeedbackWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly FeedbackService _feedback;
    private readonly LogService _log;
    private readonly FeedbackType _type;

    public FeedbackWindow(FeedbackService feedback, LogService log)
    {
        _feedback = feedback;
        _log = log;
        // Captured once, so a later change to the service's type does not affect this window.
        _type = feedback.FeedbackTypeValue;

        InitializeComponent();

        // Configure header based on feedback type
        if (_type == FeedbackType.Suggestion)
        {
            FeedbackTitleBar.Title = "Suggest Feature";
            HeaderText.Text = "Suggest a Feature";
        }
        else
        {
            FeedbackTitleBar.Title = "Report Bug";
            HeaderText.Text = "Report a Bug";
        }

        SystemThemeWatcher.Watch(this, Wpf.Ui.Controls.WindowBackdropType.Mica, true);

        Loaded += (_, _) => SubjectInput.Focus();
    }

    private async void OnSubmit(object sender, RoutedEventArgs e)
    {
        // Null text becomes empty, and whitespace-only input trims to empty, so it fails
        // validation below.
        string subject = SubjectInput.Text?.Trim() ?? "";
        string body = BodyInput.Text?.Trim() ?? "";

        if (string.IsNullOrEmpty(subject))
        {
            ShowError("Please enter a subject.");
            return;
        }

        if (string.IsNullOrEmpty(body))
        {
            ShowError("Please describe the issue or suggestion.");
            return;
        }

        // Disabled during the await so a second click cannot start a duplicate submission.
        SubmitButton.IsEnabled = false;
        SubmitButton.Content = "Sending...";
        ErrorBanner.Visibility = Visibility.Collapsed;

        try
        {
            // Only Bug gets Medium severity and any other type passes null. Failures are caught
            // below because an async void handler has no caller to observe them.
            var submission = _feedback.CreateSubmission(
                subject: subject,
                body: body,
                severity: _type == FeedbackType.Bug ? FeedbackSeverity.Medium : null,
                attachLogs: AttachLogsCheck.IsChecked == true);

            bool success = await _feedback.SubmitAsync(submission);

            if (success)
            {
                _log.Info($"Feedback ({_type}) submitted successfully.");
                SuccessBanner.Visibility = Visibility.Visible;
                // Keeps the success banner visible for 1200 ms before closing.
                await Task.Delay(1200);
                Close();
            }
            else
            {
                // Prefers the service's LastError and falls back to generic text when it is null.
                ShowError(_feedback.LastError ?? "Failed to send feedback. Please try again.");
                SubmitButton.IsEnabled = true;
                SubmitButton.Content = "Send";
            }
        }
        catch (Exception ex)
        {
            _log.Error("Feedback submission failed", ex);
            ShowError($"Error: {ex.Message}");
            SubmitButton.IsEnabled = true;
            SubmitButton.Content = "Send";
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // Only the cancel path clears this flag; closing after a successful send leaves it as it
        // was.
        _feedback.ShowFeedbackDialog = false;
        Close();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorBanner.Visibility = Visibility.Visible;
        // Hides the success banner so that only the error is shown.
        SuccessBanner.Visibility = Visibility.Collapsed;
    }
}
