/*
 * One-method contract that shows a NotificationContent, with optional area, expiry, click and
 * close callbacks.
 */
using System;
using Notification.Wpf;

namespace ValraLor.Client.Services.Notifications;

public interface IPlatformNotificationService
{
    void Show(NotificationContent content, string areaName = "", TimeSpan? expirationTime = null, Action onClick = null, Action onClose = null, bool closeOnClick = true);
}
