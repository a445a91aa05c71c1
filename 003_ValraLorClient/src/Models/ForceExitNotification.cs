/*
 * Describes a forced exit shown to the user: its kind, a title and a message text.
 */
namespace ValraLor.Client.Models;

public sealed class ForceExitNotification
{
    public ForceExitKind kind { get; set; }
    public string title { get; set; } = string.Empty;
    public string message { get; set; } = string.Empty;
}
