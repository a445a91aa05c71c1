/*
 * Drives a rename dialog in two steps: a check and then a confirm. The dialog opens with the
 * current name filled in. The first submit trims the name and rejects it if empty or unchanged,
 * then asks DataManage.CheckRenameAsync for the fee and a normalized name. If the balance covers
 * the fee, the name is marked validated and the button text changes. A second submit with the same
 * name closes the dialog with OK and a "nickName" parameter. Any edit to NickName calls
 * ResetValidationState, so each confirm needs a fresh check; isValidated and validatedNickName
 * must always change together.
 */
using ValraLor.Client.Models;
using ValraLor.Client.Utils;
using Prism.Commands;
using Prism.Common;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System.Threading.Tasks;
using System.Windows;

namespace ValraLor.Client.ViewModels
{
    internal sealed class RenameDialogViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Foreground colour strings bound by the status indicator; success is also the neutral
        /// value after a reset.
        /// </summary>
        private const string SuccessStatusForeground = "#FF19C37D";
        private const string ErrorStatusForeground = "#FFFF5C5C";

        private int renamefee;
        private int currentBalance;
        private bool isBusy;
        private bool hasValidationState;
        private bool isValidationSuccess;
        /// <summary>
        /// True only after a check passed and the balance covered the fee; it decides whether
        /// submit closes the dialog or runs a new check.
        /// </summary>
        private bool isValidated;
        private string currentNickName = string.Empty;
        private string nickName = string.Empty;
        private string validationMessage = "请输入新的玩家名";
        private string validationStatusSymbol = string.Empty;
        private string validationStatusForeground = SuccessStatusForeground;
        /// <summary>
        /// The normalized name that passed the check; the confirming submit must match it exactly.
        /// </summary>
        private string validatedNickName = string.Empty;

        public RenameDialogViewModel()
        {
            Command = new DelegateCommand<string>(ExecuteCommand);
        }

        public string Title => "修改昵称";

        public event Action<IDialogResult>? RequestClose;

        public DelegateCommand<string> Command { get; }

        public string CurrentNickName
        {
            get => currentNickName;
            set => SetProperty(ref currentNickName, value, nameof(CurrentNickName));
        }

        public string NickName
        {
            get => nickName;
            set
            {
                // A changed name drops any earlier check result, so a confirm cannot apply to a
                // name that was never checked.
                if (SetProperty(ref nickName, value, nameof(NickName)))
                {
                    ResetValidationState();
                    RaisePropertyChanged(nameof(CanSubmit));
                    RaisePropertyChanged(nameof(FeeText));
                }
            }
        }

        public string ValidationMessage
        {
            get => validationMessage;
            set => SetProperty(ref validationMessage, value, nameof(ValidationMessage));
        }

        public int Renamefee
        {
            get => renamefee;
            set
            {
                if (SetProperty(ref renamefee, value, nameof(Renamefee)))
                {
                    RaisePropertyChanged(nameof(FeeText));
                }
            }
        }
        public int CurrentBalance
        {
            get => currentBalance;
            set
            {
                if (SetProperty(ref currentBalance, value, nameof(CurrentBalance)))
                {
                    RaisePropertyChanged(nameof(CanSubmit));
                    RaisePropertyChanged(nameof(BalanceText));
                }
            }
        }
        public bool IsBusy
        {
            get => isBusy;
            set
            {
                if (SetProperty(ref isBusy, value, nameof(IsBusy)))
                {
                    RaisePropertyChanged(nameof(CanSubmit));
                    RaisePropertyChanged(nameof(SubmitText));
                }
            }
        }

        public bool HasValidationState
        {
            get => hasValidationState;
            set => SetProperty(ref hasValidationState, value, nameof(HasValidationState));
        }

        public bool IsValidationSuccess
        {
            get => isValidationSuccess;
            set => SetProperty(ref isValidationSuccess, value, nameof(IsValidationSuccess));
        }

        public string ValidationStatusSymbol
        {
            get => validationStatusSymbol;
            set => SetProperty(ref validationStatusSymbol, value, nameof(ValidationStatusSymbol));
        }

        public string ValidationStatusForeground
        {
            get => validationStatusForeground;
            set => SetProperty(ref validationStatusForeground, value, nameof(ValidationStatusForeground));
        }

        public string FeeText => $"{Renamefee} U币";

        public string BalanceText => CurrentBalance.ToString();

