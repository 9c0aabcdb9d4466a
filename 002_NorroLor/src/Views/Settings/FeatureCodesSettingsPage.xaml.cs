using System.Windows.Controls;

namespace NorroLor.Views.Settings;

/// <summary>
/// Feature codes settings page.
/// </summary>
public partial class FeatureCodesSettingsPage : UserControl
{
    /// <summary>
    /// Shows only a placeholder notice; nothing is bound.
    /// </summary>
    public FeatureCodesSettingsPage()
    {
        InitializeComponent();
    }
}
