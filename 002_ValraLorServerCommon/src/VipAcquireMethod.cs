namespace ValraLor.ServerCommon;

/// <summary>
/// VIP 获取方式用于公开展示和客户端功能引导。不要根据显示文案反向推断业务权限。
/// </summary>
public enum VipAcquireMethod
{
    None = 0,
    Purchase = 1,
    Recharge = 2,
}
