using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows;
using System.Windows.Forms;
using ValraLor.Client.Utils;
using ValraLor.Client.ViewModels;
using Notification.Wpf;
using DataManage = ValraLor.Client.Utils.DataManage;
using Window = System.Windows.Window;

namespace ValraLor.Client.Services.Tray;

/// <summary>
/// Owns the tray icon and its Icon; Dispose releases both.
/// </summary>
internal sealed class TrayService : ITrayService
{
    private const string TrayIconResourceName = "ValraLor.Client.Ui.64.ico";
    private NotifyIcon? notifyIcon;
    private Icon? trayIcon;
    private Window? mainWindow;

    /// <inheritdoc />
    public void Initialize(Window mainWindow)
    {
        this.mainWindow = mainWindow;
        // A repeat Initialize only updates the window reference; the tray icon is created once.
        if (notifyIcon is not null)
        {
            return;
        }

        trayIcon = LoadIcon();
        // A null user gives just " - 8号对战平台", since concatenating null yields an empty string.
        var tooltip = DataManage.User?.nickName + " - 8号对战平台";
        notifyIcon = new NotifyIcon
        {
            Text = tooltip[..Math.Min(63, tooltip.Length)],
            Icon = trayIcon,
            ContextMenuStrip = BuildContextMenu(),
            Visible = true
        };
        notifyIcon.MouseClick += (_, eventArgs) =>
        {
            if (eventArgs.Button == MouseButtons.Left)
            {
                ShowPlatformWindows();
            }
        };
        // Rebuilt on every hover so the room id follows the current session.
        notifyIcon.MouseMove += (_, _) =>
        {
            var room = DataManage.CurrentGameSession is not null
                ? $" - 房间 {DataManage.CurrentGameSession.RoomId}"
                : string.Empty;
            var currentTooltip = DataManage.User?.nickName + " - 8号对战平台" + room;
            notifyIcon.Text = currentTooltip[..Math.Min(63, currentTooltip.Length)];
        };
    }

    /// <inheritdoc />
    public void ShowMainWindow()
        => DataManage.ShowMainPlatformWindow(mainWindow ?? System.Windows.Application.Current.MainWindow);

    /// <inheritdoc />
    public void ShowBalloon(string title, string message, NotificationType type)
        => notifyIcon?.ShowBalloonTip(3000, title, message, ToToolTipIcon(type));

    /// <inheritdoc />
    public void Dispose()
    {
        if (notifyIcon is not null)
        {
            // Hide before disposing so the entry leaves the tray.
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
            notifyIcon = null;
        }

        trayIcon?.Dispose();
        trayIcon = null;
    }

    /// <summary>
    /// Tries the embedded resource, then the executable's icon, then a clone of the system icon.
    /// The clone matters because Dispose frees trayIcon and must not free the shared system icon.
    /// </summary>
    private static Icon LoadIcon()
    {
        var embedded = TryLoadEmbeddedIcon();
        if (embedded is not null)
        {
            return embedded;
        }

        var executableIcon = TryLoadApplicationIcon();
        return executableIcon ?? (Icon)SystemIcons.Application.Clone();
    }

    private static Icon? TryLoadEmbeddedIcon()
    {
        try
        {
            using var stream = typeof(TrayService).Assembly.GetManifestResourceStream(TrayIconResourceName);
            if (stream is null)
            {
                return null;
            }

            // The source is disposed along with the stream; the returned clone is what the tray
            // keeps.
            using var source = new Icon(stream);
            return (Icon)source.Clone();
        }
        catch
        {
            // Any failure returns null so the next fallback is tried.
            return null;
        }
    }

