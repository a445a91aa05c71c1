using System.Collections.Generic;

namespace ValraLor.Client.Models;

/// <summary>
/// 当前平台端实际可用的连接服务器线路快照。
/// </summary>
public sealed class ConnectServerEndpointDto
{
    /// <summary>
    /// 后端 App 中心服务器端口；旧生产单线路和兼容回退仍保留该字段。
    /// </summary>
    public int port { get; set; }

    /// <summary>
    /// 后端 App 中心服务器地址；旧生产单线路和兼容回退仍保留该字段。
    /// </summary>
    public string address { get; set; } = string.Empty;

    /// <summary>
    /// 玩家可见线路列表；官方节点排序在普通节点之前。
    /// </summary>
    public List<ConnectServerNodeDto> nodes { get; set; } = [];
}

/// <summary>
/// 平台登录后缓存的一个候选 AppGameServer 地址。
/// </summary>
public sealed class ConnectServerEndpointCandidateDto
{
    /// <summary>
    /// 候选连接服务器地址文本。
    /// </summary>
    public string address { get; set; } = string.Empty;

    /// <summary>
    /// 候选连接服务器端口。
    /// </summary>
    public int port { get; set; }

    /// <summary>
    /// 当前线路探测串；仅用于日志，不参与履约校验。
    /// </summary>
    public string probeToken { get; set; } = string.Empty;
}

/// <summary>
/// 平台内已登录玩家可见的一条连接服务器节点。
/// </summary>
public sealed class ConnectServerNodeDto
{
    /// <summary>
    /// 后端配置节点标识；日志和调试使用，不承诺跨版本稳定。
    /// </summary>
    public string nodeId { get; set; } = string.Empty;

    /// <summary>
    /// 线路类型；决定玩家是否可删除该线路。
    /// </summary>
    public ConnectServerNodeKind kind { get; set; }

    /// <summary>
    /// 线路归属管理员 Uid。
    /// </summary>
    public int ownerUid { get; set; }

    /// <summary>
    /// 候选地址清单；探测和拨号必须作用于同一条线路。
    /// </summary>
    public List<ConnectServerEndpointCandidateDto> candidates { get; set; } = [];
}

/// <summary>
/// 单条连接服务器节点的当前机器探测结果。
/// </summary>
public sealed class ConnectServerNodeProbeDto
{
    /// <summary>
    /// 节点配置标识；只用于定位当前精确线路。
    /// </summary>
    public string nodeId { get; set; } = string.Empty;

    /// <summary>
    /// 当前节点最优候选地址；所有候选都失败时为空。
    /// </summary>
    public string address { get; set; } = string.Empty;

    /// <summary>
    /// 当前节点最优候选端口；所有候选都失败时为零。
    /// </summary>
    public int port { get; set; }

    /// <summary>
    /// 当前机器视角的最小 TCP 监听耗时；未知固定写 -1。
    /// </summary>
    public int latencyMs { get; set; } = -1;
}
