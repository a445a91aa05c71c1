/*
 * Launches and tracks one helper process for the signed-in user, passing it the main server URL,
 * the user id, a fresh node id and the login token, and kills it when the login changes or the
 * host process exits. All state is static and guarded by one lock: the live Process, the uid and
 * token it was started for, its node id, and a pending stop intent that labels the next deliberate
 * exit. EnsureStarted reuses a matching live process, kills a mismatched one, locates the
 * executable, builds the start info and hooks an Exited handler. That handler clears the shared
 * state only while its process is still the current one.
 */
using System.Diagnostics;
using ValraLor.Client.Diagnostics;
using ValraLor.Networking;
using ValraLor.ServerCommon;

namespace ValraLor.Client.Utils
{
    internal static class LocalServerConnectSidecar
    {
        /// <summary>
        /// Every static field is read and written under this lock, including from the Exited
        /// handler, which runs on a thread-pool thread rather than the caller's.
        /// </summary>
        private static readonly object Sync = new();
        private static Process? _process;
        /// <summary>
        /// The uid and token the live process was launched with; EnsureStarted compares both to
        /// decide between reuse and replacement.
        /// </summary>
        private static int _startedForUid;
        private static string? _startedForToken;
        /// <summary>
        /// Generated per launch and assigned together with _process, so it is non-null whenever a
        /// process is tracked.
        /// </summary>
        private static string? _nodeId;
        /// <summary>
        /// Set just before a deliberate kill so the Exited handler of that exact process can report
        /// why it ended; "none" means no deliberate stop is pending.
        /// </summary>
        private static Process? _stopIntentProcess;
        private static string _stopIntent = "none";

