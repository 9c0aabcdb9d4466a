using System.IO;

namespace NorroLor.Services;

/// <summary>
/// Helpers for call recordings on disk, shared by the player and the Recordings page.
/// </summary>
public static class RecordingFiles
{
    /// <summary>The folder a recording is shown under.</summary>
    public static string DisplayFolder(string path) => Path.GetDirectoryName(path) ?? "";

    /// <summary>Tells the user a recording they opened was moved or deleted.</summary>
    public static void ReportMissing(string path)
    {
        App.GetService<LogService>()?.Warning($"[Recording] File not found: {path}");
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            System.Windows.MessageBox.Show(
                $"This recording was moved or deleted:\n{path}", "Recording not found",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning));
    }
}
