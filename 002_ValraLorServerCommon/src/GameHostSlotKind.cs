namespace ValraLor.ServerCommon;

public enum GameHostSlotKind
{
    Empty = 0,
    Player = 1,
    Computer = 2,
    Closed = 3,
    Unknown = 4,
}
