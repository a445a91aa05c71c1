/*
 * Runs a Prism dialog that collects one of four kinds of feedback: a general suggestion, a request
 * to add a map, a report of a problem with a map, or a map update request. The update request is
 * the fallback when none of the three mode flags is set. OnDialogOpened reads the flags and map
 * details from the dialog parameters, fills a blank map name or version from DataManage.Maps, and
 * clears the reason. Every label, visibility and styling property is computed from the flags, so
 * each flag setter raises change notifications for the properties that read it. Confirm validates
 * the input for the current mode and closes with ButtonResult.Yes and trimmed "mapName", "version"
 * and "reason" parameters; Cancel closes with ButtonResult.No.
 */
using ValraLor.Client.Models;
using ValraLor.Client.Utils;
using ValraLor.Client.Views;
using Notification.Wpf;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ValraLor.Client.ViewModels;

internal class MapUpdateFeedbackDialogViewModel : BindableBase, IDialogAware
{
    /// <summary>
    /// This value reaches the view only through ReasonMaxLength and ReasonLengthText; nothing in
    /// this class rejects or cuts a longer Reason.
    /// </summary>
    private const int ReasonMaxCharacterCount = 2048;
    private readonly INotificationManager _notification;
    /// <summary>
    /// Stays 0 when no "mapId" parameter is passed; in update and issue modes Confirm will not
    /// submit unless the value is positive.
    /// </summary>
    private int _mapId;
    private bool _isAddMapRequest;
    private bool _isSuggestion;
    private bool _isMapIssue;
    private string _mapName;
    private string _version;
    private string _reason;

    public MapUpdateFeedbackDialogViewModel(INotificationManager notification)
    {
        _notification = notification;
        _mapName = string.Empty;
        _version = string.Empty;
        _reason = string.Empty;
    }

    public bool IsAddMapRequest
    {
        get => _isAddMapRequest;
        private set
        {
            // The dependent properties are raised only when the flag actually changes; a property
            // that reads this flag but is missing from the list would keep a stale value in the
            // view.
            if (SetProperty(ref _isAddMapRequest, value))
            {
                RaisePropertyChanged(nameof(DialogTitle));
                RaisePropertyChanged(nameof(HeaderText));
                RaisePropertyChanged(nameof(HeaderVisibility));
                RaisePropertyChanged(nameof(MapSectionVisibility));
                RaisePropertyChanged(nameof(MapNameReadOnly));
                RaisePropertyChanged(nameof(MapNameBackground));
                RaisePropertyChanged(nameof(MapNameBorderBrush));
                RaisePropertyChanged(nameof(VersionLabel));
                RaisePropertyChanged(nameof(VersionHint));
                RaisePropertyChanged(nameof(ReasonLabel));
                RaisePropertyChanged(nameof(ReasonPresetVisibility));
                RaisePropertyChanged(nameof(FooterHint));
                RaisePropertyChanged(nameof(ConfirmButtonText));
            }
        }
    }

    public bool IsSuggestion
    {
        get => _isSuggestion;
        private set
        {
            if (SetProperty(ref _isSuggestion, value))
            {
                RaisePropertyChanged(nameof(DialogTitle));
                RaisePropertyChanged(nameof(HeaderText));
                RaisePropertyChanged(nameof(HeaderVisibility));
                RaisePropertyChanged(nameof(MapSectionVisibility));
                RaisePropertyChanged(nameof(MapNameReadOnly));
                RaisePropertyChanged(nameof(MapNameBackground));
                RaisePropertyChanged(nameof(MapNameBorderBrush));
                RaisePropertyChanged(nameof(VersionLabel));
                RaisePropertyChanged(nameof(VersionHint));
                RaisePropertyChanged(nameof(ReasonLabel));
                RaisePropertyChanged(nameof(ReasonPresetVisibility));
                RaisePropertyChanged(nameof(FooterHint));
                RaisePropertyChanged(nameof(ConfirmButtonText));
            }
        }
    }

    public bool IsMapIssue
    {
        get => _isMapIssue;
        private set
        {
            // Only these four properties give different results in issue mode and update mode; the
            // others, such as VersionLabel and FooterHint, read the same in both.
            if (SetProperty(ref _isMapIssue, value))
            {
                RaisePropertyChanged(nameof(DialogTitle));
                RaisePropertyChanged(nameof(HeaderText));
                RaisePropertyChanged(nameof(ReasonLabel));
                RaisePropertyChanged(nameof(ReasonPresetVisibility));
            }
        }
    }

