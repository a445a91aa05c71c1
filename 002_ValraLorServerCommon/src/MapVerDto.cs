/*
 * Data types for map versions and for update feedback a user submits, plus the success flag and
 * message returned for it.
 */
namespace ValraLor.ServerCommon;

public sealed class MapVerDto
{
	public string ver { get; set; } = "";
	public DateTime updateTime { get; set; }
	public string description { get; set; } = "";
}

public sealed class MapUpdateFeedbackSubmitDto
{
	public int mapId { get; set; }
	public string mapName { get; set; } = "";
	public string version { get; set; } = "";
	public string gameId { get; set; } = "";
	public string reason { get; set; } = "";
	/// <summary>
	/// Kind of feedback; the blind-box fields apply to feedback tied to a blind-box item.
	/// </summary>
	public MapUpdateFeedbackType feedbackType { get; set; }
	public string blindBoxKey { get; set; } = "";
	public string blindBoxItemName { get; set; } = "";
}

public sealed class MapUpdateFeedbackSubmitResultDto
{
	public bool success { get; set; }
	public string message { get; set; } = "";
}
