/*
 * Fixes the byte layout of a per-process shared-memory mapping that this client shares with native
 * code. The first 4800 bytes hold a fixed control area: a 256-byte header struct, a hit-region
 * table, command and event rings of 32-byte messages, a key-configuration block and a quick-chat
 * block. Pixel buffers start after that. Every offset here is an absolute byte position from the
 * start of the mapping. ValidateLayout compares the marshalled sizes and field offsets of the
 * header, hit-region and message structs with these constants and throws on any mismatch, so it
 * belongs before the first access to a mapping.
 */
using System;
using System.Runtime.InteropServices;

namespace ValraLor.Client.Services.GameplayHud;

/// <summary>
/// Defines the versioned shared-memory contract owned by the game HUD overlay.
/// </summary>
public static class GameHudProtocolV1
{
    /// <summary>
    /// Packs four ASCII characters with the first in the lowest byte, so a little-endian uint read
    /// at MagicOffset shows them in order; KeyConfigMagic and QuickChatMagic are built the same way
    /// for their own blocks.
    /// </summary>
    public const uint Magic = (uint)'8' | ((uint)'H' << 8) | ((uint)'U' << 16) | ((uint)'I' << 24);
    /// <summary>
    /// Version is a ushort, so it fills only the two bytes at 0x04 before HeaderSizeOffset at 0x06.
    /// </summary>
    public const ushort Version = 5;
    /// <summary>
    /// The quick-chat block at 3296 plus its 1504-byte snapshot ends exactly at 4800, which is also
    /// Buffer0Offset, so pixel data begins right after the control area.
    /// </summary>
    public const int HeaderSize = 4800;
    /// <summary>
    /// The 1510-pixel atlas has three lanes: left 0–620, center 691–819 (691 + 128) and right
    /// 890–1510 (890 + 620), leaving a 71-pixel gap on each side of the center lane.
    /// </summary>
    public const int AtlasLogicalWidth = 1510;
    public const int AtlasLogicalHeight = 720;
    public const int AtlasSideLaneWidth = 620;
    public const int AtlasRightLaneX = 890;
    public const int AtlasCenterLaneWidth = 128;
    public const int AtlasCenterLaneX = 691;
    public const double MaximumUiScale = 1.25;
    public const double MaximumRasterScale = 2.5;
    /// <summary>
    /// The minimum frame equals the atlas at raster scale 1.0, and the maximum is the atlas at
    /// MaximumRasterScale: 1510 × 2.5 = 3775 by 720 × 2.5 = 1800, with the width relation enforced
    /// by ValidateLayout.
    /// </summary>
    public const int MinimumFrameWidth = 1510;
    public const int MinimumFrameHeight = 720;
    public const int MaximumFrameWidth = 3775;
    public const int MaximumFrameHeight = 1800;
    /// <summary>
    /// At maximum size one frame needs 3775 × 1800 × 4 = 27,180,000 bytes.
    /// </summary>
    public const int BytesPerPixel = 4;
    public const long Buffer0Offset = 4800;
    /// <summary>
    /// Sixteen 32-byte hit regions from 256 span 512 bytes and end at 768, so the header struct
    /// must end exactly at 256.
    /// </summary>
    public const int HitRegionOffset = 256;
    public const int HitRegionCapacity = 16;
    public const int HitRegionSize = 32;
    /// <summary>
    /// The command ring holds 16 × 32 = 512 bytes (1024–1536), and the event ring holds 32 × 32 =
    /// 1024 bytes (2048–3072), ending where the key-config block begins.
    /// </summary>
    public const int CommandRingOffset = 1024;
    public const int CommandRingCapacity = 16;
    public const int EventRingOffset = 2048;
    public const int EventRingCapacity = 32;
    public const int MessageSize = 32;

