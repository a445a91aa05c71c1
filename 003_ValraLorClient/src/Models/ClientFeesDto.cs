namespace ValraLor.Client.Models;

/// <summary>
/// Fee settings for the client, holding a single integer named txgmfy.
/// </summary>
public sealed class ClientFeesDto
{
    public int txgmfy { get; set; }
}
