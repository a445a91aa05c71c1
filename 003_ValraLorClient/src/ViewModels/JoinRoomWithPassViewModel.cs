/*
 * Asks for a room password in a Prism dialog: Cancel closes with ButtonResult.Cancel, while Yes
 * either closes with ButtonResult.Retry carrying Text under the "pass" key or, when Text is too
 * long, shows an error notification and leaves the dialog open.
 */
using System;
using Notification.Wpf;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace ValraLor.Client.ViewModels;

internal class JoinRoomWithPassViewModel : BindableBase, IDialogAware
{
    private readonly INotificationManager notification;
    private string text;

    public JoinRoomWithPassViewModel(INotificationManager notification)
    {
        this.notification = notification;
        text = "";
    }

    public string Text
    {
        get => text;
        set => SetProperty(ref text, value);
    }

    public string Title => "joinroomwithpass";

    public event Action<IDialogResult> RequestClose;

    public DelegateCommand Cancel => new DelegateCommand(() =>
    {
        RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
    });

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

    public DelegateCommand Yes => new DelegateCommand(() =>
    {
        // The limit is by string length: 12 characters close the dialog, while 13 or more show the
        // notification and nothing closes.
        if (Text.Length > 12)
        {
            notification.Show("密码最多6个字符", NotificationType.Error);
        }
        else
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Retry, new DialogParameters
            {
                { "pass", Text }
            }));
        }
    });
}
