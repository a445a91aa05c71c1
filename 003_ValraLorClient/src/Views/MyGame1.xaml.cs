/*
 * Code-behind that only loads the MyGame1 XAML layout; it has no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace ValraLor.Client.Views
{
    /// <summary>
    /// MyGame1
    /// </summary>
    public partial class MyGame1 : UserControl
    {
        public MyGame1()
        {
            InitializeComponent();
        }
    }
}
