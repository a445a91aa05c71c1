/*
 * Shows notifications by building a styled WPF card for an in-app notification area, and falls
 * back to a tray balloon when the area does not accept it. Every Show overload and
 * ShowCancellation packs its arguments into a NotificationContent and ends in the first overload.
 * CreateCard turns that content into a bordered panel with optional title, message and buttons.
 * The accent colour and default title come from the notification type. The tray service given to
 * the constructor is the only state.
 */
using System;
using Notification.Wpf;
using ValraLor.Client.Services.Tray;

namespace ValraLor.Client.Services.Notifications;

internal sealed class PlatformNotificationService : IPlatformNotificationService, INotificationManager
{
    private readonly ITrayService _trayService;

    public PlatformNotificationService(ITrayService trayService)
    {
        _trayService = trayService;
    }

    public void Show(NotificationContent content, string areaName = "", TimeSpan? expirationTime = null,
        Action? onClick = null, Action? onClose = null, bool closeOnClick = true)
    {
        var card = CreateCard(content);
        // The card is built before this attempt. When TryEnqueue returns false the card is dropped
        // and nothing of it reaches the fallback.
        if (ValraLor.Client.Controls.NotificationArea.TryEnqueue(
                areaName, card, expirationTime, onClick, onClose, closeOnClick))
        {
            return;
        }

        // The balloon gets only the title, message and type. Buttons, callbacks and expiration are
        // lost. NormalizeTitle still gives untitled content a caption for its type.
        _trayService.ShowBalloon(NormalizeTitle(content), content.Message, content.Type);
    }

    public void Show(object content, string areaName = "", TimeSpan? expirationTime = null,
        Action? onClick = null, Action? onClose = null, bool closeOnClick = true, bool showXbtn = true)
    {
        // Content that is already a NotificationContent passes through unchanged, so its own
        // settings such as buttons, background and trimming are kept.
        if (content is NotificationContent notificationContent)
        {
            Show(notificationContent, areaName, expirationTime, onClick, onClose, closeOnClick);
            return;
        }

        // A null object becomes an empty message, and any other object is shown through ToString
        // as an Information notice. With no title set, the card then shows only the type's default
        // caption.
        Show(new NotificationContent
        {
            Message = content?.ToString() ?? string.Empty,
            Type = NotificationType.Information,
            CloseOnClick = closeOnClick
        }, areaName, expirationTime, onClick, onClose, closeOnClick);
    }

    /// <summary>
    /// Every argument is copied onto the content. closeOnClick is set both on the content and as
    /// the argument passed to the main overload.
    /// </summary>
    public void Show(string title, string message, NotificationType type, string areaName = "",
        TimeSpan? expirationTime = null, Action? onClick = null, Action? onClose = null, Action? leftButton = null,
        string leftButtonText = "", Action? rightButton = null, string rightButtonText = "",
        NotificationTextTrimType trim = NotificationTextTrimType.AttachIfMoreRows, uint rowsCountWhenTrim = 2,
        bool closeOnClick = true, TextContentSettings? titleSettings = null, TextContentSettings? messageSettings = null,
        bool showXbtn = true, object? icon = null)
    {
        Show(new NotificationContent
        {
            Title = title,
            Message = message,
            Type = type,
            LeftButtonAction = leftButton,
            LeftButtonContent = leftButtonText,
            RightButtonAction = rightButton,
            RightButtonContent = rightButtonText,
            TrimType = trim,
            RowsCount = rowsCountWhenTrim,
            CloseOnClick = closeOnClick,
            TitleTextSettings = titleSettings,
            MessageTextSettings = messageSettings,
            Icon = icon
        }, areaName, expirationTime, onClick, onClose, closeOnClick);
    }

    public void Show(string message, NotificationType type, string areaName = "", TimeSpan? expirationTime = null,
        NotificationTextTrimType trim = NotificationTextTrimType.AttachIfMoreRows, uint rowsCountWhenTrim = 2,
        bool closeOnClick = true, TextContentSettings? messageSettings = null, bool showXbtn = true, object? icon = null)
    {
        // The named closeOnClick argument is needed here: passed by position it would land on
        // onClick. This overload has no click or close callbacks.
        Show(new NotificationContent
        {
            Message = message,
            Type = type,
            TrimType = trim,
            RowsCount = rowsCountWhenTrim,
            CloseOnClick = closeOnClick,
            MessageTextSettings = messageSettings,
            Icon = icon
        }, areaName, expirationTime, closeOnClick: closeOnClick);
    }

    public void Show(Exception e, string areaName = "", TimeSpan? expirationTime = null,
        uint rowsCountWhenTrim = 2, TextContentSettings? messageSettings = null, bool showXbtn = true)
    {
        // Only e.Message is shown, as an Error that always closes on click. A null exception fails
        // here when Message is read.
        Show(e.Message, NotificationType.Error, areaName, expirationTime,
            NotificationTextTrimType.AttachIfMoreRows, rowsCountWhenTrim, true, messageSettings, true);
    }

    public void ShowCancellation(NotificationType type, string areaName = "",
        TextContentSettings? messageSettings = null, bool showXbtn = true)
    {
        // Shows a fixed Chinese message that expires after 3 seconds.
        Show("操作已取消", type, areaName, TimeSpan.FromSeconds(3), messageSettings: messageSettings, showXbtn: true);
    }

