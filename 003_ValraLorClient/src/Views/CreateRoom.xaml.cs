/*
 * Code-behind that only loads the control's XAML-defined content.
 */
using System.Windows.Controls;

namespace ValraLor.Client.Views
{
    public partial class CreateRoom : UserControl
    {
        public CreateRoom()
        {
            InitializeComponent();
        }
    }
}
