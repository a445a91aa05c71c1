/*
 * Declares the FreeSql-mapped entities for client component files, admin accounts and maps; the
 * MYDB class itself has no members. Column attributes set primary keys, string lengths and column
 * types such as datetime(3) and tinyint(1). Map also carries one method that picks the saving
 * value in effect at a given time.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Metadata.Ecma335;
using System.Text.Json;
using FreeSql;
using FreeSql.DataAnnotations;
using ValraLor.ServerCommon;

namespace ValraLor.ServerCommon
{
    /// <summary>
    /// 数据库实体所在文件的标记类型；本文件只做实体声明。
    /// </summary>
    public sealed class MYDB
    {
    }

    /// <summary>
    /// 客户端组件文件记录：文件名、SHA-256、上传时间与启用状态。
    /// </summary>
    public sealed class ClientComponent
    {
        /// <summary>
        /// The file name is the primary key, so each name has at most one record, capped at 128
        /// characters.
        /// </summary>
        [Column(IsPrimary = true, StringLength = 128)]
        public string FileName { get; set; } = "";
        /// <summary>
        /// Sized for a 64-character hex SHA-256 and required non-null.
        /// </summary>
        [Column(StringLength = 64, IsNullable = false)]
        public string Sha256 { get; set; } = "";
        [Column(DbType = "datetime(3)", IsNullable = true)]
        public DateTime? UploadTime { get; set; }
        /// <summary>
        /// New records default to enabled.
        /// </summary>
        [Column(DbType = "tinyint(1)", IsNullable = false)]
        public bool Enabled { get; set; } = true;
    }

    /// <summary>
    /// 后台管理员账户。`password` 是密码的哈希值，`salt` 是该账号的盐值，两者均非明文。
    /// </summary>
    public sealed class AdminUser
    {

        /// <summary>
        /// The account name is the primary key, so each account appears once.
        /// </summary>
        [FreeSql.DataAnnotations.Column(IsPrimary = true)]
        public string account { get; set; }
        /// <summary>密码的哈希值，非明文。</summary>
        public string password { get; set; }
        /// <summary>该账号密码对应的盐值，用于生成并校验 <see cref="password"/> 的哈希。</summary>
        public string salt { get; set; }
    }

    /// <summary>
    /// 一条地图资源记录，以及它的启用状态和时间信息。
    /// </summary>
    public sealed class Map
    {
        /// <summary>
        /// Identity column whose value the database assigns on insert.
        /// </summary>
        [FreeSql.DataAnnotations.Column(IsPrimary = true, IsIdentity = true)]
        public int mapId { get; set; }
        public string kkmapId { get; set; }
        /// <summary>不写入数据库的概率值。</summary>
        [FreeSql.DataAnnotations.Column(IsIgnore = true)]
        public int rate { get; set; }
        public int rateExt { get; set; }
        public string name { get; set; } = "";
        public string version { get; set; } = "1.0";
        public string war3Version { get; set; } = "1.27a";
        public string omd5 { get; set; } = "";
        public string nmd5 { get; set; } = "";
        /// <summary>
        /// MapType stores the list in a single string column instead of a separate table.
        /// </summary>
        [FreeSql.DataAnnotations.Column(MapType = typeof(string))]
        public List<string> carousel { get; set; } = new List<string>();            // 公告：可以是网址或者是游戏内的文本
        public string display { get; set; } = "";
        public string author { get; set; } = "佚名";
        /// <remarks>用于开房间时，是否超过最大房间人数的判断储存地</remarks>
        public int max { get; set; } = 4;
        /// <summary>
        /// Fields without StringLength use FreeSql's default length; this one allows 4096.
        /// </summary>
        [FreeSql.DataAnnotations.Column(StringLength = 4096)]
        public string tip { get; set; } = "";
        public string description { get; set; } = "";
        public string activity { get; set; } = "";
        public int saving { get; set; } = 10;
        public DateTime? savingStartTime { get; set; }
        public DateTime? savingEndTime { get; set; }

        /// <summary>在 <see cref="savingStartTime"/>～<see cref="savingEndTime"/> 时间窗口内返回 <see cref="saving"/>，窗口外返回默认值 10。</summary>
        public int GetEffectiveSaving(DateTime now)
        {
            // The start bound is inclusive and the end bound exclusive, and a null bound leaves
            // that side open. For example, with start 10:00, end 12:00 and saving 30, the result
            // is 30 at 10:00 and 11:59 but 10 at 09:59 and 12:00.
            if (savingStartTime.HasValue && now < savingStartTime.Value) return 10;
            if (savingEndTime.HasValue && now >= savingEndTime.Value) return 10;
            return saving;
        }

        /// <summary>该地图的VIP专属商店商品key（逗号分隔）</summary>
        [FreeSql.DataAnnotations.Column(StringLength = 4096)]
        public string mapVipStoreKeys { get; set; } = "";
        /// <summary>该地图可使用的VIP等级（逗号分隔，如 "vip1,vip2,vip3"）</summary>
        public string mapVipLevelConfig { get; set; } = "";
        /// <summary>开始游戏盲选的 key 池，逗号分隔。</summary>
        [FreeSql.DataAnnotations.Column(StringLength = 4096)]
        public string blindBoxKeyPool { get; set; } = "";
        /// <summary>
        /// The explicit NOT NULL DEFAULT 0 makes rows inserted without this column read as false.
        /// </summary>
        [FreeSql.DataAnnotations.Column(DbType = "tinyint(1) NOT NULL DEFAULT 0")]
        public bool platformVipUseConsumeLevel { get; set; }
        public bool enabledCoupon { get; set; }
        public bool oss { get; set; }
        /// <summary>
        /// With no initializer, a new Map starts disabled.
        /// </summary>
        public bool enabled { get; set; }
        [FreeSql.DataAnnotations.Column(DbType = "tinyint(1) NOT NULL DEFAULT 0")]
        public bool remindSyncOriginOnPublish { get; set; }
        public MapTag tag { get; set; }
        public DateTime? createTime { get; set; }
        /// <summary>
        /// Unlike createTime, this column is non-nullable.
        /// </summary>
        public DateTime updateTime { get; set; }
    }
}
