/*
 * Drives an agent page that shows three paged record lists (invitations, rebate balance changes
 * and withdrawals) along with the agent's balance and invite code. Every load goes through
 * LoadAsync, which asks DataManage for all three lists at once, using each tab's own page index.
 * It discards any response that a newer request has overtaken, then replaces the collections and
 * summary fields. The selected tab only decides which page index, total count and page-input text
 * the shared paging properties and commands read and write. Page changes, navigation, a tab switch
 * before the first successful load, and withdraw or exchange dialog results all end in a forced
 * reload.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValraLor.Client.Models;
using ValraLor.Client.Utils;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace ValraLor.Client.ViewModels;

/// <summary>
/// Prism navigation target whose loading and failure display are handled by the base class through
/// RunWithLoadingAsync.
/// </summary>
internal sealed class AgentViewModel : BaseGameViewModel, INavigationAware
{
    /// <summary>
    /// Which record list the paging properties and commands currently target; each value has its
    /// own page index, total count and page-input text.
    /// </summary>
    private enum AgentRecordTab
	{
		Invite,
		Rebate,
		Withdraw
	}

	/// <summary>
	/// Records per page; it is sent with every request and used by GetTotalPages.
	/// </summary>
	private static readonly int DefaultPageSize = 13;

	private readonly IDialogService dialogService;

	private readonly ObservableCollection<PromotionInviteRecordItem> inviteRecords = new ObservableCollection<PromotionInviteRecordItem>();

	private readonly ObservableCollection<BalanceChangeRecordItem> rebateRecords = new ObservableCollection<BalanceChangeRecordItem>();

	private readonly ObservableCollection<PromotionWithdrawRecordItem> withdrawRecords = new ObservableCollection<PromotionWithdrawRecordItem>();

	private string agentBalanceWarning = string.Empty;

	private string inviteCode = string.Empty;

	/// <summary>
	/// Counter bumped at the start of every load, so a response can tell whether a newer load began
	/// while it was being awaited.
	/// </summary>
	private int requestVersion;

	/// <summary>
	/// Set only after a load has been applied; until then a tab switch starts a load.
	/// </summary>
	private bool hasLoaded;

	/// <summary>
	/// Null when neither the server nor the dialog supplies a minimum; forwarded to the withdraw
	/// dialog as is.
	/// </summary>
	private int? minWithdrawAmount;

	private AgentRecordTab selectedRecordTab = AgentRecordTab.Invite;

	private decimal agentBalance;

	private bool hasNegativeAgentBalance;

	private int inviteCount;

	private int rebatePercent;

	private int inviteTotalCount;

	private int rebateTotalCount;

	private int withdrawTotalCount;

	/// <summary>
	/// Page indexes are 1-based. Each page-input string mirrors its index after a load but holds
	/// raw user text in between.
	/// </summary>
	private int invitePageIndex = 1;

	private string invitePageInput = "1";

	private int rebatePageIndex = 1;

	private string rebatePageInput = "1";

	private int withdrawPageIndex = 1;

	private string withdrawPageInput = "1";

	public ObservableCollection<PromotionInviteRecordItem> InviteRecords => inviteRecords;

	public ObservableCollection<BalanceChangeRecordItem> RebateRecords => rebateRecords;

	public ObservableCollection<PromotionWithdrawRecordItem> WithdrawRecords => withdrawRecords;

	public bool HasInviteRecords => InviteRecords.Count > 0;

	public bool HasRebateRecords => RebateRecords.Count > 0;

	public bool HasWithdrawRecords => WithdrawRecords.Count > 0;

	public bool HasContent => HasInviteRecords || HasRebateRecords || HasWithdrawRecords;

	/// <summary>
	/// IsLoading and IsLoadFailed come from the base class. These computed properties raise no
	/// change events of their own, so RaiseStateProperties must run after the collections change.
	/// </summary>
	public bool IsEmpty => !IsLoading && !IsLoadFailed && !HasContent;

	public bool IsInviteTabSelected => selectedRecordTab == AgentRecordTab.Invite;

	public bool IsRebateTabSelected => selectedRecordTab == AgentRecordTab.Rebate;

	public bool IsWithdrawTabSelected => selectedRecordTab == AgentRecordTab.Withdraw;

	/// <summary>
	/// Any tab other than Invite or Rebate falls to the withdraw list, as in every other per-tab
	/// switch here.
	/// </summary>
	public bool HasCurrentRecords => selectedRecordTab switch
	{
		AgentRecordTab.Invite => HasInviteRecords, 
		AgentRecordTab.Rebate => HasRebateRecords, 
		_ => HasWithdrawRecords, 
	};

	public string EmptyRecordsText => selectedRecordTab switch
	{
		AgentRecordTab.Invite => "暂无拉新记录", 
		AgentRecordTab.Rebate => "暂无返点记录", 
		_ => "暂无提现记录", 
	};

	public decimal AgentBalance
	{
		get
		{
			return agentBalance;
		}
		set
		{
			// The derived yuan figure is notified only when the stored value actually changes.
			if (SetProperty(ref agentBalance, value, "AgentBalance"))
			{
				RaisePropertyChanged("AgentBalanceInYuan");
			}
		}
	}

	/// <summary>
	/// The balance is held in hundredths, so 12345 shows as 123.45.
	/// </summary>
	public decimal AgentBalanceInYuan => AgentBalance / 100m;

	public bool HasNegativeAgentBalance
	{
		get
		{
			return hasNegativeAgentBalance;
		}
		set
		{
			SetProperty(ref hasNegativeAgentBalance, value, "HasNegativeAgentBalance");
		}
	}

	public string AgentBalanceWarning
	{
		get
		{
			return agentBalanceWarning;
		}
		set
		{
			SetProperty(ref agentBalanceWarning, value, "AgentBalanceWarning");
		}
	}

	public string InviteCode
	{
		get
		{
			return inviteCode;
		}
		set
		{
			SetProperty(ref inviteCode, value, "InviteCode");
		}
	}

	public int InviteCount
	{
		get
		{
			return inviteCount;
		}
		set
		{
			SetProperty(ref inviteCount, value, "InviteCount");
		}
	}

	public int RebatePercent
	{
		get
		{
			return rebatePercent;
		}
		set
		{
			SetProperty(ref rebatePercent, value, "RebatePercent");
		}
	}

	public int PageSize => DefaultPageSize;

	public int TotalPages => GetTotalPages(GetCurrentTotalCount());

	public string CompactPageText => $"{GetCurrentPageIndex()}/{TotalPages}";

	public bool CanGoPreviousPage => GetCurrentPageIndex() > 1;

	public bool CanGoNextPage => GetCurrentPageIndex() < TotalPages;

	public bool CanJumpPage
	{
		get
		{
			if (TryGetInputPageIndex(out var targetPageIndex))
			{
				return targetPageIndex != GetCurrentPageIndex();
			}
			return false;
		}
	}

	/// <summary>
	/// Reads and writes the input text of whichever tab is selected, so each tab keeps its own
	/// text; RaisePagingProperties re-notifies it after a tab change.
	/// </summary>
	public string PageInput
	{
		get
		{
			return selectedRecordTab switch
			{
				AgentRecordTab.Invite => invitePageInput, 
				AgentRecordTab.Rebate => rebatePageInput, 
				_ => withdrawPageInput, 
			};
		}
		set
		{
			bool changed = selectedRecordTab switch
			{
				AgentRecordTab.Invite => SetProperty(ref invitePageInput, value, "PageInput"), 
				AgentRecordTab.Rebate => SetProperty(ref rebatePageInput, value, "PageInput"), 
				_ => SetProperty(ref withdrawPageInput, value, "PageInput"), 
			};
			// JumpPageCommand observes CanJumpPage, so its enabled state is re-evaluated on every
			// edit.
			if (changed)
			{
				RaisePropertyChanged("CanJumpPage");
			}
		}
	}

	/// <summary>
	/// A manual refresh keeps every tab on its current page.
	/// </summary>
	public DelegateCommand RefreshCommand => new DelegateCommand(async delegate
	{
		await LoadAsync(forceReload: true);
	});

	public DelegateCommand OpenWithdrawApplyCommand => new DelegateCommand(delegate
	{
		OpenWithdrawApplyDialog(isExchangeMode: false);
	});

	public DelegateCommand OpenCommissionExchangeCommand => new DelegateCommand(delegate
	{
		OpenWithdrawApplyDialog(isExchangeMode: true);
	});

	public DelegateCommand<string> SelectTabCommand => new DelegateCommand<string>(async delegate(string tab)
	{
		await SelectTabAsync(tab);
	});

	/// <summary>
	/// ObservesProperty ties the enabled state to the notifications raised by
	/// RaisePagingProperties.
	/// </summary>
	public DelegateCommand PreviousPageCommand => new DelegateCommand(async delegate
	{
		await ChangePageAsync(GetCurrentPageIndex() - 1);
	}, () => CanGoPreviousPage).ObservesProperty(() => CanGoPreviousPage);

	public DelegateCommand NextPageCommand => new DelegateCommand(async delegate
	{
		await ChangePageAsync(GetCurrentPageIndex() + 1);
	}, () => CanGoNextPage).ObservesProperty(() => CanGoNextPage);

	public DelegateCommand JumpPageCommand => new DelegateCommand(async delegate
	{
		await JumpToInputPageAsync();
	}, () => CanJumpPage).ObservesProperty(() => CanJumpPage);

	public AgentViewModel(IDialogService dialogService)
	{
		this.dialogService = dialogService;
		RetryButtonText = "点击重试";
	}

	/// <summary>
	/// Reloads on every navigation without awaiting. Because IsNavigationTarget returns true the
	/// instance is reused, so page indexes carry over between visits.
	/// </summary>
	public void OnNavigatedTo(NavigationContext navigationContext)
	{
		_ = LoadAsync(forceReload: true);
	}

	public bool IsNavigationTarget(NavigationContext navigationContext)
	{
		return true;
	}

	public void OnNavigatedFrom(NavigationContext navigationContext)
	{
	}

	private async Task LoadAsync(bool forceReload)
	{
		if (forceReload || !hasLoaded)
		{
			await RunWithLoadingAsync(async delegate
			{
				// Example: a load takes version 1, and a second load started before the first
				// returns takes 2. When the first response arrives, 1 != 2 and it is dropped, so
				// only the newest response fills the lists.
				int currentRequestVersion = Interlocked.Increment(ref requestVersion);
				// All three lists come from one call, so changing one tab's page also refreshes
				// the other tabs at their current pages.
				PromotionRecordsDto promotionRecords = await DataManage.GetPromotionRecordsAsync(invitePageIndex, rebatePageIndex, withdrawPageIndex, PageSize);
				if (!promotionRecords.success)
				{
					// Throwing inside the delegate given to RunWithLoadingAsync is how a failed
					// response is reported; the server message is used unless it is blank.
					throw new InvalidOperationException(string.IsNullOrWhiteSpace(promotionRecords.message) ? "代理记录加载失败" : promotionRecords.message);
				}
				// Newest first within the page; invite records with no createdAt sort last,
				// because null compares lowest.
				List<PromotionInviteRecordItem> inviteItems = (from x in promotionRecords.inviteRecords
					orderby x.createdAt descending
					select MapInviteRecord(x)).ToList();
				List<BalanceChangeRecordItem> rebateItems = (from x in promotionRecords.rebateRecords
					orderby x.time descending
					select MapBalanceRecord(x)).ToList();
				List<PromotionWithdrawRecordItem> withdrawItems = (from x in promotionRecords.withdrawRecords
					orderby x.time descending
					select MapWithdrawRecord(x)).ToList();
				// The check comes after mapping but before any field is touched, so a stale
				// response changes nothing.
				if (currentRequestVersion != Volatile.Read(ref requestVersion))
				{
					return;
				}
				InviteRecords.Clear();
				foreach (PromotionInviteRecordItem inviteItem in inviteItems)
				{
					InviteRecords.Add(inviteItem);
				}
				RebateRecords.Clear();
				foreach (BalanceChangeRecordItem rebateItem in rebateItems)
				{
					RebateRecords.Add(rebateItem);
				}
				WithdrawRecords.Clear();
				foreach (PromotionWithdrawRecordItem withdrawItem in withdrawItems)
				{
					WithdrawRecords.Add(withdrawItem);
				}
				InviteCode = promotionRecords.inviteCode;
				AgentBalance = promotionRecords.agentBalance;
				// The shared user's ubMoney is overwritten only when the response carries a value.
				if (promotionRecords.ubMoney.HasValue)
				{
					DataManage.User.ubMoney = promotionRecords.ubMoney.Value;
				}
				minWithdrawAmount = promotionRecords.minWithdrawAmount;
				HasNegativeAgentBalance = promotionRecords.hasNegativeAgentBalance;
				AgentBalanceWarning = promotionRecords.agentBalanceWarning;
				InviteCount = promotionRecords.inviteCount;
				RebatePercent = promotionRecords.rebatePercent;
				// Server page indexes replace the requested ones, and zero or negative values fall
				// back to 1. The input texts are reset to the applied index, which discards any
				// half-typed page number.
				invitePageIndex = ((promotionRecords.invitePageIndex > 0) ? promotionRecords.invitePageIndex : 1);
				inviteTotalCount = promotionRecords.inviteTotalCount;
				invitePageInput = invitePageIndex.ToString(CultureInfo.InvariantCulture);
				rebatePageIndex = ((promotionRecords.rebatePageIndex > 0) ? promotionRecords.rebatePageIndex : 1);
				rebateTotalCount = promotionRecords.rebateTotalCount;
				rebatePageInput = rebatePageIndex.ToString(CultureInfo.InvariantCulture);
				withdrawPageIndex = ((promotionRecords.withdrawPageIndex > 0) ? promotionRecords.withdrawPageIndex : 1);
				withdrawTotalCount = promotionRecords.withdrawTotalCount;
				withdrawPageInput = withdrawPageIndex.ToString(CultureInfo.InvariantCulture);
				hasLoaded = true;
				// The collections and paging fields were changed directly, so every computed
				// property that depends on them is re-notified here.
				RaiseStateProperties();
				RaisePagingProperties();
			}, "正在载入代理数据...", "请稍候，正在同步邀请、返点与提现记录...", "代理数据加载失败", "点击下方按钮重新获取代理记录");
		}
	}

	private async Task SelectTabAsync(string tab)
	{
		// Matching ignores case; null or an unknown name keeps the current tab, so nothing is
		// raised.
		AgentRecordTab newTab = tab?.ToLowerInvariant() switch
		{
			"invite" => AgentRecordTab.Invite, 
			"rebate" => AgentRecordTab.Rebate, 
			"withdraw" => AgentRecordTab.Withdraw, 
			_ => selectedRecordTab, 
		};
		if (newTab != selectedRecordTab)
		{
			selectedRecordTab = newTab;
			RaiseTabProperties();
			// Once data has loaded, switching tabs only changes which already-fetched list and
			// paging values are shown.
			if (!hasLoaded)
			{
				await LoadAsync(forceReload: true);
			}
		}
	}

	private async Task ChangePageAsync(int targetPageIndex)
	{
		// Out-of-range targets are ignored; since TotalPages is at least 1, page 1 always passes.
		if (targetPageIndex >= 1 && targetPageIndex <= TotalPages)
		{
			switch (selectedRecordTab)
			{
			case AgentRecordTab.Invite:
				invitePageIndex = targetPageIndex;
				break;
			case AgentRecordTab.Rebate:
				rebatePageIndex = targetPageIndex;
				break;
			case AgentRecordTab.Withdraw:
				withdrawPageIndex = targetPageIndex;
				break;
			}
			// The index is set before the load so the request carries it, though the server's
			// reply may still replace it.
			await LoadAsync(forceReload: true);
		}
	}

	private async Task JumpToInputPageAsync()
	{
		// TryGetInputPageIndex already limits the value to 1..TotalPages, and ChangePageAsync
		// checks the range again.
		if (TryGetInputPageIndex(out var targetPageIndex))
		{
			await ChangePageAsync(targetPageIndex);
		}
	}

	private void OpenWithdrawApplyDialog(bool isExchangeMode)
	{
		// Captured by the callback below and set only if the dialog calls the action passed as
		// onExchangeResultUnconfirmed; it forces a reload after an exchange even without an OK
		// result.
		bool exchangeResultUnconfirmed = false;
		DialogParameters parameters = new DialogParameters
		{
			{ "agentBalance", AgentBalance },
			{ "exchangeToUb", isExchangeMode },
			{
				"onExchangeResultUnconfirmed",
				new Action(delegate
				{
					exchangeResultUnconfirmed = true;
				})
			},
			{
				"minWithdrawAmount",
				minWithdrawAmount
			},
			{ "hasNegativeAgentBalance", HasNegativeAgentBalance },
			{ "agentBalanceWarning", AgentBalanceWarning }
		};
		// The callback is async, so the reloads inside it run after the dialog closes and nothing
		// awaits them.
		dialogService.ShowDialog("AgentWithdrawApplyDialog", parameters, async delegate(IDialogResult result)
		{
			// A returned minWithdrawAmount that is not an int becomes null. Without that key, a
			// withdraw dialog triggers a reload right away, whatever its result.
			if (result.Parameters.ContainsKey("minWithdrawAmount"))
			{
				minWithdrawAmount = result.Parameters.GetValue<object>("minWithdrawAmount") as int?;
			}
			else if (!isExchangeMode)
			{
				await LoadAsync(forceReload: true);
			}
			if (result.Result == ButtonResult.OK)
			{
				// On OK the dialog's returned figures are applied at once; the reload that follows
				// replaces them with server values.
				if (result.Parameters.ContainsKey("agentBalance"))
				{
					AgentBalance = result.Parameters.GetValue<decimal>("agentBalance");
				}
				if (result.Parameters.ContainsKey("hasNegativeAgentBalance"))
				{
					HasNegativeAgentBalance = result.Parameters.GetValue<bool>("hasNegativeAgentBalance");
				}
				if (result.Parameters.ContainsKey("agentBalanceWarning"))
				{
					AgentBalanceWarning = result.Parameters.GetValue<string>("agentBalanceWarning");
				}
				// The confirmation box has a null callback, so the reload below does not wait for
				// it to be dismissed.
				dialogService.ShowDialog("MyDialog", new DialogParameters
				{
					{
						"data",
						isExchangeMode ? "佣金已兑换为U币" : "已提交，请等待平台审核处理"
					},
					{ "autoClose", false },
					{
						"bs",
						Tuple.Create("知道了")
					}
				}, null);
				// Exchange resets the rebate list and withdraw resets the withdraw list to page 1,
				// so the reload shows their newest records.
				if (isExchangeMode)
				{
					rebatePageIndex = 1;
				}
				else
				{
					withdrawPageIndex = 1;
				}
				await LoadAsync(forceReload: true);
			}
			else if (isExchangeMode && exchangeResultUnconfirmed)
			{
				await LoadAsync(forceReload: true);
			}
		});
	}

	private void RaiseStateProperties()
	{
		RaisePropertyChanged("HasInviteRecords");
		RaisePropertyChanged("HasRebateRecords");
		RaisePropertyChanged("HasWithdrawRecords");
		RaisePropertyChanged("HasContent");
		RaisePropertyChanged("IsEmpty");
		RaisePropertyChanged("HasCurrentRecords");
		RaisePropertyChanged("EmptyRecordsText");
	}

	private void RaiseTabProperties()
	{
		RaisePropertyChanged("IsInviteTabSelected");
		RaisePropertyChanged("IsRebateTabSelected");
		RaisePropertyChanged("IsWithdrawTabSelected");
		RaisePropertyChanged("HasCurrentRecords");
		RaisePropertyChanged("EmptyRecordsText");
		RaisePagingProperties();
	}

	private void RaisePagingProperties()
	{
		RaisePropertyChanged("PageInput");
		RaisePropertyChanged("TotalPages");
		RaisePropertyChanged("CompactPageText");
		RaisePropertyChanged("CanGoPreviousPage");
		RaisePropertyChanged("CanGoNextPage");
		RaisePropertyChanged("CanJumpPage");
	}

	private int GetCurrentPageIndex()
	{
		return selectedRecordTab switch
		{
			AgentRecordTab.Invite => invitePageIndex, 
			AgentRecordTab.Rebate => rebatePageIndex, 
			_ => withdrawPageIndex, 
		};
	}

	private int GetCurrentTotalCount()
	{
		return selectedRecordTab switch
		{
			AgentRecordTab.Invite => inviteTotalCount, 
			AgentRecordTab.Rebate => rebateTotalCount, 
			_ => withdrawTotalCount, 
		};
	}

	private static int GetTotalPages(int totalCount)
	{
		// Ceiling division with a floor of one page: 27 records give ceil(27 / 13) = 3, while 0
		// records give 1, so the text reads 1/1.
		return ((totalCount > 0) ? ((int)Math.Ceiling((double)totalCount / DefaultPageSize)) : 1);
	}

	private bool TryGetInputPageIndex(out int targetPageIndex)
	{
		// NumberStyles.None rejects signs, spaces and separators, so " 2" and "+2" fail. With 3
		// pages, "0" and "4" fail as well.
		if (int.TryParse(PageInput, NumberStyles.None, CultureInfo.InvariantCulture, out targetPageIndex) && targetPageIndex >= 1)
		{
			return targetPageIndex <= TotalPages;
		}
		return false;
	}

	private static PromotionInviteRecordItem MapInviteRecord(InviteUserRecordDto dto)
	{
		ArgumentNullException.ThrowIfNull(dto, "dto");
		// Blank nicknames and missing times show as a dash; times use a fixed invariant format.
		return new PromotionInviteRecordItem
		{
			uidText = dto.uid.ToString(CultureInfo.InvariantCulture),
			nickNameText = (string.IsNullOrWhiteSpace(dto.nickName) ? "-" : dto.nickName),
			timeText = dto.createdAt?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "-"
		};
	}

	private static BalanceChangeRecordItem MapBalanceRecord(BalanceChangeRecordDto dto)
	{
		ArgumentNullException.ThrowIfNull(dto, "dto");
		// Positive amounts get a leading plus, negatives keep their own minus and zero gets none.
		// The format adds thousands separators and drops trailing zeros, so 1234.50 becomes
		// +1,234.5. Unlike withdraw amounts, the value is not divided by 100, and isIncome is true
		// only above zero.
		return new BalanceChangeRecordItem
		{
			amountText = ((dto.amount > 0m) ? "+" : "") + dto.amount.ToString("#,##0.############################", CultureInfo.InvariantCulture),
			summaryText = dto.summary,
			timeText = dto.time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
			isIncome = (dto.amount > 0m)
		};
	}

	private static PromotionWithdrawRecordItem MapWithdrawRecord(AgentWithdrawRecordDto dto)
	{
		ArgumentNullException.ThrowIfNull(dto, "dto");
		// passed has three states: null shows as pending, true as passed and false as rejected.
		// While pending, isPassed and isRejected are both false.
		bool isPassed = dto.passed ?? false;
		bool isRejected = !(dto.passed ?? true) && dto.passed.HasValue;
		string statusText = (dto.passed.HasValue ? (dto.passed.Value ? "已通过" : "已拒绝") : "处理中");
		// Withdraw amounts are in hundredths like the balance: 1999 shows as 19.99, 2000 as 20,
		// and zero or negative amounts as 0.
		return new PromotionWithdrawRecordItem
		{
			amountText = ((dto.amount > 0m) ? $"{dto.amount / 100m:0.##}" : "0"),
			statusText = statusText,
			timeText = dto.time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
			dealTimeText = dto.dealTime?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "-",
			aliNameText = (string.IsNullOrWhiteSpace(dto.aliName) ? "-" : dto.aliName),
			aliAccountText = (string.IsNullOrWhiteSpace(dto.aliAccount) ? "-" : dto.aliAccount),
			isPassed = isPassed,
			isRejected = isRejected
		};
	}
}