    private static Icon? TryLoadApplicationIcon()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(Environment.ProcessPath))
            {
                return Icon.ExtractAssociatedIcon(Environment.ProcessPath);
            }
        }
        catch
        {
        }

        return null;
    }

    private ContextMenuStrip BuildContextMenu()
    {
        var menu = new ContextMenuStrip
        {
            AutoSize = true,
            BackColor = TrayMenuRenderer.MenuBackColor,
            ForeColor = TrayMenuRenderer.TextColor,
            Font = new Font("Microsoft YaHei UI", 9),
            Padding = Padding.Empty,
            Margin = Padding.Empty,
            ShowCheckMargin = false,
            ShowImageMargin = false,
            Renderer = new TrayMenuRenderer()
        };
        menu.Items.Add(CreateMenuItem("打开8号对战平台", ShowPlatformWindows));
        menu.Items.Add(CreateMenuItem("最小尺寸", ApplyMinimumMainWindowSize));
        menu.Items.Add(CreateMenuItem("设置", OpenSettings));
        menu.Items.Add(CreateSeparator());
        menu.Items.Add(CreateMenuItem("切换账号", () => ExecuteMainCommand("SwitchAccount")));
        // Shutdown goes through the WPF dispatcher because the click arrives from the Windows
        // Forms menu.
        menu.Items.Add(CreateMenuItem("退出", () => System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Application.Current.Shutdown)));
        return menu;
    }

    private void ShowPlatformWindows()
    {
        ShowMainWindow();
        DataManage.TryShowRoomWindowForActiveGame();
    }

    private void ApplyMinimumMainWindowSize()
    {
        ShowMainWindow();
        StaticCommand.MinimumSize.Execute();
    }

    private void OpenSettings()
    {
        ShowMainWindow();
        ExecuteMainCommand("Set");
    }

    private static void ExecuteMainCommand(string command)
    {
        // The command is silently skipped when there is no main view model or it refuses the
        // command.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var viewModel = MainWindowViewModel.Current;
            if (viewModel?.Command.CanExecute(command) == true)
            {
                viewModel.Command.Execute(command);
            }
        });
    }

    private static ToolStripMenuItem CreateMenuItem(string text, Action action)
    {
        var item = new ToolStripMenuItem(text)
        {
            AutoSize = true,
            Padding = new Padding(14, 7, 14, 7)
        };
        item.Click += (_, _) => action();
        return item;
    }

    private static ToolStripSeparator CreateSeparator()
    {
        return new ToolStripSeparator
        {
            AutoSize = true,
            Height = 9,
            Margin = Padding.Empty
        };
    }

    /// <summary>
    /// Success has no balloon icon of its own, so it shares Info.
    /// </summary>
    private static ToolTipIcon ToToolTipIcon(NotificationType type)
    {
        return type switch
        {
            NotificationType.Error => ToolTipIcon.Error,
            NotificationType.Warning => ToolTipIcon.Warning,
            NotificationType.Information or NotificationType.Success => ToolTipIcon.Info,
            _ => ToolTipIcon.None
        };
    }

    /// <summary>
    /// Draws the dark gradient menu. The fills and separators span the whole strip width so the
    /// highlight covers the full row.
    /// </summary>
    private sealed class TrayMenuRenderer : ToolStripProfessionalRenderer
    {
        public static readonly Color MenuBackColor = Color.FromArgb(19, 29, 46);
        private static readonly Color MenuBackColor2 = Color.FromArgb(11, 20, 34);
        public static readonly Color HoverBackColor = Color.FromArgb(45, 105, 148);
        public static readonly Color TextColor = Color.FromArgb(220, 230, 240);
        private static readonly Color SeparatorColor = Color.FromArgb(45, 61, 78);

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using var brush = new LinearGradientBrush(e.AffectedBounds, MenuBackColor, MenuBackColor2,
                LinearGradientMode.Vertical);
            e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Only selected, enabled items get the hover fill; the others show the strip gradient.
            if (!e.Item.Selected || !e.Item.Enabled)
            {
                return;
            }

            using var brush = new SolidBrush(HoverBackColor);
            e.Graphics.FillRectangle(brush, 0, 0, e.ToolStrip?.Width ?? e.Item.Width, e.Item.Height);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Insets text 14 px on each side, matching the item padding. Max keeps the width at
            // zero when the strip is narrower than 28 px.
            var bounds = new Rectangle(14, 0, Math.Max(0, (e.ToolStrip?.Width ?? e.Item.Width) - 28), e.Item.Height);
            TextRenderer.DrawText(e.Graphics, e.Text, e.TextFont, bounds, TextColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            using var pen = new Pen(SeparatorColor);
            var y = e.Item.Height / 2;
            e.Graphics.DrawLine(pen, 0, y, e.ToolStrip?.Width ?? e.Item.Width, y);
        }

        /// <summary>
        /// Left empty so no border is drawn.
        /// </summary>
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
        }
    }
}
