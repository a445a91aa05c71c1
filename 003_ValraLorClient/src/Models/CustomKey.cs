namespace ValraLor.Client.Models;

public sealed class CustomKey
{
    /// <summary>
    /// 原始按键值。
    /// </summary>
    public int origin { get; set; }

    /// <summary>
    /// 替换按键值。
    /// </summary>
    public int @new { get; set; }

    /// <summary>
    /// 当前快捷键配置组下标（从 0 开始）。
    /// </summary>
    public required int index { get; set; }
}
