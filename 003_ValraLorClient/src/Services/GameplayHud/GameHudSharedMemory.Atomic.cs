using System.Runtime.CompilerServices;

namespace ValraLor.Client.Services.GameplayHud;

/// <summary>
/// Atomic access to the 4- and 8-byte header fields that the native bridge reads and writes at
/// the same time. Offsets are from the start of the mapping and naturally aligned.
/// </summary>
internal sealed partial class GameHudSharedMemory
{
    /// <summary>Offset of the GameHudFlags word.</summary>
    private const int FlagsOffset = 72;

    private uint AtomicRead32(int offset) => Volatile.Read(ref Field<uint>(offset));

    private void AtomicWrite32(int offset, uint value) => Interlocked.Exchange(ref Field<uint>(offset), value);

    private void AtomicWrite64(int offset, long value) => Interlocked.Exchange(ref Field<long>(offset), value);

    /// <summary>Clears the clear bits, then sets the set bits, in one compare-and-swap.</summary>
    private void AtomicUpdateFlags(uint set, uint clear)
    {
        ref var flags = ref Field<uint>(FlagsOffset);
        uint current, next;
        do
        {
            current = Volatile.Read(ref flags);
            next = (current & ~clear) | set;
        }
        while (Interlocked.CompareExchange(ref flags, next, current) != current);
    }

    /// <summary>
    /// The view stays mapped until Dispose, which also ends every caller, so the address is valid
    /// for the call.
    /// </summary>
    private ref T Field<T>(int offset) where T : unmanaged
    {
        if (offset < 0 || offset + Unsafe.SizeOf<T>() > view.Capacity || offset % Unsafe.SizeOf<T>() != 0)
            throw new ArgumentOutOfRangeException(nameof(offset));
        var address = view.SafeMemoryMappedViewHandle.DangerousGetHandle() + (nint)view.PointerOffset + offset;
        return ref Unsafe.As<byte, T>(ref Unsafe.AddByteOffset(ref Unsafe.NullRef<byte>(), address));
    }
}
