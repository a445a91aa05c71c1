using DataManage = ValraLor.Client.Utils.DataManage;

namespace ValraLor.Client.Services.Platform;

/// <summary>
/// Forwards to the DataManage avatar cache; validateCachedFile is passed through unchanged.
/// </summary>
internal sealed class ResourceCacheService : IResourceCacheService
{
    /// <inheritdoc />
    public Task PrepareAvatarAsync(string avatarMd5, bool validateCachedFile = false)
        => DataManage.PrepareAvatar(avatarMd5, validateCachedFile);

    /// <inheritdoc />
    public Task<string> ResolveAvatarPathAsync(string avatarMd5, bool validateCachedFile = false)
        => DataManage.ResolveAvatarPath(avatarMd5, validateCachedFile);
}
