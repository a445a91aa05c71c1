/*
 * Defers showing a Prism dialog window until its Room content finishes async preparation, then
 * shows it or closes it. Show sets the owner, listens for view-model close requests and room-entry
 * cancellation, and starts ShowPreparedAsync without awaiting it. The closed flag, set in
 * OnClosed, is checked after every await so late work stops once the window is gone. Whether the
 * window was shown goes to PresentationFinished and to the view model's
 * RoomPresentationCompletion.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Prism.Services.Dialogs;
using ValraLor.Client.Diagnostics;
using ValraLor.Client.ViewModels;

namespace ValraLor.Client.Views;

public class RoomDialogWindow : Window, IDialogWindow
{
    /// <summary>
    /// Continuations run asynchronously, so awaiters never run inline inside TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource<bool> presentation = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Non-null only while preparation is awaited, so OnClosed can cancel it.
    /// </summary>
    private CancellationTokenSource? preparation;
    private bool closed;
    private bool started;
    private IDialogAware? pendingViewModel;
    private CancellationTokenRegistration entryCancellation;

    public IDialogResult? Result { get; set; }

    public Task<bool> PresentationFinished => this.presentation.Task;

    void IDialogWindow.Show()
    {
        // Repeated Show calls are ignored, and a window closed before Show stays hidden.
        if (this.started || this.closed)
        {
            return;
        }

        this.started = true;
        if (this.Content is Room)
        {
            var owner = Application.Current?.MainWindow;
            // WPF rejects a window as its own owner, and an unloaded main window is skipped.
            if (owner is { IsLoaded: true } && !ReferenceEquals(owner, this))
            {
                this.Owner = owner;
            }
        }

        this.pendingViewModel = this.DataContext as IDialogAware;
        if (this.pendingViewModel != null)
        {
            // Until shown, a view-model close request stores the result and closes the window.
            this.pendingViewModel.RequestClose += this.CloseBeforeShow;
        }

        if (this.DataContext is RoomViewModel viewModel)
        {
            // The token may fire on any thread, so the callback is marshalled to the dispatcher.
            this.entryCancellation = viewModel.RoomEntryCancellation.Register(() =>
            {
                if (this.Dispatcher.CheckAccess())
                {
                    this.CancelPendingRoom();
                }
                else
                {
                    _ = this.Dispatcher.BeginInvoke(this.CancelPendingRoom);
                }
            });
        }

        // Registering on an already-cancelled token runs the callback at once, which can close the
        // window before this point.
        if (this.closed)
        {
            this.entryCancellation.Dispose();
            return;
        }

        _ = this.ShowPreparedAsync();
    }

    protected virtual Task<bool> PrepareRoomAsync(CancellationToken cancellation)
    {
        return this.Content is not Room room
            ? Task.FromResult(true)
            : room.PrepareBeforeShowAsync(this, cancellation);
    }

    private async Task ShowPreparedAsync()
    {
        // Caps preparation at six minutes; a timeout lands in the general catch, and the window is
        // shown with default presentation.
        using var request = new CancellationTokenSource(TimeSpan.FromMinutes(6));
        this.preparation = request;
        var previousCursor = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.AppStarting;
        // Stays true on failure, so a failed preparation still shows the window.
        var show = true;
        try
        {
            show = await this.PrepareRoomAsync(request.Token).WaitAsync(request.Token);
        }
        catch (OperationCanceledException) when (this.closed)
        {
            return;
        }
        catch (Exception exception)
        {
            if (!this.closed)
            {
                if (this.Content is Room fallbackRoom)
                {
                    fallbackRoom.UseInitialDefaultPresentation();
                }
                ClientDebugLog.WriteError("room-initial-presentation-failed", exception);
            }
        }
        finally
        {
            this.preparation = null;
            // The cursor is restored only if nothing else replaced it meanwhile.
            if (Equals(Mouse.OverrideCursor, Cursors.AppStarting))
            {
                Mouse.OverrideCursor = previousCursor;
            }
        }

        if (this.closed)
        {
            return;
        }

        if (!show
            || this.Dispatcher.HasShutdownStarted
            || this.Content is Room room && !room.CanShowInitialRoom)
        {
            this.CancelPendingRoom();
            return;
        }

        try
        {
            // From here, close requests and entry cancellation no longer route through this
            // window's handlers.
            this.DetachPendingViewModel();
            this.entryCancellation.Dispose();
            if (this.Content is Room roomToShow && !roomToShow.ShouldActivateInitialRoom)
            {
                // A room that shouldn't activate is shown minimized without taking focus.
                this.ShowActivated = false;
                this.WindowState = WindowState.Minimized;
            }

            base.Show();
            this.CompletePresentation(true);
        }
        catch (Exception exception)
        {
            this.CompletePresentation(false);
            ClientDebugLog.WriteError("room-window-show-failed", exception);
            this.CancelPendingRoom();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        this.closed = true;
        this.entryCancellation.Dispose();
        this.DetachPendingViewModel();
        // Makes the awaited preparation throw, ending ShowPreparedAsync through the closed-only
        // catch.
        this.preparation?.Cancel();
        if (this.Content is Room room)
        {
            room.CancelInitialPresentation();
        }

        this.CompletePresentation(false);
        base.OnClosed(e);
    }

    private void CompletePresentation(bool shown)
    {
        // Only the first outcome counts; later calls are no-ops.
        this.presentation.TrySetResult(shown);
        if (this.DataContext is RoomViewModel viewModel)
        {
            viewModel.RoomPresentationCompletion?.TrySetResult(shown);
        }
    }

    private void CancelPendingRoom()
    {
        this.CompletePresentation(false);
        if (this.DataContext is RoomViewModel viewModel)
        {
            // Passes the room's failure, or null when the content is not a Room.
            viewModel.CancelInitialRoomEntry((this.Content as Room)?.InitialEntryFailure);
        }

        if (!this.closed)
        {
            this.Close();
        }
    }

    private void CloseBeforeShow(IDialogResult result)
    {
        this.Result = result;
        this.Close();
    }

    private void DetachPendingViewModel()
    {
        if (this.pendingViewModel != null)
        {
            this.pendingViewModel.RequestClose -= this.CloseBeforeShow;
        }

        this.pendingViewModel = null;
    }
}
