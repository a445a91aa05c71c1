/*
 * Lets the user pick one ready drive or all of them, walks the folder tree on a background thread
 * looking for a valid war3.exe, and returns the chosen hit as the dialog result. The constructor
 * puts an "all drives" entry at index 0 of Drives, and the search depends on it being there.
 * OnStartSearch runs the walk through Task.Run. It shares one CancellationTokenSource with the
 * stop, close and dialog-closed handlers. The worker changes bound properties only through the
 * application dispatcher.
 */
using Prism.Commands;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.IO;
using ValraLor.Client.Utils;
using Prism.Mvvm;

namespace ValraLor.Client.ViewModels
{
    /// <summary>
    /// UseName is the root path that the search walks. DisplayName is the list label, and ToString
    /// returns it so a control with no display binding still shows the label.
    /// </summary>
    public class DriveItem
    {
        public string UseName { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;

        public override string ToString()
        {
            return DisplayName;
        }
    }

    internal class SearchGameDialogViewModel : BindableBase, IDialogAware
    {
        private bool _isSearching;
        private CancellationTokenSource _cts;
        private ObservableCollection<DriveItem> _drives = new ObservableCollection<DriveItem>();
        /// <summary>
        /// Starts on the "all drives" entry. The constructor then picks Drives' first item, which
        /// is the same kind of entry.
        /// </summary>
        private DriveItem _selectedDrive = new DriveItem() { UseName = "所有硬盘", DisplayName = "所有硬盘" };
        private ObservableCollection<string> _foundPaths = new ObservableCollection<string>();
        private string _selectedFoundPath = string.Empty;
        private string _currentSearchPath = "--";

        public string Title => "自动搜索";

        public event Action<IDialogResult> RequestClose;

        public ObservableCollection<DriveItem> Drives
        {
            get { return _drives; }
            set { SetProperty(ref _drives, value); }
        }

        public DriveItem SelectedDrive
        {
            get => _selectedDrive;
            set => SetProperty(ref _selectedDrive, value);
        }

        public ObservableCollection<string> FoundPaths
        {
            get => _foundPaths;
            set
            {
                if (SetProperty(ref _foundPaths, value))
                    RaisePropertyChanged(nameof(HasFoundPaths));
            }
        }

        /// <summary>
        /// This is computed, and ObservableCollection changes do not raise it, so every Clear or
        /// Add on FoundPaths is followed by a manual RaisePropertyChanged.
        /// </summary>
        public bool HasFoundPaths => FoundPaths.Count > 0;

        public string SelectedFoundPath
        {
            get => _selectedFoundPath;
            set => SetProperty(ref _selectedFoundPath, value);
        }

        public string CurrentSearchPath
        {
            get => _currentSearchPath;
            set => SetProperty(ref _currentSearchPath, value);
        }

        public bool IsSearching
        {
            get => _isSearching;
            set
            {
                if (SetProperty(ref _isSearching, value))
                    RaisePropertyChanged(nameof(IsNotSearching));
            }
        }

        public bool IsNotSearching => !_isSearching;

        public DelegateCommand StartSearch { get; }
        public DelegateCommand StopSearch { get; }
        public DelegateCommand CloseDialog { get; }
        public DelegateCommand ConfirmCommand { get; }

        public SearchGameDialogViewModel()
        {
            // 获取所有硬盘源
            var validDriveTypes = new[]
            {
                DriveType.Fixed,
                DriveType.Network,
                DriveType.Removable,
                DriveType.Unknown
            };

            // Drives that are not ready are dropped, such as an empty card reader. CD-ROM and Ram
            // drive types are dropped by the type filter.
            var driveList = DriveInfo.GetDrives()
                .Where(d => d.IsReady && validDriveTypes.Contains(d.DriveType))
                .Select(d =>
                {
                    string label = "";
                    // Reading VolumeLabel can throw on a drive the process cannot read. The label
                    // then stays empty and the entry shows only the name, for example "C:\" rather
                    // than "C:\ (System)".
                    try
                    {
                        label = d.VolumeLabel;
                    }
                    catch
                    {
                        /* Ignore drive access denied or similar */
                    }
                    string display = string.IsNullOrEmpty(label) ? d.Name : $"{d.Name} ({label})";
                    return new DriveItem { UseName = d.Name, DisplayName = display };
                })
                .ToList();

            // 添加所有硬盘选项
            driveList.Insert(0, new DriveItem { UseName = "所有硬盘", DisplayName = "所有硬盘" });
            Drives = new ObservableCollection<DriveItem>(driveList);
            SelectedDrive = Drives.FirstOrDefault() ?? _selectedDrive;

            StartSearch = new DelegateCommand(OnStartSearch);
            StopSearch = new DelegateCommand(OnStopSearch);
            CloseDialog = new DelegateCommand(OnCloseDialog);
            ConfirmCommand = new DelegateCommand(OnConfirm);
        }

        private void OnConfirm()
        {
            if (!string.IsNullOrEmpty(SelectedFoundPath))
            {
                var p = new DialogParameters();
                p.Add("Path", SelectedFoundPath);
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, p));
            }
        }

