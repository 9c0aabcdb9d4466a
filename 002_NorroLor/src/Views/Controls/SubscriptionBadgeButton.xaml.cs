using NorroLor.ViewModels;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace NorroLor.Views.Controls;

public partial class SubscriptionBadgeButton : UserControl
{
    private readonly SubscriptionViewModel _vm;

    /// <summary>
    /// When the popup last closed, by ANY means — the toggle button, Escape,
    /// or a click outside. The toggle click handler is consulted only if it
    /// is not an immediate bounce from one of those closes.
    /// </summary>
    private DateTime _popupClosedAt = DateTime.MinValue;

    public SubscriptionBadgeButton()
    {
        InitializeComponent();
        // The designer has no service container, so the badge binds to null there instead of
        // resolving the view model.
        if (!DesignerProperties.GetIsInDesignMode(this))
            _vm = App.GetService<SubscriptionViewModel>();
        BadgeRoot.DataContext = _vm;
    }

    private void OnQuotaPopupClosed(object? sender, EventArgs e) =>
        _popupClosedAt = DateTime.UtcNow;

    private void OnBadgeClick(object sender, RoutedEventArgs e)
    {
        // Popup + StaysOpen="False" closes when a click lands OUTSIDE it —
        // including on this button. Without the guard, a click that closes an
        // open popup re-raises as a fresh Click on the button and toggles the
        // popup straight back open.
        if (!QuotaPopup.IsOpen)
        {
            // A click within 250ms of a close is the click that closed it.
            if ((DateTime.UtcNow - _popupClosedAt).TotalMilliseconds < 250)
                return;
        }
        // Usage is loaded on first open rather than at construction, so the badge costs nothing
        // until clicked.
        _vm?.EnsureLoaded();
        QuotaPopup.IsOpen = !QuotaPopup.IsOpen;
    }
}
