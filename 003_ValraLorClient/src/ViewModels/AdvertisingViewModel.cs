using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;

namespace ValraLor.Client.ViewModels;

/// <summary>
/// Advertising dialog, opened without parameters from the main menu; it only shows and closes.
/// </summary>
internal class AdvertisingViewModel : BindableBase, IDialogAware
{
    public DelegateCommand Close => new(() =>
    {
        RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
    });

    public string Title => "Advertising";

    public event Action<IDialogResult>? RequestClose;

    public bool CanCloseDialog()
    {
        return true;
    }

    public void OnDialogClosed()
    {
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
    }
}
