/*
 * ILogger extensions log at Warning, Error or Critical and swallow any exception thrown while
 * logging. The overloads that take an exception never hand the exception object or its message to
 * the logger. Instead they append four structured values: a level-based code, the chain of
 * exception type names, the HResult in hex, and a list of method signatures from the stack trace.
 * Every text part is capped by the length constants.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace Microsoft.Extensions.Logging;

public static class SelvarioSafeLoggingExtensions
{
    /// <summary>
    /// Caps that keep each appended value bounded: inner exceptions walked, stack frames read, and
    /// characters per field.
    /// </summary>
    private const int MaxExceptionDepth = 8;
    private const int MaxStackFrames = 12;
    private const int MaxTypeChainLength = 384;
    private const int MaxMethodSignatureLength = 256;
    private const int MaxMethodStackLength = 1024;

    public static void LogSafeWarning(this ILogger logger, string message, params object[] args)
        => LogWithoutException(logger, LogLevel.Warning, message, args);

    public static void LogSafeWarning(this ILogger logger, Exception exception, string message, params object[] args)
        => LogSanitized(logger, LogLevel.Warning, exception, message, args);

    public static void LogSafeError(this ILogger logger, string message, params object[] args)
        => LogWithoutException(logger, LogLevel.Error, message, args);

    public static void LogSafeError(this ILogger logger, Exception exception, string message, params object[] args)
        => LogSanitized(logger, LogLevel.Error, exception, message, args);

    public static void LogSafeCritical(this ILogger logger, string message, params object[] args)
        => LogWithoutException(logger, LogLevel.Critical, message, args);

    public static void LogSafeCritical(this ILogger logger, Exception exception, string message, params object[] args)
        => LogSanitized(logger, LogLevel.Critical, exception, message, args);

    private static void LogSanitized(ILogger logger, LogLevel level, Exception? exception, string message, object[] args)
    {
        if (logger is null) return;
        try
        {
            if (!logger.IsEnabled(level)) return;
            // Caller args are copied first and the four extra values fill the last slots. Their
            // order must match the four placeholders appended to the template, because the logger
            // binds values by position.
            var values = new object[args.Length + 4];
            Array.Copy(args, values, args.Length);
            // Any level other than Warning or Error maps to the critical code. The public
            // overloads only pass Warning, Error or Critical.
            values[values.Length - 4] = level switch
            {
                LogLevel.Warning => "warning_operation_failed",
                LogLevel.Error => "error_operation_failed",
                _ => "critical_operation_failed"
            };
            values[values.Length - 3] = BuildExceptionTypeChain(exception);
            // HResult is formatted as eight uppercase hex digits; a negative HResult prints as its
            // two's-complement bit pattern.
            values[values.Length - 2] = exception is null ? "none" : $"0x{exception.HResult:X8}";
            values[values.Length - 1] = BuildMethodStack(exception);
            logger.Log(level, message + " code={ErrorCode} exception_chain={ExceptionChain} hresult={HResult} method_stack={MethodStack}", values);
        }
        catch (Exception)
        {
        }
    }

    private static void LogWithoutException(ILogger logger, LogLevel level, string message, object[] args)
    {
        if (logger is null) return;
        try
        {
            if (logger.IsEnabled(level))
                logger.Log(level, message, args);
        }
        catch (Exception)
        {
        }
    }

    private static string BuildExceptionTypeChain(Exception? exception)
    {
        if (exception is null) return "none";
        try
        {
            var builder = new StringBuilder();
            var current = exception;
            // Walks InnerException for at most 8 levels, stopping early once 384 chars are used.
            // For example, an InvalidOperationException wrapping an IOException gives
            // "System.InvalidOperationException>System.IO.IOException".
            for (var depth = 0; current is not null && depth < MaxExceptionDepth && builder.Length < MaxTypeChainLength; current = current.InnerException, depth++)
            {
                if (depth > 0)
                    AppendBounded(builder, ">", MaxTypeChainLength);
                AppendBounded(builder, current.GetType().FullName ?? current.GetType().Name, MaxTypeChainLength);
            }
            // A non-null current means levels were left unvisited, so ">..." marks the cut if any
            // room remains.
            if (current is not null)
                AppendBounded(builder, ">...", MaxTypeChainLength);
            return builder.Length == 0 ? "unavailable" : builder.ToString();
        }
        catch (Exception)
        {
            return "unavailable";
        }
    }

    private static string BuildMethodStack(Exception? exception)
    {
        if (exception is null) return "none";
        try
        {
            // Passing false skips file and line info, so only method identities are used. With no
            // frames, the method falls back to the exception's TargetSite.
            var frames = new StackTrace(exception, false).GetFrames();
            if (frames is null || frames.Length == 0)
                return FormatMethodSignature(exception.TargetSite) ?? "unavailable";

            var builder = new StringBuilder();
            var frameCount = Math.Min(frames.Length, MaxStackFrames);
            // Frames are read in StackTrace order and joined with "<-". Frames whose method cannot
            // be formatted are skipped without adding a separator.
            for (var index = 0; index < frameCount && builder.Length < MaxMethodStackLength; index++)
            {
                var signature = FormatMethodSignature(frames[index].GetMethod());
                if (string.IsNullOrWhiteSpace(signature)) continue;
                if (builder.Length > 0)
                    AppendBounded(builder, "<-", MaxMethodStackLength);
                AppendBounded(builder, signature, MaxMethodStackLength);
            }
            // "<-..." is added whenever more than 12 frames exist, even if the 1024-char cap
            // already dropped some of the first 12.
            if (frames.Length > frameCount)
                AppendBounded(builder, "<-...", MaxMethodStackLength);
            return builder.Length == 0 ? "unavailable" : builder.ToString();
        }
        catch (Exception)
        {
            return "unavailable";
        }
    }

    private static string? FormatMethodSignature(MethodBase? method)
    {
        if (method is null) return null;
        try
        {
            var builder = new StringBuilder();
            var declaringType = method.DeclaringType;
            AppendBounded(builder, declaringType?.FullName ?? declaringType?.Name ?? "unknown_type", MaxMethodSignatureLength);
            AppendBounded(builder, ".", MaxMethodSignatureLength);
            AppendBounded(builder, method.Name, MaxMethodSignatureLength);
            AppendBounded(builder, "(", MaxMethodSignatureLength);
            var parameters = method.GetParameters();
            // Lists at most 8 parameter types by short name, then ",...". For example,
            // "MyNs.Repo.Save(String,Int32)".
            var parameterCount = Math.Min(parameters.Length, 8);
            for (var index = 0; index < parameterCount; index++)
            {
                if (index > 0)
                    AppendBounded(builder, ",", MaxMethodSignatureLength);
                AppendBounded(builder, parameters[index].ParameterType.Name, MaxMethodSignatureLength);
            }
            if (parameters.Length > parameterCount)
                AppendBounded(builder, ",...", MaxMethodSignatureLength);
            AppendBounded(builder, ")", MaxMethodSignatureLength);
            return builder.ToString();
        }
        catch (Exception)
        {
            // If reflection throws part way through, the bare method name, truncated to 256 chars,
            // is used instead of a partial signature.
            try
            {
                var name = method.Name;
                return name.Length <= MaxMethodSignatureLength ? name : name.Substring(0, MaxMethodSignatureLength);
            }
            catch (Exception)
            {
                return "unavailable";
            }
        }
    }

    private static void AppendBounded(StringBuilder builder, string value, int maximumLength)
    {
        // Appends only what fits under maximumLength and drops the rest. Once the builder is full,
        // later separators and "..." markers vanish silently.
        var remaining = maximumLength - builder.Length;
        if (remaining <= 0 || value.Length == 0) return;
        builder.Append(value, 0, Math.Min(value.Length, remaining));
    }
}
