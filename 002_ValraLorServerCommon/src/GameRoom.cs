/*
 * Models a game room and the data needed to launch a hosted game. GameRoom holds owner, map and
 * player slots, and changing the owner clears the room's skin selection. RoomSlot, GameHostSlot
 * and GameHostMapSlotTemplate describe slots with the same race, computer type and handicap
 * defaults. ArchiveUser bundles session, map and slot-map details for one launched game.
 * GameLaunchNickname turns a free-form nickname into a bounded launch name.
 */
using System.Text;
using System.Text.Json.Serialization;

namespace ValraLor.ServerCommon;

public sealed class GameRoom
{
	/// <summary>
	/// Backing field for owner, so the setter can detect a real change.
	/// </summary>
	private int ownerUid;

	/// <summary>
	/// 房间的地图皮肤 StoreId；房主变更时重置为 0。
	/// </summary>
	[JsonIgnore]
	public int RoomSkinStoreId { get; set; }

	public int owner
	{
		get => ownerUid;
		// Assigning the current owner returns early and keeps the skin; any other value stores the
		// new uid and sets RoomSkinStoreId to 0.
		set
		{
			if (ownerUid == value)
				return;

			ownerUid = value;
			RoomSkinStoreId = 0;
		}
	}
	public int id { get; init; }
	public string name { get; set; } = null!;
	public int mapId { get; init; }
	public string mapMd5 { get; init; } = string.Empty;
	public string? pass { get; set; }
	/// <summary>
	/// Required at construction; init-only, so the array itself cannot be replaced later, though
	/// its elements can be changed.
	/// </summary>
	public required Player[] players { get; init; }
	public bool gaming { get; set; }
	public int sTime { get; set; }
}

public sealed class RoomSlot
{
	public int index { get; set; }
	public int team { get; set; }
	public int colour { get; set; }
	/// <summary>
	/// Defaults of 96, 1 and 100 for race, computerType and handicap match GameHostSlot and
	/// GameHostMapSlotTemplate.
	/// </summary>
	public int race { get; set; } = 96;
	public int computerType { get; set; } = 1;
	public int handicap { get; set; } = 100;
	public GameHostSlotKind mapKind { get; set; }
	public GameHostSlotKind kind { get; set; }
	public string teamName { get; set; } = string.Empty;
}

public static class GameLaunchNickname
{
	private const int MinBytes = 8;
	private const int MaxBytes = 10;

	/// <summary>
	/// Removes separator, brace and line-break characters (both halfwidth and fullwidth), trims,
	/// then copies characters into a budget of at most 10 "bytes" and pads with '0' to at least 8.
	/// Example: "Bob" uses 3 and becomes "Bob00000"; "张三李四王五" keeps five characters (10) and drops
	/// the sixth, which would reach 12.
	/// </summary>
	public static string Build(string? nickName)
	{
		string sanitized = (nickName ?? string.Empty)
			.Replace("&", string.Empty, StringComparison.Ordinal)
			.Replace(",", string.Empty, StringComparison.Ordinal)
			.Replace("，", string.Empty, StringComparison.Ordinal)
			.Replace("{", string.Empty, StringComparison.Ordinal)
			.Replace("}", string.Empty, StringComparison.Ordinal)
			.Replace("｛", string.Empty, StringComparison.Ordinal)
			.Replace("｝", string.Empty, StringComparison.Ordinal)
			.Replace("\r", string.Empty, StringComparison.Ordinal)
			.Replace("\n", string.Empty, StringComparison.Ordinal)
			.Trim();

		// An empty result or a lone "-" both give the placeholder "-".
		if (sanitized.Length == 0 || sanitized == "-")
			return "-";

		StringBuilder builder = new();
		int usedBytes = 0;
		foreach (char character in sanitized)
		{
			// Both halves of a surrogate pair are skipped, so characters outside the Basic
			// Multilingual Plane vanish entirely, as do control characters such as tab.
			if (char.IsSurrogate(character) || char.IsControl(character))
				continue;

			// Width estimate: ASCII counts 1 and every other character counts 2.
			int width = character <= 0x7F ? 1 : 2;
			// Stops at the first character that does not fit, even if later ASCII characters would
			// still fit.
			if (usedBytes + width > MaxBytes)
				break;

			builder.Append(character);
			usedBytes += width;
		}

		// Reached when every remaining character was a surrogate or control character.
		if (builder.Length == 0)
			return "-";

		// Pads short names with '0' until the estimated width reaches 8; a name at 9 or 10 is left
		// as is.
		while (usedBytes < MinBytes)
		{
			builder.Append('0');
			usedBytes++;
		}

		return builder.ToString();
	}
}

