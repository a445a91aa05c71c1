/*
 * Provides static helpers shared across the platform. They map account levels to player and admin
 * display names, convert Unix-second timestamps, decide VIP status, bans and the level in effect
 * at a given time, and create IDs.
 */
using System;

namespace ValraLor.ServerCommon
{
    /// <summary>
    /// 平台共用的静态工具：等级显示名、时间戳换算、VIP 与封禁判断以及序号生成。
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// 将账号等级映射为面向玩家的显示名；数据库仍保存等级枚举，界面显示不随存储改变。
        /// </summary>
        /// <param name="group">账号等级。</param>
        /// <returns>玩家界面应当显示的等级名称。</returns>
        public static string GetUserGroupDisplayName(UserGroup group)
        {
            // Any level not listed, including 普通, falls through to the ordinary-user label.
            return group switch
            {
                UserGroup.封号 => "受限用户",
                UserGroup.vip1 => "VIP1",
                UserGroup.vip2 => "VIP2",
                UserGroup.vip3 => "SVIP",
                UserGroup.mz => "官方",
                _ => "普通用户"
            };
        }

        /// <summary>显示名映射（管理端）。与玩家端 `GetUserGroupDisplayName` 的差别：管理端直接展示等级枚举名（如「封号」「普通」）。</summary>
        public static string GetUserGroupAdminDisplayName(UserGroup group)
        {
            // Unlisted levels fall back to the enum member name, so 封号 and 普通 appear as written.
            return group switch
            {
                UserGroup.vip1 => "VIP1",
                UserGroup.vip2 => "VIP2",
                UserGroup.vip3 => "SVIP",
                UserGroup.mz => "官方",
                _ => group.ToString()
            };
        }

        /// <summary>Unix 秒级时间戳换算为东八区时间的 DateTime。</summary>
        public static DateTime Convert_TS_10_ToDateTime(int timeStamp)
        {
            // Adds timeStamp × 10,000,000 ticks (one second each) to the Unix epoch shifted by
            // eight hours. For example, 3600 gives epoch plus nine hours. The result has Kind
            // Unspecified and applies no daylight rules.
            return new DateTime(new DateTime(1970, 1, 1, 8, 0, 0).Ticks + Convert.ToInt64(timeStamp) * 10000000);
        }

        /// <summary>当前 Unix 秒级时间戳。</summary>
        public static int TimeStamp10()
        {
            // Unix seconds do not depend on the local offset, even though DateTimeOffset.Now is
            // read.
            return (int)DateTimeOffset.Now.ToUnixTimeSeconds();
        }

        /// <summary>当前时间加上 `days` 天后的 Unix 秒级时间戳；负数 `days` 表示回溯到过去。</summary>
        public static int CalTimeStamp10(int days)
        {
            var dateTimeOffset = DateTimeOffset.Now;
            dateTimeOffset = dateTimeOffset.AddDays(days);
            return (int)dateTimeOffset.ToUnixTimeSeconds();
        }

        /// <summary>整数的十进制位数；`0` 返回 1。</summary>
        public static int MathLength(this int n)
        {
            // For positive n, Log10 gives the digit count minus one. For example, 999 gives
            // 2.999…, which truncates to 2, and adding one gives 3.
            return n == 0 ? 1 : (int)Math.Log10(n) + 1;
        }

        /// <summary>账号等级是否适用 VIP 规则（vip1~vip3 及官方）。</summary>
        public static bool IsVipGroup(UserGroup group)
        {
            return group == UserGroup.vip1 || group == UserGroup.vip2 || group == UserGroup.vip3 || group == UserGroup.mz;
        }

        /// <summary>被封禁的账号（封号等级且无到期时间或尚未到期）。</summary>
        public static bool IsAccountBanned(UserGroup group, DateTime? groupExpired, DateTime now)
        {
            // A null expiry means a permanent ban, and a ban whose expiry is at or before now no
            // longer applies.
            return group == UserGroup.封号 && (groupExpired == null || groupExpired > now);
        }

        /// <summary>计算账号当前生效的等级。
        /// VIP 有到期时间，但数据库仍保留已购买的 VIP 等级以便续费；到期后按普通等级处理。</summary>
        /// <param name="group">账号保存的等级。</param>
        /// <param name="groupExpired">VIP 到期的本地时间，非 VIP 账号为空。</param>
        /// <param name="now">判断到期时采用的本地时间。</param>
        /// <returns>按当前时间换算后应被平台规则使用的等级。</returns>
        public static UserGroup ResolveEffectiveUserGroup(UserGroup group, DateTime? groupExpired, DateTime now)
        {
            if (!IsVipGroup(group))
                return group;
            // A VIP level with no expiry never lapses. One whose expiry is at or before now
            // resolves to 普通, so an expiry at 10:00 checked at 10:00 already gives 普通.
            if (!groupExpired.HasValue || groupExpired.Value > now)
                return group;
            return UserGroup.普通;
        }

        /// <summary>生成新的唯一序号。</summary>
        public static string CreateSequentialId()
        {
            // Guid.NewGuid values are random, so successive IDs carry no order; the string is the
            // 36-character dashed form.
            return Guid.NewGuid().ToString();
        }
    }
}
