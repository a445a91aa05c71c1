namespace ValraLor.Client.Models;

/// <summary>
/// enabledKeyIndex indexes KeyConfig, so it must stay below that list's count.
/// </summary>
public sealed class PlatformConfig
{
    /// <summary>
    /// 快捷按键配置组集合。
    /// </summary>
    public List<KeyConfig> KeyConfig { get; set; } = [];

    /// <summary>
    /// 当前快捷按键配置组下标（从 0 开始）。
    /// </summary>
    public int enabledKeyIndex { get; set; }

    /// <summary>
    /// 快捷发言键集合。
    /// </summary>
    public List<QuickChat> quickChats { get; set; } = [];

    /// <summary>
    /// 快捷发言总开关。
    /// </summary>
    public bool quickChatEnabled { get; set; }
}
