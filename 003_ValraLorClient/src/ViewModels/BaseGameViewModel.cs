/*
 * Gives page view models a shared overlay, made up of a state plus title and description, along
 * with two wrappers for async work. RunWithLoadingAsync shows the Loading overlay, clears it when
 * the work finishes, or switches to Error. ExecuteSafeAsync clears the overlay first and shows
 * Error only on failure. Both wrappers turn only exceptions accepted by IsRecoverableLoadException
 * into the Error overlay; other exceptions propagate to the caller.
 */
using ValraLor.Client.Utils;
using Prism.Mvvm;

namespace ValraLor.Client.ViewModels;

public abstract class BaseGameViewModel : BindableBase
{
    private ValraLor.Client.Utils.PageOverlayState overlayState;
    private bool isFlashing;
    private string overlayTitle = "载入中...";
    private string overlayDescription = "请稍候，正在准备页面内容...";
    private string retryButtonText = "点击重试";

    private const string DefaultLoadingTitle = "载入中...";
    private const string DefaultLoadingDescription = "请稍候，正在准备页面内容...";
    private const string DefaultErrorTitle = "数据加载失败";
    private const string DefaultErrorDescription = "请点击重试";

    /// <summary>
    /// 统一给页面使用的全局蒙层状态。
    /// </summary>
    public ValraLor.Client.Utils.PageOverlayState OverlayState
    {
        // Raises the two derived flags so bindings on IsLoadFailed and IsLoading follow each state
        // change.
        get => overlayState;
        set
        {
            if (SetProperty(ref overlayState, value))
            {
                RaisePropertyChanged(nameof(IsLoadFailed));
                RaisePropertyChanged(nameof(IsLoading));
            }
        }
    }

    public bool IsLoadFailed => OverlayState == ValraLor.Client.Utils.PageOverlayState.Error;
    public bool IsLoading => OverlayState == ValraLor.Client.Utils.PageOverlayState.Loading;

    /// <summary>
    /// 页面底部的榜单闪烁状态。
    /// </summary>
    public bool IsFlashing
    {
        get => isFlashing;
        set => SetProperty(ref isFlashing, value);
    }

    public string OverlayTitle
    {
        get => overlayTitle;
        set => SetProperty(ref overlayTitle, value);
    }

    public string OverlayDescription
    {
        get => overlayDescription;
        set => SetProperty(ref overlayDescription, value);
    }

    public string RetryButtonText
    {
        get => retryButtonText;
        set => SetProperty(ref retryButtonText, value);
    }

    /// <summary>
    /// 带全局蒙层的页面执行器。
    /// </summary>
    protected async Task RunWithLoadingAsync(
        Func<Task> action,
        string? loadingTitle = null,
        string? loadingDescription = null,
        string? errorTitle = null,
        string? errorDescription = null)
    {
        // Throws before any overlay text or state is touched.
        ArgumentNullException.ThrowIfNull(action);

        // Blank or null arguments fall back to the default loading texts.
        OverlayTitle = string.IsNullOrWhiteSpace(loadingTitle) ? DefaultLoadingTitle : loadingTitle;
        OverlayDescription = string.IsNullOrWhiteSpace(loadingDescription) ? DefaultLoadingDescription : loadingDescription;
        OverlayState = ValraLor.Client.Utils.PageOverlayState.Loading;

        try
        {
            await action();

            // Reached only when the action completes; a non-recoverable exception propagates and
            // leaves the state at Loading.
            OverlayState = ValraLor.Client.Utils.PageOverlayState.None;
        }
        catch (Exception ex) when (IsRecoverableLoadException(ex))
        {
            // Overwrites the loading texts with the error texts, falling back to defaults when
            // blank.
            OverlayTitle = string.IsNullOrWhiteSpace(errorTitle) ? DefaultErrorTitle : errorTitle;
            OverlayDescription = string.IsNullOrWhiteSpace(errorDescription) ? DefaultErrorDescription : errorDescription;
            OverlayState = ValraLor.Client.Utils.PageOverlayState.Error;
        }
    }

    /// <summary>
    /// 页面内部交互执行器。
    /// 断网、接口异常、超时等恢复性错误会转成全局失败蒙层；
    /// 编程错误继续交给全局异常处理框架。
    /// </summary>
    protected async Task ExecuteSafeAsync(
        Func<Task> action,
        string? errorTitle = null,
        string? errorDescription = null)
    {
        try
        {
            // Clears any previous Error overlay without showing Loading, for interactions inside
            // an already loaded page.
            OverlayState = ValraLor.Client.Utils.PageOverlayState.None;
            await action();
        }
        catch (Exception ex) when (IsRecoverableLoadException(ex))
        {
            OverlayTitle = string.IsNullOrWhiteSpace(errorTitle) ? DefaultErrorTitle : errorTitle;
            OverlayDescription = string.IsNullOrWhiteSpace(errorDescription) ? DefaultErrorDescription : errorDescription;
            OverlayState = ValraLor.Client.Utils.PageOverlayState.Error;
        }
    }

    /// <summary>
    /// 只把网络和接口层的可恢复异常转成失败蒙层，
    /// 避免数据或 UI 逻辑错误被误报成加载失败。
    /// </summary>
    private static bool IsRecoverableLoadException(Exception ex)
    {
        // An ApplicationException counts only when its message starts with "SignalR_Error",
        // compared ordinally and case-sensitively.
        return ex is TimeoutException
               || ex is InvalidOperationException
               || ex is TaskCanceledException
               || ex is OperationCanceledException
               || (ex is ApplicationException && ex.Message.StartsWith("SignalR_Error", StringComparison.Ordinal));
    }
}
