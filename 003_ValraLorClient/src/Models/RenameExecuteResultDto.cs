namespace ValraLor.Client.Models;

/// <summary>
/// Reply to a rename: the outcome, a message, the resulting nickname and the balance.
/// </summary>
public sealed class RenameExecuteResultDto
{
    public bool success { get; set; }

    public string message { get; set; } = string.Empty;

    public string nickName { get; set; } = string.Empty;

    public int balance { get; set; }

}
