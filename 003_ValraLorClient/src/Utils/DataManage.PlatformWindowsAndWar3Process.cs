using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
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
using Application = System.Windows.Application;
using Path = System.IO.Path;

namespace ValraLor.Client.Utils
{
    public static partial class DataManage
    {
        private sealed partial class RoomWindowTrayShowScope
        {
            public bool roomWindowShown;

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

        private static GameSessionRef? platformWindowsMinimizedForSession;
        private static WeakReference<Window>? minimizedRoomWindow;
        private static IntPtr minimizedRoomWindowHandle;
        private static volatile bool platformHiddenToTray;

        public static bool IsPlatformHiddenToTray => platformHiddenToTray;

        public static void ShowMainPlatformWindow(Window window)
        {
            if (window == null)
            {
                return;
            }

            platformHiddenToTray = false;
            window.Dispatcher.Invoke(() =>
            {
                if (!window.IsVisible)
                {
                    window.Show();
                }
                if (window.WindowState == WindowState.Minimized)
                {
                    window.WindowState = WindowState.Normal;
                }
                window.Activate();
            });
        }

        public static void HideMainPlatformWindowToTray()
        {
            var mainWindow = Application.Current?.MainWindow;
            if (mainWindow == null)
            {
                return;
            }

            platformHiddenToTray = true;
            mainWindow.Hide();
        }

        /// <summary>
        /// Brings back the room window that was minimized for the running game, if any.
        /// </summary>
        public static void TryShowRoomWindowForActiveGame()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || !HasActiveGameSession)
            {
                return;
            }

            dispatcher.Invoke(new RoomWindowTrayShowScope().ShowRoomWindowFromTray);
        }

        /// <summary>
        /// Minimizes the main window and the room window whose view model is roomDataContext, and
        /// remembers the room window so it can be restored when the game ends. False when the
        /// session is no longer current or a window stayed open.
        /// </summary>
        public static bool MinimizePlatformWindowsForGame(GameSessionRef session, object roomDataContext)
        {
            var application = Application.Current;
            if (application == null || !IsCurrentGameSession(session))
            {
                return false;
            }
            if (!application.Dispatcher.CheckAccess())
            {
                return application.Dispatcher.Invoke(() => MinimizePlatformWindowsForGame(session, roomDataContext));
            }

            var room = application.Windows.OfType<Window>().FirstOrDefault(window =>
                window != application.MainWindow &&
                (ReferenceEquals(window.DataContext, roomDataContext) ||
                 ReferenceEquals((window.Content as FrameworkElement)?.DataContext, roomDataContext)));
            var minimized = true;
            if (application.MainWindow is { IsVisible: true } mainWindow)
            {
                minimized &= SetPlatformWindowState(mainWindow, WindowState.Minimized);
            }
            if (room != null)
            {
                minimized &= SetPlatformWindowState(room, WindowState.Minimized);
            }

            lock (GameSessionSync)
            {
                if (currentGameSession != session)
                {
                    return false;
                }

                platformWindowsMinimizedForSession = session;
                minimizedRoomWindow = room == null ? null : new WeakReference<Window>(room);
                minimizedRoomWindowHandle = room == null ? IntPtr.Zero : new WindowInteropHelper(room).Handle;
            }
            return minimized;
        }

        private static bool SetPlatformWindowState(Window window, WindowState state)
        {
            if (state != WindowState.Minimized && !window.IsVisible)
            {
                window.Show();
            }
            window.WindowState = state;
            return window.WindowState == state;
        }