        /// <summary>
        /// The command handler is async void, so the try block here is the only place that catches
        /// a failure from the worker. The status check runs in order: the found count comes first,
        /// so a stopped search that already found two hits reports those two, not "stopped".
        /// </summary>
        private async void OnStartSearch()
        {
            IsSearching = true;
            FoundPaths.Clear();
            RaisePropertyChanged(nameof(HasFoundPaths));
            // Each run gets a fresh source so an earlier Stop does not cancel the new run. After
            // the await it also tells a stopped run apart from one that finished.
            _cts = new CancellationTokenSource();
            
            CurrentSearchPath = "开始搜索...";

            try
            {
                await Task.Run(() =>
                {
                    SearchForWar3(_cts.Token);
                });

                if (FoundPaths.Count > 0)
                {
                    CurrentSearchPath = $"搜索完毕，找到 {FoundPaths.Count} 个匹配项，请在下方选择。";
                }
                else if (!_cts.IsCancellationRequested)
                {
                    CurrentSearchPath = "搜索完毕，未找到 war3.exe";
                }
                else
                {
                    CurrentSearchPath = "搜索已停止";
                }
            }
            catch (Exception ex)
            {
                CurrentSearchPath = $"搜索出错: {ex.Message}";
            }
            finally
            {
                IsSearching = false;
            }
        }

        /// <summary>
        /// Runs on the worker thread. It picks roots by matching the entry's text, and Skip(1)
        /// drops the index 0 entry so only real drive roots are walked.
        /// </summary>
        private void SearchForWar3(CancellationToken token)
        {
            // 如果点击了“所有硬盘”，就遍历除了第0个(所有硬盘)以外的所有驱动器
            var roots = SelectedDrive.UseName == "所有硬盘"
                ? Drives.Skip(1).Select(d => d.UseName).ToList()
                : new List<string> { SelectedDrive.UseName };

            foreach (var root in roots)
            {
                if (token.IsCancellationRequested) break;
                SearchDirectory(root, token);
            }
        }

        /// <summary>
        /// Searches depth first and recurses once for each level of folder depth. Dispatcher.Invoke
        /// is synchronous, so the worker waits for the UI to show each folder before listing it.
        /// </summary>
        private void SearchDirectory(string path, CancellationToken token)
        {
            if (token.IsCancellationRequested) return;

            Application.Current.Dispatcher.Invoke(() =>
            {
                CurrentSearchPath = path;
            });

            try
            {
                // 先判断本目录下有没有 war3.exe
                var exes = Directory.GetFiles(path, "war3.exe");
                // Only exes[0] is ever used. The folder counts as a hit only if both
                // War3RuntimeEnvironment checks pass, and the version value they return is thrown
                // away.
                if (exes.Length > 0)
                {
                    if (War3RuntimeEnvironment.HasRequiredInstallationFiles(path) &&
                        War3RuntimeEnvironment.IsSupportedInstallationVersion(path, out _))
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            FoundPaths.Add(exes[0]);
                            RaisePropertyChanged(nameof(HasFoundPaths));
                            // The first hit is preselected so Confirm works without the user
                            // choosing one. Later hits are only added to the list.
                            if (string.IsNullOrEmpty(SelectedFoundPath))
                            {
                                SelectedFoundPath = exes[0];
                            }
                        });
                    }
                }

                // 递归搜索子文件夹
                var subdirs = Directory.GetDirectories(path);
                foreach (var sub in subdirs)
                {
                    // Cancellation is checked here and when a folder is entered, so Stop takes
                    // effect within the current folder listing.
                    if (token.IsCancellationRequested) break;
                    // 避免搜索系统目录消耗太长时间，忽略特定系统目录以加快速度
                    if (sub.Contains("System Volume Information") || sub.Contains("$RECYCLE.BIN") || sub.Contains("Windows"))
                        continue;
                    
                    // If this call throws, only that subfolder's branch is lost. Its own catch
                    // blocks absorb the error, and this loop goes on with the next sibling.
                    SearchDirectory(sub, token);
                }
            }
            catch (UnauthorizedAccessException)
            {
                // 忽略无权限访问的目录
            }
            catch (Exception)
            {
                // 搜索部分忽略其它意外错误（如路径过长或虚拟硬盘挂接问题）
            }
        }

        private void OnStopSearch()
        {
            // _cts is null until the first search starts, and a source that is already cancelled
            // is left alone.
            if (_cts != null && !_cts.IsCancellationRequested)
            {
                _cts.Cancel();
            }
        }

        private void OnCloseDialog()
        {
            OnStopSearch(); // 确保如果没搜完强制关闭也能停掉后台任务
            // Closes with Cancel and no parameters, so the caller gets no path.
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>
        /// Runs however the dialog closes, including the window's own close button, so the
        /// background walk is always told to stop.
        /// </summary>
        public void OnDialogClosed()
        {
            OnStopSearch();
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
        }
    }
}
