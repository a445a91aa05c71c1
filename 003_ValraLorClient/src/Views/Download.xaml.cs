/*
 * Code-behind for the download dialog. On load it hooks Closed and Escape handling on its host
 * window, then positions that window. In compact mode the window sits near the main window's
 * top-right and follows it when the main window moves or resizes. Otherwise the responsive bounds
 * helper sizes it, anchored to a main-window region that is wide enough. Closing unhooks the
 * handlers and brings the main window forward.
 */
using ValraLor.Client.Utils;
using ValraLor.Client.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ValraLor.Client.Views
{
    public partial class Download : UserControl
    {
        public Download()
        {
            InitializeComponent();
            Loaded += Download_Loaded;
        }

        private void Download_Loaded(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                // Removing before adding keeps a repeated Loaded event from subscribing Closed
                // twice.
                window.Closed -= Window_Closed;
                window.Closed += Window_Closed;
                window.PreviewKeyDown += Window_PreviewKeyDown;

                // 精简模式：定位在主窗口右上角
                var mainWindow = Application.Current.MainWindow;
                if (mainWindow != null)
                {
                    var vm = DataContext as DownloadViewModel;
                    if (vm != null && vm.IsCompactMode)
                    {
                        // Deferred to Loaded priority so both windows have measured sizes before
                        // ActualWidth is read.
                        window.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            PositionCompactWindow(window, mainWindow);
                        }), System.Windows.Threading.DispatcherPriority.Loaded);

                        // 主窗口移动或大小变化时跟随
                        void FollowMainWindow(object? s, EventArgs args)
                        {
                            PositionCompactWindow(window, mainWindow);
                        }
                        mainWindow.LocationChanged += FollowMainWindow;
                        mainWindow.SizeChanged += FollowMainWindow;

                        // 窗口关闭时解除事件订阅，防止内存泄漏
                        window.Closed += (a, b) =>
                        {
                            mainWindow.LocationChanged -= FollowMainWindow;
                            mainWindow.SizeChanged -= FollowMainWindow;
                        };
                    }
                    else
                    {
                        var mwContent = mainWindow.FindName("MainContentWorkspace") as FrameworkElement;
                        var mwWorkspace = mainWindow.FindName("MainWorkspace") as FrameworkElement;
                        // Example: content 900 wide is used as the anchor; content 800 with
                        // workspace 760 uses the workspace; if both are narrower, no anchor
                        // element is passed.
                        var parent = mwContent != null && mwContent.ActualWidth >= 875
                            ? mwContent
                            : (mwWorkspace != null && mwWorkspace.ActualWidth >= 720 ? mwWorkspace : (FrameworkElement?)null);

                        DialogWindowPositionHelper.ApplyResponsiveDialogBounds(
                            window, this, 875, 650, 720, 480, positioningElement: parent);
                    }
                }
            }
        }

        /// <summary>
        /// Detaches this dialog's handlers from the closing window, then returns focus to the main
        /// window.
        /// </summary>
        private void Window_Closed(object? sender, EventArgs e)
        {
            if (sender is Window window)
            {
                window.Closed -= Window_Closed;
                window.PreviewKeyDown -= Window_PreviewKeyDown;
            }
            DialogWindowPositionHelper.BringMainWindowToFront();
        }

        /// <summary>
        /// 精簡模式：定位在主窗口右上角
        /// </summary>
        private static void PositionCompactWindow(Window window, Window mainWindow)
        {
            window.UpdateLayout();
            mainWindow.UpdateLayout();

            const double LeftPanelWidth = 257;
            const double Margin = 5;
            // When the main window is at least 257 wide this reduces to its right edge minus the
            // dialog width minus 5. Example: Left 100, width 1200, dialog 300 gives 100 + 943 +
            // 257 − 300 − 5 = 995. The top is 30 below the main window's top.
            double x = mainWindow.Left + Math.Max(0, mainWindow.ActualWidth - LeftPanelWidth) + LeftPanelWidth - window.ActualWidth - Margin;
            double y = mainWindow.Top + 20 + 10;

            window.Left = x;
            window.Top = y;
        }

        /// <summary>
        /// 處理快捷鍵
        /// </summary>
        private void Window_PreviewKeyDown(object? sender, KeyEventArgs e)
        {
            // Escape closes the host window and is marked handled so it goes no further.
            if (e.Key == Key.Escape)
            {
                var window = Window.GetWindow(this);
                window?.Close();
                e.Handled = true;
            }
        }
    }
}