        /// <summary>
        /// Restores the room window minimized for a game once no game is running; retried twice at
        /// idle priority when the window could not be shown.
        /// </summary>
        public static void RestoreRoomWindowIfIdle(int retryAttempt = 0)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted)
            {
                return;
            }

            var scope = new RoomWindowRestoreScope { retryAttempt = retryAttempt, dispatcher = dispatcher };
            if (dispatcher.CheckAccess())
            {
                scope.RestoreRoomWindow();
            }
            else
            {
                dispatcher.BeginInvoke(new Action(scope.RestoreRoomWindow));
            }
        }

        private const string War3ProcessName = "war3";
        private const int JobObjectExtendedLimitInformationClass = 9;
        private const uint JobObjectLimitKillOnJobClose = 0x2000;
        private static GameSessionRef? hookedGameSession;
        private static IntPtr war3JobHandle;
        private static GameSessionRef? war3JobSession;

        [StructLayout(LayoutKind.Sequential)]
        private struct JobObjectBasicLimitInformation
        {
            public long PerProcessUserTimeLimit;
            public long PerJobUserTimeLimit;
            public uint LimitFlags;
            public UIntPtr MinimumWorkingSetSize;
            public UIntPtr MaximumWorkingSetSize;
            public uint ActiveProcessLimit;
            public UIntPtr Affinity;
            public uint PriorityClass;
            public uint SchedulingClass;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct JobObjectExtendedLimitInformation
        {
            public JobObjectBasicLimitInformation BasicLimitInformation;
            public ulong ReadOperationCount;
            public ulong WriteOperationCount;
            public ulong OtherOperationCount;
            public ulong ReadTransferCount;
            public ulong WriteTransferCount;
            public ulong OtherTransferCount;
            public UIntPtr ProcessMemoryLimit;
            public UIntPtr JobMemoryLimit;
            public UIntPtr PeakProcessMemoryUsed;
            public UIntPtr PeakJobMemoryUsed;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateJobObject(IntPtr jobAttributes, string? name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetInformationJobObject(IntPtr job, int infoClass,
            ref JobObjectExtendedLimitInformation info, int length);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsProcessInJob(IntPtr process, IntPtr job, out bool result);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// War3Forward.dll relays the game's LAN traffic to the connect server; 0 means started.
        /// </summary>
        [DllImport("War3Forward.dll", EntryPoint = "StartForward", CharSet = CharSet.Unicode)]
        private static extern int War3ForwardStart(string serverIp, int serverPort, IntPtr callback, string launchToken);

        [DllImport("War3Forward.dll", EntryPoint = "StopForward")]
        private static extern void War3ForwardStop();

        /// <summary>
        /// The failure text is one of the codes the room maps to a message: NativeLibraryMissing,
        /// NativeEntryPointMissing, NativeArchitectureMismatch, SessionNoLongerCurrent,
        /// SessionChangedDuringInitialization, or NativeStartFailed with the native result.
        /// </summary>
        public static bool StartHookNetwork(GameSessionRef session, string serverIp, int serverPort, IntPtr callback,
            string launchToken, out string failure)
        {
            failure = string.Empty;
            if (!IsCurrentGameSession(session))
            {
                failure = "SessionNoLongerCurrent";
                return false;
            }

            try
            {
                var result = War3ForwardStart(serverIp, serverPort, callback, launchToken);
                if (result != 0)
                {
                    failure = $"NativeStartFailed={result}";
                    return false;
                }
            }
            catch (DllNotFoundException)
            {
                failure = "NativeLibraryMissing";
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                failure = "NativeEntryPointMissing";
                return false;
            }
            catch (BadImageFormatException)
            {
                failure = "NativeArchitectureMismatch";
                return false;
            }

            lock (GameSessionSync)
            {
                if (currentGameSession == session)
                {
                    hookedGameSession = session;
                    return true;
                }
            }

            StopNativeHook();
            failure = "SessionChangedDuringInitialization";
            return false;
        }

        /// <summary>
        /// Stops the relay only when it was started for this session.
        /// </summary>
        public static void StopHookNetwork(GameSessionRef session)
        {
            lock (GameSessionSync)
            {
                if (hookedGameSession == null || hookedGameSession != session)
                {
                    return;
                }

                hookedGameSession = null;
            }

            StopNativeHook();
        }

        private static void StopNativeHook()
        {
            try
            {
                War3ForwardStop();
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                ClientDebugLog.WriteError("client-war3forward-stop-failed", ex);
            }
        }

        /// <summary>
        /// Puts the game in a job object that kills every process in it when closed. If that
        /// fails, the process is still tracked by its id.
        /// </summary>
        private static void TrackWar3ProcessInJob(GameSessionRef session, int processId)
        {
            if (processId <= 1)
            {
                return;
            }

            try
            {
                using var process = Process.GetProcessById(processId);
                var job = CreateJobObject(IntPtr.Zero, null);
                var info = new JobObjectExtendedLimitInformation();
                info.BasicLimitInformation.LimitFlags = JobObjectLimitKillOnJobClose;
                if (job == IntPtr.Zero
                    || !SetInformationJobObject(job, JobObjectExtendedLimitInformationClass, ref info, Marshal.SizeOf(info))
                    || !AssignProcessToJobObject(job, process.Handle))
                {
                    var error = Marshal.GetLastWin32Error();
                    var querySucceeded = IsProcessInJob(process.Handle, IntPtr.Zero, out var inAnyJob);
                    var queryError = querySucceeded ? 0 : Marshal.GetLastWin32Error();
                    if (job != IntPtr.Zero)
                    {
                        CloseHandle(job);
                    }
                    ClientDebugLog.WriteWar3JobAssignmentIssue("client-war3-job-assign-failed", processId,
                        job == IntPtr.Zero ? "create-failed" : "assign-failed", error, querySucceeded, queryError,
                        inAnyJob, Environment.OSVersion.Version >= new Version(6, 2), isError: true);
                    return;
                }

                IntPtr previousJob;
                lock (GameSessionSync)
                {
                    previousJob = war3JobHandle;
                    war3JobHandle = job;
                    war3JobSession = session;
                }
                if (previousJob != IntPtr.Zero)
                {
                    CloseHandle(previousJob);
                }
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
            {
                ClientDebugLog.WriteError("client-war3-job-track-failed", ex);
            }
        }

        public static void CloseWar3JobObject()
        {
            IntPtr job;
            lock (GameSessionSync)
            {
                job = war3JobHandle;
                war3JobHandle = IntPtr.Zero;
                war3JobSession = null;
            }
            if (job != IntPtr.Zero)
            {
                CloseHandle(job);
            }
        }

        /// <summary>
        /// Closes the job of this session, ending any helper process the game left. False when no
        /// job belongs to the session.
        /// </summary>
        public static bool TryCloseWar3JobObject(GameSessionRef session)
        {
            lock (GameSessionSync)
            {
                if (war3JobHandle == IntPtr.Zero || war3JobSession == null || war3JobSession != session)
                {
                    return false;
                }
            }

            CloseWar3JobObject();
            return true;
        }

        /// <summary>
        /// caller and line name the call site in the log when recordDiagnostic is set.
        /// </summary>
        public static void KillTrackedWar3Process(int processId, string reason = "unspecified", bool recordDiagnostic = true,
            [CallerMemberName] string caller = "", [CallerLineNumber] int line = 0)
        {
            if (processId <= 1)
            {
                return;
            }

            try
            {
                using var process = Process.GetProcessById(processId);
                // A reused id that now belongs to another program is left alone.
                if (!process.ProcessName.Equals(War3ProcessName, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                process.Kill(entireProcessTree: true);
                if (recordDiagnostic)
                {
                    var session = CurrentGameSession;
                    ClientDebugLog.WriteGameProcessEvent("client-war3-process-killed", session?.SessionId ?? Guid.Empty,
                        session?.RoomId ?? 0, 0, User?.uid ?? 0, processId, reason, "killed", $"caller={caller}:{line}");
                }
            }
            catch (ArgumentException)
            {
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
            {
                ClientDebugLog.WriteError("client-war3-process-kill-failed", ex, $"{caller}:{line}");
            }
        }

        public static bool IsWar3ProcessRunning(int processId)
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                return !process.HasExited && process.ProcessName.Equals(War3ProcessName, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
            {
                return false;
            }
        }

        public static bool IsPlatformWar3Running()
        {
            var processes = Process.GetProcessesByName(War3ProcessName);
            try
            {
                return processes.Any(IsPlatformWar3Process);
            }
            finally
            {
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Kills every War3 started by the platform, except the game of exceptSession.
        /// </summary>
        public static void KillPlatformWar3Processes(GameSessionRef? exceptSession = null)
        {
            var keepProcessId = exceptSession != null ? GetCurrentGameProcessId(exceptSession) : 0;
            foreach (var process in Process.GetProcessesByName(War3ProcessName))
            {
                using (process)
                {
                    if (process.Id == keepProcessId || !IsPlatformWar3Process(process))
                    {
                        continue;
                    }

                    try
                    {
                        process.Kill(entireProcessTree: true);
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
                    {
                        ClientDebugLog.WriteError("client-platform-war3-kill-failed", ex);
                    }
                }
            }
        }

        /// <summary>
        /// A War3 is the platform's when it is the tracked game, sits in the platform's job, or
        /// runs from the configured game folder.
        /// </summary>
        private static bool IsPlatformWar3Process(Process process)
        {
            IntPtr job;
            lock (GameSessionSync)
            {
                if (currentGameSession != null && process.Id == currentGameProcessId)
                {
                    return true;
                }
                job = war3JobHandle;
            }

            try
            {
                if (process.HasExited)
                {
                    return false;
                }
                if (job != IntPtr.Zero && IsProcessInJob(process.Handle, job, out var inJob) && inJob)
                {
                    return true;
                }

                var gameDirectory = Setting?.path127;
                var executable = process.MainModule?.FileName;
                return !string.IsNullOrWhiteSpace(gameDirectory) && executable != null &&
                       string.Equals(Path.GetFullPath(Path.GetDirectoryName(executable) ?? string.Empty).TrimEnd('\\'),
                           Path.GetFullPath(gameDirectory).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException or ArgumentException)
            {
                return false;
            }
        }
    }
}
