namespace ValraLor.Client.Models;

/// <summary>
/// One quick-chat entry; content defaults to empty, never null.
/// </summary>
public sealed class QuickChat
{
    /// <summary>
    /// 组合键（包含 Ctrl/Alt/Shift/Win 修饰键）。
    /// </summary>
    public int key { get; set; }

    /// <summary>
    /// 快捷发言内容。
    /// </summary>
    public string content { get; set; } = string.Empty;

    /// <summary>
    /// 组合键原始修饰键值。
    /// </summary>
    public int modifiers { get; set; }
}
