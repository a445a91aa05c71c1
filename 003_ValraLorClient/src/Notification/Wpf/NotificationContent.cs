// Stand-in for the Notification.Wpf package: the content and text settings of a notification card.
using System;
using System.Windows.Media;

namespace Notification.Wpf;

public class NotificationContent
{
    public string Title { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public NotificationType Type { get; set; }

    public NotificationTextTrimType TrimType { get; set; } = NotificationTextTrimType.AttachIfMoreRows;

    public uint RowsCount { get; set; } = 2;

    public bool CloseOnClick { get; set; } = true;

    public Action? LeftButtonAction { get; set; }

    public string? LeftButtonContent { get; set; }

    public Action? RightButtonAction { get; set; }

    public string? RightButtonContent { get; set; }

    public TextContentSettings? TitleTextSettings { get; set; }

    public TextContentSettings? MessageTextSettings { get; set; }

    public object? Icon { get; set; }

    public Brush? Background { get; set; }
}

public class TextContentSettings
{
    public double FontSize { get; set; } = 14;

    public Brush? Foreground { get; set; }
}
