using NorroLor.ViewModels;
using System.ComponentModel;

namespace NorroLor.Views.Controls;

public partial class ActivationBox : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Code-behind only builds the view; typing, recognition and activation live in
    /// ActivationBoxViewModel.
    /// </summary>
    public ActivationBox()
    {
        InitializeComponent();
        // As in the subscription controls, the view model comes from the service container, which
        // the designer does not have.
        if (!DesignerProperties.GetIsInDesignMode(this))
            LayoutRoot.DataContext = App.GetService<ActivationBoxViewModel>();
    }
}
