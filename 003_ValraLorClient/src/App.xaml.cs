/*
 * Bootstraps the WPF/Prism client. OnStartup passes its arguments to PlatformInstance and either
 * shuts down or continues. It then pins the working directory to the program folder, wires
 * activation requests and hands off to the updater when an update transaction is pending. After
 * that it installs global exception logging, promotes a bundled updater and lets Prism run
 * RegisterTypes and CreateShell. RegisterTypes fills the container with the SQLite FreeSql
 * instance, singleton services and named views and dialogs. CreateShell requires administrator
 * rights and keeps the container for OnExit, which tears everything down in a fixed order and then
 * kills its own process.
 */
using FreeSql;
using Microsoft.AspNetCore.SignalR.Client;
using ValraLor.Client.Services.Games;
using ValraLor.Client.Services.GameplayHud;
using ValraLor.Client.Services.Notifications;
using ValraLor.Client.Services.Overlay;
using ValraLor.Client.Services.Platform;
using ValraLor.Client.Services.Tray;
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Utils;
using ValraLor.Client.ViewModels;
using ValraLor.Client.Views;
using Prism.Ioc;
using Prism.DryIoc;
using Notification.Wpf;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using static ValraLor.Client.Utils.DataManage;

namespace ValraLor.Client
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : PrismApplication
    {
        /// <summary>
        /// Named mutex created in OnStartup without initial ownership and disposed in OnExit.
        /// </summary>
        private static Mutex? _mutex;
        /// <summary>
        /// Set only after the shell resolves, so if CreateShell throws first, OnExit skips the
        /// whole container-based disposal block.
        /// </summary>
        private IContainerProvider? _shutdownContainer;
        /// <summary>
        /// MessageBoxW type flags: 0 is the plain OK button and 0x40 adds the information icon, so
        /// passing only the icon flag still gives a single OK button.
        /// </summary>
        private const uint MessageBoxOk = 0x00000000;
        private const uint MessageBoxIconInformation = 0x00000040;

        /// <summary>
        /// Win32 MessageBoxW, used for startup errors because it can be shown with no owner window
        /// (hWnd zero) before any WPF window exists.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
        private static extern int NativeMessageBox(
            IntPtr hWnd,
            string text,
            string caption,
            uint type);

        /// <summary>
        /// Prism calls this from inside base.OnStartup, after the working directory has been set,
        /// so the relative resource folder is created in the program directory.
        /// </summary>
        protected override Window CreateShell()
        {
            // GetDirectoryName on a path ending in a separator returns the folder itself, here the
            // relative resource folder.
            string? resourceDirectory = Path.GetDirectoryName("./resource/");
            if (!Directory.Exists(resourceDirectory))
            {
                Directory.CreateDirectory(resourceDirectory);
            }
            // The folder is created before the rights check. A non-admin exception propagates out
            // of base.OnStartup, where the catch shows its message in a native box and shuts down.
            if (!IsRunAsAdmin())
            {
                throw new Exception("请使用Windows管理员身份运行");
            } 
            var container = this.Container;
            var shell = container.Resolve<MainWindow>();
            _shutdownContainer = container;
            return shell;
        }

        /// <summary>
        /// Every service here is a singleton, so each view model that resolves an interface gets
        /// the same instance for the life of the app.
        /// </summary>
        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // 本地库 data.db（与更新器保护的 data.db/-wal/-shm 同一文件），相对 OnStartup 设定的程序目录。
            containerRegistry.RegisterSingleton<IFreeSql>(_ => new FreeSqlBuilder()
                .UseConnectionString(DataType.Sqlite, "Data Source=data.db")
                .UseAutoSyncStructure(true)
                .Build());
            containerRegistry.RegisterSingleton<ITrayService, TrayService>();
            containerRegistry.RegisterSingleton<INotificationManager, PlatformNotificationService>();
            // Resolving through INotificationManager makes both interfaces return one
            // PlatformNotificationService instance rather than two separate singletons.
            containerRegistry.RegisterSingleton<IPlatformNotificationService>(c => c.Resolve<INotificationManager>());
            containerRegistry.RegisterSingleton<IGameplayHudService, GameplayHudService>();
            containerRegistry.RegisterSingleton<IGameOverlayService, GameOverlayService>();
            containerRegistry.RegisterSingleton<IGameModuleRegistry, DefaultGameModuleRegistry>();
            containerRegistry.RegisterSingleton<IGameLaunchService, GameLaunchService>();
            containerRegistry.RegisterSingleton<IHubClientService, HubClientService>();
            containerRegistry.RegisterSingleton<IMapDownloadService, MapDownloadCoordinator>();
            containerRegistry.RegisterSingleton<IResourceCacheService, ResourceCacheService>();
            containerRegistry.RegisterSingleton<ISessionService, SessionService>();

            // ContentRegion
            containerRegistry.RegisterForNavigation<GameCenter, GameCenterViewModel>("GameCenter");
            containerRegistry.RegisterForNavigation<MapDetail, MapDetailViewModel>("MapDetail");
            containerRegistry.RegisterForNavigation<Views.Store, StoreViewModel>("Store");
            containerRegistry.RegisterForNavigation<NewCoupon, NewCouponViewModel>("NewCoupon");
            containerRegistry.RegisterForNavigation<MyInfo, MyInfoViewModel>("MyInfo");
            containerRegistry.RegisterForNavigation<PlatformStore, PlatformStoreViewModel>("PlatformStore");
            // GameCenterLobbyRegion
            containerRegistry.RegisterForNavigation<RoomList, RoomListViewModel>("RoomList");
            // MyGameRegion
            containerRegistry.RegisterForNavigation<MyGame1, MyGame1ViewModel>("MyGame1");
            containerRegistry.RegisterForNavigation<MyGame2, MyGame2ViewModel>("MyGame2");
            containerRegistry.RegisterForNavigation<RechargeRecords, RechargeRecordsViewModel>("RechargeRecords");
            containerRegistry.RegisterForNavigation<MyAssets, MyAssetsViewModel>("MyAssets");
            containerRegistry.RegisterForNavigation<Agent, AgentViewModel>("Agent");
            // SetRegion：路径页沿用设置对话框的 SetViewModel
            containerRegistry.RegisterForNavigation<SetPath>("SetPath");

            // Dialogs are registered by string name, so dialog requests must use exactly these
            // keys.
            containerRegistry.RegisterDialog<Login, LoginViewModel>("Login");
            containerRegistry.RegisterDialog<MyDialog, MyDialogViewModel>("MyDialog");
            containerRegistry.RegisterDialog<CreateRoom, CreateRoomViewModel>("CreateRoom");
            containerRegistry.RegisterDialog<JoinRoomWithPass, JoinRoomWithPassViewModel>("JoinRoomWithPass");
            containerRegistry.RegisterDialog<Room, RoomViewModel>("Room");
            containerRegistry.RegisterDialog<GameStartCountdownDialog, GameStartCountdownDialogViewModel>("GameStartCountdownDialog");
            containerRegistry.RegisterDialog<MapUpdateFeedbackDialog, MapUpdateFeedbackDialogViewModel>("MapUpdateFeedbackDialog");
            containerRegistry.RegisterDialog<MapVer, MapVerViewModel>("MapVer");
            containerRegistry.RegisterDialog<Download, DownloadViewModel>("Download");
            containerRegistry.RegisterDialog<Set, SetViewModel>("Set");
            containerRegistry.RegisterDialog<SearchGameDialog, SearchGameDialogViewModel>("SearchGameDialog");
            containerRegistry.RegisterDialog<MessageWindow, MessageWindowViewModel>("MessageWindow");
            containerRegistry.RegisterDialog<RenameDialog, RenameDialogViewModel>("RenameDialog");
            containerRegistry.RegisterDialog<RechargeDialog, RechargeDialogViewModel>("RechargeDialog");
            containerRegistry.RegisterDialog<StoreBuy, StoreBuyViewModel>("StoreBuy");
            containerRegistry.RegisterDialog<AgentWithdrawApplyDialog, AgentWithdrawApplyDialogViewModel>("AgentWithdrawApplyDialog");
            containerRegistry.RegisterDialog<Advertising, AdvertisingViewModel>("Advertising");
            // Named dialog windows that a dialog can be hosted in instead of the default dialog
            // window.
            containerRegistry.RegisterDialogWindow<RoomDialogWindow>("RoomDialogWindow");
            containerRegistry.RegisterDialogWindow<GameStartCountdownWindow>("GameStartCountdownWindow");
        }

        /// <summary>
        /// True only when the current Windows token is in the built-in Administrators role; under
        /// UAC that means the process is elevated.
        /// </summary>
        private static bool IsRunAsAdmin()
        {
            var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }



        /// <summary>
        /// Each container-based step has its own try/catch, so a failure is logged and the later
        /// steps still run.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            DataManage.BeginAppShutdown(true);
            var shutdownContainer = _shutdownContainer;
            if (shutdownContainer != null)
            {
                try
                {
                    shutdownContainer.Resolve<IGameplayHudService>().Dispose();
                }
                catch (Exception ex)
                {
                    ClientDebugLog.WriteError("client-hud-shutdown-failed", ex);
                }

                try
                {
                    shutdownContainer.Resolve<IGameOverlayService>().Dispose();
                }
                catch (Exception ex)
                {
                    ClientDebugLog.WriteError("client-overlay-shutdown-failed", ex);
                }

                DataManage.KillPlatformWar3Processes();
                DataManage.CloseWar3JobObject();

                try
                {
                    // Blocks the UI thread until the async dispose finishes; a null Hub
                    // short-circuits the whole chain.
                    DataManage.Hub?.DisposeAsync().AsTask().GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    ClientDebugLog.WriteError("client-hub-shutdown-failed", ex);
                }

                try
                {
                    shutdownContainer.Resolve<ITrayService>().Dispose();
                }
                catch (Exception ex)
                {
                    ClientDebugLog.WriteError("client-tray-shutdown-failed", ex);
                }
            }
            // These run even when no container was captured, for example when CreateShell threw.
            LocalServerConnectSidecar.StopForPlatformExit();
            _mutex?.Dispose();
            _mutex = null;
            _shutdownContainer = null;
            PlatformInstance.Stop();
            base.OnExit(e);
            // Terminates the process right after base.OnExit, so no remaining foreground thread
            // can keep it alive.
            Process.GetCurrentProcess().Kill();

        }

        /// <summary>
        /// Order matters: instance check, working directory, mutex, update recovery, exception
        /// hooks, updater promotion, and only then Prism's own startup, which registers types and
        /// creates the shell.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            bool activationPending = false;
            var activationTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            // Assigned before Enter so an activation arriving at any point is captured. It only
            // marshals to the UI thread, sets the flag and starts the timer, and the Tick handler
            // does the window work.
            PlatformInstance.Activate = () =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    activationPending = true;
                    activationTimer.Start();
                }));
            };
            try
            {
                // A false result shuts down before the working directory, mutex or any hook is set
                // up.
                if (!PlatformInstance.Enter(e.Args))
                {
                    Shutdown();
                    return;
                }
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("client-instance-start-rejected", ex);
                // Shown natively because no WPF window exists yet.
                NativeMessageBox(IntPtr.Zero, ex.Message, "平台启动", MessageBoxIconInformation);
                Shutdown();
                return;
            }
            // Relative paths used later, such as data.db and ./resource/, resolve against this
            // folder.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            _mutex = new Mutex(false, "8hvalralorclient");
            // 已有实例时仅发送激活命令，由现有进程恢复主窗口。
            activationTimer.Tick += delegate (object? _, EventArgs _)
            {
                if (!activationPending)
                {
                    return;
                }
                // Takes the last visible window, falling back to MainWindow. If neither exists
                // yet, as during startup, the flag stays set and the 250 ms timer tries again on
                // the next tick.
                var window = Windows.Cast<Window>().LastOrDefault(x => x.IsVisible)
                    ?? MainWindow;
                if (window == null)
                {
                    return;
                }
                // Cleared only once a window is found, so one activation request shows the window
                // once.
                activationPending = false;
                activationTimer.Stop();
                DataManage.ShowMainPlatformWindow(window);
                DataManage.TryShowRoomWindowForActiveGame();
            };
            // Returns true whenever the transaction file exists, whether or not the updater
            // launched, so the client does not start while it is present.
            if (TryStartUpdateRecovery())
            {
                Shutdown();
                return;
            }
            // Both branches mark the exception handled, so no dispatcher exception ends the app;
            // SignalR_Error ApplicationExceptions only get a different log event.
            DispatcherUnhandledException += delegate(object _, DispatcherUnhandledExceptionEventArgs eventArgs)
            {
                if (
                    eventArgs.Exception is ApplicationException exception
                    && exception.Message.StartsWith("SignalR_Error")
                )
                {
                    ClientDebugLog.WriteError("client-network-request-unhandled", exception, "dispatcher-handled");
                    eventArgs.Handled = true;
                    return;
                }
                ClientDebugLog.WriteError("client-dispatcher-unhandled", eventArgs.Exception, "dispatcher-handled");
                eventArgs.Handled = true;
            };
            // This handler can only log and cannot stop termination, so the IsTerminating state is
            // recorded with the error.
            AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
            {
                ClientDebugLog.WriteError(
                    "client-appdomain-unhandled",
                    eventArgs.ExceptionObject as Exception,
                    eventArgs.IsTerminating ? "process-terminating" : "process-continuing");
            };
            TaskScheduler.UnobservedTaskException += delegate(object? _, UnobservedTaskExceptionEventArgs eventArgs)
            {
                // Unobserved task exceptions arrive wrapped in an AggregateException, so the
                // SignalR_Error check looks at InnerException.
                if (
                    eventArgs.Exception?.InnerException is ApplicationException exception
                    && exception.Message.StartsWith("SignalR_Error")
                )
                {
                    ClientDebugLog.WriteError("client-network-task-unobserved", exception, "task-observed");
                    eventArgs.SetObserved();
                    return;
                }
                ClientDebugLog.WriteError("client-task-unobserved", eventArgs.Exception, "task-observed");
                eventArgs.SetObserved();
            };
            // 发布目录包含独立更新器；真正启动平台本体时晋升其最新版本。
            PromoteBundledUpdater();
            try
            {
                base.OnStartup(e);
            }
            catch (Exception ex)
            {
                // Startup cannot go on without a shell, so the reason is shown and the process
                // exits instead of staying alive without a window.
                ClientDebugLog.WriteError("client-shell-start-failed", ex);
                NativeMessageBox(IntPtr.Zero, ex.Message, "平台启动", MessageBoxIconInformation);
                Shutdown();
            }
        }

        /// <summary>
        /// Starts ValraLor.ClientUpdate.exe with --recover-stage and the program directory when
        /// .update/transaction.json exists. The process handle is released at once without waiting.
        /// Returns false only when there is no transaction file.
        /// </summary>
        private static bool TryStartUpdateRecovery()
        {
            var transactionPath = Path.Combine(AppContext.BaseDirectory, ".update", "transaction.json");
            if (!File.Exists(transactionPath))
            {
                return false;
            }

            try
            {
                var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ValraLor.ClientUpdate.exe"))
                {
                    WorkingDirectory = AppContext.BaseDirectory,
                    UseShellExecute = false
                };
                startInfo.ArgumentList.Add("--recover-stage");
                startInfo.ArgumentList.Add(AppContext.BaseDirectory);
                // A null from Process.Start becomes an exception so it reaches the same logging
                // and message box path.
                using var _ = Process.Start(startInfo) ?? throw new IOException("更新恢复进程未能创建");
            }
            catch (Exception exception)
            {
                ClientDebugLog.WriteError("client-update-recovery-start-failed", exception);
                NativeMessageBox(
                    IntPtr.Zero,
                    "上次更新尚未完成，恢复程序未能启动。请联系客服协助恢复后再打开平台。",
                    "更新恢复",
                    MessageBoxIconInformation);
            }
            // True even after a failed launch, so startup still stops.
            return true;
        }

        /// <summary>
        /// Copies each file under .update/bootstrap/ClientUpdate into the program directory at the
        /// same relative path, overwriting. For example, bootstrap/ClientUpdate/sub/a.dll goes to
        /// &lt;program&gt;/sub/a.dll.
        /// </summary>
        private static void PromoteBundledUpdater()
        {
            var applicationDirectory = AppContext.BaseDirectory;
            var bootstrapDirectory = Path.Combine(applicationDirectory, ".update", "bootstrap", "ClientUpdate");
            if (!Directory.Exists(bootstrapDirectory))
            {
                return;
            }

            try
            {
                foreach (var bootstrapFile in Directory.EnumerateFiles(bootstrapDirectory, "*", SearchOption.AllDirectories))
                {
                    var relativePath = Path.GetRelativePath(bootstrapDirectory, bootstrapFile);
                    var targetPath = Path.Combine(applicationDirectory, relativePath);
                    var targetDirectory = Path.GetDirectoryName(targetPath);

                    // Subfolders are recreated so nested files can be copied.
                    Directory.CreateDirectory(targetDirectory!);
                    File.Copy(bootstrapFile, targetPath, overwrite: true);
                }

                // promote后缓存无意义，删除后下一次启动只维护自己的新位置。
                Directory.Delete(bootstrapDirectory, recursive: true);
            }
            catch (Exception exception)
            {
                // On any failure the bootstrap folder stays in place, because deletion only
                // follows a complete copy, so the next start tries again.
                ClientDebugLog.WriteError("client-updater-promote-failed", exception);
            }
        }

        /// <summary>
        /// Appends the platform separator only when missing: C:\app becomes C:\app\ and C:\app\ is
        /// returned as is.
        /// </summary>
        private static string EnsureTrailingSeparator(string path)
        {
            return path.EndsWith(Path.DirectorySeparatorChar) ? path : path + Path.DirectorySeparatorChar;
        }

    }
}
