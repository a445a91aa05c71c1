/*
 * Draws a room skin as layered WPF sprites behind and in front of the host's content. SetSkinAsync
 * or SetSkin obtains static assets, ApplyStaticAssets turns each layer into a LayerVisual inside
 * LayerHost or ForegroundLayer, and LayoutLayers places them from the control size and the inset
 * and bounds properties. UpdateAnimation starts playback only when the control is loaded, visible,
 * IsAnimating is set and some layer has several frames; StartAnimationAsync then swaps posters for
 * keyframed image brushes. The skinGeneration and animationGeneration counters, together with
 * cancellation sources, let a load that was superseded discard its result. SetSkinAsync, SetSkin
 * and ClearSkin verify that they run on the dispatcher thread.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Models;
using UserControl = System.Windows.Controls.UserControl;
using Binding = System.Windows.Data.Binding;
using BindingMode = System.Windows.Data.BindingMode;
using Image = System.Windows.Controls.Image;
using Panel = System.Windows.Controls.Panel;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace ValraLor.Client.Controls;

public partial class RoomSkinBackdrop : UserControl
{
    /// <summary>
    /// Every change runs UpdateAnimation, so toggling this starts or stops playback, subject to the
    /// other CanAnimate conditions.
    /// </summary>
    public static readonly DependencyProperty IsAnimatingProperty =
        DependencyProperty.Register(nameof(IsAnimating), typeof(bool), typeof(RoomSkinBackdrop),
            new PropertyMetadata(false, OnPlaybackChanged));

    /// <summary>
    /// The validation callback rejects a thickness with a NaN, infinite or negative side, and WPF
    /// then throws on SetValue; accepted changes trigger a relayout.
    /// </summary>
    public static readonly DependencyProperty ContentInsetProperty =
        DependencyProperty.Register(nameof(ContentInset), typeof(Thickness), typeof(RoomSkinBackdrop),
            new PropertyMetadata(new Thickness(), OnInsetChanged),
            value => value is Thickness inset && ValidInset(inset.Left) && ValidInset(inset.Top) &&
                     ValidInset(inset.Right) && ValidInset(inset.Bottom));

    /// <summary>
    /// Rect.Empty, the default, means no extra region is added to the foreground clip; any
    /// non-empty rect is unioned in so foreground sprites show there too.
    /// </summary>
    public static readonly DependencyProperty LeftDecorationBoundsProperty =
        DependencyProperty.Register(nameof(LeftDecorationBounds), typeof(Rect), typeof(RoomSkinBackdrop),
            new PropertyMetadata(Rect.Empty, OnInsetChanged));

    /// <summary>
    /// When non-empty, this rect is cut out of the foreground clip with rounded corners, after all
    /// unions, so it always wins.
    /// </summary>
    public static readonly DependencyProperty SendButtonBoundsProperty =
        DependencyProperty.Register(nameof(SendButtonBounds), typeof(Rect), typeof(RoomSkinBackdrop),
            new PropertyMetadata(Rect.Empty, OnInsetChanged));

    /// <summary>
    /// Holds one entry per layer in ascending Order; LayoutLayers and the animation code iterate
    /// it, and ClearSkin empties it.
    /// </summary>
    private readonly List<LayerVisual> visuals = new();
    /// <summary>
    /// Keys go through RoomSkinAssetLoader.Key and compare case-insensitively; ApplyStaticAssets
    /// replaces the whole dictionary with the loaded one.
    /// </summary>
    private Dictionary<string, BitmapSource> images = new(StringComparer.OrdinalIgnoreCase);
    private RoomSkinDefinition? definition;
    private CancellationTokenSource? staticLoad;
    private CancellationTokenSource? animationLoad;
    /// <summary>
    /// ClearSkin increments this; an async load compares its captured value afterwards and drops
    /// its result if they differ.
    /// </summary>
    private int skinGeneration;
    /// <summary>
    /// StopAnimation increments this and each start takes a fresh value, so only the newest
    /// playback request may apply frames.
    /// </summary>
    private int animationGeneration;
    /// <summary>
    /// Set only after frames are attached, so UpdateAnimation does not start a second playback over
    /// a running one.
    /// </summary>
    private bool isRunning;

    public RoomSkinBackdrop()
    {
        // Hit testing and focus are off so the decoration layers never intercept input, and
        // ClipToBounds keeps oversized sprites inside the control.
        BackgroundLayer = new Canvas
        {
            IsHitTestVisible = false,
            Focusable = false,
            ClipToBounds = true
        };
        // This layer is exposed rather than added to this control's tree here; bottom-anchored
        // sprites and the foreground clip go onto it.
        ForegroundLayer = new Canvas
        {
            IsHitTestVisible = false,
            Focusable = false,
            ClipToBounds = true
        };
        InitializeComponent();
        // Must follow InitializeComponent, which creates BackingHost; index 0 puts the background
        // beneath the XAML-declared children.
        BackingHost.Children.Insert(0, BackgroundLayer);
        // Playback depends on IsLoaded and IsVisible, so both events re-check whether animation
        // may run.
        Loaded += (_, _) => UpdateAnimation();
        Unloaded += (_, _) => StopAnimation();
        IsVisibleChanged += (_, _) => UpdateAnimation();
        // Every size change repositions all sprites and rebuilds the clips.
        SizeChanged += (_, _) => LayoutLayers();
    }

    public bool HasAnimation { get; private set; }
    /// <summary>
    /// Header height divided by header design width; LayoutLayers computes it even before the
    /// control has a size.
    /// </summary>
    internal double HeaderAspectRatio { get; private set; }
    /// <summary>
    /// Null after ClearSkin; set when a static or animated load fails for the current skin.
    /// </summary>
    public string? LoadError { get; private set; }
    internal Canvas BackgroundLayer { get; }
    public Canvas ForegroundLayer { get; }

    public bool IsAnimating
    {
        get => (bool)GetValue(IsAnimatingProperty);
        set => SetValue(IsAnimatingProperty, value);
    }

    public Thickness ContentInset
    {
        get => (Thickness)GetValue(ContentInsetProperty);
        set => SetValue(ContentInsetProperty, value);
    }

    public Rect LeftDecorationBounds
    {
        get => (Rect)GetValue(LeftDecorationBoundsProperty);
        set => SetValue(LeftDecorationBoundsProperty, value);
    }

    public Rect SendButtonBounds
    {
        get => (Rect)GetValue(SendButtonBoundsProperty);
        set => SetValue(SendButtonBoundsProperty, value);
    }

    /// <summary>
    /// Returns null when no file of that name is in the current skin's images.
    /// </summary>
    public BitmapSource? GetImage(string filename) =>
        images.GetValueOrDefault(RoomSkinAssetLoader.Key(filename));

    /// <summary>
    /// Clears the current skin, loads assets on the thread pool and applies them; returns false if
    /// cancelled, superseded or failed instead of throwing.
    /// </summary>
    public async Task<bool> SetSkinAsync(string id, CancellationToken ct = default)
    {
        Dispatcher.VerifyAccess();
        ClearSkin();
        // Captured after ClearSkin incremented the counter; a later ClearSkin or SetSkinAsync
        // bumps it again and marks this load stale.
        var generation = skinGeneration;
        // Linked so either the caller's token or ClearSkin cancelling staticLoad stops the load.
        var loading = CancellationTokenSource.CreateLinkedTokenSource(ct);
        staticLoad = loading;
        try
        {
            // ConfigureAwait(true) resumes on the dispatcher, which ApplyStaticAssets needs
            // because it touches UI elements.
            var assets = await Task
                .Run(() => RoomSkinAssetLoader.LoadStatic(id, loading.Token), loading.Token)
                .ConfigureAwait(true);
            // For example, if a second SetSkinAsync starts while this one loads, its ClearSkin
            // bumps skinGeneration and this call returns false without applying anything.
            if (generation != skinGeneration || loading.IsCancellationRequested) return false;
            ApplyStaticAssets(assets);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception exception)
        {
            // A failure from a load that was already superseded is ignored, so it cannot clear the
            // newer skin or overwrite its LoadError.
            if (generation == skinGeneration)
            {
                ClearSkin();
                LoadError = "静态皮肤加载失败：" + exception.Message;
                ClientDebugLog.WriteError("room-skin-static-load-failed", exception);
            }
            return false;
        }
        finally
        {
            // Another load may have replaced staticLoad meanwhile; only clear the field if it
            // still points at this source.
            if (ReferenceEquals(staticLoad, loading)) staticLoad = null;
            loading.Dispose();
        }
    }

    /// <summary>
    /// Synchronous variant for assets already in memory; on any failure the control is left cleared
    /// and the exception is rethrown.
    /// </summary>
    internal void SetSkin(RoomSkinStaticAssets assets)
    {
        Dispatcher.VerifyAccess();
        ClearSkin();
        try
        {
            ApplyStaticAssets(assets);
        }
        catch
        {
            ClearSkin();
            throw;
        }
    }

    /// <summary>
    /// Any missing poster image makes the indexer below throw, which both callers turn into a
    /// cleared skin.
    /// </summary>
    private void ApplyStaticAssets(RoomSkinStaticAssets assets)
    {
        definition = assets.Definition;
        images = assets.Images;
        // The backing colour is chosen by skin Id, and an unrecognised Id falls back to the
        // default arm; freezing makes the brush read-only.
        var connection = new SolidColorBrush(definition.Id switch
        {
            "longyuan" => Color.FromRgb(46, 41, 32),
            "huxiao" => Color.FromRgb(8, 24, 39),
            "lanpo" => Color.FromRgb(1, 8, 18),
            _ => Color.FromRgb(27, 60, 77)
        });
        connection.Freeze();
        ConnectionBacking.Fill = connection;
        TitleTexture.Source = GetImage("bg_top.png");
        // Playback is only attempted when at least one layer has more than one frame.
        HasAnimation = definition.Layers.Any(layer => layer.Frames.Length > 1);

        // Layers are added in Order and also get that Order as ZIndex, so stacking stays
        // consistent inside each panel.
        foreach (var layerDefinition in definition.Layers.OrderBy(layer => layer.Order))
        {
            var visual = new LayerVisual(layerDefinition,
                images[RoomSkinAssetLoader.Key(layerDefinition.Poster)],
                definition.Id == "huxiao" && layerDefinition.Anchor == "Right");
            visuals.Add(visual);
            Panel.SetZIndex(visual.Host, layerDefinition.Order);
            // Bottom-corner layers go onto ForegroundLayer, which is clipped to the inset frame;
            // all others go into LayerHost.
            var target = layerDefinition.Anchor is "BottomLeft" or "BottomRight"
                ? ForegroundLayer
                : LayerHost;
            target.Children.Add(visual.Host);
            if (visual.ContinuationHost is { } continuation)
            {
                Panel.SetZIndex(continuation, layerDefinition.Order);
                target.Children.Add(continuation);
            }
        }
        // Layout runs before UpdateAnimation so sprites have their places before any playback
        // swaps them to animated brushes.
        LayoutLayers();
        UpdateAnimation();
    }

    /// <summary>
    /// Bumping skinGeneration first makes any in-flight static or animation load discard its
    /// result; StopAnimation runs before visuals is cleared so existing brushes are detached.
    /// </summary>
    public void ClearSkin()
    {
        Dispatcher.VerifyAccess();
        skinGeneration++;
        staticLoad?.Cancel();
        staticLoad = null;
        StopAnimation();
        definition = null;
        HasAnimation = false;
        HeaderAspectRatio = 0;
        LoadError = null;
        foreach (var visual in visuals) visual.Poster.Source = null;
        LayerHost.Children.Clear();
        ForegroundLayer.Children.Clear();
        BackgroundLayer.Children.Clear();
        ConnectionBacking.Data = null;
        ConnectionBacking.Fill = null;
        TitleTexture.Source = null;
        WindowFrame.Source = null;
        visuals.Clear();
        images.Clear();
    }

    private static bool ValidInset(double value) => double.IsFinite(value) && value >= 0;

    private static void OnPlaybackChanged(DependencyObject sender,
        DependencyPropertyChangedEventArgs e) => ((RoomSkinBackdrop)sender).UpdateAnimation();

    private static void OnInsetChanged(DependencyObject sender,
        DependencyPropertyChangedEventArgs e) => ((RoomSkinBackdrop)sender).LayoutLayers();

    /// <summary>
    /// All five conditions must hold; a change to any of them reaches UpdateAnimation through the
    /// events and callbacks wired above.
    /// </summary>
    private bool CanAnimate => IsLoaded && IsVisible && IsAnimating && HasAnimation && definition != null;

    private void UpdateAnimation()
    {
        if (!CanAnimate)
        {
            StopAnimation();
            return;
        }
        // The task is not awaited; StartAnimationAsync handles its own exceptions, and
        // animationLoad being set marks a start already in flight.
        if (!isRunning && animationLoad == null) _ = StartAnimationAsync();
    }

    /// <summary>
    /// Decodes all frame pages, then gives each multi-frame layer an ImageBrush driven by two
    /// looping keyframe animations, one for the source rectangle and one for the page image.
    /// </summary>
    private async Task StartAnimationAsync()
    {
        // The definition is captured because ClearSkin may null the field while the decode is
        // awaited.
        var snapshot = definition!;
        var generation = skinGeneration;
        var playbackGeneration = ++animationGeneration;
        var loading = new CancellationTokenSource();
        animationLoad = loading;
        try
        {
            var decoded = await RoomSkinAssetLoader.LoadAnimationAsync(snapshot, loading.Token);
            // Any bump of either generation, a cancel, or CanAnimate turning false during the
            // decode means this result belongs to an old request and is dropped.
            if (decoded == null || generation != skinGeneration || playbackGeneration != animationGeneration ||
                loading.IsCancellationRequested || !CanAnimate)
            {
                return;
            }

            foreach (var visual in visuals.Where(visual => visual.Layer.Frames.Length > 1))
            {
                var layer = visual.Layer;
                // Viewbox in RelativeToBoundingBox units means each frame rectangle is given as
                // fractions of its page size.
                var brush = new ImageBrush
                {
                    Stretch = Stretch.Fill,
                    ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                    TileMode = TileMode.None
                };
                visual.Brush = brush;
                visual.Animation.Fill = brush;
                RenderOptions.SetBitmapScalingMode(visual.Animation, BitmapScalingMode.LowQuality);
                // Both animations repeat forever at a requested 24 fps and share one duration, so
                // rectangle and page stay in step.
                var rects = new RectAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
                var images = new ObjectAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
                Timeline.SetDesiredFrameRate(rects, 24);
                Timeline.SetDesiredFrameRate(images, 24);
                var time = 0.0;
                var lastPage = -1;
                foreach (var frame in layer.Frames)
                {
                    // For a frame at X 128, Y 0, size 64 by 64 on a 256 by 128 page, the viewbox
                    // becomes (0.5, 0, 0.25, 0.5).
                    var page = layer.Pages[frame.Page];
                    var keyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(time));
                    rects.KeyFrames.Add(new DiscreteRectKeyFrame(
                        new Rect(frame.X / (double)page.Width, frame.Y / (double)page.Height,
                            frame.Width / (double)page.Width, frame.Height / (double)page.Height),
                        keyTime));
                    // A page keyframe is added only when the page changes; a discrete keyframe
                    // holds its value until the next one.
                    if (frame.Page != lastPage)
                    {
                        images.KeyFrames.Add(new DiscreteObjectKeyFrame(
                            decoded[RoomSkinAssetLoader.Key(page.File)], keyTime));
                        lastPage = frame.Page;
                    }
                    // Start times accumulate, so durations of 100, 100 and 150 ms give key times
                    // 0, 100 and 200 and a cycle of 350 ms.
                    time += frame.DurationMs;
                }
                rects.Duration = images.Duration = new Duration(TimeSpan.FromMilliseconds(time));
                // The base values match the first frame, so the brush shows that frame whenever no
                // animation value applies.
                var first = layer.Frames[0];
                var firstPage = layer.Pages[first.Page];
                brush.ImageSource = decoded[RoomSkinAssetLoader.Key(firstPage.File)];
                brush.Viewbox = new Rect(first.X / (double)firstPage.Width, first.Y / (double)firstPage.Height,
                    first.Width / (double)firstPage.Width, first.Height / (double)firstPage.Height);
                brush.BeginAnimation(ImageBrush.ViewboxProperty, rects);
                brush.BeginAnimation(ImageBrush.ImageSourceProperty, images);
            }

            // Visibility is swapped only after every brush is built, so a failure above leaves all
            // posters showing.
            foreach (var visual in visuals.Where(visual => visual.Brush != null))
            {
                visual.Animation.Visibility = Visibility.Visible;
                visual.Poster.Visibility = Visibility.Collapsed;
            }
            isRunning = true;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Clearing HasAnimation makes CanAnimate false, so UpdateAnimation will not retry; the
            // static posters stay visible.
            if (generation == skinGeneration && playbackGeneration == animationGeneration)
            {
                StopAnimation();
                HasAnimation = false;
                LoadError = "动态资源不可用，已使用静态皮肤：" + exception.Message;
                ClientDebugLog.WriteError("room-skin-animation-load-failed", exception);
            }
        }
        finally
        {
            if (ReferenceEquals(animationLoad, loading)) animationLoad = null;
            loading.Dispose();
        }
    }

    /// <summary>
    /// Bumps animationGeneration and cancels any decode so a pending start discards its frames,
    /// then restores posters and removes animation clocks by passing null to BeginAnimation.
    /// </summary>
    private void StopAnimation()
    {
        animationGeneration++;
        animationLoad?.Cancel();
        animationLoad = null;
        foreach (var visual in visuals)
        {
            visual.Poster.Visibility = Visibility.Visible;
            visual.Animation.Visibility = Visibility.Collapsed;
            if (visual.Brush != null)
            {
                visual.Brush.BeginAnimation(ImageBrush.ImageSourceProperty, null);
                visual.Brush.BeginAnimation(ImageBrush.ViewboxProperty, null);
                visual.Brush.ImageSource = null;
            }
            visual.Animation.Fill = null;
            visual.Brush = null;
        }
        isRunning = false;
    }

    /// <summary>
    /// Maps the crop rectangle from canvas coordinates to layer coordinates; with Width 200,
    /// CanvasWidth 400, CropX 100 and CropWidth 200, the result has Left 50 and Width 100.
    /// </summary>
    private static Rect CropBounds(RoomSkinLayerDefinition layer) => new(
        layer.Width * layer.CropX / layer.CanvasWidth,
        layer.Height * layer.CropY / layer.CanvasHeight,
        layer.Width * layer.CropWidth / layer.CanvasWidth,
        layer.Height * layer.CropHeight / layer.CanvasHeight);

    /// <summary>
    /// First measures the header-anchored layers in design units, then converts to pixels and
    /// places each sprite by anchor, finally rebuilding the foreground clip.
    /// </summary>
    private void LayoutLayers()
    {
        if (definition == null) return;
        // Starting at 0 and 1 keeps the header span at least 1, so the divisions by topMaximum -
        // topMinimum below cannot divide by zero.
        var topMinimum = 0d;
        var topMaximum = 1d;
        var topLeft = double.PositiveInfinity;
        var topRight = double.NegativeInfinity;
        foreach (var visual in visuals.Where(visual => IsTop(visual.Layer.Anchor)))
        {
            var layer = visual.Layer;
            var bounds = CropBounds(layer);
            var left = TopX(layer, definition.DesignWidth) + bounds.Left;
            topLeft = Math.Min(topLeft, left);
            topRight = Math.Max(topRight, left + bounds.Width);
            topMinimum = Math.Min(topMinimum, layer.Y + bounds.Top);
            topMaximum = Math.Max(topMaximum, layer.Y + bounds.Bottom);
        }
        // Only Top-anchored layers define the header bottom; with none, the combined top extent is
        // used.
        var headerBottom = visuals.Where(visual => visual.Layer.Anchor == "Top")
            .Select(visual => visual.Layer.Y + CropBounds(visual.Layer).Bottom)
            .DefaultIfEmpty(topMaximum)
            .Max();
        // With no top layers topLeft stays +infinity and topRight -infinity, so the comparison is
        // false and centring is off.
        var centerTitle = definition.Id == "lanpo" && topRight > topLeft;
        var topDesignWidth = centerTitle ? topRight - topLeft : definition.DesignWidth;
        // Computed before the size check so the ratio is available while the control has no size
        // yet.
        HeaderAspectRatio = (headerBottom - topMinimum) / topDesignWidth;
        if (ActualWidth <= 0 || ActualHeight <= 0) return;

        BackgroundLayer.Width = ActualWidth;
        BackgroundLayer.Height = ActualHeight;
        var inset = ContentInset;
        // The header is at least 50 px tall even when the top inset is smaller.
        var headerHeight = Math.Max(50, inset.Top);
        var visibleRect = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight));
        var clipRect = new RectangleGeometry(new Rect(
            Math.Min(inset.Left, ActualWidth),
            Math.Min(headerHeight, ActualHeight),
            Math.Max(0, ActualWidth - inset.Left - inset.Right),
            Math.Max(0, ActualHeight - headerHeight - inset.Bottom)));
        // Whole area minus the content rectangle, so foreground sprites show only in the inset
        // frame around the content.
        var layerClip = new CombinedGeometry(GeometryCombineMode.Exclude, visibleRect, clipRect);
        layerClip.Freeze();
        LayerHost.Clip = visibleRect;
        Geometry foregroundClip = layerClip;
        var leftDecoration = LeftDecorationBounds;
        if (!leftDecoration.IsEmpty)
        {
            foregroundClip =
                new CombinedGeometry(GeometryCombineMode.Union, layerClip,
                    new RectangleGeometry(LeftDecorationBounds));
            foregroundClip.Freeze();
        }
        // The huxiao skin also shows foreground sprites in a strip from 8 px above the bottom
        // inset to the bottom edge.
        if (definition.Id == "huxiao")
        {
            var footerTop = Math.Max(0d, ActualHeight - inset.Bottom - 8);
            foregroundClip = new CombinedGeometry(GeometryCombineMode.Union, foregroundClip,
                new RectangleGeometry(new Rect(0, footerTop, ActualWidth, ActualHeight - footerTop)));
        }

        // Centred titles fit the top span into the width between the side insets; otherwise the
        // whole design width maps to the full control width.
        var topDesignScale = centerTitle
            ? Math.Max(0, ActualWidth - inset.Left - inset.Right) / topDesignWidth
            : ActualWidth / topDesignWidth;
        var topVerticalScale = headerHeight / Math.Max(1, headerBottom - topMinimum);
        // Without side layers the top span is centred: width 1000, topLeft 100, topRight 500 and
        // scale 1 give origin 200, so the span lands at 300 to 700.
        var topLeftOrigin = centerTitle
            ? inset.Left - topLeft * topDesignScale
            : visuals.Any(visual => visual.Layer.Anchor is "Left" or "Right") || !(topRight > topLeft)
                ? 0
                : (ActualWidth - (topLeft + topRight) * topDesignScale) / 2;
        // The lowest bottom edge of the side layers, or the header extent if there are none, sets
        // the vertical scale for side sprites.
        var topMaxScale = visuals.Where(visual => visual.Layer.Anchor is "Left" or "Right")
            .Select(visual => visual.Layer.Y + visual.Layer.Height)
            .DefaultIfEmpty(topMaximum).Max();
        var bottomVerticalScale =
            Math.Max(0d, ActualHeight - inset.Bottom) / Math.Max(1, topMaxScale - topMinimum);
        // Design y 180 mapped through the header scale; with topMinimum 0 and topVerticalScale 0.5
        // the continuation starts at 90 px.
        var continuationTop = (180 - topMinimum) * topVerticalScale;
        var bottomContinuationScale = Math.Max(0d, ActualHeight - 6 - continuationTop) / Math.Max(1, topMaxScale - 180);
        // Bottom sprites use the smaller of the header's horizontal scale and a scale fitting the
        // header span into at most 140 px.
        var bottomScale = Math.Min(topDesignScale, Math.Min(headerHeight, 140) / (topMaximum - topMinimum));

        foreach (var visual in visuals)
        {
            var layer = visual.Layer;
            var crop = CropBounds(layer);
            var scale = bottomScale;
            var verticalScale = scale;
            double x;
            double y;
            if (IsTop(layer.Anchor))
            {
                scale = topDesignScale;
                verticalScale = topVerticalScale;
                x = TopX(layer, definition.DesignWidth) * scale + topLeftOrigin;
                if (definition.Id == "lanpo" && layer.Anchor == "TopLeft") x -= 16 * scale;
                y = (layer.Y - topMinimum) * verticalScale;
            }
            else if (layer.Anchor is not ("BottomLeft" or "BottomRight"))
            {
                scale = topDesignScale;
                // Right-anchored layers are positioned from the right edge, so X is an offset that
                // keeps the layer's right side at the control edge when X equals Width.
                x = layer.Anchor != "Right" ? layer.X * scale : ActualWidth + (layer.X - layer.Width) * scale;
                if (definition.Id == "longyuan")
                {
                    // For longyuan, side layers hang off the inset edge by a fixed share of the
                    // layer's width instead of the control edge.
                    var outgoing = layer.Width * (layer.Anchor != "Right" ? 67.5 : 27.5) / layer.CanvasWidth;
                    x = layer.Anchor != "Right" ? inset.Left - outgoing * scale : ActualWidth - inset.Right - outgoing * scale;
                }
                if (definition.Id == "huxiao")
                {
                    // The sprite is drawn twice: the header part clipped at continuationTop, and
                    // the continuation host rescaled below it and clipped to the right inset
                    // strip.
                    if (visual.ContinuationHost is { } continuation)
                    {
                        var split = x + crop.Left * scale;
                        var splitWidth = crop.Width * scale;
                        PlaceSprite(visual.Host, new Rect(split, (layer.Y + crop.Top - topMinimum) * topVerticalScale,
                            splitWidth, crop.Height * topVerticalScale), clipBottom: continuationTop);
                        PlaceSprite(continuation,
                            new Rect(split, continuationTop + (layer.Y + crop.Top - 180) * bottomContinuationScale,
                                splitWidth, crop.Height * bottomContinuationScale),
                            clipTop: continuationTop, clipLeft: ActualWidth - inset.Right);
                        continue;
                    }
                    verticalScale = bottomContinuationScale;
                    y = continuationTop + (layer.Y - 180) * verticalScale;
                }
                else
                {
                    verticalScale = bottomVerticalScale;
                    y = (layer.Y - topMinimum) * verticalScale;
                }
            }
            else
            {
                var right = layer.Anchor is "Right" or "BottomRight";
                // Corner sprites shrink with small insets, capped at full size; inset Left 40 and
                // Bottom 10 give max(0.5, 0.25) = 0.5.
                var rearScale = Math.Min(1,
                    Math.Max((right ? inset.Right : inset.Left) / 80.0,
                        inset.Bottom / 40.0));
                scale = (definition.Id == "huxiao" ? topDesignScale * 1.1 : bottomScale) * rearScale;
                verticalScale = bottomScale * rearScale;
                // Aligns the crop's bottom edge 6 px above the control bottom.
                y = ActualHeight - 6 - crop.Bottom * verticalScale;
                x = right ? ActualWidth + (layer.X - layer.Width) * scale : layer.X * scale;
                if (definition.Id == "huxiao")
                {
                    y = ActualHeight - 6 + 4 * rearScale - layer.Height * verticalScale;
                    var furthestBounds = new Rect(x + crop.X * scale, y + crop.Y * verticalScale,
                        crop.Width * scale, crop.Height * verticalScale);
                    PlaceSprite(visual.Host, furthestBounds);
                    // An absolute-mapped gradient mask fades the sprite near the horizontal
                    // centre; the fade points are converted to the sprite's local coordinates.
                    var drawingEdge = ActualWidth / 2 - 8 * rearScale;
                    var fadeStart = right ? drawingEdge - 4 * rearScale : drawingEdge;
                    var fadeEnd = right ? drawingEdge : drawingEdge + 16 * rearScale;
                    var gradient = new LinearGradientBrush(
                        right ? Colors.Transparent : Colors.White,
                        right ? Colors.White : Colors.Transparent,
                        new Point(fadeStart - furthestBounds.Left, 0),
                        new Point(fadeEnd - furthestBounds.Left, 0))
                    {
                        MappingMode = BrushMappingMode.Absolute
                    };
                    gradient.Freeze();
                    visual.Host.OpacityMask = gradient;
                    continue;
                }
            }
            var bounds = new Rect(x + crop.X * scale, y + crop.Y * verticalScale,
                crop.Width * scale, crop.Height * verticalScale);
            PlaceSprite(visual.Host, bounds);
        }

        LayoutConnectionBacking(inset, headerHeight);
        // Bottom-right sprite areas are read back after placement and added to the clip so they
        // stay visible over the content area.
        foreach (var split in visuals.Where(visual => visual.Layer.Anchor == "BottomRight"))
        {
            var bounds = new Rect(Canvas.GetLeft(split.Host), Canvas.GetTop(split.Host),
                split.Host.Width, split.Host.Height);
            foregroundClip = new CombinedGeometry(GeometryCombineMode.Union, foregroundClip,
                new RectangleGeometry(bounds));
        }
        var sendButton = SendButtonBounds;
        if (!sendButton.IsEmpty)
        {
            foregroundClip = new CombinedGeometry(GeometryCombineMode.Exclude, foregroundClip,
                new RectangleGeometry(SendButtonBounds, 4, 4));
        }
        foregroundClip.Freeze();
        ForegroundLayer.Clip = foregroundClip;
    }

    /// <summary>
    /// Clip edges are given in control coordinates and converted to host-local ones, clamped to the
    /// sprite; bounds top 50, height 100 and clipBottom 90 show the upper 40 px.
    /// </summary>
    private static void PlaceSprite(Grid host, Rect bounds,
        double? clipTop = null, double? clipBottom = null, double? clipLeft = null, double? clipRight = null)
    {
        Canvas.SetLeft(host, bounds.Left);
        Canvas.SetTop(host, bounds.Top);
        host.Width = bounds.Width;
        host.Height = bounds.Height;
        if (clipTop == null && clipBottom == null && clipLeft == null && clipRight == null)
        {
            host.Clip = null;
            return;
        }

        var left = Math.Clamp((clipLeft ?? bounds.Left) - bounds.Left, 0, bounds.Width);
        var right = Math.Clamp((clipRight ?? bounds.Right) - bounds.Left, left, bounds.Width);
        var top = Math.Clamp((clipTop ?? bounds.Top) - bounds.Top, 0, bounds.Height);
        var bottom = Math.Clamp((clipBottom ?? bounds.Bottom) - bounds.Top, top, bounds.Height);
        var geometry = new RectangleGeometry(new Rect(left, top, right - left, bottom - top));
        geometry.Freeze();
        host.Clip = geometry;
    }

    /// <summary>
    /// The backing strip is 50 px tall and ends at headerHeight, spanning the width between the
    /// side insets; the title texture is sized to the same rectangle.
    /// </summary>
    private void LayoutConnectionBacking(Thickness inset, double headerHeight)
    {
        var top = new Rect(inset.Left, headerHeight - 50,
            Math.Max(0, ActualWidth - inset.Left - inset.Right), 50);
        var topGeometry = new RectangleGeometry(top);
        topGeometry.Freeze();
        ConnectionBacking.Data = topGeometry;
        Canvas.SetLeft(TitleTexture, top.Left);
        Canvas.SetTop(TitleTexture, top.Top);
        TitleTexture.Width = top.Width;
        TitleTexture.Height = top.Height;
        if (definition?.Id != "lanpo")
        {
            WindowFrame.Source = null;
            return;
        }

        var frameHeight = Math.Max(0, ActualHeight - inset.Bottom - top.Top);
        Canvas.SetLeft(WindowFrame, top.Left);
        Canvas.SetTop(WindowFrame, top.Top);
        // The nine-slice frame is rebuilt only when missing or resized, which avoids cropping
        // bitmaps on every layout pass.
        if (WindowFrame.Source == null || WindowFrame.Width != top.Width || WindowFrame.Height != frameHeight)
        {
            var source = GetImage("border_window.png");
            WindowFrame.Source = source == null || top.Width <= 0 || frameHeight <= 0
                ? null
                : CreateWindowFrame(source, top.Width, frameHeight);
            WindowFrame.Width = top.Width;
            WindowFrame.Height = frameHeight;
        }
    }

    /// <summary>
    /// Nine-slice scaling with 24 px source corners: corners keep their size, edges stretch, and
    /// the centre cell is skipped; on a 30 px width each corner shrinks to 15 px.
    /// </summary>
    private static DrawingImage CreateWindowFrame(BitmapSource source, double width, double height)
    {
        var sourceX = new[] { 0, 24, source.PixelWidth - 24, source.PixelWidth };
        var sourceY = new[] { 0, 24, source.PixelHeight - 24, source.PixelHeight };
        var horizontalInset = Math.Min(24, width / 2);
        var verticalInset = Math.Min(24, height / 2);
        var destinationX = new[] { 0, horizontalInset, width - horizontalInset, width };
        var destinationY = new[] { 0, verticalInset, height - verticalInset, height };
        var group = new DrawingGroup();
        for (var row = 0; row < 3; row++)
        for (var column = 0; column < 3; column++)
        {
            if (row == 1 && column == 1) continue;
            var cropped = new CroppedBitmap(source, new Int32Rect(sourceX[column], sourceY[row],
                sourceX[column + 1] - sourceX[column], sourceY[row + 1] - sourceY[row]));
            cropped.Freeze();
            group.Children.Add(new ImageDrawing(cropped,
                new Rect(destinationX[column], destinationY[row],
                    destinationX[column + 1] - destinationX[column],
                    destinationY[row + 1] - destinationY[row])));
        }
        group.Freeze();
        var image = new DrawingImage(group);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Only these three anchors count as header layers.
    /// </summary>
    private static bool IsTop(string anchor) => anchor is "TopLeft" or "Top" or "TopRight";

    /// <summary>
    /// Converts X to design-space left for the anchor; designWidth 1000, Width 200 and X 10 give
    /// 410 for Top and 810 for TopRight.
    /// </summary>
    private static double TopX(RoomSkinLayerDefinition layer, double designWidth) => layer.Anchor switch
    {
        "Top" => (designWidth - layer.Width) / 2 + layer.X,
        "TopRight" => designWidth - layer.Width + layer.X,
        _ => layer.X
    };

    /// <summary>
    /// Pairs a static poster image and an animated rectangle in one host grid; only one is visible
    /// at a time.
    /// </summary>
    private sealed class LayerVisual
    {
        internal LayerVisual(RoomSkinLayerDefinition layer, BitmapSource poster, bool continueBelowHeader)
        {
            Layer = layer;
            Poster = new Image { Source = poster, Stretch = Stretch.Fill };
            Host.Children.Add(Poster);
            Host.Children.Add(Animation);
            if (!continueBelowHeader) return;
            ContinuationHost = CreateHost();
            var continuationPoster = new Image { Stretch = Stretch.Fill };
            var continuationAnimation = new Rectangle();
            // One-way bindings mirror the poster and animation into the continuation host, so code
            // that updates only Poster and Animation also updates the copy.
            continuationPoster.SetBinding(Image.SourceProperty,
                new Binding(nameof(Image.Source)) { Source = Poster, Mode = BindingMode.OneWay });
            continuationPoster.SetBinding(UIElement.VisibilityProperty,
                new Binding(nameof(Visibility)) { Source = Poster, Mode = BindingMode.OneWay });
            continuationAnimation.SetBinding(Shape.FillProperty,
                new Binding(nameof(Shape.Fill)) { Source = Animation, Mode = BindingMode.OneWay });
            continuationAnimation.SetBinding(UIElement.VisibilityProperty,
                new Binding(nameof(Visibility)) { Source = Animation, Mode = BindingMode.OneWay });
            RenderOptions.SetBitmapScalingMode(continuationAnimation, BitmapScalingMode.LowQuality);
            ContinuationHost.Children.Add(continuationPoster);
            ContinuationHost.Children.Add(continuationAnimation);
        }

        internal RoomSkinLayerDefinition Layer { get; }
        internal Grid Host { get; } = CreateHost();
        internal Grid? ContinuationHost { get; }
        internal Image Poster { get; }
        /// <summary>
        /// Starts collapsed; StartAnimationAsync shows it once its brush is ready.
        /// </summary>
        internal Rectangle Animation { get; } = new() { Visibility = Visibility.Collapsed };
        internal ImageBrush? Brush { get; set; }

        /// <summary>
        /// Rounding and pixel snapping are off so fractional scaled positions are not snapped to
        /// whole pixels.
        /// </summary>
        private static Grid CreateHost() => new() { UseLayoutRounding = false, SnapsToDevicePixels = false };
    }
}
