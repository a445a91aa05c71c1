namespace ValraLor.ServerCommon;

/// <summary>
/// 应用更新的数据库持久化值。
/// AutoPackage 表示上传的更新包能够完成当前平台的自动替换；否则必须提示用户手动按地址更新。
/// </summary>
public enum AppUpdateMode
{
    /// <summary>
    /// 客户端可下载并通过快速重启应用替换平台自身完成更新。
    /// </summary>
    AutoPackage = 0,

    /// <summary>
    /// 客户端只能打开外部下载地址，不能替换当前应用目录。
    /// </summary>
    ManualDownload = 1,
}
