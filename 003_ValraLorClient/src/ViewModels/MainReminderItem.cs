/*
 * Bindable state for one reminder entry: an icon, texts, an accent color string, an optional map
 * id and progress, and up to two actions, each made of a text and a command. Every setter goes
 * through SetProperty, so PropertyChanged fires only when a value actually changes. HasProgress,
 * HasAction and HasSecondaryAction are computed, so the setters of their inputs raise them
 * explicitly and bound views refresh. CopyFrom updates an existing instance in place from another
 * one and leaves Id untouched.
 */
using Prism.Commands;
using Prism.Mvvm;
using System.Windows.Media;

namespace ValraLor.Client.ViewModels;

public sealed class MainReminderItem : BindableBase
{
    private ImageSource? resourceIcon;
    private string title = string.Empty;
    private string message = string.Empty;
    private string accentBrush = "#FF12A8FF";
    private int? progress;
    private string detailTitle = string.Empty;
    private string detailSpeed = string.Empty;
    private int? mapId;
    private string actionText = string.Empty;
    private DelegateCommand? actionCommand;
    private string secondaryActionText = string.Empty;
    private DelegateCommand? secondaryActionCommand;

    /// <summary>
    /// Id is init-only and raises no notification; CopyFrom does not copy it, so an updated item
    /// keeps its identity.
    /// </summary>
    public string Id { get; init; } = string.Empty;

    public ImageSource? ResourceIcon
    {
        get => resourceIcon;
        set => SetProperty(ref resourceIcon, value);
    }

    public string Title
    {
        get => title;
        set => SetProperty(ref title, value);
    }

    public string DetailTitle
    {
        get => detailTitle;
        set => SetProperty(ref detailTitle, value);
    }

    public string DetailSpeed
    {
        get => detailSpeed;
        set => SetProperty(ref detailSpeed, value);
    }

    public string Message
    {
        get => message;
        set => SetProperty(ref message, value);
    }

    public string AccentBrush
    {
        get => accentBrush;
        set => SetProperty(ref accentBrush, value);
    }

    public int? MapId
    {
        get => mapId;
        set => SetProperty(ref mapId, value);
    }

    public string ActionText
    {
        get => actionText;
        set
        {
            // SetProperty returns true only on a real change, so HasAction is re-raised only then;
            // HasAction needs both this text and ActionCommand.
            if (SetProperty(ref actionText, value))
            {
                RaisePropertyChanged(nameof(HasAction));
            }
        }
    }

    public DelegateCommand? ActionCommand
    {
        get => actionCommand;
        set
        {
            if (SetProperty(ref actionCommand, value))
            {
                RaisePropertyChanged(nameof(HasAction));
            }
        }
    }

    public string SecondaryActionText
    {
        get => secondaryActionText;
        set
        {
            if (SetProperty(ref secondaryActionText, value))
            {
                RaisePropertyChanged(nameof(HasSecondaryAction));
            }
        }
    }

    public DelegateCommand? SecondaryActionCommand
    {
        get => secondaryActionCommand;
        set
        {
            if (SetProperty(ref secondaryActionCommand, value))
            {
                RaisePropertyChanged(nameof(HasSecondaryAction));
            }
        }
    }

    public int? Progress
    {
        get => progress;
        set
        {
            // A null Progress means there is no progress to show; any value, including 0, makes
            // HasProgress true.
            if (SetProperty(ref progress, value))
            {
                RaisePropertyChanged(nameof(HasProgress));
            }
        }
    }

    public bool HasProgress => Progress.HasValue;
    /// <summary>
    /// Example: ActionText "Open" with a null ActionCommand gives false, and whitespace-only text
    /// with a command also gives false.
    /// </summary>
    public bool HasAction => !string.IsNullOrWhiteSpace(ActionText) && ActionCommand is not null;
    public bool HasSecondaryAction => !string.IsNullOrWhiteSpace(SecondaryActionText) && SecondaryActionCommand is not null;

    /// <summary>
    /// Assigns through the public setters, so only properties whose values differ raise
    /// PropertyChanged, and the Has* flags are re-raised as their inputs change; the command
    /// objects end up shared by reference with other.
    /// </summary>
    public void CopyFrom(MainReminderItem other)
    {
        ResourceIcon = other.ResourceIcon;
        Title = other.Title;
        DetailTitle = other.DetailTitle;
        DetailSpeed = other.DetailSpeed;
        Message = other.Message;
        AccentBrush = other.AccentBrush;
        MapId = other.MapId;
        ActionText = other.ActionText;
        ActionCommand = other.ActionCommand;
        SecondaryActionText = other.SecondaryActionText;
        SecondaryActionCommand = other.SecondaryActionCommand;
        Progress = other.Progress;
    }
}
