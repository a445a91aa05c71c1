using System.Diagnostics;
using Xunit;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using ValraLor.MainServer;
using ValraLor.ServerCommon;
using ValraLor.ServerConnect;

namespace ValraLor.Tests.ServerConnect;

/// <summary>
/// Runs the connect node as its own process, the way the client starts it, against the main-hub
/// stand-in hosted in this process.
/// </summary>
public sealed class ServerConnectNodeTests : IAsyncLifetime
{
    private WebApplication _hub = null!;
    private string _hubUrl = null!;
    private readonly List<Process> _processes = new();

    public async Task InitializeAsync()
    {
        _hub = MainServerStandIn.Build(["--urls", "http://127.0.0.1:0"]);
        await _hub.StartAsync();
        _hubUrl = _hub.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/";
    }

    public async Task DisposeAsync()
    {
        foreach (var process in _processes)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            process.Dispose();
        }
        await _hub.DisposeAsync();
    }

    [Fact]
    public async Task SharedNodeStartsListensRegistersAndTakesHubCommands()
    {
        var port = FreePort();
        var (_, output) = StartNode(null, "--MainServerBaseUrl", _hubUrl, "--ConnectNode:Port", port.ToString(), "--ConnectNode:NodeId", "test-shared");

        var registration = await WaitForRegistrationAsync("test-shared");
        Assert.Equal(ConnectServerNodeKind.Shared, registration.kind);
        Assert.Equal(port, registration.candidates.Single().port);
        await WaitUntilAsync(() => output.ToString().Contains("connect service started"), "started log");
        using (var tcp = new TcpClient())
            await tcp.ConnectAsync(IPAddress.Loopback, port);

        // A Destroy for a session the node does not hold counts as handled; an abort does not.
        using var http = new HttpClient();
        Assert.True(await SendCommandAsync(http, "test-shared", GameSessionControlKind.Destroy));
        Assert.False(await SendCommandAsync(http, "test-shared", GameSessionControlKind.AbortSession));
    }

    [Fact]
    public async Task SidecarStopsWhenItsParentExits()
    {
        var parent = Process.Start(new ProcessStartInfo("sleep", "60"))!;
        _processes.Add(parent);
        var (sidecar, _) = StartNode("owner-login-token",
            "--MainServerBaseUrl", _hubUrl,
            "--ConnectNode:Kind", "PlayerSidecar",
            "--ConnectNode:OwnerUid", "42",
            "--ConnectNode:ParentProcessId", parent.Id.ToString(),
            "--ConnectNode:ParentStartFileTime", parent.StartTime.ToFileTimeUtc().ToString(),
            "--ConnectNode:NodeId", "sidecar-42-test");

        var registration = await WaitForRegistrationAsync("sidecar-42-test");
        Assert.Equal(ConnectServerNodeKind.PlayerSidecar, registration.kind);
        Assert.Equal("owner-login-token", registration.ownerToken);
        await Task.Delay(2500);
        Assert.False(sidecar.HasExited);

        parent.Kill();
        await WaitUntilAsync(() => sidecar.HasExited, "sidecar exit");
    }

    [Fact]
    public async Task MissingHubFailsTheStart()
    {
        var (node, output) = StartNode(null, "--MainServerBaseUrl", $"http://127.0.0.1:{FreePort()}/", "--ConnectNode:Port", FreePort().ToString());

        await WaitUntilAsync(() => node.HasExited, "node exit");
        Assert.NotEqual(0, node.ExitCode);
        Assert.DoesNotContain("connect service started", output.ToString());
    }

    private (Process Process, StringBuilder Output) StartNode(string? loginToken, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.ArgumentList.Add(NodeAssemblyPath());
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        if (loginToken != null)
            info.Environment["SELVARIO_PLAYER_LOGIN_TOKEN"] = loginToken;
        var output = new StringBuilder();
        var process = new Process { StartInfo = info };
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
        return (process, output);
    }

    /// <summary>
    /// The node runs from its own build output, which carries its own dependencies; the copy
    /// beside the tests resolves against the test host's.
    /// </summary>
    private static string NodeAssemblyPath()
    {
        var testOutput = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var configuration = testOutput.Parent!.Name;
        var root = testOutput;
        while (!File.Exists(Path.Combine(root.FullName, "ValraLor.slnx")))
            root = root.Parent!;
        return Path.Combine(root.FullName, "001_ValraLorServerConnect", "bin", configuration, testOutput.Name,
            Path.GetFileName(typeof(GameHostControlClient).Assembly.Location));
    }

    private async Task<ConnectServerNodeRegistrationDto> WaitForRegistrationAsync(string nodeId)
    {
        var registrations = _hub.Services.GetRequiredService<ConnectNodeDirectory>().Registrations;
        await WaitUntilAsync(() => registrations.ContainsKey(nodeId), "registration");
        return registrations[nodeId];
    }

    private async Task<bool> SendCommandAsync(HttpClient http, string nodeId, GameSessionControlKind kind)
    {
        var command = new GameSessionControlCommandDto(
            Guid.NewGuid(), new GameSessionRef(Guid.NewGuid(), 7, 1700000000), kind, null, GameEndReason.Unknown, DateTimeOffset.UtcNow);
        var response = await http.PostAsJsonAsync($"{_hubUrl}nodes/{nodeId}/commands", command);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<Dictionary<string, bool>>();
        return body!["applied"];
    }

    private static async Task WaitUntilAsync(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"timed out waiting for {what}");
            await Task.Delay(100);
        }
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
