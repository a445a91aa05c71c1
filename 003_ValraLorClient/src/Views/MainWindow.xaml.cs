/*
 * Runs the main client window: it hides to the tray instead of closing, restores and saves the
 * window size, and hooks the Win32 message loop. On Loaded it installs WindowProc, which answers
 * WM_NCHITTEST so an 8-unit band along the window edge acts as a resize border, and turns custom
 * message 9527 into a RoomCloseEvent. The same handler publishes a function pointer to
 * MessageCallBack. That callback reads length-prefixed UTF-16 feedback from native memory, logs
 * it, and on two failure codes publishes LocalGameNetworkFailedEvent on the UI thread. Window size
 * goes through DataManage.Setting and is written back with FreeSql.
 */
using ValraLor.Client.Controls;
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Models;
using ValraLor.Client.Services;
using ValraLor.Client.Services.Tray;
using ValraLor.Client.Utils;
using ValraLor.Client.ViewModels;
using Notification.Wpf;
using Prism.Events;
using Prism.Ioc;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;

namespace ValraLor.Client.Views
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Win32 hit-test codes returned from WM_NCHITTEST; each value tells Windows which border
        /// or corner the cursor is on, so it shows the matching resize cursor and drag behaviour.
        /// </summary>
        private const int WM_NCHITTEST = 0x0084;
        private const int HTLEFT = 10;
        private const int HTRIGHT = 11;
        private const int HTTOP = 12;
        private const int HTTOPLEFT = 13;
        private const int HTTOPRIGHT = 14;
        private const int HTBOTTOM = 15;
        private const int HTBOTTOMLEFT = 16;
        private const int HTBOTTOMRIGHT = 17;
        /// <summary>
        /// Unmanaged entry point for MessageCallBack, assigned in MainWindow_Loaded and IntPtr.Zero
        /// before that.
        /// </summary>
        public static IntPtr callbackPointer;
        /// <summary>
        /// The static field keeps the delegate reachable for the life of the process, so the
        /// garbage collector cannot reclaim it while native code still holds the pointer made from
        /// it.
        /// </summary>
        public static DataManage.CallbackDelegate callbackDelegate = new DataManage.CallbackDelegate(MessageCallBack);

        public MainWindow()
        {
            InitializeComponent();

            this.Loaded += MainWindow_Loaded;
            this.LocationChanged += MainWindow_LocationChanged;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Only an explicit shutdown flag lets the close go through; every other close request
            // is cancelled and the window is hidden, leaving the app running in the tray.
            if (DataManage.AllowAppShutdown)
            {
                base.OnClosing(e);
                return;
            }

            e.Cancel = true;
            ContainerLocator.Container.Resolve<INotificationManager>().Show("最小化到托盘了", NotificationType.None);
            StaticCommand.Hide.Execute();
        }

        /// <summary>
        /// Any button inside the menu panel bubbles its Click up to here, so one handler unchecks
        /// the toggle for every menu item.
        /// </summary>
        private void MenuStackPanel_Click(object sender, RoutedEventArgs e)
        {
            // 检查事件是否来自 `ButtonBase` 类型的控件
            if (e.OriginalSource is ButtonBase)
            {
                // 手动将 `ToggleButton` 设置为未选中状态
                MenuToggleButton.IsChecked = false;
            }
        }

        // 在窗口位置变化时，强制 Popup 刷新位置
        private void MainWindow_LocationChanged(object sender, EventArgs e)
        {
            if (FindName("VipExpiredPopup") is Popup popup && popup.IsOpen)
            {
                // 临时调整再恢复位置，强制刷新
                popup.HorizontalOffset += 1;
                // The +1/−1 pair leaves the offset unchanged, but the two property changes make
                // WPF recompute the popup's placement.
                popup.HorizontalOffset -= 1;
            }
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops it from reaching handlers on ancestor elements. If
            // no view model is current, the click does nothing.
            e.Handled = true;
            MainWindowViewModel.Current?.OpenPlatformStore("member");
        }


        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // With no user, the null nickname concatenates as empty and the title starts with the
            // separator.
            this.Title = DataManage.User?.nickName + " - 8号对战平台";
            // The hook must be added after the window handle exists, which is why this runs in
            // Loaded and not in the constructor.
            var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            source?.AddHook(WindowProc);
            // 将委托转换为 IntPtr
            callbackPointer = Marshal.GetFunctionPointerForDelegate(callbackDelegate);
            ApplyInitialWindowSizePreference();
            // Tray setup failures are only logged, so the view model steps below still run.
            try
            {
                ContainerLocator.Container
                    .Resolve<ITrayService>()
                    .Initialize(this);
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("tray-initialize-failed", ex);
            }

            if (DataContext is MainWindowViewModel viewModel)
            {
                try
                {
                    // Both calls share one try block, so if navigation throws, resource
                    // preparation is skipped.
                    viewModel.EnsureInitialContentNavigation();
                    viewModel.StartRuntimeResourcePreparation();

                }
                catch (Exception ex)
                {
                    ClientDebugLog.WriteError("main-window-loaded-failed", ex);
                }
            }
        }

        /// <summary>
        /// If a size was saved before, it is passed through the OrDefault helpers and applied. It
        /// is written back only when a helper changed either value, for example a stored width the
        /// helper replaces. On first run, the size actually applied is rounded, recorded, marked
        /// initialized and saved.
        /// </summary>
        private void ApplyInitialWindowSizePreference()
        {
            var setting = DataManage.Setting;
            if (setting.platformWindowSizeInitialized)
            {
                int width = StaticCommand.GetPlatformWindowWidthOrDefault(setting.platformWindowWidth);
                int height = StaticCommand.GetPlatformWindowHeightOrDefault(setting.platformWindowHeight);
                bool normalized = width != setting.platformWindowWidth || height != setting.platformWindowHeight;
                setting.platformWindowWidth = width;
                setting.platformWindowHeight = height;
                StaticCommand.ApplyPlatformWindowSize(this, setting.platformWindowWidth, setting.platformWindowHeight);
                if (normalized)
                {
                    SavePlatformWindowSizeSetting(setting);
                }

                return;
            }

            var appliedSize = StaticCommand.ApplyInitialMinimumSizeIfNeeded(this);
            setting.platformWindowWidth = StaticCommand.GetPlatformWindowWidthOrDefault((int)Math.Round(appliedSize.Width));
            setting.platformWindowHeight = StaticCommand.GetPlatformWindowHeightOrDefault((int)Math.Round(appliedSize.Height));
            setting.platformWindowSizeInitialized = true;
            SavePlatformWindowSizeSetting(setting);
        }

        /// <summary>
        /// Updates only the three size columns of the row whose id matches. Any failure is logged
        /// and swallowed, so the in-memory Setting can then differ from the database.
        /// </summary>
        internal static void SavePlatformWindowSizeSetting(Setting setting)
        {
            try
            {
                ContainerLocator.Container.Resolve<IFreeSql>()
                    .Update<Setting>()
                    .Where(x => x.id == setting.id)
                    .Set(x => x.platformWindowSizeInitialized, true)
                    .Set(x => x.platformWindowWidth, setting.platformWindowWidth)
                    .Set(x => x.platformWindowHeight, setting.platformWindowHeight)
                    .ExecuteAffrows();
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("client-window-size-save-failed", ex);
            }
        }
        /// <summary>
        /// Returning IntPtr.Zero without setting handled lets WPF's default processing run. For
        /// WM_NCHITTEST, handled is set only when the cursor is on a resize band.
        /// </summary>
        private static IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_NCHITTEST:
                    IntPtr resizeHit = HitTestResizeBorder(hwnd, lParam);
                    if (resizeHit != IntPtr.Zero)
                    {
                        handled = true;
                        return resizeHit;
                    }
                    break;
                case 9527:
                    ContainerLocator.Container.Resolve<IEventAggregator>().GetEvent<RoomCloseEvent>().Publish();
                    break;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Maximized or unmeasured windows get no resize band. Corners are tested before edges, so
        /// a point in both bands wins the diagonal cursor. Example: an 800×600 window with a local
        /// point of (795, 3) gives isRight (795 ≥ 792) and isTop, so it returns HTTOPRIGHT.
        /// </summary>
        private static IntPtr HitTestResizeBorder(IntPtr hwnd, IntPtr lParam)
        {
            if (HwndSource.FromHwnd(hwnd)?.RootVisual is not Window window ||
                window.WindowState == WindowState.Maximized ||
                window.ActualWidth <= 0 ||
                window.ActualHeight <= 0)
            {
                return IntPtr.Zero;
            }

            var screenPoint = new Point(GetXLParam(lParam), GetYLParam(lParam));
            // Screen pixels are converted to window-local device-independent units, so the 8-unit
            // band scales with DPI.
            var localPoint = window.PointFromScreen(screenPoint);
            var resizeBorderThickness = 8d;
            var isLeft = localPoint.X >= 0 && localPoint.X <= resizeBorderThickness;
            var isRight = localPoint.X <= window.ActualWidth && localPoint.X >= window.ActualWidth - resizeBorderThickness;
            var isTop = localPoint.Y >= 0 && localPoint.Y <= resizeBorderThickness;
            var isBottom = localPoint.Y <= window.ActualHeight && localPoint.Y >= window.ActualHeight - resizeBorderThickness;

            if (isTop && isLeft)
            {
                return new IntPtr(HTTOPLEFT);
            }

            if (isTop && isRight)
            {
                return new IntPtr(HTTOPRIGHT);
            }

            if (isBottom && isLeft)
            {
                return new IntPtr(HTBOTTOMLEFT);
            }

            if (isBottom && isRight)
            {
                return new IntPtr(HTBOTTOMRIGHT);
            }

            if (isLeft)
            {
                return new IntPtr(HTLEFT);
            }

            if (isRight)
            {
                return new IntPtr(HTRIGHT);
            }

            if (isTop)
            {
                return new IntPtr(HTTOP);
            }

            if (isBottom)
            {
                return new IntPtr(HTBOTTOM);
            }

            return IntPtr.Zero;
        }

        private static int GetXLParam(IntPtr lParam)
        {
            // The low 16 bits hold X and the high 16 bits hold Y, each cast to short so that
            // monitors left of or above the primary give negative values. Example: lParam
            // 0xFFF60064 gives X = 100 and Y = −10.
            return unchecked((short)(long)lParam);
        }

        private static int GetYLParam(IntPtr lParam)
        {
            return unchecked((short)((long)lParam >> 16));
        }

        /// <summary>
        /// The buffer is expected to hold a 4-byte character count followed by that many UTF-16
        /// characters. Counts outside 1..4094 are rejected before any text is read. Example: a
        /// count of 10 reads 10 characters starting at offset 4.
        /// </summary>
        public static void MessageCallBack(nint message)
        {
            try
            {
                if (message == IntPtr.Zero)
                {
                    ClientDebugLog.WriteError("client-war3forward-callback-invalid", state: "empty-message");
                    return;
                }

                var length = Marshal.ReadInt32(message);
                if (length <= 0 || length > 4094)
                {
                    ClientDebugLog.WriteError("client-war3forward-callback-invalid", state: "invalid-length");
                    return;
                }

                var feedback = Marshal.PtrToStringUni(IntPtr.Add(message, 4), length);
                if (string.IsNullOrWhiteSpace(feedback))
                {
                    ClientDebugLog.WriteError("client-war3forward-callback-invalid", state: "empty-text");
                    return;
                }

                // These three codes count as normal feedback; every other string is logged with
                // the flag set.
                var normalSuccessFeedback = feedback == "WF_INIT_OK" ||
                    feedback == "WF_VHOST_GROUP_READY" ||
                    feedback == "WF_GAME_SESSION_ENDED";
                ClientDebugLog.WriteWar3ForwardFeedback(feedback, !normalSuccessFeedback);

                if (feedback is "WF_VHOST_GROUP_START_FAILED" or "WF_LOCAL_IPC_VERSION_MISMATCH")
                {
                    var session = DataManage.CurrentGameSession;
                    if (session?.IsValid == true)
                    {
                        // Publishing is moved onto the UI dispatcher, so subscribers run on the UI
                        // thread whatever thread invoked the callback. The session is captured
                        // before the hop.
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                        {
                            ContainerLocator.Container.Resolve<IEventAggregator>()
                                .GetEvent<LocalGameNetworkFailedEvent>()
                                .Publish((session, feedback));
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("client-war3forward-callback-parse-failed", ex);
            }
        }
    }
}
