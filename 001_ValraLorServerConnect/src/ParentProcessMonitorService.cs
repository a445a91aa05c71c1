/*
 * Stops this process when the parent process named in ConnectNodeIdentity goes away, and keeps
 * shutdown diagnostics for the logs. Every 2 seconds it looks up the parent by PID and checks its
 * start time. When that check fails, it records why, logs, starts a watchdog that forces exit
 * after 15 seconds, and asks the host to stop. The static trigger and stage setters let other
 * shutdown code record progress. GetShutdownDiagnostics joins these into one log string together
 * with TcpPlugin's diagnostics and thread pool counters.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValraLor.ServerConnect;
internal sealed class ParentProcessMonitorService(
    IHostApplicationLifetime applicationLifetime,
    ILogger<ParentProcessMonitorService> logger) : BackgroundService
{
    private const int ForcedExitGraceMs = 15_000;
    private const int SlowShutdownDiagnosticMs = 5_000;
    /// <summary>
    /// "host_stopping" is the default cause, and it is reported when nothing else has been
    /// recorded.
    /// </summary>
    private static string _shutdownTrigger = "host_stopping";
    private static ShutdownStage _shutdownStage = new("host_stop_not_entered", "none", Environment.TickCount64);

    internal static string ShutdownTrigger => Volatile.Read(ref _shutdownTrigger);

    internal static void SetShutdownTrigger(string trigger)
    {
        // Replaces the value only while it is still the default, so the first recorded cause stays
        // and later calls do nothing.
        Interlocked.CompareExchange(ref _shutdownTrigger, trigger, "host_stopping");
    }

    internal static void SetShutdownStage(string stage, string detail = "none")
    {
        // Each stage is written as a new immutable record, so a reader never sees a name, detail
        // and tick taken from two different stages.
        Volatile.Write(ref _shutdownStage, new ShutdownStage(stage, detail, Environment.TickCount64));
    }

    internal static string GetShutdownDiagnostics()
    {
        var stage = Volatile.Read(ref _shutdownStage);
        // stageElapsedMs is the time since the latest SetShutdownStage call.
        return $"shutdownTrigger={ShutdownTrigger} parentPid={ConnectNodeIdentity.ParentProcessId} " +
               $"shutdownStage={stage.Name} stageElapsedMs={Environment.TickCount64 - stage.StartedTick} " +
               $"stageDetail={stage.Detail} {TcpPlugin.GetShutdownDiagnostics()} " +
               $"threadPoolThreads={ThreadPool.ThreadCount} threadPoolPending={ThreadPool.PendingWorkItemCount} " +
               $"buildId={typeof(ParentProcessMonitorService).Module.ModuleVersionId}";
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var parentProcessId = ConnectNodeIdentity.ParentProcessId;
        // Without a configured parent PID the service ends at once and nothing is monitored.
        if (parentProcessId <= 0)
            return;

        while (!stoppingToken.IsCancellationRequested)
        {
            if (!IsProcessAlive(parentProcessId, out var parentState))
            {
                SetShutdownTrigger(parentState);
                SetShutdownStage("host_stop_not_entered");
                logger.LogWarning("local ServerConnect sidecar stopping because parent is unavailable {ShutdownDiagnostics}",
                    GetShutdownDiagnostics());
                // The watchdog is started before StopApplication, so the process still exits if
                // graceful shutdown hangs.
                ArmForcedExitWatchdog(parentProcessId);
                applicationLifetime.StopApplication();
                return;
            }

            // Passing stoppingToken ends the wait early once the host begins stopping.
            await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
        }
    }

    private void ArmForcedExitWatchdog(int parentProcessId)
    {
        var parentUnavailableObservedUtc = DateTimeOffset.UtcNow;
        var startedTick = Environment.TickCount64;
        _ = Task.Run(async () =>
        {
            await Task.Delay(SlowShutdownDiagnosticMs);
            logger.LogWarning(
                "local ServerConnect sidecar shutdown still pending parentPid={ParentPid} parentUnavailableObservedUtc={ParentUnavailableObservedUtc:O} elapsedMs={ElapsedMs} {ShutdownDiagnostics}",
                parentProcessId, parentUnavailableObservedUtc, Environment.TickCount64 - startedTick, GetShutdownDiagnostics());
            // Waits whatever remains of the 15 s grace from the start; if the first log finished
            // at 5.2 s it waits 9.8 s, and Math.Max keeps the delay from going negative.
            await Task.Delay(TimeSpan.FromMilliseconds(
                Math.Max(0, ForcedExitGraceMs - (Environment.TickCount64 - startedTick))));
            logger.LogWarning(
                "local ServerConnect sidecar forcing process exit because graceful shutdown exceeded grace parentPid={ParentPid} graceMs={GraceMs} elapsedMs={ElapsedMs} parentUnavailableObservedUtc={ParentUnavailableObservedUtc:O} {ShutdownDiagnostics}",
                parentProcessId, ForcedExitGraceMs, Environment.TickCount64 - startedTick, parentUnavailableObservedUtc,
                GetShutdownDiagnostics());
            // Reached only if the host has not exited on its own within the grace period; the exit
            // code is 0.
            Environment.Exit(0);
        });
    }

    private static bool IsProcessAlive(int processId, out string state)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(processId);
            // Start times are compared as FILETIME ticks of 100 ns, so a gap above TicksPerSecond
            // (10,000,000) counts as a different process using the same PID; the check is skipped
            // when no start time was configured.
            if (ConnectNodeIdentity.ParentStartFileTime > 0 &&
                // Linux derives a start time from the boot time each process computes, so two
                // readings of one process differ by milliseconds; a reused PID starts far later.
                Math.Abs(process.StartTime.ToFileTimeUtc() - ConnectNodeIdentity.ParentStartFileTime) > TimeSpan.TicksPerSecond)
            {
                state = "parent_identity_changed";
                return false;
            }
            var alive = !process.HasExited;
            state = alive ? "parent_alive" : "parent_exited";
            return alive;
        }
        catch (ArgumentException)
        {
            state = "parent_not_found";
            return false;
        }
        catch (Exception exception)
        {
            // Any other probe failure is reported with its exception type and HResult and is
            // treated as the parent being gone, so the node still shuts down.
            state = $"parent_probe_failed:{exception.GetType().Name}:0x{exception.HResult:X8}";
            return false;
        }
    }

    private sealed record ShutdownStage(string Name, string Detail, long StartedTick);
}
