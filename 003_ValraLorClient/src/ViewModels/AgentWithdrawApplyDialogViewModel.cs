/*
 * Runs a dialog in which an agent either withdraws commission to the AliName/AliAccount payee or
 * exchanges commission, with the mode chosen by the "exchangeToUb" parameter. OnDialogOpened
 * resets all state from the dialog parameters. The bound AmountText, AliName and AliAccount feed
 * CanSubmit, which the submit button follows. The "submit" command runs TryValidateBeforeSubmit,
 * then either SubmitExchangeAsync or the withdraw request through DataManage, and on success
 * closes with OK and the new balance. If a request throws, the outcome is treated as unknown:
 * withdraw mode locks further submission, while exchange mode notifies the opener and keeps the
 * same request id for a retry.
 */
using System.Globalization;
using System.Windows;
using ValraLor.Client.Models;
using ValraLor.Client.Utils;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace ValraLor.Client.ViewModels;

internal sealed class AgentWithdrawApplyDialogViewModel : BindableBase, IDialogAware
{
    /// <summary>
    /// Floor for exchange amounts; CanSubmit, TryValidateBeforeSubmit and the hint texts all use
    /// it.
    /// </summary>
    private const int MinimumCommissionExchangeAmount = 1000;
    /// <summary>
    /// A new id is made on each open and sent with every exchange attempt, so a retry after an
    /// unconfirmed result carries the same id.
    /// </summary>
    private Guid exchangeRequestId;
    /// <summary>
    /// Callback supplied by the opener; it is invoked only when an exchange request throws, and it
    /// is cleared on close.
    /// </summary>
    private Action? onExchangeResultUnconfirmed;
    /// <summary>
    /// Set when a withdraw request throws; it blocks editing and submitting until OnDialogOpened
    /// resets it on the next open.
    /// </summary>
    private bool withdrawResultUnconfirmed;

    public string Title => HeaderText;
    /// <summary>
    /// Has no change notification of its own; the mode-dependent texts refresh through the blanket
    /// RaisePropertyChanged at the end of OnDialogOpened.
    /// </summary>
    public bool IsExchangeMode { get; private set; }
    public bool IsWithdrawMode => !IsExchangeMode;
    public string HeaderText => IsExchangeMode ? "兑换U币" : "申请提现";
    public string AvailableBalanceLabel => IsExchangeMode ? "可兑换U币：" : "可提现金额：";
    public string AmountLabel => IsExchangeMode ? "兑换U币" : "提现金额";
    public string AmountHelpText => IsExchangeMode ? "输入整数" : "提交后审核期间不能重复申请";
    public string AmountInputHint => IsExchangeMode
        ? $"请输入不少于 {MinimumCommissionExchangeAmount} 的整数U币数量"
        : "请输入整数提现金额（元）";
    /// <summary>
    /// Withdraw mode embeds MinimumWithdrawText, which is why the MinWithdrawAmount setter also
    /// raises this property.
    /// </summary>
    public string BalanceHintText => IsExchangeMode
        ? $"最低兑换：{MinimumCommissionExchangeAmount} U币\n1佣金 = 1U币"
        : $"{MinimumWithdrawText}\n100佣金 = 1元";

    public event Action<IDialogResult>? RequestClose;

    public DelegateCommand<string> Command { get; }

    private decimal currentBalance;
    private int? minWithdrawAmount;
    private string amountText = string.Empty;
    private string aliName = string.Empty;
    private string aliAccount = string.Empty;
    private const string DefaultStatusMessage = "请输入提现金额及支付宝信息";
    private string statusMessage = DefaultStatusMessage;
    private bool isStatusError;
    private bool hasNegativeAgentBalance;
    private string agentBalanceWarning = string.Empty;
    private bool isBusy;

    public AgentWithdrawApplyDialogViewModel()
    {
        Command = new DelegateCommand<string>(ExecuteCommand);
    }

    /// <summary>
    /// Held in commission units; every value derived from it is re-raised here so the displayed
    /// balance and the submit state stay in step.
    /// </summary>
    public decimal CurrentBalance
    {
        get => currentBalance;
        set
        {
            if (SetProperty(ref currentBalance, value))
            {
                RaisePropertyChanged(nameof(CurrentBalanceInYuan));
                RaisePropertyChanged(nameof(AvailableAmount));
                RaisePropertyChanged(nameof(CurrentBalanceText));
                RaisePropertyChanged(nameof(CanSubmit));
            }
        }
    }

