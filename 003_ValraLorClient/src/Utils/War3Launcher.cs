using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Models;
using ValraLor.ServerCommon;

namespace ValraLor.Client.Utils;

/// <summary>
/// Prepares and starts Warcraft III for a platform game. The native injector 8hdll1.dll creates
/// the game process suspended, loads 8hWar3Plugin.dll into it and resumes it.
/// </summary>
internal static class War3Launcher
{
    private const string InjectorFileName = "8hdll1.dll";
    private const string PluginFileName = "8hWar3Plugin.dll";
    /// <summary>CreateProcess limits the whole command line to 32,767 characters.</summary>
    private const int MaximumCommandLineLength = 32767;

    /// <summary>
    /// Returns 0 on success. Other values name the native step that failed, in the order of the
    /// Native* members of War3LaunchError; nativeError is the Win32 error of that step.
    /// </summary>
    [DllImport(InjectorFileName, EntryPoint = "StartWar3", CharSet = CharSet.Unicode)]
    private static extern int StartWar3(
        string gameExecutablePath,
        string commandLine,
        string workingDirectory,
        string pluginPath,
        out int processId,
        out int nativeError);

    private static readonly War3LaunchError[] NativeSteps =
    [
        War3LaunchError.NativeCreateProcessFailed,
        War3LaunchError.NativeVirtualAllocationFailed,
        War3LaunchError.NativeWriteMemoryFailed,
        War3LaunchError.NativeResolveLoadLibraryFailed,
        War3LaunchError.NativeCreateRemoteThreadFailed,
        War3LaunchError.NativeRemoteThreadTimeout,
        War3LaunchError.NativeRemoteThreadWaitFailed,
        War3LaunchError.NativeReadRemoteExitCodeFailed,
        War3LaunchError.NativeLoadLibraryFailed,
        War3LaunchError.NativeResumeThreadFailed,
        War3LaunchError.NativeBootstrapFailed,
    ];

    /// <summary>
    /// Consumes the runtime challenge prepared for this launch and builds the request from the
    /// shared settings. The platform values reach the plugin as one encoded -8h argument.
    /// </summary>
    public static War3LaunchPreparationResult PrepareLaunch(
        byte[] launchToken,
        string baseUrl,
        int playerIndex,
        bool observer,
        bool isHost,
        string hostName,
        Guid runtimeChallengeId,
        bool use11Platform)
    {
        try
        {
            if (!RuntimeProfileService.TryConsumeReadyChallenge(runtimeChallengeId, out var gameDirectory, out var message))
                return War3LaunchPreparationResult.Fail(War3LaunchError.GameFilePreparationFailed, message);

            var setting = DataManage.ReadSharedSetting();
            var desktop = ParseResolution(Screen.GetDesktopResolution());
            var windowed = ParseResolution(setting.screen);
            if (windowed.Width <= 0 || windowed.Height <= 0)
                windowed = desktop;
            var size = setting.WindowMode == GameWindowMode.BorderlessFullscreen ? desktop : windowed;
            if (size.Width <= 0 || size.Height <= 0)
                return War3LaunchPreparationResult.Fail(War3LaunchError.InvalidGameSettings, "无法识别游戏分辨率，请在平台设置中重新选择。");

            var payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new
            {
                token = Convert.ToBase64String(launchToken),
                baseUrl,
                index = playerIndex,
                observer,
                host = isHost,
                hostName,
                challenge = runtimeChallengeId,
                use11Platform
            }));
            var arguments = new StringBuilder("-window");
            if (setting.SelectedRenderMode == GameRenderMode.OpenGL)
                arguments.Append(" -opengl");
            arguments.Append(" -8h ").Append(payload);
            var executable = Path.Combine(gameDirectory, "War3.exe");
            if (executable.Length + arguments.Length + 3 > MaximumCommandLineLength)
                return War3LaunchPreparationResult.Fail(War3LaunchError.LaunchPayloadTooLong, "开局数据过长，无法启动魔兽，请联系平台客服反馈。");

