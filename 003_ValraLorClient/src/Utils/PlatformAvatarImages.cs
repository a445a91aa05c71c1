/*
 * Produces the 192×192 avatar bitmaps for platform users and keeps each one current in place: Get
 * returns a WriteableBitmap that starts with the default avatar and registers a Playback for it.
 * LoadAsync later writes the decoded cover or media into that same bitmap. For animated avatars,
 * Track records which AvatarImage views show the bitmap; a shared DispatcherTimer calls Tick to
 * expire assets, retry failed loads and pick the frame for the current time. AdvanceAsync decodes
 * frames on the thread pool. Three weak caches, pruned by RemoveUnused, let Playbacks, decoded
 * frames and AnimationSources be shared only while something still references them.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ValraLor.Client.Controls;
using ValraLor.Client.Diagnostics;
using ValraLor.Shared;

namespace ValraLor.Client.Utils;

/// <summary>
/// 头像位图的加载、栅格化与动态播放。
/// </summary>
internal static class PlatformAvatarImages
{
    /// <summary>
    /// Frame rows are Side * 4 = 768 bytes with no padding, so a single contiguous copy fills one
    /// frame buffer.
    /// </summary>
    private const int Side = 192; //平台用户头像渲染位图边长
    /// <summary>
    /// One 192×192 BGRA frame is 147,456 bytes.
    /// </summary>
    private const int FrameBytes = Side * Side * 4;
    /// <summary>
    /// Allows at most two LoadAsync bodies to run at once; any further loads queue here.
    /// </summary>
    private static readonly SemaphoreSlim LoadGate = new(2, 2);
    /// <summary>
    /// Serializes every decode in ReadFramesAsync, ReadAnimationAsync and AdvanceAsync, so only one
    /// image decode runs at a time.
    /// </summary>
    private static readonly SemaphoreSlim DecodeGate = new(1, 1);
    /// <summary>
    /// Keeps a Playback alive for as long as its bitmap is reachable; the weak dictionaries alone
    /// would let it be collected while still on screen.
    /// </summary>
    private static readonly ConditionalWeakTable<WriteableBitmap, Playback> Lifetimes = [];
    /// <summary>
    /// Keyed by the string built in Get, so equal requests share one bitmap.
    /// </summary>
    private static readonly Dictionary<string, WeakReference<Playback>> Images = [];
    /// <summary>
    /// Keyed by "resource|gray", because gray and colour rasterizations differ.
    /// </summary>
    private static readonly Dictionary<string, WeakReference<Frame[]>> Decoded = [];
    /// <summary>
    /// Keyed by resource only; gray never animates, so no flag is needed.
    /// </summary>
    private static readonly Dictionary<string, WeakReference<AnimationSource>> Animations = [];
    /// <summary>
    /// Filled lazily by Get on first use and then reused for every new bitmap.
    /// </summary>
    private static byte[]? defaultPixels, defaultGrayPixels;
    /// <summary>
    /// Idles at 250 ms; Track, LoadAsync and Tick shorten the interval while a multi-frame
    /// animation is visible.
    /// </summary>
    private static readonly DispatcherTimer Timer = new(DispatcherPriority.Render)
    {
        Interval = TimeSpan.FromMilliseconds(250)
    };

    /// <summary>
    /// Subscribes Tick once for the lifetime of the process; the timer itself is started and
    /// stopped elsewhere.
    /// </summary>
    static PlatformAvatarImages() => Timer.Tick += (_, _) => Tick();

    /// <summary>
    /// 返回头像素材建立的稳定 WriteableBitmap；动态播放由 AvatarImage 的 Track 接管。
    /// </summary>
    /// <param name="asset">服务端返回的头像派生与时效快照。</param>
    /// <param name="md5">调用方已经规范化的历史标识。</param>
    /// <param name="gray">用于离线用户的灰度处理。</param>
    /// <param name="animate">用户详情等主体视图允许播放动态头像。</param>
    /// <returns>可随头像状态刷新原位修改的稳定位图对象。</returns>
    internal static BitmapSource Get(PlatformAvatarDto? asset, string md5, bool gray = false, bool animate = false)
    {
        // A missing asset or StoreId -1 means no store item, so the md5 is tried as a legacy
        // avatar file.
        if (asset is null || asset.StoreId == -1)
        {
            if (!PlatformAvatarMediaSpec.IsLegacyHash(md5))
                return gray ? Gray(ClientResourceHelper.GetDefaultAvatarBitmap()) : ClientResourceHelper.GetDefaultAvatarBitmap();
            string file = md5 + ".jpg";
            asset = new() { StoreId = -1, CoverKey = file, ResourceKey = file };
            // Legacy avatars are always static.
            animate = false;
        }
        else if (asset.StoreId <= 0 || asset.ExpiresAt is { } expire && expire <= PlatformStoreClient.ServerNow)
            return gray ? Gray(ClientResourceHelper.GetDefaultAvatarBitmap()) : ClientResourceHelper.GetDefaultAvatarBitmap();
        // Gray (offline) views never animate, so they share the static path.
        animate &= !gray;
        // ExpiresAt is formatted with "O" so two assets that differ only by expiry get separate
        // entries.
        string key = $"{asset.CoverKey}|{asset.ResourceKey}|{asset.ExpiresAt:O}|{gray}|{animate}";
        if (Images.TryGetValue(key, out var weak) && weak.TryGetTarget(out var playback))
        {
            // Restarts the timer in case Tick stopped it after all entries had been collected.
            Timer.Start();
            return playback.Image;
        }
        RemoveUnused();
        // The default pixels are rendered once per colour mode, so the bitmap shows a valid avatar
        // before any load finishes.
        byte[] pixels = (gray ? defaultGrayPixels ??= Resize(Gray(ClientResourceHelper.GetDefaultAvatarBitmap())) : defaultPixels ??= Resize(ClientResourceHelper.GetDefaultAvatarBitmap()));
        var image = new WriteableBitmap(Side, Side, 96, 96, PixelFormats.Bgra32, null);
        image.WritePixels(new(0, 0, Side, Side), pixels, Side * 4, 0);
        playback = new() { Image = image, Fallback = pixels, Asset = asset, Animate = animate, Gray = gray };
        Images[key] = new(playback);
        // Ties the Playback's lifetime to the image, so Track can later find it from the view's
        // Source.
        Lifetimes.Add(image, playback);
        // Static avatars load at once; animated ones wait until Track or Tick sees a visible view
        // that can play.
        if (!animate)
        {
            playback.Started = true;
            _ = LoadAsync(playback);
        }
        Timer.Start();
        return image;
    }

    /// <summary>
    /// 只跟踪唯一 XAML 渲染宿主，避免工厂或媒体对象的构造顺序制造双份播放者。
    /// </summary>
    /// <param name="view">正在显示该位图的稳定控件。</param>
    internal static void Track(AvatarImage view)
    {
        if (!view.IsLoaded || view.Source is not WriteableBitmap image || !Lifetimes.TryGetValue(image, out var playback)) return;
        // Drops collected views and any earlier entry for this view, so re-tracking never adds a
        // duplicate.
        playback.Views.RemoveAll(x => !x.TryGetTarget(out var target) || target == view);
        playback.Views.Add(new(view));
        // Starts an animated load only when none is running or done, the retry backoff has passed
        // and the view allows playback.
        if (playback.Animate && !playback.Started && !playback.Loading && Environment.TickCount64 >= playback.RetryAt && view.CanPlay)
            _ = LoadAsync(playback);
        var source = playback.Animation;
        // A 1 ms interval makes the next Tick run almost at once to show the first frame.
        if (source is { Count: > 1 } && view.CanPlay)
            Timer.Interval = TimeSpan.FromMilliseconds(1);
        Timer.Start();
    }

    /// <summary>
    /// 离线头像按 Gray8 灰度渲染。
    /// </summary>
    /// <param name="source">默认或用户头像的 32 位 BGRA 位图。</param>
    /// <returns>灰度数值转换后的冻结位图。</returns>
    private static BitmapSource Gray(BitmapSource source)
    {
        // Converting to Gray8 drops colour but keeps the image size; Resize later turns it back
        // into 32-bit pixels.
        FormatConvertedBitmap gray = new(source, PixelFormats.Gray8, null, 0);
        gray.Freeze();
        return gray;
    }

    private static async Task LoadAsync(Playback p)
    {
        // Both flags are set before waiting on LoadGate, so Tick and Track see the load as in
        // progress and do not start another.
        p.Started = true;
        p.Loading = true;
        await LoadGate.WaitAsync();
        try
        {
            // Resetting Started lets Tick or Track retry once the asset is valid or a view becomes
            // visible again.
            if (p.Expired || (p.Animate && !IsVisible(p)))
            {
                p.Started = false;
                return;
            }
            // resource prefers ResourceKey and first prefers CoverKey; each falls back to the
            // other when blank, so a cover-only or resource-only asset still loads.
            string resource = string.IsNullOrWhiteSpace(p.Asset.ResourceKey) ? p.Asset.CoverKey : p.Asset.ResourceKey;
            string first = string.IsNullOrWhiteSpace(p.Asset.CoverKey) ? resource : p.Asset.CoverKey;
            // The exception filter retries with the resource only when it is a different key;
            // otherwise the outer catch records the failure.
            try { p.Frames = await ReadFramesAsync(first, p.Gray); }
            catch (Exception) when (first != resource)
            {
                // 封面损坏时继续读取最终媒体，排队中原头像不受影响。
                p.Frames = await ReadFramesAsync(resource, p.Gray);
            }
            // Expiry can occur while decoding; clearing Frames and returning leaves Tick's
            // fallback pixels in place.
            if (p.Expired)
            {
                p.Frames = [];
                return;
            }
            // The static first frame is shown before any animation work, so the cover appears even
            // if the animation fails.
            Show(p, p.Frames[0].Pixels);
            if (p.Animate)
            {
                if (!IsVisible(p))
                {
                    // 解码期间视图可能被虚拟化；恢复后由已缓存封面重新进入读取流程。
                    p.Started = false;
                    return;
                }
                AnimationSource animation = await ReadAnimationAsync(resource);
                if (p.Expired) return;
                // Index -1 makes the first TryShow write any frame, and Next 0 makes the next Tick
                // act at once.
                p.Animation = animation;
                p.Index = -1;
                p.Next = 0;
                if (animation.Count > 1)
                    Timer.Interval = TimeSpan.FromMilliseconds(1);
            }
            // Success resets the backoff counter used below.
            p.Failures = 0;
        }
        catch (Exception ex)
        {
            p.Started = false;
            // Exponential backoff: 2 s after the first failure, then 4 s, 8 s, and so on. From the
            // ninth failure on, 2000 << 8 = 512,000 is capped at 300,000 ms (5 minutes).
            p.RetryAt = Environment.TickCount64 + Math.Min(300000L, 2000L << Math.Min(p.Failures++, 8));
            ClientDebugLog.WriteError("platform-avatar-load-failed", ex);
        }
        finally
        {
            // Loading is cleared only after the gate is released, so a new load cannot begin while
            // this one still holds a slot.
            LoadGate.Release();
            p.Loading = false;
        }
    }

    /// <summary>
    /// 只共享已验证合法动画的压缩字节；帧布局按显示所需的有限容量增量建立。
    /// </summary>
    private static async Task<AnimationSource> ReadAnimationAsync(string resource)
    {
        if (Animations.TryGetValue(resource, out var weak) && weak.TryGetTarget(out AnimationSource? animation))
            return animation;
        // The download runs outside DecodeGate, so fetching bytes does not block other decodes.
        byte[] data = await ClientResourceHelper.AvatarResources.ReadAsync(resource);
        await DecodeGate.WaitAsync();
        try
        {
            // Checks the cache again, because another caller may have built the source while this
            // one waited.
            if (Animations.TryGetValue(resource, out weak) && weak.TryGetTarget(out animation)) return animation;
            try { animation = await Task.Run(() => new AnimationSource(data)); }
            catch
            {
                // The cached bytes failed validation, so they are dropped from the resource cache
                // before the error goes back to LoadAsync's backoff.
                ClientResourceHelper.AvatarResources.Invalidate(resource);
                throw;
            }
            Animations[resource] = new(animation);
            return animation;
        }
        finally { DecodeGate.Release(); }
    }

    private static async Task AdvanceAsync(Playback p, AnimationSource source)
    {
        // Set before waiting, so Tick does not queue a second advance for the same Playback.
        p.Decoding = true;
        await DecodeGate.WaitAsync();
        try
        {
            // The playback may have expired, been given a new animation or been hidden while
            // waiting for the gate.
            if (p.Expired || !ReferenceEquals(p.Animation, source) || !IsVisible(p)) return;
            await Task.Run(() =>
            {
                // Decodes the current frame and the next one, so the following Tick can usually
                // show a frame that is already decoded.
                int index = source.IndexAt(Environment.TickCount64);
                source.Read(index);
                // 预先解码下一帧。
                source.Read((index + 1) % source.Count);
            });
            // The same checks are repeated, because state can change again during the thread-pool
            // decode.
            if (p.Expired || !ReferenceEquals(p.Animation, source) || !IsVisible(p)) return;
            long now = Environment.TickCount64;
            // Uses a fresh time, because the frame index may have moved on during decoding.
            if (source.TryShow(p, source.IndexAt(now)))
                p.Next = source.NextFrameAt(now);
        }
        catch (Exception ex)
        {
            // 失败降级
            p.Animation = null;
            // Falls back to the static frame already shown; Tick may reload after the 30 s delay.
            p.Started = false;
            p.RetryAt = Environment.TickCount64 + 30000;
            ClientResourceHelper.AvatarResources.Invalidate(p.Asset.ResourceKey);
            ClientDebugLog.WriteError("platform-avatar-frame-failed", ex);
        }
        finally
        {
            DecodeGate.Release();
            p.Decoding = false;
        }
    }

    private static async Task<Frame[]> ReadFramesAsync(string resource, bool gray)
    {
        // The gray flag is part of the key, because the rasterized pixels differ between gray and
        // colour.
        string key = $"{resource}|{gray}";
        // 只有渲染仍引用已解码像素时才复用，避免保留一个无视图引用的完整解码集合
        if (Decoded.TryGetValue(key, out var weakFrames) && weakFrames.TryGetTarget(out Frame[]? frames))
            return frames;
        byte[] data = await ClientResourceHelper.AvatarResources.ReadAsync(resource);
        await DecodeGate.WaitAsync();
        try
        {
            // 等待解码闸门期间可能已有并发加载完成，再次复用避免重复创建帧数组
            if (Decoded.TryGetValue(key, out weakFrames) && weakFrames.TryGetTarget(out frames))
                return frames;
            RemoveUnused();
            // Legacy files may be up to 4096 pixels per side, other media only 512; Decode rejects
            // anything larger.
            try { frames = await Task.Run(() => Decode(data, gray, AvatarResourceCache.IsLegacy(resource) ? 4096 : 512)); }
            catch
            {
                // 缓存键绑定媒体MD5，解码失败代表该字节序列不可再作信任数据。
                ClientResourceHelper.AvatarResources.Invalidate(resource);
                throw;
            }
            Decoded[key] = new(frames);
            return frames;
        }
        finally { DecodeGate.Release(); }
    }

    /// <summary>
    /// Validates the media and rasterizes only the active frame into one 100 ms frame. Frame count
    /// is checked but not decoded here.
    /// </summary>
    private static Frame[] Decode(byte[] data, bool gray, int maximumSide)
    {
        // 非媒体、损坏流和尺寸炸弹在进入渲染层前收敛到默认头像降级
        using MemoryStream input = new(data);
        // validateImageData is true, so GDI+ checks the stream when it loads it.
        using var image = System.Drawing.Image.FromStream(input, false, true);
        if (image.Width < 1 || image.Width > maximumSide || image.Height < 1 || image.Height > maximumSide)
            throw new InvalidDataException("头像尺寸超过客户端限制");
        // Animated formats expose the time dimension; other images are counted by page.
        FrameDimension dimension = image.FrameDimensionsList.Contains(FrameDimension.Time.Guid)
            ? FrameDimension.Time : FrameDimension.Page;
        if (image.GetFrameCount(dimension) > PlatformAvatarMediaSpec.MaximumFrames)
            throw new InvalidDataException("动态头像不能超过120帧");
        return [Rasterize(image, gray, 100)];
    }

    /// <summary>
    /// Centre-crops to a square and scales it to Side×Side. Example: a 300×200 source uses side 200
    /// and an x offset of 50, so columns 50–249 are drawn.
    /// </summary>
    private static Frame Rasterize(System.Drawing.Image source, bool gray, int delay, byte[]? pixels = null)
    {
        using Bitmap bitmap = new(Side, Side, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // Clearing to transparent keeps the alpha at zero wherever the draw leaves pixels
        // uncovered.
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(System.Drawing.Color.Transparent);
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            int side = Math.Min(source.Width, source.Height);
            graphics.DrawImage(source, new Rectangle(0, 0, Side, Side), (source.Width - side) / 2,
                (source.Height - side) / 2, side, side, GraphicsUnit.Pixel);
        }
        BitmapData data = bitmap.LockBits(new(0, 0, Side, Side), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // A buffer reused from an evicted frame is overwritten in place; otherwise a new
        // FrameBytes buffer is allocated.
        pixels ??= new byte[FrameBytes];
        try { Marshal.Copy(data.Scan0, pixels, 0, pixels.Length); }
        finally
        {
            bitmap.UnlockBits(data);
        }
        // Writes the same weighted value to blue, green and red (11%, 59% and 30%) and leaves
        // alpha unchanged.
        if (gray)
            for (int i = 0; i < pixels.Length; i += 4)
                pixels[i] = pixels[i + 1] = pixels[i + 2] = (byte)((pixels[i] * 11 + pixels[i + 1] * 59 + pixels[i + 2] * 30) / 100);
        return new(pixels, delay);
    }

    /// <summary>
    /// Renders the default bitmap into Pbgra32 bytes using the same centre crop as Rasterize.
    /// </summary>
    private static byte[] Resize(BitmapSource source)
    {
        DrawingVisual visual = new();
        int side = Math.Min(source.PixelWidth, source.PixelHeight);
        CroppedBitmap square = new(source, new((source.PixelWidth - side) / 2, (source.PixelHeight - side) / 2, side, side));
        using (DrawingContext context = visual.RenderOpen())
            context.DrawImage(square, new(0, 0, Side, Side));
        RenderTargetBitmap target = new(Side, Side, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        byte[] pixels = new byte[FrameBytes];
        target.CopyPixels(pixels, Side * 4, 0);
        return pixels;
    }

    /// <summary>
    /// 像素直接写入原位图对象，绑定该位图的视图随之刷新。
    /// </summary>
    private static void Show(Playback p, byte[] pixels)
        => p.Image.WritePixels(new(0, 0, Side, Side), pixels, Side * 4, 0);

    private static void RemoveUnused()
    {
        // Each query is copied into an array first, because removing keys while enumerating a
        // Dictionary throws.
        foreach (string key in Images.Where(x => !x.Value.TryGetTarget(out _)).Select(x => x.Key).ToArray()) Images.Remove(key);
        foreach (string key in Decoded.Where(x => !x.Value.TryGetTarget(out _)).Select(x => x.Key).ToArray()) Decoded.Remove(key);
        foreach (string key in Animations.Where(x => !x.Value.TryGetTarget(out _)).Select(x => x.Key).ToArray()) Animations.Remove(key);
    }

    private static bool IsVisible(Playback p)
    {
        // Removes collected views, so the Views list does not grow with dead entries.
        p.Views.RemoveAll(x => !x.TryGetTarget(out _));
        // A view counts only if it still shows this exact bitmap and allows playback; a view
        // reused for another avatar does not count.
        return p.Views.Any(x => x.TryGetTarget(out var v) && v.Source == p.Image && v.CanPlay);
    }

    private static void Tick()
    {
        RemoveUnused();
        // With no live entries the timer stops; Get and Track restart it.
        if (Images.Count == 0)
        {
            Timer.Stop();
            return;
        }
        long now = Environment.TickCount64;
        bool animating = false;
        long sleep = long.MaxValue;
        foreach (var weak in Images.Values.ToArray())
        {
            // Expired playbacks are skipped, because the branch below has already restored their
            // fallback.
            if (!weak.TryGetTarget(out var p) || p.Expired) continue;
            // 素材到期后恢复默认头像并停止播放
            if (p.Asset.ExpiresAt is { } expire && expire <= PlatformStoreClient.ServerNow)
            { Show(p, p.Fallback); p.Frames = []; p.Animation = null; p.Expired = true; continue; }
            // 后台跟踪者不能变成持久图片缓存，只有当前仍可见的头像才播放或修复播放。
            if (!p.Animate)
            {
                // Static avatars ignore visibility and only retry loads after the backoff.
                if (!p.Loading && !p.Started && now >= p.RetryAt) _ = LoadAsync(p);
                continue;
            }
            if (!IsVisible(p))
            {
                p.WasVisible = false;
                // An animation hidden for more than 5 s is released and Started is reset, so it
                // reloads when shown again.
                if (p.Animation is not null && now - p.LastVisible > 5000) { p.Animation = null; p.Started = false; }
                continue;
            }
            p.LastVisible = now;
            // 长列表虚拟化会清空既有控件后重建；当前静态位图必须重新挂回缓存路径
            if (!p.WasVisible && p.Frames.Length == 1 && p.Animation is null && !p.Loading) p.Started = false;
            p.WasVisible = true;
            if (!p.Loading && !p.Started && now >= p.RetryAt) _ = LoadAsync(p);
            var animation = p.Animation;
            if (animation is not { Count: > 1 }) continue;
            animating = true;
            // Acts only once the scheduled frame time has passed; otherwise the playback just adds
            // its Next to the sleep.
            if (now >= p.Next)
            {
                int index = animation.IndexAt(now);
                if (index != p.Index)
                {
                    // If the frame is not yet decoded, TryShow leaves the previous frame showing
                    // and AdvanceAsync decodes it.
                    animation.TryShow(p, index);
                    if (!p.Decoding) _ = AdvanceAsync(p, animation);
                }
                p.Next = animation.NextFrameAt(now);
            }
            sleep = Math.Min(sleep, p.Next);
        }
        // Sleeps until the earliest next frame, clamped to 1–16 ms. Example: a frame due in 40 ms
        // gives 16 ms, one due in 5 ms gives 5 ms, one already due gives 1 ms.
        Timer.Interval = TimeSpan.FromMilliseconds(animating ? Math.Clamp(sleep - Environment.TickCount64, 1, 16) : 250);
    }

    /// <summary>
    /// 持有合法动画的压缩字节与帧时间表，按需解码并只缓存少量帧。
    /// </summary>
    private sealed class AnimationSource
    {
        /// <summary>
        /// The stream stays open for the life of the image, because a GDI+ image loaded from a
        /// stream reads from it on later frame selections.
        /// </summary>
        private readonly MemoryStream input;
        private readonly System.Drawing.Image image;
        private readonly int[] starts;
        /// <summary>
        /// starts holds cumulative frame start times in ms, with the total length as its last
        /// entry, so Count is one less than its length.
        /// </summary>
        internal int Count => starts.Length - 1;
        private readonly Dictionary<int, Frame> frames = [];
        /// <summary>
        /// Holds at most three decoded frames, evicted in FIFO order.
        /// </summary>
        private readonly Queue<int> frameOrder = new(3);
        /// <summary>
        /// Every Playback sharing this source uses one clock, so the same avatar plays in step in
        /// all views.
        /// </summary>
        private readonly long started = Environment.TickCount64;
        internal AnimationSource(byte[] bytes)
        {
            input = new(bytes);
            try
            {
                image = System.Drawing.Image.FromStream(input, false, true);
                int count = image.FrameDimensionsList.Contains(FrameDimension.Time.Guid)
                    ? image.GetFrameCount(FrameDimension.Time) : 1;
                // Unlike Decode, animations are capped at 512 pixels per side even for legacy
                // files.
                if (image.Width is < 1 or > 512 || image.Height is < 1 or > 512 || count > PlatformAvatarMediaSpec.MaximumFrames)
                    throw new InvalidDataException("头像尺寸或帧数超过客户端限制");
                byte[]? delays = image.PropertyIdList.Contains(0x5100)
                    ? image.GetPropertyItem(0x5100)?.Value : null;
                starts = new int[count + 1];
                // Each delay is read in hundredths of a second, clamped to 2–65535 and multiplied
                // by 10. Example: delays 10,10,10 give starts 0,100,200,300. A missing delay
                // counts as 100 ms.
                for (int i = 0; i < count; i++)
                    starts[i + 1] = checked(starts[i] + (delays?.Length >= checked((i + 1) * 4)
                        ? Math.Clamp(BitConverter.ToInt32(delays, i * 4), 2, ushort.MaxValue) * 10 : 100));
            }
            catch
            {
                image?.Dispose();
                input.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Disposes the GDI+ image and stream when an unreferenced source is collected.
        /// </summary>
        ~AnimationSource()
        {
            image?.Dispose();
            input?.Dispose();
        }

        internal int IndexAt(long now)
        {
            long elapsed = now - started;
            int remainder = (int)(elapsed % starts[^1]);
            int found = Array.BinarySearch(starts, remainder);
            // Example with starts 0,100,200,300: remainder 250 is not found, ~found is 3, so index
            // 2; remainder 100 is found at 1, so index 1; remainder 0 gives index 0.
            return found >= 0 ? Math.Min(found, Count - 1) : ~found - 1;
        }

        internal long NextFrameAt(long now)
        {
            long elapsed = now - started;
            int remainder = (int)(elapsed % starts[^1]);
            // Example: remainder 250 is in frame 2, which ends at 300, so the result is now + 50.
            return now + starts[IndexAt(now) + 1] - remainder;
        }

        /// <summary>
        /// Decodes a frame outside the lock, so TryShow on the UI thread is not blocked during the
        /// decode.
        /// </summary>
        internal Frame Read(int index)
        {
            byte[]? reused = null;
            lock (frames)
            {
                if (frames.TryGetValue(index, out Frame? cached))
                    return cached;
                // 缓存已满时淘汰最早的帧并复用其像素缓冲
                if (frames.Count == 3)
                {
                    int victim = frameOrder.Dequeue();
                    // The evicted frame's buffer is handed to Rasterize, so steady playback
                    // allocates no new frame arrays.
                    reused = frames[victim].Pixels;
                    frames.Remove(victim);
                }
            }
            // A single-frame source keeps its active frame, so no selection is needed.
            if (Count > 1)
                image.SelectActiveFrame(FrameDimension.Time, index);
            // The frame's delay is the gap between its start and the next frame's start.
            Frame frame = Rasterize(image, false, starts[index + 1] - starts[index], reused);
            lock (frames)
            {
                frames[index] = frame;
                frameOrder.Enqueue(index);
            }
            return frame;
        }

        /// <summary>
        /// Returns false when the frame is not cached; the bitmap is written only when the index
        /// changes.
        /// </summary>
        internal bool TryShow(Playback playback, int index)
        {
            lock (frames)
            {
                if (!frames.TryGetValue(index, out Frame? frame)) return false;
                // 从 Started 单帧切换到动画时顺手清掉静态 WriteableBitmap 字节数组占着的 192×192×4 字节
                if (playback.Index != index)
                {
                    // Frames is replaced by the shown frame, so the earlier cover array is no
                    // longer held here.
                    playback.Frames = [frame];
                    playback.Index = index;
                    Show(playback, frame.Pixels);
                }
                return true;
            }
        }
    }

    private sealed record Frame(byte[] Pixels, int Delay);

    /// <summary>
    /// Started means a load has been issued or completed; Loading means LoadAsync is running;
    /// RetryAt and Next are Environment.TickCount64 values.
    /// </summary>
    private sealed class Playback
    {
        internal required WriteableBitmap Image;
        internal required byte[] Fallback;
        internal required PlatformAvatarDto Asset;
        internal bool Animate, Gray, Started, Loading, Expired, WasVisible;
        internal AnimationSource? Animation;
        /// <summary>
        /// Index of the frame last written to Image; -1 forces the next write.
        /// </summary>
        internal int Index;
        internal long Next, LastVisible, RetryAt;
        internal int Failures;
        internal bool Decoding;  //防止同一动画的后续帧解码并发重入
        /// <summary>
        /// Weak references, so a tracked view can still be collected.
        /// </summary>
        internal readonly List<WeakReference<AvatarImage>> Views = [];
        /// <summary>
        /// Keeps the decoded cover reachable, which keeps its entry in Decoded alive.
        /// </summary>
        internal Frame[] Frames = [];
    }
}
