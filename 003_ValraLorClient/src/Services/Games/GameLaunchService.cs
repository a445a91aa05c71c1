/*
 * Routes a game id to an action based on its registry entry's kind. War3 navigates the content
 * region to the game center view, planned entries show an information notification, and external
 * entries open their URI through the shell. Unknown ids do nothing, and everything runs
 * synchronously before a completed task is returned.
 */
using Notification.Wpf;
using Prism.Regions;
using System.Diagnostics;
using System.Threading.Tasks;

namespace ValraLor.Client.Services.Games;

/// <summary>统一路由内置功能。</summary>
internal sealed class GameLaunchService : IGameLaunchService
{
    private const string ContentRegionName = "ContentRegion";
    private IGameModuleRegistry _registry;
    private IRegionManager _regionManager;
    private INotificationManager _notifications;

    public GameLaunchService(IGameModuleRegistry registry, IRegionManager regionManager, INotificationManager notificationManager)
    {
        _registry = registry;
        _regionManager = regionManager;
        _notifications = notificationManager;
    }

    public Task LaunchAsync(string gameId)
    {
        GameModuleDescriptor? module = _registry.Find(gameId);
        if (module == null) return Task.CompletedTask;

        // Only Kind is checked here; LaunchPolicy and RequiredRuntime do not affect the outcome.
        switch (module.Kind)
        {
            case GameKind.War3:
                _regionManager.Regions[ContentRegionName].RequestNavigate("GameCenter");
                break;
            case GameKind.Planned:
                _notifications.Show(module.Name, "功能正在筹备中，暂未开放。", NotificationType.Information);
                break;
            case GameKind.External:
                // Shell execution lets the system's default handler open the URI; an entry with no
                // URI does nothing.
                if (module.EntryUri != null) Process.Start(new ProcessStartInfo(module.EntryUri.ToString()) { UseShellExecute = true });
                break;
        }
        return Task.CompletedTask;
    }
}