    public string MapName
    {
        get => _mapName;
        set => SetProperty(ref _mapName, value);
    }

    public string Version
    {
        get => _version;
        set => SetProperty(ref _version, value);
    }

    public string Reason
    {
        get => _reason;
        set
        {
            // ReasonCurrentLength and ReasonLengthText are derived from Reason, so they are raised
            // again here; for example, a 12-character reason shows "12/2048".
            if (SetProperty(ref _reason, value))
            {
                RaisePropertyChanged(nameof(ReasonCurrentLength));
                RaisePropertyChanged(nameof(ReasonLengthText));
            }
        }
    }

    public string Title => "MapUpdateFeedbackDialog";

    public string DialogTitle
    {
        get
        {
            // Suggestion mode takes precedence, then add mode, then issue mode, and the
            // update-request title is the fallback.
            if (IsSuggestion)
            {
                return "建议 / 反馈";
            }
            return IsAddMapRequest ? "地图添加" : IsMapIssue ? "地图问题反馈" : "地图催更 / 地图问题";
        }
    }

    public string HeaderText
    {
        get
        {
            if (IsSuggestion)
            {
                return string.Empty;
            }

            if (IsAddMapRequest)
            {
                return "请填写希望添加的地图信息与理由，提交后作者会尽快处理（Y3非魔兽本平台不支持）";
            }

            return IsMapIssue
                ? "请反馈当前地图遇到的问题，提交后作者会尽快处理（一两句说不清的请带上截图联系人工客服）"
                : "请反馈当前地图有什么问题，更新的原因，提交后作者会尽快处理（一两句说不清的请带上截图联系人工客服）";
        }
    }

    public Visibility HeaderVisibility => IsSuggestion ? Visibility.Collapsed : Visibility.Visible;

    public Visibility MapSectionVisibility => IsSuggestion ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The map name can be edited only in add mode; in issue and update modes it comes from the
    /// parameters or from DataManage.Maps and is shown read-only.
    /// </summary>
    public bool MapNameReadOnly => IsSuggestion || !IsAddMapRequest;

    /// <summary>
    /// Add mode gives the editable name box a visible background and border; in every other mode
    /// both are transparent.
    /// </summary>
    public string MapNameBackground => IsAddMapRequest ? "#C8141B27" : "Transparent";

    public string MapNameBorderBrush => IsAddMapRequest ? "#2B3443" : "Transparent";

    /// <summary>
    /// In add mode this field holds the map's source instead of a version number, but Confirm still
    /// sends it under the "version" key.
    /// </summary>
    public string VersionLabel => IsAddMapRequest ? "出处" : "版本号";

    public string VersionHint => IsAddMapRequest ? "可填写地图出处网页地址，找不到也可不填。" : "默认已带入当前地图版本，可按需要自行修改。";

    public string ReasonLabel =>
        IsSuggestion
            ? "平台功能/用户体验/运营创意/游戏玩法"
            : IsAddMapRequest
                ? "添加理由"
                : IsMapIssue
                    ? "问题描述"
                    : "更新理由";

    public int ReasonMaxLength => ReasonMaxCharacterCount;

    public int ReasonCurrentLength => Reason.Length;

    public string ReasonLengthText => $"{ReasonCurrentLength}/{ReasonMaxLength}";

    /// <summary>
    /// The preset-reason button is visible only in update-request mode, which is the only mode with
    /// all three flags false.
    /// </summary>
    public Visibility ReasonPresetVisibility => IsSuggestion || IsAddMapRequest || IsMapIssue ? Visibility.Collapsed : Visibility.Visible;

    public string FooterHint =>
        IsSuggestion
            ? "欢迎反馈功能改进、体验优化或其他建议。如果真有用，平台会发放U币作为答谢。"
            : IsAddMapRequest
                ? "建议尽量提供地图名称、出处或相关说明，方便作者尽快处理。"
                : "建议尽量描述问题或希望补充的内容，方便作者尽快处理。";

    public string ConfirmButtonText => "提交";

    public event Action<IDialogResult>? RequestClose;

    /// <summary>
    /// Each command property is expression-bodied, so every read creates a new DelegateCommand;
    /// none of them has a CanExecute predicate.
    /// </summary>
    public DelegateCommand Cancel => new(() => RequestClose?.Invoke(new DialogResult(ButtonResult.No)));

