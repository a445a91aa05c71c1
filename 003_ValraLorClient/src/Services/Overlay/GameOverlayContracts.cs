/*
 * Overlay stage enum and the overlay service contract: start it for a process and session,
 * prepare, reveal, push session state updates, and stop it.
 */
using System;
using System.Threading.Tasks;
using ValraLor.ServerCommon;

namespace ValraLor.Client.Services.Overlay;

public enum GameOverlayStage
{
    StartingWarcraft,
    PluginReady,
    ConfigurationReady,
    JoiningLobby,
    MapReady,
    Loading,
    Completed,
}

public interface IGameOverlayService : IDisposable
{
    Task<bool> Start(int processId, GameSessionRef session, int localUid, GameOverlayLaunchContext context);

    Task<bool> PrepareStatic(GameSessionRef session);

    Task<bool> Reveal(GameSessionRef session);

    void Update(GameSessionStateChangedDto state);

    void Stop(GameSessionRef session, string reason);

    /// <summary>
    /// Stop() with no argument passes "external-stop" as the reason.
    /// </summary>
    void Stop(string reason = "external-stop");
}
