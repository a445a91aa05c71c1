using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Models;

namespace ValraLor.Client.Utils;

public static partial class DataManage
{
    /// <summary>
    /// 连接服务器端点的选择结果：主地址、最终选中的地址及候选端点和节点列表
    /// </summary>
    private readonly partial record struct ConnectEndpointSelection(
        string PrimaryAddress,
        int PrimaryPort,
        string SelectedAddress,
        int SelectedPort,
        string SelectedProbeToken,
        IReadOnlyList<ConnectServerEndpointCandidateDto> Candidates,
        IReadOnlyList<ConnectServerNodeDto> Nodes);

    /// <summary>
    /// 单个端点的延迟探测结果
    /// </summary>
    private readonly record struct ConnectEndpointProbeResult(int LatencyMs, long Score);

    /// <summary>
    /// 获取机器信息失败时的错误码与消息
    /// </summary>
    internal sealed record MachineInfoFailure(string Code, string Message);

    private static readonly object MachineInfoSync = new();
    private static MachineInfoFailure machineInfoFailure;

    /// <summary>
    /// machine.dll writes the machine description into the buffer and returns its length; zero
    /// or less means it could not be read.
    /// </summary>
    [DllImport("machine.dll", EntryPoint = "GetMachineInfo", CharSet = CharSet.Unicode)]
    private static extern int NativeGetMachineInfo([MarshalAs(UnmanagedType.Bool)] bool includeRealHardwareId,
        StringBuilder buffer, int capacity);

    /// <summary>
    /// Empty when machine.dll fails; the reason is kept for GetMachineInfoFailure.
    /// </summary>
    private static string GetMachineInfoForServer(bool includeRealHardwareId)
    {
        var buffer = new StringBuilder(4096);
        try
        {
            if (NativeGetMachineInfo(includeRealHardwareId, buffer, buffer.Capacity) > 0)
            {
                SetMachineInfoFailure(null);
                return buffer.ToString();
            }
            SetMachineInfoFailure(new("NativeInfoUnavailable", "机器信息读取失败，请重新登录平台后再试"));
        }
        catch (DllNotFoundException)
        {
            SetMachineInfoFailure(new("NativeLibraryMissing", "机器信息组件 machine.dll 缺失或无法加载，请完整更新平台后重试。"));
        }
        catch (EntryPointNotFoundException)
        {
            SetMachineInfoFailure(new("NativeEntryPointMissing", "机器信息组件版本不匹配，请完整更新平台后重试。"));
        }
        catch (BadImageFormatException)
        {
            SetMachineInfoFailure(new("NativeArchitectureMismatch", "机器信息组件位数不匹配，请完整更新平台后重试。"));
        }
        return string.Empty;
    }

    private static void SetMachineInfoFailure(MachineInfoFailure failure)
    {
        lock (MachineInfoSync)
        {
            machineInfoFailure = failure;
        }
    }

    private static void RefreshLocalMachineInfo(string reason)
    {
        if (GetMachineInfoForServer(includeRealHardwareId: false).Length == 0)
        {
            ClientDebugLog.WriteMachineInfoFailure(reason, GetMachineInfoFailure().Code, User?.uid ?? 0, null, null);
        }
    }

    /// <summary>
    /// Reads the machine info again and, when asked, sends it to the server, which must accept it.
    /// False leaves the reason in GetMachineInfoFailure.
    /// </summary>
    public static async Task<bool> RefreshMachineInfoAsync(bool requireServerUpdate)
    {
        var info = await Task.Run(() => GetMachineInfoForServer(includeRealHardwareId: true));
        if (info.Length == 0)
        {
            ClientDebugLog.WriteMachineInfoFailure("refresh", GetMachineInfoFailure().Code, User?.uid ?? 0, null, null);
            return false;
        }
        if (!requireServerUpdate)
        {
            return true;
        }

        try
        {
            if (Hub?.State == HubConnectionState.Connected && await MySignalr.Invoke<bool>(Hub, "UpdateMachineInfo", info))
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            ClientDebugLog.WriteMachineInfoFailure("server-update", "PlatformConnectionUnavailable", User?.uid ?? 0, null, null, ex);
        }
        SetMachineInfoFailure(new("PlatformConnectionUnavailable", "与平台的连接不可用，机器信息校验失败，请稍后重试。"));
        return false;
    }

    internal static MachineInfoFailure GetMachineInfoFailure()
    {
        lock (MachineInfoSync)
        {
            return machineInfoFailure ?? new("Unknown", "机器信息初始化失败，请重新登录平台后再试");
        }
    }

    public static string GetMachineInfoFailureMessage()
    {
        return GetMachineInfoFailure().Message;
    }
}
