/*
 * Tray contract: attach to the main window, show that window, and show a balloon message.
 */
using System;
using System.Windows;
using Notification.Wpf;

namespace ValraLor.Client.Services.Tray;

public interface ITrayService : IDisposable
{
    void Initialize(Window mainWindow);

    void ShowMainWindow();

    void ShowBalloon(string title, string message, NotificationType type);
}
