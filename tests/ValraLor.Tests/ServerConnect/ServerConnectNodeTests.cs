using System.Diagnostics;
using Xunit;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using ValraLor.MainServer;
using ValraLor.ServerCommon;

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
        var (node, output) = StartNode(null, "--MainServerBaseUrl", $"http://127.0.0.1:{JobsNode.FreePort()}/", "--ConnectNode:Port", JobsNode.FreePort().ToString());

        await WaitUntilAsync(() => node.HasExited, "node exit");
        Assert.NotEqual(0, node.ExitCode);
        Assert.DoesNotContain("connect service started", output.ToString());
    }

    private (Process Process, StringBuilder Output) StartNode(string? loginToken, params string[] args)
    {
        var output = new StringBuilder();
        var process = JobsNode.StartProgram(output, loginToken, args);
        _processes.Add(process);
        return (process, output);
    }

    private async Task<ConnectServerNodeRegistrationDto> WaitForRegistrationAsync(string nodeId)
    {
        var registrations = _hub.Services.GetRequiredService<ConnectNodeDirectory>().Registrations;
        await WaitUntilAsync(() => registrations.ContainsKey(nodeId), "registration");
        return registrations[nodeId];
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
}