    private static System.Windows.Controls.Border CreateCard(NotificationContent content)
    {
        // The accent is used only for the border. Its RGB values are reused with alpha 120 of 255,
        // so the border is about half transparent.
        var accent = GetAccentBrush(content.Type);
        // Background is taken from the content when set. Otherwise it is a dark fill with alpha
        // 244, nearly opaque.
        var card = new System.Windows.Controls.Border
        {
            Width = 320,
            MaxWidth = 360,
            Margin = new System.Windows.Thickness(8),
            Padding = new System.Windows.Thickness(14, 12, 14, 12),
            CornerRadius = new System.Windows.CornerRadius(8),
            BorderThickness = new System.Windows.Thickness(1.5),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(
                120, accent.Color.R, accent.Color.G, accent.Color.B)),
            Background = content.Background ?? new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(244, 10, 18, 31)),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black,
                BlurRadius = 18,
                ShadowDepth = 4,
                Opacity = 0.38
            }
        };

        var panel = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Vertical
        };

        // NormalizeTitle gives the four known types a default caption, so the title block is
        // skipped only for other types without a title.
        var title = NormalizeTitle(content);
        if (!string.IsNullOrWhiteSpace(title))
        {
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = title,
                Foreground = content.TitleTextSettings?.Foreground ?? System.Windows.Media.Brushes.White,
                FontSize = content.TitleTextSettings?.FontSize ?? 14,
                FontWeight = System.Windows.FontWeights.SemiBold,
                TextWrapping = System.Windows.TextWrapping.Wrap
            });
        }

        if (!string.IsNullOrWhiteSpace(content.Message))
        {
            // The top margin of 6 applies only when a title sits above. With the Trim type, height
            // is capped at 20 per row with at least one row: the default 2 rows gives 40, and 0
            // rows gives 20. Other trim types get no cap and no ellipsis.
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = content.Message,
                Margin = new System.Windows.Thickness(0, string.IsNullOrWhiteSpace(title) ? 0 : 6, 0, 0),
                Foreground = content.MessageTextSettings?.Foreground ?? new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(214, 226, 239)),
                FontSize = content.MessageTextSettings?.FontSize ?? 13,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                TextTrimming = content.TrimType == NotificationTextTrimType.Trim
                    ? System.Windows.TextTrimming.CharacterEllipsis
                    : System.Windows.TextTrimming.None,
                MaxHeight = content.TrimType == NotificationTextTrimType.Trim
                    ? Math.Max(1, content.RowsCount) * 20
                    : double.PositiveInfinity
            });
        }

        // The result is null when neither action is set, so no empty button row is added.
        var buttons = CreateButtons(content);
        if (buttons is not null)
        {
            panel.Children.Add(buttons);
        }

        card.Child = panel;
        return card;
    }

    private static System.Windows.Controls.StackPanel? CreateButtons(NotificationContent content)
    {
        // A button's text without its action never produces a button, because AddButton also skips
        // null actions.
        if (content.LeftButtonAction is null && content.RightButtonAction is null)
        {
            return null;
        }

        var panel = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new System.Windows.Thickness(0, 10, 0, 0)
        };

        // The left button is added first. Each button has an 8 px left margin, so they sit spaced
        // apart at the right edge.
        AddButton(panel, content.LeftButtonContent, content.LeftButtonAction);
        AddButton(panel, content.RightButtonContent, content.RightButtonAction);
        return panel;
    }

    private static void AddButton(System.Windows.Controls.Panel panel, string? text, Action? action)
    {
        if (action is null)
        {
            return;
        }

        // Blank or missing text falls back to a fixed Chinese label, so a button always has a
        // caption.
        var button = new System.Windows.Controls.Button
        {
            Content = string.IsNullOrWhiteSpace(text) ? "确定" : text,
            Height = 28,
            MinWidth = 68,
            Margin = new System.Windows.Thickness(8, 0, 0, 0),
            Padding = new System.Windows.Thickness(10, 0, 10, 0),
        };
        // The handler only invokes the given action. Closing the card is not handled here.
        button.Click += (_, _) => action();
        panel.Children.Add(button);
    }

    /// <summary>
    /// A title of only whitespace counts as missing and is replaced by a fixed Chinese caption for
    /// the type. Types outside the four listed get an empty string, which hides the title in
    /// CreateCard.
    /// </summary>
    private static string NormalizeTitle(NotificationContent content)
    {
        if (!string.IsNullOrWhiteSpace(content.Title))
        {
            return content.Title;
        }

        return content.Type switch
        {
            NotificationType.Success => "成功",
            NotificationType.Warning => "提醒",
            NotificationType.Error => "错误",
            NotificationType.Information => "通知",
            _ => string.Empty
        };
    }

    /// <summary>
    /// A new brush is made on each call. Types outside the four listed get a muted blue-grey.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush GetAccentBrush(NotificationType type)
    {
        return type switch
        {
            NotificationType.Success => new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(126, 211, 33)),
            NotificationType.Warning => new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(255, 179, 71)),
            NotificationType.Error => new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(255, 92, 92)),
            NotificationType.Information => new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0, 162, 255)),
            _ => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(78, 98, 122))
        };
    }
}
