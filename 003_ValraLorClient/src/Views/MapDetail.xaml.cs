/*
 * Code-behind for the map detail view: it opens and closes the map VIP info popup, and it
 * redirects mouse-wheel input from the room list grid to the nearest enclosing ScrollViewer so the
 * whole view scrolls.
 */
using ValraLor.Client.Controls;
using ValraLor.Client.Models;
using ValraLor.Client.Utils;
using ValraLor.Client.ViewModels;
using Notification.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ValraLor.Client.Views
{
    /// <summary>
    /// MapDetail.xaml 的交互逻辑
    /// </summary>
    public partial class MapDetail : UserControl
    {
        public MapDetail()
        {
            InitializeComponent();
        }

        private void MapVipInfoButton_Click(object sender, RoutedEventArgs e)
        {
            MapVipInfoPopup.IsOpen = true;
        }

        private void CloseMapVipInfoPopup_Click(object sender, RoutedEventArgs e)
        {
            MapVipInfoPopup.IsOpen = false;
        }

        private void RoomListDataGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Delta is positive when the wheel turns away from the user, so one notch of 120
            // lowers the offset by 120 and scrolls up. Handling the event stops the grid from
            // consuming the wheel itself.
            var scrollViewer = FindParentScrollViewer(sender as DependencyObject);
            if (scrollViewer == null)
            {
                return;
            }

            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        /// <summary>
        /// The search starts at the parent, so a ScrollViewer passed in is never returned. A null
        /// start or reaching the root returns null.
        /// </summary>
        private static ScrollViewer FindParentScrollViewer(DependencyObject current)
        {
            while (current != null)
            {
                current = VisualTreeHelper.GetParent(current);
                if (current is ScrollViewer scrollViewer)
                {
                    return scrollViewer;
                }
            }

            return null;
        }
    }
}
