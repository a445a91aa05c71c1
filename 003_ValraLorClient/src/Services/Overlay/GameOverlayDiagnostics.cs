using System.Diagnostics;

namespace ValraLor.Client.Services.Overlay;

internal static class GameOverlayDiagnostics
{
    /// <summary>
    /// Calls are removed, arguments included, unless the calling build defines this symbol.
    /// </summary>
    [Conditional("SELVARIO_CLIENT_VERBOSE_DIAGNOSTICS")]
    internal static void Write(string eventName, string? details = null)
    {
    }
}
