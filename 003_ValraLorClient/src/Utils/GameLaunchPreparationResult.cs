/*
 * Outcome of preparing a game launch: Ok carries the game directory and no error, while Fail
 * carries an error code and message with an empty directory.
 */
using ValraLor.ServerCommon;

namespace ValraLor.Client.Utils;

internal sealed record GameLaunchPreparationResult(
    bool Success,
    string GameDirectory,
    War3LaunchError Error,
    string Message)
{
    public static GameLaunchPreparationResult Ok(string gameDirectory)
        => new(true, gameDirectory, War3LaunchError.None, string.Empty);

    public static GameLaunchPreparationResult Fail(War3LaunchError error, string message)
        => new(false, string.Empty, error, message);
}
