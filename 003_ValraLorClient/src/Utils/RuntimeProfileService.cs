/*
 * Downloads and checks the platform War3Patch.mpq, prepares local launch files, and records a
 * single-use ready profile for the next game launch. WarmUpAsync starts or reuses one shared patch
 * task and then runs launch-file preparation. EnsureAsync checks a server challenge, prepares
 * files and the map, and stores readyProfile before it returns a success report.
 * TryConsumeReadyChallenge takes and clears that profile, then checks the directory and map again
 * before a launch is allowed, so EnsureAsync must succeed first. All state is static: locks guard
 * the patch fields and the ready profile, and PreparationGate lets only one preparation run at a
 * time.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using ValraLor.Client.Diagnostics;
using ValraLor.ServerCommon;
namespace ValraLor.Client.Utils;

/// <summary>集中完成开局资源准备并生成恰好可用一次的本机响应。</summary>
internal static class RuntimeProfileService
{
    /// <summary>
    /// Guards readyProfile, which EnsureAsync writes and TryConsumeReadyChallenge reads and clears
    /// in the same critical section.
    /// </summary>
    private static readonly object ReadyProfileLock = new();
    /// <summary>
    /// Guards the three war3PatchPreparation fields so that state, error and task always change
    /// together.
    /// </summary>
    private static readonly object War3PatchPreparationLock = new();
    /// <summary>
    /// WarmUpAsync and EnsureAsync share this gate, so only one launch-file preparation runs at a
    /// time.
    /// </summary>
    private static readonly SemaphoreSlim PreparationGate = new(1, 1);
    /// <summary>
    /// A profile prepared at time T is rejected if it is consumed after T plus two minutes, for
    /// example at T+2m1s.
    /// </summary>
    private static readonly TimeSpan ReadyChallengeLifetime = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Bounds the whole of EnsureAsync after the concurrency check, including the wait on
    /// PreparationGate.
    /// </summary>
    private static readonly TimeSpan MaximumPreflightDuration = TimeSpan.FromSeconds(90);
    private const string War3PatchFileName = "War3Patch.mpq";
    private const int War3PatchDownloadId = -1;
    private const string War3PatchDownloadName = "War3Patch.mpq";

    /// <summary>
    /// Single throws during type initialization if the manifest has zero matching entries or more
    /// than one, so any first use of this class would fail.
    /// </summary>
    private static readonly WarcraftRuntimeFileProfile War3PatchProfile =
        WarcraftRuntimeManifest.RuntimeFiles.Single(file =>
            file.Role == WarcraftRuntimeFileRole.PlatformMpq
            && file.FileName == War3PatchFileName);
    /// <summary>
    /// The patch download also sets its own ten-minute cancellation token on top of this client
    /// timeout.
    /// </summary>
    private static readonly HttpClient RuntimeResourceHttpClient = new(new HttpClientHandler
    {
        UseProxy = false,
        UseCookies = false
    })
    {
        Timeout = TimeSpan.FromMinutes(10)
    };
    /// <summary>
    /// Holds at most one profile, so a newer successful EnsureAsync replaces an older profile that
    /// was never consumed.
    /// </summary>
    private static ReadyRuntimeProfile? readyProfile;
    /// <summary>
    /// Shared so that concurrent callers await the same download instead of each starting one.
    /// </summary>
    private static Task<string?>? war3PatchPreparationTask;
    /// <summary>
    /// Set to Preparing when a task starts and to Ready or Failed when it ends, and reset to
    /// NotStarted when a Ready file is later missing or has the wrong size.
    /// </summary>
    private static War3PatchPreparationState war3PatchPreparationState;
    private static string war3PatchPreparationError = string.Empty;
    /// <summary>
    /// Used as a 0/1 flag with Interlocked so that overlapping EnsureAsync calls are rejected, not
    /// queued.
    /// </summary>
    private static int challengePreparationActive;
    /// <summary>
    /// Ensures the clock-fallback diagnostic is written at most once per process.
    /// </summary>
    private static int timeOffsetFallbackDiagnosticWritten;

    /// <summary>读取显式 War3Patch.mpq 准备状态。</summary>
    internal static War3PatchPreparationStatus GetWar3PatchPreparationStatus()
    {
        lock (War3PatchPreparationLock)
        {
            // Downgrades a stale Ready first, so callers never see Ready for a file that was
            // deleted or changed size.
            ResetReadyStateIfWar3PatchIsMissing();
            return new War3PatchPreparationStatus(
                war3PatchPreparationState,
                war3PatchPreparationError);
        }
    }

    /// <summary>提前准备 War3Patch.mpq 与本地开局文件，返回值为空代表成功。</summary>
    internal static async Task<string?> WarmUpAsync(string gameDirectory, bool retryFailedWar3Patch = false)
    {
        // A patch error short-circuits the method, so launch files are not prepared.
        string? warCraftError = await EnsureWar3PatchReadyAsync(retryFailedWar3Patch)
            .ConfigureAwait(false);
        if (!string.IsNullOrEmpty(warCraftError))
        {
            return warCraftError;
        }

        // With a blank directory only the patch is warmed, and that counts as success.
        if (string.IsNullOrWhiteSpace(gameDirectory))
        {
            return null;
        }

        // Waits with no timeout because this path is best effort and is serialized with
        // EnsureAsync.
        await PreparationGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await Task.Run(() => ClientResourceHelper.PrepareGameLaunchFiles(gameDirectory))
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Launch-file preparation failures are logged only; the method still returns null, so
            // only patch errors reach the caller.
            ClientDebugLog.WriteError("client-runtime-profile-warmup-failed", exception);
        }
        finally
        {
            // Released in finally so that a thrown preparation never leaves the gate held.
            PreparationGate.Release();
        }

        return null;
    }

    private static Task<string?> EnsureWar3PatchReadyAsync(bool retryFailed)
    {
        lock (War3PatchPreparationLock)
        {
            // The reset runs before the state checks so that a missing file leads to a fresh
            // download, not a cached Ready.
            ResetReadyStateIfWar3PatchIsMissing();
            if (war3PatchPreparationState == War3PatchPreparationState.Ready)
            {
                return Task.FromResult<string?>(null);
            }
            // A second caller gets the running task and awaits the same outcome.
            if (war3PatchPreparationState == War3PatchPreparationState.Preparing
                && war3PatchPreparationTask is not null)
            {
                return war3PatchPreparationTask;
            }
            // A cached failure is returned without network access unless a retry is asked for. For
            // example, WarmUpAsync(dir) after a failure returns the old message, while
            // WarmUpAsync(dir, true) starts over.
            if (war3PatchPreparationState == War3PatchPreparationState.Failed && !retryFailed)
            {
                return Task.FromResult<string?>(war3PatchPreparationError);
            }

            // Preparing is set together with the task under the lock, so a concurrent caller
            // always sees Preparing with a non-null task.
            war3PatchPreparationState = War3PatchPreparationState.Preparing;
            war3PatchPreparationError = string.Empty;
            // Task.Run keeps the lock from being held across the async work; the task records its
            // own outcome later under the same lock.
            war3PatchPreparationTask = Task.Run(PrepareWar3PatchAndRecordStatusAsync);
            return war3PatchPreparationTask;
        }
    }

    /// <summary>
    /// Callers must hold War3PatchPreparationLock. Only existence and length are checked here, not
    /// the hash.
    /// </summary>
    private static void ResetReadyStateIfWar3PatchIsMissing()
    {
        if (war3PatchPreparationState != War3PatchPreparationState.Ready)
        {
            return;
        }

        FileInfo targetFile = new(War3RuntimeProfile.GetPlatformMpqPath(War3PatchProfile));
        if (targetFile.Exists && targetFile.Length == War3PatchProfile.Length)
        {
            return;
        }

        // Clearing the task makes the next EnsureWar3PatchReadyAsync start a new preparation.
        war3PatchPreparationState = War3PatchPreparationState.NotStarted;
        war3PatchPreparationError = string.Empty;
        war3PatchPreparationTask = null;
    }

    /// <summary>
    /// Turns any exception into a message so the shared task does not fault, and stores the outcome
    /// for later callers.
    /// </summary>
    private static async Task<string?> PrepareWar3PatchAndRecordStatusAsync()
    {
        string? error;
        try
        {
            error = await EnsureWar3PatchAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            ClientDebugLog.WriteError("client-war3-patch-prepare-failed", exception);
            error = "War3Patch.mpq 准备失败，请重试；仍失败请联系平台客服反馈。";
        }

        lock (War3PatchPreparationLock)
        {
            // A null error becomes Ready with an empty error string; any message becomes Failed.
            war3PatchPreparationError = error ?? string.Empty;
            war3PatchPreparationState = string.IsNullOrEmpty(error)
                ? War3PatchPreparationState.Ready
                : War3PatchPreparationState.Failed;
        }
        return error;
    }

    /// <summary>
    /// Returns null on success or a user-facing message. The steps are a quick local check, a
    /// cross-process lease, a second check, a runtime-use check, a download to a temporary file,
    /// size and SHA-256 checks, and a move over the target.
    /// </summary>
    private static async Task<string?> EnsureWar3PatchAsync()
    {
        string targetPath = War3RuntimeProfile.GetPlatformMpqPath(War3PatchProfile);
        // Process id plus a GUID makes the name unique, which the later FileMode.CreateNew relies
        // on when several processes or attempts run.
        string temporaryPath = $"{targetPath}.{Environment.ProcessId}.{Guid.NewGuid():N}.download";
        // Updated before each step so that the catch block and the failure logs report where the
        // failure happened.
        War3PatchStage stage = War3PatchStage.ValidateLocal;
        bool createdTemporaryFile = false;
        bool downloadVisible = false;
        long receivedBytes = 0;
        long? contentLength = null;
        int? httpStatus = null;

        // Captures the outer locals, so each log line shows the byte counts and HTTP status as
        // they stand at the moment of failure.
        void WriteDetailedFailure(
            War3PatchStage failedStage,
            string reason,
            Exception? error = null)
        {
            // HttpIOException is checked first; the error kind comes from whichever of the two
            // exception types matches, otherwise null.
            HttpIOException? httpIOException = error as HttpIOException;
            HttpRequestException? httpRequestException = error as HttpRequestException;
            HttpRequestError? httpError = httpIOException is not null
                ? httpIOException.HttpRequestError
                : httpRequestException is not null
                    ? httpRequestException.HttpRequestError
                    : null;
            ClientDebugLog.WriteClientComponentFailure(
                failedStage.ToString(),
                error,
                targetPath,
                temporaryPath,
                null,
                "client-war3-patch-prepare-failed",
                $"reason={reason} expectedBytes={War3PatchProfile.Length} receivedBytes={receivedBytes} " +
                $"contentLength={contentLength?.ToString() ?? "unknown"} httpStatus={httpStatus?.ToString() ?? "none"} " +
                $"httpError={httpError?.ToString() ?? "none"}");
        }

        // Fast path without the lease when the file is already valid.
        if (War3RuntimeProfile.TryValidatePlatformMpq(War3PatchProfile))
        {
            return null;
        }

        using CancellationTokenSource timeout = new(TimeSpan.FromMinutes(10));
        try
        {
            CancellationToken cancellationToken = timeout.Token;
            stage = War3PatchStage.AcquireLock;
            // The lease is held until the method exits, so it covers the download, the checks and
            // the move.
            await using FileStream sharedLock = await SharedResourceLease
                .AcquireAsync(AppContext.BaseDirectory, cancellationToken)
                .ConfigureAwait(false);
            stage = War3PatchStage.ValidateLocal;
            // Checked again because another process may have completed the file while this one
            // waited for the lease.
            if (War3RuntimeProfile.TryValidatePlatformMpq(War3PatchProfile))
            {
                return null;
            }
            stage = War3PatchStage.CheckRuntimeUse;
            string? runtimeBlocker =
                War3RuntimeEnvironment.FindPlatformRuntimeBlocker(War3PatchFileName);
            // A non-null blocker stops the method before anything is downloaded, and the blocker
            // text is appended to the returned message.
            if (runtimeBlocker is not null)
            {
                return $"暂不能准备 {War3PatchFileName}。{runtimeBlocker}";
            }

            stage = War3PatchStage.CreateDirectory;
            _ = Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            stage = War3PatchStage.RequestDownload;
            using HttpResponseMessage response = await RuntimeResourceHttpClient.GetAsync(
                    DataManage.baseUrl + "ClientApi/DownloadWar3Patch",
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken)
                .ConfigureAwait(false);
            // Recorded only so that the failure logs can include it.
            httpStatus = (int)response.StatusCode;
            contentLength = response.Content.Headers.ContentLength;
            if (!response.IsSuccessStatusCode)
            {
                WriteDetailedFailure(stage, "http-status");
                return response.StatusCode == HttpStatusCode.NotFound
                    ? "未找到平台资源 War3Patch.mpq（HTTP 404），请联系平台客服反馈。"
                    : $"下载 {War3PatchFileName} 失败（HTTP {(int)response.StatusCode}），请重试；仍失败请联系平台客服反馈。";
            }
            // The header length is compared only when it is present; without it the loop's byte
            // counting and the final size check still apply.
            if (contentLength is { } expectedResponseLength
                && expectedResponseLength != War3PatchProfile.Length)
            {
                WriteDetailedFailure(stage, "content-length-mismatch");
                return $"下载的 {War3PatchFileName} 大小不正确，已安全取消，请重试；仍失败请联系平台客服反馈。";
            }
            long expectedLength = War3PatchProfile.Length;
            stage = War3PatchStage.UpdateProgress;
            // Set before BeginExternalDownload, so finally closes the progress entry even if the
            // begin call throws.
            downloadVisible = true;
            MapDownloadService.BeginExternalDownload(
                War3PatchDownloadId,
                War3PatchDownloadName,
                expectedLength,
                "war3");
            Stopwatch stopwatch = Stopwatch.StartNew();

            stage = War3PatchStage.ReadDownload;
            await using (Stream responseStream = await response.Content
                .ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                stage = War3PatchStage.WriteTemp;
                // CreateNew fails if the file already exists; createdTemporaryFile becomes true
                // only after the open succeeds, so finally deletes only a file this call created.
                await using FileStream target = new(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    128 * 1024,
                    FileOptions.Asynchronous | FileOptions.SequentialScan);
                createdTemporaryFile = true;
                byte[] buffer = new byte[128 * 1024];
                while (true)
                {
                    // The stage is reset on each pass so that an exception is attributed to
                    // reading or writing correctly.
                    stage = War3PatchStage.ReadDownload;
                    int bytesRead = await responseStream.ReadAsync(buffer.AsMemory(), cancellationToken)
                        .ConfigureAwait(false);
                    if (bytesRead == 0)
                    {
                        break;
                    }
                    receivedBytes += bytesRead;
                    // Checked before writing. With 1000 bytes expected, chunks of 600 and 600 give
                    // 1200, and the method stops without writing the second chunk; finally then
                    // deletes the temporary file.
                    if (receivedBytes > expectedLength)
                    {
                        WriteDetailedFailure(stage, "received-too-many-bytes");
                        return $"下载的 {War3PatchFileName} 超过预期大小，已停止下载。请重试，仍失败请联系平台客服反馈。";
                    }
                    stage = War3PatchStage.WriteTemp;
                    await target.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken)
                        .ConfigureAwait(false);
                    // The 0.001 s floor avoids dividing by zero; 131072 bytes after 0.5 s reports
                    // 262144 bytes per second.
                    double elapsedSeconds = Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001);
                    stage = War3PatchStage.UpdateProgress;
                    MapDownloadService.ReportExternalDownloadProgress(
                        War3PatchDownloadId,
                        receivedBytes,
                        expectedLength,
                        (long)(receivedBytes / elapsedSeconds));
                }

                stage = War3PatchStage.WriteTemp;
                // Flushed inside the block, and the file is closed before it is measured and
                // hashed below.
                await target.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            stage = War3PatchStage.UpdateProgress;
            // A final report with zero speed after the stream has ended.
            MapDownloadService.ReportExternalDownloadProgress(War3PatchDownloadId, receivedBytes, expectedLength, 0);
            stage = War3PatchStage.ValidateTemp;
            // Catches a stream that ended early, for example 900 of 1000 bytes, which the loop
            // alone would accept.
            if (new FileInfo(temporaryPath).Length != expectedLength)
            {
                WriteDetailedFailure(stage, "file-size-mismatch");
                return $"下载的 {War3PatchFileName} 大小不正确，未替换本地文件。请重试，仍失败请联系平台客服反馈。";
            }
            // The ordinal comparison requires the hash text to match the manifest exactly,
            // including letter case.
            string temporarySha256 = ClientResourceHelper.ComputeSha256(
                temporaryPath,
                cancellationToken);
            if (!string.Equals(
                temporarySha256,
                War3PatchProfile.Sha256,
                StringComparison.Ordinal))
            {
                WriteDetailedFailure(stage, "sha256-mismatch");
                return $"下载的 {War3PatchFileName} SHA-256 校验失败，已取消本次下载，请重试；仍失败请联系平台客服反馈。";
            }

            stage = War3PatchStage.ReplaceTarget;
            // Moved only after both checks pass, and overwrite replaces any invalid file at the
            // target; the flag is cleared so that finally does not delete the moved file.
            File.Move(temporaryPath, targetPath, overwrite: true);
            createdTemporaryFile = false;
            stage = War3PatchStage.RecordTarget;
            War3RuntimeProfile.RememberValidatedPlatformMpq(War3PatchProfile);
            return null;
        }
        catch (Exception exception)
        {
            // Also receives cancellation from the ten-minute token; the stage and native error
            // code decide the returned message.
            WriteDetailedFailure(stage, "exception", exception);
            return War3PatchFailure.Describe(
                stage,
                exception,
                ClientDebugLog.GetNativeErrorCode(exception));
        }
        finally
        {
            // Runs on every failure after the temporary file was created. Delete errors are
            // logged, not thrown, so the original result is returned.
            if (createdTemporaryFile)
            {
                try
                {
                    File.Delete(temporaryPath);
                }
                catch (Exception exception)
                {
                    WriteDetailedFailure(War3PatchStage.CleanupTemp, "temp-cleanup-failed", exception);
                }
            }
            // Closes the progress entry on both success and failure.
            if (downloadVisible)
            {
                try
                {
                    MapDownloadService.CompleteExternalDownload(War3PatchDownloadId);
                }
                catch (Exception exception)
                {
                    WriteDetailedFailure(War3PatchStage.CleanupProgress, "progress-cleanup-failed", exception);
                }
            }
        }
    }

    /// <summary>为下一次开局当前的平台快照建立一次性的本地准备契约。</summary>
    internal static async Task<WarcraftRuntimeProfileReportDto> EnsureAsync(
        WarcraftRuntimeProfileChallengeDto challenge)
    {
        // A malformed challenge fails before the concurrency flag is taken, so it never blocks
        // another call.
        if (!TryValidateChallenge(
                challenge,
                out _,
                out string failureCode,
                out string message))
        {
            return Fail(challenge, failureCode, message);
        }

        // A second concurrent call fails at once with PreparationAlreadyActive; the flag is
        // cleared only in this call's finally.
        if (Interlocked.Exchange(ref challengePreparationActive, 1) != 0)
        {
            return Fail(
                challenge,
                "PreparationAlreadyActive",
                "本机正在处理另一项魔兽开局校验，请稍后重试。");
        }

        CancellationTokenSource timeout = new();
        bool gateEntered = false;
        try
        {
            TimeSpan serverClockOffset = ServerClockCalibrator.TimeOffset;
            // A zero offset is read as calibration being unavailable, and that is logged only once
            // per process.
            if (serverClockOffset == TimeSpan.Zero
                && Interlocked.Exchange(ref timeOffsetFallbackDiagnosticWritten, 1) == 0)
            {
                ClientDebugLog.WriteError(
                    "client-runtime-profile-server-clock-unavailable",
                    null,
                    "无法校准服务器时间，已使用本机时间启动。");
            }
            // The timer also covers the wait for the gate, so a long WarmUpAsync holding the gate
            // can end here in ChallengeExpired.
            timeout.CancelAfter(MaximumPreflightDuration);
            CancellationToken cancellationToken = timeout.Token;
            await PreparationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            gateEntered = true;
            // The game directory is read from the shared settings on every call, not cached.
            GameLaunchPreparationResult preparation = await Task.Run(
                    () => ClientResourceHelper.PrepareGameLaunchFiles(
                        DataManage.ReadSharedSetting().path127,
                        cancellationToken),
                    cancellationToken)
                .ConfigureAwait(false);
            if (!preparation.Success)
            {
                return Fail(challenge, "LocalPreparationFailed", preparation.Message);
            }

            // The map must already exist in the game directory; only its presence is checked, not
            // its content.
            if (!TryValidatePublishedMap(
                    challenge,
                    preparation.GameDirectory,
                    out string mapFailureCode,
                    out string mapMessage,
                    cancellationToken))
            {
                return Fail(challenge, mapFailureCode, mapMessage);
            }

            // Stored only after every check passes; this replaces any earlier profile that was not
            // consumed.
            lock (ReadyProfileLock)
            {
                readyProfile = new ReadyRuntimeProfile(
                    challenge,
                    preparation.GameDirectory,
                    DateTimeOffset.UtcNow);
            }

            // The success report echoes the manifest hash and the challenge MD5, with empty
            // failure code and message.
            return new WarcraftRuntimeProfileReportDto(
                challenge.ChallengeId,
                true,
                WarcraftRuntimeManifest.RuntimeAssetProfileHash,
                challenge.MapMd5,
                string.Empty,
                string.Empty);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            // Reached only when this method's own timeout fired; other cancellations fall through
            // to the general handler.
            return Fail(
                challenge,
                "ChallengeExpired",
                "魔兽开局校验超时，请重新开始。\n" +
                "如果 Warcraft III 已经打开，请先关闭后再试。");
        }
        catch (Exception exception)
        {
            // Logs the expected hash from the challenge alongside the exception.
            ClientDebugLog.WriteError("client-runtime-profile-failed", exception, challenge.ExpectedProfileHash);
            return Fail(challenge, "LocalRuntimeFailure", "本机运行环境校验失败，请重试；仍失败请联系平台客服反馈。");
        }
        finally
        {
            // gateEntered stays false if WaitAsync was cancelled, so the gate is released only if
            // it was acquired.
            if (gateEntered)
            {
                PreparationGate.Release();
            }
            timeout.Dispose();
            // The flag is cleared last, after the gate is released and the token source is
            // disposed.
            _ = Interlocked.Exchange(ref challengePreparationActive, 0);
        }
    }

    /// <summary>只消费本次开局已准备、且重新检查过本机目录仍匹配的响应。</summary>
    internal static bool TryConsumeReadyChallenge(
        Guid challengeId,
        out string gameDirectory,
        out string message)
    {
        gameDirectory = string.Empty;
        ReadyRuntimeProfile? profile;
        GameLaunchPreparationResult currentPreparation;
        lock (ReadyProfileLock)
        {
            // An empty id never matches, even when a stored profile exists.
            if (challengeId == Guid.Empty
                || readyProfile is null
                || readyProfile.Challenge.ChallengeId != challengeId)
            {
                message = "本次开局缺少匹配的运行环境校验凭据，请重新开始游戏。";
                return false;
            }

            // The profile is removed under the lock before any further check, so it can be
            // consumed at most once, and any later failure needs a new EnsureAsync.
            profile = readyProfile;
            readyProfile = null;
        }

        // Expiry is measured from the local ReadyAt time, not from the challenge deadline.
        if (DateTimeOffset.UtcNow > profile.ReadyAt + ReadyChallengeLifetime)
        {
            message = "本次开局等待时间过长，运行环境校验已过期，请重新开始游戏。";
            return false;
        }

        // The lightweight preparation is run again to get the current directory and to confirm it
        // is still usable.
        currentPreparation = ClientResourceHelper.PrepareGameLaunchFilesLightweight(
            DataManage.ReadSharedSetting().path127);
        if (!currentPreparation.Success)
        {
            message = currentPreparation.Message;
            return false;
        }

        // Paths are compared without regard to case, so only a real change of directory blocks the
        // launch.
        if (!string.Equals(currentPreparation.GameDirectory, profile.GameDirectory,
                StringComparison.OrdinalIgnoreCase))
        {
            message = "魔兽目录在开局校验后发生变化，已阻止启动。";
            return false;
        }

        // The map is checked again without a cancellation token, because this path has no timeout.
        if (!TryValidatePublishedMap(
                profile.Challenge,
                currentPreparation.GameDirectory,
                out string mapFailureCode,
                out string mapMessage))
        {
            message = mapMessage;
            return false;
        }

        // The last step before success; on failure the message comes straight from this call.
        if (!War3RuntimeEnvironment.TryQuarantineCompatibilityFiles(
                currentPreparation.GameDirectory,
                out message,
                default))
        {
            return false;
        }

        gameDirectory = currentPreparation.GameDirectory;
        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Accepts only a non-empty id, a positive map id, size and deadline, a 32-hex MD5, and an
    /// ordinal match with the manifest hash.
    /// </summary>
    private static bool TryValidateChallenge(
        WarcraftRuntimeProfileChallengeDto challenge,
        out DateTimeOffset deadline,
        out string failureCode,
        out string message)
    {
        deadline = default;
        if (challenge.ChallengeId == Guid.Empty
            || challenge.MapId <= 0
            || challenge.MapSize <= 0
            || challenge.DeadlineUnixTimeSeconds <= 0
            || !IsMd5(challenge.MapMd5))
        {
            failureCode = "InvalidChallenge";
            message = "服务端下发的运行环境或地图身份无效。";
            return false;
        }
        if (!string.Equals(
            challenge.ExpectedProfileHash,
            WarcraftRuntimeManifest.RuntimeAssetProfileHash,
            StringComparison.Ordinal))
        {
            failureCode = "ClientUpdateRequired";
            message = "平台运行环境版本已更新，请重新启动平台完成更新。";
            return false;
        }

        try
        {
            // Throws for positive values beyond the range DateTimeOffset can represent; the
            // earlier check already rules out values of zero or less.
            deadline = DateTimeOffset.FromUnixTimeSeconds(challenge.DeadlineUnixTimeSeconds);
        }
        catch (ArgumentOutOfRangeException)
        {
            failureCode = "InvalidChallenge";
            message = "服务端下发的运行环境校验期限无效。";
            return false;
        }
        failureCode = string.Empty;
        message = string.Empty;
        return true;
    }

    private static bool TryValidatePublishedMap(
        WarcraftRuntimeProfileChallengeDto challenge,
        string gameDirectory,
        out string failureCode,
        out string message,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // For a directory "D:\War3" and MD5 m, this builds "D:\War3\Maps\8h\m.w3x" from the
            // full form of the directory.
            string publishedPath = Path.Combine(
                Path.GetFullPath(gameDirectory),
                "Maps",
                "8h",
                challenge.MapMd5 + ".w3x");
            // The OperationCanceledException is outside the filter below, so it reaches
            // EnsureAsync's timeout handler.
            cancellationToken.ThrowIfCancellationRequested();
            // File.Exists returns false rather than throwing when access fails, so an unreadable
            // map also ends as MapNotReady; the filtered exceptions come mainly from building the
            // path.
            if (File.Exists(publishedPath))
            {
                failureCode = string.Empty;
                message = string.Empty;
                return true;
            }
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or ArgumentException
                or NotSupportedException)
        {
            failureCode = GetLocalFileFailureCode(exception);
            message = GetLocalFileFailureMessage(exception);
            return false;
        }

        failureCode = "MapNotReady";
        message = "地图文件缺失，请重新进入房间完成地图准备。";
        return false;
    }

    /// <summary>
    /// UnauthorizedAccessException maps to GameFileAccessDenied, path-format errors to
    /// InvalidGameDirectory, and other IO errors to GameFileAccessFailed.
    /// </summary>
    private static string GetLocalFileFailureCode(Exception exception)
        => exception is UnauthorizedAccessException
            ? "GameFileAccessDenied"
            : exception is ArgumentException or NotSupportedException
                ? "InvalidGameDirectory"
                : "GameFileAccessFailed";

    private static string GetLocalFileFailureMessage(Exception exception)
        => exception is UnauthorizedAccessException
            ? "无法访问魔兽目录，请检查目录权限后重试。"
            : exception is ArgumentException or NotSupportedException
                ? "魔兽目录路径无效，请重新选择完整的 Warcraft III 1.27 目录。"
                : "读取或准备魔兽文件失败，请关闭占用程序后重试。";

    /// <summary>
    /// True only for exactly 32 ASCII hex digits in either case; null fails.
    /// </summary>
    private static bool IsMd5(string? value)
        => value is { Length: 32 } && value.All(c => char.IsAsciiHexDigit(c));

    private static WarcraftRuntimeProfileReportDto Fail(
        WarcraftRuntimeProfileChallengeDto challenge,
        string code,
        string message)
    {
        // A blank message is replaced with a generic one, and others are trimmed and cut to 300
        // characters, so a 350-character message keeps its first 300.
        string safeMessage = string.IsNullOrWhiteSpace(message)
            ? "本机运行环境校验失败。"
            : message.Trim();
        if (safeMessage.Length > 300)
        {
            safeMessage = safeMessage[..300];
        }

        // Failure reports carry War3RuntimeProfile.ProfileHash rather than the manifest hash, and
        // a null MD5 becomes an empty string.
        return new WarcraftRuntimeProfileReportDto(
            challenge.ChallengeId,
            false,
            War3RuntimeProfile.ProfileHash,
            challenge.MapMd5 ?? string.Empty,
            code,
            safeMessage);
    }

    /// <summary>
    /// ReadyAt is a UTC timestamp that TryConsumeReadyChallenge compares with
    /// ReadyChallengeLifetime.
    /// </summary>
    private sealed record ReadyRuntimeProfile(
        WarcraftRuntimeProfileChallengeDto Challenge,
        string GameDirectory,
        DateTimeOffset ReadyAt);
}
