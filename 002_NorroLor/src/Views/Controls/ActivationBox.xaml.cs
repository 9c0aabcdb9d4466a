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
    }
}
