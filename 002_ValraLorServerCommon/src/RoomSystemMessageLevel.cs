/*
 * Lobby notice severities 0 through 2, with Info as the default.
 */
namespace ValraLor.ServerCommon;

/// <summary>大厅系统提醒的严重程度。调用方显式指定，避免从文案猜测视觉级别。</summary>
public enum RoomSystemMessageLevel
{
    Info = 0,
    Warning = 1,
    Error = 2,
}
