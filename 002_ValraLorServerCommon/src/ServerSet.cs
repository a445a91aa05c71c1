/*
 * Holds global server settings in one FreeSql row. The settings cover game access, archive caps,
 * online rewards, the connect endpoint, recharge gateways, SMS limits and VIP rules.
 * NormalizeConnectPort maps a missing or out-of-range port to the default. Clone gives a shallow
 * copy, so its scalar and string fields can change without touching the source instance. Several
 * plan and threshold settings are kept as comma-separated text.
 */
using FreeSql.DataAnnotations;

namespace ValraLor.ServerCommon;

public sealed class ServerSet
{
    /// <summary>
    /// Serves both as the ConnectPort initializer and as the fallback in NormalizeConnectPort.
    /// </summary>
    public const int DefaultConnectPort = 5366;
    public const int MinConnectPort = 1;
    public const int MaxConnectPort = 65535;

    /// <summary>
    /// Accepts only 1 to 65535. Null, 0, -1 or 70000 give 5366, while 8080 comes back unchanged.
    /// port.Value cannot throw here because the pattern fails on null.
    /// </summary>
    public static int NormalizeConnectPort(int? port) =>
        port is >= MinConnectPort and <= MaxConnectPort ? port.Value : DefaultConnectPort;

    /// <summary>双平台共用一行：id=0；未设置时采用旧小妹默认的联机地址与端口。</summary>
    [Column(IsPrimary = true)]
    public int id { get; init; }

    public bool AllCos { get; set; }

    /// <summary>断线超过保护时长后，是否自动受理还档申请</summary>
    [Column(DbType = "tinyint(1) NOT NULL DEFAULT 0")]
    public bool AutoApproveRestoreArchiveEnabled { get; set; }

    /// <summary>SG云任务小妹优币上限，0 表示不限制</summary>
    [Column(DbType = "int NOT NULL DEFAULT 0")]
    public int TaskUbMoneyMax { get; set; }

    public string SGYID { get; set; }

    /// <summary>
    /// The true default comes from the property initializer, so it applies to objects built in C#.
    /// </summary>
    public bool AllowGame { get; set; } = true;

    /// <summary>
    /// 是否记录归档变化日志。仅影响 log 表写入；
    /// 关闭后不再生成日志，但正常存档、上传与同账号顶号均不受影响。
    /// </summary>
    [Column(DbType = "tinyint(1) NOT NULL DEFAULT 1")]
    public bool ArchiveLogEnabled { get; set; } = true;

    [Column(DbType = "varchar(2048) NOT NULL DEFAULT ''")]
    public string QqGroupUrl { get; set; } = "";

    /// <summary>旧 n2n 虚拟局域网联机服务器列表；当前使用 ConnectAddress/ConnectPort。</summary>
    [Obsolete("旧 n2n 虚拟局域网联机服务器列表；当前使用 ConnectAddress/ConnectPort。")]
    [Column(MapType = typeof(string))]
    public Dictionary<string, string> ServerList { get; set; } = new();

    [Column(DbType = "TEXT")]
    public string Notice { get; set; } = "";

    [Column(DbType = "TEXT")]
    public string Notice1 { get; set; } = "";

    /// <summary>
    /// Defaults to 5, the same as the lucky coin and task caps below, but this cap has no
    /// column-level default.
    /// </summary>
    public int CouponMax { get; set; } = 5;

    /// <summary>幸运币存档值上限，和赠予券分开保护</summary>
    [Column(DbType = "int NOT NULL DEFAULT 5")]
    public int LuckyCoinMax { get; set; } = 5;

    /// <summary>任务券存档值上限，超过本上限的任务券降级为幸运币</summary>
    [Column(DbType = "int NOT NULL DEFAULT 5")]
    public int TaskCouponMax { get; set; } = 5;

    /// <summary>任务幸运币存档值上限，超过本上限的任务幸运币降级为优币</summary>
    [Column(DbType = "int NOT NULL DEFAULT 5")]
    public int TaskLuckyCoinMax { get; set; } = 5;

    /// <summary>是否开启在线/昨日在线赠予券奖励，只影响小地图奖励结算</summary>
    [Column(DbType = "tinyint(1) NOT NULL DEFAULT 1")]
    public bool OnlineCouponRewardEnabled { get; set; } = true;

    /// <summary>是否开启在线/昨日在线幸运币奖励，只影响小地图奖励结算</summary>
    [Column(DbType = "tinyint(1) NOT NULL DEFAULT 1")]
    public bool OnlineLuckyCoinRewardEnabled { get; set; } = true;

    /// <summary>小地图在线/昨日在线奖励累计满该分钟数，才结算赠予券和幸运币。</summary>
    [Column(DbType = "int NOT NULL DEFAULT 10")]
    public int OnlineRewardRequiredMinutes { get; set; } = 10;

    /// <summary>游戏连接保护时长。断线未恢复超过该时长后，归档档次降为免费档</summary>
    [Column(DbType = "int NOT NULL DEFAULT 480")]
    public int GameConnectionLimitMinutes { get; set; } = 480;

    public int MinWithDraw { get; set; } = 500;

    public int txgmfy { get; set; } = 500;

    /// <summary>
    /// This pair is the current connect endpoint, per the ServerList note. The setter does not
    /// check ConnectPort, so read it through NormalizeConnectPort before use.
    /// </summary>
    public string ConnectAddress { get; set; } = "127.0.0.1";
    public int ConnectPort { get; set; } = DefaultConnectPort;

