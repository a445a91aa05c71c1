namespace ValraLor.Client.Models;

/// <summary>
/// Request body that carries out a rename to the given nickname.
/// </summary>
public sealed class RenameExecuteRequestDto
{
    public string nickName { get; set; } = string.Empty;

}
