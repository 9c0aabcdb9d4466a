/*
 * Binds the panel to the subscription view model from the service container and asks it to load
 * whenever the panel loads.
 */
using NorroLor.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace NorroLor.Views.Controls;

public partial class SubscriptionQuotaPanel : UserControl
{
    private readonly SubscriptionViewModel _vm;

    public SubscriptionQuotaPanel()
    {
        InitializeComponent();
        if (!DesignerProperties.GetIsInDesignMode(this))
            _vm = App.GetService<SubscriptionViewModel>();
        LayoutRoot.DataContext = _vm;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// _vm stays null in design mode, hence the null check.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e) => _vm?.EnsureLoaded();
}
