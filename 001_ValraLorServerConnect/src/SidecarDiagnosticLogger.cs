/*
 * Sends Microsoft.Extensions.Logging output to one append-only UTF-8 diagnostics file. Each logger
 * from the provider keeps its category and passes enabled, already formatted entries to the
 * provider's Write. Write holds a single lock, opens the file only when first needed, rotates it
 * by size, and writes one flattened key=value line per entry. Any exception while writing sets a
 * flag that silences the provider for the rest of its life.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;
using ValraLor.ServerCommon;

namespace ValraLor.ServerConnect;

internal sealed class SidecarDiagnosticLoggerProvider : ILoggerProvider
{
    private readonly object _sync = new();
    private readonly string _logPath = Path.Combine(
        LocalDiagnosticFiles.DirectoryPath,
        LocalDiagnosticFiles.FileName("ValraLor.ServerConnect"));
    private StreamWriter? _writer;
    private bool failed;

    public ILogger CreateLogger(string categoryName)
    {
        return new SidecarDiagnosticLogger(this, categoryName);
    }

    /// <summary>
    /// Warning and above always pass. Information passes only for the session-diagnostics category,
    /// categories ending in ".Startup", or the parent-process monitor's full type name. Debug and
    /// Trace never pass.
    /// </summary>
    private static bool Enabled(LogLevel level, string category)
    {
        return level >= LogLevel.Warning ||
            (level >= LogLevel.Information &&
                (category == "ValraLor.SessionDiagnostics" ||
                    category.EndsWith(".Startup", StringComparison.Ordinal) ||
                    category == typeof(ParentProcessMonitorService).FullName));
    }

    /// <summary>
    /// Keeps every field on one line so each entry stays a single line. Null, empty or whitespace
    /// becomes "none", and longer text is cut after trimming, so a 3000-character message keeps its
    /// first 2048.
    /// </summary>
    private static string OneLine(string? value, int maximumLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "none";
        }

        var normalized = value
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Trim();
        return normalized.Length <= maximumLength
            ? normalized
            : normalized[..maximumLength];
    }

    public void Dispose()
    {
        lock (_sync)
        {
            CloseWriter();
        }
    }

    private void Write(
        LogLevel level,
        string category,
        EventId eventId,
        string message,
        Exception? exception)
    {
        // This check without the lock skips the lock once disabled. It is repeated inside the lock
        // because another thread may set failed in between.
        if (failed || !Enabled(level, category))
        {
            return;
        }

        try
        {
            lock (_sync)
            {
                if (failed)
                {
                    return;
                }

                EnsureWriter();
                var writer = _writer!;
                // Length covers the whole appended file, so at 10485760 bytes the file is closed
                // and moved over any earlier ".old" copy before a fresh one opens. Only one older
                // file is kept.
                if (writer.BaseStream.Length >= 10485760L)
                {
                    CloseWriter();
                    File.Move(_logPath, _logPath + ".old", true);
                    EnsureWriter();
                    writer = _writer!;
                }

                writer.WriteLine(
                    $"{DateTimeOffset.UtcNow:O} level={level.ToString().ToUpperInvariant()} " +
                    $"sidecarPid={Environment.ProcessId} thread={Environment.CurrentManagedThreadId} " +
                    $"ownerUid={ConnectNodeIdentity.OwnerUid} nodeId={OneLine(ConnectNodeIdentity.NodeId, 192)} " +
                    $"category={OneLine(category, 192)} eventId={eventId.Id} " +
                    $"message={OneLine(message, 2048)} " +
                    $"exception={OneLine(exception?.ToString(), 4096)}");
                // Flushing after each entry puts the line on disk even if the process ends
                // abruptly.
                writer.Flush();
            }
        }
        catch
        {
            // Failures in rotation, directory creation or writing all land here and disable the
            // provider for good.
            lock (_sync)
            {
                failed = true;
                Trace.WriteLine($"Sidecar diagnostics stopped; inspect {_logPath}");
                CloseWriter();
            }
        }
    }

    private void EnsureWriter()
    {
        if (_writer is not null)
        {
            return;
        }

        // The sharing mode lets other processes read, rename or delete the file while it is open.
        Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
        var stream = new FileStream(
            _logPath,
            FileMode.Append,
            FileAccess.Write,
            FileShare.ReadWrite | FileShare.Delete);
        _writer = new StreamWriter(stream, new UTF8Encoding(false));
    }

    private void CloseWriter()
    {
        try
        {
            // Dispose errors are ignored and _writer is always cleared, so EnsureWriter opens a
            // new stream next time.
            _writer?.Dispose();
        }
        catch
        {
        }
        finally
        {
            _writer = null;
        }
    }

    private sealed class SidecarDiagnosticLogger : ILogger
    {
        private readonly SidecarDiagnosticLoggerProvider provider;
        private readonly string category;

        public SidecarDiagnosticLogger(
            SidecarDiagnosticLoggerProvider provider,
            string category)
        {
            this.provider = provider;
            this.category = category;
        }

        /// <summary>
        /// Scopes are not supported, so scope state never appears in the file.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => Enabled(logLevel, category);

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            // The formatter runs only after the level check, so disabled entries are never
            // formatted.
            provider.Write(
                logLevel,
                category,
                eventId,
                formatter(state, exception),
                exception);
        }
    }
}
