/*
 * Guards entry into a game room by allowing one room-entry preparation at a time, refusing entry
 * while a game runs or runtime resources are not ready, and turning failures into Prism dialogs.
 * TryBeginPreparation stores a RoomEntryPreparation in a static slot under a lock. The preparation
 * snapshots the user, hub, connection id and settings, and its release callback empties the slot
 * when it is disposed. Between steps, callers use CheckCurrent and the Cancellation token, so a
 * changed login, connection or game path aborts with RoomEntryChangedException. Interlocked flags
 * keep the retry and component-failure dialogs to one open at a time.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Prism.Services.Dialogs;
using ValraLor.Client.ViewModels;
using Application = System.Windows.Application;

namespace ValraLor.Client.Utils;

internal static class RoomEntryGuard
{
    /// <summary>
    /// Guards activeRoomEntry. The release callback takes this same lock, which still works when
    /// Dispose runs inside TryBeginPreparation, because Monitor locks are reentrant.
    /// </summary>
    private static readonly object RoomEntrySync = new();
    /// <summary>
    /// Set to 1 while the retry dialog is open and 0 otherwise, using Interlocked.Exchange, so a
    /// second failure while the dialog is open shows nothing new.
    /// </summary>
    private static int retryDialogVisible;
    /// <summary>
    /// Works like retryDialogVisible, but for the component failure dialog that offers to exit.
    /// </summary>
    private static int componentDialogVisible;
    /// <summary>
    /// The single preparation in progress, or null. Only the release callback of that same instance
    /// clears it.
    /// </summary>
    private static RoomEntryPreparation? activeRoomEntry;

    /// <summary>
    /// Returns a new preparation when none is active, or when the active one belongs to an old
    /// login. Otherwise it shows a wait-or-cancel dialog for the pending one and returns null,
    /// which means the caller must stop.
    /// </summary>
    internal static RoomEntryPreparation? TryBeginPreparation(
        IDialogService dialogService,
        Models.Map? targetMap = null)
    {
        RoomEntryPreparation? pending;
        RoomEntryPreparation? entry;
        lock (RoomEntrySync)
        {
            entry = activeRoomEntry;
            // A preparation whose user, hub or connection id changed, or that was already
            // disposed, no longer counts as active. Disposing it runs its release callback, which
            // nulls activeRoomEntry through the reentrant lock, so the check below creates a fresh
            // one.
            if (entry is { IsLoginCurrent: false })
            {
                activeRoomEntry!.Dispose();
            }

            if (activeRoomEntry is null)
            {
                // Declared and set to null first so the lambda below can capture the instance it
                // is about to be assigned.
                RoomEntryPreparation? created = null;
                created = new RoomEntryPreparation(() =>
                {
                    lock (RoomEntrySync)
                    {
                        // The slot is cleared only if it still holds this instance, so a late
                        // dispose of a replaced preparation cannot remove its successor.
                        if (ReferenceEquals(activeRoomEntry, created))
                        {
                            activeRoomEntry = null;
                        }
                    }
                }, targetMap);
                entry = activeRoomEntry = created;
                return entry;
            }
            else
            {
                pending = activeRoomEntry;
            }
        }

        // Shown outside the lock, so an open dialog never holds up other callers of
        // TryBeginPreparation.
        dialogService.ShowDialog("MyDialog", new DialogParameters
        {
            { "data", $"正在准备进入房间：{pending.TargetMapName}。\r\n请等待完成，或取消当前准备后重新操作。" },
            { "autoClose", false },
            { "bs", Tuple.Create("继续等待", "取消准备") }
        }, result =>
        {
            if (result.Result == ButtonResult.Cancel)
            {
                // Cancel only cancels the token and hides progress. The entry stays in the slot
                // until its owner disposes it.
                pending.Cancel();
            }
        });
        return null;
    }

    internal static Task<IDialogResult> AskCreateRoomAsync(IDialogService dialogService, string mapName)
    {
        // Turns the callback-based ShowDialog into a task. RunContinuationsAsynchronously keeps
        // the awaiting code from running inline inside the dialog callback.
        var completion = new TaskCompletionSource<IDialogResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        dialogService.ShowDialog("CreateRoom", new DialogParameters { { "data", mapName } }, result =>
            completion.TrySetResult(result));
        return completion.Task;
    }

    internal static Task<IDialogResult> AskRoomPasswordAsync(IDialogService dialogService)
    {
        var completion = new TaskCompletionSource<IDialogResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Same task adaptation as AskCreateRoomAsync, but the password dialog takes no parameters.
        dialogService.ShowDialog("JoinRoomWithPass", null, result => completion.TrySetResult(result));
        return completion.Task;
    }

    /// <summary>
    /// Returns true only when no game is ending, no game session is active and the platform game
    /// process is not running. Each refusal shows a message that includes the action text.
    /// </summary>
    internal static bool EnsureNotInGame(IDialogService dialogService, string action)
    {
        // Checked first so a game that is still finishing gets its own message instead of the
        // generic one below.
        if (DataManage.IsGameEnding)
        {
            ShowMessage(dialogService, $"上一局结束中，请稍后再{action}。\r\n平台会自动重试确认，长时间未恢复请联系客服。");
            return false;
        }

        if (!DataManage.HasActiveGameSession && !DataManage.IsPlatformWar3Running())
        {
            return true;
        }

        ShowMessage(dialogService, $"请先退出当前游戏，再{action}。");
        return false;
    }

    /// <summary>
    /// Treats the patch preparation state as a gate for creating or joining rooms. Only Ready
    /// passes. Every other state, including unlisted ones, returns false, with a matching dialog or
    /// with none.
    /// </summary>
    internal static bool EnsureRuntimeResourcesReady(IDialogService dialogService)
    {
        var status = RuntimeProfileService.GetWar3PatchPreparationStatus();
        switch (status.State)
        {
            case War3PatchPreparationState.Ready:
                return true;
            case War3PatchPreparationState.NotStarted:
                // Starts the warm-up without awaiting it, so the message below appears at once and
                // any failure shows up later through the retry dialog.
                PrepareRuntimeResourcesAfterLoginAsync(dialogService, false);
                ShowMessage(dialogService, "平台运行资源正在准备，请稍后重试创建或加入房间。\r\n\r\n可在大厅下载提醒中查看进度。");
                return false;
            case War3PatchPreparationState.Preparing:
                ShowMessage(dialogService, "平台运行资源 War3Patch.mpq 正在下载或校验，请完成后再创建或加入房间。\r\n\r\n可在大厅下载提醒中查看进度。");
                return false;
            case War3PatchPreparationState.Failed:
                ShowRetryDialog(dialogService, status.ErrorMessage);
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Runs the resource warm-up for the configured game path. A null or empty error means success.
    /// An error text is shown in the retry dialog on the UI thread.
    /// </summary>
    internal static async Task PrepareRuntimeResourcesAfterLoginAsync(
        IDialogService dialogService,
        bool retryFailedWar3Patch)
    {
        // ConfigureAwait(false) lets the continuation run off the UI thread, which is why the
        // dialog goes through the dispatcher below.
        var error = await RuntimeProfileService.WarmUpAsync(DataManage.Setting.path127, retryFailedWar3Patch)
            .ConfigureAwait(false);
        // With no current application or dispatcher, the error is dropped without a dialog.
        if (string.IsNullOrEmpty(error) || Application.Current?.Dispatcher is null)
        {
            return;
        }

        await Application.Current.Dispatcher.InvokeAsync(() => ShowRetryDialog(dialogService, error));
    }

    /// <summary>
    /// Falls back to a bare Map with only mapId set when the id is not in DataManage.Maps, so
    /// callers always get a non-null map.
    /// </summary>
    internal static Models.Map ResolveMap(int mapId) =>
        DataManage.Maps.FirstOrDefault(map => map.mapId == mapId) ?? new Models.Map { mapId = mapId };

    /// <summary>
    /// Shows one dialog for an exception from a room action. The order of checks matters:
    /// RoomEntryChangedException derives from InvalidOperationException and would otherwise get the
    /// reconnect message.
    /// </summary>
    internal static void ShowActionFailure(IDialogService dialogService, string action, Exception exception)
    {
        // Once shutdown has begun, nothing is shown or logged.
        if (DataManage.AllowAppShutdown)
        {
            return;
        }
        // A changed login or game path is expected, so its message is shown as is and nothing is
        // written to the error log.
        if (exception is RoomEntryChangedException)
        {
            ShowMessage(dialogService, exception.Message);
            return;
        }

        Diagnostics.ClientDebugLog.WriteError("client-room-entry-failed", exception, action);
        if (exception is ClientComponentUpdateException)
        {
            ShowComponentFailure(dialogService, exception.Message);
            return;
        }

        // A network-specific message wins. Otherwise, timeouts and cancellations, then
        // InvalidOperationException, then everything else each get a text that begins with the
        // action.
        var message = DataManage.TryBuildNetworkFailureMessage(exception, out var networkMessage)
            ? networkMessage!
            : exception switch
            {
                TimeoutException or OperationCanceledException => action + "请求超时，请检查网络后重试；\n仍失败请联系平台客服反馈。",
                InvalidOperationException => action + "失败，当前与平台的连接不可用，请重新登录后重试。",
                _ => action + "失败，请重试；\n仍失败请联系平台客服反馈。"
            };
        ShowMessage(dialogService, message);
    }

    private static void ShowComponentFailure(IDialogService dialogService, string error)
    {
        // Exchange returns the old value, so only the caller that turns 0 into 1 shows the dialog.
        if (Interlocked.Exchange(ref componentDialogVisible, 1) != 0)
        {
            return;
        }

        try
        {
            dialogService.ShowDialog("MyDialog", new DialogParameters
            {
                { "data", error },
                { "autoClose", false },
                { "bs", Tuple.Create("退出平台", "暂不退出") }
            }, result =>
            {
                // Cleared before acting on the button, so a later failure can show the dialog
                // again.
                Interlocked.Exchange(ref componentDialogVisible, 0);
                if (result.Result != ButtonResult.OK)
                {
                    return;
                }
                // Shutdown is flagged before the application exits, so from then on
                // ShowActionFailure shows nothing.
                DataManage.BeginAppShutdown(true);
                Application.Current.Shutdown();
            });
        }
        catch
        {
            // If ShowDialog throws, the callback never runs. Resetting the flag here keeps the
            // dialog from being blocked for good.
            Interlocked.Exchange(ref componentDialogVisible, 0);
            throw;
        }
    }

    /// <summary>
    /// Offers an immediate retry of the failed warm-up. The retry passes true so the previously
    /// failed patch is attempted again.
    /// </summary>
    private static void ShowRetryDialog(IDialogService dialogService, string error)
    {
        if (Interlocked.Exchange(ref retryDialogVisible, 1) != 0)
        {
            return;
        }

        try
        {
            dialogService.ShowDialog("MyDialog", new DialogParameters
            {
                { "data", error + "\r\n\r\n是否立即重试？\r\n仍失败请联系平台客服反馈。" },
                { "autoClose", false },
                { "bs", Tuple.Create("立即重试", "稍后处理") }
            }, result =>
            {
                Interlocked.Exchange(ref retryDialogVisible, 0);
                if (result.Result == ButtonResult.OK)
                {
                    // Not awaited. A new failure comes back through ShowRetryDialog, which can
                    // show again because the flag was cleared above.
                    PrepareRuntimeResourcesAfterLoginAsync(dialogService, true);
                }
            });
        }
        catch
        {
            // Same reset as in ShowComponentFailure, so a throwing ShowDialog does not leave the
            // flag stuck at 1.
            Interlocked.Exchange(ref retryDialogVisible, 0);
            throw;
        }
    }

    /// <summary>
    /// Shows a single-button message that does not close on its own and has no result callback.
    /// </summary>
    private static void ShowMessage(IDialogService dialogService, string message) =>
        dialogService.ShowDialog("MyDialog", new DialogParameters
        {
            { "data", message },
            { "autoClose", false },
            { "bs", Tuple.Create("确定") }
        }, null);
}

/// <summary>
/// Because it derives from InvalidOperationException, handlers for that type also catch it, which
/// is why ShowActionFailure tests for it first.
/// </summary>
internal sealed class RoomEntryChangedException : InvalidOperationException
{
    public RoomEntryChangedException()
        : base("登录、连接或魔兽目录已变化，本次房间准备已停止，请重新操作。")
    {
    }
}

/// <summary>
/// One room-entry attempt. It snapshots login state when created and offers checks and a token, so
/// each step can stop when that state changes or the user cancels.
/// </summary>
internal sealed class RoomEntryPreparation : IDisposable
{
    /// <summary>
    /// Non-null until Dispose. IsLoginCurrent and Cancel read it to tell whether the preparation
    /// was disposed.
    /// </summary>
    private Action? releaseEntry;
    private readonly CancellationTokenSource lifetime;
    private readonly Models.ClientUser user;
    private readonly Microsoft.AspNetCore.SignalR.Client.HubConnection hub;
    private readonly string connectionId;
    private readonly Models.Setting setting;
    private readonly string gamePath;
    /// <summary>
    /// Unique per preparation, so its progress reminder can be shown and removed without touching
    /// any other.
    /// </summary>
    private readonly string reminderId;

    public RoomEntryPreparation(Action release, Models.Map? targetMap = null)
    {
        releaseEntry = release;
        lifetime = new CancellationTokenSource();
        user = DataManage.User;
        hub = DataManage.Hub;
        // Compared later with hub.ConnectionId, so a reconnect that gives the same hub a new id
        // makes the preparation stale.
        connectionId = DataManage.Hub.ConnectionId;
        setting = DataManage.Setting;
        gamePath = DataManage.Setting.path127;
        reminderId = "room-entry-" + Guid.NewGuid().ToString("N");
        // With no target map, the id is 0 and a generic name appears in dialogs and progress.
        TargetMapId = targetMap?.mapId ?? 0;
        TargetMapName = targetMap?.name ?? "房间";
    }

    internal Microsoft.AspNetCore.SignalR.Client.HubConnection Hub => hub;
    internal int TargetMapId { get; }
    internal string TargetMapName { get; }
    internal CancellationToken Cancellation => lifetime.Token;
    internal bool IsCanceled => lifetime.IsCancellationRequested;
    /// <summary>
    /// True while the preparation is not disposed, shutdown has not begun, and the user, hub and
    /// connection id are unchanged. TryBeginPreparation replaces the entry once this is false.
    /// </summary>
    internal bool IsLoginCurrent =>
        Volatile.Read(in releaseEntry) is not null
        && !DataManage.AllowAppShutdown
        && ReferenceEquals(user, DataManage.User)
        && ReferenceEquals(hub, DataManage.Hub)
        && connectionId == hub.ConnectionId;
    /// <summary>
    /// Adds three checks to the login checks: no user cancellation, the same settings object, and
    /// an unchanged game path.
    /// </summary>
    internal bool IsCurrent =>
        IsLoginCurrent && !IsCanceled
        && ReferenceEquals(setting, DataManage.Setting)
        && gamePath == setting.path127;

    internal void Report(string stage)
    {
        // Progress is posted only while the login is current, so a stale preparation cannot add
        // reminders.
        if (IsLoginCurrent)
        {
            MainWindowViewModel.ShowRoomPreparation(reminderId, TargetMapName, stage);
        }
    }

    internal void HideProgress() => MainWindowViewModel.RemoveReminderById(reminderId);

    internal void Cancel()
    {
        // Does nothing once the preparation is disposed or already canceled, so repeated cancel
        // clicks are harmless.
        if (Volatile.Read(in releaseEntry) is null || IsCanceled)
        {
            return;
        }

        HideProgress();
        lifetime.Cancel();
    }

    internal void CheckCurrent()
    {
        // Cancellation is checked first, so a user cancel surfaces as OperationCanceledException.
        // Any other staleness becomes RoomEntryChangedException.
        Cancellation.ThrowIfCancellationRequested();
        if (!IsCurrent)
        {
            throw new RoomEntryChangedException();
        }
    }

    /// <summary>
    /// Opens the room window without blocking and waits for presentationCompletion to say whether
    /// it was presented. If it was not, or anything threw first, the client leaves the room on the
    /// server.
    /// </summary>
    internal async Task ShowRoomAsync(IDialogService dialogService, Models.GameRoom room)
    {
        var shown = false;
        try
        {
            CheckCurrent();
            Report("正在准备房间皮肤与界面……");
            var presentation = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            dialogService.Show("Room", new DialogParameters
            {
                { "data", room },
                { "presentationCompletion", presentation },
                { "roomEntryCancellation", Cancellation }
            }, null, "RoomDialogWindow");
            // If this await throws or yields false, shown stays false, and that drives the exit in
            // finally.
            shown = await presentation.Task;
        }
        finally
        {
            // ExitRoom is skipped when the login is no longer current, because the stored hub then
            // belongs to an old session.
            if (!shown && IsLoginCurrent)
            {
                await hub.InvokeAsync("ExitRoom", room.id, default);
            }

        }

        // Rechecks after presentation so a change during it still throws. After a login change,
        // the method returns normally.
        if (IsLoginCurrent)
        {
            CheckCurrent();
        }
    }

    /// <summary>
    /// Runs once, because the exchange makes later calls return early. The nested finally blocks
    /// dispose the token source and release the slot even if cancel callbacks or HideProgress
    /// throw.
    /// </summary>
    public void Dispose()
    {
        var release = Interlocked.Exchange(ref releaseEntry, null);
        if (release is null)
        {
            return;
        }

        try
        {
            lifetime.Cancel();
        }
        finally
        {
            try
            {
                HideProgress();
            }
            finally
            {
                lifetime.Dispose();
                release();
            }
        }
    }
}
