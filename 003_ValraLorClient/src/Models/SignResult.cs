namespace ValraLor.Client.Models;

/// <summary>
/// Result of a sign-in attempt: the outcome, a message, the updated count, and whether another
/// sign-in is allowed.
/// </summary>
public sealed class SignResult
{
    public bool success { get; set; }

    public string message { get; set; } = string.Empty;

    public int signTimes { get; set; }

    public bool canSign { get; set; }
}
