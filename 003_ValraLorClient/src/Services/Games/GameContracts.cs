/*
 * Declares game kinds, launch policies and runtime requirements, plus interfaces to launch a game
 * by id and to list or find module descriptors.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValraLor.Client.Services.Games;

public enum GameKind
{
    War3,
    Planned,
    External,
}

public enum GameLaunchPolicy
{
    Internal,
    Disabled,
    ExternalProcess,
}

public enum GameRuntimeRequirement
{
    None,
    War3Client,
}

public interface IGameLaunchService
{
    Task LaunchAsync(string gameId);
}

public interface IGameModuleRegistry
{
    IReadOnlyCollection<GameModuleDescriptor> GetAll();

    GameModuleDescriptor Find(string gameId);
}
