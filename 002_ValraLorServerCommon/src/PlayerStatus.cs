/*
 * Player states with explicit values zero through four.
 */
namespace ValraLor.ServerCommon;

public enum PlayerStatus
{
    关闭 = 0,
    无人 = 1,
    未准备 = 2,
    已准备 = 3,
    游戏中 = 4
}
