/*
 * Backs the settings dialog. It edits the shared local `Setting`, the Warcraft III install path,
 * per-project key remaps, quick-chat hotkeys and the diagnostics logs. The constructor copies
 * shared settings into `DataManage.Setting`, snapshots the editable fields and builds the
 * resolution list. `OnDialogOpened` then loads the platform key configuration from the hub. The
 * rebinding commands edit the observable collections under cross-table conflict rules. `Close`
 * copies the editor state back, validates it and saves it through the hub before closing.
 * `OnDialogClosed` writes only the local settings that changed to the row with id 0 and resizes
 * the main window when its size changed.
 */
using System;
using Prism.Services.Dialogs;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Utils;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using FreeSql;
using System.Net.Http;
using ValraLor.ServerCommon;

using ValraLor.Client.Views;

using System.Windows;
namespace ValraLor.Client.ViewModels
{
    using ValraLor.Client.Models;
    class SetViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Names of `Setting` properties read and written by reflection. Each must exist on
        /// `Setting`, because the constructor dereferences `GetProperty(field)!`. `path127` is
        /// copied in the constructor but left out of the close-time diff, because
        /// `TryApplyWar3Path` persists it at once.
        /// </summary>
        private static readonly string[] EditableSettingFields = ["window", "graphicsQuality", "renderMode", "screen", "displayHealth", "top", "altEnter", "lockMouse", "sightRate", "clearMem", "exist", "platformWindowSizeInitialized", "platformWindowWidth", "platformWindowHeight"];
        /// <summary>
        /// Keys refused for remaps and quick chats. `NormalizeRebindKey` and `ChangeQuickChatKey`
        /// test Back and Delete before this set, so there those two mean "clear the binding" rather
        /// than "forbidden".
        /// </summary>
        private static readonly HashSet<Key> ForbiddenRebindKeys =
        [
            Key.Escape, Key.LeftShift, Key.RightShift, Key.LeftCtrl, Key.RightCtrl,
            Key.LeftAlt, Key.RightAlt, Key.LWin, Key.RWin, Key.Apps,
            Key.F7, Key.F8, Key.F10, Key.Back, Key.Enter, Key.Return,
            Key.Insert, Key.Delete, Key.Home, Key.End, Key.PageUp, Key.PageDown
        ];
        private readonly IRegionManager regionManager;
        readonly IFreeSql db;
        /// <summary>
        /// Values of the editable fields taken right after the shared copy. `OnDialogClosed`
        /// compares them with `Equals`, so boxed numbers and bools compare by value.
        /// </summary>
        private readonly Dictionary<string, object?> originalSettings;
        /// <summary>
        /// Window size after normalization, kept so `OnDialogClosed` resizes the main window only
        /// when the width or height actually changed.
        /// </summary>
        private int originalPlatformWindowWidth;
        private int originalPlatformWindowHeight;
        /// <summary>
        /// Set while `Close` awaits the hub save, so repeated clicks cannot start a second save.
        /// </summary>
        private bool savingPlatformConfig;
        /// <summary>
        /// Set while a reload is running. It stops overlapping reloads and makes `Close` refuse to
        /// save half-loaded data.
        /// </summary>
        private bool loadingPlatformConfig;
        /// <summary>
        /// True only after a successful load. Without it, `Close` cancels instead of saving, and
        /// quick-chat key capture is ignored.
        /// </summary>
        private bool platformConfigLoaded;
        private string gamePathDisplay = "未选择";
        private string platformConfigStatus = "正在同步最新改键配置…";
        public string GamePathDisplay
        {
            get => gamePathDisplay;
            private set => SetProperty(ref gamePathDisplay, value);
        }
        public string PlatformConfigStatus
        {
            get => platformConfigStatus;
            private set => SetProperty(ref platformConfigStatus, value);
        }
        /// <summary>
        /// Normal key slots with index 1–12. The `List` argument only presets the capacity of the
        /// copied list. The `KeyProjectIndex` setter refills this collection.
        /// </summary>
        public ObservableCollection<NormalKeyObj> K1 { get; set; } = new(new List<NormalKeyObj>(12));
        /// <summary>
        /// Normal key slots with index 13–18. Commands route any index above 12 here.
        /// </summary>
        public ObservableCollection<NormalKeyObj> K2 { get; set; } = new(new List<NormalKeyObj>(6));
        /// <summary>
        /// Custom origin→target mappings, index 1–6 after normalization.
        /// </summary>
        public ObservableCollection<CustomKeyObj> K3 { get; set; } = new(new List<CustomKeyObj>(6));
        /// <summary>
        /// Eight empty placeholder rows until `ReloadPlatformConfigAsync` replaces them with the
        /// loaded quick chats.
        /// </summary>
        public ObservableCollection<QuickChatObj> QuickChats { get; } = new(Enumerable.Range(1, 8).Select(index => new QuickChatObj(index, new QuickChat())));
        public bool QuickChatEnabled { get => quickChatEnabled; set => SetProperty(ref quickChatEnabled, value); }
        /// <summary>
        /// Server-side configuration being edited. After a load it always holds three key projects
        /// and eight quick chats, because it comes from `NormalizePlatformConfig`.
        /// </summary>
        private PlatformConfig platformConfig = new();
        /// <summary>
        /// -1 means no project has been shown yet, so the `KeyProjectIndex` setter has no editor
        /// state to save back.
        /// </summary>
        private int keyProjectIndex = -1;
        public SetViewModel(IRegionManager region, IFreeSql sql, IDialogService dialog)
        {
            regionManager = region;
            regionManager.RequestNavigate("SetRegion", "SetPath");
            db = sql;
            // Every editable field plus `path127` is overwritten from the shared settings, so the
            // dialog starts from the latest persisted values and not from stale in-memory ones.
            var s = DataManage.Setting;
            var sharedSetting = DataManage.ReadSharedSetting();
            foreach (var field in EditableSettingFields.Append("path127"))
            {
                typeof(Setting).GetProperty(field)!.SetValue(s, typeof(Setting).GetProperty(field)!.GetValue(sharedSetting));
            }

            // The snapshot is taken before the window size is normalized. If normalization changes
            // a stored width or height, the close-time diff sees the change and persists the
            // normalized value.
            originalSettings = EditableSettingFields.ToDictionary(name => name, name => typeof(Setting).GetProperty(name)?.GetValue(s));
            NormalizePlatformWindowSizeSetting();
            originalPlatformWindowWidth = s.platformWindowWidth;
            originalPlatformWindowHeight = s.platformWindowHeight;
            InitializeGamePathDisplay(s);
            
            // The desktop resolution is normalized the same way as every list entry, so string
            // equality against list entries works. The list is sorted widest first, then tallest,
            // for example 2560X1440, 1920X1080, 1920X1050.
            var desktopRes = NormalizeResolutionValue(Screen.GetDesktopResolution());
            var allScreens = Screen.GetAllScreen()
                .Select(NormalizeResolutionValue)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct()
                .OrderByDescending(ParseResolutionWidth)
                .ThenByDescending(ParseResolutionHeight)
                .ToList();
            // With no screens reported, the list falls back to the desktop resolution, or else to
            // the saved value (which normalizes to 800X600 when blank). The list is therefore
            // never empty past this point.
            if (allScreens.Count == 0)
            {
                if (!string.IsNullOrWhiteSpace(desktopRes))
                    allScreens.Add(desktopRes);
                else
                    allScreens.Add(NormalizeResolutionValue(s.screen));
            }
            GameResolutions = new();
            foreach (var r in allScreens)
            {
                // The desktop entry carries a label suffix for display. `NormalizeResolutionValue`
                // strips it again wherever entries are compared.
                GameResolutions.Add(r == desktopRes ? $"{r}（桌面分辨率）" : r);
            }
            if (GameResolutions.Count == 0) GameResolutions.Add("800X600");

            var screenVal = NormalizeResolutionValue(s.screen);
            // A saved value carrying the desktop label follows the current desktop. If 1920X1080
            // was saved with the label and the desktop is now 2560X1440, the selection becomes
            // 2560X1440.
            if (s.screen?.Contains("桌面分辨率", StringComparison.Ordinal) == true && !string.IsNullOrWhiteSpace(desktopRes))
                screenVal = desktopRes;

            if (screenVal == desktopRes && !string.IsNullOrWhiteSpace(desktopRes))
            {
                // Stored with the same suffix as the list item, so the bound selection matches
                // that item's string exactly.
                s.screen = $"{desktopRes}（桌面分辨率）";
            }
            else
            {
                // Otherwise the exact list entry is used when one exists. Failing that it falls
                // back to the 800X600 entry or, if absent, the last (smallest) entry, so
                // `s.screen` always names an item in `GameResolutions`.
                var matchedScreen = GameResolutions.FirstOrDefault(x => NormalizeResolutionValue(x) == screenVal);
                var fallbackScreen = GameResolutions.FirstOrDefault(x => NormalizeResolutionValue(x) == "800X600")
                    ?? GameResolutions.Last();
                s.screen = matchedScreen ?? fallbackScreen;
            }
            dialogService = dialog;
        }
        /// <summary>
        /// Runs once the dialog has closed, whether through OK or Cancel. Local settings are
        /// therefore saved even when the key configuration was not.
        /// </summary>
        public void OnDialogClosed()
        {
            // 隐藏遮罩层
            if (App.Current.MainWindow is MainWindow mainWindow)
            {
                if (mainWindow.FindName("DialogMaskLayer") is Grid mask)
                {
                    mask.Visibility = Visibility.Collapsed;
                }
            }
            // Normalized again because `FillRecommendedPlatformWindowSize` or bindings may have
            // changed the size while the dialog was open.
            NormalizePlatformWindowSizeSetting();
            if (DataManage.Setting.platformWindowWidth != originalPlatformWindowWidth
                || DataManage.Setting.platformWindowHeight != originalPlatformWindowHeight)
            {
                StaticCommand.ApplyPlatformWindowSize(App.Current.MainWindow, DataManage.Setting.platformWindowWidth, DataManage.Setting.platformWindowHeight);
            }
            // Keeps only the fields whose current value differs from the snapshot, giving a
            // name→value map that `SetDto` applies to the `id == 0` row. When nothing changed, no
            // update is issued.
            var dict = originalSettings.Where(pair =>
                    !Equals(pair.Value, typeof(Setting).GetProperty(pair.Key)?.GetValue(DataManage.Setting)))
                .ToDictionary(pair => pair.Key, pair => typeof(Setting).GetProperty(pair.Key)!.GetValue(DataManage.Setting));
            if (dict.Count>0)
                db.Update<Setting>().Where(x => x.id == 0).SetDto(dict).ExecuteAffrows();
            
        }
        /// <summary>
        /// A blank path, or one starting with the "not selected" placeholder, becomes empty.
        /// Otherwise the path is made absolute, a trailing `war3.exe` is cut off and one separator
        /// is appended. For example, `D:\\War3\\war3.exe` becomes `D:\\War3\\`. The result is only
        /// held in memory here.
        /// </summary>
        void InitializeGamePathDisplay(Setting setting)
        {
            if (string.IsNullOrWhiteSpace(setting.path127) || setting.path127.StartsWith("未选择", StringComparison.Ordinal))
            {
                setting.path127 = string.Empty;
                GamePathDisplay = "未选择";
                return;
            }

            try
            {
                var executablePath = Path.GetFullPath(setting.path127);
                if (string.Equals(Path.GetFileName(executablePath), "war3.exe", StringComparison.OrdinalIgnoreCase))
                    executablePath = Path.GetDirectoryName(executablePath) ?? executablePath;
                setting.path127 = EnsureTrailingDirectorySeparator(executablePath);
                GamePathDisplay = setting.path127;
            }
            catch (Exception ex)
            {
                // A path that `GetFullPath` rejects is logged and shown as it stands, unchanged.
                ClientDebugLog.WriteError("client-warcraft-path-read-failed", ex);
                GamePathDisplay = setting.path127;
            }
        }


