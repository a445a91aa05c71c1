using System.Net.Http;

namespace ValraLor.Client.Utils;

/// <summary>
/// Offset of the platform server's clock from this machine's, taken from the Date header of
/// platform responses. Zero until the first observation.
/// </summary>
internal static class ServerClockCalibrator
{
    private static long offsetTicks;

    public static TimeSpan TimeOffset => TimeSpan.FromTicks(Interlocked.Read(ref offsetTicks));

    /// <summary>
    /// The Date header has whole seconds, so the midpoint of the request is compared with it.
    /// </summary>
    public static void Observe(HttpResponseMessage response, DateTimeOffset requestStartedUtc)
    {
        if (response.Headers.Date is not { } serverTime)
            return;
        var now = DateTimeOffset.UtcNow;
        var midpoint = requestStartedUtc + (now - requestStartedUtc) / 2;
        Interlocked.Exchange(ref offsetTicks, (serverTime - midpoint).Ticks);
    }
}
