/*
 * Holds one client account as a FreeSql row keyed by uid. It carries login data, several currency
 * balances, the group and its expiry, the inviter link and profile fields, with indexes on mobile
 * and email. Members marked IsIgnore are not columns: FreeSql neither writes nor reads them, so
 * after each load they hold only their property defaults.
 */
using FreeSql.DataAnnotations;
using ValraLor.Shared;

namespace ValraLor.ServerCommon;

/// <summary>用户信息</summary>
[Index("clientusermobile", nameof(mobile))]
[Index("clientuseremail", nameof(email))]
public sealed class ClientUser
{
    /// <summary>客户端uid</summary>
    [Column(IsPrimary = true)]
    public required int uid { get; set; }

    /// <summary>账号状态</summary>
    [Column(MapType = typeof(int))]
    public required ClientUserStatus status { get; set; }

    /// <summary> 等级 </summary>
    public required UserGroup group { get; set; } = UserGroup.普通;

    /// <summary>星月卡过期时间</summary>
    public required DateTime? groupExpired { get; set; }

    /// <summary>密码</summary>
    public required string pass { get; set; } = "";

    /// <summary>邮箱</summary>
    public required string email { get; set; } = "";

    /// <summary>密码盐值</summary>
    public string salt { get; set; } = "";

    /// <summary>小妹优币</summary>
    public int ubMoney { get; set; }

    /// <summary>小妹云石</summary>
    public int ysMoney { get; set; }

    /// <summary>小妹抽奖券</summary>
    [Column(DbType = "int(10) unsigned NOT NULL")]
    public int cjqMoney { get; set; }

    /// <summary>代理余额</summary>
    public decimal agentMoney { get; set; }

    /// <summary>邀请人uid</summary>
    public int? parentUid { get; set; }

    /// <summary>昵称</summary>
    public required string nickName { get; set; }

    /// <summary>手机号</summary>
    public string mobile { get; set; } = "";

    /// <summary>优监返利比例</summary>
    public int rebate { get; set; } = 5;

    /// <summary>头像MD5</summary>
    public string avatarMd5 { get; set; } = "";

    /// <summary>支付宝账户名称</summary>
    public string aliName { get; set; }

    /// <summary>支付宝账户</summary>
    public string aliAccount { get; set; }

    /// <summary>注册IP归属地</summary>
    public string ipLocation { get; set; } = "";

    /// <summary>
    /// Not a column, so after a load it is null until code sets it.
    /// </summary>
    [Column(IsIgnore = true)]
    public PlatformAvatarDto platformAvatar { get; set; }

    /// <summary>是否允许在维护期间登录</summary>
    public bool allowMaintenanceLogin { get; set; }

    /// <summary>注册时间</summary>
    public DateTime? createdAt { get; set; }

    /// <summary>上次登录时间</summary>
    public DateTime? lastLoginAt { get; set; }

    /// <summary>是否开启余额变动提醒，全局开关，优监和小妹共用</summary>
    [Column(IsIgnore = true)]
    public bool sendBalanceChangeReminder { get; set; }

    /// <summary>
    /// In-memory only, with the same 普通 default as group; it never reaches the database.
    /// </summary>
    [Column(IsIgnore = true)]
    public UserGroup targetGroup { get; set; } = UserGroup.普通;

    /// <summary>
    /// Also in-memory only; it is null after every load, so readers must allow for a missing value.
    /// </summary>
    [Column(IsIgnore = true)]
    public DateTime? targetGroupExpired { get; set; }
}
