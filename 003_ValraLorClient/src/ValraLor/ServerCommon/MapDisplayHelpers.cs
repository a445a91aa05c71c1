/*
 * Holds shared records for a runtime profile challenge and its report, and for a room kick notice.
 * It also holds a fixed manifest of Warcraft 3 runtime files whose combined hash identifies the
 * expected install. The hash is built once, on first use of the manifest class. It covers a schema
 * line, a build line and one line per file, in list order.
 */
namespace ValraLor.ServerCommon;

public sealed record WarcraftRuntimeProfileChallengeDto(
    Guid ChallengeId,
    string ExpectedProfileHash,
    int MapId,
    string MapMd5,
    int MapSize,
    long DeadlineUnixTimeSeconds);

public sealed record WarcraftRuntimeProfileReportDto(
    Guid ChallengeId,
    bool Ready,
    string? ProfileHash,
    string? MapMd5,
    string? FailureCode,
    string? Message);

public sealed record RoomKickDto(int RoomId, string? Message);

/// <summary>
/// Enum member names go into the profile hash text, so renaming one changes
/// RuntimeAssetProfileHash.
/// </summary>
public enum WarcraftRuntimeFileRole
{
    Core,
    PlatformMpq,
}

public sealed record WarcraftRuntimeFileProfile(
    string FileName,
    long Length,
    string Sha256,
    WarcraftRuntimeFileRole Role);

/// <summary>
/// The Warcraft 3 runtime files of the supported build, with their expected
/// sizes and SHA-256 values.
/// </summary>
public static class WarcraftRuntimeManifest
{
    /// <summary>
    /// This string feeds the profile hash, so changing it changes the hash even when the files stay
    /// the same.
    /// </summary>
    private const string RuntimeSchema = "warcraft-platform-runtime-v2";
    public const string SupportedBuild = "1.27.0.52240";

    /// <summary>
    /// List order, lengths and hex casing all feed the hash text. Reordering or editing any entry
    /// yields a different profile hash.
    /// </summary>
    public static IReadOnlyList<WarcraftRuntimeFileProfile> RuntimeFiles { get; } =
        Array.AsReadOnly<WarcraftRuntimeFileProfile>(
        [
            new("War3.exe", 514_536, "EA8F5192EFEDE23F84BC60140C2D4A0085EA68B86F430C1D60C354A555922DEF", WarcraftRuntimeFileRole.Core),
            new("Game.dll", 13_187_048, "E04D1716603C075EB0C8E1E21CF1093A664ADC5249EFAB396BFA08D7B09D0C3A", WarcraftRuntimeFileRole.Core),
            new("Storm.dll", 334_312, "F8F519CFAA6275A5172A014F0ABED2212284390A33F1194677155A7D408E63EB", WarcraftRuntimeFileRole.Core),
            new("Mss32.dll", 347_648, "1F9A83F42DE0E7899A7F6772E5CBAD6ED10C16CC5F15246C8D80B9F4FE25FC4A", WarcraftRuntimeFileRole.Core),
            new("ijl15.dll", 372_736, "334AA12F7DEE453D1C6CB1B661A3BB3494D3E4CC9C2FF3F9002064C78404E43A", WarcraftRuntimeFileRole.Core),
            new("War3Patch.mpq", 55_646_795, "873825F51EA7213E6A62A40F52967036D6F980411D1F7D76172FEBE12723B53F", WarcraftRuntimeFileRole.PlatformMpq),
            new("zhCN.mpq", 662_419, "14B6A824B02889A68A9FEDE4E6DDFAA0E9047881EC1E7CE3CA4F908536813FD3", WarcraftRuntimeFileRole.PlatformMpq),
        ]);

    /// <summary>
    /// Lines are joined with '\n', for example "Core|War3.exe|514536|EA8F…"; the invariant culture
    /// keeps group separators out of the lengths.
    /// </summary>
    public static string RuntimeAssetProfileHash { get; } = ComputeSha256(
        string.Join('\n', new[] { $"schema|{RuntimeSchema}", $"build|{SupportedBuild}" }
            .Concat(RuntimeFiles.Select(file => $"{file.Role}|{file.FileName}|{file.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)}|{file.Sha256}"))));

    /// <summary>
    /// Convert.ToHexString gives uppercase hex, 64 characters for SHA-256.
    /// </summary>
    private static string ComputeSha256(string value) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
}
