namespace ValraLor.Client.Services.GameplayHud;

/// <summary>HUD 原生直渲慢帧计数与阶段耗时快照；不会包含窗口标题、进程路径或游戏内容。</summary>
internal readonly record struct GameHudRenderTimingSnapshot(
    uint SlowCount,
    GameHudRenderBackend Backend,
    uint TickLow,
    uint HookUs,
    uint ComposeUs,
    uint UploadUs,
    uint PresentUs,
    uint SwapPolicyUs,
    uint MaxHookUs,
    uint MaxComposeUs,
    uint MaxUploadUs,
    uint MaxPresentUs,
    uint MaxSwapPolicyUs,
    GameHudRenderSlowFlags Flags);
