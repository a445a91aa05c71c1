using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Web;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Serialization;
using Downloader;
using FreeSql;
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Models;
using ValraLor.Client.Services.Overlay;
using ValraLor.ServerCommon;
using Prism.DryIoc;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Wpf.Ui.Controls;
using Application = System.Windows.Application;
using Path = System.IO.Path;

namespace ValraLor.Client.Utils
{
    public static partial class DataManage
    {
        private sealed partial class RoomWindowTrayShowScope
        {
            /// <summary>
            /// Acts only while the room window is still minimized for the game session that is
            /// current; otherwise it returns without touching any window.
            /// </summary>
            internal void ShowRoomWindowFromTray()
            {
                GameSessionRef? session;
                WeakReference<Window>? windowReference;
                IntPtr roomHandle;

                // The saved window reference and handle are read under the lock, but the window
                // itself is touched outside it.
                lock (GameSessionSync)
                {
                    session = currentGameSession;
                    if (session == null || platformWindowsMinimizedForSession != session)
                    {
                        return;
                    }

                    windowReference = minimizedRoomWindow;
                    roomHandle = minimizedRoomWindowHandle;
                }

                Window? room = null;
                // The window counts as alive only if the weak reference still resolves, it is
                // loaded, its current handle equals the one recorded at minimize time, and that
                // native window still exists.
                var roomAlive = windowReference?.TryGetTarget(out room) == true &&
                                room != null &&
                                room.IsLoaded &&
                                new WindowInteropHelper(room).Handle == roomHandle &&
                                GameOverlayNativeMethods.IsWindow(roomHandle);
                if (!roomAlive || room == null)
                {
                    return;
                }

                try
                {
                    // A minimized window is brought back to Normal; any other state, such as
                    // Maximized, is kept as it is.
                    roomWindowShown = SetPlatformWindowState(
                        room,
                        room.WindowState == WindowState.Minimized ? WindowState.Normal : room.WindowState);
                    // Activate only after the state change succeeded and the window actually left
                    // the minimized state.
                    if (roomWindowShown && room.WindowState != WindowState.Minimized)
                    {
                        room.Activate();
                    }
                }
                catch (Exception e)
                {
                    ClientDebugLog.WriteError("client-platform-room-window-tray-show-failed", e);
                }
            }
        }

        private sealed class RoomWindowRestoreScope
        {
            public int retryAttempt;
            public Dispatcher dispatcher = null!;
            public Action retryCallback = null!;

            public RoomWindowRestoreScope()
            {
            }

            /// <summary>
            /// Never restores during app shutdown or while a game session is active.
            /// </summary>
            internal void RestoreRoomWindow()
            {
                if (AllowAppShutdown || HasActiveGameSession)
                {
                    return;
                }

                bool restoreRoom = false;
                bool retryRestore = false;
                lock (GameSessionSync)
                {
                    // Checked again under the lock, since a session may have started after the
                    // unlocked check above.
                    if (currentGameSession != null)
                    {
                        return;
                    }

                    GameSessionRef? suspendedSession = platformWindowsMinimizedForSession;
                    WeakReference<Window>? roomReference = minimizedRoomWindow;
                    IntPtr roomHandle = minimizedRoomWindowHandle;
                    Window? room = null;
                    bool roomAlive = roomReference?.TryGetTarget(out room) == true &&
                                     room != null &&
                                     room.IsLoaded &&
                                     new WindowInteropHelper(room).Handle == roomHandle &&
                                     GameOverlayNativeMethods.IsWindow(roomHandle);
                    if (roomAlive && room != null)
                    {
                        try
                        {
                            // A window that is already visible and not iconic counts as restored
                            // without changing its state.
                            bool roomVisible = GameOverlayNativeMethods.IsWindowVisible(roomHandle) &&
                                               !GameOverlayNativeMethods.IsIconic(roomHandle);
                            restoreRoom = roomVisible || SetPlatformWindowState(
                                room,
                                room.WindowState == WindowState.Minimized ? WindowState.Normal : room.WindowState);
                            if (restoreRoom && !roomVisible)
                            {
                                room.Activate();
                            }
                        }
                        catch (Exception e)
                        {
                            ClientDebugLog.WriteError("client-platform-room-window-restore-failed", e);
                        }
                    }

                    // Retry only when a session had suspended a room window that is still alive
                    // but could not be shown. In every other case the saved window state is
                    // cleared, so later calls do nothing.
                    retryRestore = suspendedSession != null && roomAlive && !restoreRoom;
                    if (!retryRestore)
                    {
                        platformWindowsMinimizedForSession = null;
                        minimizedRoomWindow = null;
                        minimizedRoomWindowHandle = IntPtr.Zero;
                    }
                }

                // Attempts 0 and 1 schedule a retry, so there are at most two retries.
                // ApplicationIdle runs each retry after pending input and render work.
                if (retryRestore && retryAttempt < 2)
                {
                    // The callback is created once per scope and reused for each retry.
                    dispatcher.BeginInvoke(
                        retryCallback ??= RetryRestore,
                        DispatcherPriority.ApplicationIdle);
                }
            }

            internal void RetryRestore()
            {
                RestoreRoomWindowIfIdle(retryAttempt + 1);
            }
        }
    }
}