        /// <summary>
        /// Returns true when a live sidecar already matches uid and token or one was just launched.
        /// Returns false on blank URL or token, uid &lt;= 0, failed replacement, missing executable
        /// or start failure; the input check happens before the lock is taken.
        /// </summary>
        public static bool EnsureStarted(string mainServerBaseUrl, int uid, string loginToken)
        {
            if (uid <= 0 || string.IsNullOrWhiteSpace(mainServerBaseUrl) || string.IsNullOrWhiteSpace(loginToken))
            {
                ClientDebugLog.WriteError(
                    "client-local-sidecar-start-invalid",
                    null,
                    "uid-or-main-server-missing");
                return false;
            }

            lock (Sync)
            {
                // A process that has exited but whose state was never cleared by its Exited
                // handler is discarded here, so a new one gets launched.
                if (_process is { HasExited: true })
                {
                    ClientDebugLog.RecordSidecarEvidence(
                        _startedForUid,
                        _process.Id,
                        "exit_observed_on_start",
                        SafeExitCode(_process));
                    _process.Dispose();
                    _process = null;
                    _startedForUid = 0;
                    _startedForToken = null;
                    _nodeId = null;
                }

                if (_process is { HasExited: false })
                {
                    // Reuse needs both values equal; the same uid with a refreshed token still
                    // forces a restart.
                    if (_startedForUid == uid && _startedForToken == loginToken)
                        return true;

                    try
                    {
                        // The intent is tagged before Kill because the Exited handler can run as
                        // soon as the process dies and must then see "login_changed" instead of
                        // treating the exit as unexpected.
                        _stopIntentProcess = _process;
                        _stopIntent = "login_changed";
                        ClientDebugLog.RecordSidecarEvidence(
                            _startedForUid,
                            _process.Id,
                            "replace_requested");
                        _process.Kill(entireProcessTree: true);
                        // The wait result is ignored; replacement continues after at most 2
                        // seconds either way.
                        _process.WaitForExit(2000);
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Only if the old process is still alive and still tagged is the tag
                            // removed, so a later exit of that survivor is reported as unexpected;
                            // it stays tracked as current.
                            if (_process is { HasExited: false }
                                && ReferenceEquals(_stopIntentProcess, _process))
                            {
                                _stopIntentProcess = null;
                                _stopIntent = "none";
                                ClientDebugLog.RecordSidecarEvidence(
                                    _startedForUid,
                                    _process.Id,
                                    "replace_failed_alive");
                            }
                        }
                        catch { }
                        ClientDebugLog.WriteError(
                            "client-local-sidecar-replace-failed",
                            ex,
                            "login-changed");
                        return false;
                    }
                    // Once _process is null, the old process's Exited handler, waiting on the lock
                    // held here, finds wasCurrent false and reports "exited_login_changed".
                    _process.Dispose();
                    _process = null;
                    _startedForUid = 0;
                    _startedForToken = null;
                    _nodeId = null;
                }

                var executable = FindSidecarExecutable();
                if (executable == null)
                {
                    ClientDebugLog.WriteError(
                        "client-local-sidecar-executable-not-found",
                        null,
                        "local-runtime-missing");
                    return false;
                }

                try
                {
                    // For uid 42 this gives "sidecar-42-" plus 32 hex digits; the GUID makes each
                    // launch distinct, so IsCurrentNode rejects ids from earlier sidecars of the
                    // same user.
                    var nodeId = $"sidecar-{uid}-{Guid.NewGuid():N}";
                    var info = BuildStartInfo(
                        executable.Value,
                        mainServerBaseUrl,
                        uid,
                        loginToken,
                        nodeId);
                    var startedProcess = Process.Start(info);
                    if (startedProcess == null)
                    {
                        ClientDebugLog.WriteError("client-local-sidecar-start-failed", null, "no-process");
                        return false;
                    }

                    // Shared state changes only after Process.Start returned a real process.
                    _process = startedProcess;
                    _startedForUid = uid;
                    _startedForToken = loginToken;
                    _nodeId = nodeId;
                    var sidecarPid = startedProcess.Id;
                    ClientDebugLog.RecordSidecarEvidence(uid, sidecarPid, "started");
                    // The handler captures startedProcess, uid and sidecarPid, so it reports on
                    // its own process even after _process points to a successor.
                    startedProcess.Exited += (_, _) =>
                    {
                        var exitCode = SafeExitCode(startedProcess);
                        string intent;
                        bool wasCurrent;
                        lock (Sync)
                        {
                            // A tag is consumed only when it belongs to this process; one left for
                            // another process stays untouched.
                            intent = ReferenceEquals(_stopIntentProcess, startedProcess)
                                ? _stopIntent
                                : "none";
                            if (ReferenceEquals(_stopIntentProcess, startedProcess))
                            {
                                _stopIntentProcess = null;
                                _stopIntent = "none";
                            }
                            // Only the current process may clear shared state; a replaced process
                            // exiting late must not wipe its successor's fields.
                            wasCurrent = ReferenceEquals(_process, startedProcess);
                            if (wasCurrent)
                            {
                                _process = null;
                                _startedForUid = 0;
                                _startedForToken = null;
                                _nodeId = null;
                            }
                        }
                        ClientDebugLog.RecordSidecarEvidence(
                            uid,
                            sidecarPid,
                            intent != "none"
                                ? $"exited_{intent}"
                                : wasCurrent ? "exited_current" : "exited_replaced",
                            exitCode);
                        startedProcess.Dispose();
                        // An error is logged only when the current sidecar ended with no recorded
                        // intent while app shutdown is not allowed.
                        if (wasCurrent
                            && intent == "none"
                            && !DataManage.AllowAppShutdown)
                        {
                            ClientDebugLog.WriteError(
                                "client-local-sidecar-exited",
                                null,
                                $"uid={uid};sidecarPid={sidecarPid};exitCode={exitCode};wasCurrent={true}");
                        }
                    };
                    // Set after the handler is attached; the handler blocks on Sync until
                    // EnsureStarted releases it.
                    startedProcess.EnableRaisingEvents = true;
                    // Removing before adding keeps a single ProcessExit subscription across
                    // repeated launches.
                    AppDomain.CurrentDomain.ProcessExit -= StopOnProcessExit;
                    AppDomain.CurrentDomain.ProcessExit += StopOnProcessExit;
                    return true;
                }
                catch (Exception ex)
                {
                    // Any exception during launch or setup resets the tracked state and reports
                    // failure.
                    ClientDebugLog.WriteError("client-local-sidecar-start-failed", ex, null);
                    _process = null;
                    _startedForUid = 0;
                    _startedForToken = null;
                    _nodeId = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// For the dll fallback, FileName is "dotnet" and the dll path becomes the first argument;
        /// the working directory is the dll's folder, else the executable's folder, else the app
        /// base directory.
        /// </summary>
        private static ProcessStartInfo BuildStartInfo(
            (string FileName, string? PayloadDll) executable,
            string mainServerBaseUrl,
            int uid,
            string loginToken,
            string nodeId)
        {
            var info = new ProcessStartInfo(executable.FileName)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(executable.PayloadDll ?? executable.FileName)
                    ?? AppContext.BaseDirectory
            };

            if (executable.PayloadDll != null)
                info.ArgumentList.Add(executable.PayloadDll);
            info.ArgumentList.Add("--MainServerBaseUrl");
            info.ArgumentList.Add(mainServerBaseUrl);
            info.ArgumentList.Add("--ConnectNode:Kind");
            info.ArgumentList.Add("PlayerSidecar");
            info.ArgumentList.Add("--ConnectNode:OwnerUid");
            info.ArgumentList.Add(uid.ToString());
            info.ArgumentList.Add("--ConnectNode:ParentProcessId");
            info.ArgumentList.Add(Environment.ProcessId.ToString());
            info.ArgumentList.Add("--ConnectNode:ParentStartFileTime");
            info.ArgumentList.Add(LocalDiagnosticFiles.ProcessStart.ToString());
            info.ArgumentList.Add("--ConnectNode:NodeId");
            info.ArgumentList.Add(nodeId);
            // The login token reaches the child through its environment, not through ArgumentList.
            info.Environment["SELVARIO_PLAYER_LOGIN_TOKEN"] = loginToken;
            PlatformDnsRecovery.Current.InheritTo(info, new Uri(mainServerBaseUrl));
            return info;
        }

        /// <summary>
        /// True only while a live sidecar exists and its id equals nodeId; null never matches a
        /// live process because _nodeId is then non-null.
        /// </summary>
        internal static bool IsCurrentNode(string? nodeId)
        {
            lock (Sync)
            {
                return _process is { HasExited: false }
                    && _nodeId == nodeId;
            }
        }

        /// <summary>
        /// Installed locations beside the app are checked first, then up to 8 ancestor folders for
        /// a ValraLor.ServerConnect project with Debug, Release or publish executables, then a
        /// Debug dll run through dotnet. The first existing file wins; null if none exists.
        /// </summary>
        private static (string FileName, string? PayloadDll)? FindSidecarExecutable()
        {
            foreach (var executable in new[]
            {
                Path.Combine(AppContext.BaseDirectory, "ServerConnect", "ValraLor.ServerConnect.exe"),
                Path.Combine(AppContext.BaseDirectory, "ValraLor.ServerConnect.exe")
            })
            {
                if (File.Exists(executable))
                    return (executable, null);
            }

            var probe = new DirectoryInfo(AppContext.BaseDirectory);
            // Stops after 8 levels or earlier when Parent becomes null at the filesystem root.
            for (var i = 0; probe != null && i < 8; i++, probe = probe.Parent)
            {
                var projectDir = Path.Combine(probe.FullName, "ValraLor.ServerConnect");
                foreach (var executable in new[]
                {
                    Path.Combine(projectDir, "bin", "Debug", "net10.0", "ValraLor.ServerConnect.exe"),
                    Path.Combine(projectDir, "bin", "Release", "net10.0", "ValraLor.ServerConnect.exe"),
                    Path.Combine(projectDir, "bin", "Release", "net10.0", "win-x86", "publish", "ValraLor.ServerConnect.exe")
                })
                {
                    if (File.Exists(executable))
                        return (executable, null);
                }

                var dll = Path.Combine(projectDir, "bin", "Debug", "net10.0", "ValraLor.ServerConnect.dll");
                if (File.Exists(dll))
                    return ("dotnet", dll);
            }

            return null;
        }

        /// <summary>
        /// Subscribed to AppDomain.ProcessExit by EnsureStarted after each successful launch.
        /// </summary>
        private static void StopOnProcessExit(object? sender, EventArgs args)
        {
            StopForPlatformExit();
        }

        /// <summary>
        /// Tags "platform_exit" before killing the process tree so the Exited handler logs a
        /// deliberate stop. It does nothing when no live process exists and leaves _process for the
        /// Exited handler to clear. A timeout or exception is only logged.
        /// </summary>
        internal static void StopForPlatformExit()
        {
            lock (Sync)
            {
                try
                {
                    if (_process is { HasExited: false } process)
                    {
                        var sidecarPid = process.Id;
                        _stopIntentProcess = process;
                        _stopIntent = "platform_exit";
                        ClientDebugLog.RecordSidecarEvidence(
                            _startedForUid,
                            sidecarPid,
                            "platform_exit_requested");
                        process.Kill(entireProcessTree: true);
                        if (!process.WaitForExit(2000))
                            ClientDebugLog.WriteError(
                                "client-local-sidecar-stop-timeout",
                                null,
                                $"sidecarPid={sidecarPid}");
                    }
                }
                catch (Exception ex)
                {
                    ClientDebugLog.WriteError("client-local-sidecar-stop-failed", ex, "platform-exit");
                }
            }
        }

        /// <summary>
        /// ExitCode throws for a process that has not exited or whose handle is gone; -1 covers
        /// those cases and a null process.
        /// </summary>
        private static int SafeExitCode(Process? process)
        {
            try { return process?.ExitCode ?? -1; }
            catch { return -1; }
        }
    }
}
