/*
 * Downloads, verifies and opens room-skin package files, and pauses that background work while a
 * game session, the game-busy flag or a map download is active. RoomSkinPackageCache keeps one
 * preparation task per package id. It accepts a file on disk only when its exact length and
 * SHA-256 match the profile. A missing or bad file is fetched one download at a time through a
 * signed HTTP request into a temporary file, which is verified before it is moved into place.
 * RoomSkinResources holds one lazily built cache and forwards its progress to the map download
 * display. It recomputes suspension on every EnsureAsync or busy-state change, and when suspension
 * ends it raises Available and restarts WarmUpAsync.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using ValraLor.Client.Diagnostics;
using ValraLor.ServerCommon;
using Prism.Events;
using Prism.Ioc;
using WinFormMessageBox = System.Windows.Forms.MessageBox;
using WinFormMessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using WinFormMessageBoxDefaultButton = System.Windows.Forms.MessageBoxDefaultButton;
using WinFormMessageBoxIcon = System.Windows.Forms.MessageBoxIcon;

namespace ValraLor.Client.Utils
{
    internal sealed class RoomSkinPackageCache
    {
        /// <summary>
        /// Raised with (id, bytes received, bytes per second). Received 0 marks the start of a
        /// download, and received equal to the profile length with speed 0 marks its end.
        /// </summary>
        internal event Action<string, long, long>? DownloadProgress;
        internal event Action<string>? DownloadFinished;
        /// <summary>
        /// Default profiles, used when the constructor gets none; each pairs an id with a display
        /// name, the exact byte length and the expected SHA-256 in hex.
        /// </summary>
        internal static readonly RoomSkinPackageProfile[] Profiles =
        [
            new("huxiao", "虎啸", 24470822, "00F591F8BE6FCB84E1B9A7B7EB0529F656DD4849C0E283B7FD4FB7C7CCD7B6EC"),
            new("lanpo", "蓝魄", 17805483, "C6E970D0CC3300EA38BE94ED411BB0CB8F092DFBF58F487400F1D2B20973B3B9"),
            new("longyuan", "龙渊", 19674342, "ECE5B825001B532150DE6348902E2672F3800E8DD5816F8AA0FBCF64C12D7BD2")
        ];

        private readonly string directory;
        private readonly HttpClient http;
        /// <summary>
        /// Produces a signature for a resource file name; the result becomes the sign query
        /// parameter of the download URL.
        /// </summary>
        private readonly Func<string, CancellationToken, Task<string>> sign;
        /// <summary>
        /// Latest preparation task per id, guarded by sync; EnsureAsync replaces a task that
        /// succeeded or was cancelled, and replaces a faulted one only when retrying.
        /// </summary>
        private readonly Dictionary<string, Task> tasks = new(StringComparer.Ordinal);
        private readonly Dictionary<string, RoomSkinPackageProfile> profiles;
        private readonly object sync = new();
        /// <summary>
        /// Lets only one download run at a time across all packages.
        /// </summary>
        private readonly SemaphoreSlim downloadGate = new(1, 1);
        private bool suspended;
        /// <summary>
        /// Its token is handed to every new preparation; it is cancelled on suspend and replaced by
        /// a fresh source on resume.
        /// </summary>
        private CancellationTokenSource downloads = new();

        internal RoomSkinPackageCache(string directory, HttpClient http,
            Func<string, CancellationToken, Task<string>> sign,
            IEnumerable<RoomSkinPackageProfile>? profiles = null)
        {
            this.directory = directory;
            this.http = http;
            this.sign = sign;
            // ToDictionary throws on a repeated id, so profile ids must be distinct.
            this.profiles = (profiles ?? Profiles)
                .ToDictionary(item => item.Id, StringComparer.Ordinal);
        }

        /// <summary>
        /// The caller's token only ends its own wait through WaitAsync; the shared preparation
        /// keeps running and stops only when the downloads token is cancelled.
        /// </summary>
        internal Task EnsureAsync(string id, CancellationToken cancellation = default, bool retryFailed = false)
        {
            cancellation.ThrowIfCancellationRequested();
            RoomSkinPackageProfile profile = GetProfile(id);
            Task task;
            lock (sync)
            {
                // While suspended, hands back an already-cancelled task and starts nothing.
                if (suspended)
                    return Task.FromCanceled(new CancellationToken(true));
                // A faulted task is returned again unless retryFailed is set, so a failure is not
                // re-downloaded on every call; a successful task is rerun so the file on disk is
                // checked again.
                if (!tasks.TryGetValue(id, out task!) ||
                    task.IsCompletedSuccessfully || task.IsCanceled || (task.IsFaulted && retryFailed))
                {
                    CancellationToken token = downloads.Token;
                    task = Task.Run(() => PrepareAsync(profile, token), token);
                    tasks[id] = task;
                }
            }
            return task.WaitAsync(cancellation);
        }

        /// <summary>
        /// Turning suspension on cancels the current token and forgets all tasks; turning it off
        /// creates a new token for later calls; a repeated value does nothing.
        /// </summary>
        internal void SetSuspended(bool value)
        {
            CancellationTokenSource? previous = null;
            Task[] active = [];
            lock (sync)
            {
                if (suspended == value)
                    return;
                suspended = value;
                if (value)
                {
                    previous = downloads;
                    active = [.. tasks.Values];
                    tasks.Clear();
                }
                else
                    downloads = new();
            }
            // Cancel runs outside the lock, and disposal waits until every task that holds the old
            // token has ended, so none of them touches a disposed source.
            if (previous is not null)
            {
                previous.Cancel();
                Task.WhenAll(active).ContinueWith(done =>
                {
                    // Reading Exception marks any fault as observed so it is not raised as an
                    // unobserved task exception.
                    _ = done.Exception;
                    previous.Dispose();
                }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            }
        }

        /// <summary>
        /// The package file is the id plus ".8hskin" inside the cache directory.
        /// </summary>
        internal FileStream OpenVerified(string id, CancellationToken cancellation = default) =>
            OpenVerifiedFile(Path.Combine(directory, id + ".8hskin"), GetProfile(id), cancellation);

        internal FileStream? TryOpenVerified(string id, CancellationToken cancellation = default) =>
            TryOpenVerifiedFile(Path.Combine(directory, id + ".8hskin"), GetProfile(id), cancellation);

        private RoomSkinPackageProfile GetProfile(string id)
        {
            if (id is null || !profiles.TryGetValue(id, out RoomSkinPackageProfile? profile))
                throw new InvalidDataException("未知房间皮肤。");
            return profile;
        }

        /// <summary>
        /// Converts the null result, which only cancellation produces, into
        /// OperationCanceledException; verification failures already throw.
        /// </summary>
        private static FileStream OpenVerifiedFile(string path, RoomSkinPackageProfile profile,
            CancellationToken cancellation) =>
            TryOpenVerifiedFile(path, profile, cancellation)
                ?? throw new OperationCanceledException(cancellation);

        /// <summary>
        /// A missing file throws from the FileStream constructor, and a wrong length or hash throws
        /// InvalidDataException.
        /// </summary>
        private static FileStream? TryOpenVerifiedFile(string path, RoomSkinPackageProfile profile,
            CancellationToken cancellation)
        {
            if (cancellation.IsCancellationRequested)
                return null;
            FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                if (!TryVerifyPackage(stream, profile, cancellation))
                {
                    stream.Dispose();
                    return null;
                }
                // Rewinds after hashing so callers read the package from its start.
                stream.Position = 0;
                return stream;
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        internal static bool TryVerifyPackage(Stream stream, RoomSkinPackageProfile profile,
            CancellationToken cancellation)
        {
            if (cancellation.IsCancellationRequested)
                return false;
            // The length is checked first, so a wrongly sized file is rejected without being
            // hashed.
            if (stream.Length != profile.Length)
                throw new InvalidDataException("皮肤资源校验失败。");
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // 1 << 17 is 131072 bytes, rented from the shared pool and returned in finally.
            byte[] buffer = ArrayPool<byte>.Shared.Rent(1 << 17);
            try
            {
                while (!cancellation.IsCancellationRequested)
                {
                    int read = stream.Read(buffer, 0, buffer.Length);
                    if (read == 0)
                        break;
                    hash.AppendData(buffer, 0, read);
                }
                if (cancellation.IsCancellationRequested)
                    return false;
                // ToHexString yields upper-case hex; the case-insensitive comparison also accepts
                // profile hashes in lower case.
                if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()), profile.Sha256,
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("皮肤资源校验失败。");
                return true;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        /// <summary>
        /// A missing, unreadable or mismatched file counts as invalid, while cancellation still
        /// propagates as OperationCanceledException.
        /// </summary>
        private bool IsValid(RoomSkinPackageProfile profile, CancellationToken cancellation)
        {
            try
            {
                using FileStream stream = OpenVerified(profile.Id, cancellation);
                return true;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException)
            {
                return false;
            }
        }

        private async Task PrepareAsync(RoomSkinPackageProfile profile, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            // Quick check before waiting for the gate; it is repeated after the wait because
            // another preparation may have written a valid file in the meantime.
            if (IsValid(profile, cancellation))
                return;
            await downloadGate.WaitAsync(cancellation).ConfigureAwait(false);
            string? temporary = null;
            bool started = false;
            try
            {
                if (IsValid(profile, cancellation))
                    return;
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                // Puts a five-minute limit on signing plus download, linked to the preparation
                // token.
                timeout.CancelAfter(TimeSpan.FromMinutes(5));
                CancellationToken token = timeout.Token;
                string resource = profile.Id + ".8hskin";
                string sign = await this.sign(resource, token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                // Records that a start notice went out, so DownloadFinished is raised only after
                // one.
                started = true;
                DownloadProgress?.Invoke(profile.Id, 0, 0);
                string url = "http://storage.skins.example/storage/" + resource + "?sign=" + sign;
                using HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token)
                    .ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                // A Content-Length that differs from the expected size fails before anything is
                // written; a missing header is allowed, and the loop below caps the byte count
                // instead.
                if (response.Content.Headers.ContentLength is { } length && length != profile.Length)
                    throw new InvalidDataException("下载的皮肤资源大小不正确。");
                Directory.CreateDirectory(directory);
                string target = Path.Combine(directory, resource);
                // A unique hidden name keeps parallel or leftover temp files apart, and CreateNew
                // fails rather than overwrite one.
                temporary = Path.Combine(directory, $".{resource}.{Guid.NewGuid():N}.download");
                await using Stream source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                long received = 0;
                Stopwatch clock = Stopwatch.StartNew();
                TimeSpan lastReport = TimeSpan.Zero;
                await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                                 1 << 17, FileOptions.SequentialScan | FileOptions.Asynchronous))
                {
                    byte[] buffer = new byte[1 << 17];
                    int read;
                    while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
                    {
                        received += read;
                        if (received > profile.Length)
                            throw new InvalidDataException("下载的皮肤资源超过预期大小。");
                        await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                        // Reports at most once per 300 ms. Speed is bytes so far divided by
                        // elapsed seconds, so 3,000,000 bytes after 1.5 s gives 2,000,000 bytes/s;
                        // the 0.001 floor avoids dividing by zero.
                        if (clock.Elapsed - lastReport >= TimeSpan.FromMilliseconds(300))
                        {
                            lastReport = clock.Elapsed;
                            DownloadProgress?.Invoke(profile.Id, received,
                                (long)(received / Math.Max(clock.Elapsed.TotalSeconds, 0.001)));
                        }
                    }
                    await output.FlushAsync(token).ConfigureAwait(false);
                }
                // Verifies the finished temp file, throwing on mismatch, and closes it again
                // before the move.
                using (OpenVerifiedFile(temporary, profile, token)) { }
                token.ThrowIfCancellationRequested();
                // The target is overwritten only after verification, so a bad download never
                // replaces the file.
                File.Move(temporary, target, true);
                DownloadProgress?.Invoke(profile.Id, profile.Length, 0);
            }
            catch (OperationCanceledException ex) when (!cancellation.IsCancellationRequested)
            {
                // A cancellation that did not come from the preparation token means the
                // five-minute limit fired, so it is reported as a timeout.
                throw new TimeoutException("皮肤资源下载超时，请重试。", ex);
            }
            finally
            {
                try
                {
                    // Removes the temp file after any failure; after a successful move the file no
                    // longer exists at that path.
                    if (temporary is not null && File.Exists(temporary))
                        File.Delete(temporary);
                }
                finally
                {
                    // Nested finally blocks release the gate even if cleanup or a DownloadFinished
                    // handler throws.
                    try { if (started) DownloadFinished?.Invoke(profile.Id); }
                    finally { downloadGate.Release(); }
                }
            }
        }
    }

    internal static class RoomSkinResources
    {
        /// <summary>
        /// Shared client with proxy and cookies off; its own timeout is disabled because the cache
        /// applies the five-minute limit.
        /// </summary>
        private static readonly HttpClient Http = new(new HttpClientHandler
        {
            UseProxy = false,
            UseCookies = false
        })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        private static readonly Lazy<RoomSkinPackageCache> Cache = new(CreateCache);
        private static Prism.Events.SubscriptionToken? gameStateSubscription;
        private static Prism.Events.SubscriptionToken? gameReturnSubscription;
        private static readonly object PrioritySync = new();
        /// <summary>
        /// gameBusy and suspended hold 0 or 1, and are accessed through Volatile or under
        /// PrioritySync.
        /// </summary>
        private static int gameBusy;
        private static int suspended;
        internal static event Action? Available;

        private static RoomSkinPackageCache CreateCache()
        {
            RoomSkinPackageCache cache = new(
                Path.Combine(AppContext.BaseDirectory, "Resource", "skins"), Http,
                (resource, token) => DataManage.Hub.InvokeAsync<string>("GetU", resource, token));
            cache.DownloadProgress += (id, received, speed) =>
            {
                int index = Array.FindIndex(RoomSkinPackageCache.Profiles, x => x.Id == id);
                RoomSkinPackageProfile profile = RoomSkinPackageCache.Profiles[index];
                try
                {
                    // Each profile gets the display id -10 minus its index, so index 2 gives -12;
                    // received 0 opens the entry, and any other value updates it.
                    if (received == 0)
                        MapDownloadService.BeginExternalDownload(-10 - index, profile.Name + "房间皮肤",
                            profile.Length, "war3");
                    else
                        MapDownloadService.ReportExternalDownloadProgress(-10 - index, received,
                            profile.Length, speed);
                }
                catch (Exception ex)
                {
                    ClientDebugLog.WriteError("room-skin-download-progress-failed", ex);
                }
            };
            cache.DownloadFinished += id =>
            {
                try
                {
                    MapDownloadService.CompleteExternalDownload(
                        -10 - Array.FindIndex(RoomSkinPackageCache.Profiles, x => x.Id == id));
                }
                catch (Exception ex) { ClientDebugLog.WriteError("room-skin-download-progress-cleanup-failed", ex); }
            };
            return cache;
        }

        internal static void SetGameBusy(bool busy)
        {
            Volatile.Write(ref gameBusy, busy ? 1 : 0);
            RefreshPriority();
        }

        /// <summary>
        /// Busy while the flag is set, a game session is active, or any map is downloading.
        /// </summary>
        internal static bool IsBusy => Volatile.Read(ref gameBusy) != 0
            || DataManage.HasActiveGameSession
            || !MapDownloadService.DownloadingMapIds.IsEmpty;

        internal static void RefreshPriority()
        {
            bool next;
            int previous;
            lock (PrioritySync)
            {
                // Evaluating and applying under one lock keeps concurrent refreshes from applying
                // suspension out of order with the stored state.
                next = IsBusy;
                Cache.Value.SetSuspended(next);
                previous = suspended;
                suspended = next ? 1 : 0;
            }
            // Only a change from suspended to not suspended raises Available and restarts warm-up,
            // both on the UI dispatcher.
            if (previous != 0 && !next && System.Windows.Application.Current?.Dispatcher is { } dispatcher &&
                !dispatcher.HasShutdownStarted)
                dispatcher.BeginInvoke(() =>
                {
                    Available?.Invoke();
                    _ = WarmUpAsync();
                });
        }

        internal static async Task WarmUpAsync()
        {
            // Does nothing during app shutdown or without a live dispatcher.
            if (DataManage.AllowAppShutdown ||
                System.Windows.Application.Current?.Dispatcher is not { } dispatcher ||
                dispatcher.HasShutdownStarted)
                return;
            await dispatcher.InvokeAsync(() =>
            {
                // Subscribes once, on the dispatcher; each game state change recomputes busy from
                // the session state.
                gameStateSubscription ??= ContainerLocator.Container.Resolve<IEventAggregator>()
                    .GetEvent<GameSessionStateChangedEvent>()
                    .Subscribe(_ => dispatcher.BeginInvoke(() =>
                        SetGameBusy(DataManage.HasActiveGameSession)), keepSubscriberReferenceAlive: true);
                gameReturnSubscription ??= ContainerLocator.Container.Resolve<IEventAggregator>()
                    .GetEvent<GameReturnStateChangedEvent>()
                    .Subscribe(() => dispatcher.BeginInvoke(() =>
                        SetGameBusy(DataManage.HasActiveGameSession)), keepSubscriberReferenceAlive: true);
                RefreshPriority();
            });
            // Only the skin named by the local store key is prepared ahead; other keys are
            // skipped.
            string id = PlatformStoreClient.LocalRoomSkinResourceKey;
            if (!RoomSkinPackageCache.Profiles.Any(x => x.Id == id))
                return;
            try
            {
                // Cancellation, for example from suspension, is dropped silently, and other
                // failures are only logged.
                await EnsureAsync(id).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("room-skin-warmup-failed", ex);
            }
        }

        internal static Task EnsureAsync(string id, CancellationToken token = default,
            bool retryFailed = false)
        {
            RefreshPriority();
            return Cache.Value.EnsureAsync(id, token, retryFailed);
        }

        /// <summary>
        /// Returns at once when not busy; the handler is attached before IsBusy is checked, so an
        /// Available raised in between is not missed.
        /// </summary>
        internal static async Task WaitUntilAvailableAsync(CancellationToken cancellation)
        {
            // Continuations run asynchronously, so raising Available does not run the waiting
            // caller's code inline.
            var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            void Handler() => ready.TrySetResult();
            Available += Handler;
            try
            {
                if (IsBusy)
                    await ready.Task.WaitAsync(cancellation);
            }
            finally
            {
                Available -= Handler;
            }
        }

        internal static FileStream OpenVerified(string id, CancellationToken token = default) =>
            Cache.Value.OpenVerified(id, token);

        internal static FileStream? TryOpenVerified(string id, CancellationToken token = default) =>
            Cache.Value.TryOpenVerified(id, token);
    }
}
