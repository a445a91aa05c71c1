/*
 * Outcome of a feedback submission: a success flag and a message.
 */
namespace ValraLor.Client.Models;

public sealed class MapUpdateFeedbackSubmitResultDto
{
    public bool success { get; set; }

    public string message { get; set; } = string.Empty;
}