        /// <summary>
        /// Passes the stored width and height through the `StaticCommand` helpers and keeps what
        /// they return. It is used both at construction and at close.
        /// </summary>
        private static void NormalizePlatformWindowSizeSetting()
        {
            var setting = DataManage.Setting;
            setting.platformWindowWidth = StaticCommand.GetPlatformWindowWidthOrDefault(setting.platformWindowWidth);
            setting.platformWindowHeight = StaticCommand.GetPlatformWindowHeightOrDefault(setting.platformWindowHeight);
        }

        /// <summary>
        /// Sets fixed values only. They reach the window and the database in `OnDialogClosed`
        /// through the size comparison and the settings diff.
        /// </summary>
        public DelegateCommand FillRecommendedPlatformWindowSize => new(() =>
        {
            DataManage.Setting.platformWindowWidth = 1552;
            DataManage.Setting.platformWindowHeight = 904;
        });

        public List<string> GameResolutions { get; }
        
        //是否启用改建
        private bool enabledKey;

        /// <summary>
        /// Maps the toggle onto the 1-based `enabledKeyIndex`, where 0 means none. Turning it on
        /// while project 1 is shown stores 2. Turning it off clears the enabled project whichever
        /// one it was.
        /// </summary>
        public bool EnabledKey
        {
            get => enabledKey;
            set
            {
                SetProperty(ref enabledKey, value);
                if (value)
                    platformConfig.enabledKeyIndex = KeyProjectIndex + 1;
                else
                    platformConfig.enabledKeyIndex = 0;
            }
        }

