/*
 * Login request body holding the account, the password and the client version string.
 */
namespace ValraLor.Client.Models;

public sealed class Login
{
    public string account { get; set; } = string.Empty;

    public string password { get; set; } = string.Empty;

    public string? clientVersion { get; set; } = string.Empty;
}
