using System.Diagnostics;
using System.IO.Compression;
using ValraLor.Client.Diagnostics;
using ValraLor.ServerCommon;
using Xunit;

namespace ValraLor.Tests.Client;

public sealed class PlatformDiagnosticsTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("8h-diag-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public void ExportZipsLogsThatAreStillOpenForWriting()
    {
        File.WriteAllText(Path.Combine(directory, "ValraLor.ServerConnect-1-2.log"), "ended");
        using var open = new FileStream(Path.Combine(directory, LocalDiagnosticFiles.FileName("ValraLor.Client")),
            FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        open.Write("running"u8);
        open.Flush();
        var zipPath = Path.Combine(directory, "..", Path.GetFileName(directory) + ".zip");

        var result = PlatformDiagnostics.Export(directory, zipPath);

        using (var zip = ZipFile.OpenRead(zipPath))
            Assert.Equal(2, zip.Entries.Count);
        File.Delete(zipPath);
        Assert.Equal(new DiagnosticsExportResult(2, 0), result);
    }

    [Fact]
    public void ExportOfAnEmptyFolderLeavesNoZip()
    {
        var zipPath = Path.Combine(directory, "out.zip");
        Assert.Equal(new DiagnosticsExportResult(0, 0), PlatformDiagnostics.Export(Path.Combine(directory, "none"), zipPath));
        Assert.False(File.Exists(zipPath));
    }

    [Fact]
    public void ClearKeepsLogsOfRunningOrUnknownProcesses()
    {
        var ownLog = LocalDiagnosticFiles.FileName("ValraLor.Client");
        var ownStart = Process.GetCurrentProcess().StartTime.ToFileTimeUtc();
        string[] kept = [ownLog, ownLog + ".old", "notes.txt"];
        string[] ended = [$"ValraLor.Client-{int.MaxValue}-1.log", $"ValraLor.Client-{Environment.ProcessId}-{ownStart + 1}.log.old"];
        foreach (var name in kept.Concat(ended))
            File.WriteAllText(Path.Combine(directory, name), "x");

        var result = PlatformDiagnostics.Clear(directory);

        Assert.Equal((2, 3, 0), (result.ClearedCount, result.RetainedCount, result.RemainingFiles.Length));
        Assert.Equal(kept.Order(), Directory.GetFiles(directory).Select(Path.GetFileName).Order());
    }
}
