/*
 * Calls the platform store over the shared SignalR hub: it loads store state, applies the server's
 * balance, membership and avatar data to the local user, and runs purchases and decoration
 * choices. A state load is shared through one cached task. That task is dropped when the hub
 * pushes "PlatformStoreChanged", when the user id changes, or after 20 seconds, and Changed tells
 * listeners to reload. Purchases keep a quote per user and plan, so a retry after an unconfirmed
 * result resends the same request id and token. After each hub call the code checks that the user
 * and hub are the same objects as before, and throws OperationCanceledException if they are not.
 * RechargeResultText maps three recharge flags to a title and a description.
 */
using Microsoft.AspNetCore.SignalR.Client;
using ValraLor.Client.Models;
using ValraLor.Client.ViewModels;
using ValraLor.Shared;
using Prism.Ioc;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Windows;

namespace ValraLor.Client.Utils;

internal static class PlatformStoreClient
{
	private static HubConnection? hub;
	private static IDisposable? subscription;
	/// <summary>
	/// Callers that arrive while a load is running await this same task instead of starting a
	/// second call.
	/// </summary>
	private static Task<PlatformStoreStateDto>? stateTask;
	private static int stateUid;
	/// <summary>
	/// ServerNow adds the time elapsed since receipt to the server time. Example: server time
	/// 12:00:00 received at clock 5 s, read at clock 35 s, gives 12:00:30; before the first load it
	/// falls back to UtcNow.
	/// </summary>
	private static readonly Stopwatch clock = Stopwatch.StartNew();
	private static DateTime serverTime;
	private static TimeSpan receivedAt;
	/// <summary>
	/// Set to 1 or 0 through Interlocked, so only one BuyAsync call runs at a time.
	/// </summary>
	private static int purchasing;
	/// <summary>
	/// Quotes stay here until a purchase result is final, so a retry reuses the original request.
	/// </summary>
	private static readonly Dictionary<(int Uid, int PlanId), PlatformStoreQuoteDto> pending = [];

	internal static event Action? Changed;
	internal static DateTime ServerNow =>
		serverTime == default ? DateTime.UtcNow : serverTime + clock.Elapsed - receivedAt;
	internal static string LocalRoomSkinResourceKey =>
		DataManage.Setting.roomSkinResourceKey ?? string.Empty;

