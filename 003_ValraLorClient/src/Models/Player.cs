/*
 * Represents a player in a room slot, combining serialized profile fields with team and slot
 * details read from its RoomSlot. Most properties are plain auto-properties that raise no change
 * notifications.
 */
using System.Text.Json.Serialization;
using Prism.Mvvm;
using ValraLor.ServerCommon;
using ValraLor.Shared;

namespace ValraLor.Client.Models;

public sealed class Player : BindableBase
{
    private int roomExperienceRate;

    public int uid { get; set; }

    public string nickName { get; set; } = string.Empty;

    public int exp { get; set; }

    public int expPercent { get; set; }

    [JsonIgnore]
    public int RoomExperienceRate
    {
        get => roomExperienceRate;
        internal set => SetProperty(ref roomExperienceRate, value);
    }

    public PlayerStatus status { get; set; } = PlayerStatus.无人;

    public int relayConnectMs { get; set; } = -1;

    public GameNetworkQualityDto? networkQuality { get; set; }

    public bool IsPreviousGameNetworkQuality { get; set; }

    public UserGroup group { get; set; } = UserGroup.普通;

    public string avatarMd5 { get; set; } = string.Empty;

    public int RelayConnectLatency => relayConnectMs;

    public required RoomSlot slot { get; set; }

    public PlatformAvatarDto? platformAvatar { get; set; }

    /// <summary>
    /// A blank team name falls back to a one-based label, so team 2 with no name shows 队伍 3.
    /// </summary>
    public string TeamName => string.IsNullOrWhiteSpace(slot.teamName) ? $"队伍 {slot.team + 1}" : slot.teamName;

    public int TeamOrder => slot.team;

    public int SlotOrder => slot.index;

    /// <summary>
    /// Pads the team to two digits and joins the name with U+001F, so unnamed team 3 gives "03",
    /// U+001F, "队伍 4". Keys therefore sort by team number for teams below 100.
    /// </summary>
    public string TeamGroupKey => $"{slot.team:D2}\u001F{TeamName}";

    internal void ApplyNetworkQuality(
        int normalizedRelayConnectMs,
        GameNetworkQualityDto? quality,
        bool isPreviousGameNetworkQuality = false)
    {
        relayConnectMs = normalizedRelayConnectMs;
        networkQuality = quality;
        // The previous-game flag is kept only when a quality value is present, and a null quality
        // clears it.
        IsPreviousGameNetworkQuality = quality is not null && isPreviousGameNetworkQuality;
        // An empty property name tells listeners that every property changed, which refreshes the
        // auto-properties above that do not notify on their own.
        RaisePropertyChanged(string.Empty);
    }
}