    public int? MinWithdrawAmount
    {
        get => minWithdrawAmount;
        set
        {
            if (SetProperty(ref minWithdrawAmount, value))
            {
                RaisePropertyChanged(nameof(MinimumWithdrawText));
                RaisePropertyChanged(nameof(BalanceHintText));
                RaisePropertyChanged(nameof(CanSubmit));
            }
        }
    }

    /// <summary>
    /// A null value shows the backend-decided wording, a value above zero shows the amount, and
    /// zero or less shows that there is no threshold.
    /// </summary>
    public string MinimumWithdrawText
        => MinWithdrawAmount is null
            ? "最低提现金额以后台设置为准"
            : MinWithdrawAmount > 0
                ? $"最低提现：{MinWithdrawAmount} 元"
                : "暂无最低提现门槛";

    public string AmountText
    {
        get => amountText;
        set
        {
            // The value is trimmed and null becomes empty before comparison, so typing only
            // surrounding spaces raises no change.
            var normalized = value?.Trim() ?? string.Empty;
            if (SetProperty(ref amountText, normalized))
            {
                RaisePropertyChanged(nameof(CanSubmit));
            }
        }
    }

    public string AliName
    {
        get => aliName;
        set
        {
            if (SetProperty(ref aliName, value))
            {
                RaisePropertyChanged(nameof(CanSubmit));
            }
        }
    }

    public string AliAccount
    {
        get => aliAccount;
        set
        {
            if (SetProperty(ref aliAccount, value))
            {
                RaisePropertyChanged(nameof(CanSubmit));
            }
        }
    }

    public string StatusMessage
    {
        get => statusMessage;
        set => SetProperty(ref statusMessage, value);
    }

    public bool IsStatusError
    {
        get => isStatusError;
        set => SetProperty(ref isStatusError, value);
    }

    public bool HasNegativeAgentBalance
    {
        get => hasNegativeAgentBalance;
        set => SetProperty(ref hasNegativeAgentBalance, value);
    }

    public string AgentBalanceWarning
    {
        get => agentBalanceWarning;
        set => SetProperty(ref agentBalanceWarning, value);
    }

    public bool IsBusy
    {
        get => isBusy;
        set
        {
            if (SetProperty(ref isBusy, value))
            {
                RaisePropertyChanged(nameof(CanSubmit));
                RaisePropertyChanged(nameof(SubmitText));
                RaisePropertyChanged(nameof(CanEditAmount));
            }
        }
    }

    /// <summary>
    /// Example: CurrentBalance 12345 gives 123.45 yuan, shown as "123.45"; exchange mode shows
    /// 12345 instead.
    /// </summary>
    public decimal CurrentBalanceInYuan => CurrentBalance / 100m;

    public decimal AvailableAmount => IsExchangeMode ? CurrentBalance : CurrentBalanceInYuan;

    public string CurrentBalanceText => AvailableAmount.ToString("0.##");
    public bool CanEditAmount => !IsBusy && !withdrawResultUnconfirmed;

    /// <summary>
    /// Recomputed on every read. In withdraw mode the floor is at least 1: a null or 0 minimum
    /// gives 1, and 50 gives 50. Unparseable text reads as 0, so it always fails the floor.
    /// </summary>
    public bool CanSubmit
    {
        get
        {
            var amount = ParseAmount();
            var minAmount = IsExchangeMode
                ? MinimumCommissionExchangeAmount
                : Math.Max(MinWithdrawAmount ?? 0, 1);

            return !IsBusy
                   && !withdrawResultUnconfirmed
                   && amount >= minAmount
                   && amount <= AvailableAmount
                   && (!IsExchangeMode || amount <= int.MaxValue)
                   && (IsExchangeMode || (!string.IsNullOrWhiteSpace(AliName) && !string.IsNullOrWhiteSpace(AliAccount)));
        }
    }

    /// <summary>
    /// Busy wins over the unconfirmed state, which wins over the mode-specific label.
    /// </summary>
    public string SubmitText => IsBusy ? "提交中..." : withdrawResultUnconfirmed ? "结果待确认" : IsExchangeMode ? "确认兑换" : "提交申请";

