/*
 * Declares packet type byte codes, whose explicit values do not follow declaration order, plus the
 * host phase, clock state and control-command enumerations.
 */
namespace ValraLor.ServerConnect;

public enum PackageType : byte {
    魔兽信息给所有人 = 0,
    客给主请求 = 1,
    主给客数据 = 2,
    客给主数据 = 3,
    Ping = 6,
    连接信息 = 7,
    EndpointProbe = 9,
    TransportV2 = 8
}

public enum GameHostPhase {
    Advertising,
    Joining,
    LobbyReady,
    Countdown,
    Loading,
    Running,
    Aborted,
    Invalidated
}

internal enum GameHostClockState {
    Paused,
    DispatchPending,
    Ready
}

public enum GameHostControlCommandKind {
    Abort,
    Invalidate
}