public sealed class GameHostSlot
{
	public int platformIndex { get; set; }
	public int war3SlotIndex { get; set; }
	public int war3PlayerId { get; set; }
	public int mapFirstPlayerIndex { get; set; }
	public int team { get; set; }
	/// <summary>
	/// Defaults to -1 here, while RoomSlot and GameHostMapSlotTemplate default colour to 0.
	/// </summary>
	public int colour { get; set; } = -1;
	public int race { get; set; } = 96;
	public int computerType { get; set; } = 1;
	public int handicap { get; set; } = 100;
	public GameHostSlotKind kind { get; set; }
	public int uid { get; set; }
	public string displayName { get; set; } = string.Empty;
}

public sealed class GameHostMapLobbyMetadata
{
	/// <summary>
	/// Same default as ArchiveUser.mapGameFlags.
	/// </summary>
	public uint gameFlags { get; set; } = 0x64802;
	public int width { get; set; }
	public int height { get; set; }
	public int layoutStyle { get; set; }
	public int playerSlots { get; set; }
	public List<GameHostMapSlotTemplate> slots { get; set; } = [];
}

public sealed class GameHostMapSlotTemplate
{
	public int war3SlotIndex { get; set; }
	public int team { get; set; }
	public int colour { get; set; }
	public int race { get; set; } = 96;
	public int computerType { get; set; } = 1;
	public int handicap { get; set; } = 100;
	public GameHostSlotKind kind { get; set; }
	public string teamName { get; set; } = string.Empty;
}

public sealed class ArchiveUser
{
	public int uid { get; set; }
	public int roomId { get; set; }
	public int startTimeStamp { get; set; }
	public int mapId { get; set; }
	public int platformOwnerUid { get; set; }
	public bool nativeHost { get; set; }
	/// <summary>
	/// Required, unlike platformOwnerUid, which defaults to 0.
	/// </summary>
	public required int owner { get; set; }
	public required Dictionary<int, int> index_uid { get; set; }   // key: slot index, value: uid
	/// <summary>
	/// 480 minutes is 8 hours.
	/// </summary>
	public int connectionLimitMinutes { get; set; } = 480;
	public string sessionToken { get; set; } = string.Empty;
	public GameHostMode gameHostMode { get; set; } = GameHostMode.ServerHost;
	public string gameSessionId { get; set; } = string.Empty;
	public string gameHostNodeId { get; set; } = string.Empty;
	public string runtimeChallengeId { get; set; } = string.Empty;
	public string gameName { get; set; } = string.Empty;
	public string mapPath { get; set; } = string.Empty;
	public string mapName { get; set; } = string.Empty;
	public string mapSha1 { get; set; } = string.Empty;
	public int mapSize { get; set; }
	public uint mapInfo { get; set; }
	public uint mapCrc { get; set; }
	public int mapWidth { get; set; }
	public int mapHeight { get; set; }
	public int mapLayoutStyle { get; set; }
	public int mapPlayerSlots { get; set; }
	public uint mapGameFlags { get; set; } = 0x64802;
	/// <summary>
	/// Starts empty; one GameHostSlot per slot.
	/// </summary>
	public List<GameHostSlot> slotMap { get; set; } = [];
}

/// <summary>
/// Payload sent to clients to instruct them to exit the platform.
/// </summary>
public sealed class ForceExitNotification
{
	/// <summary>
	/// Kind of exit; title and message default to empty strings.
	/// </summary>
	public ForceExitKind kind { get; set; }
	public string title { get; set; } = string.Empty;
	public string message { get; set; } = string.Empty;
}
