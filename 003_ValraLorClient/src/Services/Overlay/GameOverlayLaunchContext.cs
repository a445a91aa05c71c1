/*
 * Immutable records passed to a game overlay at launch: room and map details, a player roster
 * ordered by team and slot, and the expected client size with a flag for accepting a
 * plugin-adjusted size.
 */
using ValraLor.Shared;

namespace ValraLor.Client.Services.Overlay;

public sealed record GameOverlayLaunchContext(
    string RoomName,
    string MapName,
    string MapVersion,
    string MapAuthor,
    string MapImagePath,
    IReadOnlyList<GameOverlayPlayerInfo> Players,
    int ExpectedClientWidth,
    int ExpectedClientHeight,
    bool AcceptPluginAdjustedClientSize);

public sealed record GameOverlayPlayerInfo(
    int Uid,
    string NickName,
    string AvatarPath,
    string GroupName,
    string GroupIconPath,
    int MapLevel,
    string TeamName,
    int TeamOrder,
    int SlotOrder,
    bool IsLocal,
    PlatformAvatarDto? PlatformAvatar = null,
    string AvatarMd5 = "");
