/*
 * Drives a login dialog that also hosts account registration and password reset, storing
 * remembered accounts and login preferences through FreeSql and talking to the server through
 * DataManage. The constructor loads preferences, prefills the most recent remembered account and
 * starts InitializeLoginStateAsync, which asks the server whether login is allowed and prepares
 * the local runtime before any automatic login. Server refusals put the view into a blocking
 * overlay described by LoginBlockKind, MaintenanceTitle and MaintenanceReason, and some paths let
 * the user retry or continue past it. The register and reset forms share one validation pipeline
 * keyed by field names, and a submitted-value snapshot is compared against current input so late
 * server answers never overwrite newer edits. SMS cooldowns live in a per-phone deadline map that
 * a one-second DispatcherTimer refreshes while any deadline is pending.
 */
using FreeSql;
using Notification.Wpf;
using ValraLor.Client.Models;
using ValraLor.Client.Utils;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ValraLor.Client.Diagnostics;
using ValraLor.ServerCommon;
using ClientUser = ValraLor.Client.Models.ClientUser;


namespace ValraLor.Client.ViewModels
{
    /// <summary>
    /// Prism dialog view model: the dialog closes through RequestClose with ButtonResult.OK only
    /// after a successful login, and with ButtonResult.No from the close command.
    /// </summary>
    class LoginViewModel : BindableBase, IDialogAware
    {

        /// <summary>
        /// Serves both as the fallback overlay text when the server gives no reason and as one of
        /// the substrings IsLoginDisabledMessage matches.
        /// </summary>
        private const string LoginDisabledMessage = "暂不允许登录游戏";
        private const string SmsSendSuccessMessage = "发送成功";
        /// <summary>
        /// A successful SMS response body is either the bare success text or this prefix followed
        /// by an extra note, which RequestSmsCodeAsync strips off and shows in a dialog.
        /// </summary>
        private const string SmsSendSuccessPrefix = SmsSendSuccessMessage + "\n";
        /// <summary>
        /// Caps both the in-memory remembered list and the stored history rows;
        /// RememberLoginAccount deletes the oldest rows beyond it.
        /// </summary>
        private const int MaxRememberedAccountCount = 5;
        private readonly IFreeSql db;
        private readonly INotificationManager notificationManager;
        private readonly Setting setting;
        private readonly IDialogService dialogService;
        /// <summary>
        /// Created stopped in the constructor; RefreshSmsCountdowns starts it while any SMS
        /// deadline is pending and stops it once the map is empty.
        /// </summary>
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Set while the server login-state check runs so the Login command ignores clicks until
        /// the check has finished.
        /// </summary>
        private bool _isCheckingMaintenance;
        /// <summary>
        /// Result of the last runtime preparation, passed to DataManage.SignalrBuild at login;
        /// false means the runtime could not be prepared or the user chose to continue without it.
        /// </summary>
        private bool _canStartLocalServerConnect;
        private bool _hasShownRequiredComponentsWarning;
        /// <summary>
        /// Maps a trimmed phone number to the UTC moment its SMS cooldown ends; one map serves both
        /// forms, so the same phone shares one cooldown in register and reset.
        /// </summary>
        private readonly Dictionary<string, DateTimeOffset> smsSendDeadlines = new(StringComparer.Ordinal);
        /// <summary>
        /// Distinct remembered accounts, newest first, each holding its stored password; the first
        /// entry is the one the constructor prefills.
        /// </summary>
        private readonly List<LoginAccountHistory> rememberedLoginAccounts = [];
        /// <summary>
        /// Account strings bound to the view's account picker, kept in the same order as
        /// rememberedLoginAccounts by LoadRememberedAccounts.
        /// </summary>
        public ObservableCollection<string> RememberedAccounts { get; } = new ObservableCollection<string>();
        /// <summary>
        /// Opens a console window for the process; used only when the program is started with the
        /// single argument "debug".
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool AllocConsole();
        /// <summary>
        /// 文档参考 https://prismlibrary.com/zh-hans/docs/modularity-prism-modular-framework-for-wpf-desktop-applications-with-unity.html
        /// </summary>
        public LoginViewModel(IFreeSql db, INotificationManager manager, IDialogService dialog)
        {
            this.db = db;
            this.notificationManager = manager;
            this.dialogService = dialog;
            // Preferences live in one Setting row; on first run none exists, so a default row is
            // inserted and its id is later used by SaveLoginPreferences.
            setting = db.Select<Setting>().First();
            if (setting == null)
            {
                setting = new Setting();
                db.Insert(setting).ExecuteAffrows();
            }
            // Writes the backing fields directly so the Auto setter's rule (turning Auto on also
            // turns Save on) does not fire; auto is forced off whenever save was off.
            save = setting.save;
            auto = setting.auto && save;
            LoadRememberedAccounts();
            // Prefills only outside independent-login mode and only when passwords are being
            // remembered, taking the newest entry of the list loaded just above.
            if (!PlatformInstance.IndependentLogin && save)
            {
                var remembered = rememberedLoginAccounts.FirstOrDefault();
                if (remembered != null)
                {
                    // Assigning the fields bypasses the Account setter, so ApplyRememberedPassword
                    // does not run here; the password comes from the same history record instead.
                    account = remembered.account;
                    password = remembered.password;
                }
            }
            // Auto-login needs a non-blank account and a non-empty password, so an account
            // remembered without a password stays on the form instead of submitting.
            bool shouldAutoLogin = !PlatformInstance.IndependentLogin
                && Auto
                && !string.IsNullOrWhiteSpace(Account)
                && !string.IsNullOrEmpty(Password);
            // GetCommandLineArgs includes the executable path, so a length of 2 means exactly one
            // user argument.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length == 2 && args[1] == "debug")
            {
                AllocConsole();
            }
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += Timer_Tick;
            // Raised before the asynchronous check begins, closing the window in which a quick
            // click could reach Login before CheckServerMaintenanceAsync sets the flag itself.
            _isCheckingMaintenance = true;
            // Started without awaiting because constructors cannot await; exceptions in it are not
            // observed here.
            _ = InitializeLoginStateAsync(shouldAutoLogin);
        }
        private void Timer_Tick(object sender, EventArgs e)
        {
            RefreshSmsCountdowns();
        }

        /// <summary>
        /// Drops expired deadlines, then recomputes the countdown and sending flag of each form
        /// from the phone currently typed in it, so switching to another number immediately shows
        /// that number's own cooldown.
        /// </summary>
        private void RefreshSmsCountdowns()
        {
            var now = DateTimeOffset.UtcNow;
            foreach (var phone in smsSendDeadlines
                         .Where(entry => entry.Value <= now)
                         .Select(entry => entry.Key)
                         .ToArray())
            {
                smsSendDeadlines.Remove(phone);
            }

            // Example: a deadline 59.2 seconds away gives Ceiling(59.2) = 60, so the countdown
            // reaches 0 only once the deadline has fully passed.
            RemainingSeconds = GetRemainingSmsSeconds(Register_phone, now);
            IsSending = RemainingSeconds > 0;
            ResetRemainingSeconds = GetRemainingSmsSeconds(Reset_phone, now);
            IsSendingResetSms = ResetRemainingSeconds > 0;

            // Keeping the timer running only while deadlines remain means an idle dialog gets no
            // ticks; expired entries were already removed above.
            if (smsSendDeadlines.Count > 0)
                _timer?.Start();
            else
                _timer?.Stop();
        }
        /// <summary>
        /// Returns 0 for phones with no pending deadline; the Max guards against a deadline that
        /// passed between pruning and this call.
        /// </summary>
        private int GetRemainingSmsSeconds(string phone, DateTimeOffset now)
        {
            if (!smsSendDeadlines.TryGetValue(phone.Trim(), out var deadline))
                return 0;
            return Math.Max(0, (int)Math.Ceiling((deadline - now).TotalSeconds));
        }
        private string password = "";
        public string Password
        {
            get => password;
            set => SetProperty(ref password, value);
        }
        private bool showPassword;
        public bool ShowPassword
        {
            get => showPassword;
            set
            {
                SetProperty(ref showPassword, value);
            }
        }

        private string account = "";
        public string Account
        {
            get => account;
            set
            {
                // Only a real change reloads the password, and it replaces Password with the
                // remembered one for that account or with empty text, so switching accounts never
                // keeps the previous password.
                if (SetProperty(ref account, value))
                    ApplyRememberedPassword(value);
            }
        }

        private bool save;
        public bool Save
        {
            get => save;
            set
            {
                SetProperty(ref save, value);
            }
        }

        private bool auto;

