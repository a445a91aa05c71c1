using System.Diagnostics;
using System.IO.Pipes;
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Models;

namespace ValraLor.Client.Utils;

/// <summary>
/// 平台实例管理：普通启动只保留一个主实例，再次启动时通知主实例恢复窗口后退出；
/// 多账号登录与切换账号以独立登录方式另起进程。
/// </summary>
internal static class PlatformInstance
{
    private const string PrimaryMutexName = "8hvalralorclient-primary";
    private const string ActivationPipeName = "8hvalralorclient-activate";
    private const string IndependentLoginArgument = "--independent-login";
    private const string SourceUidArgument = "--source-uid";
    private const string ReplacePidArgument = "--replace-pid";
    private const byte ActivationRequest = 1;

    private static Mutex? primaryMutex;
    private static CancellationTokenSource? listenerCancellation;

    /// <summary>
    /// Invoked on a pipe thread whenever another start asks this primary instance to show itself.
    /// </summary>
    public static Action? Activate;

    /// <summary>
    /// True for a start opened by multi-account login or account switching; such a start neither
    /// fills in nor auto-logs the remembered account.
    /// </summary>
    public static bool IndependentLogin { get; private set; }

    /// <summary>Uid of the instance that opened this one; 0 for a start by the user.</summary>
    public static int SourceUid { get; private set; }

    /// <summary>
    /// Returns false when another primary instance is running and has been asked to activate, so
    /// this start must end. Throws when the running instance cannot be reached or the replaced
    /// instance does not exit.
    /// </summary>
    public static bool Enter(string[] args)
    {
        var replacePid = 0;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == IndependentLoginArgument)
                IndependentLogin = true;
            else if (args[i] == SourceUidArgument && i + 1 < args.Length && int.TryParse(args[i + 1], out var uid))
                SourceUid = uid;
            else if (args[i] == ReplacePidArgument && i + 1 < args.Length && int.TryParse(args[i + 1], out var pid))
                replacePid = pid;
        }

        if (replacePid > 0)
            WaitForReplacedInstance(replacePid);
        // An additional account runs beside the primary instance and never takes its role.
        else if (IndependentLogin)
            return true;

        primaryMutex = new Mutex(false, PrimaryMutexName);
        bool owned;
        try
        {
            owned = primaryMutex.WaitOne(replacePid > 0 ? TimeSpan.FromSeconds(5) : TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // The previous primary ended without releasing; ownership passes to this start.
            owned = true;
        }

        if (!owned)
        {
            primaryMutex.Dispose();
            primaryMutex = null;
            RequestActivation();
            ClientDebugLog.WritePlatformInstanceEvent("client-instance-activation-sent", $"pid={Environment.ProcessId}");
            return false;
        }

        listenerCancellation = new CancellationTokenSource();
        _ = ListenAsync(listenerCancellation.Token);
        return true;
    }

    public static void Stop()
    {
        listenerCancellation?.Cancel();
        listenerCancellation?.Dispose();
        listenerCancellation = null;
        if (primaryMutex is null)
            return;
        try
        {
            primaryMutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // Released already, or Stop runs on another thread than Enter; disposing still frees
            // the handle.
        }
        primaryMutex.Dispose();
        primaryMutex = null;
    }

    /// <summary>
    /// Opens another platform process. An additional account needs an active membership; a
    /// replacement start waits for this process to exit and then takes over the primary role.
    /// Returns true once the new process has started.
    /// </summary>
    public static async Task<bool> LaunchAsync(bool replaceCurrentAccount = false)
    {
        var user = DataManage.User;
        if (!replaceCurrentAccount && !HasActiveMembership(user))
            throw new MembershipRequiredException();

        var executable = Environment.ProcessPath
            ?? throw new InvalidOperationException("无法定位平台程序，请手动启动平台。");
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            WorkingDirectory = AppContext.BaseDirectory
        };
        info.ArgumentList.Add(IndependentLoginArgument);
        info.ArgumentList.Add(SourceUidArgument);
        info.ArgumentList.Add((user?.uid ?? 0).ToString());
        if (replaceCurrentAccount && primaryMutex is not null)
        {
            info.ArgumentList.Add(ReplacePidArgument);
            info.ArgumentList.Add(Environment.ProcessId.ToString());
        }

        using var process = await Task.Run(() => Process.Start(info));
        ClientDebugLog.WritePlatformInstanceEvent(
            replaceCurrentAccount ? "client-instance-replace-started" : "client-instance-additional-started",
            $"sourceUid={user?.uid ?? 0};pid={process?.Id ?? 0}");
        return process is not null;
    }

    private static bool HasActiveMembership(ClientUser? user) =>
        user is not null
        && user.group >= UserGroup.vip1
        && (user.groupExpired is null || user.groupExpired > DateTime.Now);

    private static void WaitForReplacedInstance(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            if (!process.WaitForExit(TimeSpan.FromSeconds(30)))
                throw new InvalidOperationException("原平台进程未能退出，请关闭后重新打开平台。");
        }
        catch (ArgumentException)
        {
            // Already gone.
        }
    }

    private static void RequestActivation()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", ActivationPipeName, PipeDirection.Out);
            client.Connect(3000);
            client.WriteByte(ActivationRequest);
            client.Flush();
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException("平台已在运行，但未能响应。请稍后再试，或在任务管理器中结束平台进程后重新打开。", exception);
        }
    }

    private static async Task ListenAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(
                    ActivationPipeName,
                    PipeDirection.In,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                var buffer = new byte[1];
                if (await server.ReadAsync(buffer, token).ConfigureAwait(false) == 1 && buffer[0] == ActivationRequest)
                    Activate?.Invoke();
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception exception)
            {
                ClientDebugLog.WriteError("client-instance-activation-listener-failed", exception);
                await Task.Delay(1000).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Multi-account login is a membership privilege.</summary>
    internal sealed class MembershipRequiredException : Exception
    {
        public MembershipRequiredException()
            : base("成为平台会员即可享受同时登录多个8H账号的特权")
        {
        }
    }
}