    public DelegateCommand FillPresetReason => new(() => Reason = "出新版了需要更新");

    /// <summary>
    /// The checks run in order and stop at the first failure, which shows an error notification
    /// tagged "urgearea" and leaves the dialog open.
    /// </summary>
    public DelegateCommand Confirm => new(() =>
    {
        // Update and issue modes need a map id; for example, if the dialog was opened with mapId 0
        // in issue mode, the error appears no matter what the user types.
        if (!IsSuggestion && !IsAddMapRequest && _mapId <= 0)
        {
            _notification.Show("地图信息无效，请重新打开页面", NotificationType.Error, "urgearea");
            return;
        }

        // In add mode a blank name means the user skipped the field; in the other non-suggestion
        // modes the name is read-only, so a blank name is reported as invalid map information.
        if (!IsSuggestion && string.IsNullOrWhiteSpace(MapName))
        {
            _notification.Show(IsAddMapRequest ? "请填写地图名" : "地图信息无效，请重新打开页面", NotificationType.Error, "urgearea");
            return;
        }

        if (string.IsNullOrWhiteSpace(Reason))
        {
            _notification.Show(
                IsSuggestion ? "请填写建议和想法" : IsAddMapRequest ? "请填写申请理由" : IsMapIssue ? "请填写问题描述" : "请填写催更理由",
                NotificationType.Error,
                "urgearea");
            return;
        }

        // All values are trimmed, so a Version of "  1.2 " is sent as "1.2". Suggestion mode sends
        // an empty mapName and version, and a whitespace-only version becomes empty.
        RequestClose?.Invoke(new DialogResult(
            ButtonResult.Yes,
            new DialogParameters
            {
                { "mapName", IsSuggestion ? string.Empty : MapName.Trim() },
                { "version", IsSuggestion || string.IsNullOrWhiteSpace(Version) ? string.Empty : Version.Trim() },
                { "reason", Reason.Trim() }
            }));
    });

    public bool CanCloseDialog() => true;

    public void OnDialogClosed()
    {
        // Hides the DialogMaskLayer grid that OnDialogOpened shows; if the main window is not a
        // MainWindow or has no Grid with that name, nothing happens.
        if (Application.Current.MainWindow is MainWindow mainWindow &&
            mainWindow.FindName("DialogMaskLayer") is Grid maskLayer)
        {
            maskLayer.Visibility = Visibility.Collapsed;
        }
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        if (Application.Current.MainWindow is MainWindow mainWindow &&
            mainWindow.FindName("DialogMaskLayer") is Grid maskLayer)
        {
            maskLayer.Visibility = Visibility.Visible;
        }

        // Precedence is isSuggestion, then isAddMapRequest, then isMapIssue, so at most one flag
        // ends up true; a missing key counts as false.
        IsSuggestion = parameters.TryGetValue("isSuggestion", out bool isSuggestion) && isSuggestion;
        IsAddMapRequest = !IsSuggestion && parameters.TryGetValue("isAddMapRequest", out bool isAddMapRequest) && isAddMapRequest;
        IsMapIssue = !IsSuggestion && !IsAddMapRequest && parameters.TryGetValue("isMapIssue", out bool isMapIssue) && isMapIssue;
        _mapId = parameters.TryGetValue("mapId", out int mapId) ? mapId : 0;
        var mapName = parameters.TryGetValue("mapName", out string? providedMapName) ? providedMapName : string.Empty;
        var version = parameters.TryGetValue("version", out string? providedVersion) ? providedVersion : string.Empty;

        // The cache lookup runs only in update and issue modes with a positive id. Values passed
        // by the caller take priority, and the cached map fills only blank ones; if the id is not
        // found, the value stays empty.
        if (!IsSuggestion && !IsAddMapRequest && _mapId > 0)
        {
            var map = DataManage.Maps.FirstOrDefault(x => x.mapId == _mapId);
            if (string.IsNullOrWhiteSpace(mapName))
            {
                mapName = map?.name ?? string.Empty;
            }

            if (string.IsNullOrWhiteSpace(version))
            {
                version = map?.version ?? string.Empty;
            }
        }

        // The null-coalescing covers a parameter that is present but holds null.
        MapName = mapName ?? string.Empty;
        Version = version ?? string.Empty;
        // The reason is cleared on every open, so text from an earlier opening of this instance
        // does not carry over.
        Reason = string.Empty;
    }
}