        public bool Auto
        {
            get => auto;
            set
            {
                // Only switching Auto on touches Save; switching Save off later leaves Auto on,
                // which is why Login rejects Auto without Save.
                if (SetProperty(ref auto, value) && value)
                    Save = true;    //自动登录和记住密码进行绑定
            }
        }

        private bool agree;
        public bool Agree
        {
            get => agree;
            set => SetProperty(ref agree, value);
        }

        private bool popOpen;
        public bool PopOpen
        {
            get => popOpen;
            set => SetProperty(ref popOpen, value);
        }

        private int progressValue;
        public int ProgressValue
        {
            get => progressValue;
            set
            {
                SetProperty(ref progressValue, value);
            }
        }

        /// <summary>
        /// 关闭命令
        /// </summary>
        public DelegateCommand Close
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // Closes with No, which the caller can tell apart from the OK sent after a
                    // successful login.
                    RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                });
            }
        }

        private bool _isLoggingIn;
        public bool IsLoggingIn
        {
            get => _isLoggingIn;
            set => SetProperty(ref _isLoggingIn, value);
        }

        private bool _isPreparingRuntime;
        public bool IsPreparingRuntime
        {
            get => _isPreparingRuntime;
            set => SetProperty(ref _isPreparingRuntime, value);
        }

        private string _runtimePreparationMessage = "正在检测 x86 .NET 10 运行环境…";
        public string RuntimePreparationMessage
        {
            get => _runtimePreparationMessage;
            set => SetProperty(ref _runtimePreparationMessage, value);
        }

        private double _runtimePreparationPercent;
        public double RuntimePreparationPercent
        {
            get => _runtimePreparationPercent;
            set => SetProperty(ref _runtimePreparationPercent, value);
        }

        private bool _runtimePreparationIsIndeterminate = true;
        public bool RuntimePreparationIsIndeterminate
        {
            get => _runtimePreparationIsIndeterminate;
            set => SetProperty(ref _runtimePreparationIsIndeterminate, value);
        }

        private string _runtimePreparationProgressText = "正在连接平台 CDN…";
        public string RuntimePreparationProgressText
        {
            get => _runtimePreparationProgressText;
            set => SetProperty(ref _runtimePreparationProgressText, value);
        }

        private bool _isRegistering;
        public bool IsRegistering
        {
            get => _isRegistering;
            set => SetProperty(ref _isRegistering, value);
        }

        private bool _isResettingPassword;
        public bool IsResettingPassword
        {
            get => _isResettingPassword;
            set => SetProperty(ref _isResettingPassword, value);
        }

        private bool _isMaintenanceMode;
        public bool IsMaintenanceMode
        {
            get => _isMaintenanceMode;
            set => SetProperty(ref _isMaintenanceMode, value);
        }

        private LoginBlockKind _loginBlockKind;
        public LoginBlockKind LoginBlockKind
        {
            get => _loginBlockKind;
            private set
            {
                // CanShowMaintenanceLogin is computed from LoginBlockKind, so bindings are told it
                // changed whenever the block kind does.
                if (SetProperty(ref _loginBlockKind, value))
                    RaisePropertyChanged(nameof(CanShowMaintenanceLogin));
            }
        }

        private string _maintenanceTitle = "维护中";
        public string MaintenanceTitle
        {
            get => _maintenanceTitle;
            set => SetProperty(ref _maintenanceTitle, value);
        }

        private string _maintenanceReason = "平台服务维护中";
        public string MaintenanceReason
        {
            get => _maintenanceReason;
            set => SetProperty(ref _maintenanceReason, value);
        }

        private string _manualDownloadUrl = string.Empty;
        public string ManualDownloadUrl
        {
            get => _manualDownloadUrl;
            set
            {
                if (SetProperty(ref _manualDownloadUrl, value))
                    RaisePropertyChanged(nameof(HasManualDownloadUrl));
            }
        }

        public bool HasManualDownloadUrl => !string.IsNullOrWhiteSpace(ManualDownloadUrl);

        /// <summary>
        /// Only a platform maintenance block offers the "log in anyway" path of
        /// OpenMaintenanceLogin; server outages and version blocks do not.
        /// </summary>
        public bool CanShowMaintenanceLogin =>
            LoginBlockKind == LoginBlockKind.PlatformMaintenance;

        private bool _isImmersiveMode;
        public bool IsImmersiveMode
        {
            get => _isImmersiveMode;
            set
            {
                // While the maintenance overlay is up the immersive layout cannot be switched off,
                // so callers clearing both must clear IsMaintenanceMode first, as
                // RetryMaintenanceCheck does; PrepareLocalServerConnectRuntimeAsync's cleanup
                // likewise cannot hide an active block.
                if (IsMaintenanceMode && !value)
                    SetProperty(ref _isImmersiveMode, true);
                else
                    SetProperty(ref _isImmersiveMode, value);
            }
        }

        private bool _isRetryingMaintenance;
        public bool IsRetryingMaintenance
        {
            get => _isRetryingMaintenance;
            set => SetProperty(ref _isRetryingMaintenance, value);
        }
        public DelegateCommand Login
        {
            get
            {
                return new DelegateCommand(async () =>
                {
                    // Refuses to start while another login, the server state check or runtime
                    // preparation is in progress, which also keeps the automatic login from
                    // overlapping a manual one.
                    if (IsLoggingIn || _isCheckingMaintenance || IsPreparingRuntime)
                        return;
                    
                    // Trimmed account text is what gets submitted, remembered and compared, so
                    // leading or trailing spaces never create a separate history entry.
                    string submittedAccount = NormalizeAccount(Account);
                    string submittedPassword = Password;
                    if (string.IsNullOrWhiteSpace(submittedAccount))
                    {
                        ShowDialog("请输入手机号或邮箱");
                        return;
                    }
                    // The pattern match treats a non-null return as the error message to show and
                    // null as a valid password.
                    if (AccountFormRules.ValidateLoginPassword(submittedPassword) is string loginPasswordError)
                    {
                        ShowDialog(loginPasswordError);
                        return;
                    }
                    IsLoggingIn = true;
                    try
                    {
                        // Checked after IsLoggingIn is raised; the early return still passes
                        // through finally, which lowers the flag again.
                        if (Auto && !Save)
                        {
                            ShowDialog("启用自动登录前请先勾选记住密码");
                            return;
                        }
                        // The client version travels with every login so the server can refuse
                        // outdated clients with a message the BadRequest branch below recognises.
                        var resp = await DataManage.PostAsync("auth/login", new Login()
                        {
                            account = submittedAccount,
                            password = submittedPassword,
                            clientVersion = GetUpdateCheckClientVersion()
                        });
                        if(resp.StatusCode != HttpStatusCode.OK)
                        {// not success code
                            // A 403 body is shown as is; only an empty body falls back to the
                            // built-in regional-access text.
                            if (resp.StatusCode == HttpStatusCode.Forbidden)
                            {
                                string forbiddenMessage = await resp.Content.ReadAsStringAsync();
                                ShowDialog(string.IsNullOrWhiteSpace(forbiddenMessage)
                                    ? "当前暂不支持海外地区访问\r\n如有误判请联系客服反馈"
                                    : forbiddenMessage);
                                return;
                            }
                            else if (resp.StatusCode == HttpStatusCode.TooManyRequests)
                            {
                                string loginMessage = await resp.Content.ReadAsStringAsync();
                                ShowDialog(loginMessage);
                            }
                            else if (resp.StatusCode == HttpStatusCode.BadRequest)
                            {
                                string loginMessage = await resp.Content.ReadAsStringAsync();
                                // A 400 whose text mentions login being disabled turns into the
                                // maintenance overlay instead of a plain dialog.
                                if (IsLoginDisabledMessage(loginMessage))
                                {
                                    ShowPlatformMaintenanceMode(loginMessage);
                                    return;
                                }
                                // A 400 that mentions version, update or download triggers a fresh
                                // state check, which can start the updater or show the version
                                // overlay with its download link.
                                if (IsUpdateMessage(loginMessage))
                                {
                                    _ = await CheckServerMaintenanceAsync();
                                    return;
                                }
                                ShowDialog(loginMessage);
                            }
                            else if (DataManage.IsServiceUnavailableStatusCode(resp.StatusCode))
                            {
                                // Status codes DataManage classifies as service-unavailable put
                                // the view into the server-unavailable overlay instead of a
                                // dialog.
                                ShowServerUnavailableMode(DataManage.BuildServiceUnavailableMessage(resp.StatusCode));
                            }
                            else
                            {
                                // Any other non-OK status is logged under a fixed event name and
                                // then handled like an outage.
                                ClientDebugLog.WriteError(
                                    "client-login-unknown-status",
                                    null,
                                    null);
                                ShowServerUnavailableMode(DataManage.BuildServiceUnavailableMessage(resp.StatusCode));
                            }
                        }
                        else
                        {
                            //回传 player req
                            ClientUser user = await resp.Content.ReadFromJsonAsync<ClientUser>()
                                ?? throw new InvalidOperationException("登录响应为空");

                            // History and preferences are written in one transaction so the
                            // remembered list and the save/auto flags stay in step; a null
                            // response body has already thrown before this point and is handled by
                            // the catch below.
                            db.Ado.Transaction(() =>
                            {
                                if (Save)
                                    RememberLoginAccount(submittedAccount, submittedPassword);
                                else
                                    ForgetLoginAccount(submittedAccount);
                                SaveLoginPreferences();
                            });
                            // Reloading moves the account just used to the front, which the next
                            // start of the dialog prefills.
                            LoadRememberedAccounts();
                            // The connection is built with the outcome of runtime preparation, so
                            // a failed or declined preparation still allows login without the
                            // local server connection.
                            await DataManage.SignalrBuild(user, _canStartLocalServerConnect);
                            ClientDebugLog.WritePlatformInstanceEvent(
                                "client-instance-login-ready",
                                $"sourceUid={PlatformInstance.SourceUid};targetUid={user.uid};pid={Environment.ProcessId}");
                            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));    //标识登录成功
                        }
                    }
                    catch (Exception ex)
                    {
                        // Network failures that DataManage recognises, including ones thrown by
                        // the connection build, switch to the outage overlay; anything else
                        // becomes a generic retry dialog.
                        if (DataManage.TryBuildNetworkFailureMessage(ex, out string networkFailureMessage))
                            ShowServerUnavailableMode(networkFailureMessage);
                        else
                            ShowDialog("登录失败，请稍后重试");
                    }
                    finally
                    {
                        IsLoggingIn = false;
                    }
                });
            }
        }

        /// <summary>
        /// Writes only the save and auto columns of the single Setting row, keeping the in-memory
        /// copy equal to what was stored.
        /// </summary>
        private void SaveLoginPreferences()
        {
            setting.save = Save;
            // Auto-login is never persisted without remembering passwords, matching the rule the
            // constructor applies when reading.
            setting.auto = Save && Auto;

            db.Update<Setting>()
                .Where(x => x.id == setting.id)
                .Set(x => x.save, setting.save)
                .Set(x => x.auto, setting.auto)
                .ExecuteAffrows();
        }

        /// <summary>
        /// Rebuilds both the internal list and the bound collection from storage; clearing first
        /// keeps the two from diverging after deletes and inserts.
        /// </summary>
        private void LoadRememberedAccounts()
        {
            rememberedLoginAccounts.Clear();
            RememberedAccounts.Clear();
            // Highest id first, and RememberLoginAccount inserts a fresh row on every save, so the
            // most recently used account comes first.
            var histories = db.Select<LoginAccountHistory>()
                .OrderByDescending(x => x.id)
                .ToList();
            foreach (var history in histories)
            {
                string normalizedAccount = NormalizeAccount(history.account);
                // Skips blank accounts and later rows for an account already taken, comparing
                // trimmed text without case, so only the newest row per account survives.
                if (string.IsNullOrWhiteSpace(normalizedAccount)
                    || rememberedLoginAccounts.Any(x => IsSameAccount(x.account, normalizedAccount)))
                    continue;

                // Normalises only the in-memory record; the stored row keeps whatever text it had.
                history.account = normalizedAccount;
                rememberedLoginAccounts.Add(history);
                RememberedAccounts.Add(normalizedAccount);
                // Stops at the cap even when more rows are stored, e.g. eight distinct stored
                // accounts show only the five newest.
                if (rememberedLoginAccounts.Count >= MaxRememberedAccountCount)
                    break;
            }
        }

        /// <summary>
        /// Called from the Account setter; a blank account clears the password, and an unknown
        /// account also ends with an empty password.
        /// </summary>
        private void ApplyRememberedPassword(string value)
        {
            string normalizedAccount = NormalizeAccount(value);
            if (string.IsNullOrWhiteSpace(normalizedAccount))
            {
                Password = string.Empty;
                return;
            }

            var remembered = rememberedLoginAccounts.FirstOrDefault(
                x => IsSameAccount(x.account, normalizedAccount));
            Password = remembered?.password ?? string.Empty;
        }

        /// <summary>
        /// Keeps exactly one row per account and makes it the newest by deleting its earlier rows
        /// and inserting a fresh one, then trims storage to the cap.
        /// </summary>
        private void RememberLoginAccount(string account, string password)
        {
            string normalizedAccount = NormalizeAccount(account);
            if (string.IsNullOrWhiteSpace(normalizedAccount))
                return;

            // Matching runs in memory after loading all rows because accounts are compared trimmed
            // and case-insensitively, which a plain database equality would not do.
            foreach (var row in db.Select<LoginAccountHistory>()
                         .OrderBy(x => x.id)
                         .ToList()
                         .Where(x => IsSameAccount(x.account, normalizedAccount)))
            {
                db.Delete<LoginAccountHistory>()
                    .Where(x => x.id == row.id)
                    .ExecuteAffrows();
            }

            // The new row gets the highest id, which LoadRememberedAccounts treats as newest; the
            // password is stored as given.
            db.Insert(new LoginAccountHistory
            {
                account = normalizedAccount,
                password = password,
                saveTime = DateTime.Now
            }).ExecuteAffrows();

            // Example: with rows 1 to 5 stored, inserting row 6 leaves six rows, so the loop
            // deletes id 1 and stops at five.
            var history = db.Select<LoginAccountHistory>()
                .OrderBy(x => x.id)
                .ToList();
            while (history.Count > MaxRememberedAccountCount)
            {
                var oldest = history[0];
                db.Delete<LoginAccountHistory>()
                    .Where(x => x.id == oldest.id)
                    .ExecuteAffrows();
                history.RemoveAt(0);
            }
        }

        /// <summary>
        /// Public entry for the view to drop one remembered account, turning auto-login off when
        /// that account was the one the next start would prefill.
        /// </summary>
        public void DeleteRememberedAccount(string account)
        {
            string normalizedAccount = NormalizeAccount(account);
            if (string.IsNullOrWhiteSpace(normalizedAccount))
                return;

            // The default account has to be determined before deleting, since afterwards the list
            // no longer contains it.
            LoginAccountHistory remainingFirst = rememberedLoginAccounts.FirstOrDefault();
            bool wasDefault = remainingFirst != null && IsSameAccount(remainingFirst.account, normalizedAccount);
            db.Ado.Transaction(() =>
            {
                ForgetLoginAccount(normalizedAccount);
                if (wasDefault)
                {
                    // Turning Auto off here stops the next start from auto-logging into whichever
                    // account becomes the new first entry.
                    Auto = false;
                    SaveLoginPreferences();
                }
            });

            // Reload after the transaction so the picker no longer offers the deleted account.
            LoadRememberedAccounts();
            // Clearing the field goes through the Account setter, which also clears the password
            // shown for the deleted account.
            if (IsSameAccount(Account, normalizedAccount))
                Account = string.Empty;
        }

        /// <summary>
        /// Deletes every stored row matching the account under the trimmed, case-insensitive
        /// comparison; used when logging in without remembering and when deleting an entry.
        /// </summary>
        private void ForgetLoginAccount(string account)
        {
            string normalizedAccount = NormalizeAccount(account);
            if (string.IsNullOrWhiteSpace(normalizedAccount))
                return;

            foreach (var row in db.Select<LoginAccountHistory>()
                         .ToList()
                         .Where(x => IsSameAccount(x.account, normalizedAccount)))
            {
                db.Delete<LoginAccountHistory>()
                    .Where(x => x.id == row.id)
                    .ExecuteAffrows();
            }
        }

        /// <summary>
        /// Null becomes empty text, so every caller can test the result with IsNullOrWhiteSpace and
        /// compare safely.
        /// </summary>
        private static string NormalizeAccount(string account) =>
            account?.Trim() ?? string.Empty;

        private static bool IsSameAccount(string left, string right) =>
            string.Equals(
                NormalizeAccount(left),
                NormalizeAccount(right),
                StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// 窗口标题栏文本
        /// </summary>
        public string Title { get => "登录 - 8号对战平台"; }

        /// <summary>
        /// Re-asks the server and, only when it reports no block, prepares the runtime and removes
        /// the overlay; a block found again simply refreshes the overlay text.
        /// </summary>
        public DelegateCommand RetryMaintenanceCheck
        {
            get
            {
                return new DelegateCommand(async () =>
                {
                    if (IsRetryingMaintenance)
                        return;

                    IsRetryingMaintenance = true;
                    try
                    {
                        // A false result also covers a check that failed with an exception
                        // DataManage does not classify as a network failure, so the overlay lifts
                        // in that case as well.
                        if (!await CheckServerMaintenanceAsync())
                        {
                            // Runtime preparation is repeated because the startup path returned
                            // before reaching it when the first check blocked login.
                            _canStartLocalServerConnect = await PrepareLocalServerConnectRuntimeAsync();
                            LoginBlockKind = LoginBlockKind.None;
                            ManualDownloadUrl = string.Empty;
                            // IsMaintenanceMode has to be cleared before IsImmersiveMode, since
                            // the IsImmersiveMode setter keeps immersive mode on while maintenance
                            // mode is active.
                            IsMaintenanceMode = false;
                            IsImmersiveMode = false;
                        }
                    }
                    finally
                    {
                        IsRetryingMaintenance = false;
                    }
                });
            }
        }

        /// <summary>
        /// Does nothing without a link, so the button is inert for blocks that carry no download
        /// address.
        /// </summary>
        public DelegateCommand OpenManualDownload
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    if (!string.IsNullOrWhiteSpace(ManualDownloadUrl))
                        StaticCommand.OpenUrl.Execute(ManualDownloadUrl);
                });
            }
        }

        /// <summary>
        /// Lets the user dismiss a platform maintenance overlay and try to log in anyway;
        /// LoginBlockKind stays as it is, so the server still decides at login.
        /// </summary>
        public DelegateCommand OpenMaintenanceLogin
        {
            get
            {
                return new DelegateCommand(async () =>
                {
                    // Other block kinds (server outage, version update) cannot be bypassed this
                    // way.
                    if (LoginBlockKind != LoginBlockKind.PlatformMaintenance)
                        return;
                    // Prepares the runtime first because the startup path stopped before doing so
                    // when maintenance was reported.
                    _canStartLocalServerConnect = await PrepareLocalServerConnectRuntimeAsync();
                    IsMaintenanceMode = false;
                    IsImmersiveMode = false;
                });
            }
        }

        public event Action<IDialogResult> RequestClose;
        /// <summary>
        /// The dialog never vetoes closing; the view model keeps no state that needs cleanup on
        /// close.
        /// </summary>
        public bool CanCloseDialog() => true;
        public void OnDialogClosed()
        {
        }
        public void OnDialogOpened(IDialogParameters parameters)
        {
        }
        /// <summary>
        /// Meant to run once the login view is shown; it warns about missing components at most
        /// once per view model instance.
        /// </summary>
        public void CheckRequiredComponentsAfterLoginShown()
        {
            // Returns when the warning was already shown or when DataManage finds every required
            // component present.
            if (_hasShownRequiredComponentsWarning
                || DataManage.HasRequiredComponents())
            return;

            // The flag is set before showing the dialog, so a second call during display cannot
            // open another one.
            _hasShownRequiredComponentsWarning = true;
            dialogService.ShowDialog("MyDialog", new DialogParameters
            {
                { "title", "平台提示" },
                { "data", DataManage.GetMissingComponentsMessage() },
                { "autoClose", false },
                { "bs", Tuple.Create("确定") }
            }, null);
        }

        /// <summary>
        /// Field order here decides validation order and which invalid field ValidateForm focuses
        /// first; the same names key snapshots, error-field headers and SetFieldError.
        /// </summary>
        private static readonly string[] RegisterFields =
        [
            "phone",
            "validationCode",
            "password",
            "nickName",
            "inviteUid"
        ];
        /// <summary>
        /// The reset form has no nickname or invite field, so those names are ignored for it by
        /// ValidateFormField and SetFieldError.
        /// </summary>
        private static readonly string[] ResetFields =
        [
            "phone",
            "validationCode",
            "password"
        ];
        private string register_password = string.Empty;
        /// <summary>
        /// Each form property routes through SetFormValue with its form flag and field name, which
        /// handles validation, countdown refresh and clearing the form-level error.
        /// </summary>
        public string Register_password { get => register_password; set => SetFormValue(ref register_password, value, false, "password"); }

        private bool showRegisterPassword;
        public bool ShowRegisterPassword
        {
            get => showRegisterPassword;
            set => SetProperty(ref showRegisterPassword, value);
        }
        private string register_phone = string.Empty;
        public string Register_phone { get => register_phone; set => SetFormValue(ref register_phone, value, false, "phone"); }
        private string register_validation = string.Empty;
        public string Register_validation { get => register_validation; set => SetFormValue(ref register_validation, value, false, "validationCode"); }
        
        private string register_nickname = string.Empty;
        public string Register_nickname { get => register_nickname; set => SetFormValue(ref register_nickname, value, false, "nickName"); }

        /// <summary>
        /// The nickname limit of 10 is written into both this counter text and
        /// IsRegisterNickNameTooLong; both are refreshed by SetFormValue whenever the nickname
        /// changes.
        /// </summary>
        public string RegisterNickNameLengthText =>
            $"{AccountFormRules.GetNickNameLength(Register_nickname)}/{10}";

        public bool IsRegisterNickNameTooLong =>
            AccountFormRules.GetNickNameLength(Register_nickname) > 10;
        private string register_invite = string.Empty;
        public string Register_invite { get => register_invite; set => SetFormValue(ref register_invite, value, false, "inviteUid"); }

        private string reset_phone = string.Empty;
        public string Reset_phone { get => reset_phone; set => SetFormValue(ref reset_phone, value, true, "phone"); }
        private string reset_validation = string.Empty;
        public string Reset_validation { get => reset_validation; set => SetFormValue(ref reset_validation, value, true, "validationCode"); }
        private int? smsCodeLength;
        /// <summary>
        /// Until the server reports a code length, input is limited to 8 characters, the upper end
        /// of the range ApplySmsSettings accepts.
        /// </summary>
        public int SmsCodeMaxLength => smsCodeLength ?? 8;
        /// <summary>
        /// The hint names the exact digit count only once ApplySmsSettings has received it.
        /// </summary>
        public string SmsCodeHint =>
            smsCodeLength is int length
                ? $"短信验证码（{length}位数字）"
                : "请输入短信验证码";
        /// <summary>
        /// Zero until ApplySmsSettings reads an interval; RequestSmsCodeAsync treats a value below
        /// 1 as unknown and starts no countdown.
        /// </summary>
        private int smsSendIntervalSeconds;
        private string reset_password = string.Empty;
        public string Reset_password { get => reset_password; set => SetFormValue(ref reset_password, value, true, "password"); }

        /// <summary>
        /// Raised with a field name so the view can move focus to that input; register and reset
        /// have separate events because their inputs differ.
        /// </summary>
        public event Action<string> FocusRegisterFieldRequested;
        public event Action<string> FocusResetFieldRequested;

        /// <summary>
        /// Fields whose error is already shown; once a field is in the set, every edit re-validates
        /// it live, while untouched fields stay free of errors.
        /// </summary>
        private readonly HashSet<string> validatedRegisterFields = [];
        private readonly HashSet<string> validatedResetFields = [];
        /// <summary>
        /// Server-reported nickname rejection together with the exact nickname it concerned; it
        /// overrides local rules only while the input still equals that value.
        /// </summary>
        private (string ConfirmedValue, string Message)? registerNickNameResponseError;
        private string registerPhoneError = string.Empty;
        public string RegisterPhoneError
        {
            get => registerPhoneError;
            private set => SetProperty(ref registerPhoneError, value);
        }

        private string registerCodeError = string.Empty;
        public string RegisterCodeError
        {
            get => registerCodeError;
            private set => SetProperty(ref registerCodeError, value);
        }
        private string registerPasswordError = string.Empty;
        public string RegisterPasswordError
        {
            get => registerPasswordError;
            private set => SetProperty(ref registerPasswordError, value);
        }
        private string registerNickNameError = string.Empty;
        public string RegisterNickNameError
        {
            get => registerNickNameError;
            private set => SetProperty(ref registerNickNameError, value);
        }
        private string registerInviteError = string.Empty;
        public string RegisterInviteError
        {
            get => registerInviteError;
            private set => SetProperty(ref registerInviteError, value);
        }
        private string resetPhoneError = string.Empty;
        public string ResetPhoneError
        {
            get => resetPhoneError;
            private set => SetProperty(ref resetPhoneError, value);
        }
        private string resetCodeError = string.Empty;
        public string ResetCodeError
        {
            get => resetCodeError;
            private set => SetProperty(ref resetCodeError, value);
        }
        private string resetPasswordError = string.Empty;
        public string ResetPasswordError
        {
            get => resetPasswordError;
            private set => SetProperty(ref resetPasswordError, value);
        }
        private string registerFormError = string.Empty;
        public string RegisterFormError
        {
            get => registerFormError;
            private set => SetProperty(ref registerFormError, value);
        }
        private string resetFormError = string.Empty;
        public string ResetFormError
        {
            get => resetFormError;
            private set => SetProperty(ref resetFormError, value);
        }

        /// <summary>
        /// Validates a field only the first time; once it is in the validated set, SetFormValue
        /// keeps it current on every edit.
        /// </summary>
        public void ValidateRegisterField(string field)
        {
            if (!validatedRegisterFields.Contains(field))
                ValidateFormField(false, field);
        }

        public void ValidateResetField(string field)
        {
            if (!validatedResetFields.Contains(field))
                ValidateFormField(true, field);
        }

        /// <summary>
        /// Lets the view report an input problem it detected itself; the field is marked validated,
        /// so the next edit replaces this message with the result of the normal rules.
        /// </summary>
        public void ReportRegisterNickNameInputError(string message)
        {
            validatedRegisterFields.Add("nickName");
            RegisterNickNameError = message;
            SetFormError(false, string.Empty);
        }

        /// <summary>
        /// Same as the nickname report but for the password field of either form.
        /// </summary>
        public void ReportNewPasswordInputError(bool reset, string message)
        {
            (reset ? validatedResetFields : validatedRegisterFields).Add("password");
            SetFieldError(reset, "password", message);
            SetFormError(reset, string.Empty);
        }

        /// <summary>
        /// Central setter for both forms: null becomes empty text, and the steps below run only
        /// when the value actually changed.
        /// </summary>
        private void SetFormValue(ref string storage, string value, bool reset, string field, [CallerMemberName] string propertyName = null)
        {
            if (!SetProperty(ref storage, value ?? string.Empty, propertyName))
                return;
            // A phone edit refreshes the countdowns so the send button reflects the cooldown of
            // the newly typed number.
            if (field == "phone")
                RefreshSmsCountdowns();
            if (!reset && field == "nickName")
            {
                RaisePropertyChanged(nameof(RegisterNickNameLengthText));
                RaisePropertyChanged(nameof(IsRegisterNickNameTooLong));
            }
            var validatedFields = reset ? validatedResetFields : validatedRegisterFields;
            // Live re-validation happens only for fields already validated, so typing into a fresh
            // form does not show errors before the first check.
            if (validatedFields.Contains(field))
                ValidateFormField(reset, field);
            // A phone edit invalidates the code ticket, not the already-entered code text.
            if (field == "phone" && validatedFields.Contains("validationCode"))
                ValidateFormField(reset, "validationCode");
            // Any edit clears the form-level message, since it described an earlier submission.
            SetFormError(reset, string.Empty);
        }

        /// <summary>
        /// Values are trimmed except passwords, which are kept exactly as typed; unknown names
        /// yield empty text, which the validators then treat like an empty field.
        /// </summary>
        private string GetFormValue(bool reset, string field) => reset
            ? field switch
            {
                "phone" => Reset_phone.Trim(),
                "validationCode" => Reset_validation.Trim(),
                "password" => Reset_password,
                _ => string.Empty
            }
            : field switch
            {
                "phone" => Register_phone.Trim(),
                "validationCode" => Register_validation.Trim(),
                "password" => Register_password,
                "nickName" => Register_nickname.Trim(),
                "inviteUid" => Register_invite.Trim(),
                _ => string.Empty
            };

        /// <summary>
        /// Unknown field names are ignored, so a server error naming a field the form lacks changes
        /// nothing here.
        /// </summary>
        private void SetFieldError(bool reset, string field, string error)
        {
            if (!reset)
            {
                switch (field)
                {
                    case "phone": RegisterPhoneError = error; break;
                    case "validationCode": RegisterCodeError = error; break;
                    case "password": RegisterPasswordError = error; break;
                    case "nickName": RegisterNickNameError = error; break;
                    case "inviteUid": RegisterInviteError = error; break;
                }
            }
            else
            {
                switch (field)
                {
                    case "phone": ResetPhoneError = error; break;
                    case "validationCode": ResetCodeError = error; break;
                    case "password": ResetPasswordError = error; break;
                }
            }
        }

        /// <summary>
        /// Returns the error text, or null when the field is valid or does not belong to the form;
        /// the field is marked validated either way once it is known.
        /// </summary>
        private string ValidateFormField(bool reset, string field)
        {
            if (!(reset ? ResetFields : RegisterFields).Contains(field))
                return null;
            (reset ? validatedResetFields : validatedRegisterFields).Add(field);
            string value = GetFormValue(reset, field);
            // A server-side nickname rejection wins while the nickname is unchanged, so local
            // rules cannot hide an error such as a name already taken.
            if (!reset
                && field == "nickName"
                && registerNickNameResponseError is (string confirmedValue, string message))
            {
                if (string.Equals(value, confirmedValue, StringComparison.Ordinal))
                {
                    SetFieldError(reset, field, message);
                    return message;
                }
                // The nickname changed since the server rejected it, so the stored rejection is
                // dropped and local rules apply from now on.
                registerNickNameResponseError = null;
            }
            // Only the code rule depends on server data: the length learned from the SMS headers,
            // or null before any were received.
            string error = field switch
            {
                "phone" => AccountFormRules.ValidatePhone(value),
                "validationCode" => AccountFormRules.ValidateSmsCode(value, smsCodeLength),
                "password" => AccountFormRules.ValidatePassword(value, true),
                "nickName" => AccountFormRules.ValidateNickName(value, true),
                "inviteUid" => AccountFormRules.ValidateInviteUid(value),
                _ => null
            };
            // A valid field stores empty text, which bindings treat as no error.
            SetFieldError(reset, field, error ?? string.Empty);
            return error;
        }

        /// <summary>
        /// Validates every field instead of stopping at the first failure, so all errors appear at
        /// once, then focuses the first failing one in array order.
        /// </summary>
        private bool ValidateForm(bool reset)
        {
            SetFormError(reset, string.Empty);
            string firstInvalidField = null;
            foreach (string field in reset ? ResetFields : RegisterFields)
            {
                // Example: phone valid, code and password invalid gives firstInvalidField
                // "validationCode", because it comes before "password" in the array.
                if (ValidateFormField(reset, field) != null && firstInvalidField == null)
                    firstInvalidField = field;
            }
            if (firstInvalidField == null)
                return true;

            FocusFormField(reset, firstInvalidField);
            return false;
        }

        /// <summary>
        /// Snapshot of trimmed values taken just before a request, used afterwards to detect
        /// whether the user edited the form while the request was running.
        /// </summary>
        private Dictionary<string, string> CaptureFormValues(bool reset) =>
            (reset ? ResetFields : RegisterFields).ToDictionary(field => field, field => GetFormValue(reset, field));

        private void FocusFormField(bool reset, string field)
        {
            if (reset)
                FocusResetFieldRequested?.Invoke(field);
            else
                FocusRegisterFieldRequested?.Invoke(field);
        }

        private void SetFormError(bool reset, string message)
        {
            if (reset)
                ResetFormError = message;
            else
                RegisterFormError = message;
        }

        /// <summary>
        /// Maps a failed form response onto the form: a field-level error when the server names a
        /// submitted field, otherwise a form-level message.
        /// </summary>
        private void ApplyFormResponseError(
            HttpResponseMessage response,
            string message,
            bool reset,
            IReadOnlyDictionary<string, string> submitted)
        {
            if (string.IsNullOrWhiteSpace(message))
                message = "请求失败，请稍后重试";
            // The server may name the offending field in a response header; only the first value
            // is used.
            string targetField = response.Headers.TryGetValues("X-SELVARIO-Error-Field", out var values)
                ? values.FirstOrDefault()
                : null;
            if (targetField != null && submitted.TryGetValue(targetField, out string submittedValue))
            {
                // A stale answer is dropped without any message when the named field was edited
                // meanwhile, or, for the code, when the phone it was sent to changed.
                if (!string.Equals(GetFormValue(reset, targetField), submittedValue, StringComparison.Ordinal)
                    || (targetField == "validationCode" && !string.Equals(GetFormValue(reset, "phone"), submitted["phone"], StringComparison.Ordinal)))
                    return;
                (reset ? validatedResetFields : validatedRegisterFields).Add(targetField);
                // Remembers the rejected nickname so ValidateFormField keeps showing this message
                // until the user changes the name.
                if (!reset && targetField == "nickName")
                    registerNickNameResponseError = (submittedValue, message);
                SetFieldError(reset, targetField, message);
                // Focus moves only when the affected form is on screen: reset needs the reset view
                // open, register needs tab 1 with the reset view closed.
                bool focusVisible = reset ? IsResetPasswordViewVisible : SelectedTabIndex == 1 && !IsResetPasswordViewVisible;
                // Focus also requires that no field at all changed since submission, so the cursor
                // does not jump while the user keeps typing elsewhere.
                if (focusVisible && submitted.All(value => string.Equals(GetFormValue(reset, value.Key), value.Value, StringComparison.Ordinal)))
                    FocusFormField(reset, targetField);
            }
            else
            {
                // No usable field name, or a name not in this form's snapshot, so the message is
                // shown for the whole form.
                SetFormError(reset, message);
            }
        }

        /// <summary>
        /// Forgets which fields were validated before clearing errors, so emptying the fields
        /// afterwards does not trigger live validation of blank inputs.
        /// </summary>
        private void ClearFormErrors(bool reset)
        {
            if (!reset)
                registerNickNameResponseError = null;
            (reset ? validatedResetFields : validatedRegisterFields).Clear();
            foreach (string field in reset ? ResetFields : RegisterFields)
                SetFieldError(reset, field, string.Empty);
            SetFormError(reset, string.Empty);
        }

        private bool _showResetPassword;
        public bool ShowResetPassword
        {
            get => _showResetPassword;
            set
            {
                SetProperty(ref _showResetPassword, value);
            }
        }
        private bool _isSendingResetSms;
        public bool IsSendingResetSms
        {
            get => _isSendingResetSms;
            set => SetProperty(ref _isSendingResetSms, value);
        }
        private bool _isRequestingResetSms;
        public bool IsRequestingResetSms
        {
            get => _isRequestingResetSms;
            private set => SetProperty(ref _isRequestingResetSms, value);
        }

        private int _resetRemainingSeconds;
        public int ResetRemainingSeconds
        {
            get => _resetRemainingSeconds;
            set
            {
                SetProperty(ref _resetRemainingSeconds, value);
            }
        }

        private int _selectedTabIndex;
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set => SetProperty(ref _selectedTabIndex, value);
        }
        private bool _isResetPasswordViewVisible;
        public bool IsResetPasswordViewVisible
        {
            get => _isResetPasswordViewVisible;
            set => SetProperty(ref _isResetPasswordViewVisible, value);
        }
        public DelegateCommand OpenResetPasswordView
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    IsResetPasswordViewVisible = true;
                });
            }
        }
        public DelegateCommand CloseResetPasswordView
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    IsResetPasswordViewVisible = false;
                });
            }
        }
        /// <summary>
        /// Registers a new account; on success the phone number becomes the login account and the
        /// register form is emptied.
        /// </summary>
        public DelegateCommand Register
        {
            get
            {
                return new DelegateCommand(async () =>
                {
                    if (IsRegistering)
                        return;
                    // Agreement is checked before validation, so a user who has not agreed sees
                    // only the notification and no field errors.
                    if (!RequireAgreement())
                        return;
                    if (!ValidateForm(false))
                        return;
                    // The snapshot is taken after validation so it matches exactly what is sent
                    // and what ApplyFormResponseError later compares against.
                    var submitted = CaptureFormValues(false);
                    // A blank or non-numeric invite value is sent as null instead of failing the
                    // request.
                    var payload = new
                    {
                        phone = submitted["phone"],
                        validationCode = submitted["validationCode"],
                        password = submitted["password"],
                        nickName = submitted["nickName"],
                        inviteUid = int.TryParse(submitted["inviteUid"], out int inviteUid) ? inviteUid : (int?)null
                    };
                    IsRegistering = true;
                    try
                    {
                        using var response = await DataManage.PostAsync("auth/Register", payload);
                        string result = await response.Content.ReadAsStringAsync();
                        // Success requires both a success status and the exact success text; any
                        // other body is treated as an error message for the form.
                        if (!response.IsSuccessStatusCode || result != "注册成功")
                        {
                            ApplyFormResponseError(response, result, false, submitted);
                            return;
                        }
                        ShowDialog(result);
                        // Setting Account loads any remembered password for that phone; the next
                        // line clears it so the new password has to be typed.
                        Account = payload.phone;
                        Password = string.Empty;
                        // Errors are cleared before the fields are emptied; in the other order,
                        // emptying validated fields would re-validate them and show errors for
                        // blank inputs.
                        ClearFormErrors(false);
                        Register_phone = string.Empty;
                        Register_validation = string.Empty;
                        Register_password = string.Empty;
                        Register_nickname = string.Empty;
                        Register_invite = string.Empty;
                        IsResetPasswordViewVisible = false;
                        SelectedTabIndex = 0;
                    }
                    catch (Exception exception)
                    {
                        // After a network failure the outcome is unknown, so the message asks the
                        // user to try logging in instead of registering again.
                        RegisterFormError = DataManage.TryBuildNetworkFailureMessage(exception, out _)
                            ? "注册请求失败，结果未确认，请检查网络后尝试登录，避免重复提交"
                            : "注册失败，请稍后重试";
                    }
                    finally
                    {
                        IsRegistering = false;
                    }
                });
            }
        }
        /// <summary>
        /// Requests a registration SMS code for the typed phone, guarded by the cooldown, an
        /// in-flight request flag and the agreement check.
        /// </summary>
        public DelegateCommand SendSMS
        {
            get
            {
                return new DelegateCommand(async () =>
                {
                    // Refreshes first so IsSending reflects whether the cooldown for the currently
                    // typed phone has ended.
                    RefreshSmsCountdowns();
                    if (IsSending || IsRequestingRegisterSms)
                        return;
                    if (!RequireAgreement())
                        return;
                    // Validates the phone if it has not been checked yet; if it has, live
                    // validation already keeps RegisterPhoneError current.
                    ValidateRegisterField("phone");
                    if (!string.IsNullOrEmpty(RegisterPhoneError))
                    {
                        FocusFormField(false, "phone");
                        return;
                    }
                    RegisterFormError = string.Empty;
                    var submitted = CaptureFormValues(false);
                    IsRequestingRegisterSms = true;
                    try
                    {
                        // The phone is URL-escaped because it travels in the query string.
                        await RequestSmsCodeAsync(
                            "auth/SendSMS?p="
                            + Uri.EscapeDataString(submitted["phone"]),
                            false,
                            submitted);
                    }
                    finally
                    {
                        IsRequestingRegisterSms = false;
                    }
                });
            }
        }
        /// <summary>
        /// Resets a password from phone, SMS code and new password; unlike registration it does not
        /// require the agreement checkbox.
        /// </summary>
        public DelegateCommand ResetPassword
        {
            get
            {
                return new DelegateCommand(async () =>
                {
                    if (IsResettingPassword)
                        return;
                    if (!ValidateForm(true))
                        return;
                    var submitted = CaptureFormValues(true);
                    IsResettingPassword = true;
                    try
                    {
                        var payload = new { phone = submitted["phone"], validationCode = submitted["validationCode"], password = submitted["password"] };
                        using var response = await DataManage.PostAsync("auth/ResetPassword", payload);
                        string result = await response.Content.ReadAsStringAsync();
                        // Any of three success texts is accepted together with a success status;
                        // any other body goes to ApplyFormResponseError.
                        if (response.IsSuccessStatusCode && (result == "密码已重置" || result == "重置成功" || result == "修改成功"))
                        {
                            ShowDialog(result);
                            // As after registration, the phone becomes the login account with an
                            // empty password, and errors are cleared before fields are emptied so
                            // blank inputs are not re-validated.
                            Account = payload.phone;
                            Password = string.Empty;
                            ClearFormErrors(true);
                            Reset_phone = string.Empty;
                            Reset_validation = string.Empty;
                            Reset_password = string.Empty;
                            ShowResetPassword = false;
                            IsResetPasswordViewVisible = false;
                            SelectedTabIndex = 0;
                            return;
                        }
                        ApplyFormResponseError(response, result, true, submitted);
                    }
                    catch (Exception exception)
                    {
                        ResetFormError = DataManage.TryBuildNetworkFailureMessage(exception, out _)
                            ? "密码重置请求失败，结果未确认，请检查网络后尝试登录"
                            : "密码重置失败，请稍后重试";
                    }
                    finally
                    {
                        IsResettingPassword = false;
                    }
                });
            }
        }
        /// <summary>
        /// Reset-form counterpart of SendSMS, without the agreement check; it shares the deadline
        /// map, so a phone still cooling down from registration is also blocked here.
        /// </summary>
        public DelegateCommand SendResetSMS
        {
            get
            {
                return new DelegateCommand(async () =>
                {
                    RefreshSmsCountdowns();
                    if (IsSendingResetSms || IsRequestingResetSms)
                        return;
                    ValidateResetField("phone");
                    if (!string.IsNullOrEmpty(ResetPhoneError))
                    {
                        FocusFormField(true, "phone");
                        return;
                    }
                    ResetFormError = string.Empty;
                    var submitted = CaptureFormValues(true);
                    IsRequestingResetSms = true;
                    try
                    {
                        await RequestSmsCodeAsync(
                            "auth/SendResetPasswordSms?p="
                            + Uri.EscapeDataString(submitted["phone"]),
                            true,
                            submitted);
                    }
                    finally
                    {
                        IsRequestingResetSms = false;
                    }
                });
            }
        }
        /// <summary>
        /// Both headers must be present and parse, with a code length from 4 to 8 and an interval
        /// of at least 1 second; otherwise nothing changes and earlier values stay.
        /// </summary>
        private void ApplySmsSettings(HttpResponseMessage response)
        {
            if (response.Headers.TryGetValues("X-SELVARIO-Sms-Code-Length", out var lengthValues)
                && int.TryParse(lengthValues.FirstOrDefault(), out int length)
                && length >= 4
                && length <= 8
                && response.Headers.TryGetValues("X-SELVARIO-Sms-Send-Interval", out var intervalValues)
                && int.TryParse(intervalValues.FirstOrDefault(), out int interval)
                && interval >= 1)
            {
                smsSendIntervalSeconds = interval;
                // The interval is always updated, but the code length only on change, which then
                // refreshes the hint and max length bindings.
                if (smsCodeLength != length)
                {
                    smsCodeLength = length;
                    RaisePropertyChanged(nameof(SmsCodeMaxLength));
                    RaisePropertyChanged(nameof(SmsCodeHint));
                    // Code fields already validated are re-checked against the new length, e.g. a
                    // 6-digit entry turns invalid when the server now reports 4 digits.
                    if (validatedRegisterFields.Contains("validationCode"))
                        ValidateFormField(false, "validationCode");
                    if (validatedResetFields.Contains("validationCode"))
                        ValidateFormField(true, "validationCode");
                }
            }
        }

        /// <summary>
        /// Sends an SMS request and, on success, starts the cooldown for the phone that was
        /// submitted; messages are shown only when the form still holds that phone.
        /// </summary>
        private async Task RequestSmsCodeAsync(
            string url,
            bool reset,
            IReadOnlyDictionary<string, string> submitted)
        {
            try
            {
                // A failure status is handled by the checks below; only failures thrown by the
                // request itself reach the catch blocks.
                using var response = await DataManage.GetAsync(url);
                // Settings are read from every response before judging success, so the check below
                // sees the length and interval of this very response.
                ApplySmsSettings(response);
                string result = await response.Content.ReadAsStringAsync();
                // The phone may have been edited while awaiting; most feedback below is suppressed
                // in that case so it is not attached to a different number.
                bool phoneUnchanged = string.Equals(
                    GetFormValue(reset, "phone"),
                    submitted["phone"],
                    StringComparison.Ordinal);
                if (response.IsSuccessStatusCode
                    && (result == SmsSendSuccessMessage
                        || result.StartsWith(SmsSendSuccessPrefix, StringComparison.Ordinal)))
                {
                    // Without a known code length and interval no countdown can be started, so the
                    // user is told not to request again.
                    if (smsCodeLength is not int || smsSendIntervalSeconds < 1)
                    {
                        if (phoneUnchanged)
                            SetFormError(
                                reset,
                                "验证码已发送，但短信配置读取失败，请按收到的验证码填写，勿重复获取");
                        return;
                    }

                    // The deadline is stored under the submitted phone even when the input has
                    // changed, so the cooldown follows the number that really received the SMS.
                    smsSendDeadlines[submitted["phone"]] = DateTimeOffset.UtcNow.AddSeconds(smsSendIntervalSeconds);
                    RefreshSmsCountdowns();
                    if (!phoneUnchanged)
                        return;
                    // A new code was sent, so any old code error is cleared and the field stops
                    // being validated, keeping the still-empty code input free of errors.
                    SetFieldError(reset, "validationCode", string.Empty);
                    (reset ? validatedResetFields : validatedRegisterFields).Remove("validationCode");
                    // Example: a body of the success text, a newline and a note shows only the
                    // note in a dialog; the bare success text shows nothing.
                    if (result.StartsWith(SmsSendSuccessPrefix, StringComparison.Ordinal))
                        ShowDialog(result.Substring(SmsSendSuccessPrefix.Length));
                    return;
                }
                // Failure details go through ApplyFormResponseError, which again drops them if the
                // user edited the relevant fields.
                if (phoneUnchanged)
                    ApplyFormResponseError(response, result, reset, submitted);
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports timeouts as TaskCanceledException; since the SMS may still
                // arrive, the message discourages another click.
                if (string.Equals(GetFormValue(reset, "phone"), submitted["phone"], StringComparison.Ordinal))
                    SetFormError(reset, "短信发送请求超时，验证码可能仍会送达，请稍候查看短信，不要重复点击");
            }
            catch (HttpRequestException)
            {
                if (string.Equals(GetFormValue(reset, "phone"), submitted["phone"], StringComparison.Ordinal))
                    SetFormError(reset, "短信发送请求失败，请检查网络后重试");
            }
            catch (Exception)
            {
                // Any other exception gets a generic message, again only when the phone still
                // matches the submission.
                if (string.Equals(GetFormValue(reset, "phone"), submitted["phone"], StringComparison.Ordinal))
                    SetFormError(reset, "短信发送请求失败，请稍后重试");
            }
        }
        private bool _isSending;
        /// <summary>
        /// Driven by RefreshSmsCountdowns: true while the register phone has remaining cooldown
        /// seconds.
        /// </summary>
        public bool IsSending
        {
            get => _isSending;
            set => SetProperty(ref _isSending, value);
        }
        private bool _isRequestingRegisterSms;
        /// <summary>
        /// True only during the register SMS request itself, so a second click cannot send twice
        /// before the cooldown begins.
        /// </summary>
        public bool IsRequestingRegisterSms
        {
            get => _isRequestingRegisterSms;
            private set => SetProperty(ref _isRequestingRegisterSms, value);
        }

        private int _remainingSeconds;

        /// <summary>
        /// Register-form countdown in whole seconds, rounded up by GetRemainingSmsSeconds.
        /// </summary>
        public int RemainingSeconds
        {
            get => _remainingSeconds;
            set
            {
                SetProperty(ref _remainingSeconds, value);
            }
        }

        /// <summary>
        /// Returns false and shows an error notification in the "loginarea" region for six seconds
        /// when the agreement box is unchecked.
        /// </summary>
        private bool RequireAgreement()
        {
            if (Agree)
                return true;
            notificationManager.Show("请先阅读并同意 用户协议 与 隐私政策",
                NotificationType.Error,
                "loginarea",
                TimeSpan.FromSeconds(6));
            return false;
        }

        /// <summary>
        /// Shows the registered "MyDialog" dialog with one confirm button and no auto-close; the
        /// null callback means the result is not used.
        /// </summary>
        private void ShowDialog(string message)
        {
            dialogService.ShowDialog("MyDialog", new DialogParameters
            {
                { "data", message },
                { "autoClose", false },
                { "bs", Tuple.Create("确定") }
            }, null);
        }

        /// <summary>
        /// Sets every overlay property at once; a null title falls back to the default title for
        /// the kind, and an empty download URL makes HasManualDownloadUrl false.
        /// </summary>
        private void ShowLoginBlockMode(LoginBlockKind kind, string message, string title = null, string manualDownloadUrl = "")
        {
            LoginBlockKind = kind;
            MaintenanceTitle = title ?? GetLoginBlockTitle(kind);
            ManualDownloadUrl = manualDownloadUrl;
            MaintenanceReason = message;
            // Immersive mode is raised together with maintenance mode, after which the
            // IsImmersiveMode setter keeps it on until maintenance mode is cleared.
            IsImmersiveMode = true;
            IsMaintenanceMode = true;
        }

        /// <summary>
        /// A blank server message falls back to LoginDisabledMessage, so the overlay never shows
        /// empty text.
        /// </summary>
        private void ShowPlatformMaintenanceMode(string message) =>
            ShowLoginBlockMode(LoginBlockKind.PlatformMaintenance, string.IsNullOrWhiteSpace(message) ? LoginDisabledMessage : message);

        private void ShowServerUnavailableMode(string message) =>
            ShowLoginBlockMode(LoginBlockKind.ServerUnavailable, message);

        private void ShowVersionUpdateMode(string message, string manualDownloadUrl = "") =>
            ShowLoginBlockMode(LoginBlockKind.VersionUpdate, message, manualDownloadUrl: manualDownloadUrl);

        private static string GetLoginBlockTitle(LoginBlockKind kind) => kind switch
        {
            LoginBlockKind.ServerUnavailable => "服务器不可用",
            LoginBlockKind.VersionUpdate => "版本更新",
            _ => "平台维护中"
        };

        /// <summary>
        /// Startup sequence: check login state, stop if blocked, otherwise prepare the runtime and
        /// only then run the automatic login if the constructor decided on one.
        /// </summary>
        private async Task InitializeLoginStateAsync(bool shouldAutoLogin)
        {
            if (await CheckServerMaintenanceAsync())
                return;
            _canStartLocalServerConnect = await PrepareLocalServerConnectRuntimeAsync();
            // Runs after preparation has finished, when IsPreparingRuntime is false again, so the
            // Login command's guard lets it through.
            if (shouldAutoLogin)
                Login.Execute();
        }

        /// <summary>
        /// Returns true when the local runtime is present or got installed, false when installation
        /// failed or the user chose to continue without it, and drives the progress overlay
        /// meanwhile.
        /// </summary>
        private async Task<bool> PrepareLocalServerConnectRuntimeAsync()
        {
            IsImmersiveMode = true;
            IsPreparingRuntime = true;
            RuntimePreparationMessage = "正在准备 x86 .NET 10 运行环境…";
            RuntimePreparationPercent = 0;
            RuntimePreparationIsIndeterminate = true;
            RuntimePreparationProgressText = "正在连接平台 CDN…";
            // Progress<T> created here posts its callbacks to the captured UI context, so the
            // bound properties are updated from the UI thread.
            var progress = new Progress<DotNet10RuntimeProgress>(state =>
            {
                RuntimePreparationMessage = state.Message;
                RuntimePreparationPercent = state.Percent ?? 0;
                // A null percent means the size is unknown, so the bar switches to indeterminate
                // and the percent reads 0.
                RuntimePreparationIsIndeterminate = state.Percent == null;
                RuntimePreparationProgressText = state.Detail;
            });
            try
            {
                // The install check runs before any download, so an installed runtime returns true
                // at once with the overlay only briefly shown.
                if (DotNet10Runtime.IsInstalled())
                    return true;
                // Loops only on retryable failures the user chose to retry; every other path
                // returns or throws out of the loop.
                while (true)
                {
                    try
                    {
                        await DotNet10Runtime.EnsureInstalledAsync(progress);
                        return true;
                    }
                    catch (DotNet10RuntimeException exception) when (exception.CanRetry)
                    {
                        // The default button is No, so dismissing the box continues without the
                        // local runtime instead of starting another attempt.
                        bool retry = MessageBox.Show(
                            exception.Message + "\n\n选择“是”重新安装；选择“否”使用共享节点继续登录。",
                            "本地服务运行环境",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning,
                            MessageBoxResult.No) == MessageBoxResult.Yes;
                        // Declining retry returns false, meaning login proceeds without the local
                        // server connection.
                        if (!retry)
                            return false;
                        RuntimePreparationMessage = "正在重新准备 x86 .NET 10 运行环境…";
                        RuntimePreparationPercent = 0;
                        RuntimePreparationIsIndeterminate = true;
                        RuntimePreparationProgressText = "正在重新连接平台 CDN…";
                    }
                    catch (DotNet10RuntimeException exception)
                    {
                        // This catch sees only non-retryable failures, because retryable ones were
                        // taken by the filtered catch above; exceptions of other types propagate.
                        MessageBox.Show(
                            exception.Message + "\n\n本次将使用共享节点继续登录。",
                            "本地服务运行环境",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return false;
                    }
                }
            }
            finally
            {
                // Hides the overlay on every exit; if a maintenance block is active, the
                // IsImmersiveMode setter keeps immersive mode on.
                IsImmersiveMode = false;
                IsPreparingRuntime = false;
            }
        }

        /// <summary>
        /// Returns true when login must not proceed (updater started or an overlay shown) and false
        /// when the server allows login or the check failed in a way not classified as a network
        /// failure.
        /// </summary>
        private async Task<bool> CheckServerMaintenanceAsync()
        {
            // Held for the whole check, including the awaits, and lowered in finally so a failed
            // check does not lock Login permanently.
            _isCheckingMaintenance = true;
            try
            {
                using var response = await DataManage.GetLoginStateAsync(
                    "auth/clientloginstate?clientVersion=" + Uri.EscapeDataString(GetUpdateCheckClientVersion()));
                if (response.IsSuccessStatusCode)
                {
                    var state = await response.Content.ReadFromJsonAsync<ClientLoginStateDto>();
                    ApplySmsSettings(response);
                    // An automatic update needs a server version; without one this case falls
                    // through to the manual update and allow-game checks.
                    if (state != null && state.updateRequired && state.updateMode == "auto"
                        && !string.IsNullOrWhiteSpace(state.serverVersion))
                    {
                        DataManage.StartClientUpdater(state.serverVersion);
                        return true;
                    }
                    // A manual update shows the version overlay with the server's download link
                    // and its message, or a default text when the message is blank.
                    if (state != null && state.updateRequired && state.updateMode == "manual")
                    {
                        ShowVersionUpdateMode(
                            string.IsNullOrWhiteSpace(state.message) ? "当前客户端版本已停用，请下载新版客户端" : state.message,
                            state.manualDownloadUrl);
                        return true;
                    }
                    // A null state counts as allowed, so an empty body lets login proceed.
                    if (state != null && !state.allowGame)
                    {
                        ShowPlatformMaintenanceMode(state.message);
                        return true;
                    }
                    return false;
                }

                // Any non-success status blocks login: outage codes use DataManage's message, 403
                // shows the server's text, everything else the generic unavailable message.
                if (DataManage.IsServiceUnavailableStatusCode(response.StatusCode))
                {
                    ShowServerUnavailableMode(DataManage.BuildServiceUnavailableMessage(response.StatusCode));
                    return true;
                }

                if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    string forbiddenMessage = await response.Content.ReadAsStringAsync();
                    ShowServerUnavailableMode(string.IsNullOrWhiteSpace(forbiddenMessage)
                        ? "当前网络地址无法访问平台，请联系客服"
                        : forbiddenMessage);
                    return true;
                }

                ShowServerUnavailableMode(DataManage.BuildServiceUnavailableMessage(response.StatusCode));
                return true;
            }
            catch (Exception exception)
            {
                // Only network failures DataManage recognises show the outage overlay; any other
                // exception leaves the overlay untouched and reaches the final return false.
                if (DataManage.TryBuildNetworkFailureMessage(exception, out string networkFailureMessage))
                {
                    ShowServerUnavailableMode(networkFailureMessage);
                    return true;
                }
            }
            finally
            {
                _isCheckingMaintenance = false;
            }
            return false;
        }

        /// <summary>
        /// Substring matching on the server's 400 text, ignoring case, so a message mentioning
        /// maintenance or disabled login opens the maintenance overlay.
        /// </summary>
        private static bool IsLoginDisabledMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return false;
            return message.Contains("维护", StringComparison.OrdinalIgnoreCase)
                || message.Contains(LoginDisabledMessage, StringComparison.OrdinalIgnoreCase)
                || message.Contains("暂不允许登录", StringComparison.OrdinalIgnoreCase)
                || message.Contains("不允许登录游戏", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Substring matching for version, update or download wording, used to send a 400 into a
        /// fresh state check instead of a plain dialog.
        /// </summary>
        private static bool IsUpdateMessage(string message)
        {
            return message.Contains("版本", StringComparison.OrdinalIgnoreCase)
                || message.Contains("更新", StringComparison.OrdinalIgnoreCase)
                || message.Contains("下载", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The same version string is sent with login requests and with the login-state check, so
        /// both server endpoints judge one value.
        /// </summary>
        private static string GetUpdateCheckClientVersion()
        {
            return DataManage.CurrentAppVersion;
        }
    }
}