    /// <summary>
    /// Keeps the dialog open while a request is in flight.
    /// </summary>
    public bool CanCloseDialog()
    {
        return !IsBusy;
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        // Exchange mode is on only when the parameter is present and true.
        IsExchangeMode = parameters.TryGetValue<bool>("exchangeToUb", out var exchangeToUb) && exchangeToUb;
        withdrawResultUnconfirmed = false;
        onExchangeResultUnconfirmed = parameters.TryGetValue<Action>(
            "onExchangeResultUnconfirmed",
            out var exchangeCallback)
            ? exchangeCallback
            : null;
        exchangeRequestId = Guid.NewGuid();
        AmountText = string.Empty;
        CurrentBalance = parameters.TryGetValue<decimal>("agentBalance", out var agentBalance) ? agentBalance : 0;
        // Read as object and converted with as int?, so a missing value or a value of another type
        // becomes null instead of throwing.
        MinWithdrawAmount = parameters.TryGetValue("minWithdrawAmount", out object? rawMinWithdrawAmount)
            ? rawMinWithdrawAmount as int?
            : null;
        HasNegativeAgentBalance = parameters.TryGetValue<bool>("hasNegativeAgentBalance", out var hasNegativeAgentBalance)
            && hasNegativeAgentBalance;
        AgentBalanceWarning = parameters.TryGetValue<string>("agentBalanceWarning", out var warning) ? warning : string.Empty;
        // A flagged negative balance with a non-empty warning opens with that warning as a
        // non-error status instead of the default prompt.
        if (HasNegativeAgentBalance && !string.IsNullOrWhiteSpace(AgentBalanceWarning))
        {
            UpdateStatusMessage(AgentBalanceWarning, false);
        }
        else
        {
            ResetStatusMessage();
        }

        // An empty property name tells WPF bindings that every property changed, which refreshes
        // IsExchangeMode and the texts derived from it.
        RaisePropertyChanged(string.Empty);
    }

    public void OnDialogClosed()
    {
        onExchangeResultUnconfirmed = null;
    }

