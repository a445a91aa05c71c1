/*
 * Runs the create-room dialog. The opener's "data" string becomes both the initial room name and
 * MapName. Confirm rejects an empty or all-digit name with a notification in the "createarea"
 * area, otherwise it closes with Yes and returns the name and password. Cancel closes with No.
 * Opening and closing also show and hide the main window's DialogMaskLayer grid.
 */
using System.Text.RegularExpressions;
using Notification.Wpf;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace ValraLor.Client.ViewModels;

internal class CreateRoomViewModel : BindableBase, IDialogAware
{
    private INotificationManager notificationManager;
    private string roomName;
    private string roomPass;
    private string mapName;

    public CreateRoomViewModel(INotificationManager notification)
    {
        notificationManager = notification;
        roomName = string.Empty;
        roomPass = "";
        mapName = string.Empty;
    }

    public string RoomName
    {
        get => roomName;
        set => SetProperty(ref roomName, value);
    }

    public string RoomPass
    {
        get => roomPass;
        set => SetProperty(ref roomPass, value);
    }

    public string MapName
    {
        get => mapName;
        set => SetProperty(ref mapName, value);
    }


    /// <summary>
    /// Each read of Cancel or Confirm builds a new command instance.
    /// </summary>
    public DelegateCommand Cancel => new DelegateCommand(() =>
    {
        RequestClose?.Invoke(new DialogResult(ButtonResult.No));
    });

    public DelegateCommand Confirm => new DelegateCommand(() =>
    {
        // Only an empty name fails here; a name made of spaces passes.
        if (RoomName.Length < 1)
        {
            notificationManager.Show("房间名不能为空", NotificationType.Error, areaName: "createarea");
            return;
        }

        // The pattern matches names made wholly of digits: "123" is rejected and "room1" passes.
        if (Regex.IsMatch(RoomName, @"^\d+$"))
        {
            notificationManager.Show("房间名不能是纯数字", NotificationType.Error, areaName: "createarea");
            return;
        }

        // Only the name and the password are returned; MapName is not included.
        RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, new DialogParameters()
        {
            { "name", RoomName },
            { "pass", RoomPass }
        }));
    });
    public string Title => "createroom";

    public event Action<IDialogResult> RequestClose;

    /// <summary>
    /// The dialog can always be closed.
    /// </summary>
    public bool CanCloseDialog()
    {
        return true;
    }

    public void OnDialogClosed()
    {
        // Hides the mask when the dialog closes, but only if the main window and the named grid
        // are both found.
        if (System.Windows.Application.Current.MainWindow is ValraLor.Client.Views.MainWindow mainWindow)
        {
            if (mainWindow.FindName("DialogMaskLayer") is System.Windows.Controls.Grid maskLayer)
            {
                maskLayer.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        // Shows the mask behind the dialog; if either lookup fails, the step is skipped.
        if (System.Windows.Application.Current.MainWindow is ValraLor.Client.Views.MainWindow mainWindow)
        {
            if (mainWindow.FindName("DialogMaskLayer") is System.Windows.Controls.Grid maskLayer)
            {
                maskLayer.Visibility = System.Windows.Visibility.Visible;
            }
        }

        // The same value seeds both the editable room name and MapName.
        string mapName = parameters.GetValue<string>("data");
        RoomName = mapName;
        MapName = mapName;
    }
}
