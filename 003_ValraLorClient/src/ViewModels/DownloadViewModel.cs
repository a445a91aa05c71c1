/*
 * Drives the download center dialog, which has a tab of active rows and a tab of installed maps.
 * The active rows come from a static list shared by every instance. The installed tab is rebuilt
 * by scanning the map folder against DataManage.Maps. Opening the dialog subscribes to the shared
 * list and to each of its rows so the compact summary stays current, and closing removes those
 * subscriptions. Tab switches and deletions refresh the disk usage readout for the drive that
 * holds the map folder. Deletion skips maps that are still downloading and also removes older file
 * names that the hub returns for each map.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.Collections.Specialized;
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Models;
using ValraLor.Client.Utils;
using ValraLor.Client.Views;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Wpf.Ui.Controls;

namespace ValraLor.Client.ViewModels
{
    internal class DownloadViewModel : BindableBase, IDialogAware
    {
        private IDialogService dialogService;
        private bool isCompactMode = false;
        /// <summary>
        /// Index of the visible tab: 0 lists active downloads and 1 lists installed maps;
        /// SetTabCommand and D branch on it.
        /// </summary>
        private int selectedTab = 0; // 0: 下载中, 1: 已安装
        private ObservableCollection<DownloadM> installedGames = new ObservableCollection<DownloadM>();
        private string driveName = "";
        private string driveSpace = "";
        private double driveUsagePercent = 0;
        /// <summary>
        /// Default usage bar brush; RefreshDriveInfo swaps it by usage threshold and restores this
        /// value whenever drive details cannot be read.
        /// </summary>
        private Brush driveUsageBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00A2FF")!);

        public DownloadViewModel(IDialogService dialogService)
        {
            this.dialogService = dialogService;
        }
        //地图列表
        public ObservableCollection<DownloadM> Downloads
        {
            get => downloads;
            set { SetProperty(ref downloads, value); }
        }
        /// <summary>
        /// Static, so every view model instance sees the same rows, and the Downloads setter
        /// replaces this reference for all of them.
        /// </summary>
        public static ObservableCollection<DownloadM> downloads = new ObservableCollection<DownloadM>();
        public bool IsCompactMode
        {
            get => isCompactMode;
            set { SetProperty(ref isCompactMode, value); }
        }
        /// <summary>
        /// The head of the shared list is what the compact view shows; it is null when the list is
        /// empty.
        /// </summary>
        public DownloadM? CurrentDownload => Downloads.FirstOrDefault();
        /// <summary>
        /// With zero or one row the text omits the count, and with three rows it includes 3.
        /// Neither this property nor CurrentDownload notifies on its own, so RaiseCompactProperties
        /// must be called when the list or its head row changes.
        /// </summary>
        public string CompactSummary => Downloads.Count <= 1 ? "已进入下载队列，点击" : $"已进入下载队列共 {Downloads.Count} 项，点击";
        public int SelectedTab
        {
            get => selectedTab;
            set { SetProperty(ref selectedTab, value); }
        }
        public ObservableCollection<DownloadM> InstalledGames
        {
            get => installedGames;
            set { SetProperty(ref installedGames, value); }
        }
        public string DriveName
        {
            get => driveName;
            set { SetProperty(ref driveName, value); }
        }
        public string DriveSpace
        {
            get => driveSpace;
            set { SetProperty(ref driveSpace, value); }
        }
        public double DriveUsagePercent
        {
            get => driveUsagePercent;
            set { SetProperty(ref driveUsagePercent, value); }
        }
        public Brush DriveUsageBrush
        {
            get => driveUsageBrush;
            set { SetProperty(ref driveUsageBrush, value); }
        }

        /// <summary>
        /// Refreshes the disk readout on every click, then switches tabs only when the parameter
        /// parses as an integer. Choosing tab 1 rebuilds the installed list from disk each time.
        /// </summary>
        public DelegateCommand<string> SetTabCommand => new((o) =>
        {
            RefreshDriveInfo();
            if (int.TryParse(o, out int tab))
            {
                SelectedTab = tab;
                if (tab == 1) // 进入已安装
                {
                    LoadInstalledGames();
                }
            }
        });

        /// <summary>
        /// Reports free and total space in GB for the drive that holds the map folder and picks the
        /// usage bar brush. If the drive cannot be resolved, is not ready or throws, the method
        /// falls through to the placeholder values at the end; exceptions are logged first.
        /// </summary>
        private void RefreshDriveInfo()
        {
            var mapDirectory = DataManage.Setting.path127 + "Maps\\8h\\";
            if (string.IsNullOrEmpty(mapDirectory))
            {
                DriveName = "--";
                DriveSpace = "-- / --";
                DriveUsagePercent = 0;
                DriveUsageBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00A2FF")!);
                return;
            }
            try
            {
                var root = Path.GetPathRoot(mapDirectory);
                if (!string.IsNullOrEmpty(root))
                {
                    var drive = new DriveInfo(root);
                    if (drive.IsReady)
                    {
                        DriveName = drive.Name.TrimEnd('\\');
                        var free = $"{Math.Round(drive.AvailableFreeSpace / 1024.0 / 1024.0 / 1024.0, 2)} GB";
                        var total = $"{Math.Round(drive.TotalSize / 1024.0 / 1024.0 / 1024.0, 2)} GB";
                        DriveSpace = free + " / " + total;
                        // Usage is the used share of total size, rounded to two decimals. For 500
                        // GB total and 100 GB free it is 80, which picks the middle brush because
                        // it is at least 65 but below 85. A zero total gives 0 instead of dividing
                        // by zero.
                        DriveUsagePercent = drive.TotalSize > 0 ? Math.Round(((double)(drive.TotalSize - drive.AvailableFreeSpace) / drive.TotalSize) * 100, 2) : 0;
                        if (DriveUsagePercent >= 85)
                            DriveUsageBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF0000")!);
                        else if (DriveUsagePercent >= 65)
                            DriveUsageBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFB347")!);
                        else
                            DriveUsageBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00A2FF")!);
                        // Returning here stops the placeholder reset below from overwriting the
                        // values just set.
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("client-download-disk-refresh-failed", ex);
            }
            DriveName = "--";
            DriveSpace = "-- / --";
            DriveUsagePercent = 0;
            DriveUsageBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00A2FF")!);
        }

        /// <summary>
        /// A map counts as installed when the folder holds a .w3x named by its omd5 or nmd5, or
        /// when GetRelatedMapFiles finds any of its files. Files with no matching entry in
        /// DataManage.Maps are never listed.
        /// </summary>
        private void LoadInstalledGames()
        {
            InstalledGames.Clear();
            var mapDirectory = DataManage.Setting.path127 + "Maps\\8h\\";
            RefreshDriveInfo();
            // A missing folder leaves the list empty, because it was cleared above.
            if (!Directory.Exists(mapDirectory)) return;
            var localMaps = Directory.GetFiles(mapDirectory, "*.w3x")
                .Select(f => Path.GetFileNameWithoutExtension(f))
                .ToHashSet();
            foreach (var map in DataManage.Maps)
            {
                var files = GetRelatedMapFiles(mapDirectory, map).ToList();
                if (localMaps.Contains(map.omd5) || localMaps.Contains(map.nmd5) || files.Count > 0)
                {
                    var length = files.Sum(GetFileLength);
                    // Size is the sum of the related files in MB with two decimals; for example,
                    // 52,428,800 bytes gives 50 MB. Unreadable files count as 0, and a total of 0
                    // shows "/".
                    var totalStr = length > 0 ? $"{Math.Round(length / 1024.0 / 1024.0, 2)} MB" : "/";
                    InstalledGames.Add(new DownloadM()
                    {
                        name = map.name,
                        mapId = map.mapId,
                        total = totalStr,
                    });
                }
            }
        }
        //切换暂停/播放
        public DelegateCommand<DownloadM> TogglePauseCommand => new DelegateCommand<DownloadM>((model) =>
        {
            // Rows with CanPause false, or with no active download service for their mapId, are
            // ignored.
            if (model == null || !model.CanPause)
                return;
            if (MapDownloadService.ActiveDownloads.TryGetValue(model.mapId, out var downloadService))
            {
                if (downloadService.IsPaused)
                {
                    downloadService.Resume();
                    model.PlayPauseIcon = SymbolRegular.Pause16;
                }
                else
                {
                    downloadService.Pause();
                    model.PlayPauseIcon = SymbolRegular.Play16;
                    // Pausing replaces the speed text with the paused label; resuming does not
                    // reset it here.
                    model.Speed = "已暂停";
                }
            }
        });

        //删除地图
        public DelegateCommand<object> D => new(async (object o) =>
        {
            // Installed tab: deletes every ticked row after confirmation. The selection is
            // captured before the dialog opens, so ticks changed while the dialog is showing do
            // not change what gets deleted.
            if (SelectedTab == 1) // 已安装模式
            {
                var selectedGames = InstalledGames.Where((g) => g.IsSelected).ToList();
                if (selectedGames.Count == 0)
                {
                    return;
                }
                dialogService.ShowDialog("MyDialog", new DialogParameters { { "data", "确定要删除已勾选的地图吗？" }, { "autoClose", false } }, async result =>
                {
                    if (result.Result == ButtonResult.OK)
                    {
                        foreach (var game in selectedGames)
                        {
                            // Maps that are still downloading are skipped, and their rows stay in
                            // the list.
                            if (MapDownloadService.DownloadingMapIds.ContainsKey(game.mapId)) continue; // 下载中不删
                            var map = DataManage.Maps.FirstOrDefault(x => x.mapId == game.mapId);
                            if (map != null)
                            {
                                var mapDirectory = DataManage.Setting.path127 + "maps\\8h\\";
                                try
                                {
                                    foreach (var file in GetRelatedMapFiles(mapDirectory, map))
                                    {
                                        DeleteFileIfExists(file);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    ClientDebugLog.WriteError("client-download-map-delete-failed", ex);
                                    // If removing any related file fails, the error is logged and
                                    // this row stays in the list, and the old-name cleanup below
                                    // is skipped.
                                    continue;
                                }
                                try
                                {
                                    // The hub returns earlier file names for the map, and each one
                                    // is deleted as a .w3x in the same folder. A failed call is
                                    // only logged, so the row is still removed.
                                    var oldMd5s = await MySignalr.Invoke<IEnumerable<string>>(DataManage.Hub, "OldMd5", map.mapId);
                                    foreach (var item in oldMd5s)
                                    {
                                        DeleteMapFileInDirectory(mapDirectory, item);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    ClientDebugLog.WriteError("client-download-old-map-delete-failed", ex);
                                }
                            }
                            // Removal goes through the dispatcher so that the bound collection is
                            // changed on the UI thread.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                InstalledGames.Remove(game);
                            });
                        }
                        // Disk figures are updated once, after the whole batch.
                        RefreshDriveInfo();
                    }
                });
            }
            else // 下载中模式
            {
                // Downloading tab: the parameter must be a boxed int mapId, and anything else does
                // nothing. A map that is still downloading keeps its row and shows a wait message
                // instead.
                if (o is int i)
                {
                    if (MapDownloadService.DownloadingMapIds.ContainsKey(i))
                    {
                        dialogService.ShowDialog("MyDialog", new DialogParameters { { "data", "等待下载更新完成后再删除" } });
                        return;
                    }
                    var data = downloads.First(x => x.mapId == i);
                    // The row leaves the shared list before any file work, so it disappears even
                    // if the hub call fails. In this branch only the names returned by the hub are
                    // deleted.
                    downloads.Remove(data);
                    try
                    {
                        var map = DataManage.Maps.First(x => x.mapId == data.mapId);
                        foreach (var item in await MySignalr.Invoke<IEnumerable<string>>(DataManage.Hub, "OldMd5", map.mapId))
                        {
                            DeleteMapFileInDirectory(DataManage.Setting.path127 + "maps\\8h\\", item);
                        }
                    }
                    catch (Exception ex)
                    {
                        ClientDebugLog.WriteError("client-download-old-map-delete-failed", ex);
                    }
                }
            }
        });

        private static void DeleteFileIfExists(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Rejects any name that contains a directory part, because Path.GetFileName would then
        /// differ from the full name; only a file directly inside the directory can be deleted. The
        /// directory string must end with a separator, since it is joined by plain concatenation.
        /// </summary>
        private static void DeleteMapFileInDirectory(string directory, string name)
        {
            var fileName = name + ".w3x";
            if (Path.GetFileName(fileName) != fileName)
            {
                return;
            }
            DeleteFileIfExists(directory + fileName);
        }

        /// <summary>
        /// Gathers every existing file for a map: the omd5 and nmd5 .w3x files, any .w3x named with
        /// the mapId and an underscore, and matching .8hpatch files in the patch subfolder. The
        /// case-insensitive set keeps a single entry when more than one rule matches the same file.
        /// For mapId 12, the pattern matches 12_a.w3x but not 123_a.w3x.
        /// </summary>
        private static IEnumerable<string> GetRelatedMapFiles(string mapDirectory, Map map)
        {
            if (!Directory.Exists(mapDirectory))
            {
                return Array.Empty<string>();
            }

            var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddIfExists(files, Path.Combine(mapDirectory, map.omd5 + ".w3x"));
            AddIfExists(files, Path.Combine(mapDirectory, map.nmd5 + ".w3x"));

            foreach (var file in Directory.GetFiles(mapDirectory, $"{map.mapId}_*.w3x"))
            {
                files.Add(file);
            }

            var patchDirectory = Path.Combine(mapDirectory, "patch");
            if (Directory.Exists(patchDirectory))
            {
                foreach (var file in Directory.GetFiles(patchDirectory, $"{map.mapId}_*.8hpatch"))
                {
                    files.Add(file);
                }
            }

            return files;
        }

        /// <summary>
        /// Skips blank paths and paths absent from disk, so only real files enter the set.
        /// </summary>
        private static void AddIfExists(HashSet<string> files, string path)
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                files.Add(path);
            }
        }

        /// <summary>
        /// Returns 0 for a file that vanishes or cannot be read between listing and sizing, so one
        /// bad file does not abort the total.
        /// </summary>
        private static long GetFileLength(string path)
        {
            try
            {
                return new FileInfo(path).Length;
            }
            catch (IOException)
            {
                return 0;
            }
            catch (UnauthorizedAccessException)
            {
                return 0;
            }
        }

        //关闭
        public DelegateCommand Close => new(() =>
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        });

        /// <summary>
        /// Closes the compact dialog first, then opens the full download dialog without blocking,
        /// through the dialog service.
        /// </summary>
        public DelegateCommand OpenCompactDetail => new(() =>
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            dialogService.Show("Download", new DialogParameters { { "data", "Download" } }, null);
        });

        // -------- 关键：全选绑定 ---------
        public bool IsAllSelected
        {
            get => isAllSelected;
            set
            {
                // Only a real change pushes the value down to every installed row; ticking rows
                // one by one does not update this flag.
                if (SetProperty(ref isAllSelected, value))
                {
                    // 全选同步数据
                    foreach (var item in InstalledGames)
                        item.IsSelected = value;
                }
            }
        }
        private bool isAllSelected = false;
        public string Title => "下载中心";

        public event Action<IDialogResult> RequestClose;
        public bool CanCloseDialog() => true;

        //关闭返回
        public void OnDialogClosed()
        {
            // The shared list outlives this dialog, so the handlers added in OnDialogOpened are
            // removed here; otherwise a closed view model would keep reacting to row changes. The
            // mask is hidden only outside compact mode, because compact mode never showed it.
            downloads.CollectionChanged -= Downloads_CollectionChanged;
            foreach (var item in downloads)
            {
                item.PropertyChanged -= DownloadItem_PropertyChanged;
            }
            if (System.Windows.Application.Current.MainWindow is MainWindow window &&
                window.FindName("DialogMaskLayer") is Grid maskLayer &&
                !IsCompactMode)
            {
                maskLayer.Visibility = Visibility.Collapsed;
            }
        }

        //打开时
        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Compact mode is on only when the parameters carry a true compactMode value, and the
            // mask layer is shown only for the full view.
            IsCompactMode = parameters.TryGetValue("compactMode", out bool compact) && compact;
            if (System.Windows.Application.Current.MainWindow is MainWindow window &&
                window.FindName("DialogMaskLayer") is Grid maskLayer)
            {
                maskLayer.Visibility = IsCompactMode ? Visibility.Collapsed : Visibility.Visible;
            }
            // Subscribes to the list and to each row already in it; OnDialogClosed undoes both
            // subscriptions.
            downloads.CollectionChanged += Downloads_CollectionChanged;
            foreach (var item in downloads)
            {
                item.PropertyChanged += DownloadItem_PropertyChanged;
            }
            RaiseCompactProperties();
            RefreshDriveInfo();
        }

        /// <summary>
        /// Keeps row subscriptions in step with the list by unsubscribing removed rows and
        /// subscribing added ones. In compact mode an emptied list closes the dialog; otherwise the
        /// compact texts are raised again.
        /// </summary>
        private void Downloads_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (DownloadM item in e.OldItems)
                {
                    item.PropertyChanged -= DownloadItem_PropertyChanged;
                }
            }

            if (e.NewItems != null)
            {
                foreach (DownloadM item in e.NewItems)
                {
                    item.PropertyChanged += DownloadItem_PropertyChanged;
                }
            }

            if (IsCompactMode && downloads.Count == 0)
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            }
            else
            {
                RaiseCompactProperties();
            }
        }

        private void DownloadItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only changes on the head row, or a name change on any row, affect the compact texts,
            // so progress ticks on other rows do not raise them again.
            if (sender == CurrentDownload || e.PropertyName == nameof(DownloadM.name))
            {
                RaiseCompactProperties();
            }
        }

        private void RaiseCompactProperties()
        {
            RaisePropertyChanged(nameof(CurrentDownload));
            RaisePropertyChanged(nameof(CompactSummary));
        }
    }
}
