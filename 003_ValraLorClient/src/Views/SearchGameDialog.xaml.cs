/*
 * Code-behind that only loads the game-search dialog's XAML.
 */
using System.Windows.Controls;

namespace ValraLor.Client.Views;

/// <summary>
/// SearchGameDialog.xaml 的交互逻辑
/// </summary>
public partial class SearchGameDialog : UserControl
{
    public SearchGameDialog()
    {
        InitializeComponent();
    }
}
