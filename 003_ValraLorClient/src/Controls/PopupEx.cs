using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace ValraLor.Client.Controls;

/// <summary>
/// Popup that stays with its window: it follows the window when it moves or resizes, and is not
/// kept above other programs' windows.
/// </summary>
public class PopupEx : Popup
{
    private Window? host;

    public PopupEx()
    {
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        PlaceBelowTopmost();
    }

    private void Attach()
    {
        Detach();
        host = Window.GetWindow(this);
        if (host is null)
            return;
        host.LocationChanged += OnHostMoved;
        host.SizeChanged += OnHostMoved;
        host.Activated += OnHostMoved;
    }

    private void Detach()
    {
        if (host is null)
            return;
        host.LocationChanged -= OnHostMoved;
        host.SizeChanged -= OnHostMoved;
        host.Activated -= OnHostMoved;
        host = null;
    }

    private void OnHostMoved(object? sender, EventArgs e)
    {
        if (!IsOpen)
            return;
        // Changing the offset makes the popup recompute its position against the moved target.
        var offset = HorizontalOffset;
        HorizontalOffset = offset + 1;
        HorizontalOffset = offset;
        PlaceBelowTopmost();
    }

    /// <summary>
    /// Popups are created topmost; this moves the popup window into the normal band, so other
    /// programs brought to the front cover it.
    /// </summary>
    private void PlaceBelowTopmost()
    {
        if (Child is null || PresentationSource.FromVisual(Child) is not HwndSource source)
            return;
        NativeMethods.SetWindowPos(source.Handle, NativeMethods.HwndNoTopMost, 0, 0, 0, 0,
            NativeMethods.SwpNoSize | NativeMethods.SwpNoMove | NativeMethods.SwpNoActivate);
    }

    internal static class NativeMethods
    {
        internal static readonly IntPtr HwndNoTopMost = new(-2);
        internal const uint SwpNoSize = 0x0001;
        internal const uint SwpNoMove = 0x0002;
        internal const uint SwpNoActivate = 0x0010;

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);
    }
}
