/*
 * Turns total experience into a player level along a square-root curve, and works out end-of-game
 * experience as online minutes times a per-minute rate. That rate is the room rate plus a personal
 * extra rate. The room rate is the highest membership rate among the room's groups.
 */
using ValraLor.Client.Models;

namespace ValraLor.Client.Helpers;

public static class MapLevelHelper
{
    public static int ResolveLevel(long totalExp)
    {
        var normalizedExp = Math.Max(0L, totalExp);
        // Negative totals count as 0, so level 1 is the floor; 600 exp gives sqrt(10) ≈ 3.16,
        // truncated to 3, so level 4.
        return 1 + (int)Math.Sqrt(normalizedExp / 60d);
    }
}

public static class MapExperienceHelper
{
    public static int GetRoomExperienceRate(IEnumerable<UserGroup> groups) =>
        groups.Prepend(UserGroup.普通).Max(GetMembershipExperienceRate);

    public static int GetMembershipExperienceRate(UserGroup group) => group switch
    {
        UserGroup.vip1 => 6,
        UserGroup.vip2 => 10,
        UserGroup.vip3 => 20,
        UserGroup.mz => 30,
        _ => 3,
    };

    public static int GetPersonalExtraExperienceRate(int personalTotalRate, UserGroup group) =>
        Math.Max(0, personalTotalRate - GetMembershipExperienceRate(group));

    public static int CalculateGameEndExperience(
        int onlineMinutes,
        UserGroup group,
        int? roomExperienceRate = null,
        int personalExtraRate = 0)
    {
        var roomRate = roomExperienceRate ?? GetMembershipExperienceRate(group);
        // A null room rate falls back to the player's own membership rate; 30 minutes at room rate
        // 10 plus extra 14 gives 720.
        return Math.Max(0, onlineMinutes) * (roomRate + Math.Max(0, personalExtraRate));
    }
}
