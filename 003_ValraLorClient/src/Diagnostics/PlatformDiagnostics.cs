using System.Diagnostics;
using System.IO.Compression;
using ValraLor.ServerCommon;

namespace ValraLor.Client.Diagnostics;

/// <summary>
/// Exports and clears the local diagnostic logs written by the client and its ServerConnect
/// helper. Log names follow LocalDiagnosticFiles: component-pid-start.log, plus a rotated .old.
/// </summary>
internal static class PlatformDiagnostics
{
    public static string DirectoryPath => LocalDiagnosticFiles.DirectoryPath;

    public static DiagnosticsExportResult Export(string outputPath) => Export(DirectoryPath, outputPath);

    public static DiagnosticsClearResult Clear() => Clear(DirectoryPath);

    /// <summary>
    /// Files are read with full sharing, so logs that running processes still write are included.
    /// A file that cannot be read is counted and skipped; with nothing exported no zip is left.
    /// </summary>
    internal static DiagnosticsExportResult Export(string directory, string outputPath)
    {
        var files = Directory.Exists(directory) ? Directory.GetFiles(directory) : [];
        if (files.Length == 0)
            return new DiagnosticsExportResult(0, 0);

        int exported = 0, unreadable = 0;
        using (var zip = ZipFile.Open(outputPath, ZipArchiveMode.Create))
        {
            foreach (var file in files)
            {
                try
                {
                    using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var target = zip.CreateEntry(Path.GetFileName(file), CompressionLevel.Optimal).Open();
                    source.CopyTo(target);
                    exported++;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    unreadable++;
                }
            }
        }

        if (exported == 0)
            File.Delete(outputPath);
        return new DiagnosticsExportResult(exported, unreadable);
    }

    /// <summary>
    /// Deletes the logs of processes that have ended. A log whose process still runs, or whose
    /// state cannot be told (unknown name, unreadable process), is retained.
    /// </summary>
    internal static DiagnosticsClearResult Clear(string directory)
    {
        if (!Directory.Exists(directory))
            return new DiagnosticsClearResult(0, 0, []);

        int cleared = 0, retained = 0;
        List<string> remaining = [];
        foreach (var file in Directory.GetFiles(directory))
        {
            if (!HasEnded(Path.GetFileName(file)))
            {
                retained++;
                continue;
            }

            try
            {
                File.Delete(file);
                cleared++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                remaining.Add(Path.GetFileName(file));
            }
        }

        return new DiagnosticsClearResult(cleared, retained, remaining.ToArray());
    }

    private static bool HasEnded(string fileName)
    {
        var name = fileName.EndsWith(".old", StringComparison.OrdinalIgnoreCase) ? fileName[..^4] : fileName;
        if (!name.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
            return false;
        var parts = name[..^4].Split('-');
        if (parts.Length < 3
            || !int.TryParse(parts[^2], out var pid)
            || !long.TryParse(parts[^1], out var processStart))
            return false;

        try
        {
            using var process = Process.GetProcessById(pid);
            // A reused pid belongs to another process, so the log's owner has ended.
            return process.StartTime.ToFileTimeUtc() != processStart;
        }
        catch (ArgumentException)
        {
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return false;
        }
    }
}

internal sealed record DiagnosticsExportResult(int ExportedCount, int UnreadableCount);

internal sealed record DiagnosticsClearResult(int ClearedCount, int RetainedCount, string[] RemainingFiles);