    /// <summary>
    /// Six header words sit 4 bytes apart from 3072 to 3100. The 18 normal records of 8 bytes fill
    /// 144 bytes from 3104 to 3248, which is KeyConfigCustomOffset. The 6 custom records of 8 bytes
    /// then end at 3296, which is QuickChatOffset.
    /// </summary>
    public const int KeyConfigOffset = 3072;
    public const uint KeyConfigMagic = (uint)'8' | ((uint)'K' << 8) | ((uint)'E' << 16) | ((uint)'Y' << 24);
    /// <summary>
    /// The block's sequence word is its first word, so KeyConfigSequenceOffset equals
    /// KeyConfigOffset.
    /// </summary>
    public const int KeyConfigSequenceOffset = 3072;
    public const int KeyConfigMagicOffset = 3076;
    public const int KeyConfigGenerationOffset = 3080;
    public const int KeyConfigEnabledOffset = 3084;
    public const int KeyConfigSchemeOffset = 3088;
    public const int KeyConfigOnlyHeroOffset = 3092;
    public const int KeyConfigNormalCountOffset = 3096;
    public const int KeyConfigCustomCountOffset = 3100;
    public const int KeyConfigNormalOffset = 3104;
    public const int NormalKeyCount = 18;
    public const int NormalKeyRecordSize = 8;
    public const int CustomKeyCount = 6;
    public const int CustomKeyRecordSize = 8;
    public const int KeyConfigCustomOffset = 3248;

    /// <summary>
    /// Every quick-chat offset is derived from QuickChatOffset, so moving the block moves its
    /// fields together; the header words stop at +16 inside the 32-byte header.
    /// </summary>
    public const int QuickChatOffset = 3296;
    public const uint QuickChatMagic = (uint)'Q' | ((uint)'C' << 8) | ((uint)'H' << 16) | ((uint)'T' << 24);
    public const int QuickChatSnapshotSize = 1504;
    public const int QuickChatHeaderSize = 32;
    /// <summary>
    /// Eight 180-byte slots take 1440 bytes, from 3328 to 4768, and the 1504-byte snapshot reaches
    /// 4800.
    /// </summary>
    public const int QuickChatSlotCount = 8;
    public const int QuickChatSlotSize = 180;
    public const int QuickChatTextUnits = 84;
    public const int QuickChatSequenceOffset = QuickChatOffset;
    public const int QuickChatMagicOffset = QuickChatOffset + 4;
    public const int QuickChatGenerationOffset = QuickChatOffset + 8;
    public const int QuickChatEnabledOffset = QuickChatOffset + 12;
    public const int QuickChatCountOffset = QuickChatOffset + 16;
    public const int QuickChatSlotsOffset = QuickChatOffset + QuickChatHeaderSize;

