// Stand-in for the WPF-UI control library (Wpf.Ui), which the package registry does not serve.
// It holds only the members NorroLor uses: plain WPF controls with the same names and properties.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls
{
    public enum WindowBackdropType { None, Auto, Mica, Acrylic, Tabbed }

    public enum ControlAppearance { Primary, Secondary, Info, Dark, Light, Danger, Success, Caution, Transparent }

    /// <summary>
    /// Unlike WPF-UI's FluentWindow, both properties only store a value: no backdrop is applied and
    /// content never extends into the title bar.
    /// </summary>
    public class FluentWindow : Window
    {
        public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty = DependencyProperty.Register(
            nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow), new PropertyMetadata(false));

        public static readonly DependencyProperty WindowBackdropTypeProperty = DependencyProperty.Register(
            nameof(WindowBackdropType), typeof(WindowBackdropType), typeof(FluentWindow), new PropertyMetadata(WindowBackdropType.None));

        public bool ExtendsContentIntoTitleBar
        {
            get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
            set => SetValue(ExtendsContentIntoTitleBarProperty, value);
        }

        public WindowBackdropType WindowBackdropType
        {
            get => (WindowBackdropType)GetValue(WindowBackdropTypeProperty);
            set => SetValue(WindowBackdropTypeProperty, value);
        }
    }

    /// <summary>A title line: shows <see cref="Title"/> as text.</summary>
    public class TitleBar : Control
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata(string.Empty));

        /// <summary>
        /// Unlike WPF-UI's TitleBar, the template holds no minimize, maximize or close buttons.
        /// </summary>
        static TitleBar()
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(nameof(Title)) { RelativeSource = RelativeSource.TemplatedParent });
            text.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 8, 12, 8));
            TemplateProperty.OverrideMetadata(typeof(TitleBar), new FrameworkPropertyMetadata(new ControlTemplate(typeof(TitleBar)) { VisualTree = text }));
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }
    }

    /// <summary>
    /// Appearance changes no colours here, unlike in WPF-UI.
    /// </summary>
    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
            nameof(Appearance), typeof(ControlAppearance), typeof(Button), new PropertyMetadata(ControlAppearance.Primary));

        public ControlAppearance Appearance
        {
            get => (ControlAppearance)GetValue(AppearanceProperty);
            set => SetValue(AppearanceProperty, value);
        }
    }

    /// <summary>
    /// PlaceholderText is never shown here, unlike in WPF-UI.
    /// </summary>
    public class TextBox : System.Windows.Controls.TextBox
    {
        public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
            nameof(PlaceholderText), typeof(string), typeof(TextBox), new PropertyMetadata(string.Empty));

        public string PlaceholderText
        {
            get => (string)GetValue(PlaceholderTextProperty);
            set => SetValue(PlaceholderTextProperty, value);
        }
    }
}
