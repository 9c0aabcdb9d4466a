using System.Windows.Controls;

namespace NorroLor.Views.Settings;

/// <summary>
/// Feature codes settings page.
/// </summary>
public partial class FeatureCodesSettingsPage : UserControl
{
    /// <summary>
    /// Each code binds to SettingsViewModel.FeatureCodes.
    /// </summary>
    public FeatureCodesSettingsPage()
    {
        InitializeComponent();
    }
}
