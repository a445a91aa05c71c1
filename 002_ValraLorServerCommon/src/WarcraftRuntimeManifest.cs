/*
 * Describes the exact Warcraft runtime the platform expects: the supported build, plus a fixed
 * list of files with their byte lengths, SHA-256 values and roles. It folds all of this into a
 * single fingerprint hash, so two sides can compare one string instead of the whole list. Changing
 * any file entry, their order, the schema tag or the build changes the fingerprint.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ValraLor.ServerCommon;

/// <summary>
/// Core files versus platform MPQ archives. Each role name is written into the fingerprint lines.
/// </summary>
public enum WarcraftRuntimeFileRole
{
    Core,
    PlatformMpq,
}

/// <summary>
/// One expected file: its name, exact byte length, uppercase hex SHA-256 and role.
/// </summary>
public sealed record WarcraftRuntimeFileProfile(
    string FileName,
    long Length,
    string Sha256,
    WarcraftRuntimeFileRole Role);

public static class WarcraftRuntimeManifest
{
    /// <summary>
    /// A schema tag hashed into the fingerprint, so changing the line format can be told apart.
    /// </summary>
    private const string RuntimeSchema = "warcraft-platform-runtime-v2";
    public const string SupportedBuild = "1.27.0.52240";

    /// <summary>
    /// Hashes the UTF-8 bytes and returns 64 uppercase hex chars.
    /// </summary>
    private static string ComputeSha256(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    /// <summary>
    /// Must stay declared before RuntimeAssetProfileHash. Static initializers run in text order, so
    /// moving it below would leave it null when the hash is built.
    /// </summary>
    public static IReadOnlyList<WarcraftRuntimeFileProfile> RuntimeFiles { get; } =
    [
        new WarcraftRuntimeFileProfile("War3.exe", 514536L, "EA8F5192EFEDE23F84BC60140C2D4A0085EA68B86F430C1D60C354A555922DEF", WarcraftRuntimeFileRole.Core),
        new WarcraftRuntimeFileProfile("Game.dll", 13187048L, "E04D1716603C075EB0C8E1E21CF1093A664ADC5249EFAB396BFA08D7B09D0C3A", WarcraftRuntimeFileRole.Core),
        new WarcraftRuntimeFileProfile("Storm.dll", 334312L, "F8F519CFAA6275A5172A014F0ABED2212284390A33F1194677155A7D408E63EB", WarcraftRuntimeFileRole.Core),
        new WarcraftRuntimeFileProfile("Mss32.dll", 347648L, "1F9A83F42DE0E7899A7F6772E5CBAD6ED10C16CC5F15246C8D80B9F4FE25FC4A", WarcraftRuntimeFileRole.Core),
        new WarcraftRuntimeFileProfile("ijl15.dll", 372736L, "334AA12F7DEE453D1C6CB1B661A3BB3494D3E4CC9C2FF3F9002064C78404E43A", WarcraftRuntimeFileRole.Core),
        new WarcraftRuntimeFileProfile("War3Patch.mpq", 55646795L, "873825F51EA7213E6A62A40F52967036D6F980411D1F7D76172FEBE12723B53F", WarcraftRuntimeFileRole.PlatformMpq),
        new WarcraftRuntimeFileProfile("zhCN.mpq", 662419L, "14B6A824B02889A68A9FEDE4E6DDFAA0E9047881EC1E7CE3CA4F908536813FD3", WarcraftRuntimeFileRole.PlatformMpq),
    ];

    /// <summary>
    /// Joins the lines with '\n': schema first, then build, then one Role|FileName|Length|Sha256
    /// line per file in list order, with the length formatted invariantly. The joined text is
    /// hashed once at type initialization.
    /// </summary>
    public static string RuntimeAssetProfileHash { get; } = ComputeSha256(string.Join(
        '\n',
        new[]
        {
            $"schema|{RuntimeSchema}",
            $"build|{SupportedBuild}",
        }.Concat(RuntimeFiles.Select(file => $"{file.Role}|{file.FileName}|{file.Length.ToString(CultureInfo.InvariantCulture)}|{file.Sha256}"))));
}
