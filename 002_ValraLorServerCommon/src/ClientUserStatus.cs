/*
 * Client user presence states with explicit values 0 through 3.
 */
namespace ValraLor.ServerCommon;

public enum ClientUserStatus
{
    离线=0,
    在线=1,
    隐身=2,
    未添加=3
}
