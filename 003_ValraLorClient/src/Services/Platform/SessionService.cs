using DataManage = ValraLor.Client.Utils.DataManage;

namespace ValraLor.Client.Services.Platform;

/// <summary>
/// Each member reads live DataManage state; nothing is cached here.
/// </summary>
internal sealed class SessionService : ISessionService
{
    /// <inheritdoc />
    public Models.ClientUser? CurrentUser => DataManage.User;

    /// <inheritdoc />
    public Models.Setting? CurrentSetting => DataManage.Setting;

    /// <inheritdoc />
    public bool AllowAppShutdown => DataManage.AllowAppShutdown;

    /// <inheritdoc />
    public void BeginShutdown(bool suppressHubClosedPrompt = false)
        => DataManage.BeginAppShutdown(suppressHubClosedPrompt);
}
