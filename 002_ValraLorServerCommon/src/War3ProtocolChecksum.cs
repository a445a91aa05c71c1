/*
 * Checksums used on the Warcraft 3 wire protocol: the standard reflected CRC-32, a 16-bit action
 * checksum cut from it, a running XOR-and-rotate-left checksum, and a raw SHA-1 digest. The CRC
 * and XOR routines come as Append functions so a caller can feed data in chunks and carry the
 * running value between calls. A CRC stream starts from Crc32InitialValue, Appends each chunk,
 * then calls Finish once. Crc32 does exactly that for a single span.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace ValraLor.ServerCommon;

public static class War3ProtocolChecksum
{
    /// <summary>
    /// Built once by the static initializer, before any CRC call can read it.
    /// </summary>
    private static readonly uint[] Crc32Table = BuildCrc32Table();

    public const uint Crc32InitialValue = uint.MaxValue;

    public static uint Crc32(ReadOnlySpan<byte> data)
    {
        return Crc32Finish(Crc32Append(Crc32InitialValue, data));
    }

    public static uint Crc32Append(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (var value in data)
        {
            // Indexes the table with the low byte of crc XOR input, then shifts the old crc right
            // 8 bits.
            crc = Crc32Table[(crc ^ value) & 0xffu] ^ (crc >> 8);
        }

        return crc;
    }

    public static uint Crc32Finish(uint crc)
    {
        // The final XOR with all ones. Skipping it, or calling it twice, gives a different result
        // than Crc32.
        return crc ^ Crc32InitialValue;
    }

    public static ushort ActionChecksum(ReadOnlySpan<byte> actionBlocks)
    {
        // Keeps only the low 16 bits of the finished CRC-32.
        return unchecked((ushort)Crc32(actionBlocks));
    }

    /// <summary>
    /// 按四字节小端序异或并循环左移三位的持续校验算法。不足四字节的尾部逐字节处理。
    /// </summary>
    public static uint XorRotateLeft(ReadOnlySpan<byte> data)
    {
        // A fresh checksum starts from 0, unlike CRC.
        return XorRotateLeftAppend(0, data);
    }

    public static uint XorRotateLeftAppend(uint value, ReadOnlySpan<byte> data)
    {
        var offset = 0;
        // Length minus 3 limits this loop to whole four-byte words. For 6 bytes it runs once and
        // leaves 2 tail bytes. Lengths under 4 skip it entirely.
        for (; offset < data.Length - 3; offset += 4)
        {
            var dword = (uint)data[offset]
                | ((uint)data[offset + 1] << 8)
                | ((uint)data[offset + 2] << 16)
                | ((uint)data[offset + 3] << 24);
            value = RotateLeft3(value ^ dword);
        }

        for (; offset < data.Length; offset++)
        {
            // Each tail byte is widened to uint and mixed in alone, with its own rotate.
            value = RotateLeft3(value ^ data[offset]);
        }

        return value;
    }

    public static uint RotateLeft3(uint value)
    {
        // Rotates left by 3 bits, so the top 3 bits wrap to the bottom.
        return (value << 3) | (value >> 29);
    }

    /// <summary>
    /// War3 1.27 的 sha1 哈希校验值需要裸 20 字节输出。
    /// </summary>
    public static byte[] Sha1Bytes(ReadOnlySpan<byte> data)
    {
        // Returns the 20-byte digest, not hex text.
        return SHA1.HashData(data);
    }

    private static uint[] BuildCrc32Table()
    {
        var table = new uint[256];
        for (uint index = 0; index < table.Length; index++)
        {
            var value = index;
            for (var bit = 0; bit < 8; bit++)
            {
                // One reflected-polynomial step per bit, eight per table entry.
                value = (value & 1u) == 0 ? value >> 1 : 0xedb88320u ^ (value >> 1);
            }

            table[index] = value;
        }

        return table;
    }
}
