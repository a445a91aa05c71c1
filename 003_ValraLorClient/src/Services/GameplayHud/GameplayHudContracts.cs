using System;
using System.Runtime.InteropServices;

namespace ValraLor.Client.Services.GameplayHud;

/// <summary>
/// Pack = 1 lays fields out in declaration order with no padding, so each offset is the sum of the
/// sizes before it: Magic 0, Version 4, HeaderSize 6, War3ProcessId 8, InitializationState 12,
/// SessionId 16, PlatformHeartbeatTick64 32. Adding, removing or reordering a field shifts every
/// later offset for any code that reads this block by offset.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct GameHudHeaderV1
{
    public uint Magic;
    public ushort Version;
    public ushort HeaderSize;
    public int War3ProcessId;
    public int InitializationState;
    public Guid SessionId;
    public long PlatformHeartbeatTick64;
    public long PluginHeartbeatTick64;
    public uint Generation;
    public uint FrameSequence;
    public uint FrontBuffer;
    public uint Width;
    public uint Height;
    public uint Stride;
    public GameHudFlags Flags;
    public int ViewportX;
    public int ViewportY;
    public int ViewportWidth;
    public int ViewportHeight;
    /// <summary>
    /// GameHudReturnState has no base type and so is int. It is still 4 bytes like the uint enums
    /// around it, and changing any enum field's base type resizes this struct.
    /// </summary>
    public GameHudReturnState ReturnState;
    public uint HitRegionCount;
    public uint CommandWriteIndex;
    public uint CommandReadIndex;
    public uint EventWriteIndex;
    public uint EventReadIndex;
    public uint ConsumedFrameSequence;
    public uint PluginStatus;
    public uint Capabilities;
    public GameHudLifecycle Lifecycle;
    public uint SettingsOpen;
    public int LastError;
    public uint HitRegionSequence;
    public uint CommandDropped;
    public uint EventDropped;
    public uint GameWindow;
    public uint MappingSize;
    public GameHudRenderBackend ActiveRenderBackend;
    public GameHudExitIntent ExitIntent;
    public uint ArchiveStatusSequence;
    public GameHudArchiveState ArchiveStatus;
    public int ArchiveRemainingSeconds;
    public uint FrameCapacityWidth;
    public uint FrameCapacityHeight;
    public uint FrameBufferBytes;
    public uint FrameViewportGeneration;
    public uint RenderTimingSequence;
    public uint RenderTimingSlowCount;
    public GameHudRenderBackend RenderTimingBackend;
    public uint RenderTimingTickLow;
    public uint RenderTimingHookUs;
    public uint RenderTimingComposeUs;
    public uint RenderTimingUploadUs;
    public uint RenderTimingPresentUs;
    public uint RenderTimingSwapPolicyUs;
    public uint RenderTimingMaxHookUs;
    public uint RenderTimingMaxComposeUs;
    public uint RenderTimingMaxUploadUs;
    public uint RenderTimingMaxPresentUs;
    public uint RenderTimingMaxSwapPolicyUs;
    public GameHudRenderSlowFlags RenderTimingFlags;
}

/// <summary>
/// Represents RenderBackend.
/// </summary>

public enum GameHudRenderBackend : uint
{
    /// <summary>
    /// Represents Unknown.
    /// </summary>
    Unknown = 0,
    /// <summary>
    /// Represents OpenGl.
    /// </summary>
    OpenGl = 1,
    /// <summary>
    /// Represents Direct3D9.
    /// </summary>
    Direct3D9 = 2
}

/// <summary>
/// Represents Lifecycle.
/// </summary>

public enum GameHudLifecycle : uint
{
    /// <summary>
    /// Values 1 to 4 have no name here, so a raw field holding one of them casts to an unnamed
    /// GameHudLifecycle.
    /// </summary>
    Unknown = 0,
    /// <summary>
    /// Represents InGame.
    /// </summary>
    InGame = 5,
    /// <summary>
    /// Represents Ending.
    /// </summary>
    Ending = 6,
    /// <summary>
    /// Represents Ended.
    /// </summary>
    Ended = 7
}

/// <summary>
/// Represents ReturnState.
/// </summary>

public enum GameHudReturnState
{
    Hidden,
    /// <summary>
    /// Represents Waiting.
    /// </summary>
    Waiting,
    /// <summary>
    /// Represents Ready.
    /// </summary>
    Ready,
    /// <summary>
    /// Represents Failed.
    /// </summary>
    Failed
}

/// <summary>
/// Represents ArchiveState.
/// </summary>

public enum GameHudArchiveState
{
    /// <summary>
    /// Hidden is 0, so a zeroed field reads as Hidden.
    /// </summary>
    Hidden,
    /// <summary>
    /// Represents Connecting.
    /// </summary>
    Connecting,
    /// <summary>
    /// Represents Synchronizing.
    /// </summary>
    Synchronizing,
    /// <summary>
    /// Represents Recovering.
    /// </summary>
    Recovering,
    /// <summary>
    /// Represents Saving.
    /// </summary>
    Saving,
    /// <summary>
    /// Represents Ready.
    /// </summary>
    Ready,
    /// <summary>
    /// Represents Failed.
    /// </summary>
    Failed
}

