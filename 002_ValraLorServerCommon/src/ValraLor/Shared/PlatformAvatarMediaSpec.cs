/*
 * Checks and builds avatar file identities from content hashes. New files are named from the
 * lowercase SHA-256 hex of their bytes, while older entries carry a 32-hex-digit MD5.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ValraLor.Shared;

public static class PlatformAvatarMediaSpec
{
    /// <summary>
    /// Byte limits: 3 MiB (3145728) for a managed avatar file and 20 MiB (20971520) for the source
    /// bytes accepted by MatchesLegacy.
    /// </summary>
    public const int MaximumBytes = 3145728;
    public const int MaximumSourceBytes = 20971520;
    public const int MaximumFrames = 120;
    public const int Side = 192;

    public static bool IsLegacyHash(string? value)
        => value is not null && Regex.IsMatch(value, @"\A[0-9a-fA-F]{32}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// The hash must be 32 hex digits and match the MD5 of 1..20971520 bytes, compared
    /// case-insensitively.
    /// </summary>
    public static bool MatchesLegacy(string? hash, byte[] bytes)
        => IsLegacyHash(hash)
            && bytes.Length is > 0 and <= MaximumSourceBytes
            && string.Equals(Convert.ToHexString(MD5.HashData(bytes)), hash, StringComparison.OrdinalIgnoreCase);

    public static bool IsManaged(string? value)
        => value is not null && Regex.IsMatch(value, @"\Aplatform-avatar-[0-9a-f]{64}\.(gif|png)\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// The extension is appended as given, so it must include the dot, such as ".png".
    /// </summary>
    public static string FileName(byte[] bytes, string extension)
        => "platform-avatar-" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() + extension;

    /// <summary>
    /// The name is rebuilt from the bytes plus the file's own extension. Because IsManaged already
    /// requires lowercase hex and a lowercase .gif or .png, only the exact name for that content
    /// matches.
    /// </summary>
    public static bool Matches(string? fileName, byte[] bytes)
        => IsManaged(fileName)
            && bytes.Length is > 0 and <= MaximumBytes
            && FileName(bytes, Path.GetExtension(fileName!)) == fileName;
}
