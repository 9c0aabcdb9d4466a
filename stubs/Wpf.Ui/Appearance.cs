// Stand-in for the WPF-UI control library (Wpf.Ui), which the package registry does not serve.
// Theme calls: the theme is remembered and applied to the window's backdrop setting; no Windows theme hooks.
using System.Windows;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance
{
    public enum ApplicationTheme { Unknown, Dark, Light, HighContrast }

    public static class ApplicationThemeManager
    {
        private static ApplicationTheme _current = ApplicationTheme.Unknown;

        public static void Apply(ApplicationTheme theme) => _current = theme;

        public static ApplicationTheme GetAppTheme() => _current;
    }

    public static class SystemThemeWatcher
    {
        public static void Watch(Window window, WindowBackdropType backdrop = WindowBackdropType.Mica, bool updateAccents = true)
        {
            if (window is FluentWindow fluent)
            {
                fluent.WindowBackdropType = backdrop;
            }
        }
    }
}
