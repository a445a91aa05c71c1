/*
 * Once loaded, fits the hosting window through DialogWindowPositionHelper, preferring 552×632 with
 * a minimum of 532×492. It does nothing when the control has no window.
 */
using System.Windows;
using System.Windows.Controls;
using ValraLor.Client.Utils;

namespace ValraLor.Client.Views;

public partial class StoreBuy : UserControl
{
    public StoreBuy()
    {
        InitializeComponent();
        Loaded += StoreBuy_Loaded;
    }

    private void StoreBuy_Loaded(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is { } window)
        {
            DialogWindowPositionHelper.ApplyResponsiveDialogBounds(
                window,
                this,
                preferredWidth: 552,
                preferredHeight: 632,
                minWidth: 532,
                minHeight: 492);
        }
    }
}
