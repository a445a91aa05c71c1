/*
 * Writes a single-line, key=value diagnostic log for the client to a size-rotated file, and
 * attaches game-session evidence to fault lines. Callers report a session's progress through
 * BeginGameEvidence and UpdateGameEvidence, which mutate the current or previous GameEvidence
 * under EvidenceSync and bump a revision counter. RecordSidecarEvidence does the same for sidecar
 * state. Most fault writers first pass AdmitFault, which throttles repeats of one key within 30
 * seconds and counts what it drops. AppendFaultLine then emits a full or delta evidence context
 * line whenever the revision moved since the last one written, and dropped counts are flushed as a
 * summary when a new game starts or the current game reports an exit, cleanup or end request. All
 * file output goes through AppendLine under a separate lock, and after any write failure file
 * logging stays off for the rest of the process.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using ValraLor.ServerCommon;

namespace ValraLor.Client.Diagnostics;

internal static class ClientDebugLog
{
    /// <summary>
    /// Evidence for one game launch: the positional values fix identity and start data, while the
    /// settable properties track progress. Because it is a record, == and with { } cover the
    /// settable properties too, so UpdateGameEvidence can detect real change and AppendFaultLine
    /// can take copies that later mutation does not alter.
    /// </summary>
    private sealed record GameEvidence(
        Guid Session, int Room, int Map, int Uid, long Launch, long StartedMs)
    {
        /// <summary>
        /// Stays 0 until UpdateGameEvidence receives a positive pid; ObserveGameProcessAtFault
        /// treats values up to 1 as not tracked.
        /// </summary>
        public int GamePid { get; set; }
        public string Network { get; set; } = "not_started";
        public string Exit { get; set; } = "not_observed";
        public string EndRequest { get; set; } = "none";
        public string Cleanup { get; set; } = "not_started";
    }

    /// <summary>
    /// Guards the evidence fields, both revision counters, launchNumber, the sidecar strings and
    /// FaultLogStates. File writing always happens after leaving this lock, under Sync, so slow I/O
    /// never holds it and the two locks are never nested.
    /// </summary>
    private static readonly object EvidenceSync = new();
    /// <summary>
    /// Only two sessions are retained: the latest begun and the one it replaced; updates naming any
    /// older session are dropped.
    /// </summary>
    private static GameEvidence? currentEvidence;
    private static GameEvidence? previousEvidence;
    /// <summary>
    /// Incremented on every evidence change; writtenEvidenceRevision records the revision last
    /// emitted as a context line, so a mismatch means the next fault line must carry fresh context.
    /// </summary>
    private static long evidenceRevision;
    private static long writtenEvidenceRevision;
    /// <summary>
    /// Copy of the evidence as last emitted, the baseline a delta context line is computed against.
    /// </summary>
    private static (GameEvidence? Current, GameEvidence? Previous, string Sidecar, string SidecarLastExit)? writtenEvidence;
    /// <summary>
    /// Counts begun sessions, so the first launch gets 1; a session begun again after another gets
    /// a new number, which forces a full context line.
    /// </summary>
    private static long launchNumber;
    /// <summary>
    /// Holds the latest report without an exit code; sidecarLastExit holds the latest report that
    /// carried one, both in key=value;... form.
    /// </summary>
    private static string sidecarEvidence = "not_started";
    private static string sidecarLastExit = "none";
    /// <summary>
    /// Both guarded by Sync; null while closed and reopened lazily by EnsureWriter.
    /// </summary>
    private static FileStream? stream;
    private static StreamWriter? writer;

    /// <summary>
    /// Begins tracking a new session. Repeating the current session id returns at once, so a
    /// duplicate begin call neither bumps the launch number nor flushes counts.
    /// </summary>
    internal static void BeginGameEvidence(Guid session, int room, int map, int uid)
    {
        KeyValuePair<string, int>[] suppressed;
        Guid? previousSession;
        lock (EvidenceSync)
        {
            if (currentEvidence?.Session == session)
            {
                return;
            }

            previousSession = currentEvidence?.Session;
            // Suppressed counts are taken before the throttle table is cleared, so they are
            // reported against the outgoing session instead of being lost; clearing also gives the
            // new game fresh 30-second windows.
            suppressed = TakeSuppressedFaults();
            FaultLogStates.Clear();
            // Rotation: the current evidence becomes previous and the older previous is discarded.
            previousEvidence = currentEvidence;
            currentEvidence = new GameEvidence(session, room, map, uid, ++launchNumber, Environment.TickCount64);
            evidenceRevision++;
        }

        // Written outside the lock; previousSession is null on the very first launch and prints as
        // none.
        WriteSuppressedFaults(suppressed, previousSession, "new-game");
    }

    /// <summary>
    /// Applies a partial update: null strings and non-positive pids leave a field unchanged, so
    /// callers pass only what they observed. The previous session can be updated too, which lets
    /// late exit or cleanup reports from a replaced game still be recorded.
    /// </summary>
    internal static void UpdateGameEvidence(
        Guid session,
        int gamePid = 0,
        string? network = null,
        string? exit = null,
        string? cleanup = null,
        string? endRequest = null)
    {
        KeyValuePair<string, int>[] suppressed = [];
        lock (EvidenceSync)
        {
            var target = currentEvidence?.Session == session
                ? currentEvidence
                : previousEvidence is { Session: var retainedSession } && retainedSession == session
                    ? previousEvidence
                    : null;
            if (target is null)
            {
                return;
            }
            // Copy taken before mutation so that the comparison below bumps the revision only on a
            // real change; re-reporting an identical state does not force a new context line.
            var old = target with { };
            if (gamePid > 0)
            {
                target.GamePid = gamePid;
            }
            if (network is not null)
            {
                target.Network = NormalizeToken(network);
            }
            if (exit is not null)
            {
                // Exit text is cut to 384 characters, then line breaks become spaces, so one
                // update cannot grow the context line without limit.
                target.Exit = Normalize(exit.Length > 384 ? exit[..384] : exit);
            }
            if (cleanup is not null)
            {
                target.Cleanup = NormalizeToken(cleanup);
            }
            if (endRequest is not null)
            {
                target.EndRequest = NormalizeToken(endRequest);
            }
            if (target != old)
            {
                evidenceRevision++;
            }
            // Only exit, cleanup or end-request on the current session mark a boundary that
            // flushes suppressed counts; pid or network updates and any update to the previous
            // session do not.
            if (ReferenceEquals(target, currentEvidence) && (exit is not null || cleanup is not null || endRequest is not null))
            {
                suppressed = TakeSuppressedFaults();
            }
        }

        // The label follows the first argument given in the order exit, cleanup, end-request; when
        // nothing was taken, WriteSuppressedFaults returns at once.
        WriteSuppressedFaults(suppressed, session, exit is not null ? "exit" : cleanup is not null ? "cleanup" : "end-request");
    }

    /// <summary>
    /// Reports without an exit code replace sidecarEvidence and those with one replace
    /// sidecarLastExit, so a later running report does not erase the last exit. Example: uid 7, pid
    /// 1200, state running gives uid=7;pid=1200;state=running;exitCode=none;tick=.... The revision
    /// is bumped on every call, so the next fault line carries this report.
    /// </summary>
    internal static void RecordSidecarEvidence(int uid, int pid, string state, int? exitCode = null)
    {
        lock (EvidenceSync)
        {
            var evidence = $"uid={uid};pid={pid};state={NormalizeToken(state)};exitCode={exitCode?.ToString() ?? "none"};tick={Environment.TickCount64}";
            if (exitCode is null)
            {
                sidecarEvidence = evidence;
            }
            else
            {
                sidecarLastExit = evidence;
            }

            evidenceRevision++;
        }
    }

    /// <summary>
    /// Not throttled; it goes through AppendFaultLine, so it carries evidence context when that
    /// changed, and any exception is swallowed.
    /// </summary>
    internal static void WritePlatformInstanceEvent(string code, string details)
    {
        try
        {
            AppendFaultLine($"{BuildPrefix("INFO", code)} details={Normalize(details)}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes one evidence event of a game session; the data is JSON-encoded into one field.
    /// </summary>
    internal static void WriteEvidenceEvent(
        string code,
        Guid sessionId,
        int roomId,
        int mapId,
        int uid,
        int gamePid,
        IReadOnlyDictionary<string, object?>? data = null)
    {
        try
        {
            // Not throttled. A null data map serializes as {}, so the data field always holds one
            // JSON object.
            AppendFaultLine($"{BuildPrefix("INFO", code)} " +
                $"session={sessionId:D} room={roomId} map={mapId} uid={uid} gamePid={gamePid} " +
                $"data={JsonSerializer.Serialize(data ?? new Dictionary<string, object?>())}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Because of ConditionalAttribute, calls compile only where the calling code defines
    /// SELVARIO_CLIENT_VERBOSE_DIAGNOSTICS. Otherwise the call and its argument evaluation are
    /// removed.
    /// </summary>
    [Conditional("SELVARIO_CLIENT_VERBOSE_DIAGNOSTICS")]
    internal static void WriteStructuredLine(string line)
    {
    }

    /// <summary>
    /// The throttle key is built from the normalized exception type, inner type, target method,
    /// HRESULT, native error and state, so identical failures share one 30-second window while a
    /// different code or state is logged separately. The native error comes from the exception or
    /// its direct inner exception, whichever is a Win32Exception.
    /// </summary>
    internal static void WriteError(string code, Exception? exception = null, string? state = null)
    {
        var exceptionName = NormalizeToken(exception?.GetType().FullName);
        var innerName = NormalizeToken(exception?.InnerException?.GetType().FullName);
        var target = NormalizeToken(exception?.TargetSite?.Name);
        var normalizedState = NormalizeToken(state);
        var hresult = exception?.HResult ?? 0;
        var nativeError = (exception as Win32Exception ?? exception?.InnerException as Win32Exception)?.NativeErrorCode;
        var key = $"error:{NormalizeToken(code)}:{exceptionName}:{innerName}:{target}:{hresult:X8}:{nativeError}:{normalizedState}";
        // suppressed is the number of identical errors dropped in the previous window, reported on
        // this admitted line.
        if (!AdmitFault(key, out var suppressed)) { return; }
        AppendFaultLine(
            $"{BuildPrefix("ERROR", code)} exception={exceptionName} " +
            $"inner={innerName} target={target} " +
            $"hresult=0x{hresult:X8} nativeError={nativeError?.ToString() ?? "none"} state={normalizedState} suppressed={suppressed}");
    }

    /// <summary>
    /// A Win32Exception gives its code directly. Otherwise an HRESULT whose upper 16 bits are
    /// 0x8007 (failure, Win32 facility) carries the Win32 code in its low 16 bits: 0x80070005 gives
    /// 5. The unsigned shift matters because HResult is negative there; an arithmetic shift would
    /// give 0xFFFF8007 and never match. Anything else yields null.
    /// </summary>
    internal static int? GetNativeErrorCode(Exception exception)
    {
        return exception is Win32Exception win32
            ? win32.NativeErrorCode
            : ((exception.HResult >>> 16) == 0x8007)
                ? exception.HResult & 0xFFFF
                : null;
    }

    /// <summary>
    /// Written straight through AppendLine: not throttled and without evidence context. The Windows
    /// session id and elevation are probed best-effort; if a probe throws, the values not yet read
    /// stay null and print as none or unknown.
    /// </summary>
    internal static void WriteMachineInfoFailure(
        string stage,
        string details,
        int uid,
        Guid? sessionId,
        int? roomId,
        Exception? exception = null)
    {
        int? windowsSessionId = null;
        bool? elevated = null;
        try
        {
            using var currentProcess = Process.GetCurrentProcess();
            windowsSessionId = currentProcess.SessionId;
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            elevated = principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
        }

        // details is appended last as free text with line breaks flattened, not under a key.
        AppendLine(
            $"{BuildPrefix("ERROR", "client-machine-info-init-failed")} stage={NormalizeToken(stage)} " +
            $"uid={uid} roomId={roomId?.ToString() ?? "none"} session={sessionId?.ToString("D") ?? "none"} " +
            $"windowsSessionId={windowsSessionId?.ToString() ?? "none"} elevated={elevated?.ToString() ?? "unknown"} " +
            $"processBits={(Environment.Is64BitProcess ? 64 : 32)} osVersion={Environment.OSVersion.Version} " +
            $"exception={NormalizeToken(exception?.GetType().FullName)} hresult=0x{(exception?.HResult ?? 0):X8} " +
            $"exceptionWin32={(exception is null ? null : GetNativeErrorCode(exception))?.ToString() ?? "none"} " +
            Normalize(details));
    }

    /// <summary>
    /// Probe results bypass throttling and evidence context; the exception is recorded by its short
    /// type name, unlike the full names used elsewhere.
    /// </summary>
    internal static void WriteWar3RuntimeProbe(
        string resource,
        int? gamePid,
        int? threadCount,
        string outcome,
        Exception? error)
    {
        try
        {
            int? win32 = error is null ? null : GetNativeErrorCode(error);
            AppendLine(
                $"{BuildPrefix("INFO", "client-war3-runtime-probe")} resource={NormalizeToken(resource)} " +
                $"gamePid={gamePid?.ToString() ?? "none"} threadCount={threadCount?.ToString() ?? "unknown"} " +
                $"outcome={NormalizeToken(outcome)} exception={NormalizeToken(error?.GetType().Name)} " +
                $"hresult=0x{(error?.HResult ?? 0):X8} win32={win32?.ToString() ?? "none"}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Paths are JSON-encoded so spaces or quotes stay inside one field and null prints as null;
    /// File.Exists returns false for a null path, so absent optional paths report false instead of
    /// throwing.
    /// </summary>
    internal static void WriteClientComponentFailure(
        string stage,
        Exception exception,
        string target,
        string? temp = null,
        string? backup = null,
        string code = "client-component-error",
        string? details = null)
    {
        try
        {
            var data = new StringBuilder($"{BuildPrefix("ERROR", code)} " +
                $"stage={JsonSerializer.Serialize(stage)} targetPath={JsonSerializer.Serialize(target)} " +
                $"tempPath={JsonSerializer.Serialize(temp)} backupPath={JsonSerializer.Serialize(backup)} " +
                $"targetExists={File.Exists(target)} tempExists={File.Exists(temp)} backupExists={File.Exists(backup)}");
            var current = exception;
            // Walks the InnerException chain from the outermost exception at depth 0 for at most 8
            // levels, numbering each key by depth so every level stays distinct on one line.
            for (var depth = 0; current is not null && depth < 8; depth++, current = current.InnerException)
            {
                data.Append($" exception{depth}={NormalizeToken(current.GetType().FullName)} hresult{depth}=0x{current.HResult:X8} win32_{depth}={GetNativeErrorCode(current)?.ToString() ?? "none"}");
            }

            if (!string.IsNullOrEmpty(details))
            {
                data.Append(' ').Append(Normalize(details));
            }

            AppendLine(data.ToString());
        }
        catch
        {
        }
    }

    [Conditional("SELVARIO_CLIENT_VERBOSE_DIAGNOSTICS")]
    internal static void WriteHudReturnEvent(string code, string? state = null)
    {
        AppendLine($"{BuildPrefix("INFO", code)} state={NormalizeToken(state)}");
    }

    /// <summary>
    /// Throttled by code alone, so warnings that differ only in state share one window and only the
    /// first state in each window is printed.
    /// </summary>
    internal static void WriteHudReturnWarning(string code, string? state = null)
    {
        if (!AdmitFault($"hud:{NormalizeToken(code)}", out var suppressed)) { return; }
        AppendFaultLine($"{BuildPrefix("WARN", code)} state={NormalizeToken(state)} suppressed={suppressed}");
    }

    /// <summary>
    /// Non-error feedback is discarded here; errors are throttled per normalized feedback text.
    /// </summary>
    internal static void WriteWar3ForwardFeedback(string feedback, bool isError)
    {
        if (!isError)
        {
            return;
        }
        if (!AdmitFault($"war3forward:{NormalizeToken(feedback)}", out var suppressed)) { return; }
        AppendFaultLine($"{BuildPrefix("ERROR", "client-war3forward-feedback")} " +
            $"feedback={NormalizeToken(feedback)} suppressed={suppressed}");
    }

    [Conditional("SELVARIO_CLIENT_VERBOSE_DIAGNOSTICS")]
    private static void WriteInformationalWar3ForwardFeedback(string feedback)
    {
        AppendLine($"{BuildPrefix("INFO", "client-war3forward-feedback")} feedback={NormalizeToken(feedback)}");
    }

    /// <summary>
    /// Only errors are logged; the throttle key holds code and reason, so events with the same pair
    /// but another phase or outcome count as suppressed.
    /// </summary>
    internal static void WriteLifecycleEvent(
        string code,
        string? phase = null,
        string? outcome = null,
        string? reason = null,
        string? detailCategory = null,
        bool isError = false)
    {
        if (!isError)
        {
            return;
        }
        if (!AdmitFault($"lifecycle:{NormalizeToken(code)}:{NormalizeToken(reason)}", out var suppressed)) { return; }
        AppendFaultLine($"{BuildPrefix("ERROR", code)} phase={NormalizeToken(phase)} " +
            $"outcome={NormalizeToken(outcome)} reason={NormalizeToken(reason)} " +
            $"detailCategory={NormalizeToken(detailCategory)} suppressed={suppressed}");
    }

    /// <summary>
    /// Throttled per code, session and outcome whether or not isError is set; isError only picks
    /// the level. The boundary field copies launch, network and cleanup from whichever retained
    /// evidence matches the session, or prints unknown once the session has been rotated out.
    /// </summary>
    internal static void WriteGameProcessEvent(
        string code,
        Guid sessionId,
        int roomId,
        int mapId,
        int uid,
        int gamePid,
        string? reason = null,
        string? outcome = null,
        string? details = null,
        bool isError = false)
    {
        try
        {
            if (!AdmitFault($"process:{NormalizeToken(code)}:{sessionId:N}:{NormalizeToken(outcome)}", out var suppressed))
            {
                return;
            }
            // Details are capped at 1024 characters before line breaks are flattened.
            var boundedDetails = details is not null && details.Length > 1024 ? details[..1024] : details;
            string boundary;
            lock (EvidenceSync)
            {
                var evidence = currentEvidence?.Session == sessionId
                    ? currentEvidence
                    : previousEvidence?.Session == sessionId
                        ? previousEvidence
                        : null;
                boundary = evidence is null
                    ? "unknown"
                    : $"launch={evidence.Launch};network={evidence.Network};cleanup={evidence.Cleanup}";
            }
            // uptime_ms is TickCount64, milliseconds since system start; client_mvid identifies
            // the exact build of this assembly.
            AppendFaultLine($"{BuildPrefix(isError ? "ERROR" : "INFO", code)} " +
                $"session={sessionId:D} room={roomId} map={mapId} uid={uid} gamePid={gamePid} " +
                $"uptime_ms={Environment.TickCount64} client_mvid={typeof(ClientDebugLog).Assembly.ManifestModule.ModuleVersionId:N} " +
                $"reason={NormalizeToken(reason)} outcome={NormalizeToken(outcome)} boundary={boundary} " +
                $"suppressed={suppressed} details={Normalize(boundedDetails)}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Non-error calls write nothing; error lines are not throttled, carry no evidence context, and
    /// their phase and outcome fields are fixed text.
    /// </summary>
    internal static void WriteWar3JobAssignmentIssue(
        string code,
        int gamePid,
        string reason,
        int win32Error,
        bool querySucceeded,
        int queryWin32Error,
        bool inAnyJob,
        bool nestedJobsSupported,
        bool isError)
    {
        if (!isError)
        {
            return;
        }

        AppendLine(
            $"{BuildPrefix("ERROR", code)} gamePid={gamePid} " +
            $"phase=lifetime-guard outcome=tracked-process-fallback " +
            $"reason={NormalizeToken(reason)} win32={win32Error} " +
            $"jobQuerySucceeded={querySucceeded} jobQueryWin32={queryWin32Error} " +
            $"inAnyJob={inAnyJob} nestedJobsSupported={nestedJobsSupported}");
    }

    [Conditional("SELVARIO_CLIENT_VERBOSE_DIAGNOSTICS")]
    private static void WriteInformationalWar3JobAssignmentIssue(
        string code,
        int gamePid,
        string reason,
        int win32Error,
        bool querySucceeded,
        int queryWin32Error,
        bool inAnyJob,
        bool nestedJobsSupported)
    {
        AppendLine(
            $"{BuildPrefix("INFO", code)} gamePid={gamePid} " +
            $"phase=lifetime-guard outcome=tracked-process-fallback " +
            $"reason={NormalizeToken(reason)} win32={win32Error} " +
            $"jobQuerySucceeded={querySucceeded} jobQueryWin32={queryWin32Error} " +
            $"inAnyJob={inAnyJob} nestedJobsSupported={nestedJobsSupported}");
    }

    [Conditional("SELVARIO_CLIENT_VERBOSE_DIAGNOSTICS")]
    private static void WriteInformationalLifecycleEvent(
        string code,
        string? phase,
        string? outcome,
        string? reason,
        string? detailCategory)
    {
        AppendLine($"{BuildPrefix("INFO", code)} phase={NormalizeToken(phase)} " +
            $"outcome={NormalizeToken(outcome)} reason={NormalizeToken(reason)} " +
            $"detailCategory={NormalizeToken(detailCategory)}");
    }

    [Conditional("SELVARIO_CLIENT_VERBOSE_DIAGNOSTICS")]
    internal static void WriteBuildIdentity(Assembly assembly)
    {
        AppendLine($"{BuildPrefix("INFO", "client-startup")} " +
            $"version={NormalizeToken(assembly.GetName().Version?.ToString())} " +
            $"moduleVersionId={assembly.ManifestModule.ModuleVersionId:N} " +
            $"architecture={NormalizeToken(RuntimeInformation.ProcessArchitecture.ToString())}");
    }

    /// <summary>
    /// Only a mismatch is logged, as an error without throttling.
    /// </summary>
    internal static void WriteRenderBackendActive(
        string requestedRenderer,
        string actualRenderer,
        bool matchesRequest)
    {
        if (matchesRequest)
        {
            return;
        }

        AppendLine($"{BuildPrefix("ERROR", "client-gameplay-hud-render-backend-mismatch")} " +
            $"requested={NormalizeToken(requestedRenderer)} " +
            $"actual={NormalizeToken(actualRenderer)} match=false");
    }

    [Conditional("SELVARIO_CLIENT_VERBOSE_DIAGNOSTICS")]
    private static void WriteInformationalRenderBackendActive(
        string requestedRenderer,
        string actualRenderer)
    {
        AppendLine($"{BuildPrefix("INFO", "client-gameplay-hud-render-backend-active")} " +
            $"requested={NormalizeToken(requestedRenderer)} " +
            $"actual={NormalizeToken(actualRenderer)} match=true");
    }

    [Conditional("SELVARIO_CLIENT_VERBOSE_DIAGNOSTICS")]
    internal static void WriteHudRenderTiming(HudRenderTimingDiagnostic sample)
    {
        AppendLine(
            $"{BuildPrefix("WARN", "client-gameplay-hud-render-slow")} " +
            $"nativeSlowDelta={sample.NativeSlowDelta} nativeSlowTotal={sample.NativeSlowTotal} " +
            $"nativeBackend={sample.NativeBackend} nativeFlags=0x{sample.NativeFlags:X8} " +
            $"nativeTickLow={sample.NativeTickLow} nativeHookUs={sample.NativeHookUs} " +
            $"nativeComposeUs={sample.NativeComposeUs} nativeUploadUs={sample.NativeUploadUs} " +
            $"nativePresentUs={sample.NativePresentUs} nativeSwapPolicyUs={sample.NativeSwapPolicyUs} " +
            $"nativeMaxHookUs={sample.NativeMaxHookUs} nativeMaxComposeUs={sample.NativeMaxComposeUs} " +
            $"nativeMaxUploadUs={sample.NativeMaxUploadUs} nativeMaxPresentUs={sample.NativeMaxPresentUs} " +
            $"nativeMaxSwapPolicyUs={sample.NativeMaxSwapPolicyUs} " +
            $"managedSlowCount={sample.ManagedSlowCount} " +
            $"managedTickGapMaxUs={sample.ManagedTickGapMaxUs} " +
            $"managedTickWorkMaxUs={sample.ManagedTickWorkMaxUs} " +
            $"managedWpfRenderMaxUs={sample.ManagedWpfRenderMaxUs} " +
            $"managedCopyPixelsMaxUs={sample.ManagedCopyPixelsMaxUs} " +
            $"managedPublishMaxUs={sample.ManagedPublishMaxUs}");
    }

    /// <summary>
    /// Every line starts with a UTC round-trip timestamp, the level, the normalized code, the
    /// process id and the managed thread id, so lines from several threads can be told apart.
    /// </summary>
    private static string BuildPrefix(string level, string code) =>
        $"{DateTimeOffset.UtcNow:O} level={level} code={NormalizeToken(code)} " +
        $"platformPid={Environment.ProcessId} thread={Environment.CurrentManagedThreadId}";

    /// <summary>
    /// Reduces a value to one token without spaces: null or whitespace gives none, characters past
    /// 96 are dropped, and anything other than ASCII letters, digits, -, . and _ becomes _.
    /// Example: "Game Exit!" gives Game_Exit_.
    /// </summary>
    private static string NormalizeToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "none";
        }

        var builder = new StringBuilder(Math.Min(value.Length, 96));
        foreach (var character in value)
        {
            if (builder.Length >= 96)
            {
                break;
            }

            builder.Append(char.IsAsciiLetterOrDigit(character)
                || character is '-' or '.' or '_'
                ? character
                : '_');
        }

        return builder.Length == 0 ? "none" : builder.ToString();
    }

    /// <summary>
    /// Keeps free text on one line: CR and LF become spaces and the ends are trimmed; null or
    /// whitespace gives an empty string. No length cap is applied here.
    /// </summary>
    private static string Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Replace('\r', ' ').Replace('\n', ' ').Trim();
    }

    /// <summary>
    /// Guards stream, writer and fileLoggingDisabled.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly UTF8Encoding Utf8NoBom = new(false);
    /// <summary>
    /// Per-key throttle state, guarded by EvidenceSync rather than Sync. Keys are already
    /// normalized, so ordinal comparison matches them exactly; the table is cleared whenever a new
    /// game begins.
    /// </summary>
    private static readonly Dictionary<string, (long WindowStartedMs, int Suppressed)> FaultLogStates = new(StringComparer.Ordinal);

    /// <summary>
    /// A key is admitted when it is new or its 30-second window has ended; admission restarts the
    /// window and returns how many repeats were dropped in the old one. Example: admitted at 0 s,
    /// repeats at 5 s and 10 s return false and count 1 and 2, and a repeat at 31 s is admitted
    /// with suppressed 2 and a new window from 31 s.
    /// </summary>
    private static bool AdmitFault(string key, out int suppressed)
    {
        lock (EvidenceSync)
        {
            var now = Environment.TickCount64;
            // Once 128 distinct keys exist, any further new key is folded into a shared
            // other_faults entry, so varying errors cannot grow the table without bound; all of
            // them then share one window.
            if (!FaultLogStates.ContainsKey(key) && FaultLogStates.Count >= 128)
            {
                key = "other_faults";
            }

            if (FaultLogStates.TryGetValue(key, out var state) && now - state.WindowStartedMs < 30000)
            {
                // The count is capped so the increment cannot overflow past int.MaxValue.
                FaultLogStates[key] = (state.WindowStartedMs, Math.Min(int.MaxValue - 1, state.Suppressed) + 1);
                suppressed = 0;
                return false;
            }

            // For a new key TryGetValue leaves state at its default, so suppressed is 0.
            suppressed = state.Suppressed;
            FaultLogStates[key] = (now, 0);
            return true;
        }
    }

    /// <summary>
    /// Caller must hold EvidenceSync. Collects nonzero counts and zeroes them while keeping each
    /// window start, so repeats stay throttled until the window ends and counts already reported
    /// are not reported twice.
    /// </summary>
    private static KeyValuePair<string, int>[] TakeSuppressedFaults()
    {
        var suppressed = FaultLogStates
            .Where(entry => entry.Value.Suppressed > 0)
            .Select(entry => new KeyValuePair<string, int>(entry.Key, entry.Value.Suppressed))
            .ToArray();
        foreach (var entry in suppressed)
        {
            FaultLogStates[entry.Key] = (FaultLogStates[entry.Key].WindowStartedMs, 0);
        }

        return suppressed;
    }

    /// <summary>
    /// Emits one summary line mapping each key to its dropped count, tagged with the session whose
    /// boundary triggered it; written through AppendLine, so it carries no evidence context.
    /// </summary>
    private static void WriteSuppressedFaults(
        KeyValuePair<string, int>[] suppressed,
        Guid? contextSession,
        string boundary)
    {
        if (suppressed.Length == 0)
        {
            return;
        }

        try
        {
            AppendLine($"{BuildPrefix("INFO", "client-fault-suppressed-summary")} " +
                $"contextSession={contextSession?.ToString("D") ?? "none"} boundary={boundary} " +
                $"counts={JsonSerializer.Serialize(suppressed.ToDictionary(entry => entry.Key, entry => entry.Value))}");
        }
        catch
        {
        }
    }

    private static void AppendFaultLine(string line)
    {
        long revision = 0;
        try
        {
            (GameEvidence? Current, GameEvidence? Previous, string Sidecar, string SidecarLastExit)? delta;
            (GameEvidence? Current, GameEvidence? Previous, string Sidecar, string SidecarLastExit)? previous;
            var previousRevision = 0L;
            // The revision check and snapshot happen together under the lock, so two threads
            // cannot both emit context for one revision; the with { } copies let the JSON work
            // below run outside the lock while evidence keeps changing.
            lock (EvidenceSync)
            {
                revision = evidenceRevision;
                if (writtenEvidenceRevision != evidenceRevision)
                {
                    delta = (currentEvidence is null ? null : currentEvidence with { },
                        previousEvidence is null ? null : previousEvidence with { }, sidecarEvidence, sidecarLastExit);
                    previous = writtenEvidence;
                    previousRevision = writtenEvidenceRevision;
                    writtenEvidence = delta;
                    writtenEvidenceRevision = evidenceRevision;
                }
                else
                {
                    delta = null;
                    previous = null;
                }
            }

            if (delta is not null)
            {
                var baseline = previous;
                var next = delta.Value;
                // A full context is needed when nothing was emitted before or when the current
                // session or its launch number differs from the baseline, since a delta against
                // another launch would not describe this one.
                var fullEvidence = baseline is null
                    || baseline.Value.Current?.Session != next.Current?.Session
                    || baseline.Value.Current?.Launch != next.Current?.Launch;
                // These three keys appear in every context line; the game process state is sampled
                // now, outside the lock.
                var evidence = new Dictionary<string, object?>
                {
                    ["session"] = next.Current?.Session,
                    ["observedAtMs"] = Environment.TickCount64,
                    ["gameProcessAtFault"] = ObserveGameProcessAtFault(next.Current?.GamePid ?? 0)
                };
                if (fullEvidence)
                {
                    evidence["current"] = next.Current;
                    evidence["previous"] = next.Previous;
                    evidence["sidecar"] = next.Sidecar;
                    evidence["sidecarLastExit"] = next.SidecarLastExit;
                    evidence["clientVersion"] = typeof(ClientDebugLog).Assembly.GetName().Version?.ToString();
                    evidence["clientMvid"] = typeof(ClientDebugLog).Assembly.ManifestModule.ModuleVersionId;
                    evidence["processBits"] = Environment.Is64BitProcess ? 64 : 32;
                }
                else
                {
                    // Delta mode: only values that differ from the last emitted snapshot are
                    // added.
                    var current = baseline!.Value;
                    if (next.Current != current.Current)
                    {
                        var currentChanges = new Dictionary<string, JsonElement>();
                        // Both snapshots are serialized and compared property by property by raw
                        // JSON text, keeping only changed properties; a network change from
                        // not_started to connected yields current = {"Network":"connected"}.
                        var before = JsonSerializer.SerializeToElement(current.Current);
                        var after = JsonSerializer.SerializeToElement(next.Current);
                        foreach (var property in after.EnumerateObject())
                        {
                            if (!before.TryGetProperty(property.Name, out var old) ||
                                !StringComparer.Ordinal.Equals(property.Value.GetRawText(), old.GetRawText()))
                            {
                                currentChanges[property.Name] = property.Value;
                            }
                        }
                        evidence["current"] = currentChanges;
                    }
                    if (next.Previous != current.Previous)
                    {
                        evidence["previous"] = next.Previous;
                    }
                    if (next.Sidecar != current.Sidecar)
                    {
                        evidence["sidecar"] = next.Sidecar;
                    }
                    if (next.SidecarLastExit != current.SidecarLastExit)
                    {
                        evidence["sidecarLastExit"] = next.SidecarLastExit;
                    }
                }
                // base_revision names the revision the delta builds on and is 0 for full lines, so
                // a reader can rebuild state by applying deltas in order from the last full line.
                AppendLine($"{BuildPrefix("INFO", "client-game-fault-context")} " +
                    $"mode={(fullEvidence ? "full" : "delta")} revision={revision} base_revision={(fullEvidence ? 0 : previousRevision)} " +
                    $"evidence={JsonSerializer.Serialize(evidence)}");
            }
        }
        catch
        {
        }

        // The fault line is written even if the context step throws; evidence_revision ties it to
        // the evidence state it was written under.
        AppendLine($"{line} evidence_revision={revision}");
    }

    /// <summary>
    /// Pids 0 and 1 are reported as not_tracked without any query. GetProcessById throws
    /// ArgumentException when no such process is running, reported as not_found; any other failure
    /// records its exception type name. The exit code is read only once the process has exited.
    /// </summary>
    private static object ObserveGameProcessAtFault(int pid)
    {
        if (pid <= 1)
        {
            return new { Pid = pid, State = "not_tracked" };
        }

        try
        {
            using var process = Process.GetProcessById(pid);
            bool exited = process.HasExited;
            return new
            {
                Pid = pid,
                State = exited ? "exited" : "running",
                ExitCode = exited ? process.ExitCode : (int?)null
            };
        }
        catch (ArgumentException)
        {
            return new { Pid = pid, State = "not_found" };
        }
        catch (Exception exception)
        {
            return new { Pid = pid, State = "query_failed", Exception = exception.GetType().Name };
        }
    }

    /// <summary>
    /// All file writes are serialized by Sync, and each line is flushed at once so it reaches the
    /// file even if the process ends abruptly. Any exception closes the file and disables file
    /// logging; nothing in this class turns it back on.
    /// </summary>
    private static void AppendLine(string line)
    {
        lock (Sync)
        {
            if (fileLoggingDisabled)
            {
                return;
            }

            try
            {
                EnsureWriter();
                // Size is checked before writing, so the file can pass 10 MiB by one line.
                // Rotation closes the file, renames it to .old replacing any older backup, and
                // opens a fresh file at the same path EnsureWriter builds.
                if (stream!.Length >= 10 * 1024 * 1024)
                {
                    CloseWriter();
                    var path = Path.Combine(PlatformDiagnostics.DirectoryPath, LocalDiagnosticFiles.FileName("ValraLor.Client"));
                    File.Move(path, path + ".old", true);
                    EnsureWriter();
                }
                writer!.WriteLine(line);
                writer.Flush();
            }
            catch
            {
                fileLoggingDisabled = true;
                CloseWriter();
            }
        }
    }

    /// <summary>
    /// Set once any write fails; checked first in AppendLine so later calls do no I/O.
    /// </summary>
    private static bool fileLoggingDisabled;

    /// <summary>
    /// Opens lazily on the first write or after CloseWriter; Append mode creates the file when
    /// missing. FileShare ReadWrite and Delete let other processes read the log and rename or
    /// delete it while it is open. The encoder emits no byte-order mark, so appending never inserts
    /// one mid-file.
    /// </summary>
    private static void EnsureWriter()
    {
        if (writer is not null)
        {
            return;
        }

        var directory = PlatformDiagnostics.DirectoryPath;
        var path = Path.Combine(directory, LocalDiagnosticFiles.FileName("ValraLor.Client"));
        Directory.CreateDirectory(directory);
        stream = new FileStream(
            path,
            FileMode.Append,
            FileAccess.Write,
            FileShare.ReadWrite | FileShare.Delete);
        writer = new StreamWriter(stream, Utf8NoBom);
    }

    /// <summary>
    /// Disposing the writer also disposes its stream; the second dispose covers a writer dispose
    /// that threw. Both fields are nulled in every case so EnsureWriter reopens on the next write.
    /// </summary>
    private static void CloseWriter()
    {
        try
        {
            writer?.Dispose();
        }
        catch
        {
        }
        finally
        {
            try
            {
                stream?.Dispose();
            }
            catch
            {
            }

            writer = null;
            stream = null;
        }
    }
}
