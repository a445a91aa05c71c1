/*
 * Backs a Prism dialog that shows a message with one or two buttons, optional danger colouring and
 * an optional countdown that closes it as Cancel. OnDialogOpened first resets every layout
 * property to its default and then applies the dialog parameters, so an instance shown again
 * carries nothing over from an earlier showing. The DispatcherTimer created there only starts when
 * OnDialogShown runs, and OnDialogClosed stops and drops it. Two static slots remember the open
 * dialog registered as restore or map update, so static methods can update or close that instance
 * from elsewhere.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Windows;
using System.Windows.Threading;

namespace ValraLor.Client.ViewModels
{
    internal class MyDialogViewModel : BindableBase, IDialogAware
    {
        private readonly IDialogService dialogService;
        private const int DefaultAutoCloseSeconds = 10;
        /// <summary>
        /// Holds the open dialog whose "dialogKey" parameter was exactly "RestoreArchive"; a later
        /// dialog with the same key overwrites it.
        /// </summary>
        private static MyDialogViewModel? ActiveRestoreDialog;
        private static MyDialogViewModel? ActiveMapUpdateDialog;
        /// <summary>
        /// Once SuppressMapUpdateNoticesAndCloseActive sets it, nothing in this class resets it;
        /// callers read it through AreMapUpdateNoticesSuppressed.
        /// </summary>
        private static bool mapUpdateNoticesSuppressed;
        private string dialogKey = string.Empty;
        private bool autoClose = true;
        /// <summary>
        /// A change also raises ButtonRightDisplay, because that text gains or loses the countdown
        /// suffix.
        /// </summary>
        public bool AutoClose
        {
            get => autoClose;
            set
            {
                if (SetProperty(ref autoClose, value))
                    RaisePropertyChanged(nameof(ButtonRightDisplay));
            }
        }
        private Visibility rightButtonVisibility = Visibility.Visible;

        public Visibility RightButtonVisibility
        {
            get => rightButtonVisibility;
            set => SetProperty(ref rightButtonVisibility, value);
        }
        private Visibility closeButtonVisibility = Visibility.Visible;

        public Visibility CloseButtonVisibility
        {
            get => closeButtonVisibility;
            set => SetProperty(ref closeButtonVisibility, value);
        }
        private int buttonSpacingColumnWidth = 30;

        public int ButtonSpacingColumnWidth
        {
            get => buttonSpacingColumnWidth;
            set => SetProperty(ref buttonSpacingColumnWidth, value);
        }
        private int leftButtonColumnSpan = 1;

        public int LeftButtonColumnSpan
        {
            get => leftButtonColumnSpan;
            set => SetProperty(ref leftButtonColumnSpan, value);
        }
        private Visibility buttonAreaVisibility = Visibility.Visible;

        public Visibility ButtonAreaVisibility
        {
            get => buttonAreaVisibility;
            set => SetProperty(ref buttonAreaVisibility, value);
        }
        /// <summary>
        /// Every place that sets this height uses 88, including when the button area is collapsed.
        /// </summary>
        private GridLength buttonAreaHeight = new GridLength(88);

        public GridLength ButtonAreaHeight
        {
            get => buttonAreaHeight;
            set => SetProperty(ref buttonAreaHeight, value);
        }
        private string primaryButtonBackground = "#1976D2";
        private string primaryButtonBorderBrush = "#1976D2";

        public string PrimaryButtonBackground
        {
            get => primaryButtonBackground;
            set => SetProperty(ref primaryButtonBackground, value);
        }
        public string PrimaryButtonBorderBrush
        {
            get => primaryButtonBorderBrush;
            set => SetProperty(ref primaryButtonBorderBrush, value);
        }
        /// <summary>
        /// Seconds left before auto close; each change refreshes ButtonRightDisplay.
        /// </summary>
        private int remain = 0;
        public int Remain
        {
            get => remain;
            set
            {
                if (SetProperty(ref remain, value))
                    RaisePropertyChanged(nameof(ButtonRightDisplay));
            }
        }
        private string dialogTitle = "平台提示";
        public string DialogTitle
        {
            get => dialogTitle;
            set => SetProperty(ref dialogTitle, value);
        }
        private double dialogWidth = 440;
        public double DialogWidth
        {
            get => dialogWidth;
            set => SetProperty(ref dialogWidth, value);
        }
        private double dialogMinHeight = 260;
        public double DialogMinHeight
        {
            get => dialogMinHeight;
            set => SetProperty(ref dialogMinHeight, value);
        }
        private double dialogMaxWidth = 640;
        public double DialogMaxWidth
        {
            get => dialogMaxWidth;
            set => SetProperty(ref dialogMaxWidth, value);
        }
        public MyDialogViewModel(IDialogService dialogService)
        {
            this.dialogService = dialogService;
        }

        /// <summary>
        /// Fixed value; the visible heading binds to DialogTitle instead.
        /// </summary>
        public string Title => "MessageBox";

        public event Action<IDialogResult>? RequestClose;

        private string text = string.Empty;
        public string Text { get => text; set => SetProperty(ref text, value); }

        private string buttonLeft = "确定";
        private string buttonRight = "取消";
        public string ButtonLeft
        {
            get => buttonLeft;
            set => SetProperty(ref buttonLeft, value);
        }
        public string ButtonRight
        {
            get => buttonRight;
            set
            {
                if (SetProperty(ref buttonRight, value))
                    RaisePropertyChanged(nameof(ButtonRightDisplay));
            }
        }
        /// <summary>
        /// Example: with ButtonRight "取消", AutoClose true and Remain 7, this yields "取消(7)"; with
        /// AutoClose false it is the plain button text.
        /// </summary>
        public string ButtonRightDisplay
        {
            get
            {
                if (!AutoClose)
                    return ButtonRight;
                return $"{ButtonRight}({Remain})";
            }
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // A missing "data" value comes back as null and becomes empty text.
            var data = parameters.GetValue<string>("data");
            Text = data ?? string.Empty;
            string? title;
            DialogTitle = parameters.TryGetValue<string>("title", out title)
                ? title
                : "平台提示";
            double width;
            DialogWidth = parameters.TryGetValue<double>("width", out width) ? width : 440;
            double minHeight;
            DialogMinHeight = parameters.TryGetValue<double>("minHeight", out minHeight)
                ? minHeight
                : 260;
            double maxWidth;
            DialogMaxWidth = parameters.TryGetValue<double>("maxWidth", out maxWidth)
                ? maxWidth
                : 640;
            string? identifyingKey;
            dialogKey = parameters.TryGetValue<string>("dialogKey", out identifyingKey)
                ? identifyingKey
                : string.Empty;
            //默认按钮文本
            ButtonLeft = "确定"; ButtonRight = "取消";
            // The defaults are restored before any option is read, so a reused instance does not
            // keep a single-button layout or danger colours from a previous opening.
            RightButtonVisibility = Visibility.Visible;
            CloseButtonVisibility = Visibility.Visible;
            ButtonAreaVisibility = Visibility.Visible;
            ButtonAreaHeight = new GridLength(88);
            ButtonSpacingColumnWidth = 30;
            LeftButtonColumnSpan = 1;
            PrimaryButtonBackground = "#1976D2";
            PrimaryButtonBorderBrush = "#1976D2";
            //获取执行文本
            if (parameters.TryGetValue<Tuple<string, string>>("bs", out var bs))
            {
                // A two-string tuple under "bs" sets both labels. A one-string tuple under the
                // same key shows only the left button, which then spans all three columns with no
                // spacer.
                ButtonLeft = bs.Item1; ButtonRight = bs.Item2;
            }
            //只有单个按钮
            else if (parameters.TryGetValue<Tuple<string>>("bs", out var bs1))
            {
                ButtonLeft = bs1.Item1;
                RightButtonVisibility = Visibility.Hidden;
                ButtonSpacingColumnWidth = 0;
                LeftButtonColumnSpan = 3;
            }
            if (parameters.TryGetValue<bool>("danger", out var dangerConfirm) && dangerConfirm)
            {
                PrimaryButtonBackground = "#C62828";
                PrimaryButtonBorderBrush = "#C62828";
            }
            // With hideButtons the button area collapses and the close button is hidden, so the
            // dialog closes only through the timer or a static close call.
            if (parameters.TryGetValue<bool>("hideButtons", out var hideButtons) && hideButtons)
            {
                ButtonAreaVisibility = Visibility.Collapsed;
                ButtonAreaHeight = new GridLength(88);
                CloseButtonVisibility = Visibility.Hidden;
            }
            // Only the two exact keys, compared ordinally, register this instance in a static
            // slot; any other non-blank key is stored but not registered.
            if (!string.IsNullOrWhiteSpace(dialogKey))
            {
                if (string.Equals(dialogKey, "RestoreArchive", StringComparison.Ordinal))
                    ActiveRestoreDialog = this;
                else if (string.Equals(dialogKey, "MapUpdate", StringComparison.Ordinal))
                    ActiveMapUpdateDialog = this;
            }
            // Auto close is on unless the caller passes "autoClose" as false.
            if (parameters.TryGetValue<bool>("autoClose", out var autoCloseValue))
                AutoClose = autoCloseValue;
            else
                AutoClose = true;
            // This exact message forces a single left button and turns auto close off; clicking
            // that button later opens the "Set" dialog through Command.
            if (Text == "未设置游戏路径")
            {
                AutoClose = false; ButtonLeft = "打开平台设置";
                RightButtonVisibility = Visibility.Hidden;
                ButtonSpacingColumnWidth = 0;
                LeftButtonColumnSpan = 3;
            }
            // Any earlier timer is stopped before a new one replaces it, so only one Tick handler
            // stays live. Without "autoCloseSeconds", Remain starts at 10. The timer is not
            // started here.
            if (AutoClose)
            {
                timer?.Stop();
                timer = new DispatcherTimer()
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                Remain = parameters.TryGetValue<int>("autoCloseSeconds", out var seconds)
                    ? seconds
                    : DefaultAutoCloseSeconds;
                timer.Tick += Timer_Tick;
            }
            else
            {
                timer?.Stop();
                Remain = 0;
            }
        }

        /// <summary>
        /// Starts the countdown; without this call the timer made in OnDialogOpened never ticks. It
        /// is internal, so the view side must call it after the dialog appears.
        /// </summary>
        internal void OnDialogShown()
        {
            if (AutoClose)
                timer?.Start();
        }

        /// <summary>
        /// Does nothing when no restore dialog is open.
        /// </summary>
        public static void UpdateRestoreDialog(string title, string message, bool completed)
        {
            MyDialogViewModel? dialog = ActiveRestoreDialog;
            if (dialog == null)
                return;

            dialog.ApplyRestoreDialogUpdate(title, message, completed);
        }

        public static void CloseActiveMapUpdateDialog()
        {
            // Closes with ButtonResult.None; both null checks make it a no-op when no map update
            // dialog is open or nothing listens to RequestClose.
            ActiveMapUpdateDialog?.RequestClose?.Invoke(new DialogResult(ButtonResult.None));
        }

        public static void SuppressMapUpdateNoticesAndCloseActive()
        {
            mapUpdateNoticesSuppressed = true;
            CloseActiveMapUpdateDialog();
        }

        public static bool HasActiveRestoreDialog => ActiveRestoreDialog != null;
        public static bool HasActiveMapUpdateDialog => ActiveMapUpdateDialog != null;
        public static bool AreMapUpdateNoticesSuppressed => mapUpdateNoticesSuppressed;

        /// <summary>
        /// Any update turns auto close off for the rest of the dialog's life. A blank title or a
        /// null message leaves the current value. When not completed, the buttons and the close
        /// button are hidden, so the dialog stays open until a completed update arrives. A
        /// completed update shows one full-width acknowledgement button and the close button.
        /// </summary>
        private void ApplyRestoreDialogUpdate(string title, string message, bool completed)
        {
            if (!string.IsNullOrWhiteSpace(title))
                DialogTitle = title;
            if (message != null)
                Text = message;
            AutoClose = false;
            timer?.Stop();
            Remain = 0;

            if (!completed)
            {
                ButtonAreaVisibility = Visibility.Collapsed;
                ButtonAreaHeight = new GridLength(88);
                CloseButtonVisibility = Visibility.Hidden;
                return;
            }

            ButtonAreaVisibility = Visibility.Visible;
            ButtonAreaHeight = new GridLength(88);
            ButtonSpacingColumnWidth = 0;
            LeftButtonColumnSpan = 3;
            ButtonLeft = "知道了";
            RightButtonVisibility = Visibility.Hidden;
            CloseButtonVisibility = Visibility.Visible;
        }
        /// <summary>
        /// A new command is built each time the property is read. A true argument closes with OK,
        /// false closes with Cancel, and a non-bool argument is ignored. For the path-not-set
        /// message, OK also opens the "Set" dialog with data "Set" after close is requested.
        /// </summary>
        public DelegateCommand<object> Command => new(delegate (object b)
        {
            if (b is bool c)
            {
                if (c)
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
                    if (Text == "未设置游戏路径")
                        dialogService.Show("Set", new DialogParameters { { "data", "Set" } }, null);
                }
                else
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            }
        });

        private DispatcherTimer? timer;

        public bool CanCloseDialog()
        {
            return true;
        }
        /// <summary>
        /// 计时器：定时回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Timer_Tick(object? sender, EventArgs e)
        {
            // Ignores ticks that arrive after auto close was turned off or the timer was stopped.
            if (!AutoClose || timer is not { IsEnabled: true })
                return;

            // Example: Remain 10 counts down to 0 over ten ticks, one second apart, then the timer
            // stops and the dialog closes with Cancel. A starting Remain of 0 or less closes on
            // the first tick.
            if (Remain > 0)
                Remain--;
            if (Remain <= 0)
            {
                timer?.Stop();
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            }
        }

        /// <summary>
        /// Stopping and dropping the timer ends the countdown. Each static slot is cleared only if
        /// it still points at this instance, so a newer dialog registered under the same key stays
        /// reachable.
        /// </summary>
        public void OnDialogClosed()
        {
            timer?.Stop();
            timer = null;
            if (ReferenceEquals(ActiveRestoreDialog, this))
                ActiveRestoreDialog = null;
            if (ReferenceEquals(ActiveMapUpdateDialog, this))
                ActiveMapUpdateDialog = null;
        }

        /// <summary>
        /// The close button reports ButtonResult.None, unlike Cancel from the right button or the
        /// countdown.
        /// </summary>
        public DelegateCommand Close => new DelegateCommand(delegate ()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.None));
        });
    }
}