/// <summary>
/// Represents RenderSlowFlags.
/// </summary>

[Flags]
public enum GameHudRenderSlowFlags : uint
{
    /// <summary>
    /// One bit per timed stage, matching the five RenderTiming*Us fields of the header.
    /// </summary>
    None = 0,
    /// <summary>
    /// Represents Hook.
    /// </summary>
    Hook = 1 << 0,
    /// <summary>
    /// Represents Compose.
    /// </summary>
    Compose = 1 << 1,
    /// <summary>
    /// Represents Upload.
    /// </summary>
    Upload = 1 << 2,
    /// <summary>
    /// Represents Present.
    /// </summary>
    Present = 1 << 3,
    /// <summary>
    /// Represents SwapPolicy.
    /// </summary>
    SwapPolicy = 1 << 4
}

/// <summary>
/// Represents ExitIntent.
/// </summary>

public enum GameHudExitIntent : uint
{
    Unknown = 0,
    /// <summary>
    /// Represents WindowClose.
    /// </summary>
    WindowClose = 1,
    /// <summary>
    /// Represents HudReturn.
    /// </summary>
    HudReturn = 2,
    /// <summary>
    /// Represents PluginShutdown.
    /// </summary>
    PluginShutdown = 3
}

/// <summary>
/// Represents Flags.
/// </summary>

[Flags]
public enum GameHudFlags : uint
{
    /// <summary>
    /// These bits differ from GameHudCapabilities: FullscreenFrame is 1 &lt;&lt; 4 here and 1
    /// &lt;&lt; 8 there.
    /// </summary>
    None = 0,
    /// <summary>
    /// Represents FrameVisible.
    /// </summary>
    FrameVisible = 1 << 0,
    /// <summary>
    /// Represents PlatformReady.
    /// </summary>
    PlatformReady = 1 << 1,
    /// <summary>
    /// Represents SettingsOpen.
    /// </summary>
    SettingsOpen = 1 << 2,
    /// <summary>
    /// Represents InputEnabled.
    /// </summary>
    InputEnabled = 1 << 3,
    /// <summary>
    /// Represents FullscreenFrame.
    /// </summary>
    FullscreenFrame = 1 << 4,
}

[Flags]
public enum GameHudCapabilities : uint
{
    None = 0,
    /// <summary>
    /// Bits 1 and 2 have the same numbers as GameHudRenderBackend.OpenGl and Direct3D9. As a mask,
    /// both may be set at once (3).
    /// </summary>
    OpenGl = 1 << 0,
    Direct3D9 = 1 << 1,
    InputBridge = 1 << 2,
    SpscRings = 1 << 3,
    PremultipliedBgra = 1 << 4,
    KeyConfigSnapshot = 1 << 5,
    ReliableCommandAck = 1 << 6,
    ArchiveStatus = 1 << 7,
    FullscreenFrame = 1 << 8,
    ViewportTransactions = 1 << 9,
    RenderTiming = 1 << 10,
    LoadingInputState = 1 << 11,
    QuickChatSnapshot = 1 << 12,
    AvatarLayers = 1 << 13,
}

public enum GameHudLoadingInputState
{
    Unknown = 0,
    PressAnyKey = 1,
    LocalConfirmed = 2,
}

/// <summary>
/// Represents HudMessageType.
/// </summary>

public enum GameHudMessageType : uint
{
    /// <summary>
    /// Values fall in two blocks, 0x100 and 0x200, and None is 0.
    /// </summary>
    None = 0,
    RequestReturnToPlatform = 0x100,
    ApplySettings = 0x101,
    SetMouseLock = 0x102,
    ToggleWindowMode = 0x103,
    SetSettingsOpen = 0x104,
    ApplyKeyConfig = 0x105,
    ApplyQuickChatConfig = 0x106,
    RegionActivated = 0x200,
    KeyDown = 0x201,
    ViewportChanged = 0x202,
    CommandCompleted = 0x203,
    Pointer = 0x204,
    KeyUp = 0x205,
    LifecycleChanged = 0x206,
    ReturnStateChanged = 0x207,
    SettingsOpenChanged = 0x208,
    SightDistanceChanged = 0x209
}

[Flags]
public enum GameHudHitFlags : uint
{
    None = 0,
    ConsumeMouse = 1 << 0,
    CaptureOnDown = 1 << 1,
    ConsumeKeyboard = 1 << 2,
    /// <summary>
    /// Bit 31 (0x80000000) fits only because the base type is uint.
    /// </summary>
    Enabled = 0x80000000
}

/// <summary>
/// Eight 4-byte fields with no padding make 32 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct GameHudMessageV1
{
    public GameHudMessageType Type;
    public uint Sequence;
    public uint TickLow;
    public uint Flags;
    public int Arg0;
    public int Arg1;
    public int Arg2;
    public int Arg3;
}

/// <summary>
/// Also eight 4-byte fields, 32 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct GameHudHitRegionV1
{
    public int Id;
    public int X;
    public int Y;
    public int Width;
    public int Height;
    public GameHudHitFlags Flags;
    public uint Cursor;
    public uint Reserved;
}
