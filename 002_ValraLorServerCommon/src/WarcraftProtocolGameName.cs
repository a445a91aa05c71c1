/*
 * Builds the Warcraft protocol game name from a room ID and start timestamp, and checks that a
 * name fits the wire limits.
 */
using System.Text;

namespace ValraLor.ServerCommon;

/// <summary>
/// Builds and validates the Warcraft protocol game name for a room.
/// </summary>
public static class WarcraftProtocolGameName
{
    public const int MaxUtf8Bytes = 31;

    public static string Build(int roomId, int startTimeStamp)
    {
        if (roomId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(roomId));
        }
        if (startTimeStamp <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(startTimeStamp));
        }

        // Invariant formatting keeps the digits culture-free. With both values at int.MaxValue the
        // name is 30 ASCII bytes, within 31.
        var name = FormattableString.Invariant($"SELVARIO-{roomId}-{startTimeStamp}");
        if (!IsWireSafe(name))
        {
            throw new InvalidOperationException("Generated Warcraft protocol game name is invalid.");
        }

        return name;
    }

    /// <summary>
    /// Rejects null, blank or NUL-containing text, and anything over 31 UTF-8 bytes.
    /// </summary>
    public static bool IsWireSafe(string value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && !value.Contains('\0')
            && Encoding.UTF8.GetByteCount(value) <= MaxUtf8Bytes;
    }
}