    /// <summary>
    /// Most header fields are 4 bytes apart. SessionId spans 16 bytes (0x10–0x20), and the two
    /// heartbeats take 8 bytes each, at 0x20 and 0x28.
    /// </summary>
    public const int MagicOffset = 0x00;
    public const int VersionOffset = 0x04;
    public const int HeaderSizeOffset = 0x06;
    public const int War3ProcessIdOffset = 0x08;
    public const int InitializationStateOffset = 0x0C;
    public const int SessionIdOffset = 0x10;
    public const int PlatformHeartbeatOffset = 0x20;
    public const int PluginHeartbeatOffset = 0x28;
    public const int GenerationOffset = 0x30;
    public const int FrameSequenceOffset = 0x34;
    public const int FrontBufferOffset = 0x38;
    public const int WidthOffset = 0x3C;
    public const int HeightOffset = 0x40;
    public const int StrideOffset = 0x44;
    public const int FlagsOffset = 0x48;
    public const int ViewportXOffset = 0x4C;
    public const int ViewportYOffset = 0x50;
    public const int ViewportWidthOffset = 0x54;
    public const int ViewportHeightOffset = 0x58;
    public const int ReturnStateOffset = 0x5C;
    public const int HitRegionCountOffset = 0x60;
    /// <summary>
    /// Each ring keeps its write and read indices in adjacent words, and the drop counters for the
    /// two rings sit separately at 0x90 and 0x94.
    /// </summary>
    public const int CommandWriteOffset = 0x64;
    public const int CommandReadOffset = 0x68;
    public const int EventWriteOffset = 0x6C;
    public const int EventReadOffset = 0x70;
    public const int ConsumedFrameSequenceOffset = 0x74;
    public const int PluginStatusOffset = 0x78;
    public const int CapabilitiesOffset = 0x7C;
    public const int LifecycleOffset = 0x80;
    public const int SettingsOpenOffset = 0x84;
    public const int LastErrorOffset = 0x88;
    public const int HitRegionSequenceOffset = 0x8C;
    public const int CommandDroppedOffset = 0x90;
    public const int EventDroppedOffset = 0x94;
    public const int GameWindowOffset = 0x98;
    public const int MappingSizeOffset = 0x9C;
    public const int ActiveRenderBackendOffset = 0xA0;
    public const int ExitIntentOffset = 0xA4;
    public const int ArchiveStatusSequenceOffset = 0xA8;
    public const int ArchiveStatusOffset = 0xAC;
    public const int ArchiveRemainingSecondsOffset = 0xB0;
    public const int FrameCapacityWidthOffset = 0xB4;
    public const int FrameCapacityHeightOffset = 0xB8;
    public const int FrameBufferBytesOffset = 0xBC;
    public const int FrameViewportGenerationOffset = 0xC0;
    /// <summary>
    /// The render-timing fields run up to RenderTimingFlags at 0xFC, whose 4 bytes end at 0x100 =
    /// 256 = HitRegionOffset, so a new header field would collide with the hit-region table.
    /// </summary>
    public const int RenderTimingSequenceOffset = 0xC4;
    public const int RenderTimingSlowCountOffset = 0xC8;
    public const int RenderTimingBackendOffset = 0xCC;
    public const int RenderTimingTickLowOffset = 0xD0;
    public const int RenderTimingHookUsOffset = 0xD4;
    public const int RenderTimingComposeUsOffset = 0xD8;
    public const int RenderTimingUploadUsOffset = 0xDC;
    public const int RenderTimingPresentUsOffset = 0xE0;
    public const int RenderTimingSwapPolicyUsOffset = 0xE4;
    public const int RenderTimingMaxHookUsOffset = 0xE8;
    public const int RenderTimingMaxComposeUsOffset = 0xEC;
    public const int RenderTimingMaxUploadUsOffset = 0xF0;
    public const int RenderTimingMaxPresentUsOffset = 0xF4;
    public const int RenderTimingMaxSwapPolicyUsOffset = 0xF8;
    public const int RenderTimingFlagsOffset = 0xFC;
    /// <summary>
    /// This offset lies outside GameHudHeaderV1, right after the hit-region table (256 + 16 × 32 =
    /// 768), so ValidateLayout does not cover it.
    /// </summary>
    public const int LoadingInputStateOffset = 768;

    /// <summary>
    /// The Local\ prefix puts the name in the current session's kernel-object namespace, and the
    /// appended process id gives each game process its own mapping name; for example, process 4242
    /// ends in ".4242".
    /// </summary>
    public static string GetMappingName(int processId) => $"Local\\SELVARIO.GameHud.{processId}";

