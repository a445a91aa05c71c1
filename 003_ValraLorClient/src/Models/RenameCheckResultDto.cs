namespace ValraLor.Client.Models;

/// <summary>
/// Reply to a rename check: the outcome, a message, the nickname in normalized form, and the fee.
/// </summary>
public sealed class RenameCheckResultDto
{
    public bool success { get; set; }

    public string message { get; set; } = string.Empty;

    public string normalizedNickName { get; set; } = string.Empty;

    public int fee { get; set; }

}
