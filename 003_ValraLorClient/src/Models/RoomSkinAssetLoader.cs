/*
 * Loads room skin packages, each a manifest plus PNG images inside a verified zip, and decodes
 * them into frozen WPF bitmaps under a fixed memory budget. LoadStatic opens the package,
 * validates the manifest and every layer, and decodes the required chrome images and the layer
 * posters. LoadAnimationAsync then takes that validated definition, checks frame timing and atlas
 * pages, and decodes the pages on a worker thread. Both paths pass through a single-slot
 * semaphore, so one decode runs at a time. Each image is checked twice: its declared entry length
 * before reading and its PNG header before decoding.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Windows.Media.Imaging;
using ValraLor.Client.Utils;

namespace ValraLor.Client.Models;

internal static class RoomSkinAssetLoader
{
    /// <summary>
    /// Budget for decoded pixels at 4 bytes each: 96 × 1024 × 1024 = 100,663,296 bytes. Twelve
    /// 2048×1024 images (8,388,608 bytes each) fit exactly, and a thirteenth is rejected. The same
    /// value also caps the size of a single image entry.
    /// </summary>
    internal const long MaximumDecodedBytes = 96L * 1024 * 1024;

    /// <summary>
    /// Shared by LoadStatic and LoadAnimationAsync; with a count of one, the two never decode at
    /// the same time.
    /// </summary>
    private static readonly SemaphoreSlim DecodeGate = new(1, 1);
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, MaxDepth = 32 };
    /// <summary>
    /// Only these ids can be opened; any other id is rejected before a file is touched.
    /// </summary>
    private static readonly HashSet<string> SkinIds = new(StringComparer.Ordinal) { "huxiao", "longyuan", "lanpo" };
    private static readonly HashSet<string> Anchors = new(StringComparer.Ordinal)
    {
        "TopLeft", "Top", "TopRight", "Left", "Right", "BottomLeft", "BottomRight"
    };
    /// <summary>
    /// Matched case-insensitively. Only manifest images whose normalized name appears here are
    /// decoded by the static load; other images listed in the manifest are ignored.
    /// </summary>
    private static readonly HashSet<string> RequiredImages = new(StringComparer.OrdinalIgnoreCase)
    {
        "bg_top.png", "bg_left.png", "bg_list.png", "bg_tool.png", "bg_chatview.png", "bg_chat_input.png",
        "border_window.png",
        "btn_start_nor.png", "btn_start_hov.png", "btn_start_pre.png", "btn_start_dis.png", "btn_exit_nor.png",
        "btn_exit_hov.png", "btn_exit_pre.png", "btn_exit_dis.png",
        "send_nor.png", "send_hov.png", "send_pre.png", "send_dis.png"
    };

    /// <summary>
    /// Turns backslashes into forward slashes so manifest paths match zip entry names and
    /// dictionary keys, e.g. "pages\a.png" becomes "pages/a.png".
    /// </summary>
    internal static string Key(string file) => file.Replace('\\', '/');

    internal static RoomSkinStaticAssets LoadStatic(string id, CancellationToken cancellationToken)
    {
        // Synchronous wait: a cancelled token throws OperationCanceledException here, whereas the
        // asynchronous path returns null.
        DecodeGate.Wait(cancellationToken);
        try
        {
            return LoadStaticCore(id, cancellationToken);
        }
        finally
        {
            DecodeGate.Release();
        }
    }

    private static RoomSkinStaticAssets LoadStaticCore(string id, CancellationToken cancellationToken)
    {
        using ZipArchive package = OpenPackage(id, cancellationToken);
        using MemoryStream manifest = ReadEntry(package, "manifest.json", 2 * 1024 * 1024);
        cancellationToken.ThrowIfCancellationRequested();
        // ReadEntry leaves the stream at position 0, which the deserializer needs. A manifest
        // whose JSON is null throws.
        RoomSkinDefinition definition = JsonSerializer.Deserialize<RoomSkinDefinition>(manifest, JsonOptions)
            ?? throw new InvalidDataException("皮肤描述文件为空。");
        // The manifest's Id must equal the requested id, so a package cannot load under another
        // skin's name.
        if (definition.Version != 1 || definition.Id != id || !Positive(definition.DesignWidth) || definition.DesignWidth > 8192d)
        {
            throw new InvalidDataException("皮肤描述版本或设计尺寸无效。");
        }
        // Null arrays become empty so the counts and loops below, and the later animation load,
        // can read them without null checks.
        definition.Images ??= [];
        definition.Layers ??= [];
        if (definition.Images.Length > 128 || definition.Layers.Length > 64)
        {
            throw new InvalidDataException("皮肤图层数量过多。");
        }
        foreach (RoomSkinLayerDefinition layer in definition.Layers)
        {
            ValidateLayer(layer);
        }

        Dictionary<string, BitmapSource> images = new(StringComparer.OrdinalIgnoreCase);
        long pixelBytes = 0;
        // Decodes the manifest images that are on the required list plus every layer's poster,
        // deduplicated case-insensitively, so a poster that is also a required image is decoded
        // once.
        foreach (string file in definition.Images.Where(file => RequiredImages.Contains(Key(file)))
            .Concat(definition.Layers.Select(layer => layer.Poster)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // border_window.png is decoded only for the lanpo skin; for other skins it is skipped
            // even when listed.
            if (id != "lanpo" && Key(file).Equals("border_window.png", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            using MemoryStream stream = ReadEntry(package, PngKey(file), MaximumDecodedBytes);
            cancellationToken.ThrowIfCancellationRequested();
            (int width, int height) = ReadPngSize(stream);
            // Running total from the header dimensions, checked before decoding so an oversized
            // image is rejected without allocating its pixels. The cast to long keeps the product
            // from overflowing int.
            pixelBytes += (long)width * height * 4L;
            if (pixelBytes > MaximumDecodedBytes)
            {
                throw new InvalidDataException("静态皮肤图片超过内存预算。");
            }
            images.Add(Key(file), (BitmapSource)Decode(stream));
            cancellationToken.ThrowIfCancellationRequested();
        }
        return new RoomSkinStaticAssets(definition, images);
    }

    /// <summary>
    /// The definition must come from LoadStatic, which validated the layers and replaced null
    /// Layers, Pages and Frames with empty arrays. Cancellation seen at the checkpoints yields null
    /// instead of throwing, while invalid data still throws InvalidDataException.
    /// </summary>
    internal static async Task<Dictionary<string, BitmapSource>?> LoadAnimationAsync(
        RoomSkinDefinition definition,
        CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        await DecodeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }
            // Runs the decode on a thread pool thread; Decode freezes each bitmap, so the result
            // can be used from the UI thread.
            return await Task.Run(() => LoadAnimationCore(definition, cancellationToken)).ConfigureAwait(false);
        }
        finally
        {
            DecodeGate.Release();
        }
    }

    private static Dictionary<string, BitmapSource>? LoadAnimationCore(
        RoomSkinDefinition definition,
        CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        if (definition.DecodedAnimationBytes < 0 || definition.DecodedAnimationBytes > MaximumDecodedBytes)
        {
            throw new InvalidDataException("动态图集超过内存预算。");
        }

        Dictionary<string, RoomSkinPageDefinition> pages = new(StringComparer.OrdinalIgnoreCase);
        // Only layers with more than one frame are checked and decoded here.
        foreach (RoomSkinLayerDefinition layer in definition.Layers.Where(layer => layer.Frames.Length > 1))
        {
            if (layer.Pages.Length == 0 || layer.Pages.Length > 128 || layer.Frames.Length > 8192)
            {
                throw new InvalidDataException("动态图集页数或帧数无效。");
            }
            double timingMs = 0;
            foreach (RoomSkinPageDefinition page in layer.Pages)
            {
                if (page == null || page.Width < 1 || page.Width > 4096 || page.Height < 1 || page.Height > 4096)
                {
                    throw new InvalidDataException("动态图集尺寸无效。");
                }
                PngKey(page.File);
                string key = Key(page.File);
                // Pages are deduplicated across layers by normalized path, so two layers that
                // share an atlas page must declare the same size for it.
                if (pages.TryGetValue(key, out RoomSkinPageDefinition? existing))
                {
                    if (existing.Width != page.Width || existing.Height != page.Height)
                    {
                        throw new InvalidDataException("动态图集尺寸定义冲突。");
                    }
                }
                pages[key] = page;
            }
            foreach (RoomSkinFrameDefinition frame in layer.Frames)
            {
                if (frame == null || frame.Page < 0 || frame.Page >= layer.Pages.Length || !Positive(frame.DurationMs)
                    || frame.DurationMs > 60000d)
                {
                    throw new InvalidDataException("动画帧时序无效。");
                }
                RoomSkinPageDefinition page = layer.Pages[frame.Page];
                // Each frame rectangle must lie inside its page, and the sums use long so large
                // values cannot wrap. On a page 512 wide, a frame at X 400 with Width 112 fits,
                // while Width 113 fails.
                if (frame.X < 0 || frame.Y < 0 || frame.Width <= 0 || frame.Height <= 0
                    || (long)frame.X + frame.Width > page.Width || (long)frame.Y + frame.Height > page.Height)
                {
                    throw new InvalidDataException("动画帧超出图集边界。");
                }
                timingMs += frame.DurationMs;
            }
            // The layer duration must match the summed frame durations within 5 ms. Frames of 40,
            // 40 and 40 ms sum to 120, so a layer duration of 123 passes and 126 fails. Total
            // frame time is capped at 120000 ms.
            if (!Positive(layer.DurationMs) || timingMs > 120000d || Math.Abs(layer.DurationMs - timingMs) > 5d)
            {
                throw new InvalidDataException("动画总时长无效。");
            }
        }
        // The budget is summed over distinct pages, so a page shared by several layers counts
        // once.
        long pixelBytes = pages.Values.Sum(page => (long)page.Width * page.Height * 4L);
        if (pixelBytes > MaximumDecodedBytes)
        {
            throw new InvalidDataException("动态图集实际尺寸超过内存预算。");
        }

        Dictionary<string, BitmapSource> images = new(StringComparer.OrdinalIgnoreCase);
        using FileStream? package = RoomSkinResources.TryOpenVerified(definition.Id, cancellationToken);
        if (package == null || cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        using ZipArchive archive = new(package, ZipArchiveMode.Read, leaveOpen: true);
        foreach ((string file, RoomSkinPageDefinition page) in pages)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }
            using MemoryStream stream = ReadEntry(archive, PngKey(file), MaximumDecodedBytes);
            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }
            (int width, int height) = ReadPngSize(stream);
            // The actual PNG size must equal the declared one, which keeps the budget computed
            // above accurate.
            if (width != page.Width || height != page.Height)
            {
                throw new InvalidDataException("动态图集实际尺寸与描述不一致。");
            }
            images.Add(file, (BitmapSource)Decode(stream));
            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }
        }
        return images;
    }

    internal static BitmapImage LoadPreview(string id)
    {
        if (!SkinIds.Contains(id))
        {
            throw new InvalidDataException("未知房间皮肤。");
        }
        string resource = "ValraLor.Client.Resource.skins." + id + ".png";
        using Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)
            ?? throw new FileNotFoundException("内置皮肤预览不存在。");
        using MemoryStream stream = new();
        source.CopyTo(stream);
        // Used only for validation: it rejects non-PNG data and oversized dimensions, and rewinds
        // the stream that CopyTo left at its end. Decode then scales the preview to 280 pixels
        // wide.
        ReadPngSize(stream);
        return Decode(stream, 280);
    }

    private static ZipArchive OpenPackage(string id, CancellationToken cancellationToken)
    {
        if (!SkinIds.Contains(id))
        {
            throw new InvalidDataException("未知房间皮肤。");
        }
        FileStream stream = RoomSkinResources.OpenVerified(id, cancellationToken);
        try
        {
            // If the zip cannot be read, the file stream is disposed here; on success the archive
            // owns the stream and disposes it with itself.
            return new ZipArchive(stream, ZipArchiveMode.Read);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    private static MemoryStream ReadEntry(ZipArchive package, string file, long maximumBytes)
    {
        ZipArchiveEntry entry = package.GetEntry(file) ?? throw new InvalidDataException("皮肤资源缺失：" + file + "。");
        // Length is the declared uncompressed size. Zero, negative and over-limit sizes are
        // rejected before any buffer is allocated.
        if (entry.Length <= 0 || entry.Length > maximumBytes)
        {
            throw new InvalidDataException("皮肤资源文件大小无效。");
        }
        MemoryStream stream = new((int)entry.Length);
        try
        {
            stream.SetLength(entry.Length);
            using (Stream source = entry.Open())
            {
                // Fills the buffer directly, so Position stays 0 for the caller. ReadExactly
                // throws if the entry yields fewer bytes, and the ReadByte check rejects an entry
                // that yields more.
                source.ReadExactly(stream.GetBuffer().AsSpan(0, (int)entry.Length));
                if (source.ReadByte() != -1)
                {
                    throw new InvalidDataException("皮肤资源实际大小与描述不一致。");
                }
            }
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    private static void ValidateLayer(RoomSkinLayerDefinition layer)
    {
        // The crop sums use long so that a crop width near int.MaxValue cannot wrap past the
        // canvas check.
        if (layer == null || !Anchors.Contains(layer.Anchor) || !Positive(layer.Width) || !Positive(layer.Height)
            || layer.Width > 8192d || layer.Height > 8192d || !double.IsFinite(layer.X) || !double.IsFinite(layer.Y)
            || Math.Abs(layer.X) > 8192d || Math.Abs(layer.Y) > 8192d || layer.CanvasWidth < 1
            || layer.CanvasWidth > 16384 || layer.CanvasHeight < 1 || layer.CanvasHeight > 16384
            || layer.CropX < 0 || layer.CropY < 0 || layer.CropWidth <= 0 || layer.CropHeight <= 0
            || layer.CropX + (long)layer.CropWidth > layer.CanvasWidth
            || layer.CropY + (long)layer.CropHeight > layer.CanvasHeight)
        {
            throw new InvalidDataException("皮肤图层位置或裁剪范围无效。");
        }
        // Null page and frame arrays become empty so LoadAnimationCore can read their Length.
        layer.Pages ??= [];
        layer.Frames ??= [];
    }

    /// <summary>
    /// False for NaN, infinities, zero and negative values.
    /// </summary>
    private static bool Positive(double value) => double.IsFinite(value) && value > 0;

    private static string PngKey(string file)
    {
        // Rejects blank paths, rooted paths, any colon, any "." or ".." segment split on either
        // slash, and names not ending in .png (case-insensitive). Returns the normalized key.
        if (string.IsNullOrWhiteSpace(file) || Path.IsPathRooted(file) || file.Contains(':')
            || file.Split('/', '\\').Any(part => part == ".." || part == ".")
            || !file.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("皮肤图片路径无效。");
        }
        return Key(file);
    }

    private static (int Width, int Height) ReadPngSize(Stream stream)
    {
        Span<byte> header = stackalloc byte[24];
        stream.Position = 0;
        stream.ReadExactly(header);
        // The first eight bytes must match the fixed signature and bytes 12 to 15 must read IHDR.
        // Width and height then follow as big-endian 32-bit integers in bytes 16 to 23.
        if (!header[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) || !header.Slice(12, 4).SequenceEqual("IHDR"u8))
        {
            throw new InvalidDataException("皮肤图片不是有效 PNG。");
        }
        int width = BinaryPrimitives.ReadInt32BigEndian(header[16..20]);
        int height = BinaryPrimitives.ReadInt32BigEndian(header[20..24]);
        if (width < 1 || width > 4096 || height < 1 || height > 4096)
        {
            throw new InvalidDataException("皮肤 PNG 尺寸过大。");
        }
        // Rewinds so that Decode and other readers start at the beginning of the stream.
        stream.Position = 0;
        return (width, height);
    }

    private static BitmapImage Decode(MemoryStream stream, int decodePixelWidth = 0)
    {
        try
        {
            BitmapImage image = new();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, which lets the finally block release
            // the stream's buffer at once. Freeze makes the bitmap immutable and usable from other
            // threads. A DecodePixelWidth of 0 keeps the native size.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.DecodePixelWidth = decodePixelWidth;
            image.StreamSource = stream;
            image.EndInit();
            image.Freeze();
            return image;
        }
        finally
        {
            // Cuts the caller's MemoryStream to zero capacity whether decoding succeeds or fails,
            // freeing the encoded bytes before the caller's using disposes the stream.
            stream.SetLength(0);
            stream.Capacity = 0;
        }
    }
}
