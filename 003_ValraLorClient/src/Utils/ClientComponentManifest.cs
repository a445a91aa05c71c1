namespace ValraLor.Client.Utils;

/// <summary>One published client component, as the hub's ClientComponents call returns it.</summary>
public sealed class ClientComponentInfo
{
    public string FileName { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
}

/// <summary>
/// The components the client may replace from a release, and how a release names its object in
/// storage: the lower-case SHA-256 of the file with the .dll extension.
/// </summary>
internal static class ClientComponentManifest
{
    private static readonly string[] SupportedFiles = ["8hWar3Plugin.dll"];

    public static bool IsSupported(string? fileName) => SupportedFiles.Contains(fileName, StringComparer.Ordinal);

    public static bool IsValidHash(string? sha256) => sha256 is { Length: 64 } && sha256.All(Uri.IsHexDigit);

    public static string ObjectName(string sha256) => sha256.ToLowerInvariant() + ".dll";
}
