namespace ValraLor.Client.Models;

/// <summary>
/// normalKeys is expected to hold the three rows listed, one per NormalKey index.
/// </summary>
public sealed class KeyConfig
{
    /// <summary>
    /// 普通快捷键行集合。
    /// 第 1 行对应技能区，第 2 行对应生存区，第 3 行对应功能区。
    /// </summary>
    public List<NormalKey> normalKeys { get; set; } = [];

    /// <summary>
    /// 自选快捷键集合。
    /// </summary>
    public List<CustomKey> customKeys { get; set; } = [];

    /// <summary>
    /// 是否只对英雄生效。
    /// </summary>
    public bool onlyToHero { get; set; }
}
