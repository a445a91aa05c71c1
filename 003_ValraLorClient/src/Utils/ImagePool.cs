using System.Collections.Concurrent;
using System.Windows.Media.Imaging;

namespace ValraLor.Client.Utils;

/// <summary>
/// Shares one frozen bitmap per static resource. A resource that cannot be fetched yields the
/// fallback image and is tried again on the next request.
/// </summary>
internal static class ImagePool
{
    private static readonly ConcurrentDictionary<string, Task<BitmapImage?>> Images = new(StringComparer.OrdinalIgnoreCase);

    public static async Task<BitmapImage> Get(string name, ClientResourceHelper.StaticResourceType type, string fallbackUri)
    {
        if (!string.IsNullOrWhiteSpace(name))
        {
            var key = $"{type}:{name}";
            var image = await Images.GetOrAdd(key, _ => LoadAsync(name, type)).ConfigureAwait(false);
            if (image is not null)
                return image;
            Images.TryRemove(key, out _);
        }

        return Load(new Uri(fallbackUri, UriKind.Absolute));
    }

    private static async Task<BitmapImage?> LoadAsync(string name, ClientResourceHelper.StaticResourceType type)
    {
        if (!await DataManage.SavePFromCos(name, type).ConfigureAwait(false))
            return null;
        return Load(new Uri(ClientResourceHelper.GetStaticResourcePath(name, type), UriKind.Absolute));
    }

    /// <summary>OnLoad reads the file at EndInit, so the file is not held open afterwards.</summary>
    private static BitmapImage Load(Uri uri)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = uri;
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
