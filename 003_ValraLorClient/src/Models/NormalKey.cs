namespace ValraLor.Client.Models;

/// <summary>
/// 普通快捷键行配置。
/// 一行代表一个默认按键加固定数量格子，按下俱乐部按键时向 W3 发送一组顺序点击。
/// </summary>
public sealed class NormalKey
{
    /// <summary>
    /// 行号（从 0 开始）。
    /// 0=技能区，1=生存区，2=功能区。
    /// </summary>
    public required int index { get; set; }

    /// <summary>
    /// 默认按键值。
    /// 编辑器录入的单键按键值保持 Windows 虚拟键码。
    /// </summary>
    public int key { get; set; }

    /// <summary>
    /// 快速模式标记。
    /// </summary>
    public bool fast { get; set; }
}
