/*
 * Drives the membership centre panel. It loads the account's U币 balance, membership group, expiry
 * and VIP1 purchase plans from the server hub, and mirrors them into both this view model and the
 * shared DataManage.User record. It then rebuilds the tier cards and the benefit table from that
 * state. User actions arrive as strings through one command: browse tiers, pick a plan, pay,
 * recharge or claim the monthly rebate. After each action that succeeds, the same refresh chain
 * runs again. Many computed properties read DataManage.User rather than local fields, so the
 * setters and refresh methods raise their change notifications by hand.
 */
using Microsoft.AspNetCore.SignalR.Client;
using ValraLor.Client.Models;
using ValraLor.Client.Utils;
using ValraLor.Shared;
using Prism.Commands;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace ValraLor.Client.ViewModels
{
    /// <summary>
    /// 会员中心面板视图模型。
    /// 当前主功能按普通用户 / VIP1/2/3 动态切换。
    /// </summary>
    internal sealed class MembershipPanelViewModel : BaseGameViewModel
    {
        /// <summary>
        /// Opens every dialog in this panel: the recharge dialog, the confirmation dialog and the
        /// result messages. Each one is requested by a registered dialog name.
        /// </summary>
        private readonly IDialogService dialogService;

        /// <summary>当前可购买的会员套餐集合。</summary>
        public ObservableCollection<VipPlanItem> Plans { get; } = new();
        /// <summary>会员档位切换卡片集合。</summary>
        public ObservableCollection<VipTierCardItem> TierCards { get; } = new();
        /// <summary>会员权益对比表格行集合。</summary>
        public ObservableCollection<VipBenefitRowItem> BenefitRows { get; } = new();

        /// <summary>当前账号名或邮箱，用于在会员中心头部展示。</summary>
        private string accountText = string.Empty;
        /// <summary>当前会员等级名称，如普通 / VIP1 / VIP2 / VIP3。</summary>
        private string currentVipName = "普通用户";
        /// <summary>当前会员有效期文本，会根据是否永久、是否过期动态变化。</summary>
        private string currentVipValidity = "未开通";
        /// <summary>按当前档位口径统计的累计充值金额文本。</summary>
        private string totalRechargeText = "0";
        /// <summary>当前档位的累计充值进度描述文本。</summary>
        private string rechargeProgressText = "暂无累计充值进度";
        /// <summary>服务端下发的会员配置总览，包含套餐列表等购买所需数据。</summary>
        private VipConfigOverviewDto vipConfig = new();
        /// <summary>当前选中的会员等级套餐方案。</summary>
        private string selectedPlanKey = string.Empty;
        /// <summary>当前正在切换的会员档位，用于左右切换说明卡片与权益对比。</summary>
        private UserGroup selectedTierGroup = UserGroup.普通;

        /// <summary>所有通用面板命令的统一入口。</summary>
        public DelegateCommand<string> Command { get; }
        /// <summary>刷新会员中心数据，同步 U币、有效期与套餐列表。</summary>
        public DelegateCommand RefreshCommand { get; }
        /// <summary>账号名或邮箱，用于会员中心头部账号展示。</summary>
        public string AccountText
        {
            get { return accountText; }
            set { SetProperty(ref accountText, value); }
        }
        private int currentBalance;
        /// <summary>当前账户可用 U币余额。</summary>
        public int CurrentBalance
        {
            get { return currentBalance; }
            set
            {
                // BalanceText, CanSubmit and SubmitButtonText all compare against or format the
                // balance, and CanApplyMonthlyRebate is raised here as well. Without these
                // notifications the pay button would keep a stale enabled state after a reload or
                // rebate.
                if (SetProperty(ref currentBalance, value))
                {
                    RaisePropertyChanged(nameof(BalanceText));
                    RaisePropertyChanged(nameof(CanSubmit));
                    RaisePropertyChanged(nameof(SubmitButtonText));
                    RaisePropertyChanged(nameof(CanApplyMonthlyRebate));
                }
            }
        }
        /// <summary>当前会员等级名称，如普通 / VIP1 / VIP2 / VIP3。</summary>
        public string CurrentVipName
        {
            get { return currentVipName; }
            set { SetProperty(ref currentVipName, value); }
        }
        /// <summary>当前会员有效期文本，会根据是否永久、是否过期动态变化。</summary>
        public string CurrentVipValidity
        {
            get { return currentVipValidity; }
            set { SetProperty(ref currentVipValidity, value); }
        }
        /// <summary>按当前档位口径统计的累计充值金额文本。</summary>
        public string TotalRechargeText
        {
            get { return totalRechargeText; }
            set { SetProperty(ref totalRechargeText, value); }
        }
        /// <summary>当前档位的累计充值进度描述文本。</summary>
        public string RechargeProgressText
        {
            get { return rechargeProgressText; }
            set { SetProperty(ref rechargeProgressText, value); }
        }
        private double rechargeProgressValue;
        /// <summary>当前账号累计充值进度百分比。</summary>
        public double RechargeProgressValue
        {
            get { return rechargeProgressValue; }
            set { SetProperty(ref rechargeProgressValue, value); }
        }
        /// <summary>服务端下发的会员配置总览，包含套餐列表等购买所需数据。</summary>
        public VipConfigOverviewDto VipConfig
        {
            get { return vipConfig; }
            set { SetProperty(ref vipConfig, value); }
        }
        /// <summary>当前选中的会员等级套餐方案。</summary>
        public string SelectedPlanKey
        {
            get { return selectedPlanKey; }
            private set
            {
                // The setter is private, so the key changes only through ExecuteCommand (a user
                // clicking a plan) or LoadDataAsync (reselection after a reload).
                // RaisePlanStateChanged then syncs each plan's IsSelected flag.
                if (SetProperty(ref selectedPlanKey, value))
                {
                    RaisePlanStateChanged();
                }
            }
        }
        /// <summary>当前正在切换的会员档位，用于左右切换说明卡片与权益对比。</summary>
        public UserGroup SelectedTierGroup
        {
            get { return selectedTierGroup; }
            private set
            {
                if (SetProperty(ref selectedTierGroup, value))
                {
                    // Card and benefit-column highlighting is pushed into the item objects here.
                    // The boolean Is*Highlighted properties below are then raised for bindings
                    // that read the view model directly.
                    RefreshTierSelectionState();
                    RaisePropertyChanged(nameof(IsVip1TierSelected));
                    RaisePropertyChanged(nameof(IsFreeUserHighlighted));
                    RaisePropertyChanged(nameof(IsVip1Highlighted));
                    RaisePropertyChanged(nameof(IsVip2Highlighted));
                    RaisePropertyChanged(nameof(IsVip3Highlighted));
                    RaisePropertyChanged(nameof(CanSubmit));
                    RaisePropertyChanged(nameof(CanShowMonthlyRebateButton));
                    RaisePropertyChanged(nameof(CanApplyMonthlyRebate));
                    RaisePropertyChanged(nameof(SubmitButtonText));
                }
            }
        }
        private bool isSubmitting;
        /// <summary>是否正在提交支付，避免重复点击。</summary>
        public bool IsSubmitting
        {
            get { return isSubmitting; }
            set
            {
                // The pay path and the rebate path share this flag, so while either is running,
                // both buttons and plan selection are blocked.
                if (SetProperty(ref isSubmitting, value))
                {
                    RaisePropertyChanged(nameof(CanSubmit));
                    RaisePropertyChanged(nameof(CanApplyMonthlyRebate));
                    RaisePropertyChanged(nameof(SubmitButtonText));
                }
            }
        }
        /// <summary>当前选中的会员等级套餐方案。</summary>
        public VipPlanItem SelectedPlan => Plans.FirstOrDefault(x => x.PlanKey == SelectedPlanKey);
        /// <summary>当前正在查看的会员档位卡片。</summary>
        public VipTierCardItem CurrentTierCard
            => TierCards.FirstOrDefault(x => x.Group == SelectedTierGroup)
               ?? TierCards.FirstOrDefault();
        /// <summary>会员中心头部展示用的等级标题。</summary>
        public string CurrentVipTitle
        {
            get
            {
                // This reads the account's real group from DataManage.User, not the tier being
                // browsed, so it only changes when RefreshCurrentVipState raises it. The vip3
                // group is titled "SVIP", and the normal group and any other value show "-".
                return DataManage.User.group switch
                {
                    UserGroup.vip1 => "VIP1",
                    UserGroup.vip2 => "VIP2",
                    UserGroup.vip3 => "SVIP",
                    UserGroup.mz => "官方",
                    _ => "-"
                };
            }
        }
        /// <summary>当前是否正在浏览 VIP1 档位卡片。</summary>
        public bool IsVip1TierSelected => SelectedTierGroup == UserGroup.vip1;
        /// <summary>当前是否正在浏览普通用户档位卡片。</summary>
        public bool IsFreeUserHighlighted => SelectedTierGroup == UserGroup.普通;
        /// <summary>当前是否正在浏览 VIP1 档位卡片。</summary>
        public bool IsVip1Highlighted => SelectedTierGroup == UserGroup.vip1;
        /// <summary>当前是否正在浏览 VIP2 档位卡片。</summary>
        public bool IsVip2Highlighted => SelectedTierGroup == UserGroup.vip2;
        /// <summary>当前是否正在浏览 VIP3 档位卡片。</summary>
        public bool IsVip3Highlighted => SelectedTierGroup == UserGroup.vip3;
        /// <summary>当前会员是否达到返利门槛，控制底部返利按钮显示。</summary>
        public bool CanShowMonthlyRebateButton =>
            DataManage.User.group is UserGroup.vip2 or UserGroup.vip3;
        /// <summary>当前是否可以申请本月充值返利。</summary>
        public bool CanApplyMonthlyRebate =>
            CanShowMonthlyRebateButton && !IsSubmitting;
        /// <summary>根据当前身份与有效期，判断当前账号是否允许购买 VIP1。</summary>
        private bool CanPurchaseVip1 =>
            DataManage.User.group == UserGroup.普通
            || (DataManage.User.group == UserGroup.vip1
                && DataManage.User.groupExpired.HasValue);
        /// <summary>当前页面是否允许提交支付，只有在选中充足 U币套餐后才可用。</summary>
        public bool CanSubmit =>
            CanPurchaseVip1
            && SelectedPlan != null
            && SelectedPlan.CanSelect
            && CurrentBalance >= SelectedPlan.Price
            && !IsSubmitting;
        /// <summary>支付按钮文案，明确展示当前是否可购买、余额不足或正在提交。</summary>
        public string SubmitButtonText
        {
            get
            {
                // The checks run in this order so that the busy state wins over every other
                // message. A permanent VIP1 (no expiry), vip2, vip3 or mz account then stops at
                // the identity message, because CanPurchaseVip1 is true only for normal users and
                // for VIP1 members with an expiry date.
                if (IsSubmitting)
                {
                    return "支付处理中...";
                }

                if (!CanPurchaseVip1)
                {
                    return "当前身份不可开通";
                }

                if (SelectedPlan == null)
                {
                    // There is no selection. This text separates two cases: selectable plans exist
                    // but none is picked, or every plan is locked. For example, the only plan is a
                    // trial and the account has already bought a trial.
                    return Plans.Any(x => x.CanSelect) ? "请选择会员套餐" : "暂无可购买套餐";
                }

                if (!SelectedPlan.CanSelect)
                {
                    return "该套餐不可购买";
                }

                // A balance exactly equal to the price counts as enough, matching the >= test in
                // CanSubmit.
                return CurrentBalance >= SelectedPlan.Price ? "立即开通" : "U币余额不足";
            }
        }
        /// <summary>当前余额展示文本。</summary>
        public string BalanceText => CurrentBalance.ToString();
        /// <summary>当前档位是否还能切换到上一档。</summary>
        public bool CanMoveToPreviousTier => Array.IndexOf(TierOrder, SelectedTierGroup) > 0;
        /// <summary>当前档位是否还能切换到下一档。</summary>
        public bool CanMoveToNextTier => TierOrder.Contains(SelectedTierGroup)
            && Array.IndexOf(TierOrder, SelectedTierGroup) < TierOrder.Length - 1;
        /// <summary>会员档位从低到高的切换顺序。</summary>
        private static readonly UserGroup[] TierOrder =
        {
            UserGroup.普通,
            UserGroup.vip1,
            UserGroup.vip2,
            UserGroup.vip3
        };

        public MembershipPanelViewModel(IDialogService dialogService)
        {
            this.dialogService = dialogService;
            Command = new DelegateCommand<string>(ExecuteCommand);
            // A refresh reruns the same hub load as initialization but does not reread the
            // nickname.
            RefreshCommand = new DelegateCommand(async () => await LoadDataAsync());
        }

        /// <summary>初始化面板数据。</summary>
        public async Task InitializeAsync()
        {
            // The account text is set before loading because RefreshTierCardsContent copies
            // AccountText into every card it builds.
            AccountText = DataManage.User.nickName ?? "";
            await LoadDataAsync();
        }

        /// <summary>从服务端拉取余额、会员有效期与套餐列表。</summary>
        private async Task LoadDataAsync()
        {
            // The whole load, including all local state updates, runs inside the base class's
            // ExecuteSafeAsync wrapper.
            await ExecuteSafeAsync(async () =>
            {
                // The hub call is cancelled if the server has not answered within 10 seconds.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
                VipPurchaseInitDto init = await DataManage.Hub.InvokeAsync<VipPurchaseInitDto>("GetVipPurchaseInit", cts.Token);

                // Values are written into both this view model and the shared DataManage.User.
                // CanPurchaseVip1, CurrentVipTitle, the rebate flags and the progress calculation
                // all read the shared copy.
                CurrentBalance = init.UBMoney;
                DataManage.User.ubMoney = init.UBMoney;
                DataManage.User.group = init.Group;
                DataManage.User.groupExpired = init.GroupExpired;
                DataManage.User.vipOverview = init.VipOverview;
                VipConfig = init.Config;

                // Plans is cleared and refilled with new item objects on every load, and it only
                // ever holds VIP1 plans from the server configuration.
                Plans.Clear();
                foreach (VipPurchasePlanDto item in VipConfig.vip1PurchasePlans)
                {
                    // The plan key is the store plan id as text, which is the same string the view
                    // sends back through Command. The last argument is the selectable flag:
                    // non-trial plans are always selectable, while a trial plan is selectable only
                    // if init.HasPurchasedTrial is false. For example, a one-time trial after a
                    // previous trial purchase is listed but locked.
                    Plans.Add(new VipPlanItem(
                        item.storePlanId,
                        item.storePlanId.ToString(),
                        UserGroup.vip1,
                        item.trialOnlyOnce ? "VIP1 体验会员" : "VIP1 正式会员",
                        item.price,
                        item.durationDays,
                        item.trialOnlyOnce,
                        !item.trialOnlyOnce || !init.HasPurchasedTrial));
                }

                // The previous choice is kept if that key is still present and selectable.
                // Otherwise the first selectable plan is chosen, and otherwise the selection is
                // cleared to the empty string.
                SelectedPlanKey = Plans.FirstOrDefault(x => x.CanSelect && x.PlanKey == SelectedPlanKey)?.PlanKey
                    ?? Plans.FirstOrDefault(x => x.CanSelect)?.PlanKey
                    ?? string.Empty;
                // This is called explicitly because the setter raises nothing when the key is
                // unchanged. The freshly created plan items would then never get IsSelected set.
                RaisePlanStateChanged();
                // Every load resets the browsed tier to the account's own group, dropping whatever
                // tier the user had navigated to.
                SelectedTierGroup = ResolveInitialSelectedTierGroup();
                RefreshCurrentVipState();
                RefreshRechargeProgressState();
                // The dashboard is rebuilt last, after the tier and VIP text are settled, because
                // each new card copies CurrentVipName, CurrentVipValidity and BalanceText at
                // construction.
                RefreshTierDashboard();
            }, null, null);
        }

        /// <summary>处理面板按钮命令。</summary>
        private async void ExecuteCommand(string action)
        {
            // Fixed action names are handled first. A null action matches no case and is then
            // rejected by the whitespace check below.
            switch (action)
            {
                case "tier-prev":
                    MoveSelectedTier(-1);
                    return;
                case "tier-next":
                    MoveSelectedTier(1);
                    return;
                case "pay":
                    await SubmitAsync();
                    return;
                case "recharge":
                    OpenRechargeDialog();
                    return;
                case "apply-rebate":
                    await ApplyMonthlyRebateAsync();
                    return;
            }

            if (string.IsNullOrWhiteSpace(action))
            {
                return;
            }

            // "tier:" commands select a tier directly. For example, "tier:VIP2" gives Substring(5)
            // = "VIP2", which parses case-insensitively to vip2. "tier:mz" parses but is ignored
            // because mz is not in TierOrder.
            if (action.StartsWith("tier:", StringComparison.OrdinalIgnoreCase)
                && Enum.TryParse<UserGroup>(action.Substring(5), true, out UserGroup selectedTierGroup)
                && TierOrder.Contains(selectedTierGroup))
            {
                SelectedTierGroup = selectedTierGroup;
                return;
            }

            // Any other string is treated as a plan key. It is accepted only when no payment is in
            // flight and the matching plan is selectable, so locked trial plans cannot be picked.
            if (!IsSubmitting && Plans.Any(x => x.PlanKey == action && x.CanSelect))
            {
                SelectedPlanKey = action;
            }
        }

        /// <summary>弹出充值面板。</summary>
        private void OpenRechargeDialog()
        {
            // The current balance is handed to the recharge dialog. The panel reloads from the
            // server only when that dialog closes with OK, and any other result leaves the
            // displayed data unchanged.
            dialogService.ShowDialog(
                "RechargeDialog",
                new DialogParameters { { "balance", CurrentBalance } },
                async result =>
                {
                    if (result.Result != ButtonResult.OK)
                    {
                        return;
                    }

                    await LoadDataAsync();
                });
        }

        /// <summary>调用服务端激活会员。</summary>
        private async Task SubmitAsync()
        {
            // The selected plan is captured once so the same plan object is used for both the
            // check and the purchase call.
            VipPlanItem selectedPlan = SelectedPlan;
            if (selectedPlan == null || !CanSubmit)
            {
                return;
            }

            // Setting this flag disables pay, rebate and plan switching through CanSubmit,
            // CanApplyMonthlyRebate and ExecuteCommand until the finally block clears it.
            IsSubmitting = true;

            string title = "平台提示";
            string message;

            try
            {
                // The store purchase is called with the plan's store id and its price converted to
                // int.
                PlatformStorePurchaseResult purchaseResult = await PlatformStoreClient.BuyAsync(
                    selectedPlan.StorePlanId,
                    (int)selectedPlan.Price);
                message = purchaseResult.Message;

                if (purchaseResult.Success)
                {
                    // After a successful purchase, the reload runs while IsSubmitting is still
                    // true. The server's new balance, group and expiry are therefore in place
                    // before the button becomes usable again.
                    await LoadDataAsync();
                    title = "购买成功";
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
            finally
            {
                // The flag is cleared even when BuyAsync throws, so a failed purchase never leaves
                // the button stuck in the processing state.
                IsSubmitting = false;
            }

            // One result dialog is shown after the finally block for both outcomes. The title
            // becomes "购买成功" only on success, and the message is either the store result message
            // or the exception message.
            dialogService.ShowDialog("MyDialog", new DialogParameters
            {
                { "data", message },
                { "title", title },
                { "autoClose", false },
                { "bs", Tuple.Create("确定") }
            }, null);
        }

        /// <summary>申请本月会员充值返利。</summary>
        private async Task ApplyMonthlyRebateAsync()
        {
            // This guard allows only vip2 and vip3 accounts with nothing already submitting, so a
            // repeated click during processing is ignored.
            if (!CanApplyMonthlyRebate)
            {
                return;
            }

            // The flag is set before the confirmation dialog opens, so pay and a second rebate
            // click stay blocked while the user decides. The finally block also clears it when the
            // user cancels.
            IsSubmitting = true;
            try
            {
                var confirmResult = await ShowConfirmDialogAsync(
                    "确认申请本月充值返利吗？\n\n以本月截至领取时的实付充值金额为准，1 元按 100 U币折算。每月仅可领取一次，领取后继续充值不再补领。",
                    "返利提醒");

                // Only OK continues; closing the dialog or any other button aborts without
                // calling the server.
                if (confirmResult != ButtonResult.OK)
                {
                    return;
                }

                // The server decides eligibility, and on failure its message is shown as is, with
                // no local state changed.
                VipMonthlyRebateApplyResultDto result = await DataManage.ApplyVipMonthlyRebateAsync();

                if (!result.success)
                {
                    dialogService.ShowDialog("MyDialog", new DialogParameters
                    {
                        { "data", result.message },
                        { "autoClose", false },
                        { "bs", Tuple.Create("确定") }
                    }, null);
                    return;
                }

                // On success the result is applied locally instead of reloading: the balance,
                // overview, group and expiry all come from the response. The result's vipOverview
                // supplies the group and expiry.
                CurrentBalance = result.balance;
                DataManage.User.ubMoney = result.balance;
                DataManage.User.vipOverview = result.vipOverview;
                DataManage.User.group = result.vipOverview.currentGroup;
                DataManage.User.groupExpired = result.vipOverview.currentExpiredAt;
                // This is the same post-update sequence as LoadDataAsync, so the tier view, VIP
                // text, progress and cards match the new group.
                SelectedTierGroup = ResolveInitialSelectedTierGroup();
                RefreshCurrentVipState();
                RefreshRechargeProgressState();
                RefreshTierDashboard();

                dialogService.ShowDialog("MyDialog", new DialogParameters
                {
                    { "data", result.message },
                    { "autoClose", false },
                    { "bs", Tuple.Create("确定") }
                }, null);
            }
            catch (Exception ex)
            {
                // Any exception from the dialog, the server call or applying the result is
                // reported in a plain message dialog.
                dialogService.ShowDialog("MyDialog", new DialogParameters
                {
                    { "data", ex.Message },
                    { "autoClose", false },
                    { "bs", Tuple.Create("确定") }
                }, null);
            }
            finally
            {
                IsSubmitting = false;
            }
        }

        /// <summary>刷新本地会员等级与有效期显示。</summary>
        private void RefreshCurrentVipState()
        {
            CurrentVipName = DataManage.User.group.DisplayName();
            // The guarded arm must come before the unguarded one. A VIP or mz account with an
            // expiry shows the date as yyyy-MM-dd, the same group with no expiry shows "永久有效", and
            // any other group shows "未开通".
            CurrentVipValidity = DataManage.User.group switch
            {
                UserGroup.vip1 or UserGroup.vip2 or UserGroup.vip3 or UserGroup.mz
                    when DataManage.User.groupExpired is DateTime expiredAt
                    => $"{expiredAt:yyyy-MM-dd}",
                UserGroup.vip1 or UserGroup.vip2 or UserGroup.vip3 or UserGroup.mz => "永久有效",
                _ => "未开通"
            };
            // These properties are computed from DataManage.User.group and groupExpired, which
            // raise no notifications of their own, so they are raised here after the shared record
            // has been updated.
            RaisePropertyChanged(nameof(CanShowMonthlyRebateButton));
            RaisePropertyChanged(nameof(CanApplyMonthlyRebate));
            RaisePropertyChanged(nameof(CurrentVipTitle));
            RaisePropertyChanged(nameof(CanSubmit));
            RaisePropertyChanged(nameof(SubmitButtonText));
            RefreshCurrentTierCardState();
        }

        /// <summary>根据当前账号同步进度条与累计充值文本。</summary>
        private void RefreshRechargeProgressState()
        {
            // This only refreshes the progress data on the card currently in view.
            RefreshCurrentTierCardState();
        }

        /// <summary>计算当前账号首次进入时应默认查看的会员档位。</summary>
        private UserGroup ResolveInitialSelectedTierGroup()
        {
            // Members and the mz group open on their own tier. Any other group opens on the normal
            // tier. Because mz is not in TierOrder, an mz account gets no highlighted card,
            // CurrentTierCard falls back to the first card, and both move buttons stay disabled.
            return DataManage.User.group is UserGroup.vip1 or UserGroup.vip2 or UserGroup.vip3 or UserGroup.mz
                ? DataManage.User.group
                : UserGroup.普通;
        }

        /// <summary>刷新会员中心档位切换卡片与对比表格。</summary>
        private void RefreshTierDashboard()
        {
            // The order matters: cards and rows are rebuilt first, then selection highlighting is
            // applied to the new objects, then progress is written into the card now selected.
            RefreshTierCardsContent();
            RefreshBenefitRows();
            RefreshTierSelectionState();
            RefreshCurrentTierCardState();
        }

        /// <summary>按当前账户状态重建档位说明卡片内容集合。</summary>
        private void RefreshTierCardsContent()
        {
            // Progress is computed once from the account's overview and shared by all four cards,
            // so it reflects the account rather than the tier each card describes.
            var progressInfo = GetAccountProgressInfo(DataManage.User.vipOverview);
            // The image code comes from the account's actual group, not from the card's group.
            string tierImageCode = DataManage.User.group.ImgLo();
            TierCards.Clear();
            foreach (UserGroup group in TierOrder)
            {
                // One card is built per TierOrder entry. The normal tier's title is "-", and the
                // last argument is true only on the card matching the account's real group.
                TierCards.Add(new VipTierCardItem(
                    group,
                    group == UserGroup.普通 ? "-" : group.DisplayName(),
                    AccountText,
                    BalanceText,
                    CurrentVipName,
                    CurrentVipValidity,
                    tierImageCode,
                    progressInfo.ProgressText,
                    progressInfo.ProgressCurrentAmountText,
                    progressInfo.ProgressRequiredAmountText,
                    DataManage.User.group == group));
            }
        }

        /// <summary>按当前账户状态重建会员权益对比表格。</summary>
        private void RefreshBenefitRows()
        {
            // The table is rebuilt from the fixed row definitions on every dashboard refresh. The
            // highlight column is applied afterwards by RefreshTierSelectionState.
            BenefitRows.Clear();
            foreach (VipBenefitRowItem item in BuildBenefitRows())
            {
                BenefitRows.Add(item);
            }
        }

        /// <summary>按当前切换中的档位刷新卡片与权益列的高亮状态。</summary>
        private void RefreshTierSelectionState()
        {
            // Exactly one card is marked selected when SelectedTierGroup is in TierOrder. For mz,
            // none is marked.
            foreach (VipTierCardItem item in TierCards)
            {
                item.IsSelected = item.Group == SelectedTierGroup;
            }

            foreach (VipBenefitRowItem item in BenefitRows)
            {
                item.HighlightGroup = SelectedTierGroup;
            }

            // These three properties are derived from SelectedTierGroup and TierCards, so they are
            // raised here after either one changes.
            RaisePropertyChanged(nameof(CurrentTierCard));
            RaisePropertyChanged(nameof(CanMoveToPreviousTier));
            RaisePropertyChanged(nameof(CanMoveToNextTier));
            RefreshCurrentTierCardState();
        }

        /// <summary>刷新当前档位卡片内的进度条与辅助文本。</summary>
        private void RefreshCurrentTierCardState()
        {
            // This is null before the first load, because TierCards is still empty.
            VipTierCardItem currentTierCard = CurrentTierCard;
            if (currentTierCard == null)
            {
                return;
            }

            // Only the card in view gets fresh progress values. Cards the user moved away from
            // keep the values they were given earlier.
            var progressInfo = GetAccountProgressInfo(DataManage.User.vipOverview);
            currentTierCard.ProgressValue = progressInfo.ProgressValue;
            currentTierCard.ProgressHintText = progressInfo.ProgressText;
            currentTierCard.ProgressCurrentAmountText = progressInfo.ProgressCurrentAmountText;
            currentTierCard.ProgressRequiredAmountText = progressInfo.ProgressRequiredAmountText;
        }

        /// <summary>在左右切换按钮的控制下，切换会员档位说明卡片。</summary>
        private void MoveSelectedTier(int offset)
        {
            // IndexOf returns -1 for a group outside TierOrder (mz), and the method exits without
            // moving.
            int currentIndex = Array.IndexOf(TierOrder, SelectedTierGroup);
            if (currentIndex < 0)
            {
                return;
            }

            // The index is clamped so the ends do not wrap. For example, on vip3 (index 3) a +1
            // step gives 4, which clamps back to 3; it then equals the current index, so nothing
            // changes.
            int nextIndex = Math.Clamp(currentIndex + offset, 0, TierOrder.Length - 1);
            if (nextIndex == currentIndex)
            {
                return;
            }

            SelectedTierGroup = TierOrder[nextIndex];
        }

        /// <summary>根据服务端下发的累计充值门槛计算账户进度。</summary>
        private static (double ProgressValue, string ProgressText, string ProgressCurrentAmountText, string ProgressRequiredAmountText) GetAccountProgressInfo(VipOverviewDto overview)
        {
            // An account with no overview data gets an empty bar and a placeholder text.
            if (overview == null)
            {
                return (0, "暂无累计充值进度", string.Empty, string.Empty);
            }

            // Official accounts show no progress bar.
            if (overview.currentGroup == UserGroup.mz)
            {
                return (0, "官方账号", string.Empty, string.Empty);
            }

            // vip3 is the top tier, so the bar is full and no amounts are shown.
            if (overview.currentGroup == UserGroup.vip3)
            {
                string maxTierText = "已达到最高会员等级 " + UserGroup.vip3.DisplayName();
                return (100, maxTierText, string.Empty, string.Empty);
            }

            int thresholdAmount = overview.nextThresholdAmount;
            // No usable threshold, or a next tier other than vip2 or vip3, means there is no
            // upgrade path. The server's own progressText is used if present, and otherwise a
            // fixed message.
            if (thresholdAmount <= 0 || (overview.nextGroup != UserGroup.vip2 && overview.nextGroup != UserGroup.vip3))
            {
                return (0, string.IsNullOrWhiteSpace(overview.progressText) ? "暂未开放升级通道" : overview.progressText, string.Empty, string.Empty);
            }

            // Negative totals are floored to 0, and the remaining amount never goes below 0.
            int rechargeAmount = Math.Max(0, overview.totalRechargeAmount);
            int remainingAmount = Math.Max(0, thresholdAmount - rechargeAmount);
            // The bar value comes from the server's progressPercent, clamped to 0–100, and is not
            // recomputed from the amounts. For example, threshold 500 and total 320 give remaining
            // 180, the text "再充值180元可升级" followed by the next tier's name, and amount texts "320"
            // and "500".
            double progressValue = Math.Clamp((double)overview.progressPercent, 0, 100);
            string nextGroupName = overview.nextGroup.DisplayName();
            string progressText = remainingAmount <= 0
                ? $"已达到{nextGroupName}充值门槛"
                : $"再充值{FormatRechargeAmount(remainingAmount)}元可升级{nextGroupName}";
            return (progressValue, progressText, FormatRechargeAmount(rechargeAmount), FormatRechargeAmount(thresholdAmount));
        }

        /// <summary>统一格式化会员升级所需充值金额显示。</summary>
        private static string FormatRechargeAmount(decimal amount)
        {
            // The int amounts convert to decimal here. The "0.##" format drops trailing zeros, so
            // 180 gives "180" and 12.5 gives "12.5".
            return amount.ToString("0.##");
        }

        /// <summary>构造会员权益对比表格行，并按会员档位分别配置权益列内容。</summary>
        private static IEnumerable<VipBenefitRowItem> BuildBenefitRows()
        {
            // This is an iterator that yields seven fixed rows, each mapping every group,
            // including mz, to its cell text. Only the four TierOrder groups have cards to browse.
            yield return new VipBenefitRowItem(
                "会员地图经验加成（房间全员共享）",
                new Dictionary<UserGroup, string>
                {
                    [UserGroup.普通] = "+300%",
                    [UserGroup.vip1] = "+600%",
                    [UserGroup.vip2] = "+1000%",
                    [UserGroup.vip3] = "+2000%",
                    [UserGroup.mz] = "+3000%"
                });
            yield return new VipBenefitRowItem(
                "地图会员体验礼包/黑曜特权",
                new Dictionary<UserGroup, string>
                {
                    [UserGroup.普通] = "X",
                    [UserGroup.vip1] = "√",
                    [UserGroup.vip2] = "√",
                    [UserGroup.vip3] = "√",
                    [UserGroup.mz] = "√"
                });
            yield return new VipBenefitRowItem(
                "会员身份标识/房间红名",
                new Dictionary<UserGroup, string>
                {
                    [UserGroup.普通] = "X",
                    [UserGroup.vip1] = "√",
                    [UserGroup.vip2] = "√",
                    [UserGroup.vip3] = "√",
                    [UserGroup.mz] = "√"
                });
            yield return new VipBenefitRowItem(
                "平台多开",
                new Dictionary<UserGroup, string>
                {
                    [UserGroup.普通] = "X",
                    [UserGroup.vip1] = "√",
                    [UserGroup.vip2] = "√",
                    [UserGroup.vip3] = "√",
                    [UserGroup.mz] = "√"
                });
            // The rebate column shows a value only for vip2 and vip3, the same groups for which
            // CanShowMonthlyRebateButton is true.
            yield return new VipBenefitRowItem(
                "当月充值U币返利",
                new Dictionary<UserGroup, string>
                {
                    [UserGroup.普通] = "X",
                    [UserGroup.vip1] = "X",
                    [UserGroup.vip2] = "10%",
                    [UserGroup.vip3] = "20%",
                    [UserGroup.mz] = "X"
                });
            yield return new VipBenefitRowItem(
                "直获地图贵族V99（部分地图除外）",
                new Dictionary<UserGroup, string>
                {
                    [UserGroup.普通] = "X",
                    [UserGroup.vip1] = "X",
                    [UserGroup.vip2] = "√",
                    [UserGroup.vip3] = "√",
                    [UserGroup.mz] = "√"
                });
            yield return new VipBenefitRowItem(
                "商城折扣（不与活动叠加）",
                new Dictionary<UserGroup, string>
                {
                    [UserGroup.普通] = "X",
                    [UserGroup.vip1] = "X",
                    [UserGroup.vip2] = "X",
                    [UserGroup.vip3] = "8 折",
                    [UserGroup.mz] = "X"
                });
        }

        private Task<ButtonResult> ShowConfirmDialogAsync(string message, string title)
        {
            // The TaskCompletionSource turns the callback-based dialog into an awaitable result,
            // which is how ApplyMonthlyRebateAsync waits for the user's choice.
            TaskCompletionSource<ButtonResult> tcs =      new TaskCompletionSource<ButtonResult>();
            dialogService.ShowDialog(
                "MyDialog",
                new DialogParameters
                {
                    { "data", message },
                    { "title", title },
                    { "bs", Tuple.Create("确认", "取消") },
                    { "autoClose", false }
                },
                result =>
                {
                    // TrySetResult, rather than SetResult, means a second callback invocation
                    // would be ignored instead of throwing.
                    tcs.TrySetResult(result.Result);
                });
            return tcs.Task;
        }

        /// <summary>统一刷新套餐选中态。</summary>
        private void RaisePlanStateChanged()
        {
            // The selected key is matched against the current Plans items. An empty key leaves
            // every item unselected, and SelectedPlan is then null.
            foreach (VipPlanItem item in Plans)
            {
                item.IsSelected = item.PlanKey == SelectedPlanKey;
            }

            RaisePropertyChanged(nameof(SelectedPlan));
            RaisePropertyChanged(nameof(CanSubmit));
            RaisePropertyChanged(nameof(SubmitButtonText));
        }
    }
}
