// Stand-in for the Downloader package (bezzad, not served here): a file download over HttpClient in ranged chunks, with progress events, pause and resume.
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http.Headers;

namespace Downloader
{
    public class DownloadConfiguration
    {
        /// <summary>Parts the file is split into when the server serves byte ranges.</summary>
        public int ChunkCount { get; set; } = 1;

        /// <summary>Parts fetched at once when ParallelDownload is set.</summary>
        public int ParallelCount { get; set; } = 1;

        public bool ParallelDownload { get; set; }

        /// <summary>Milliseconds a request or a single read may take.</summary>
        public int Timeout { get; set; } = 1000;

        public int BufferBlockSize { get; set; } = 1024;
    }

    public class DownloadStartedEventArgs : EventArgs
    {
        public DownloadStartedEventArgs(string fileName, long totalBytesToReceive)
        {
            FileName = fileName;
            TotalBytesToReceive = totalBytesToReceive;
        }

        public string FileName { get; }

        public long TotalBytesToReceive { get; }
    }

    public class DownloadProgressChangedEventArgs : EventArgs
    {
        public DownloadProgressChangedEventArgs(long receivedBytesSize, long totalBytesToReceive, double bytesPerSecondSpeed)
        {
            ReceivedBytesSize = receivedBytesSize;
            TotalBytesToReceive = totalBytesToReceive;
            BytesPerSecondSpeed = bytesPerSecondSpeed;
        }

        public long ReceivedBytesSize { get; }

        public long TotalBytesToReceive { get; }

        public double ProgressPercentage => TotalBytesToReceive > 0 ? ReceivedBytesSize * 100d / TotalBytesToReceive : 0;

        public double BytesPerSecondSpeed { get; }
    }

    /// <summary>
    /// A failed download does not throw: it ends with DownloadFileCompleted carrying the error,
    /// and the partial file is removed.
    /// </summary>
    public class DownloadService
    {
        private static readonly HttpClient client = new();
        private readonly DownloadConfiguration options;
        private readonly object gate = new();
        private TaskCompletionSource resumed = CompletedSource();
        private long received;
        private long total;
        private Stopwatch clock = new();

        public DownloadService(DownloadConfiguration options)
        {
            this.options = options;
        }

        public event EventHandler<DownloadStartedEventArgs>? DownloadStarted;

        public event EventHandler<DownloadProgressChangedEventArgs>? DownloadProgressChanged;

        public event EventHandler<AsyncCompletedEventArgs>? DownloadFileCompleted;

        public bool IsPaused { get; private set; }

        public void Pause()
        {
            lock (gate)
            {
                if (!IsPaused)
                {
                    IsPaused = true;
                    resumed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                }
            }
        }

        public void Resume()
        {
            lock (gate)
            {
                IsPaused = false;
                resumed.TrySetResult();
            }
        }

        public async Task DownloadFileTaskAsync(string address, string fileName, CancellationToken cancellationToken = default)
        {
            Exception? error = null;
            var cancelled = false;
            try
            {
                received = 0;
                clock = Stopwatch.StartNew();
                var (length, ranges) = await ProbeAsync(address, cancellationToken);
                total = length;
                DownloadStarted?.Invoke(this, new DownloadStartedEventArgs(fileName, total));
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName))!);
                using (var file = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    if (total > 0)
                    {
                        file.SetLength(total);
                    }
                }
                var chunkCount = ranges && total > 0 ? Math.Max(1, Math.Min(options.ChunkCount, (int)Math.Min(total, int.MaxValue))) : 1;
                var chunkSize = total > 0 ? (total + chunkCount - 1) / chunkCount : 0;
                var chunks = Enumerable.Range(0, chunkCount)
                    .Select(i => chunkCount == 1 ? (Start: 0L, End: -1L) : (Start: i * chunkSize, End: Math.Min(total, (i + 1) * chunkSize) - 1))
                    .ToList();
                var parallel = new ParallelOptions
                {
                    MaxDegreeOfParallelism = options.ParallelDownload ? Math.Max(1, options.ParallelCount) : 1,
                    CancellationToken = cancellationToken,
                };
                await Parallel.ForEachAsync(chunks, parallel, async (chunk, token) => await DownloadChunkAsync(address, fileName, chunk.Start, chunk.End, token));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                cancelled = true;
            }
            catch (Exception ex)
            {
                error = ex;
            }
            if (error != null || cancelled)
            {
                try
                {
                    File.Delete(fileName);
                }
                catch (IOException)
                {
                }
            }
            DownloadFileCompleted?.Invoke(this, new AsyncCompletedEventArgs(error, cancelled, null));
        }

        private async Task<(long Length, bool Ranges)> ProbeAsync(string address, CancellationToken cancellationToken)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(options.Timeout);
            using var request = new HttpRequestMessage(HttpMethod.Get, address);
            request.Headers.Range = new RangeHeaderValue(0, 0);
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            if (response.StatusCode == System.Net.HttpStatusCode.PartialContent && response.Content.Headers.ContentRange?.Length is { } length)
            {
                return (length, true);
            }
            return (response.Content.Headers.ContentLength ?? 0, false);
        }

        private async Task DownloadChunkAsync(string address, string fileName, long start, long end, CancellationToken cancellationToken)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, address);
            if (end >= start && end >= 0)
            {
                request.Headers.Range = new RangeHeaderValue(start, end);
            }
            HttpResponseMessage response;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeout.CancelAfter(options.Timeout);
                response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            }
            using (response)
            {
                response.EnsureSuccessStatusCode();
                using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                using var file = new FileStream(fileName, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
                file.Position = Math.Max(0, start);
                var buffer = new byte[Math.Max(1, options.BufferBlockSize)];
                while (true)
                {
                    Task waitResume;
                    lock (gate)
                    {
                        waitResume = resumed.Task;
                    }
                    await waitResume.WaitAsync(cancellationToken);
                    int read;
                    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        timeout.CancelAfter(options.Timeout);
                        read = await source.ReadAsync(buffer, timeout.Token);
                    }
                    if (read == 0)
                    {
                        break;
                    }
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    var now = Interlocked.Add(ref received, read);
                    var seconds = clock.Elapsed.TotalSeconds;
                    DownloadProgressChanged?.Invoke(this, new DownloadProgressChangedEventArgs(now, total, seconds > 0 ? now / seconds : 0));
                }
            }
        }

        private static TaskCompletionSource CompletedSource()
        {
            var source = new TaskCompletionSource();
            source.SetResult();
            return source;
        }
    }
}
