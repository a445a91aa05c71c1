/*
 * Code-behind for a user control that, once loaded into a window, sizes and places that window
 * through the responsive dialog helper with four fixed dimensions; without a host window nothing
 * happens.
 */
using ValraLor.Client.Utils;
using System.Windows;
using System.Windows.Controls;

namespace ValraLor.Client.Views
{
    public partial class Advertising : UserControl
    {
        public Advertising()
        {
            InitializeComponent();
            Loaded += Advertising_Loaded;
        }

        private void Advertising_Loaded(object? sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                DialogWindowPositionHelper.ApplyResponsiveDialogBounds(
                    window, this, 875, 550, 720, 440);
            }
        }
    }
}
