/*
 * Code-behind for a HUD view that exposes the map name surface's width and scales the settings
 * panel.
 */
#nullable enable

using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ValraLor.Client.Views;

public partial class GameplayHudView : UserControl
{
    public GameplayHudView()
    {
        InitializeComponent();
    }

    public double MapNameHitWidth => MapNameSurface.ActualWidth;

    public void SetSettingsPanelScale(double scale)
    {
        // Out-of-range input is pinned, so 1.5 becomes 1. A near-equal ScaleX skips replacing the
        // transform.
        scale = Math.Clamp(scale, 0.01, 1);
        if (SettingsPanel.LayoutTransform is ScaleTransform currentScale
            && Math.Abs(currentScale.ScaleX - scale) < 0.0001)
        {
            return;
        }

        SettingsPanel.LayoutTransform = new ScaleTransform(scale, scale);
    }
}
