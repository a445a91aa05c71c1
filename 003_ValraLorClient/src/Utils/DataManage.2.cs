using System.Collections.Generic;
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
    private sealed record MachineInfoFailure(string Code, string Message);
}
