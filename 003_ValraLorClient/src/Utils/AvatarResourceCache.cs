/*
 * Returns avatar bytes for a resource name by checking an in-memory cache, then a disk file, then
 * a signed HTTP download, and verifies the contents against the name before anything is cached.
 * ReadAsync is the entry point. It merges concurrent requests for one resource into a single
 * ReadCoreAsync task, which tries TryRead first and, on a miss, downloads under a four-slot
 * semaphore and a lease keyed by the cache path. The memory map, the pending tasks and the
 * invalidated set share one lock. Invalidate makes reads skip both caches until a fresh download
 * passes through Remember.
 */
using ValraLor.Shared;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Wpf.Ui.Controls;

namespace ValraLor.Client.Utils;

/// <summary>
/// Caches verified avatar resources in a size-bounded memory cache backed by a disk cache,
/// downloading missing resources with a signed storage URL.
/// </summary>
internal sealed class AvatarResourceCache
{
	private readonly string directory;
	private readonly HttpClient http;
	private readonly Func<string, CancellationToken, Task<string>> getSignature;
	private readonly Action<Exception> reportCacheError;
	internal const string StorageBaseUrl = "http://storage.platform.example/storage";
	/// <summary>
	/// 32 MiB, which is 33,554,432 bytes, is the budget for the summed lengths of all memory
	/// entries.
	/// </summary>
	private const long MaximumMemoryBytes = 32L * 1024 * 1024;
private readonly object sync = new();
	/// <summary>
	/// Allows at most four downloads at once; further callers wait inside the ten-second timeout.
	/// </summary>
	private readonly SemaphoreSlim downloads = new(4, 4);
	private readonly Dictionary<string, Entry> memory = new(StringComparer.Ordinal);
	/// <summary>
	/// Holds in-flight read tasks so that concurrent callers for one resource await the same work.
	/// </summary>
	private readonly Dictionary<string, Task<byte[]>> pending = new(StringComparer.Ordinal);
	/// <summary>
	/// Lists resources whose memory and disk copies must be ignored; Remember clears an entry once
	/// new bytes are verified.
	/// </summary>
	private readonly HashSet<string> invalidated = new(StringComparer.Ordinal);

	public AvatarResourceCache(string directory, HttpClient http,
		Func<string, CancellationToken, Task<string>> getSignature, Action<Exception> reportCacheError)
	{
		this.directory = directory;
		this.http = http;
		this.getSignature = getSignature;
		this.reportCacheError = reportCacheError;
	}

