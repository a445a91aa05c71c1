/*
 * Code-behind that only loads the MyInfo XAML layout.
 */
using System.Windows.Controls;

namespace ValraLor.Client.Views
{
    /// <summary>
    /// MyInfo
    /// </summary>
    public partial class MyInfo : UserControl
    {
        public MyInfo()
        {
            InitializeComponent();
        }
    }
}
