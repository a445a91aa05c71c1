/*
 * Contracts for hub calls, map download or update, avatar caching, and the session's user,
 * settings and shutdown state.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using ValraLor.Client.Models;

namespace ValraLor.Client.Services.Platform;

public interface IHubClientService
{
    HubConnection Hub { get; }

    /// <summary>
    /// Because args is params object[], passing a lone object[] makes it the whole argument list
    /// rather than one argument.
    /// </summary>
    Task<TResult> InvokeAsync<TResult>(string methodName, params object[] args);

    Task SendAsync(string methodName, params object[] args);
}

public interface IMapDownloadService
{
    Task<Tuple<bool, string>> DownloadOrUpdateMapAsync(Map map);
}

public interface IResourceCacheService
{
    Task PrepareAvatarAsync(string avatarMd5, bool validateCachedFile = false);

    Task<string> ResolveAvatarPathAsync(string avatarMd5, bool validateCachedFile = false);
}

public interface ISessionService
{
    ClientUser CurrentUser { get; }

    Setting CurrentSetting { get; }

    bool AllowAppShutdown { get; }

    void BeginShutdown(bool suppressHubClosedPrompt = false);
}
