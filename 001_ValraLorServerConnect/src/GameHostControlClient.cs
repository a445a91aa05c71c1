namespace ValraLor.ServerConnect;
public sealed class GameHostControlClient { }