            return War3LaunchPreparationResult.Ok(new War3LaunchRequest(
                executable,
                arguments.ToString(),
                size.Width,
                size.Height,
                setting.WindowMode,
                setting.EffectiveLockMouse,
                setting.top,
                windowed.Width,
                windowed.Height,
                size.Width,
                size.Height,
                setting.lockMouse,
                setting.top,
                setting.altEnter,
                setting.SelectedRenderMode));
        }
        catch (Exception exception)
        {
            ClientDebugLog.WriteError("client-war3-launch-prepare-failed", exception);
            return War3LaunchPreparationResult.Fail(War3LaunchError.UnexpectedFailure, "准备启动魔兽失败，请重试；仍失败请联系平台客服反馈。");
        }
    }

    public static War3LaunchResult StartPrepared(War3LaunchRequest request, GameSessionRef session)
    {
        var injector = Path.Combine(AppContext.BaseDirectory, InjectorFileName);
        if (!File.Exists(injector))
            return Fail(session, War3LaunchError.InjectorLibraryMissing, 0, $"启动组件 {InjectorFileName} 缺失，请完整更新平台后重试（可能被安全软件隔离）。");

        int code, processId, nativeError;
        try
        {
            code = StartWar3(
                request.GameExecutablePath,
                $"\"{request.GameExecutablePath}\" {request.Arguments}",
                Path.GetDirectoryName(request.GameExecutablePath) ?? AppContext.BaseDirectory,
                Path.Combine(AppContext.BaseDirectory, PluginFileName),
                out processId,
                out nativeError);
        }
        catch (DllNotFoundException)
        {
            return Fail(session, War3LaunchError.InjectorLibraryMissing, 0, $"启动组件 {InjectorFileName} 无法加载，请完整更新平台后重试。");
        }
        catch (EntryPointNotFoundException)
        {
            return Fail(session, War3LaunchError.InjectorEntryPointMissing, 0, $"启动组件 {InjectorFileName} 版本不匹配，请完整更新平台后重试。");
        }
        catch (BadImageFormatException)
        {
            return Fail(session, War3LaunchError.InjectorArchitectureMismatch, 0, $"启动组件 {InjectorFileName} 与平台架构不符，请完整更新平台后重试。");
        }
        catch (Exception exception)
        {
            ClientDebugLog.WriteError("client-war3-start-unexpected", exception);
            return Fail(session, War3LaunchError.UnexpectedFailure, 0, "启动魔兽失败，请重试；仍失败请联系平台客服反馈。");
        }

        if (code == 0 && processId > 1)
        {
            ClientDebugLog.UpdateGameEvidence(session.SessionId, gamePid: processId);
            return War3LaunchResult.Ok(processId);
        }

        var error = code >= 1 && code <= NativeSteps.Length ? NativeSteps[code - 1] : War3LaunchError.NativeUnknownFailure;
        return Fail(session, error, nativeError,
            error == War3LaunchError.NativeCreateProcessFailed
                ? $"无法启动 War3.exe（系统错误 {nativeError}），请检查魔兽目录与安全软件拦截后重试。"
                : $"魔兽启动组件初始化失败（{error}，系统错误 {nativeError}），请关闭安全软件拦截后重试。");
    }

    private static War3LaunchResult Fail(GameSessionRef session, War3LaunchError error, int nativeCode, string message)
    {
        ClientDebugLog.WriteGameProcessEvent(
            "client-war3-start-failed",
            session.SessionId,
            session.RoomId,
            0,
            DataManage.User?.uid ?? 0,
            0,
            error.ToString(),
            "failed",
            $"native={nativeCode}",
            isError: true);
        return War3LaunchResult.Fail(error, message, nativeCode);
    }

    private static (int Width, int Height) ParseResolution(string? value)
    {
        var parts = (value ?? string.Empty).Split('X', 'x', '（');
        return parts.Length >= 2 && int.TryParse(parts[0], out var width) && int.TryParse(parts[1], out var height)
            ? (width, height)
            : (0, 0);
    }
}