    /// <summary>
    /// Only "close" and "submit" are handled; any other parameter does nothing.
    /// </summary>
    private async void ExecuteCommand(string action)
    {
        switch (action)
        {
            case "close":
                // Cancel still returns MinWithdrawAmount, so the opener gets a value that a failed
                // submit may have refreshed.
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel, new DialogParameters
                {
                    { "minWithdrawAmount", MinWithdrawAmount }
                }));
                break;
            case "submit":
                await SubmitAsync();
                break;
        }
    }

    private async Task SubmitAsync()
    {
        if (!TryValidateBeforeSubmit(out var amount))
        {
            return;
        }

        if (IsExchangeMode)
        {
            // Validation has already capped the amount at int.MaxValue, and NumberStyles.None
            // admits only digits, so the cast keeps the value.
            await SubmitExchangeAsync((int)amount);
            return;
        }

        DialogResult? successResult = null;

        IsBusy = true;

        try
        {
            var result = await DataManage.ApplyAgentWithdrawAsync(new AgentWithdrawApplyRequestDto
            {
                amount = amount,
                aliName = AliName.Trim(),
                aliAccount = AliAccount.Trim()
            });

            if (!result.success)
            {
                // The server's negative-balance state replaces the local one, and its warning is
                // appended to the failure message.
                HasNegativeAgentBalance = result.hasNegativeAgentBalance;
                AgentBalanceWarning = result.agentBalanceWarning;
                var failureMessage = string.IsNullOrWhiteSpace(result.message)
                    ? "提现申请失败，请稍后重试"
                    : result.message;
                if (HasNegativeAgentBalance && !string.IsNullOrWhiteSpace(AgentBalanceWarning))
                {
                    failureMessage += "\r\n" + AgentBalanceWarning;
                }

                UpdateStatusMessage(failureMessage, true);
                // Cleared before the refresh, so if the refresh fails the hint falls back to the
                // backend-decided text and CanSubmit uses a floor of 1.
                MinWithdrawAmount = null;
                try
                {
                    // The call is used here only to re-read minWithdrawAmount after a rejected
                    // application.
                    var promotionResult = await DataManage.GetPromotionRecordsAsync(1, 1, 1, 1);
                    if (promotionResult.success)
                    {
                        MinWithdrawAmount = promotionResult.minWithdrawAmount;
                    }
                }
                catch (Exception)
                {
                    // 申请错误提示优先，最低提现金额刷新失败不影响当前弹窗交互。
                }
                return;
            }

            // Built here but raised only after finally has cleared IsBusy, because CanCloseDialog
            // refuses to close while busy.
            successResult = new DialogResult(ButtonResult.OK, new DialogParameters
            {
                { "agentBalance", result.agentBalance },
                { "minWithdrawAmount", MinWithdrawAmount },
                { "hasNegativeAgentBalance", result.hasNegativeAgentBalance },
                { "agentBalanceWarning", result.agentBalanceWarning }
            });
        }
        catch (Exception)
        {
            // Set before finally clears IsBusy, so the IsBusy setter's notifications lock the
            // amount box and the submit button and show the pending label.
            withdrawResultUnconfirmed = true;
            UpdateStatusMessage("提现申请结果未确认，请关闭窗口后查看提现记录，确认结果前不要重复申请。", true);
        }
        finally
        {
            IsBusy = false;
        }

        if (successResult is not null)
        {
            RequestClose?.Invoke(successResult);
        }
    }

    private async Task SubmitExchangeAsync(int amount)
    {
        DialogResult? successResult = null;
        IsBusy = true;

        try
        {
            var result = await DataManage.ExchangeAgentCommissionAsync(new AgentCommissionExchangeRequestDto
            {
                amount = amount,
                requestId = exchangeRequestId
            });
            if (!result.success)
            {
                UpdateStatusMessage(string.IsNullOrWhiteSpace(result.message) ? "佣金兑换失败，请稍后重试" : result.message, true);
                return;
            }

            // Copies the server's new value into the shared user object before the dialog closes.
            DataManage.User.ubMoney = result.ubMoney;
            successResult = new DialogResult(ButtonResult.OK, new DialogParameters
            {
                { "agentBalance", result.agentBalance },
                { "minWithdrawAmount", MinWithdrawAmount },
                { "hasNegativeAgentBalance", result.agentBalance < decimal.Zero },
                { "agentBalanceWarning", result.agentBalanceWarning }
            });
        }
        catch (Exception)
        {
            // No lock flag is set here, so submitting stays possible, and the unchanged
            // exchangeRequestId is sent again on retry.
            onExchangeResultUnconfirmed?.Invoke();
            UpdateStatusMessage("兑换结果暂未确认，请保持原数量重试，或关闭窗口刷新余额", true);
        }
        finally
        {
            IsBusy = false;
        }

        if (successResult is not null)
        {
            RequestClose?.Invoke(successResult);
        }
    }

    /// <summary>
    /// NumberStyles.None with the invariant culture accepts only plain digits: "1500" gives 1500,
    /// while "12.5", "-3", "1,000" and values beyond the decimal range all give 0.
    /// </summary>
    private decimal ParseAmount()
    {
        return decimal.TryParse(AmountText, NumberStyles.None, CultureInfo.InvariantCulture, out var amount)
            ? amount
            : 0m;
    }

    private void ResetStatusMessage()
    {
        UpdateStatusMessage(
            IsExchangeMode ? "请输入要兑换的整数U币数量" : DefaultStatusMessage,
            false);
    }

    private void UpdateStatusMessage(string message, bool isError)
    {
        StatusMessage = message;
        IsStatusError = isError;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure sets its error status. For example, "999"
    /// in exchange mode stops at the minimum check. A busy or locked dialog returns false without
    /// changing the message.
    /// </summary>
    private bool TryValidateBeforeSubmit(out decimal amount)
    {
        amount = ParseAmount();

        if (IsBusy || withdrawResultUnconfirmed)
        {
            return false;
        }

        if (amount <= 0)
        {
            UpdateStatusMessage(IsExchangeMode ? "请输入整数U币数量" : "请输入整数提现金额", true);
            return false;
        }

        if (IsExchangeMode && amount < MinimumCommissionExchangeAmount)
        {
            UpdateStatusMessage($"最低兑换数量为 {MinimumCommissionExchangeAmount} U币", true);
            return false;
        }

        // A null or non-positive minimum skips this check, leaving only the earlier requirement
        // that the amount be above zero.
        if (!IsExchangeMode && MinWithdrawAmount is > 0 && amount < MinWithdrawAmount)
        {
            UpdateStatusMessage($"最低提现金额为 {MinWithdrawAmount} 元", true);
            return false;
        }

        if (IsExchangeMode && amount > int.MaxValue)
        {
            UpdateStatusMessage("兑换数量过大", true);
            return false;
        }

        if (!IsExchangeMode && string.IsNullOrWhiteSpace(AliName))
        {
            UpdateStatusMessage("请输入支付宝姓名", true);
            return false;
        }

        if (!IsExchangeMode && string.IsNullOrWhiteSpace(AliAccount))
        {
            UpdateStatusMessage("请输入支付宝账号", true);
            return false;
        }

        // Compared against AvailableAmount, so withdraw amounts are checked in yuan and exchange
        // amounts in commission units.
        if (amount > AvailableAmount)
        {
            UpdateStatusMessage(IsExchangeMode ? "兑换数量不能大于当前可兑换佣金" : "提现金额不能大于当前可提现金额", true);
            return false;
        }

        return true;
    }
}