    /// <summary>
    /// Marshal.SizeOf and Marshal.OffsetOf report the unmanaged, marshalled layout, which is what
    /// the native side sees, so a reordered field or a changed field type in the structs surfaces
    /// here instead of as misread bytes.
    /// </summary>
    public static void ValidateLayout()
    {
        // The header must be exactly 256 bytes, and each field is looked up with nameof, so
        // renaming a field keeps this check compiling against the new name.
        if (Marshal.SizeOf<GameHudHeaderV1>() != HitRegionOffset
            || Marshal.SizeOf<GameHudHitRegionV1>() != HitRegionSize
            || Marshal.SizeOf<GameHudMessageV1>() != MessageSize
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.War3ProcessId)).ToInt32() != War3ProcessIdOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.InitializationState)).ToInt32() != InitializationStateOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.SessionId)).ToInt32() != SessionIdOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.PlatformHeartbeatTick64)).ToInt32() != PlatformHeartbeatOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.PluginHeartbeatTick64)).ToInt32() != PluginHeartbeatOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.Generation)).ToInt32() != GenerationOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.FrameSequence)).ToInt32() != FrameSequenceOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.FrontBuffer)).ToInt32() != FrontBufferOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.Flags)).ToInt32() != FlagsOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.ViewportX)).ToInt32() != ViewportXOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.ReturnState)).ToInt32() != ReturnStateOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.CommandWriteIndex)).ToInt32() != CommandWriteOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.EventWriteIndex)).ToInt32() != EventWriteOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.ConsumedFrameSequence)).ToInt32() != ConsumedFrameSequenceOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.PluginStatus)).ToInt32() != PluginStatusOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.Lifecycle)).ToInt32() != LifecycleOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.SettingsOpen)).ToInt32() != SettingsOpenOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.HitRegionSequence)).ToInt32() != HitRegionSequenceOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.MappingSize)).ToInt32() != MappingSizeOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.ActiveRenderBackend)).ToInt32() != ActiveRenderBackendOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.ExitIntent)).ToInt32() != ExitIntentOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.ArchiveStatusSequence)).ToInt32() != ArchiveStatusSequenceOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.ArchiveStatus)).ToInt32() != ArchiveStatusOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.ArchiveRemainingSeconds)).ToInt32() != ArchiveRemainingSecondsOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.FrameCapacityWidth)).ToInt32() != FrameCapacityWidthOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.FrameCapacityHeight)).ToInt32() != FrameCapacityHeightOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.FrameBufferBytes)).ToInt32() != FrameBufferBytesOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.FrameViewportGeneration)).ToInt32() != FrameViewportGenerationOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.RenderTimingSequence)).ToInt32() != RenderTimingSequenceOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.RenderTimingSlowCount)).ToInt32() != RenderTimingSlowCountOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.RenderTimingBackend)).ToInt32() != RenderTimingBackendOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.RenderTimingTickLow)).ToInt32() != RenderTimingTickLowOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.RenderTimingHookUs)).ToInt32() != RenderTimingHookUsOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.RenderTimingComposeUs)).ToInt32() != RenderTimingComposeUsOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.RenderTimingUploadUs)).ToInt32() != RenderTimingUploadUsOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.RenderTimingPresentUs)).ToInt32() != RenderTimingPresentUsOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.RenderTimingSwapPolicyUs)).ToInt32() != RenderTimingSwapPolicyUsOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.RenderTimingMaxHookUs)).ToInt32() != RenderTimingMaxHookUsOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.RenderTimingMaxComposeUs)).ToInt32() != RenderTimingMaxComposeUsOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.RenderTimingMaxUploadUs)).ToInt32() != RenderTimingMaxUploadUsOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.RenderTimingMaxPresentUs)).ToInt32() != RenderTimingMaxPresentUsOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.RenderTimingMaxSwapPolicyUs)).ToInt32() != RenderTimingMaxSwapPolicyUsOffset
            || Marshal.OffsetOf<GameHudHeaderV1>(nameof(GameHudHeaderV1.RenderTimingFlags)).ToInt32() != RenderTimingFlagsOffset
            || Marshal.SizeOf<GameHudHeaderV1>() > HitRegionOffset
            || MaximumFrameWidth != (int)Math.Ceiling(AtlasLogicalWidth * MaximumRasterScale))
        {
            // The method also throws when MaximumFrameWidth differs from ceil(AtlasLogicalWidth ×
            // MaximumRasterScale), which is ceil(3775.0) = 3775, so changing the atlas width or
            // the raster scale alone fails here.
            throw new InvalidOperationException("Game HUD shared-memory layout does not match the native contract.");
        }
    }
}
