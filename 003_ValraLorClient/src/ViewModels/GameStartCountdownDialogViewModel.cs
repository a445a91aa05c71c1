/*
 * Shows a start countdown as a Prism dialog and closes itself once either a caller-supplied close
 * signal completes or the 3000 ms countdown ends, each followed by a 350 ms fade. OnDialogOpened
 * reads the parameters and starts RunLifecycleAsync without awaiting it. The optional reporter
 * receives true when the countdown ended first, and false on an early signal or on close. Optional
 * host bounds are stored for TryGetHostBounds, which succeeds only when all four were given.
 * OnDialogClosed cancels the lifecycle and clears this state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace ValraLor.Client.ViewModels;

internal class GameStartCountdownDialogViewModel : BindableBase, IDialogAware
{
    /// <summary>
    /// Minimum time the countdown stays up before it may close on its own; it is also the length of
    /// the fallback close signal when none is passed.
    /// </summary>
    private const int CountdownMilliseconds = 3000;
    private const int FadeOutMilliseconds = 350;

    /// <summary>
    /// Replaced on every open and cancelled on close, so a lifecycle from an earlier opening stops
    /// at its pending delay instead of closing a later one.
    /// </summary>
    private CancellationTokenSource? lifecycleCancellation;
    private double? hostLeft;
    private double? hostTop;
    private double? hostWidth;
    private double? hostHeight;
    private Action<bool>? countdownMinimumElapsedReporter;
    private bool isClosing;

    public string Title => "GameStartCountdownDialog";

    public event Action<IDialogResult>? RequestClose;

    public bool IsClosing
    {
        get => isClosing;
        private set => SetProperty(ref isClosing, value);
    }

    private string preparationStatus = "启动中";

    public string PreparationStatus
    {
        get => preparationStatus;
        private set => SetProperty(ref preparationStatus, value);
    }

    public bool CanCloseDialog()
    {
        return true;
    }

    public void OnDialogClosed()
    {
        // Reports false, so a caller waiting on the reporter learns of a close; RunLifecycleAsync
        // may already have called it, so the reporter can see more than one call.
        countdownMinimumElapsedReporter?.Invoke(false);
        lifecycleCancellation?.Cancel();
        lifecycleCancellation?.Dispose();
        lifecycleCancellation = null;
        countdownMinimumElapsedReporter = null;
        hostLeft = null;
        hostTop = null;
        hostWidth = null;
        hostHeight = null;
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        lifecycleCancellation?.Cancel();
        lifecycleCancellation?.Dispose();
        lifecycleCancellation = new CancellationTokenSource();
        IsClosing = false;
        PreparationStatus = "启动中";

        countdownMinimumElapsedReporter = parameters.ContainsKey("CountdownMinimumElapsedReporter")
            ? parameters.GetValue<Action<bool>>("CountdownMinimumElapsedReporter")
            : null;

        hostLeft = parameters.ContainsKey("HostLeft") ? parameters.GetValue<double>("HostLeft") : null;
        hostTop = parameters.ContainsKey("HostTop") ? parameters.GetValue<double>("HostTop") : null;
        hostWidth = parameters.ContainsKey("HostWidth") ? parameters.GetValue<double>("HostWidth") : null;
        hostHeight = parameters.ContainsKey("HostHeight") ? parameters.GetValue<double>("HostHeight") : null;
        // Without a CloseSignal the fallback is a 3000 ms delay that ignores the token and races
        // the equally long countdown, so either branch below may run.
        var closeSignal = parameters.ContainsKey("CloseSignal")
            ? parameters.GetValue<Task>("CloseSignal")
            : Task.Delay(CountdownMilliseconds);
        _ = RunLifecycleAsync(closeSignal, lifecycleCancellation.Token);
    }

    private async Task RunLifecycleAsync(Task closeSignal, CancellationToken cancellationToken)
    {
        try
        {
            var countdownDelay = Task.Delay(CountdownMilliseconds, cancellationToken);
            // If closeSignal completes first, the minimum is reported as not reached (false),
            // otherwise as reached (true); either way IsClosing starts the fade and RequestClose
            // follows 350 ms later.
            if (await Task.WhenAny(closeSignal, countdownDelay) == closeSignal)
            {
                // Rethrows if the signal faulted or was cancelled; a cancelled signal lands in the
                // catch below, and this method then never requests the close.
                await closeSignal;
                countdownMinimumElapsedReporter?.Invoke(false);
                IsClosing = true;
                await Task.Delay(FadeOutMilliseconds, cancellationToken);
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
                return;
            }

            await countdownDelay;
            countdownMinimumElapsedReporter?.Invoke(true);
            IsClosing = true;
            await Task.Delay(FadeOutMilliseconds, cancellationToken);
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
        }
        catch (OperationCanceledException)
        {
        }
    }

    public bool TryGetHostBounds(out double left, out double top, out double width, out double height)
    {
        if (hostLeft.HasValue && hostTop.HasValue && hostWidth.HasValue && hostHeight.HasValue)
        {
            left = hostLeft.Value;
            top = hostTop.Value;
            width = hostWidth.Value;
            height = hostHeight.Value;
            return true;
        }

        left = 0;
        top = 0;
        width = 0;
        height = 0;
        return false;
    }
}
