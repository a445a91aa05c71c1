namespace ValraLor.Client.Models;

/// <summary>
/// Request body that asks whether a nickname can be used.
/// </summary>
public sealed class RenameCheckRequestDto
{
    public string nickName { get; set; } = string.Empty;

}
