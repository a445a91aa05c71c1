using System.Windows.Controls;

namespace ValraLor.Client.Views;

/// <summary>
/// War3 path page in the settings dialog's SetRegion; it binds the hosting SetViewModel.
/// </summary>
public partial class SetPath : UserControl
{
    public SetPath()
    {
        InitializeComponent();
    }
}
