/*
 * Stores a user's archive list for one game as a single compressed blob, with a static pair that
 * turns a List<ArchiveDetail> into MemoryPack bytes compressed with Brotli and back again.
 */
using MemoryPack.Compression;
using System.Buffers;

namespace ValraLor.ServerCommon;

[Index("idx_backuparchivedetail_gameId", "gameId")]
public sealed class BackUpArchiveDetail
{
	/// <summary>
	/// uid and gameId together form the composite primary key, so each user has at most one backup
	/// per game.
	/// </summary>
	[Column(IsPrimary = true)]
	public required int uid { get; set; }
	[Column(IsPrimary = true)]
	public required string gameId { get; set; }
	[Column(DbType = "longblob")]
	public required byte[] data { get; set; }
	public static byte[] Serialize(List<ArchiveDetail> data)
	{
		BrotliCompressor compressor = new();
		try
		{
			// Writes straight into the compressor with the Utf16 string option; Deserialize relies
			// on bytes produced by this same path.
			MemoryPackSerializer.Serialize(ref compressor, ref data, MemoryPackSerializerOptions.Utf16);
			return compressor.ToArray();
		}
		finally
		{
			// The finally block disposes the compressor even when serialization throws.
			compressor.Dispose();
		}
	}
	public static List<ArchiveDetail> Deserialize(byte[] data)
	{
		using BrotliDecompressor decompressor = new();
		ReadOnlySequence<byte> buffer = decompressor.Decompress(data);
		// The null-forgiving operator turns a null result into a null return with no exception
		// here.
		return MemoryPackSerializer.Deserialize<List<ArchiveDetail>>(ref buffer)!;
	}
}
