/*
 * Holds the client's shared platform state in static fields (the signed-in user, the SignalR hub,
 * the stored settings, the map list and one HttpClient) and wraps the calls the client makes to
 * the platform. HTTP calls go through GetAsync or PostAsync, then CreatePlatformRequest, then
 * SendPlatformAsync. Hub calls need SignalrBuild to have run after login, because it sets User and
 * Hub, registers every server-to-client handler, starts the connection and then loads maps and
 * settings. A single shutdown flag and cancellation token, set by BeginAppShutdown, are checked by
 * the hub's Closed and Reconnected handlers and by the reconnect loop, so none of them prompt or
 * retry once the application is closing. When the hub drops during a game, the code resumes the
 * current game session or keeps retrying until it can.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Web;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.AspNetCore.SignalR.Client;
using ValraLor.Client;
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Services.Overlay;
using ValraLor.Client.Services.GameplayHud;
using ValraLor.Networking;
using ValraLor.ServerCommon;
using ValraLor.Client.ViewModels;
using Prism.Events;
using Prism.Services.Dialogs;
using Prism.Ioc;
using FreeSql;
using static ValraLor.Client.Utils.ClientResourceHelper;

namespace ValraLor.Client.Utils;
using ValraLor.Client.Models;
public static partial class DataManage
{
    /// <summary>
    /// Raised by the first BeginAppShutdown call only. Each subscriber is invoked on its own, so a
    /// listener that throws is logged and the others still run.
    /// </summary>
    internal static event Action AppShutdownStarted;
    /// <summary>
    /// Cancelled on the first BeginAppShutdown call. The game-hub reconnect loop passes it to
    /// StartAsync and Task.Delay so it stops at once during shutdown.
    /// </summary>
    internal static CancellationToken AppShutdownToken => appShutdownCts.Token;
    /// <summary>
    /// The flags behind these properties are ints that any thread writes with Interlocked. A
    /// nonzero value means set, and Volatile.Read makes every thread see the latest write.
    /// </summary>
    public static bool AllowAppShutdown => Volatile.Read(ref appShutdownStarted) != 0;
    public static bool SuppressHubClosedPrompt => Volatile.Read(ref suppressHubClosedPrompt) != 0;

    /// <summary>
    /// Idempotent. The first call cancels the shutdown token and then notifies the listeners. Later
    /// calls return early, although they can still turn on suppressHubClosedPrompt.
    /// </summary>
    public static void BeginAppShutdown(bool suppressHubClosedPrompt = false)
    {
        // This runs before the once-only check, so a caller that arrives after shutdown has begun
        // can still mute the disconnect dialog in the hub's Closed handler.
        if (suppressHubClosedPrompt)
        {
            Interlocked.Exchange(ref DataManage.suppressHubClosedPrompt, 1);
        }

        // Exchange returns the previous value. Only the caller that sees 0 goes on to cancel the
        // token and notify the listeners.
        if (Interlocked.Exchange(ref appShutdownStarted, 1) != 0)
        {
            return;
        }

        try
        {
            // Cancel can throw an AggregateException when a callback registered on the token
            // throws. Catching it here still lets the event listeners run.
            appShutdownCts.Cancel();
        }
        catch (Exception ex)
        {
            ClientDebugLog.WriteError("client-application-shutdown-listener-failed", ex);
        }

        // If the event has no subscribers it is null, and the empty array makes the loop a no-op.
        foreach (Action listener in AppShutdownStarted?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try
            {
                listener();
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("client-application-shutdown-listener-failed", ex);
            }
        }
    }

    /// <summary>
    /// A non-success status, 5xx included, comes back as a failure result with the response body as
    /// its message. A null JSON body becomes a failure with a fixed message, so callers always get
    /// a non-null result.
    /// </summary>
    public static async Task<RenameCheckResultDto> CheckRenameAsync(string nickName)
    {
        var response = await PostAsync("ClientApi/CheckRename", new RenameCheckRequestDto
        {
            nickName = nickName
        });

        if (!response.IsSuccessStatusCode)
        {
            return new RenameCheckResultDto
            {
                success = false,
                message = await response.Content.ReadAsStringAsync()
            };
        }

        var result = await response.Content.ReadFromJsonAsync<RenameCheckResultDto>();
        return result ?? new RenameCheckResultDto { success = false, message = "改名校验响应为空" };
    }

    /// <summary>
    /// Returns null for any non-success status. Otherwise the result is whatever the JSON body
    /// deserializes to.
    /// </summary>
    public static async Task<ClientFeesDto> GetClientFeesAsync()
    {
        var response = await GetAsync("ClientApi/GetClientFees");
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        return await response.Content.ReadFromJsonAsync<ClientFeesDto>();
    }

    /// <summary>
    /// Errors are split three ways. A 5xx status throws HttpRequestException through
    /// EnsureSuccessStatusCode. Any other non-success status returns a failure result carrying the
    /// body text. A success with a null JSON body throws InvalidOperationException instead of
    /// returning a failure result.
    /// </summary>
    public static async Task<AgentWithdrawApplyResultDto> ApplyAgentWithdrawAsync(AgentWithdrawApplyRequestDto request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var response = await PostAsync("ClientRecharge/ApplyWithdraw", request);
        if ((int)response.StatusCode >= 500)
        {
            response.EnsureSuccessStatusCode();
        }

        if (!response.IsSuccessStatusCode)
        {
            return new AgentWithdrawApplyResultDto
            {
                success = false,
                message = await response.Content.ReadAsStringAsync()
            };
        }

        return await response.Content.ReadFromJsonAsync<AgentWithdrawApplyResultDto>()
            ?? throw new InvalidOperationException("提现申请响应为空，申请结果未确认");
    }

    /// <summary>
    /// Goes over the SignalR hub rather than HTTP, so Hub must already have been built and started
    /// by SignalrBuild.
    /// </summary>
    public static async Task<VipPurchaseResultDto> PurchaseVipAsync(VipPurchaseRequestDto request)
    {
        ArgumentNullException.ThrowIfNull(request);

        return await Hub.InvokeAsync<VipPurchaseResultDto>(
            "PurchaseVip",
            request);
    }

    public static async Task<VipMonthlyRebateApplyResultDto> ApplyVipMonthlyRebateAsync()
    {
        return await Hub.InvokeAsync<VipMonthlyRebateApplyResultDto>("ApplyVipMonthlyRebate");
    }

    /// <summary>
    /// Handles errors the same way as CheckRenameAsync: non-success statuses return the body text
    /// as a failure message, and a null body becomes a failure with a fixed message.
    /// </summary>
    public static async Task<RenameExecuteResultDto> RenameAsync(string nickName)
    {
        var response = await PostAsync("ClientApi/Rename", new RenameExecuteRequestDto
        {
            nickName = nickName
        });

        if (!response.IsSuccessStatusCode)
        {
            return new RenameExecuteResultDto
            {
                success = false,
                message = await response.Content.ReadAsStringAsync()
            };
        }

        var result = await response.Content.ReadFromJsonAsync<RenameExecuteResultDto>();
        return result ?? new RenameExecuteResultDto { success = false, message = "改名响应为空" };
    }

    public static bool HasRequiredComponents()
    {
        return ClientResourceHelper.HasRequiredComponents();
    }

    public static string GetMissingComponentsMessage()
    {
        return ClientResourceHelper.GetMissingComponentsMessage();
    }

    /// <summary>
    /// A blank version does nothing. Otherwise it starts the updater with the arguments "--stage",
    /// the install folder, the trimmed version and baseUrl, then begins shutdown with the
    /// disconnect prompt muted and ends the process with exit code 0.
    /// </summary>
    public static void StartClientUpdater(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return;
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = "./ValraLor.ClientUpdate.exe",
            WorkingDirectory = AppContext.BaseDirectory,
            UseShellExecute = false
        };
        startInfo.ArgumentList.Add("--stage");
        startInfo.ArgumentList.Add(AppContext.BaseDirectory);
        startInfo.ArgumentList.Add(version.Trim());
        startInfo.ArgumentList.Add(baseUrl);
        // PlatformDnsRecovery gets to adjust the start info for the platform host before the
        // updater process is launched.
        PlatformDnsRecovery.Current.InheritTo(startInfo, new Uri(baseUrl));
        Process.Start(startInfo);
        // Starting shutdown before Environment.Exit runs the AppShutdownStarted listeners and sets
        // the flags, so the hub's Closed handler returns quietly instead of showing a disconnect
        // dialog.
        BeginAppShutdown(suppressHubClosedPrompt: true);
        Environment.Exit(0);
    }
    /// <summary>
    /// Hands the resource helper the live hub and the shared HttpClient, so it needs SignalrBuild
    /// to have run first.
    /// </summary>
    internal static Task<bool> SavePFromCos(string name, StaticResourceType resourceType)
    {
        return ClientResourceHelper.SavePFromCosAsync(Hub, WC, name, resourceType);
    }
    public static Task PrepareAvatar(string avatarMd5, bool validateCachedFile = false)
    {
        return ClientResourceHelper.PrepareAvatarAsync(avatarMd5);
    }

    public static string ResolveCachedAvatarPath(string avatarMd5)
    {
        return ClientResourceHelper.ResolveCachedAvatarPath(avatarMd5);
    }

    public static Task<string> ResolveAvatarPath(string avatarMd5, bool validateCachedFile = false)
    {
        return ClientResourceHelper.ResolveAvatarPathAsync(avatarMd5);
    }
    
    
    /// <summary>
    /// Builds and starts the platform hub for user u. All handlers are registered before
    /// StartAsync, so no server message can arrive unhandled. After the connection is up it
    /// restores the game return state, optionally starts the local connect sidecar, loads the map
    /// list over the hub and then loads the stored Setting row.
    /// </summary>
    public static async Task SignalrBuild(ClientUser u, bool startLocalServerConnect)
    {
        ArgumentNullException.ThrowIfNull(u);
        User = u;
        // Machine info is computed once per build and sent in the "c" header on every connection
        // attempt this hub makes.
        var machineInfo = GetMachineInfoForServer(includeRealHardwareId: true);
        Hub = new HubConnectionBuilder()
                    .WithUrl(baseUrl + "signalrclient", options =>
                    {
                        // The provider runs on every connect and reconnect and reads the static
                        // User each time, so it always sends the token of whatever User holds at
                        // that moment.
                        options.AccessTokenProvider = () => Task.FromResult(User.jwt);
                        options.Headers.Add("c", machineInfo);
                        options.Proxy = null;
                        PlatformDnsRecovery.Current.ConfigureSignalR(
                            new Uri(baseUrl + "signalrclient"),
                            options);
                    })
                    .WithAutomaticReconnect(new PlatformReconnectPolicy())
                    .Build();
        // Captured so that HandleForceExit can ignore a force-exit message from a hub that a later
        // SignalrBuild call has already replaced in Hub.
        var sourceHub = Hub;

        Hub.On<ForceExitNotification>("ForceExist", (notification) =>
        {
            HandleForceExit(sourceHub, notification);
        });
        Hub.On<GameSessionStateChangedDto>("GameSessionStateChanged", update =>
        {
            Prism.Ioc.ContainerLocator.Container.Resolve<IEventAggregator>()
                .GetEvent<GameSessionStateChangedEvent>()
                .Publish(update);
        });
        // These two handlers return a value, so the server's invocation waits for the client's
        // result.
        Hub.On<WarcraftRuntimeProfileChallengeDto, WarcraftRuntimeProfileReportDto>(
            "EnsureRuntimeProfile",
            RuntimeProfileService.EnsureAsync);
        Hub.On<List<ConnectServerNodeDto>, List<ConnectServerNodeProbeDto>>(
            "ProbeConnectServerNodes",
            ProbeConnectServerNodesAsync);
        // Only logs. Reconnecting does not change any session state, and during shutdown even the
        // log entry is skipped.
        Hub.Reconnecting += exception =>
        {
            if (!AllowAppShutdown)
            {
                if (exception != null)
                {
                    ClientDebugLog.WriteError("client-platform-hub-reconnecting", exception);
                }
            }

            return Task.CompletedTask;
        };

        // After an automatic reconnect, the current game session is resumed. If that fails while a
        // game is active or ending, a background loop keeps retrying, and the discard leaves the
        // handler free to return at once.
        Hub.Reconnected += async _connectionId =>
        {
            if (AllowAppShutdown)
            {
                return;
            }

            var resumed = await ResumeCurrentGameSessionAsync();
            if (!resumed && (HasActiveGameSession || IsGameEnding))
            {
                _ = ReconnectGameHubUntilAvailableAsync();
            }
        };

        // The checks run in a fixed order: shutdown under way ends quietly, then the exception is
        // logged, a muted prompt ends quietly, a rejected login goes to the sign-in-again exit, an
        // active or ending game starts the reconnect loop, and only otherwise is the disconnect
        // dialog shown.
        Hub.Closed += (exception) =>
        {
            if (AllowAppShutdown)
            {
                return Task.CompletedTask;
            }
            if (exception != null)
            {
                ClientDebugLog.WriteError("client-platform-hub-closed", exception);
            }
            if (SuppressHubClosedPrompt)
            {
                return Task.CompletedTask;
            }

            if (IsAuthenticationRejected(exception))
            {
                ExitAfterAuthenticationRejected();
                return Task.CompletedTask;
            }

            if (HasActiveGameSession || IsGameEnding)
            {
                if (exception == null)
                {
                    ClientDebugLog.WriteError("client-platform-hub-closed", null, "active-game-reconnect");
                }

                _ = ReconnectGameHubUntilAvailableAsync();
                return Task.CompletedTask;
            }

            // Closed can fire off the UI thread, so the dialog is shown through the WPF
            // dispatcher. When the user closes it, shutdown begins and the WPF application shuts
            // down.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                MyDialogViewModel.SuppressMapUpdateNoticesAndCloseActive();
                var notification = new ForceExitNotification
                {
                    kind = ForceExitKind.Disconnect,
                    title = "断线通知",
                    message = "与平台通信已断开！\n长期出现此问题请联系客服"
                };
                Prism.Ioc.ContainerLocator.Container.Resolve<IDialogService>().ShowDialog("MyDialog", new DialogParameters
                {
                    {"title", notification.title},
                    {"data", notification.message},
                    {"autoClose",true},
                    {"bs",new Tuple<string>("我知道了")}
                }, _ =>
                {
                    BeginAppShutdown();
                    System.Windows.Application.Current.Shutdown();
                });
            });

            return Task.CompletedTask;
        };


        // Updates are ignored while maps is null, which is the case before the first AllMaps
        // reply. A known map takes the new fields and an unknown map is appended. MapUpdatedEvent
        // is published after either case.
        Hub.On<Map>("UpdateMap", (nm) =>
        {
            if (maps != null)
            {
                var m = maps.FirstOrDefault(x => x.mapId == nm.mapId);
                if (m != null)
                {
                    // A disabled map or a change in either hash raises MapNmd5UpdateEvent. The
                    // hashes are written to the local map first, so subscribers already read the
                    // new values when the event fires.
                    if (!nm.enabled || nm.nmd5 != m.nmd5 || nm.omd5 != m.omd5)
                    {
                        m.nmd5 = nm.nmd5;
                        m.omd5 = nm.omd5;
                        Prism.Ioc.ContainerLocator.Container.Resolve<IEventAggregator>()
                     .GetEvent<MapNmd5UpdateEvent>().Publish(m.mapId);
                    }
                    m.CopyFrom(nm);
                }
                else
                {
                    maps.Add(nm);
                }
                Prism.Ioc.ContainerLocator.Container.Resolve<IEventAggregator>()
                    .GetEvent<MapUpdatedEvent>().Publish();
            }
        });
        // The version is applied only when both hashes match the local map. For example, if nmd5
        // differs because the file has changed, the version is dropped, so a version never lands
        // on a different file. An unknown map is also ignored.
        Hub.On<Map>("UpdateMapVersion", (nm) =>
        {
            var m = maps?.FirstOrDefault(x => x.mapId == nm.mapId);
            if (m == null || m.omd5 != nm.omd5 || m.nmd5 != nm.nmd5)
            {
                return;
            }
            m.version = nm.version;
            Prism.Ioc.ContainerLocator.Container.Resolve<IEventAggregator>()
                .GetEvent<MapUpdatedEvent>().Publish();
        });
        // The dictionary maps mapId to rate. Ids missing from Maps are skipped, and
        // UpdateRateEvent is published once after every entry is applied, even when none matched.
        Hub.On<Dictionary<int, int>>("UpdateRate", (d) =>
        {
            if (Maps != null)
            {
                foreach (var v in d)
                {
                    var m = Maps.FirstOrDefault(x => x.mapId == v.Key);
                    if (m != null)
                    {
                        m.rate = v.Value;
                    }
                }
                Prism.Ioc.ContainerLocator.Container.Resolve<IEventAggregator>()
                                    .GetEvent<UpdateRateEvent>().Publish();
            }
        });

        // Forwards the pair as a Tuple of (taskId, newProgress) to subscribers of
        // TaskProgressUpdateEvent.
        Hub.On<int, int>("UpdateTaskProgress", (taskId, newProgress) =>
        {
            Prism.Ioc.ContainerLocator.Container.Resolve<IEventAggregator>()
                .GetEvent<TaskProgressUpdateEvent>().Publish(Tuple.Create(taskId, newProgress));
        });

        // Machine info is refreshed before the connection starts.
        RefreshLocalMachineInfo("platform-connect");
        await Hub.StartAsync();
        await RestoreGameReturnStateAfterLoginAsync();
        // The sidecar starts only when the caller asks for it and EnsureStarted reports success.
        // The endpoint refresh after it is not awaited, so login continues while it runs.
        if (startLocalServerConnect && LocalServerConnectSidecar.EnsureStarted(baseUrl, User.uid, User.jwt))
        {
            _ = RefreshConnectEndpointAfterSidecarStartupAsync();
        }

        // Until this reply arrives, maps keeps its previous value, so UpdateMap messages received
        // while it is still null are dropped.
        maps = await MySignalr.Invoke<List<Map>>(Hub, "AllMaps");
        var settingsDb = Prism.Ioc.ContainerLocator.Container.Resolve<IFreeSql>();
        Setting = await settingsDb.Select<Setting>().Where(x => x.id == 0).FirstAsync();
        // Only 1 and 2 are kept. Any other stored value, such as 0, becomes 2 and is written back.
        // A failed save is only logged, and the in-memory Setting keeps 2 for this run.
        if (Setting.renderMode != 1
            && Setting.renderMode != 2)
        {
            Setting.renderMode = 2;
            try
            {
                await settingsDb.Update<Setting>().SetSource(Setting).ExecuteAffrowsAsync();
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError(
                    "client-render-mode-migration-save-failed",
                    ex);
            }
        }
    }

    /// <summary>
    /// Acts only when the message comes from the current hub and shutdown has not yet begun.
    /// Shutdown then starts with the disconnect prompt muted, so the Closed event that follows the
    /// server's disconnect shows no second dialog.
    /// </summary>
    private static void HandleForceExit(HubConnection sourceHub, ForceExitNotification notification)
    {
        if (!ReferenceEquals(Hub, sourceHub))
        {
            return;
        }

        if (AllowAppShutdown)
        {
            return;
        }

        BeginAppShutdown(suppressHubClosedPrompt: true);
        var forceExitNotification = notification ?? new ForceExitNotification
        {
            kind = ForceExitKind.Unknown,
            title = "系统通知",
            message = "平台要求当前账号退出，如有疑问请联系客服"
        };
        // Session, process id and connection id are read now on the hub thread, so the evidence
        // event written later on the UI thread records the state at the moment the message
        // arrived.
        var exitSession = CurrentGameSession;
        var exitGamePid = exitSession != null ? GetCurrentGameProcessId(exitSession) : 0;
        var exitConnectionId = Hub.ConnectionId;
        ReportForceExitStage("received");
        // A blank title or message is filled in according to the notification kind, and any kind
        // not listed falls back to the generic system text. A null notification arrives here
        // already set to kind Unknown with both texts filled in.
        if (string.IsNullOrWhiteSpace(forceExitNotification.title))
        {
            forceExitNotification.title = forceExitNotification.kind switch
            {
                ForceExitKind.Maintenance => "维护通知",
                ForceExitKind.Ban => "封禁通知",
                ForceExitKind.Disconnect => "断线通知",
                ForceExitKind.LoginReplaced => "账号下线通知",
                _ => "系统通知"
            };
        }

        if (string.IsNullOrWhiteSpace(forceExitNotification.message))
        {
            forceExitNotification.message = forceExitNotification.kind switch
            {
                ForceExitKind.Maintenance => "平台正在维护，请稍后再试",
                ForceExitKind.Ban => "账号已被系统封禁，如有疑问请联系客服",
                ForceExitKind.Disconnect => "与平台通信已断开！\n长期出现此问题请联系客服",
                ForceExitKind.LoginReplaced => "您的账号已在别处登录，如非本人操作请及时修改密码",
                _ => "平台要求当前账号退出，如有疑问请联系客服"
            };
        }

        // BeginInvoke queues the dialog without blocking the hub's receive thread. Closing the
        // dialog starts shutdown, which is a no-op by then, and shuts down the WPF application.
        System.Windows.Application.Current.Dispatcher.BeginInvoke(
            new Action(() =>
            {
                MyDialogViewModel.SuppressMapUpdateNoticesAndCloseActive();
                ClientDebugLog.WriteEvidenceEvent(
                    "client-force-exit-arriving-handled",
                    exitSession?.SessionId ?? Guid.Empty,
                    exitSession?.RoomId ?? 0,
                    0,
                    User?.uid ?? 0,
                    exitGamePid,
                    new Dictionary<string, object?>
                    {
                        ["kind"] = forceExitNotification.kind.ToString(),
                        ["hubConnectionId"] = exitConnectionId
                    });
                Prism.Ioc.ContainerLocator.Container.Resolve<IDialogService>().ShowDialog("MyDialog", new DialogParameters
                {
                    {"title", forceExitNotification.title},
                    {"data", forceExitNotification.message},
                    {"autoClose",true},
                    {"bs",new Tuple<string>("我知道了")}
                }, _ =>
                {
                    BeginAppShutdown();
                    System.Windows.Application.Current.Shutdown();
                });
            }));
    }

    /// <summary>
    /// Closes the event gate for this session and removes its entry from PendingGameSessionEvents,
    /// so nothing queued for it remains to be flushed on a later reconnect.
    /// </summary>
    public static void MarkGameSessionServerClosed(GameSessionRef session)
    {
        gameSessionEventGate.Close(session);
        PendingGameSessionEvents.TryRemove(session.SessionId, out _);
    }

    /// <summary>
    /// Returns false with no side effects when session is no longer the current one. The process id
    /// is read before ClearCurrentGameSession, because it is still needed to kill the tracked
    /// process. The steps run in order: record the evidence, stop the network hook unless it is
    /// preserved, stop the overlay and HUD, kill the process, clear the session and restore the
    /// room window.
    /// </summary>
    public static bool EndCurrentGameSessionLocally(GameSessionRef session, string reason, bool recordDiagnostic = true,
        bool preserveNativeHook = false)
    {
        if (!IsCurrentGameSession(session))
        {
            return false;
        }

        var pid = GetCurrentGameProcessId(session);
        ClientDebugLog.UpdateGameEvidence(session.SessionId, pid, endRequest: reason);
        if (recordDiagnostic)
        {
            ClientDebugLog.WriteGameProcessEvent(
                "client-session-close-requested",
                session.SessionId,
                session.RoomId,
                0,
                User?.uid ?? 0,
                pid,
                reason,
                "cleanup-requested");
        }

        if (!preserveNativeHook)
        {
            StopHookNetwork(session);
        }
        StopGamePresentationFailOpen(session, reason);
        KillTrackedWar3Process(
            pid,
            reason,
            recordDiagnostic,
            nameof(EndCurrentGameSessionLocally),
            391);
        ClearCurrentGameSession(session);
        RestoreRoomWindowIfIdle();
        return true;
    }

    /// <summary>
    /// Both stops run on the UI thread when a live dispatcher exists. A synchronous Invoke at Send
    /// priority means the overlay and HUD are stopped before the process is killed. When there is
    /// no Application, or its dispatcher is shutting down, they run on the calling thread.
    /// </summary>
    private static void StopGamePresentationFailOpen(GameSessionRef session, string reason)
    {
        void Stop()
        {
            StopGameOverlayFailOpen(session, reason);
            StopGameplayHudFailOpen(session, reason);
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
        {
            if (!dispatcher.CheckAccess())
            {
                dispatcher.Invoke(Stop, System.Windows.Threading.DispatcherPriority.Send);
                return;
            }
        }

        Stop();
    }

    /// <summary>
    /// Any failure is logged and swallowed, so ending a session always goes on to kill the process
    /// and clear the session even if the overlay cannot stop.
    /// </summary>
    private static void StopGameOverlayFailOpen(GameSessionRef session, string reason)
    {
        try
        {
            ContainerLocator.Container.Resolve<IGameOverlayService>().Stop(session, reason);
        }
        catch (Exception ex)
        {
            ClientDebugLog.WriteError("client-overlay-stop-failed", ex);
        }
    }

    /// <summary>
    /// Handles errors the same way as the overlay stop: a failure is logged and the caller
    /// continues.
    /// </summary>
    private static void StopGameplayHudFailOpen(GameSessionRef session, string reason)
    {
        try
        {
            ContainerLocator.Container.Resolve<IGameplayHudService>().Stop(session, reason);
        }
        catch (Exception ex)
        {
            ClientDebugLog.WriteError("client-hud-stop-failed", ex);
        }
    }

    /// <summary>
    /// Returns "gamePid=0 session=none" when there is no session. Otherwise it returns the tracked
    /// pid and the session id in hyphenated D form.
    /// </summary>
    private static string GetGameOverlayDiagnosticContext()
    {
        var session = CurrentGameSession;
        return session == null
            ? "gamePid=0 session=none"
            : $"gamePid={GetCurrentGameProcessId(session)} session={session.SessionId:D}";
    }

    /// <summary>
    /// A single 10-second timeout covers both the event flush and the hub call. The method returns
    /// true when there is nothing left to resume or the session has been dealt with. It returns
    /// false when the flush fails, the hub is not connected, the server gives no state, or anything
    /// throws, and false is what makes callers retry.
    /// </summary>
    private static async Task<bool> ResumeCurrentGameSessionAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try
        {
            if (!await FlushPendingGameSessionEventsAsync(timeout.Token, "reconnect"))
            {
                return false;
            }

            var session = CurrentGameSession;
            if (session == null)
            {
                return true;
            }
            if (Hub.State != HubConnectionState.Connected)
            {
                return false;
            }

            var resume = await Hub.InvokeAsync<GameSessionResumeDto?>(
                "ResumeGameSession",
                session,
                timeout.Token);
            // If the server reports Ended or Aborted, the session is closed on both sides and
            // resuming counts as done.
            if (resume?.Phase is GameSessionPhase.Ended or GameSessionPhase.Aborted
                && IsCurrentGameSession(session))
            {
                MarkGameSessionServerClosed(session);
                EndCurrentGameSessionLocally(session, $"server-phase-{resume.Phase}");
                return true;
            }
            // A null reply is treated as not yet resumed, so the reconnect loop tries again later.
            if (resume is null)
            {
                return false;
            }
            // The current session changed while the call was pending, so the reply is stale and
            // there is nothing left to restore for this session.
            if (!IsCurrentGameSession(session))
            {
                return true;
            }

            // One state-changed event is published per player, with the resumed phase and that
            // player's milestone, health, progress and failure reason. The last argument is always
            // 0.
            foreach (var player in resume.Players)
            {
                ContainerLocator.Container.Resolve<IEventAggregator>()
                    .GetEvent<GameSessionStateChangedEvent>()
                    .Publish(new GameSessionStateChangedDto(
                        resume.Session,
                        resume.Phase,
                        player.Key,
                        player.Value.Milestone,
                        player.Value.Health,
                        player.Value.Progress,
                        player.Value.FailureReason,
                        0));
            }

            // Success also requires that the hub is still connected after the events were
            // published. Otherwise the reconnect loop keeps going.
            return Hub.State == HubConnectionState.Connected;
        }
        catch (Exception ex)
        {
            ClientDebugLog.WriteError("client-game-session-resume-failed", ex);
            return false;
        }
    }

    /// <summary>
    /// Signature of the War3Forward feedback callback; the argument points at a length-prefixed
    /// UTF-16 text.
    /// </summary>
    public delegate void CallbackDelegate(nint message);

    /// <summary>
    /// User and Hub are set by SignalrBuild and Setting at its end. They hold null until then, so
    /// members that use them need a completed login.
    /// </summary>
    public static ClientUser User = null!;
    public static HubConnection Hub = null!;
    public static Setting Setting = null!;
    /// <summary>
    /// Stays null until the AllMaps call in SignalrBuild returns, which is why the map handlers
    /// check it first.
    /// </summary>
    private static List<Map> maps = null!;
    public static List<Map> Maps => maps;

    /// <summary>
    /// Read once from platform.ini in the install folder; see ReadBaseUrl.
    /// </summary>
    public static string baseUrl = ReadBaseUrl(AppContext.BaseDirectory);

    /// <summary>
    /// Shared HTTP client. Requests to the platform host go through DNS recovery once it is on.
    /// </summary>
    public static readonly HttpClient WC = new(PlatformDnsRecovery.Current.WrapHandler(new SocketsHttpHandler
    {
        UseProxy = false,
        AutomaticDecompression = System.Net.DecompressionMethods.All
    }))
    {
        // This timeout applies to every request on the shared client, including those the resource
        // helper and DNS recovery send through it.
        Timeout = TimeSpan.FromSeconds(30)
    };

    public static string CurrentAppVersion => typeof(DataManage).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    /// <summary>
    /// The int fields below act as 0/1 flags. They are set only through Interlocked.Exchange, so
    /// exactly one caller sees the 0-to-1 change and runs the once-only work.
    /// </summary>
    private static readonly CancellationTokenSource appShutdownCts = new();
    private static int appShutdownStarted;
    private static int suppressHubClosedPrompt;
    private static int authenticationRejectedExitStarted;
    private static int gameHubReconnectRunning;

    /// <summary>
    /// path is relative to baseUrl. The login token, once there is one, goes as a bearer token.
    /// </summary>
    public static Task<HttpResponseMessage> GetAsync(string path)
    {
        // The caller owns the returned response and any disposal of it.
        return SendPlatformAsync(CreatePlatformRequest(HttpMethod.Get, path, null));
    }

    public static Task<HttpResponseMessage> PostAsync(string path, object body)
    {
        // Serializing with the body's runtime type keeps every property of derived or anonymous
        // types, such as the one CloseRechargeOrderAsync sends. A null body is serialized against
        // typeof(object).
        return SendPlatformAsync(CreatePlatformRequest(HttpMethod.Post, path,
            JsonContent.Create(body, body?.GetType() ?? typeof(object))));
    }

    /// <summary>
    /// Every platform response also calibrates the server clock from its Date header.
    /// </summary>
    private static async Task<HttpResponseMessage> SendPlatformAsync(HttpRequestMessage request)
    {
        // The time is taken before sending, so the calibrator gets both the send start time and
        // the response.
        var started = DateTimeOffset.UtcNow;
        var response = await WC.SendAsync(request);
        ServerClockCalibrator.Observe(response, started);
        return response;
    }

    /// <summary>
    /// The one call allowed to switch on DNS recovery when the platform host does not resolve.
    /// </summary>
    public static Task<HttpResponseMessage> GetLoginStateAsync(string path)
    {
        return PlatformDnsRecovery.Current.GetLoginStateAsync(WC, new Uri(baseUrl + path));
    }

    private static HttpRequestMessage CreatePlatformRequest(HttpMethod method, string path, HttpContent content)
    {
        // The URI is baseUrl and path joined by plain concatenation, with no separator added.
        var request = new HttpRequestMessage(method, new Uri(baseUrl + path)) { Content = content };
        // Before login, or while the token is empty, requests go out without an Authorization
        // header.
        if (!string.IsNullOrEmpty(User?.jwt))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", User.jwt);
        }
        return request;
    }

    /// <summary>
    /// Reads the stored setting row again, so a value saved by another platform instance on the
    /// same install is seen. Falls back to the in-memory setting when the row is missing.
    /// </summary>
    public static Setting ReadSharedSetting()
    {
        // This is a synchronous database query on the calling thread.
        return ContainerLocator.Container.Resolve<IFreeSql>().Select<Setting>().Where(x => x.id == 0).First() ?? Setting;
    }

    public static Task<RechargeOptionsDto> GetRechargeOptionsAsync()
    {
        return ReadClientResultAsync(GetAsync("ClientRecharge/GetRechargeOptions"),
            message => new RechargeOptionsDto { success = false, message = message });
    }

    public static Task<RechargeCreateResultDto> CreateRechargeOrderAsync(RechargeCreateRequestDto request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return ReadClientResultAsync(PostAsync("ClientRecharge/CreateOrder", request),
            message => new RechargeCreateResultDto { success = false, message = message });
    }

    public static Task<RechargeOrderStatusDto> GetRechargeOrderStatusAsync(string orderId)
    {
        // A null orderId is sent as an empty query value. The failure result still echoes the id,
        // with null turned into an empty string.
        return ReadClientResultAsync(GetAsync("ClientRecharge/GetOrderStatus?orderId=" + Uri.EscapeDataString(orderId ?? string.Empty)),
            message => new RechargeOrderStatusDto { success = false, message = message, orderId = orderId ?? string.Empty });
    }

    public static async Task CloseRechargeOrderAsync(string orderId)
    {
        // Unlike the other recharge calls, any non-success status throws here, 4xx included, and
        // nothing is returned.
        using var response = await PostAsync("ClientRecharge/CloseOrder", new { orderId });
        response.EnsureSuccessStatusCode();
    }

    public static Task<PromotionRecordsDto> GetPromotionRecordsAsync(int invitePage, int rebatePage, int withdrawPage, int pageSize)
    {
        return ReadClientResultAsync(
            GetAsync($"ClientRecharge/GetPromotionRecords?invitePage={invitePage}&rebatePage={rebatePage}&withdrawPage={withdrawPage}&pageSize={pageSize}"),
            message => new PromotionRecordsDto { success = false, message = message });
    }

    /// <summary>
    /// Null when the map has no KK id or the server knows no version for it.
    /// </summary>
    public static async Task<string> GetLatestKkMapVersionAsync(string kkMapId)
    {
        if (string.IsNullOrWhiteSpace(kkMapId))
        {
            return null;
        }

        // The id is trimmed and escaped. Any non-success status gives null, and a body that is
        // empty after trimming also gives null.
        using var response = await GetAsync("ClientApi/GetLatestKkMapVersion?kkMapId=" + Uri.EscapeDataString(kkMapId.Trim()));
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var version = (await response.Content.ReadAsStringAsync()).Trim();
        return version.Length == 0 ? null : version;
    }

    /// <summary>
    /// Same rule as the withdraw call: a 5xx status throws, any other failure returns the body text
    /// as the message.
    /// </summary>
    private static async Task<T> ReadClientResultAsync<T>(Task<HttpResponseMessage> sending, Func<string, T> failure)
    {
        // The response is disposed once its body has been read. A 4xx status passes the body text
        // to failure, and a 5xx status throws HttpRequestException.
        using var response = await sending;
        if ((int)response.StatusCode >= 500)
        {
            response.EnsureSuccessStatusCode();
        }

        if (!response.IsSuccessStatusCode)
        {
            return failure(await response.Content.ReadAsStringAsync());
        }

        return await response.Content.ReadFromJsonAsync<T>() ?? failure("响应为空");
    }

    /// <summary>
    /// Runs once. Shutdown starts with the hub prompt muted, then the user is told to sign in again
    /// and the application closes.
    /// </summary>
    public static void ExitAfterAuthenticationRejected()
    {
        // Later calls return at once, so the reconnect loop and the Closed handler can both report
        // a rejected login without showing two dialogs.
        if (Interlocked.Exchange(ref authenticationRejectedExitStarted, 1) != 0)
        {
            return;
        }

        BeginAppShutdown(suppressHubClosedPrompt: true);
        // With no WPF Application there is no dialog, but shutdown has already begun above.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            MyDialogViewModel.SuppressMapUpdateNoticesAndCloseActive();
            Prism.Ioc.ContainerLocator.Container.Resolve<IDialogService>().ShowDialog("MyDialog", new DialogParameters
            {
                {"title", "登录失效"},
                {"data", "登录状态已失效，请重新登录平台"},
                {"autoClose",true},
                {"bs",new Tuple<string>("我知道了")}
            }, _ => System.Windows.Application.Current.Shutdown());
        }));
    }

    /// <summary>
    /// Only one loop runs at a time. It keeps restarting the hub, waiting 2 s and doubling up to
    /// 30 s, until a game session resumes or settles, or the application shuts down.
    /// </summary>
    private static async Task ReconnectGameHubUntilAvailableAsync()
    {
        // A second caller returns immediately while a loop is running.
        if (Interlocked.Exchange(ref gameHubReconnectRunning, 1) != 0)
        {
            return;
        }

        try
        {
            // The wait after each failed attempt goes 2, 4, 8, 16, 30, 30 seconds, because
            // doubling 16 gives 32 and Math.Min caps it at 30.
            var delay = TimeSpan.FromSeconds(2);
            while (!AllowAppShutdown)
            {
                // Hub is read again on every pass, so a hub replaced by a new SignalrBuild is the
                // one started.
                var hub = Hub;
                try
                {
                    // StartAsync is called only from Disconnected. While the hub is Connecting or
                    // Reconnecting, this pass just waits.
                    if (hub.State == HubConnectionState.Disconnected)
                    {
                        await hub.StartAsync(AppShutdownToken);
                    }
                    if (hub.State == HubConnectionState.Connected && await ResumeCurrentGameSessionAsync())
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Errors seen once shutdown has begun, such as a cancelled StartAsync, end the
                    // loop without logging.
                    if (AllowAppShutdown)
                    {
                        return;
                    }
                    if (IsAuthenticationRejected(ex))
                    {
                        ExitAfterAuthenticationRejected();
                        return;
                    }
                    ClientDebugLog.WriteError("client-platform-hub-game-reconnect-failed", ex);
                }

                try
                {
                    // The shutdown token cancels the wait, which ends the loop at once instead of
                    // sleeping out the delay.
                    await Task.Delay(delay, AppShutdownToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 30));
            }
        }
        finally
        {
            // Cleared in finally on every exit path, so a later Closed or Reconnected event can
            // start a new loop.
            Volatile.Write(ref gameHubReconnectRunning, 0);
        }
    }

    /// <summary>
    /// Logs the force-exit stage against the current session. With no session, the session id is
    /// Guid.Empty and the room and pid are 0.
    /// </summary>
    private static void ReportForceExitStage(string stage)
    {
        var session = CurrentGameSession;
        ClientDebugLog.WriteGameProcessEvent(
            "client-force-exit-stage",
            session?.SessionId ?? Guid.Empty,
            session?.RoomId ?? 0,
            0,
            User?.uid ?? 0,
            session != null ? GetCurrentGameProcessId(session) : 0,
            stage);
    }
}
