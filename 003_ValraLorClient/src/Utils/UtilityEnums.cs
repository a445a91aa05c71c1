/*
 * Outcome, state, error and stage enums for game session event delivery, page overlays, game
 * launch, patch preparation and runtime use checks; they hold no logic.
 */
namespace ValraLor.Client.Utils;

public enum GameSessionEventDeliveryOutcome
{
    InvalidSession,
    Accepted,
    ServerRejected,
    QueuedDisconnected,
    QueuedTimeout,
    QueuedException,
    SuppressedTerminal,
}

public enum PageOverlayState
{
    None,
    Loading,
    Error,
}

public enum War3LaunchError
{
    /// <summary>
    /// None is 0, so a default War3LaunchError means no error; keep it first so no new code takes
    /// 0.
    /// </summary>
    None,
    LaunchPayloadTooLong,
    NativeComponentValidationFailed,
    GameFilePreparationFailed,
    GameCompatibilityIsolationFailed,
    InvalidGameSettings,
    InjectorLibraryMissing,
    InjectorEntryPointMissing,
    InjectorArchitectureMismatch,
    NativeCreateProcessFailed,
    NativeVirtualAllocationFailed,
    NativeWriteMemoryFailed,
    NativeResolveLoadLibraryFailed,
    NativeCreateRemoteThreadFailed,
    NativeRemoteThreadTimeout,
    NativeRemoteThreadWaitFailed,
    NativeReadRemoteExitCodeFailed,
    NativeLoadLibraryFailed,
    NativeResumeThreadFailed,
    NativeBootstrapFailed,
    NativeUnknownFailure,
    UnexpectedFailure,
    PreviousWarcraftStillRunning,
    ExternalScriptCleanupFailed,
}

internal enum War3PatchPreparationState
{
    NotStarted,
    Preparing,
    Ready,
    Failed,
}

internal enum War3PatchStage
{
    /// <summary>
    /// Stages get 0 through 12 in declaration order, from ValidateLocal to CleanupProgress;
    /// reordering members renumbers them.
    /// </summary>
    ValidateLocal,
    AcquireLock,
    CheckRuntimeUse,
    CreateDirectory,
    RequestDownload,
    ReadDownload,
    WriteTemp,
    ValidateTemp,
    ReplaceTarget,
    RecordTarget,
    UpdateProgress,
    CleanupTemp,
    CleanupProgress,
}

internal enum War3RuntimeUse
{
    NotLoaded,
    NoThreads,
    Exited,
    Loaded,
    Unknown,
}
