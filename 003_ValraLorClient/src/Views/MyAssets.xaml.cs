/*
 * Calls Deactivate on its MyAssetsViewModel on every unload. A DataContext of another type is
 * ignored, and the handler stays attached for later unloads.
 */
using ValraLor.Client.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace ValraLor.Client.Views
{
    public partial class MyAssets : UserControl
    {
        public MyAssets()
        {
            InitializeComponent();

            this.Unloaded += (_, _) =>
            {
                if (this.DataContext is MyAssetsViewModel vm)
                {
                    vm.Deactivate();
                }
            };
        }
    }
}
