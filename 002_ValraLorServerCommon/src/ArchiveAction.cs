/*
 * Three enums for archive actions, archive types and archive event receipts, each explicitly
 * numbered from zero.
 */
namespace ValraLor.ServerCommon;

public enum ArchiveActionType
{
    保存 = 0,
    使用道具 = 1,
    生成随机 = 2,
    删除随机 = 3,
}

public enum ArchiveType
{
    地图参数 = 0,
    预设key = 1,
    groupKey = 2,
    动态信息 = 3
}

public enum ArchiveEventReceipt
{
    Unconfirmed = 0,
    Accepted = 1,
    Discarded = 2,
}
