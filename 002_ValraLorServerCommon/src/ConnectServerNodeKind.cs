namespace ValraLor.ServerCommon;

/// <summary>
/// ConnectServer 节点在连接分流层的异常影响范围。
/// </summary>
public enum ConnectServerNodeKind
{
    Shared = 0,
    PlayerSidecar = 1,
}
