/*
 * Builds a fixed, in-memory catalog of four game entries once at construction and serves all
 * lookups from it. Only war3 is internal and needs the game client; the other three are planned
 * and disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraLor.Client.Services.Games;

/// <summary>离线的启动器侧清单。</summary>
internal sealed class DefaultGameModuleRegistry : IGameModuleRegistry
{
    private readonly IReadOnlyDictionary<string, GameModuleDescriptor> modules;

    public DefaultGameModuleRegistry()
    {
        GameModuleDescriptor[] values =
        [
            new("war3", "魔兽对战", GameKind.War3, "CubeOutline", null, GameLaunchPolicy.Internal, GameRuntimeRequirement.War3Client),
            new("tankfront", "坦克", GameKind.Planned, "CubeOutline", null, GameLaunchPolicy.Disabled, GameRuntimeRequirement.None),
            new("legend", "传奇", GameKind.Planned, "Fire", null, GameLaunchPolicy.Disabled, GameRuntimeRequirement.None),
            new("chess", "棋牌", GameKind.Planned, "Crown", null, GameLaunchPolicy.Disabled, GameRuntimeRequirement.None),
        ];
        // Keys ignore case, so Find("WAR3") returns the war3 entry; a duplicate id would make
        // ToDictionary throw.
        modules = values.ToDictionary(static x => x.GameId, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies the values into a new collection on each call.
    /// </summary>
    public IReadOnlyCollection<GameModuleDescriptor> GetAll() => [.. modules.Values];

    /// <summary>
    /// Unknown ids give null rather than throwing.
    /// </summary>
    public GameModuleDescriptor? Find(string gameId) => modules.TryGetValue(gameId, out GameModuleDescriptor? module) ? module : null;
}
