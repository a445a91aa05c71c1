using System.Windows;
using System.Windows.Controls;
using ValraLor.Client.Utils;
using ValraLor.Client.Views;

namespace ValraLor.Client.Controls;

/// <summary>
/// Image that shows a platform avatar bitmap. While loaded it is tracked by PlatformAvatarImages,
/// which animates the bitmap only while some view showing it can play.
/// </summary>
public sealed class AvatarImage : Image
{
    public AvatarImage()
    {
        Loaded += (_, _) => PlatformAvatarImages.Track(this);
        IsVisibleChanged += (_, _) => PlatformAvatarImages.Track(this);
    }

    /// <summary>
    /// Visible, and not inside a game overlay whose game window is in the background.
    /// </summary>
    public bool CanPlay => IsVisible && Window.GetWindow(this) is not GameOverlayWindow { AvatarPlaybackActive: false };

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == SourceProperty)
            PlatformAvatarImages.Track(this);
    }
}