        /// <summary>
        /// The parameter is a slot index: above 12 selects `K2`, otherwise `K1`. `First` throws if
        /// no slot has that index.
        /// </summary>
        public DelegateCommand<object> ChangeKeyFast => new(o =>
        {
            if (o is int index)
            {
                if (index > 12)
                {
                    var key = K2.First(x => x.Index == index);
                    key.Fast = !key.Fast;
                }
                else
                {
                    var key = K1.First(x => x.Index == index);
                    key.Fast = !key.Fast;
                }
            }
        });
        
        private bool fullDisplay;

        public bool FullDisplay
        {
            get => fullDisplay;
            set => SetProperty(ref fullDisplay, value);
        }

        /// <summary>
        /// Opens the search dialog. Only an OK result forwards the returned path to
        /// `TryApplyWar3Path`, which does all the validation.
        /// </summary>
        public DelegateCommand AutoSearch => new(() =>
        {
            dialogService.ShowDialog("SearchGameDialog", null, dialogResult =>
            {
                if (dialogResult.Result == ButtonResult.OK)
                {
                    var fileName = dialogResult.Parameters.GetValue<string>("Path");
                    TryApplyWar3Path(fileName);
                }
            });
        });

        /// <summary>
        /// The command parameter is ignored. The filter limits the picker to the game executable,
        /// but the same checks still run afterwards.
        /// </summary>
        public DelegateCommand<string> SelectPath => new(_ =>
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "魔兽争霸III|War3.exe"
            };
            if (openFileDialog.ShowDialog() == true)
            {
                TryApplyWar3Path(openFileDialog.FileName);
            }
        });
        /// <summary>
        /// Accepts a path only after a chain of checks. The file must exist and be named `war3.exe`
        /// (case-insensitively), the directory must contain the required install files, and the
        /// version must be supported. Creating the patch folder then proves write access. Each
        /// failure shows a message and returns false without touching the stored path. On success
        /// it sets the in-memory path and writes `path127` to row 0. It then updates the display
        /// and starts the runtime warm-up without awaiting it.
        /// </summary>
        bool TryApplyWar3Path(string? executablePath)
        {
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                ShowPathError("未找到有效的 War3.exe，请重新选择。");
                return false;
            }

            string currentExecutablePath;
            string currentDirectory;
            string normalizedPath;
            string previousPath;
            try
            {
                currentExecutablePath = Path.GetFullPath(executablePath);
                if (!File.Exists(currentExecutablePath) || !string.Equals(Path.GetFileName(currentExecutablePath), "war3.exe", StringComparison.OrdinalIgnoreCase))
                {
                    ShowPathError("请选择魔兽争霸目录中的 War3.exe。");
                    return false;
                }
                // `GetDirectoryName` returns null only for a root path. Empty is then passed on,
                // and the installation checks judge it.
                currentDirectory = Path.GetDirectoryName(currentExecutablePath) ?? string.Empty;

                var missingFiles = War3RuntimeEnvironment.GetMissingInstallationFiles(currentDirectory);
                if (missingFiles.Length > 0)
                {
                    ShowPathError("所选目录不是完整的魔兽目录，缺少：" + string.Join("、", missingFiles) + "。");
                    return false;
                }
                if (!War3RuntimeEnvironment.IsSupportedInstallationVersion(currentDirectory, out var installedVersion))
                {
                    // An empty detected version gets the "cannot recognize" wording rather than
                    // showing a blank version.
                    var detectedVersionMessage = string.IsNullOrWhiteSpace(installedVersion)
                        ? "无法识别当前魔兽版本"
                        : $"检测到当前魔兽版本为 {installedVersion}";
                    ShowPathError(detectedVersionMessage + "，当前仅支持1.27版本魔兽。");
                    return false;
                }
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("client-warcraft-path-validation-failed", ex);
                ShowPathError("无法读取所选游戏文件，请检查文件是否完整且当前用户具有读取权限。");
                return false;
            }

            // Prove write access before committing the selected game directory.
            try
            {
                // `CreateDirectory` succeeds silently when the folders already exist and creates
                // every missing level. A permission error is reported separately from other I/O
                // failures.
                Directory.CreateDirectory(Path.Combine(currentDirectory, "Maps", "8h", "patch"));
            }
            catch (UnauthorizedAccessException ex)
            {
                ClientDebugLog.WriteError("client-map-directory-create-failed", ex);
                ShowPathError("当前用户没有权限写入该游戏目录，请将游戏移到非系统保护目录后重试。");
                return false;
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("client-map-directory-create-failed", ex);
                ShowPathError("无法创建 Maps\\8h\\patch 目录，请检查游戏目录是否可写。");
                return false;
            }

            normalizedPath = EnsureTrailingDirectorySeparator(currentDirectory);
            // The previous path is kept so the in-memory setting can be restored if the database
            // update throws.
            previousPath = DataManage.Setting.path127;
            try
            {
                DataManage.Setting.path127 = normalizedPath;
                db.Update<Setting>().Where(x => x.id == 0)
                    .Set(x => x.path127, normalizedPath).ExecuteAffrows();
                GamePathDisplay = normalizedPath;
                RuntimeProfileService.WarmUpAsync(normalizedPath, false);
                return true;
            }
            catch (Exception ex)
            {
                DataManage.Setting.path127 = previousPath;
                ClientDebugLog.WriteError("client-warcraft-path-save-failed", ex);
                ShowPathError("游戏路径保存失败，请稍后重试。");
                return false;
            }
        }

        /// <summary>
        /// Trims every trailing slash or backslash and then appends exactly one platform separator.
        /// `C:\\War3\\\\` becomes `C:\\War3\\`, and a root such as `C:\\` stays `C:\\`.
        /// </summary>
        static string EnsureTrailingDirectorySeparator(string path)
            => $"{path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)}{Path.DirectorySeparatorChar}";

        /// <summary>
        /// A general message box used for every error in this class, including key and save errors,
        /// not only path errors. `autoClose` false keeps it open until the user dismisses it.
        /// </summary>
        void ShowPathError(string message)
        {
            dialogService.ShowDialog("MyDialog", new DialogParameters { { "data", message }, { "autoClose", false } }, null);
        }

        #region Implement IDialogAware

        /// <summary>
        /// Raised by `Close`: OK after a successful hub save, Cancel when no configuration was
        /// loaded.
        /// </summary>
        public event Action<IDialogResult>? RequestClose;

        /// <summary>
        /// Only the "download" parameter does anything. It fetches a text document and opens it
        /// only if its trimmed content is an absolute http or https URI. A non-success status or
        /// bad content does nothing, while an exception from the request opens a fixed fallback
        /// page instead.
        /// </summary>
        public DelegateCommand<string> ToUrl => new(async (s) =>
        {
            if (s == "download")
            {
                try
                {
                    var resp = await DataManage.WC.GetAsync("http://p.warcraft-hub.example/moshouxiazai.txt");
                    if (resp.IsSuccessStatusCode)
                    {
                        var text = await resp.Content.ReadAsStringAsync();
                        if (Uri.TryCreate(text.Trim(), UriKind.Absolute, out var target)
                            && (target.Scheme == Uri.UriSchemeHttps || target.Scheme == Uri.UriSchemeHttp))
                            StaticCommand.OpenUrl.Execute(target.AbsoluteUri);
                    }
                }
                catch (Exception)
                {
                    StaticCommand.OpenUrl.Execute("https://www.123pan.com/s/bkCujv-0eNid.html");
                }
            }
        });

        /// <summary>
        /// "t" turns the fast flag on for every slot in both normal tables, and any other value
        /// turns it off. Custom mappings have no fast flag.
        /// </summary>
        public DelegateCommand<string> AllFast => new(s =>
        {
            foreach (var normalKey in K1)
            {
                normalKey.Fast = (s == "t");
            }
            foreach (var normalKey in K2)
            {
                normalKey.Fast = (s == "t");
            }
        });
        private readonly IDialogService dialogService;
        /// <summary>
        /// The order matters. The editor contents are written back into the old project before
        /// `keyProjectIndex` changes, because `SyncCurrentKeyConfig` writes to the slot of the
        /// current index. The tables are then rebuilt from the new project. `value` must be 0–2, or
        /// the indexer throws. `enabledKey` is set through the field, bypassing the `EnabledKey`
        /// setter so that showing a project does not rewrite `enabledKeyIndex`, and the UI is
        /// notified by hand.
        /// </summary>
        public int KeyProjectIndex
        {
            get => keyProjectIndex;
            set
            {
                if (keyProjectIndex != -1)
                    SyncCurrentKeyConfig();
                SetProperty(ref keyProjectIndex, value);
                K1.Clear(); K2.Clear(); K3.Clear();
                K1.AddRange(platformConfig.KeyConfig[value].normalKeys.Where(x => x.index < 13).Select(x => new NormalKeyObj(x)));
                K2.AddRange(platformConfig.KeyConfig[value].normalKeys.Where(x => x.index > 12).Select(x => new NormalKeyObj(x)));
                K3.AddRange(platformConfig.KeyConfig[value].customKeys.Select(x => new CustomKeyObj(x)));
                enabledKey = platformConfig.enabledKeyIndex == value + 1;
                RaisePropertyChanged(nameof(EnabledKey));
            }
        }

        /// <summary>
        /// While Alt is held, WPF reports `Key.System` and puts the real key in `SystemKey`. Alt+Q
        /// therefore yields `Key.Q`.
        /// </summary>
        private static Key GetPressedKey(KeyEventArgs input)
            => input.Key == Key.System ? input.SystemKey : input.Key;

        /// <summary>
        /// Returns 0 for Back/Delete, meaning clear, and -1 for a forbidden key. Any other key
        /// gives its Win32 virtual-key code: `Key.A` gives 65.
        /// </summary>
        private static int NormalizeRebindKey(KeyEventArgs input)
        {
            var key = GetPressedKey(input);
            if (key is Key.Back or Key.Delete)
                return 0;
            return ForbiddenRebindKeys.Contains(key) ? -1 : KeyInterop.VirtualKeyFromKey(key);
        }

        /// <summary>
        /// Keeps key `k` unique inside the shown project. Any normal slot holding it is emptied,
        /// and any custom mapping using it as origin or target is cleared whole.
        /// `excludedCustomIndex` spares the mapping being edited; the default 0 matches none, since
        /// custom indexes start at 1. Other projects are not touched.
        /// </summary>
        void DoNotSame(int k, int excludedCustomIndex = 0)
        {
            foreach (var x in K1.Where(x => x.Key == k))
                x.Key = 0;
            foreach (var x in K2.Where(x => x.Key == k))
                x.Key = 0;
            foreach (var x in K3.Where(x => x.Index != excludedCustomIndex && (x.Origin == k || x.New == k)))
            {
                x.Origin = 0;
                x.New = 0;
            }
        }

        /// <summary>
        /// Closing is never vetoed here. `Close` decides whether to save before it raises
        /// `RequestClose`.
        /// </summary>
        public bool CanCloseDialog() => true;

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // 显示遮罩层
            if (App.Current.MainWindow is MainWindow mainWindow)
            {
                if (mainWindow.FindName("DialogMaskLayer") is Grid mask)
                {
                    mask.Visibility = Visibility.Visible;
                }
            }
            // Started without awaiting. `ReloadPlatformConfigAsync` catches its own exceptions and
            // reports them through `PlatformConfigStatus`.
            _ = ReloadPlatformConfigAsync();
        }

        /// <summary>
        /// Fetches the configuration from the hub and normalizes it. It then rebuilds the
        /// quick-chat rows from the normalized list, which always has 8 entries. `keyProjectIndex`
        /// is reset to -1 before selecting a project, so the setter does not copy the old editor
        /// tables into the newly loaded configuration. If the fetch fails, `platformConfigLoaded`
        /// stays false, so `Close` cancels instead of saving stale data.
        /// </summary>
        private async Task ReloadPlatformConfigAsync()
        {
            if (loadingPlatformConfig) return;
            loadingPlatformConfig = true;
            platformConfigLoaded = false;
            PlatformConfigStatus = "正在同步最新改键配置…";
            try
            {
                var loadedConfig = NormalizePlatformConfig(await MySignalr.Invoke<PlatformConfig>(DataManage.Hub, "PlatformConfig"));
                platformConfig = loadedConfig;
                QuickChatEnabled = loadedConfig.quickChatEnabled;
                QuickChats.Clear();
                for (var i = 0; i < 8; i++)
                    QuickChats.Add(new QuickChatObj(i + 1, loadedConfig.quickChats[i]));
                keyProjectIndex = -1;
                var selectedProject = loadedConfig.enabledKeyIndex;
                // The enabled project is shown first, with project 0 as the default. For example,
                // `enabledKeyIndex` 3 shows project 2, and 0 shows project 0.
                KeyProjectIndex = selectedProject is >= 1 and <= 3 ? loadedConfig.enabledKeyIndex - 1 : 0;
                platformConfigLoaded = true;
                PlatformConfigStatus = "游戏内可通过 F7 快速呼出设置";
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("client-key-config-load-failed", ex);
                PlatformConfigStatus = "改键配置加载失败，请重新打开设置";
            }
            finally
            {
                loadingPlatformConfig = false;
            }
        }


        /// <summary>
        /// The parameter pairs a slot index with the key event. Forbidden keys are rejected with
        /// their key name. The quick-chat conflict check runs before `DoNotSame`, so a rejected key
        /// leaves the other bindings intact. A 0 from Back/Delete skips both checks and simply
        /// clears the slot.
        /// </summary>
        public DelegateCommand<object> ChangeOne => new(o =>
        {
            if (o is CompositeCommandParameter {Parameter: int index, EventArgs: KeyEventArgs input})
            {
                var k = NormalizeRebindKey(input);
                if (k < 0)
                {
                    ShowPathError(KeyBindingText.ReservedKeyMessage(KeyInterop.VirtualKeyFromKey(GetPressedKey(input))));
                    return;
                }
                if (k != 0)
                {
                    if (ConflictsWithPlainQuickChat(k))
                    {
                        ShowPathError("该按键已被快捷喊话占用，请先修改对应快捷喊话。");
                        return;
                    }
                    DoNotSame(k);
                }
                if (index > 12)
                {
                    var key=K2.First(x => x.Index == index);
                    key.Key = k;
                }
                else
                {
                    var key=K1.First(x => x.Index == index);
                    key.Key = k;
                }
            }
        });
        
        /// <summary>
        /// Sets a custom mapping's origin key. It refuses the mapping's own target and any key
        /// bound to a modifier-free quick chat. It then frees the key elsewhere in the project.
        /// Clearing the origin also clears the target, so a mapping is always either complete or
        /// empty.
        /// </summary>
        public DelegateCommand<object> ChangeLeft => new(o =>
        {
            if (o is CompositeCommandParameter {Parameter: int index, EventArgs: KeyEventArgs input})
            {
                var k = NormalizeRebindKey(input);
                if (k < 0)
                {
                    ShowPathError(KeyBindingText.ReservedKeyMessage(KeyInterop.VirtualKeyFromKey(GetPressedKey(input))));
                    return;
                }
                var k3 = K3.First(x => x.Index == index);
                if (k != 0 && k == k3.New)
                {
                    ShowPathError("自定义映射的来源键和目标键不能相同。");
                    return;
                }
                if (k != 0)
                {
                    if (ConflictsWithPlainQuickChat(k))
                    {
                        ShowPathError("该按键已被快捷喊话占用，请先修改对应快捷喊话。");
                        return;
                    }
                    DoNotSame(k, index);
                }
                k3.Origin = k;
                if (k == 0)
                    k3.New = 0;
            }
        });

        /// <summary>
        /// Sets a custom mapping's target key. Unlike `ChangeLeft` there is no quick-chat check,
        /// which matches `IsRemapInputKeyUsed` only looking at origins. Clearing the target also
        /// clears the origin.
        /// </summary>
        public DelegateCommand<object> ChangeRight => new(o =>
        {
            if (o is CompositeCommandParameter {Parameter: int index, EventArgs: KeyEventArgs input})
            {
                var k = NormalizeRebindKey(input);
                if (k < 0)
                {
                    ShowPathError(KeyBindingText.ReservedKeyMessage(KeyInterop.VirtualKeyFromKey(GetPressedKey(input))));
                    return;
                }
                var k3 = K3.First(x => x.Index == index);
                if (k != 0 && k == k3.Origin)
                {
                    ShowPathError("自定义映射的来源键和目标键不能相同。");
                    return;
                }
                if (k != 0)
                    DoNotSame(k, index);
                k3.New = k;
                if (k == 0)
                    k3.Origin = 0;
            }
        });

        /// <summary>
        /// If no configuration was loaded, or the project index is invalid, the dialog closes as
        /// Cancel without a hub call. Otherwise the editor tables and quick chats are copied into
        /// `platformConfig` and validated, and the hub must return true before the dialog closes as
        /// OK. Every early return, including validation failures, passes through `finally`, so the
        /// saving flag is always released.
        /// </summary>
        public DelegateCommand Close => new(async () =>
        {
            if (savingPlatformConfig) return;
            if (loadingPlatformConfig)
            {
                ShowPathError("改键配置仍在加载，请稍后再保存。");
                return;
            }
            if (!platformConfigLoaded || KeyProjectIndex is < 0 or > 2)
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                return;
            }
            savingPlatformConfig = true;
            try
            {
                SyncCurrentKeyConfig();
                SyncQuickChatConfig();
                if (!ValidateCustomMappings(out var validationError))
                {
                    ShowPathError(validationError);
                    return;
                }
                if (!ValidateQuickChats(out validationError))
                {
                    ShowPathError(validationError);
                    return;
                }
                if (!await MySignalr.Invoke<bool>(DataManage.Hub, "SavePlatformConfig", platformConfig))
                {
                    ShowPathError("改键配置保存失败，请检查按键冲突后重试。");
                    return;
                }
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("client-key-config-save-failed", ex);
                ShowPathError("改键配置保存失败，请检查网络后重试。");
            }
            finally
            {
                savingPlatformConfig = false;
            }
        });

        /// <summary>
        /// Resets only the shown project, and only in the editor. Nothing is saved until `Close`
        /// succeeds.
        /// </summary>
        public DelegateCommand RestAllKey => new(() =>
        {
            foreach (var normalKey in K1)
            {
                normalKey.Key = 0;
                normalKey.Fast = false;
            }
            foreach (var normalKey in K2)
            {
                normalKey.Key = 0;
                normalKey.Fast = false;
            }
            foreach (var customKey in K3)
            {
                customKey.Origin = 0;
                customKey.New = 0;
            }
        });

        /// <summary>
        /// Rebuilds the current project's `KeyConfig` from the three editor tables, with
        /// `onlyToHero` fixed to false. `KeyProjectIndex` must already be 0–2.
        /// </summary>
        private void SyncCurrentKeyConfig()
        {
            var config = new KeyConfig();
            config.customKeys.AddRange(K3.Select(x => new CustomKey { origin = x.Origin, @new = x.New, index = x.Index }));
            config.normalKeys.AddRange(K1.Select(x => new NormalKey { fast = x.Fast, key = x.Key, index = x.Index }));
            config.normalKeys.AddRange(K2.Select(x => new NormalKey { fast = x.Fast, key = x.Key, index = x.Index }));
            config.onlyToHero = false;
            platformConfig.KeyConfig[KeyProjectIndex] = config;
        }

        /// <summary>
        /// Replaces the saved quick-chat list with the editor rows in order, turning null content
        /// into empty text.
        /// </summary>
        private void SyncQuickChatConfig()
        {
            platformConfig.quickChatEnabled = QuickChatEnabled;
            platformConfig.quickChats = QuickChats.Select(item => new QuickChat
            {
                key = item.Key,
                modifiers = item.Modifiers,
                content = item.Content ?? string.Empty
            }).ToList();
        }

        /// <summary>
        /// Forces any server payload, including null, into a fixed shape. There are three projects,
        /// each with normal slots 1–18 and custom slots 1–6, plus eight quick chats. Where an index
        /// repeats, the last entry wins. Key codes are clamped to 0–255, so 300 becomes 255 and -5
        /// becomes 0. `enabledKeyIndex` outside 1–3 becomes 0.
        /// </summary>
        private static PlatformConfig NormalizePlatformConfig(PlatformConfig? source)
        {
            var normalized = new PlatformConfig
            {
                enabledKeyIndex = source?.enabledKeyIndex is >= 1 and <= 3 ? source.enabledKeyIndex : 0,
                quickChatEnabled = source?.quickChatEnabled ?? false
            };
            for (var projectIndex = 0; projectIndex < 3; projectIndex++)
            {
                var project = source?.KeyConfig?.ElementAtOrDefault(projectIndex);
                var config = new KeyConfig { onlyToHero = false };
                for (var index = 1; index <= 18; index++)
                {
                    var item = project?.normalKeys?.LastOrDefault(x => x.index == index);
                    config.normalKeys.Add(new NormalKey
                    {
                        index = index,
                        key = Math.Clamp(item?.key ?? 0, 0, 255),
                        fast = item?.fast ?? false
                    });
                }
                for (var index = 1; index <= 6; index++)
                {
                    var item = project?.customKeys?.LastOrDefault(x => x.index == index);
                    var origin = Math.Clamp(item?.origin ?? 0, 0, 255);
                    var target = Math.Clamp(item?.@new ?? 0, 0, 255);
                    // A half-set mapping is dropped entirely: origin 65 with target 0 becomes 0/0.
                    // This matches what `ValidateCustomMappings` requires on save.
                    if ((origin == 0) != (target == 0))
                    {
                        origin = 0;
                        target = 0;
                    }
                    config.customKeys.Add(new CustomKey { index = index, origin = origin, @new = target });
                }
                normalized.KeyConfig.Add(config);
            }
            for (var index = 0; index < 8; index++)
            {
                var item = source?.quickChats?.ElementAtOrDefault(index);
                // Modifiers keep only the Shift(1)/Ctrl(2)/Alt(4) bits, so 9 becomes 1. Content is
                // cut to its first 84 characters.
                normalized.quickChats.Add(new QuickChat
                {
                    key = Math.Clamp(item?.key ?? 0, 0, 255),
                    modifiers = (item?.modifiers ?? 0) & 7,
                    content = (item?.content ?? string.Empty).Substring(0, Math.Min(item?.content?.Length ?? 0, 84))
                });
            }
            return normalized;
        }

        /// <summary>
        /// Marks the event handled so the key does not reach other handlers. Presses of bare
        /// modifier keys are ignored while the user is still building a chord. Back/Delete clear
        /// the row. Windows-key chords are refused. The remaining modifiers are packed into a
        /// bitmask: Ctrl+Shift+F gives modifiers 3 and key 70.
        /// </summary>
        public DelegateCommand<object> ChangeQuickChatKey => new(o =>
        {
            if (o is not CompositeCommandParameter { Parameter: int index, EventArgs: KeyEventArgs input })
                return;
            input.Handled = true;
            if (!platformConfigLoaded || KeyProjectIndex is < 0 or > 2)
                return;
            var key = GetPressedKey(input);
            if (key is Key.LWin or Key.RWin or Key.LeftShift or Key.RightShift
                or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt)
                return;
            var item = QuickChats.First(x => x.Index == index);
            if (key is Key.Back or Key.Delete)
            {
                item.Key = 0;
                item.Modifiers = 0;
                return;
            }
            var keyboardModifiers = Keyboard.Modifiers;
            if ((keyboardModifiers & ModifierKeys.Windows) != 0)
            {
                ShowPathError("系统保留：Windows 键组合用于系统快捷操作，请使用不含 Windows 键的组合。");
                return;
            }
            var modifiers = 0;
            if ((keyboardModifiers & ModifierKeys.Shift) != 0) modifiers |= 1;
            if ((keyboardModifiers & ModifierKeys.Control) != 0) modifiers |= 2;
            if ((keyboardModifiers & ModifierKeys.Alt) != 0) modifiers |= 4;
            var keyValue = KeyInterop.VirtualKeyFromKey(key);
            if (!IsAllowedQuickChatChord(key, keyValue, modifiers))
            {
                ShowPathError(KeyBindingText.ReservedKeyMessage(keyValue, modifiers));
                return;
            }
            // The editor tables are copied back first, so unsaved remaps in the shown project
            // count in the conflict check below.
            SyncCurrentKeyConfig();
            // A chord with no modifiers may not reuse any remap input key from any of the three
            // projects, while a chord with modifiers may. Duplicate chords among the quick chats
            // are rejected.
            if (modifiers == 0 && IsRemapInputKeyUsed(keyValue))
            {
                ShowPathError("该按键已被改键配置占用，请使用组合键或先清除改键。");
                return;
            }
            if (QuickChats.Any(x => x.Index != index && x.Key == keyValue && x.Modifiers == modifiers))
            {
                ShowPathError("该快捷喊话组合键已存在。");
                return;
            }
            item.Key = keyValue;
            item.Modifiers = modifiers;
        });

        /// <summary>
        /// The virtual key must be 1–255 and not in the forbidden set. Alt combined with Tab, Space
        /// or F4 is also refused: Alt+F4 (modifiers 4) fails, while Ctrl+F4 passes.
        /// </summary>
        private static bool IsAllowedQuickChatChord(Key key, int virtualKey, int modifiers)
        {
            if (virtualKey is < 1 or > 255 || ForbiddenRebindKeys.Contains(key))
                return false;
            return (modifiers & 4) == 0 || key is not (Key.Tab or Key.Space or Key.F4);
        }

        /// <summary>
        /// Only modifier-free quick chats block a remap key. A chord such as Ctrl+key does not.
        /// </summary>
        private bool ConflictsWithPlainQuickChat(int key) =>
            QuickChats.Any(item => item.Key == key && item.Modifiers == 0);

        /// <summary>
        /// Checks all three projects, both normal slot keys and custom origins. Custom targets are
        /// not inputs and are ignored.
        /// </summary>
        private bool IsRemapInputKeyUsed(int key) =>
            platformConfig.KeyConfig.Any(config =>
                config.normalKeys.Any(item => item.key == key)
                || config.customKeys.Any(item => item.origin == key));

        /// <summary>
        /// Reports the first failing row. The content rules from `QuickChatRules` come first. Then
        /// modifiers are refused without a key, content without a key, and a key whose content is
        /// blank or whitespace only. A row with neither key nor content is valid.
        /// </summary>
        private bool ValidateQuickChats(out string error)
        {
            foreach (var item in QuickChats)
            {
                if (!QuickChatRules.IsValidContent(item.Content ?? string.Empty))
                {
                    error = $"快捷喊话 {item.Index} 最多 84 个英文、数字或半角符号，或 42 个中文；混合输入英文计 1、中文计 2，且不能换行。";
                    return false;
                }
                if (item.Key == 0 && item.Modifiers != 0)
                {
                    error = $"快捷喊话 {item.Index} 的组合键无效。";
                    return false;
                }
                if (item.Key == 0 && !string.IsNullOrEmpty(item.Content))
                {
                    error = $"快捷喊话 {item.Index} 已填写内容，请设置快捷键，或清空该行内容。";
                    return false;
                }
                if (item.Key != 0 && string.IsNullOrWhiteSpace(item.Content))
                {
                    error = $"快捷喊话 {item.Index} 请填写有效内容（不能只有空格），或清除该行快捷键。";
                    return false;
                }
            }
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// A mapping must have both keys or neither. A mapping changed by `DoNotSame` is always
        /// cleared whole, so only the editor's partial edits can trip this.
        /// </summary>
        private bool ValidateCustomMappings(out string error)
        {
            var incomplete = K3.FirstOrDefault(x => (x.Origin == 0) != (x.New == 0));
            if (incomplete != null)
            {
                error = $"自定义映射 {incomplete.Index} 必须同时设置来源键和目标键。";
                return false;
            }
            error = string.Empty;
            return true;
        }

        #endregion

        #region Diagnostics

        /// <summary>
        /// Backs `QuickChatEnabled`, which `SyncQuickChatConfig` copies into `platformConfig`.
        /// </summary>
        private bool quickChatEnabled;
        /// <summary>
        /// Shared by both diagnostics commands, so only one export or clear runs at a time.
        /// </summary>
        private bool diagnosticsIdle = true;
        private string diagnosticsStatus = string.Empty;
        /// <summary>
        /// Writes a timestamped zip to the desktop on a thread-pool thread. A missing desktop
        /// folder is thrown as an `IOException`, and that error, like an export failure, is
        /// reported in the status along with the log folder. The outer `finally` always marks
        /// diagnostics idle again.
        /// </summary>
        public DelegateCommand ExportDiagnostics => new(async () =>
        {
            if (!DiagnosticsIdle) return;
            DiagnosticsIdle = false;
            try
            {
                string desktopPath;
                try
                {
                    desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    if (!Directory.Exists(desktopPath))
                        throw new IOException("无法访问桌面目录。");
                    var outputPath = Path.Combine(desktopPath, $"8h-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
                    DiagnosticsStatus = "正在打包诊断日志…";
                    var result = await Task.Run(() => PlatformDiagnostics.Export(outputPath));
                    DiagnosticsStatus = result.ExportedCount == 0
                        ? "暂无可打包的诊断日志。"
                        : $"已打包 {result.ExportedCount} 个日志，{result.UnreadableCount} 个无法读取；保存位置：{outputPath}";
                }
                catch (Exception ex)
                {
                    ClientDebugLog.WriteError("client-diagnostics-export-failed", ex);
                    DiagnosticsStatus = "打包失败：" + ex.Message + "\n日志目录：" + PlatformDiagnostics.DirectoryPath;
                }
            }
            finally
            {
                DiagnosticsIdle = true;
            }
        });

        /// <summary>
        /// Deletes logs on a thread-pool thread and reports how many were cleared and how many
        /// retained. If some files could not be deleted, it lists up to five of their names
        /// together with the log folder.
        /// </summary>
        public DelegateCommand ClearDiagnostics => new(async () =>
        {
            if (!DiagnosticsIdle) return;
            DiagnosticsIdle = false;
            try
            {
                DiagnosticsStatus = "正在清理诊断日志…";
                var result = await Task.Run(PlatformDiagnostics.Clear);
                DiagnosticsStatus = $"已清理 {result.ClearedCount} 个日志，保留 {result.RetainedCount} 个运行中或状态不明的日志。";
                if (result.RemainingFiles.Length > 0)
                    DiagnosticsStatus += $"\n{result.RemainingFiles.Length} 个文件无法删除，请手动清理：{string.Join("、", result.RemainingFiles.Take(5))}\n日志目录：{PlatformDiagnostics.DirectoryPath}";
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("client-diagnostics-clear-failed", ex);
                DiagnosticsStatus = "清理失败：" + ex.Message + "\n请手动处理日志目录：" + PlatformDiagnostics.DirectoryPath;
            }
            finally
            {
                DiagnosticsIdle = true;
            }
        });

        /// <summary>
        /// Checked and cleared by both diagnostics commands, and set back to true in their
        /// `finally` blocks.
        /// </summary>
        public bool DiagnosticsIdle
        {
            get => diagnosticsIdle;
            private set => SetProperty(ref diagnosticsIdle, value);
        }

        public string DiagnosticsStatus
        {
            get => diagnosticsStatus;
            private set => SetProperty(ref diagnosticsStatus, value);
        }

        #endregion
        /// <summary>
        /// Prism uses this as the dialog window's title.
        /// </summary>
        public string Title
        {
            get => "设置";
        }

        /// <summary>
        /// Blank input becomes 800X600. Anything from the first ASCII or full-width opening
        /// parenthesis onward is removed, so a labelled desktop entry compares equal to its bare
        /// width-by-height form.
        /// </summary>
        private static string NormalizeResolutionValue(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "800X600";
            var normalized = value.Trim();
            var suffixIndex = normalized.IndexOfAny(['(', '（']);
            if (suffixIndex >= 0)
                normalized = normalized[..suffixIndex].Trim();
            return normalized;
        }

        /// <summary>
        /// Splits on uppercase 'X' only. Input that does not split into two numeric parts yields 0,
        /// which sorts it last.
        /// </summary>
        private static int ParseResolutionWidth(string resolution)
        {
            var parts = resolution.Split('X');
            return parts.Length == 2 && int.TryParse(parts[0], out var width) ? width : 0;
        }

        private static int ParseResolutionHeight(string resolution)
        {
            var parts = resolution.Split('X');
            return parts.Length == 2 && int.TryParse(parts[1], out var height) ? height : 0;
        }
    }
}
