using Microsoft.AspNetCore.SignalR.Client;
using ValraLor.Client.Utils;
using DataManage = ValraLor.Client.Utils.DataManage;
using MySignalr = ValraLor.Client.Utils.MySignalr;

namespace ValraLor.Client.Services.Platform;

/// <summary>
/// Forwards to DataManage.Hub. SendAsync requires the hub to be set, while InvokeAsync passes it on
/// to MySignalr as is.
/// </summary>
internal sealed class HubClientService : IHubClientService
{
    /// <inheritdoc />
    public HubConnection? Hub => DataManage.Hub;

    /// <inheritdoc />
    public Task<TResult?> InvokeAsync<TResult>(string methodName, params object?[] args)
        => MySignalr.Invoke<TResult>(DataManage.Hub, methodName, args);

    /// <inheritdoc />
    public Task SendAsync(string methodName, params object?[] args)
        => DataManage.Hub!.SendAsync(methodName, args);
}
