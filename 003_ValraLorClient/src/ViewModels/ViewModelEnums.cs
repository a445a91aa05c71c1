/*
 * View model enums for overlay layout kinds and login block reasons.
 */
namespace ValraLor.Client.ViewModels;

public enum GameOverlayLayoutKind
{
    Solo,
    Cooperative,
    Versus,
}

internal enum LoginBlockKind
{
    None,
    PlatformMaintenance,
    ServerUnavailable,
    VersionUpdate,
}
