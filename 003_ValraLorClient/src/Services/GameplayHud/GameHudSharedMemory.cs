/*
 * Connects this client to a game process's HUD bridge through a named shared memory mapping that
 * the native side creates, and exchanges frames, state and messages through fixed byte offsets in
 * it. The constructor waits for the mapping, checks its header and frame geometry, claims the
 * session slot and sends a first heartbeat. Frames are written into one of two slots after the
 * header, while the hit regions, command ring, event ring, key configuration and quick-chat blocks
 * each sit in their own offset range. Shared fields are guarded by odd/even sequence counters: an
 * odd value marks a write in progress and an even one a stable snapshot. The disposed flag and one
 * lock shared by heartbeat, frame hiding, frame publication and disposal keep those writers from
 * interleaving.
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using ValraLor.Client.Diagnostics;

namespace ValraLor.Client.Services.GameplayHud;

/// <summary>
/// Attaches to the game's native HUD bridge through its shared memory mapping.
/// </summary>
internal sealed partial class GameHudSharedMemory : IDisposable
{
    /// <summary>
    /// Owns the named mapping; it is disposed after the view, both in Dispose and when construction
    /// fails.
    /// </summary>
    private readonly MemoryMappedFile mapping;
    /// <summary>
    /// Accessor over the whole mapping, because the offsets 0 and 0 passed when it is created mean
    /// the full mapping, starting at its beginning. Every offset used in this class is relative to
    /// the start of this view.
    /// </summary>
    private readonly MemoryMappedViewAccessor view;
    /// <summary>
    /// Set only inside Dispose while the lock is held. Public members check it first and return
    /// defaults, false or nothing once it is set, or throw ObjectDisposedException in the frame
    /// publication path.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// Taken by UpdateHeartbeat, HideFrame, TryPublishFrame and Dispose, so a heartbeat, a hide or
    /// a shutdown cannot interleave with the steps of a frame publication.
    /// </summary>
    private readonly object framePublicationSync = new();

    /// <summary>
    /// Construction order matters: the layout is checked before offsets are used, the mapping is
    /// opened with a retry loop, then the view is created and the header is verified. If any later
    /// step throws, the resources already acquired are released before the exception is rethrown,
    /// so a failed constructor leaves no open handles.
    /// </summary>
    public GameHudSharedMemory(int gameProcessId, Guid sessionId)
    {
        GameProcessId = gameProcessId;
        GameHudProtocolV1.ValidateLayout();
        MappingName = GameHudProtocolV1.GetMappingName(gameProcessId);
        mapping = OpenExistingMapping(MappingName);
        try
        {
            // Offset 0 with size 0 maps the entire mapping, so the view's Capacity reflects
            // whatever size the native side created.
            view = mapping.CreateViewAccessor(0, 0, MemoryMappedFileAccess.ReadWrite);
        }
        catch
        {
            mapping.Dispose();
            throw;
        }

        try
        {
            // Throws InvalidDataException on a header mismatch or a foreign session; the catch
            // below then disposes both view and mapping.
            AttachCompatibleHeader(gameProcessId, sessionId);
            UpdateHeartbeat();
        }
        catch
        {
            view.Dispose();
            mapping.Dispose();
            throw;
        }
    }

    public string MappingName { get; }
    internal int GameProcessId { get; }

    /// <summary>
    /// An odd value means the client is in the middle of writing a frame; an even value is the last
    /// completed publication.
    /// </summary>
    internal uint PublishedFrameSequence => AtomicRead32(52);

    /// <summary>
    /// The 32-bit value is reinterpreted as a signed int before widening, so on 64-bit a value with
    /// the top bit set becomes a negative handle rather than a large positive one.
    /// </summary>
    internal IntPtr GameWindow => new(unchecked((int)AtomicRead32(152)));

    /// <summary>Largest frame width the native bridge accepted and provisioned for this session.</summary>
    public int MaxFrameWidth { get; private set; }

    /// <summary>Largest frame height the native bridge accepted and provisioned for this session.</summary>
    public int MaxFrameHeight { get; private set; }

    /// <summary>Runtime-negotiated byte size of each double-buffer slot.</summary>
    public int FrameBufferBytes { get; private set; }

    /// <summary>Runtime-negotiated mapping size derived from the native protocol header.</summary>
    public long MappingCapacity { get; private set; }

    /// <summary>Feature bits published by the native bridge.</summary>
    public GameHudCapabilities Capabilities => disposed
        ? GameHudCapabilities.None
        : (GameHudCapabilities)AtomicRead32(124);

    /// <summary>
    /// Requires every requested bit: for example, asking for two combined flags returns false if
    /// only one of them is published.
    /// </summary>
    public bool Supports(GameHudCapabilities capability) => (Capabilities & capability) == capability;

    /// <summary>
    /// Interactive input requires the input bridge and support for the render backend
    /// the native side selected.
    /// </summary>
    public bool SupportsInteractiveHud
    {
        get
        {
            // After disposal the view must not be touched, so this returns false without reading.
            if (disposed)
            {
                return false;
            }

            var capabilities = Capabilities;
            // Backend selection published by the native side; any value other than the two
            // recognised backends yields false below.
            var backend = (GameHudRenderBackend)AtomicRead32(160);
            bool hasCompatibleInput = backend switch
            {
                GameHudRenderBackend.OpenGl => (capabilities & GameHudCapabilities.OpenGl) != 0,
                GameHudRenderBackend.Direct3D9 => (capabilities & GameHudCapabilities.Direct3D9) != 0,
                _ => false
            };
            // For example, an OpenGl backend with InputBridge set but no OpenGl capability bit
            // returns false.
            return ((capabilities & GameHudCapabilities.InputBridge) != 0) && hasCompatibleInput;
        }
    }

    /// <summary>
    /// Polls every 20 ms for up to 15 seconds because the game may not have created the mapping
    /// yet. Only FileNotFoundException is retried; any other exception from OpenExisting propagates
    /// immediately.
    /// </summary>
    private static MemoryMappedFile OpenExistingMapping(string mappingName)
    {
        var waitStopwatch = System.Diagnostics.Stopwatch.StartNew();

        while (waitStopwatch.Elapsed < TimeSpan.FromSeconds(15))
        {
            try
            {
                return MemoryMappedFile.OpenExisting(mappingName, MemoryMappedFileRights.ReadWrite);
            }
            catch (FileNotFoundException)
            {
                Thread.Sleep(20);
            }
        }

        throw new FileNotFoundException("The native Game HUD bridge did not publish its shared mapping.", mappingName);
    }

    /// <summary>
    /// Verifies that the mapping matches what this client expects, stores the negotiated frame
    /// limits in properties, and binds the mapping to this session.
    /// </summary>
    private void AttachCompatibleHeader(int gameProcessId, Guid sessionId)
    {
        // 4800 is the header size; the frame slots start at that offset, so a smaller view cannot
        // hold the fixed fields read here.
        if (view.Capacity < 4800)
        {
            throw new InvalidDataException("Game HUD mapping is smaller than its protocol header.");
        }

        // Wait briefly for the native bridge to finish publishing its header.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Polls for up to 2 seconds. State 2 together with the marker at offset 0 means the header
        // is published; 0 or 1 keeps waiting. On timeout the loop just ends and the full check
        // below throws, because the state is still not 2.
        while (stopwatch.Elapsed < TimeSpan.FromSeconds(2))
        {
            uint header = AtomicRead32(12);
            if (header == 2 && AtomicRead32(0) == 0x49554838u)
            {
                break;
            }

            // Any state above 2 is not a valid initialization state, so the client fails fast
            // instead of waiting out the timeout.
            if (header > 2)
            {
                throw new InvalidDataException("Game HUD mapping reported an invalid initialization state.");
            }

            Thread.Sleep(10);
        }

        uint maxPayload = view.ReadUInt32(156);
        uint maxWidth = view.ReadUInt32(180);
        uint maxHeight = view.ReadUInt32(184);
        uint frameStride = view.ReadUInt32(188);
        // Only geometries inside these fixed width and height ranges are accepted. Outside them,
        // both expected sizes become -1, which can never match the uint fields, so the check below
        // rejects the mapping.
        bool geometryIsExact = maxWidth is >= 1510 and <= 3775
            && maxHeight is >= 720 and <= 1800;
        // Four bytes per pixel. For example, 1920 by 1080 gives 1920 × 1080 × 4 = 8,294,400 bytes
        // per slot.
        long expectedFrame = geometryIsExact
            ? checked((long)maxWidth * maxHeight * 4)
            : -1;
        // Header plus two frame slots: 4800 + 2 × 8,294,400 = 16,593,600 bytes for the 1920 by
        // 1080 case.
        long expectedMapping = expectedFrame > 0
            ? checked(4800 + (2L * expectedFrame))
            : -1;
        // Each field must match exactly: the marker, the ready state, the two version/size fields,
        // the owning process id, the frame stride, the total payload size, and a view at least as
        // large as that payload.
        if (AtomicRead32(0) != 0x49554838u
            || AtomicRead32(12) != 2
            || view.ReadUInt16(4) != 5
            || view.ReadUInt16(6) != 4800
            || view.ReadInt32(8) != gameProcessId
            || !geometryIsExact
            || frameStride != expectedFrame
            || maxPayload != expectedMapping
            || view.Capacity < expectedMapping)
        {
            throw new InvalidDataException("Existing Game HUD mapping has an incompatible protocol header.");
        }

        // These values are cached only after validation. TryPublishFrame relies on them for its
        // bounds and for the slot offsets.
        MaxFrameWidth = checked((int)maxWidth);
        MaxFrameHeight = checked((int)maxHeight);
        FrameBufferBytes = checked((int)frameStride);
        MappingCapacity = expectedMapping;

        // The session GUID occupies bytes 16 to 31 of the header.
        byte[] sessionBytes = new byte[16];
        view.ReadArray(16, sessionBytes, 0, sessionBytes.Length);
        var payloadSession = new Guid(sessionBytes);
        if (payloadSession == Guid.Empty)
        {
            // A bridge that has not stamped a session leaves the slot empty; claim it for this session.
            view.WriteArray(16, sessionId.ToByteArray(), 0, 16);
        }
        else if (payloadSession != sessionId)
        {
            // A mapping already stamped with a different session GUID is refused, so two sessions
            // never share one bridge.
            throw new InvalidDataException("Existing Game HUD mapping belongs to another game session.");
        }
    }

    /// <summary>
    /// Stores the current tick count at offset 32 and updates the flags word. Dispose writes 0 to
    /// the same field, which separates a shut-down client from a live one.
    /// </summary>
    public void UpdateHeartbeat()
    {
        // Serialize heartbeat with frame publication so it never races a frame being written.
        lock (framePublicationSync)
        {
            // Called from the constructor and afterwards; after disposal it must not write into a
            // released view.
            if (disposed)
            {
                return;
            }

            AtomicWrite64(32, Environment.TickCount64);
            AtomicUpdateFlags(2u, 0u);
        }
    }

    /// <summary>Reads the native viewport transaction via a seqlock.</summary>
    public GameHudViewportSnapshot ReadViewport()
    {
        // Returns the default snapshot, whose generation is 0, both when disposed and when no
        // stable read was obtained.
        if (disposed)
        {
            return default;
        }

        // Without viewport transactions, odd generations are not treated as in-progress writes,
        // and only the before/after equality is checked.
        bool hasTransactions = Supports(GameHudCapabilities.ViewportTransactions);
        // Three immediate attempts with no sleep; a writer that stays busy longer makes this
        // return the default snapshot.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            uint generation = AtomicRead32(48);
            // Generation 0 means no viewport has been published yet.
            if (generation == 0)
            {
                continue;
            }

            // Transaction-less native bridges have no writer fence to validate.
            if (hasTransactions && (generation & 1) != 0)
            {
                continue;
            }

            // The barriers keep the four viewport fields from being read before the first
            // generation read or after the second one.
            Thread.MemoryBarrier();
            var snapshot = new GameHudViewportSnapshot(
                view.ReadInt32(76),
                view.ReadInt32(80),
                view.ReadInt32(84),
                view.ReadInt32(88),
                generation);
            Thread.MemoryBarrier();

            uint generationAfter = AtomicRead32(48);
            // The snapshot is kept only if no writer ran in between. For example, reading 6 before
            // and 8 after means the values may be mixed, so the loop retries.
            if (generation == generationAfter && (!hasTransactions || (generationAfter & 1) == 0))
            {
                return snapshot;
            }
        }

        return default;
    }

    /// <summary>Reads game-native return state and plugin lifecycle.</summary>
    public (GameHudReturnState ReturnState, GameHudLifecycle Lifecycle) ReadPluginState()
    {
        if (disposed)
        {
            return default;
        }

        // Plain pair of reads with no sequence check, so the two values may come from different
        // native updates.
        return ((GameHudReturnState)AtomicRead32(92),
            (GameHudLifecycle)AtomicRead32(128));
    }

    /// <summary>Reads the native runtime and loading state.</summary>
    public GameHudRuntimeSnapshot ReadRuntimeSnapshot()
    {
        if (disposed)
        {
            return default;
        }

        // Archive state is read under its own sequence counter; a failed read yields the default,
        // not an exception.
        var (archiveState, archiveSignerCount) = ReadArchiveStatus();

        var loadingInputState = GameHudLoadingInputState.Unknown;
        // The loading input field is only trusted when the capability is published, and only the
        // two recognised values are passed on; every other value is reported as Unknown.
        if (Supports(GameHudCapabilities.LoadingInputState))
        {
            var state = (GameHudLoadingInputState)AtomicRead32(768);
            if (state is GameHudLoadingInputState.PressAnyKey or GameHudLoadingInputState.LocalConfirmed)
            {
                loadingInputState = state;
            }
        }

        return new GameHudRuntimeSnapshot(
            (GameHudReturnState)AtomicRead32(92),
            archiveState,
            archiveSignerCount,
            (GameHudLifecycle)AtomicRead32(128),
            (GameHudRenderBackend)AtomicRead32(160),
            (GameHudExitIntent)AtomicRead32(164),
            loadingInputState,
            AtomicRead32(120),
            (int)AtomicRead32(136));
    }

    /// <summary>
    /// Seqlock read on the counter at offset 168. Unlike the viewport read, a zero counter is
    /// accepted as stable.
    /// </summary>
    private (GameHudArchiveState State, int SignerCount) ReadArchiveStatus()
    {
        for (int attempt = 0; attempt < 3; attempt++)
        {
            uint before = AtomicRead32(168);
            // Odd means the native side is mid-update, so this attempt is skipped.
            if ((before & 1) != 0)
            {
                continue;
            }

            var state = (GameHudArchiveState)AtomicRead32(172);
            int signerCount = unchecked((int)AtomicRead32(176));
            Thread.MemoryBarrier();
            uint after = AtomicRead32(168);
            // For example, 4 before and 4 after is accepted, while 4 before and 6 after is
            // retried.
            if (before == after && (after & 1) == 0)
            {
                return (state, signerCount);
            }
        }

        // Treat a read/native publication race as unknown.
        return default;
    }

    /// <summary>Reads the native drop counters.</summary>
    public (uint Added, uint Removed) ReadDropCounters()
    {
        if (disposed)
        {
            return default;
        }

        // Added and removed counters are read separately, so they are not guaranteed to be from
        // the same instant.
        return (AtomicRead32(144), AtomicRead32(148));
    }

    /// <summary>Reads native render timings; returns true when slow frames were recorded.</summary>
    public bool TryReadRenderTiming(out GameHudRenderTimingSnapshot snapshot)
    {
        // Starts from the default so that every false return leaves a zeroed snapshot, except the
        // case of a stable read with no slow frames.
        snapshot = default;
        if (disposed || !Supports(GameHudCapabilities.RenderTiming))
        {
            return false;
        }

        for (int attempt = 0; attempt < 3; attempt++)
        {
            uint generation = AtomicRead32(196);
            // Zero means nothing has been recorded and odd means a write is in progress; either
            // one skips this attempt.
            if (generation == 0 || (generation & 1) != 0)
            {
                continue;
            }

            snapshot = new GameHudRenderTimingSnapshot(
                AtomicRead32(200),
                (GameHudRenderBackend)AtomicRead32(204),
                AtomicRead32(208),
                AtomicRead32(212),
                AtomicRead32(216),
                AtomicRead32(220),
                AtomicRead32(224),
                AtomicRead32(228),
                AtomicRead32(232),
                AtomicRead32(236),
                AtomicRead32(240),
                AtomicRead32(244),
                AtomicRead32(248),
                (GameHudRenderSlowFlags)AtomicRead32(252));

            Thread.MemoryBarrier();
            uint after = AtomicRead32(196);
            if (generation == after && (after & 1) == 0)
            {
                // A stable snapshot with SlowCount 0 returns false but still leaves the filled
                // snapshot in the out parameter.
                return snapshot.SlowCount > 0;
            }
        }

        // After three unstable attempts any partially read snapshot is discarded.
        snapshot = default;
        return false;
    }

    /// <summary>Reads native input flags and whether settings capture input.</summary>
    public (GameHudFlags NativeFlags, bool SettingsCaptured) ReadInputState()
    {
        if (disposed)
        {
            return default;
        }

        // The flags and the settings word are read separately, without a sequence check.
        return ((GameHudFlags)AtomicRead32(72),
            AtomicRead32(132) != 0);
    }

    /// <summary>
    /// Clears the frame-related flag bits, the settings-capture word and the hit-region count, then
    /// resets the frame counters, all under the frame lock so it cannot cut into a publication.
    /// </summary>
    public void HideFrame()
    {
        lock (framePublicationSync)
        {
            if (disposed)
            {
                return;
            }

            AtomicUpdateFlags(2u, 31u);
            view.Write(132, 0u);
            view.Write(96, 0u);
            AbandonOutstandingFrame();
        }
    }

    /// <summary>
    /// Writes both the settings-capture word and the matching flag bit. Unlike HideFrame, this does
    /// not take the frame lock.
    /// </summary>
    public void SetSettingsOpen(bool open)
    {
        if (disposed)
        {
            return;
        }

        AtomicWrite32(132, open ? 1u : 0u);
        AtomicUpdateFlags(open ? 4u : 0u, 4u);
    }

    /// <summary>
    /// Clears the settings-capture word and passes 12 as the second argument to the flag update,
    /// with 0 as the value.
    /// </summary>
    public void SuspendInput()
    {
        if (disposed)
        {
            return;
        }

        AtomicWrite32(132, 0u);
        AtomicUpdateFlags(0u, 12u);
    }

    public bool CanPublishFrame()
    {
        // A new frame may be written only after the native side has copied the last sequence
        // number (offset 52) into its consumed field (offset 116).
        return !disposed && AtomicRead32(52) == AtomicRead32(116);
    }

    /// <summary>
    /// Returns false when the frame should simply be dropped (a busy consumer or a changed
    /// viewport). It throws on disposal or invalid geometry. On success, the out value is the
    /// hit-region generation this frame published.
    /// </summary>
    public bool TryPublishFrame(byte[] pixels, int width, int height, int stride,
        GameHudFlags flags, IReadOnlyList<GameHudHitRegionV1> hitRegions,
        uint viewportGeneration, out uint hitRegionGeneration)
    {
        hitRegionGeneration = 0;
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(pixels);
        // Invalid supplier geometry is an API contract error.
        if (width <= 0 || width > MaxFrameWidth || height <= 0 || height > MaxFrameHeight
            || stride != width * 4 || pixels.Length < stride * height
            || hitRegions.Count > 16)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "HUD frame is outside the negotiated bounds.");
        }

        lock (framePublicationSync)
        {
            // Checked again under the lock, because Dispose may have run between the first check
            // and acquiring the lock.
            ObjectDisposedException.ThrowIf(disposed, this);

            // An unchanged viewport generation proves the render thread is still in the same device
            // window; the final check below closes the race in which a resize starts after we
            // started publishing this frame.
            bool usesViewportTransaction = Supports(GameHudCapabilities.ViewportTransactions)
                && (flags & GameHudFlags.FullscreenFrame) == 0;
            if (usesViewportTransaction)
            {
                // The caller's generation must be nonzero, even and still current. A 0 or odd
                // value, or one that no longer matches offset 48, means the viewport is unsettled
                // or has changed.
                if (viewportGeneration == 0 || (viewportGeneration & 1) != 0
                    || AtomicRead32(48) != viewportGeneration)
                {
                    return false;
                }
            }

            // Skip the frame while the native side has not consumed the previous one.
            uint nativeSequence = AtomicRead32(52);
            uint lastConsumed = AtomicRead32(116);
            if (nativeSequence != lastConsumed)
            {
                return false;
            }

            // Picks the slot that is not currently displayed. For example, if the active index is
            // 0, the new frame goes to slot 1 at offset 4800 + FrameBufferBytes.
            uint inactiveIndex = (AtomicRead32(56) & 1) ^ 1;
            // Write the inactive slot, then increment the sequence to expose its geometry.
            long inactiveOffset = 4800 + (inactiveIndex * FrameBufferBytes);
            view.WriteArray(inactiveOffset, pixels, 0, stride * height);
            // A resize during the pixel copy aborts before any counter changes, so the native side
            // still sees the previous frame as current.
            if (usesViewportTransaction && AtomicRead32(48) != viewportGeneration)
            {
                return false;
            }

            // Sequences advance in steps of 2, so published values stay even. For example, 4
            // becomes 6 with 5 as the in-progress marker. A wrap to 0 is skipped: 0xFFFFFFFE
            // becomes 2, with marker 1.
            uint nextSequence = nativeSequence + 2;
            if (nextSequence == 0)
            {
                nextSequence = 2;
            }

            // An odd in-progress marker prevents the native side from consuming inconsistent
            // dimensions/stride while they are being updated.
            AtomicWrite32(52, nextSequence - 1);
            Thread.MemoryBarrier();

            // The hit-region generation follows the same odd/even scheme. An odd leftover such as
            // 7 is first rounded up to 8, giving a final value of 10 with marker 9.
            uint nextHitRegionGeneration = AtomicRead32(140);
            if ((nextHitRegionGeneration & 1) != 0)
            {
                nextHitRegionGeneration++;
            }

            hitRegionGeneration = nextHitRegionGeneration + 2;
            if (hitRegionGeneration == 0)
            {
                hitRegionGeneration = 2;
            }

            AtomicWrite32(140, hitRegionGeneration - 1);
            Thread.MemoryBarrier();

            for (int index = 0; index < hitRegions.Count; index++)
            {
                var region = hitRegions[index];
                // Each region records the viewport generation it was laid out for, or 0 for
                // fullscreen frames.
                region.Reserved = usesViewportTransaction ? viewportGeneration : 0;
                view.Write(256 + (index * 32), ref region);
            }

            // Geometry, region count, flags and the active index are written while both counters
            // are odd, so the native side cannot combine the new geometry with the old slot.
            view.Write(60, (uint)width);
            view.Write(64, (uint)height);
            view.Write(68, (uint)stride);
            AtomicWrite32(192, usesViewportTransaction ? viewportGeneration : 0);
            view.Write(96, (uint)hitRegions.Count);
            AtomicUpdateFlags((uint)flags | 2u, 31u);
            AtomicWrite32(132,
                flags.HasFlag(GameHudFlags.SettingsOpen) ? 1u : 0u);
            // Switching the active index comes last before the even sequence, which is the point
            // where the new slot becomes the displayed one.
            AtomicWrite32(56, inactiveIndex);
            Thread.MemoryBarrier();
            // Publishing the even frame sequence marks the frame ready; the hit-region generation
            // is finished right after it.
            AtomicWrite32(52, nextSequence);
            Thread.MemoryBarrier();
            AtomicWrite32(140, hitRegionGeneration);

            // A viewport change during publication makes the caller retry.
            if (usesViewportTransaction
                && AtomicRead32(48) != viewportGeneration)
            {
                hitRegionGeneration = 0;
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Drains the 32-entry event ring at offset 2048. The native side advances the head at 108, and
    /// this client advances the tail at 112.
    /// </summary>
    public IReadOnlyList<GameHudMessageV1> ReadEvents()
    {
        if (disposed)
        {
            return Array.Empty<GameHudMessageV1>();
        }

        uint publishedHead = AtomicRead32(108);
        uint tail = AtomicRead32(112);
        if (tail == publishedHead)
        {
            return Array.Empty<GameHudMessageV1>();
        }

        // Unsigned subtraction handles counter wraparound. For example, head 2 and tail 0xFFFFFFFE
        // give 4 pending events.
        uint totalPending = publishedHead - tail;
        // For example, head 40 and tail 3 give 37 pending, so the tail moves to 8. The 32 newest
        // events are read, from slot 8 through slot 7.
        if (totalPending > 32)
        {
            // Drop the oldest events beyond the ring's capacity.
            tail = publishedHead - 32;
        }

        var messages = new List<GameHudMessageV1>((int)(publishedHead - tail));
        while (tail != publishedHead)
        {
            // Each slot is 32 bytes, so the ring spans offsets 2048 to 3071.
            uint slot = tail % 32;
            view.Read(2048 + (slot * 32), out GameHudMessageV1 message);
            messages.Add(message);
            tail++;
        }

        // Use an explicit fence so reading the payload is not reordered across the tail update.
        Thread.MemoryBarrier();
        // Publishing the new tail frees these slots for the native writer, which is why it happens
        // only after every payload has been read.
        AtomicWrite32(112, tail);
        return messages;
    }

    /// <summary>Reports whether the command ring can accept the given number of commands.</summary>
    public bool HasCommandCapacity(int commandCount)
    {
        // No more than 16 commands are ever accepted, because that is the ring size.
        if (disposed || commandCount < 0 || commandCount > 16)
        {
            return false;
        }

        uint command = AtomicRead32(100);
        uint tail = AtomicRead32(104);
        // Counts occupied slots plus the new commands. For example, command 20 and tail 10 leave
        // 10 used slots: adding 6 gives 16 and is accepted, while adding 7 gives 17 and is
        // refused.
        return unchecked((uint)((int)(command - tail) + commandCount)) <= 16;
    }

    /// <summary>
    /// Publishes the native key configuration. <paramref name="schemeIndex"/> is the raw 0/1/2
    /// scheme index, which differs from PlatformConfig.enabledKeyIndex's disabled-zero value.
    /// </summary>
    public bool TryPublishKeyConfig(ValraLor.Client.Models.PlatformConfig config, int schemeIndex, out uint generation)
        => TryPublishKeyConfig(config, schemeIndex, out generation, out _);

    /// <summary>
    /// Writes the selected key scheme into the block starting at 3072 under a seqlock, then queues
    /// an ApplyKeyConfig command that carries the new generation.
    /// </summary>
    public bool TryPublishKeyConfig(ValraLor.Client.Models.PlatformConfig config, int schemeIndex,
        out uint generation, out uint commandSequence)
    {
        generation = 0;
        commandSequence = 0;
        if (disposed || schemeIndex is < 0 or >= 3 || config.KeyConfig.Count <= schemeIndex)
        {
            return false;
        }

        var key = config.KeyConfig[schemeIndex];
        var normals = new ValraLor.Client.Models.NormalKey[18];
        // Entries are placed by their 1-based index. Indexes outside 1 to 18 are ignored, a
        // duplicate index keeps the last entry, and missing indexes stay null and are written as
        // zeros.
        foreach (var item in key.normalKeys)
        {
            int itemIndex = item.index;
            if (itemIndex is >= 1 and <= 18)
            {
                normals[item.index - 1] = item;
            }
        }

        var customs = new ValraLor.Client.Models.CustomKey[6];
        foreach (var item in key.customKeys)
        {
            int itemIndex = item.index;
            if (itemIndex is >= 1 and <= 6)
            {
                customs[item.index - 1] = item;
            }
        }

        // Seqlock: the generation stays odd while the snapshot is written so the consumer
        // never adopts an intermediate configuration.
        uint start = AtomicRead32(3072);
        // An odd leftover counter is rounded up first. For example, a start of 5 becomes 6, then 7
        // is written during the update and 8 at the end.
        if ((start & 1) != 0) start++;
        AtomicWrite32(3072, start + 1);
        Thread.MemoryBarrier();

        // The configuration generation increases by one per publication and skips 0 on wrap, so 0
        // can always mean nothing published.
        generation = AtomicRead32(3080) + 1;
        if (generation == 0) generation = 1;

        view.Write(3076, 0x59454B38u);
        view.Write(3080, generation);
        view.Write(3084,
            config.enabledKeyIndex == schemeIndex + 1 ? 1 : 0);
        view.Write(3088, schemeIndex);
        view.Write(3092, key.onlyToHero ? 1 : 0);
        view.Write(3096, 18);
        view.Write(3100, 6);
        for (int index = 0; index < normals.Length; index++)
        {
            // Normal keys use 18 entries of 8 bytes at offsets 3104 to 3247. Each entry holds a
            // key code clamped to 0..255 and a fast flag.
            int item = 3104 + index * 8;
            var source = normals[index];
            view.Write(item, Math.Clamp(source?.key ?? 0, 0, 255));
            view.Write(item + sizeof(int), source?.fast == true ? 1 : 0);
        }

        for (int index = 0; index < customs.Length; index++)
        {
            // Custom keys use 6 entries of 8 bytes at offsets 3248 to 3295, directly before the
            // quick-chat block.
            int item = 3248 + index * 8;
            var source = customs[index];
            view.Write(item, Math.Clamp(source?.origin ?? 0, 0, 255));
            view.Write(item + sizeof(int), Math.Clamp(source?.@new ?? 0, 0, 255));
        }

        Thread.MemoryBarrier();
        AtomicWrite32(3072, start + 2);
        // The returned result reflects only whether the command was queued; the configuration
        // block is already published even if the ring is full.
        return TryWriteCommand(GameHudMessageType.ApplyKeyConfig, out commandSequence,
            unchecked((int)generation));
    }

    /// <summary>Publishes the quick-chat snapshot to the native bridge.</summary>
    public bool TryPublishQuickChatConfig(ValraLor.Client.Models.PlatformConfig config,
        out uint generation, out uint commandSequence)
    {
        generation = 0;
        commandSequence = 0;
        // Any entry whose content fails validation (a null entry counts as empty content) rejects
        // the whole publication before anything is written.
        if (disposed || config.quickChats.Any(item => !ValraLor.ServerCommon.QuickChatRules.IsValidContent(item?.content ?? string.Empty)))
        {
            return false;
        }

        uint start = AtomicRead32(3296);
        // Same seqlock scheme as the key configuration, using the counter at 3296 and the
        // generation at 3304.
        if ((start & 1) != 0) start++;
        AtomicWrite32(3296, start + 1);
        Thread.MemoryBarrier();
        generation = AtomicRead32(3304) + 1;
        if (generation == 0) generation = 1;

        view.Write(3300, 0x54484351u);
        view.Write(3304, generation);
        view.Write(3308, config.quickChatEnabled ? 1 : 0);
        view.Write(3312, 8);
        view.Write(3316, 0);
        view.Write(3320, 0);
        view.Write(3324, 0);
        // Always writes exactly 8 entries; missing ones are written with key 0, modifiers 0 and
        // length 0.
        for (int index = 0; index < 8; index++)
        {
            var item = config.quickChats.ElementAtOrDefault(index);
            int key = Math.Clamp(item?.key ?? 0, 0, 0xFF);
            // Modifiers are kept to the low three bits, and they are forced to 0 when the key is
            // 0.
            int modifiers = key == 0 ? 0 : (item?.modifiers ?? 0) & 7;
            string content = item?.content ?? string.Empty;
            // Content is truncated to 84 UTF-16 code units; the rest of the 84-unit buffer is
            // zero-filled.
            int length = Math.Min(content.Length, 84);
            var characters = new ushort[84];
            for (int character = 0; character < length; character++)
            {
                characters[character] = content[character];
            }

            // Each entry is 180 bytes: key, modifiers and length (4 bytes each) plus 168 bytes of
            // text. Eight entries end at 4768, inside the 4800-byte header.
            int offset = 3328 + index * 180;
            view.Write(offset, key);
            view.Write(offset + 4, modifiers);
            view.Write(offset + 8, length);
            view.WriteArray(offset + 12, characters, 0, characters.Length);
        }

        Thread.MemoryBarrier();
        AtomicWrite32(3296, start + 2);
        return TryWriteCommand(GameHudMessageType.ApplyQuickChatConfig, out commandSequence, unchecked((int)generation));
    }

    public bool TryWriteCommand(GameHudMessageType type, int arg0 = 0, int arg1 = 0, int arg2 = 0, int arg3 = 0)
        => TryWriteCommand(type, out _, arg0, arg1, arg2, arg3);

    /// <summary>
    /// Single-producer ring of 16 slots at offset 1024. The client advances the command counter at
    /// 100, and the native side advances the tail at 104.
    /// </summary>
    public bool TryWriteCommand(GameHudMessageType type, out uint commandSequence,
        int arg0 = 0, int arg1 = 0, int arg2 = 0, int arg3 = 0)
    {
        commandSequence = 0;
        if (disposed)
        {
            return false;
        }

        // The native bridge is this ring's only consumer; this client is the only producer.
        uint command = AtomicRead32(100);
        uint tail = AtomicRead32(104);
        // The unsigned difference is the number of unconsumed commands; 16 means the ring is full.
        if (command - tail >= 16)
        {
            return false;
        }

        var message = new GameHudMessageV1
        {
            Type = type,
            Sequence = command + 1,
            TickLow = unchecked((uint)Environment.TickCount64),
            Arg0 = arg0,
            Arg1 = arg1,
            Arg2 = arg2,
            Arg3 = arg3
        };
        // For example, command 17 uses slot 1 at offset 1056, and the message carries sequence 18.
        uint queueSlot = command % 16;
        view.Write(1024 + (queueSlot * 32), ref message);
        // The message must be fully in memory before the counter advance makes it visible to the
        // consumer.
        Thread.MemoryBarrier();
        AtomicWrite32(100, command + 1);
        commandSequence = message.Sequence;
        return true;
    }

    /// <summary>
    /// Called only while the frame lock is held, from HideFrame and Dispose. It leaves the frame
    /// sequence even and equal to the consumed field, so CanPublishFrame becomes true again.
    /// </summary>
    private void AbandonOutstandingFrame()
    {
        // Make the frame and hit-region sequences even, then mark the last frame consumed so a
        // fresh handshake can start without waiting on an abandoned producer state.
        uint nativeSequence = AtomicRead32(52);
        // For example, a sequence left at 5 by an interrupted publication becomes 6. An odd
        // 0xFFFFFFFF would wrap to 0 and is set to 2 instead.
        if ((nativeSequence & 1) != 0)
        {
            nativeSequence++;
            if (nativeSequence == 0)
            {
                nativeSequence = 2;
            }

            AtomicWrite32(52, nativeSequence);
        }

        uint nativeRegionGeneration = AtomicRead32(140);
        if ((nativeRegionGeneration & 1) != 0)
        {
            nativeRegionGeneration++;
            if (nativeRegionGeneration == 0)
            {
                nativeRegionGeneration = 2;
            }

            AtomicWrite32(140, nativeRegionGeneration);
        }

        Thread.MemoryBarrier();
        // Writing the consumed field last lets the next TryPublishFrame start without waiting for
        // the native side.
        AtomicWrite32(116, nativeSequence);
        Thread.MemoryBarrier();
    }

    public void Dispose()
    {
        lock (framePublicationSync)
        {
            if (disposed)
            {
                return;
            }

            // Set before the shared writes, so any other member that checks the flag from now on
            // returns early.
            disposed = true;
            try
            {
                // Clears the flags, the settings word and the hit-region count, resets the
                // counters, and zeroes the heartbeat at offset 32.
                AtomicUpdateFlags(0u, 31u);
                view.Write(132, 0u);
                view.Write(96, 0u);
                AbandonOutstandingFrame();
                AtomicWrite64(32, 0);
            }
            catch (Exception error)
            {
                // A failure while writing the shutdown state is logged, and the view and mapping
                // are still released below.
                ClientDebugLog.WriteError("client-hud-shared-memory-shutdown-failed", error);
            }

            view.Dispose();
            mapping.Dispose();
        }
    }
}
