namespace ValraLor.Shared;

/// <summary>平台商城商品类型。枚举值同时是客户端和服务端的契约，不可重排。</summary>
public enum PlatformStoreKind
{
    Membership = 1,
    Avatar = 2,
    RoomSkin = 3,
    Privilege = 4
}

/// <summary>平台授权广播模式。Permanent 清空到期时间，不能参与天数叠加。</summary>
public enum PlatformGrantMode
{
    Days,
    Permanent
}
