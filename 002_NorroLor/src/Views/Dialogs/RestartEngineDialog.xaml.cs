/*
 * Offers a choice between restarting the engine now and waiting.
 */
using System.Windows;

namespace NorroLor.Views.Dialogs;

/// <summary>
/// Restart the engine now, or wait.
/// </summary>
public partial class RestartEngineDialog : Window
{
    public RestartEngineDialog()
    {
        InitializeComponent();
    }

    private void OnRestartNow(object sender, RoutedEventArgs e)
    {
        // ShowDialog returns true here and false through OnCancel, and the caller reads that as
        // the answer.
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
