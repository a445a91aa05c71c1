namespace ValraLor.ServerCommon;

/// <summary>
/// 战报编码分组。
/// </summary>
public static class GameReportCodes
{
    public static class MapNoCode
    {
    }

    public static class RowType
    {
    }

    public static class RundomType
    {
    }

    public static class SendType
    {
    }
}