	/// <summary>
	/// A resource is legacy when its name ends in ".jpg" in any letter case and the part before
	/// those four characters passes IsLegacyHash.
	/// </summary>
	internal static bool IsLegacy(string resource) =>
		resource.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) &&
		PlatformAvatarMediaSpec.IsLegacyHash(resource[..^4]);

	internal string GetPath(string resource)
	{
		if (string.IsNullOrWhiteSpace(resource)) throw new InvalidDataException("头像资源标识为空");
		if (IsLegacy(resource)) return Path.Combine(directory, resource.ToLowerInvariant());
		if (!PlatformAvatarMediaSpec.IsManaged(resource)) throw new InvalidDataException("头像资源标识无效");
		// Managed names are hashed to 64 uppercase hex characters, so any identifier becomes a
		// fixed-length file name under "platform".
		var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(resource)));
		return Path.Combine(directory, "platform", hash + ".cache");
	}

	internal byte[]? TryRead(string resource)
	{
		var path = GetPath(resource);
		// This check comes before the memory lookup, so an invalidated resource misses both
		// caches.
		lock (sync) if (invalidated.Contains(resource)) return null;
		lock (sync) if (memory.TryGetValue(resource, out var entry)) return entry.Bytes;
		try
		{
			var info = new FileInfo(path);
			var maximum = IsLegacy(resource) ? PlatformAvatarMediaSpec.MaximumSourceBytes : PlatformAvatarMediaSpec.MaximumBytes;
			if (!info.Exists || info.Length <= 0 || info.Length > maximum) return null;
			using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
			// Rechecks the length after opening, because the file can change between the FileInfo
			// check and the open.
			if (stream.Length <= 0 || stream.Length > maximum) return null;
			var bytes = new byte[checked((int)stream.Length)];
			stream.ReadExactly(bytes);
			// A byte left after the exact read means the file grew while it was read, and it is
			// treated as a miss.
			if (stream.ReadByte() != -1) return null;
			Validate(resource, bytes);
			Remember(resource, bytes);
			return bytes;
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
		{
			reportCacheError(exception);
			return null;
		}
	}

	internal async Task<byte[]> ReadAsync(string resource)
	{
		// Called only so that an empty or unknown identifier throws before any task is stored.
		GetPath(resource);
		Task<byte[]> task;
		lock (sync)
		{
			if (!pending.TryGetValue(resource, out task!)) pending[resource] = task = ReadCoreAsync(resource);
		}
		try { return await task.ConfigureAwait(false); }
		finally
		{
			// Removes the entry only if it is still this task, so a newer task for the same
			// resource stays in place.
			lock (sync) if (pending.TryGetValue(resource, out var current) && ReferenceEquals(current, task)) pending.Remove(resource);
		}
	}

	internal void Invalidate(string resource)
	{
		lock (sync)
		{
			memory.Remove(resource);
			invalidated.Add(resource);
		}
	}

	private async Task<byte[]> ReadCoreAsync(string resource)
	{
		// The disk read runs on the thread pool to keep file I/O off the caller.
		var bytes = await Task.Run(() => TryRead(resource)).ConfigureAwait(false);
		if (bytes is not null) return bytes;
		// One ten-second budget covers the semaphore wait, the lease, the signature, the download
		// and the disk write.
		using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
		await downloads.WaitAsync(timeout.Token).ConfigureAwait(false);
		try
		{
			using var sharedLease = await SharedResourceLease.AcquireAsync(GetPath(resource), timeout.Token)
				.ConfigureAwait(false);
			// A second read after taking the lease picks up a file that appeared while this call
			// waited.
			bytes = TryRead(resource);
			if (bytes is not null) return bytes;
			var signature = await getSignature(resource, timeout.Token).ConfigureAwait(false);
			var url = $"{StorageBaseUrl}/{resource}?sign={signature}";
			using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
				.ConfigureAwait(false);
			response.EnsureSuccessStatusCode();
			var maximum = IsLegacy(resource) ? PlatformAvatarMediaSpec.MaximumSourceBytes : PlatformAvatarMediaSpec.MaximumBytes;
			// A missing Content-Length makes this comparison false, so the streaming check below
			// enforces the limit.
			if (response.Content.Headers.ContentLength > maximum)
				throw new InvalidDataException("头像资源超过大小限制");
			await using var input = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
			using var output = new MemoryStream();
			var buffer = new byte[16 * 1024];
			int read;
			while ((read = await input.ReadAsync(buffer, timeout.Token).ConfigureAwait(false)) != 0)
			{
				if (output.Length + read > maximum) throw new InvalidDataException("头像资源超过大小限制");
				output.Write(buffer, 0, read);
			}
			bytes = output.ToArray();
			Validate(resource, bytes);
			// The bytes are cached in memory before the disk write, so a failed write still
			// returns and keeps them.
			Remember(resource, bytes);
			var path = GetPath(resource);
			// Writes to a unique temporary file and then moves it over the target, so readers
			// never open a partly written file.
			var temporary = path + '.' + Guid.NewGuid().ToString("N") + ".tmp";
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(path)!);
				await File.WriteAllBytesAsync(temporary, bytes, timeout.Token).ConfigureAwait(false);
				File.Move(temporary, path, true);
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OperationCanceledException)
			{
				reportCacheError(exception);
			}
			finally
			{
				// Removes the temporary file if the move did not happen.
				try { if (File.Exists(temporary)) File.Delete(temporary); }
				catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
				{ reportCacheError(exception); }
			}
			return bytes;
		}
		finally { downloads.Release(); }
	}

	private static void Validate(string resource, byte[] bytes)
	{
		var maximum = IsLegacy(resource) ? PlatformAvatarMediaSpec.MaximumSourceBytes : PlatformAvatarMediaSpec.MaximumBytes;
		if (bytes.Length == 0 || bytes.Length > maximum) throw new InvalidDataException("头像资源大小无效");
		if (IsLegacy(resource) && !PlatformAvatarMediaSpec.MatchesLegacy(resource[..^4], bytes) ||
			PlatformAvatarMediaSpec.IsManaged(resource) && !PlatformAvatarMediaSpec.Matches(resource, bytes))
			throw new InvalidDataException("头像资源内容校验失败");
	}

	private void Remember(string resource, byte[] bytes)
	{
		lock (sync)
		{
			invalidated.Remove(resource);
			memory[resource] = new Entry(bytes, DateTime.UtcNow);
			// Evicts the oldest ReadAt first until the total fits; for example, with 20 MiB older
			// and 15 MiB newer (35 MiB), the older entry goes and 15 MiB remain.
			var total = memory.Values.Sum(x => (long)x.Bytes.Length);
			foreach (var key in memory.OrderBy(x => x.Value.ReadAt).Select(x => x.Key).ToArray())
			{
				if (total <= MaximumMemoryBytes) break;
				total -= memory[key].Bytes.Length;
				memory.Remove(key);
			}
		}
	}

	private sealed record Entry(byte[] Bytes, DateTime ReadAt);
}
