namespace ValraLor.ServerCommon;

public enum UserGroup
{
    封号,
    普通,
    vip1,
    vip2,
    vip3,
    mz
}
