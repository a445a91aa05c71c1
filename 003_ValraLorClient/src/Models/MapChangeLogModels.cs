using ValraLor.ServerCommon;
using System.ComponentModel.DataAnnotations;

namespace ValraLor.Client.Models;

/// <summary>
/// Represents MapTag.
/// </summary>

public enum MapTag
{
    /// <summary>
    /// Represents 塔防.
    /// </summary>

    塔防,
    /// <summary>
    /// Represents 防守.
    /// </summary>
    防守,
    /// <summary>
    /// Represents 生存.
    /// </summary>
    生存,
    /// <summary>
    /// Represents 对抗.
    /// </summary>
    对抗,
    /// <summary>
    /// Represents 角色扮演.
    /// </summary>
    角色扮演,
    /// <summary>
    /// Represents 战役.
    /// </summary>
    战役,
    /// <summary>
    /// Represents 其他.
    /// </summary>
    其他
}

/// <summary>
/// Represents MapUpdateFeedbackType.
/// </summary>

public enum MapUpdateFeedbackType
{
    /// <summary>
    /// Represents MapUpdate.
    /// </summary>
    MapUpdate = 1,
    /// <summary>
    /// Represents AddMap.
    /// </summary>
    AddMap = 2,
    /// <summary>
    /// Represents Suggestion.
    /// </summary>
    Suggestion = 3,
    /// <summary>
    /// Represents RestoreArchive.
    /// </summary>
    RestoreArchive = 4,
    /// <summary>
    /// Represents StoreCollect.
    /// </summary>
    StoreCollect = 5
}
