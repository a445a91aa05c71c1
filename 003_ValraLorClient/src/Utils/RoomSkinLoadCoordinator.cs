/*
 * Runs one asynchronous skin load at a time. Starting a load cancels the previous one. A result is
 * applied only if its load is still the latest, was not canceled, and canApply allows it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ValraLor.Client.Utils;

internal sealed class RoomSkinLoadCoordinator<T>
{
    private CancellationTokenSource? current;

    internal bool IsBusy => current is not null;

    internal void Cancel()
    {
        var request = current;
        current = null;
        request?.Cancel();
    }

    internal async Task<bool> RunAsync(
        Func<CancellationToken, Task<T>> prepare,
        Func<bool> canApply,
        Action<T> apply)
    {
        Cancel();
        using var request = new CancellationTokenSource();
        try
        {
            current = request;
            var prepared = await prepare(request.Token);
            // A newer RunAsync or Cancel replaces current, so a slow earlier load returns false
            // instead of overwriting the newer result.
            if (!ReferenceEquals(current, request) || request.IsCancellationRequested || !canApply())
            {
                return false;
            }

            apply(prepared);
            return true;
        }
        catch (Exception) when (!ReferenceEquals(current, request) || request.IsCancellationRequested)
        {
            // The filter swallows failures of superseded or canceled loads, while failures of the
            // latest live load propagate.
            return false;
        }
        finally
        {
            if (ReferenceEquals(current, request))
            {
                current = null;
            }
        }
    }
}