        /// <summary>
        /// Only guards on busy state and blank input; the unchanged-name and balance rules are
        /// checked inside SubmitAsync.
        /// </summary>
        public bool CanSubmit => !IsBusy && !string.IsNullOrWhiteSpace(NickName);

        /// <summary>
        /// Three states: a check is running, a check passed and waits for confirmation, or no
        /// passing check yet.
        /// </summary>
        public string SubmitText => IsBusy ? "检测中..." : isValidated ? "继续扣费确认" : "检查并确认改名";

        /// <summary>
        /// Blocks closing while a check is in flight so its result is not applied to a closed
        /// dialog.
        /// </summary>
        public bool CanCloseDialog() => !IsBusy;

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Falls back to the logged-in user's name when the caller passes no "currentNickName".
            CurrentNickName = parameters.TryGetValue("currentNickName", out string? currentNickName)
                ? currentNickName
                : DataManage.User.nickName;
            // Pre-filling with the current name means an untouched submit fails the unchanged-name
            // rule.
            NickName = CurrentNickName;
            // A missing "balance" becomes 0, so any positive fee then fails the balance check.
            CurrentBalance = parameters.TryGetValue("balance", out int balance) ? balance : 0;
            ValidationMessage = "8-10位字符，汉字算2位，数字字母符号算1位";
            ResetValidationState();
        }

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// Unknown actions do nothing. Exceptions from the check, such as a failed server call,
        /// become an error message instead of escaping this async void handler.
        /// </summary>
        private async void ExecuteCommand(string? action)
        {
            switch (action)
            {
                case "close":
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                    break;
                case "submit":
                    try
                    {
                        await SubmitAsync();
                    }
                    catch (Exception ex)
                    {
                        SetValidationState(false, ex.Message);
                    }
                    break;
            }
        }

        private async Task SubmitAsync()
        {
            // Stops a second submit from starting while a check is still awaiting.
            if (IsBusy)
            {
                return;
            }

            string candidateNickName = NickName?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(candidateNickName))
            {
                SetValidationState(false, "请输入新的玩家名");
                return;
            }

            if (string.Equals(CurrentNickName, candidateNickName, StringComparison.Ordinal))
            {
                SetValidationState(false, "新玩家名不能与当前玩家名相同");
                return;
            }

            // Confirming step: the text still equals the name that passed, for example "Abc"
            // checked and untouched, so the dialog returns it without another server call.
            if (isValidated && string.Equals(validatedNickName, candidateNickName, StringComparison.Ordinal))
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters
                {
                    { "nickName", validatedNickName }
                }));
                return;
            }

            // Set before the await and cleared in finally, so every early return inside the try
            // also unblocks the dialog.
            IsBusy = true;

            try
            {
                RenameCheckResultDto result = await DataManage.CheckRenameAsync(candidateNickName);
                if (!result.success)
                {
                    SetValidationState(false, result.message);
                    return;
                }

                Renamefee = result.fee;
                // Assigning the normalized name can trigger the NickName setter, which clears
                // validatedNickName. The next line must therefore come after this one.
                NickName = result.normalizedNickName;
                validatedNickName = result.normalizedNickName;
                // For example, a fee of 30 with a balance of 20 fails here. The name stays filled
                // in, but the failure clears validatedNickName, so the next submit checks the name
                // again.
                if (CurrentBalance < Renamefee)
                {
                    SetValidationState(false, "玩家名可用，但U币余额不足，请先充值后再改名");
                    return;
                }

                isValidated = true;
                RaisePropertyChanged(nameof(SubmitText));
                SetValidationState(true, $"玩家名可用，点击下方按钮继续进行 {Renamefee} U币扣费确认");
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void ResetValidationState()
        {
            isValidated = false;
            validatedNickName = string.Empty;
            HasValidationState = false;
            IsValidationSuccess = false;
            ValidationStatusSymbol = string.Empty;
            ValidationStatusForeground = SuccessStatusForeground;
            RaisePropertyChanged(nameof(SubmitText));
        }

        private void SetValidationState(bool success, string message)
        {
            // A failure always clears the validated flag, so the button falls back to the check
            // step.
            isValidated = success;
            HasValidationState = true;
            IsValidationSuccess = success;
            ValidationStatusSymbol = success ? "✓" : "✕";
            ValidationStatusForeground = success ? SuccessStatusForeground : ErrorStatusForeground;
            ValidationMessage = message;
            if (!success)
            {
                validatedNickName = string.Empty;
            }

            RaisePropertyChanged(nameof(SubmitText));
        }
    }
}
