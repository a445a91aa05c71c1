using Prism.Services.Dialogs;
using System;
using System.ComponentModel;
using System.Windows;
using ValraLor.Client.ViewModels;

namespace ValraLor.Client.Views;

/// <summary>
/// 开局倒计时固定弹窗窗口。它补齐 IDialogWindow 接口，让 WPF 宿主窗口真正按窗口模式显示。
/// </summary>
public sealed class GameStartCountdownWindow : Window, IDialogWindow
{
    /// <summary>
    /// Prism 弹窗结果对象，保存关闭时回传的结果。
    /// </summary>
    public IDialogResult Result { get; set; }

    /// <summary>
    /// 以应用程序拥有者窗口展开模态弹窗，避免开局倒计时脱离宿主窗口单独漂浮。
    /// </summary>
    bool? IDialogWindow.ShowDialog()
    {
        // The owner is attached before showing, so the window opens already tied to its host.
        AttachOwner();
        return base.ShowDialog();
    }
    /// <summary>
    /// 以应用程序拥有者窗口打开非模态弹窗，避免开局倒计时脱离宿主窗口单独漂浮。
    /// </summary>
    void IDialogWindow.Show()
    {
        AttachOwner();
        base.Show();
    }
    private void AttachOwner()
    {
        // An owner assigned earlier is kept, so the lookup below runs only while Owner is still
        // unset.
        if (Owner != null)
        {
            return;
        }
        Window owner = null;
        // Bounds matching is tried only when the view model is this dialog's and reports host
        // bounds; otherwise the active window is used.
        if (DataContext is GameStartCountdownDialogViewModel viewModel && viewModel.TryGetHostBounds(out var left, out var top, out var width, out var height))
        {
            owner = GameStartCountdownDialog.FindWindowByBounds(this, left, top, width, height);
        }
        // Runs when bounds matching was skipped or found no window.
        owner ??= GameStartCountdownDialog.FindActiveWindow(this);
        // When no window is found, Owner stays null and the dialog opens unparented.
        if (owner != null)
        {
            Owner = owner;
        }
    }
    /// <summary>显式注入窗口内容，满足 Prism 对 IDialogWindow.Content 的要求。</summary>
    object IDialogWindow.Content
    {
        get { return Content; }
        set { Content = value; }
    }
    /// <summary>显式关闭窗口，满足 Prism 对 IDialogWindow.Close 的调用。</summary>
    void IDialogWindow.Close()
    {
        Close();
    }
    /// <summary>显式暴露 WPF 原生 Owner 属性，供 Prism 建立父子弹窗关系。</summary>
    Window IDialogWindow.Owner
    {
        get { return Owner; }
        set { Owner = value; }
    }

    /// <summary>显式暴露 WPF 原生 DataContext 属性，让 MVVM 标准模式能注入开局倒计时视图模型。</summary>
    object IDialogWindow.DataContext
    {
        get { return DataContext; }
        set { DataContext = value; }
    }

    /// <summary>显式暴露 WPF 加载事件，保持 Prism 弹窗生命周期兼容。</summary>
    event RoutedEventHandler IDialogWindow.Loaded
    {
        add { Loaded += value; }
        remove { Loaded -= value; }
    }

    /// <summary>显式暴露 WPF 关闭事件，保持 Prism 弹窗生命周期兼容。</summary>
    event EventHandler IDialogWindow.Closed
    {
        add { Closed += value; }
        remove { Closed -= value; }
    }

    /// <summary>显式暴露 WPF 关闭前事件，保持 Prism 弹窗生命周期兼容。</summary>
    event CancelEventHandler IDialogWindow.Closing
    {
        add { Closing += value; }
        remove { Closing -= value; }
    }

    /// <summary>显式暴露 WPF 样式属性，供 Prism 设置弹窗外观。</summary>
    Style IDialogWindow.Style
    {
        get { return Style; }
        set { Style = value; }
    }
}
