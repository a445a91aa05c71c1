namespace ValraLor.Client.Services.Overlay;

internal static class GameOverlayActivationPolicy
{
    internal static bool CanCoverForeground(uint foregroundPid, int platformPid, int gamePid)
    {
        // A pid of 0 means none. Only the platform or a known game process in the foreground
        // allows covering.
        return foregroundPid != 0 &&
               (foregroundPid == platformPid || (gamePid != 0 && foregroundPid == gamePid));
    }
}
