/*
 * Map genre tags with explicit values 0 through 6.
 */
namespace ValraLor.ServerCommon;

public enum MapTag
{
    塔防=0,
    防守=1,
    生存=2,
    对抗=3,
    角色扮演=4,
    战役=5,
    其他=6
}
