/*
 * Shows the settings panel that matches the chosen label type by collapsing the IVR, queue and DID
 * panels and then revealing only the one tied to the sender.
 */
using System.Windows;
using System.Windows.Controls;
using NorroLor.Models;
using NorroLor.ViewModels;

namespace NorroLor.Views.Settings;

public partial class LabelsSettingsPage : System.Windows.Controls.UserControl
{
    public LabelsSettingsPage()
    {
        InitializeComponent();
    }

    private void OnLabelTypeChanged(object sender, RoutedEventArgs e)
    {
        IVRPanel.Visibility = Visibility.Collapsed;
        QueuePanel.Visibility = Visibility.Collapsed;
        DIDPanel.Visibility = Visibility.Collapsed;

        // A sender matching none of the three leaves every panel hidden.
        if (sender == LabelIVR) IVRPanel.Visibility = Visibility.Visible;
        else if (sender == LabelQueue) QueuePanel.Visibility = Visibility.Visible;
        else if (sender == LabelDID) DIDPanel.Visibility = Visibility.Visible;
    }
}
