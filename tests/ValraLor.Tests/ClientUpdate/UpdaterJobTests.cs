using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValraLor.ClientUpdate;
using ValraLor.ServerCommon;
using Xunit;

namespace ValraLor.Tests.ClientUpdate;

// The marker beside the test assembly makes Main run here as the updater's temporary copy, so both jobs
// run in this process against a scratch install folder and a loopback server.
public sealed class UpdaterJobTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("valralor-update-").FullName;
    private readonly string install;
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly Dictionary<string, byte[]> served = new();

    public UpdaterJobTests()
    {
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, UpdaterStaging.TemporaryMarker), "");
        install = Directory.CreateDirectory(Path.Combine(root, "install")).FullName;
        File.WriteAllText(Path.Combine(install, "ValraLor.Client.exe"), "client 1.0.0");
        File.WriteAllText(Path.Combine(install, "data.db"), "local data");
        listener.Start();
        _ = ServeAsync();
    }

    private string BaseUrl => $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/update/";
    private string Manifest => "/update/" + ClientUpdatePackage.ManifestName("1.0.1");
    private string JournalPath => Path.Combine(install, ".update", "transaction.json");
    private string Read(string path) => File.ReadAllText(Path.Combine(install, path));

    [Fact]
    public async Task StageInstallsTheServedReleaseAndKeepsLocalData()
    {
        var package = await PublishAsync();
        var (code, report) = await RunAsync("--stage", install + "/", "1.0.1", BaseUrl);
        Assert.True(code == 0, report);
        Assert.Equal("client 1.0.1", Read("ValraLor.Client.exe"));
        Assert.Equal("updater 1.0.1", Read("ValraLor.ClientUpdate.exe"));
        Assert.Equal("core 1.0.1", Read("lib/core.dll"));
        Assert.Equal("local data", Read("data.db"));
        package.VerifyBuildIdentity(install);
        Assert.False(File.Exists(JournalPath));
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(install, ".update", "rollback")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(install, ".update", "download")));
    }

    [Theory]
    [InlineData("hash", "原因：更新包 SHA256 或长度校验不一致")]
    [InlineData("size", "原因：下载包长度与发布信息不一致")]
    [InlineData("manifest", "原因：更新发布信息格式无效")]
    [InlineData("missing", "原因：更新服务器返回错误（HTTP 404）\r\n更新文件暂不可用")]
    public async Task StageRefusesABadReleaseWithTheSupportReport(string fault, string expected)
    {
        var package = await PublishAsync();
        if (fault == "hash") package.Sha256 = new string('0', 64);
        if (fault == "size") package.PackageBytes++;
        served[Manifest] = JsonSerializer.SerializeToUtf8Bytes(package);
        if (fault == "manifest") served[Manifest] = "{\"Version\":"u8.ToArray();
        if (fault == "missing") served.Remove(Manifest);
        var (code, report) = await RunAsync("--stage", install, "1.0.1", BaseUrl);
        Assert.Equal(1, code);
        Assert.Contains("目标版本：1.0.1\r\n失败阶段：", report);
        Assert.Contains(expected, report);
        Assert.Equal("client 1.0.0", Read("ValraLor.Client.exe"));
        Assert.False(File.Exists(JournalPath));
    }

    [Fact]
    public async Task RecoverStageRollsBackAnUnfinishedInstall()
    {
        string backup = Interrupt();
        var (code, report) = await RunAsync("--recover-stage", install);
        Assert.True(code == 0, report);
        Assert.Equal("client 1.0.0", Read("ValraLor.Client.exe"));
        Assert.False(File.Exists(Path.Combine(install, "added.dll")));
        Assert.False(File.Exists(JournalPath));
        Assert.False(Directory.Exists(backup));
    }

    [Fact]
    public async Task RecoverStageKeepsJournalAndBackupsWhenABackupIsDamaged()
    {
        string backup = Interrupt();
        File.WriteAllText(Path.Combine(backup, "ValraLor.Client.exe"), "damaged");
        var (code, report) = await RunAsync("--recover-stage", install);
        Assert.Equal(1, code);
        Assert.Contains("部分文件尚未恢复", report);
        Assert.True(File.Exists(JournalPath));
        Assert.False(File.Exists(Path.Combine(install, "added.dll")));
        Assert.Equal("client 1.0.1", Read("ValraLor.Client.exe"));
    }

    public void Dispose()
    {
        listener.Stop();
        Directory.Delete(root, true);
    }

    // What an install stopped after its journal leaves: the client replaced (original in the backup
    // folder) and a new file added.
    private string Interrupt()
    {
        var id = Guid.NewGuid().ToString("N");
        string backup = Directory.CreateDirectory(Path.Combine(install, ".update", "rollback", id)).FullName;
        File.Move(Path.Combine(install, "ValraLor.Client.exe"), Path.Combine(backup, "ValraLor.Client.exe"));
        File.WriteAllText(Path.Combine(install, "ValraLor.Client.exe"), "client 1.0.1");
        File.WriteAllText(Path.Combine(install, "added.dll"), "added");
        var journal = new UpdateTransaction.Journal { Id = id, Version = "1.0.1", Files = [
            new() { Path = "added.dll", NewHash = Hash("added"), Size = 5 },
            new() { Path = "ValraLor.Client.exe", NewHash = Hash("client 1.0.1"), OriginalHash = Hash("client 1.0.0"), Size = 12 }] };
        File.WriteAllText(JournalPath, JsonSerializer.Serialize(journal));
        return backup;
    }

    private async Task<ClientUpdatePackage> PublishAsync()
    {
        string release = Directory.CreateDirectory(Path.Combine(root, "release", "lib")).Parent!.FullName;
        File.WriteAllText(Path.Combine(release, "ValraLor.Client.exe"), "client 1.0.1");
        File.WriteAllText(Path.Combine(release, "ValraLor.ClientUpdate.exe"), "updater 1.0.1");
        File.WriteAllText(Path.Combine(release, "lib", "core.dll"), "core 1.0.1");
        File.WriteAllText(Path.Combine(release, "client-build.json"), $"{{\"version\":\"1.0.1\",\"clientSha256\":\"{Hash("client 1.0.1")}\"}}");
        string zip = Path.Combine(root, "release.zip");
        ZipFile.CreateFromDirectory(release, zip);
        var package = await ClientUpdatePackage.CreateAsync(zip, "1.0.1");
        served["/update/" + ClientUpdatePackage.PackageName("1.0.1")] = File.ReadAllBytes(zip);
        served[Manifest] = JsonSerializer.SerializeToUtf8Bytes(package);
        return package;
    }

    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private static async Task<(int Code, string Report)> RunAsync(params string[] args)
    {
        var error = new StringWriter();
        var previous = Console.Error;
        Console.SetError(error);
        try { return (await Program.Main(args), error.ToString()); }
        finally { Console.SetError(previous); }
    }

    // One request per connection: the path's bytes, or 404.
    private async Task ServeAsync()
    {
        try
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                using var stream = client.GetStream();
                using var reader = new StreamReader(stream, leaveOpen: true);
                string path = (await reader.ReadLineAsync())?.Split(' ')[1] ?? "";
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                bool found = served.TryGetValue(path, out var body);
                body ??= [];
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                await stream.WriteAsync(body);
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
    }
}
