/*
 * Carries the server's answer to a login check: whether play is allowed, a message, the server
 * version and the update requirements. The defaults allow play with update mode "none".
 */
namespace ValraLor.Client.Models;

public sealed class ClientLoginStateDto
{
    public bool allowGame { get; set; } = true;
    public string message { get; set; } = string.Empty;
    public string serverVersion { get; set; } = string.Empty;
    public bool updateRequired { get; set; }
    public string updateMode { get; set; } = "none";
    public string description { get; set; } = string.Empty;
    public string manualDownloadUrl { get; set; } = string.Empty;
}