	internal static void Attach()
	{
		// Resubscribes only when the hub object has been replaced; the old subscription is
		// disposed first so the old hub stops calling Invalidate.
		if (ReferenceEquals(hub, DataManage.Hub)) return;
		subscription?.Dispose();
		hub = DataManage.Hub;
		stateTask = null;
		// Invalidate runs on the WPF dispatcher, so Changed fires on the UI thread.
		subscription = hub.On("PlatformStoreChanged",
			() => Application.Current.Dispatcher.InvokeAsync(Invalidate));
	}
	internal static void Invalidate()
	{
		stateTask = null;
		Changed?.Invoke();
	}
	internal static Task<PlatformStoreStateDto> GetStateAsync(bool refresh = false)
	{
		Attach();
		// On an account switch the cached state and pending quotes are cleared, so one account
		// never reuses another account's quote.
		if (stateUid != DataManage.User.uid)
		{
			stateTask = null;
			pending.Clear();
			stateUid = DataManage.User.uid;
		}
		// A running load is returned even when refresh is true.
		if (stateTask is { IsCompleted: false }) return stateTask;
		// The cache is discarded if the caller asks for a refresh, if the last load failed or was
		// cancelled, or if the data is older than 20 seconds.
		if (refresh || stateTask is not { IsCompletedSuccessfully: true } ||
			clock.Elapsed - receivedAt > TimeSpan.FromSeconds(20))
			stateTask = null;
		return stateTask ??= LoadAsync();
	}
	private static async Task<PlatformStoreStateDto> LoadAsync()
	{
		var user = DataManage.User;
		var currentHub = DataManage.Hub;
		using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
		var state = await currentHub.InvokeAsync<PlatformStoreStateDto>(
			"GetPlatformStoreState", timeout.Token);
		// If the session changed during the call, the result is thrown away before any shared
		// field is updated.
		if (!ReferenceEquals(user, DataManage.User) || !ReferenceEquals(currentHub, DataManage.Hub))
			throw new OperationCanceledException("登录会话已变化，请重新打开商城");
		serverTime = DateTime.SpecifyKind(state.ServerTime, DateTimeKind.Utc);
		receivedAt = clock.Elapsed;
		DataManage.User.ubMoney = state.Balance;
		DataManage.User.group = (UserGroup)state.MemberGroup;
		DataManage.User.groupExpired = state.MemberExpiresAt?.ToLocalTime();
		// The room skin comes from the local setting, not from the server selection; an empty key
		// never matches because of the Length check.
		state.Selections.RemoveAll(x => x.Kind == PlatformStoreKind.RoomSkin);
		var localSkin = state.Items.FirstOrDefault(x =>
			x.Kind == PlatformStoreKind.RoomSkin &&
			x.ResourceKey == LocalRoomSkinResourceKey &&
			x.ResourceKey.Length > 0);
		if (localSkin is not null)
			state.Selections.Add(new PlatformSelectionDto
			{
				Kind = PlatformStoreKind.RoomSkin,
				StoreId = localSkin.Id
			});
		var selection = state.Selections.FirstOrDefault(x => x.Kind == PlatformStoreKind.Avatar);
		// The avatar is used only if the selected id points to an Avatar item; an owned
		// entitlement supplies its expiry.
		var item = state.Items.FirstOrDefault(x => x.Id == selection?.StoreId &&
			x.Kind == PlatformStoreKind.Avatar);
		var owned = item is null ? null : state.Entitlements.FirstOrDefault(x => x.StoreId == item.Id);
		var chosen = item is null
			? null
			: new PlatformAvatarDto
			{
				StoreId = item.Id,
				CoverKey = item.CoverKey,
				ResourceKey = item.ResourceKey,
				ExpiresAt = owned?.ExpiresAt
			};
		var avatar = ServerCommon.PlatformStoreRules.ResolveAvatar(
			selection?.StoreId, chosen, owned is not null, ServerNow);
		MainWindowViewModel.Current?.ApplyPlatformAvatar(user.uid, avatar);
		return state;
	}
	internal static async Task<PlatformStorePurchaseResult> BuyAsync(int planId, int expectedPay)
	{
		// A second concurrent purchase gets a busy message instead of waiting.
		if (Interlocked.CompareExchange(ref purchasing, 1, 0) != 0)
			return new PlatformStorePurchaseResult { Message = "有购买正在处理，请等待结果后再操作。" };
		try
		{
			Attach();
			var user = DataManage.User;
			var currentHub = DataManage.Hub;
			var key = (user.uid, planId);
			// When a quote is reused, the price check below is skipped; expectedPay is compared
			// only against a fresh quote.
			if (!pending.TryGetValue(key, out var quote))
			{
				using var quoteTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
				quote = await currentHub.InvokeAsync<PlatformStoreQuoteDto>(
					"QuotePlatformStorePurchase", planId, quoteTimeout.Token);
				if (DataManage.User.uid != key.uid || !ReferenceEquals(currentHub, DataManage.Hub))
					throw new OperationCanceledException("登录会话已变化，请重新打开商城");
				if (!quote.Success) return new PlatformStorePurchaseResult { Message = quote.Message };
				if (quote.PayUb != expectedPay)
					return new PlatformStorePurchaseResult { Message = "价格已变化，请刷新商城后重新确认" };
				pending[key] = quote;
			}
			PlatformStorePurchaseResult result;
			try
			{
				using var orderTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
				result = await currentHub.InvokeAsync<PlatformStorePurchaseResult>(
					"BuyPlatformStore",
					new PlatformStorePurchaseRequest
					{
						PlanId = planId,
						RequestId = quote.RequestId,
						QuoteToken = quote.Token
					}, orderTimeout.Token);
			}
			catch (Exception exception)
			{
				// The quote stays in pending, so clicking the same plan again resends the same
				// RequestId and token.
				throw new InvalidOperationException("购买结果未确认，请先核对购买记录；再次点击同一套餐仅核对原请求，请勿另选套餐重复付款。", exception);
			}
			if (DataManage.User.uid != key.uid || !ReferenceEquals(currentHub, DataManage.Hub))
				throw new OperationCanceledException("登录会话已变化，请重新打开商城核对购买记录");
			// A failed result keeps its quote only when its message contains the unconfirmed
			// marker.
			if (result.Success || !result.Message.Contains("未确认", StringComparison.Ordinal))
				pending.Remove(key);
			if (result.Success) Invalidate();
			return result;
		}
		finally
		{
			// Runs even on exceptions, so the busy flag is always released.
			Interlocked.Exchange(ref purchasing, 0);
		}
	}
	internal static async Task<PlatformStoreActionResult> SelectAsync(
		PlatformStoreKind kind, int storeId)
	{
		var currentUser = DataManage.User;
		var currentHub = DataManage.Hub;
		string? resourceKey = null;
		if (kind == PlatformStoreKind.RoomSkin)
		{
			// A storeId of 0 clears the skin by using an empty key, without loading state.
			var state = storeId == 0 ? null : await GetStateAsync();
			resourceKey = storeId == 0 ? string.Empty : state!.Items.FirstOrDefault(x =>
				x.Id == storeId && x.Kind == PlatformStoreKind.RoomSkin)?.ResourceKey;
			if (resourceKey is null) return new PlatformStoreActionResult { Message = "皮肤不存在，请刷新后重试" };
		}
		using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
		var result = await currentHub.InvokeAsync<PlatformStoreActionResult>(
			"SelectPlatformDecoration", kind, storeId, timeout.Token);
		if (!ReferenceEquals(currentUser, DataManage.User) || !ReferenceEquals(currentHub, DataManage.Hub))
			throw new OperationCanceledException("登录会话已变化，请重新选择皮肤");
		if (!result.Success) return result;
		if (resourceKey is not null)
		{
			var setting = DataManage.Setting;
			// The local setting is written only after the server accepts the choice. If no row is
			// updated, the method throws and the in-memory setting is left unchanged.
			if (ContainerLocator.Container.Resolve<IFreeSql>()
				.Update<Setting>().Where(x => x.id == setting.id)
				.Set(x => x.roomSkinResourceKey, resourceKey).ExecuteAffrows() == 0)
				throw new InvalidOperationException("本机皮肤设置保存失败，请重试");
			setting.roomSkinResourceKey = resourceKey;
			// Starts loading resources for the new key without awaiting it.
			RoomSkinResources.WarmUpAsync();
		}
		Invalidate();
		return result;
	}
}
internal static class RechargeResultText
{
	/// <summary>
	/// Confirmed payment wins over timeout, and timeout wins over a missing order. Example: (false,
	/// true, true) returns the timeout title.
	/// </summary>
	public static string GetTitle(bool paymentConfirmed, bool hasOrder, bool timedOut) =>
		paymentConfirmed ? "充值已到账" : timedOut ? "支付等待已结束" :
		!hasOrder ? "充值失败" : "暂未确认支付结果";

	public static string GetDescription(bool paymentConfirmed, bool hasOrder, bool timedOut) =>
		paymentConfirmed ? "充值已到账，请稍后在个人中心查看余额。" :
		timedOut ? "未付款可返回重新发起充值。\r\n如已付款，请勿重复支付，到账后会收到系统消息。" :
		hasOrder ? "请稍后在“我的订单”查看。\r\n如已付款，请勿重复支付，到账后会收到系统消息。" :
		"充值请求失败，请稍后重试。";
}
