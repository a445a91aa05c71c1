/*
 * Code-behind for a WPF user control whose constructor only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace ValraLor.Client.Views;
/// <summary>
/// JoinRoomWithPass.xaml 的交互逻辑
/// </summary>
public partial class JoinRoomWithPass : UserControl
{
    public JoinRoomWithPass()
    {
        InitializeComponent();
    }
}