    /// <summary>
    /// Both conversion rates are whole numbers that default to 300.
    /// </summary>
    public int YSToUBRate { get; set; } = 300;

    public int LuckyCoinToUBRate { get; set; } = 300;

    public bool RechargeEnabled { get; set; }

    public string RechargeProductName { get; set; } = "支付页订单商品说明";

    public int RechargeMinAmount { get; set; } = 1;

    public int RechargeMaxAmount { get; set; } = 2000;

    public int RechargeMbRate { get; set; } = 100;

    public string RechargeNotifyBaseUrl { get; set; } = "";

    /// <summary>
    /// A new settings object has only plan 1 switched on; plan 2 starts disabled.
    /// </summary>
    public bool RechargePresetPlan1Enabled { get; set; } = true;

    /// <summary>
    /// Comma-separated amount=value pairs. The default lists the amounts 10, 100, 300, 500 and
    /// 1000, each paired with 0.
    /// </summary>
    public string RechargePresetPlan1 { get; set; } = "10=0,100=0,300=0,500=0,1000=0";

    public bool RechargePresetPlan2Enabled { get; set; }

    /// <summary>
    /// Empty by default, so plan 2 has no entries until it is set.
    /// </summary>
    public string RechargePresetPlan2 { get; set; } = string.Empty;
    /// <summary>当前充值活动开始时间，前端临时设置，留空表示立即开始</summary>
    [Column(DbType = "datetime NULL")]
    public DateTime? RechargeActivityStartTime { get; set; }
    /// <summary>当前充值活动结束时间，前端临时设置，留空表示长期有效</summary>
    [Column(DbType = "datetime NULL")]
    public DateTime? RechargeActivityEndTime { get; set; }

    [Column(MapType = typeof(int))]
    public RechargeProtocolType RechargeProtocol { get; set; } = RechargeProtocolType.虎皮椒;

    public string RechargeWapUrl { get; set; } = "";

    public string RechargeWapName { get; set; } = "";

    public string RechargeReturnUrl { get; set; } = "";

    public string RechargeWeChatGatewayUrl { get; set; } = "";

    public string RechargeWeChatMerchantId { get; set; } = "";

    public string RechargeWeChatMerchantKey { get; set; } = "";

    public string RechargeAlipayGatewayUrl { get; set; } = "";

    public string RechargeAlipayAppId { get; set; } = "";

    public string RechargeAlipayPrivateKey { get; set; } = "";

    public string RechargeAlipayPublicKey { get; set; } = "";

    public bool SmsEnabled { get; set; }

    public string SmsAccessKeyId { get; set; } = "";

    public string SmsAccessKeySecret { get; set; } = "";

    public string SmsSignName { get; set; } = "";

    public string SmsSchemeName { get; set; } = "";

    public string SmsRegisterTemplateCode { get; set; } = "";

    public string SmsResetPasswordTemplateCode { get; set; } = "";

    /// <summary>
    /// 600 seconds is a ten-minute code lifetime.
    /// </summary>
    public int SmsCodeExpireSeconds { get; set; } = 600;

    public int SmsCodeLength { get; set; } = 4;

    /// <summary>
    /// Defaults allow 300 sends per day overall and 3 per phone, with sends at least 60 seconds
    /// apart.
    /// </summary>
    public int SmsDailySendLimit { get; set; } = 300;

    public int SmsPhoneDailySendLimit { get; set; } = 3;

    public int SmsSendIntervalSeconds { get; set; } = 60;

    /// <summary>
    /// MemberwiseClone copies fields one level deep. Value and string settings are independent in
    /// the copy, but ServerList still refers to the same dictionary, so editing it through the
    /// clone also changes the original.
    /// </summary>
    public ServerSet Clone() => (ServerSet)MemberwiseClone();

    /// <summary>VIP 配置开关；关闭时客户端保留 VIP1/VIP2 占位，隐藏支付渠道。</summary>
    public bool VipConfigEnabled { get; set; } = true;

    /// <summary>VIP1 获取方式；默认购买</summary>
    [Column(MapType = typeof(int))]
    public VipAcquireMethod Vip1AcquireMethod { get; set; } = VipAcquireMethod.Purchase;

    /// <summary>VIP1 购买档位；trial=开始时间前的试用方案，到期后不可再购买</summary>
    public string Vip1PurchasePlans { get; set; } = "100=3=trial,3000=30,9000=90,18000=180";
    /// <summary>VIP2 获取方式；默认充值金额达到 5000</summary>
    [Column(MapType = typeof(int))]
    public VipAcquireMethod Vip2AcquireMethod { get; set; } = VipAcquireMethod.Recharge;

    /// <summary>VIP2 获取所需累计充值金额</summary>
    public int Vip2RechargeAmount { get; set; } = 5000;

    /// <summary>VIP3 获取方式；默认充值金额达到 999999</summary>
    [Column(MapType = typeof(int))]
    public VipAcquireMethod Vip3AcquireMethod { get; set; } = VipAcquireMethod.Recharge;

    /// <summary>VIP3 获取所需累计充值金额</summary>
    public int Vip3RechargeAmount { get; set; } = 999999;

    /// <summary>长期 VIP 等级消费门槛，逗号分隔；默认 600/3000/6000/10000/30000/50000/70000/100000/200000/400000。</summary>
    public string MapViplvConfig { get; set; } = "1=600,2=3000,3=6000,4=10000,5=30000,6=50000,7=70000,8=100000,9=200000,10=400000";
}
