/*
 * Store product kinds numbered from 1, and day-based or permanent grant modes.
 */
namespace ValraLor.Shared;

public enum PlatformStoreKind
{
    Membership = 1,
    Avatar = 2,
    RoomSkin = 3,
    Privilege = 4,
}

public enum PlatformGrantMode
{
    Days,
    Permanent,
}
