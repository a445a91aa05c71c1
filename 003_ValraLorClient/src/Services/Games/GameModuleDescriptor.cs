using System;

namespace ValraLor.Client.Services.Games;

/// <summary>显示启动器本地登记的游戏项目；没有本地注册的项目无法启动。</summary>
public sealed record GameModuleDescriptor(
    string GameId,
    string Name,
    GameKind Kind,
    string IconKey,
    Uri? EntryUri,
    GameLaunchPolicy LaunchPolicy,
    GameRuntimeRequirement RequiredRuntime);
