/*
 * Declares a notification manager contract with overloads for arbitrary content, titled messages
 * with optional buttons, single messages, exceptions and cancellation notices, plus the enums for
 * trimming and severity.
 */
using System;

namespace Notification.Wpf;

public interface INotificationManager
{
    /// <summary>
    /// With one string argument, as in Show("Saved"), only this overload fits, because the string
    /// overloads need a NotificationType; Show("Saved", NotificationType.Success) binds to the
    /// message-only overload instead.
    /// </summary>
    void Show(object content, string areaName = "", TimeSpan? expirationTime = null, Action onClick = null, Action onClose = null, bool closeOnClick = true, bool showXbtn = true);

    void Show(string title, string message, NotificationType type, string areaName = "", TimeSpan? expirationTime = null, Action onClick = null, Action onClose = null, Action leftButton = null, string leftButtonText = "", Action rightButton = null, string rightButtonText = "", NotificationTextTrimType trim = NotificationTextTrimType.AttachIfMoreRows, uint rowsCountWhenTrim = 2, bool closeOnClick = true, TextContentSettings titleSettings = null, TextContentSettings messageSettings = null, bool showXbtn = true, object icon = null);

    void Show(string message, NotificationType type, string areaName = "", TimeSpan? expirationTime = null, NotificationTextTrimType trim = NotificationTextTrimType.AttachIfMoreRows, uint rowsCountWhenTrim = 2, bool closeOnClick = true, TextContentSettings messageSettings = null, bool showXbtn = true, object icon = null);

    void Show(Exception e, string areaName = "", TimeSpan? expirationTime = null, uint rowsCountWhenTrim = 2, TextContentSettings messageSettings = null, bool showXbtn = true);

    void ShowCancellation(NotificationType type, string areaName = "", TextContentSettings messageSettings = null, bool showXbtn = true);
}

/// <summary>
/// AttachIfMoreRows is the default trim in every Show overload that takes a trim parameter, paired
/// with rowsCountWhenTrim 2.
/// </summary>
public enum NotificationTextTrimType
{
    AttachIfMoreRows,
    Trim,
}

public enum NotificationType
{
    None,
    Information,
    Success,
    Warning,
    Error,
}
