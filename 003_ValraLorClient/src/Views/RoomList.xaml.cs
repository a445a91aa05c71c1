/*
 * Code-behind that only loads the room list's XAML.
 */
using System.Windows.Controls;


namespace ValraLor.Client.Views;

/// <summary>
/// RoomList.xaml 的交互逻辑
/// </summary>
public partial class RoomList : UserControl
{
    public RoomList()
    {
        InitializeComponent();
    }
}
