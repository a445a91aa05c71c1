/*
 * Holds the state behind the in-game HUD overlay and its settings panel, and turns raw pointer
 * coordinates and virtual-key presses into state changes and panel commands. It also shows network
 * round-trip time, sight distance, and end-of-game and archive progress. A settings session
 * follows a fixed order: opening the panel snapshots the window settings and the key
 * configuration, edits change only the working copy, and then CancelPanel restores the snapshot or
 * CommitPanel makes the working copy the new baseline. The key configuration is normalized to a
 * fixed shape of three schemes, each with 18 normal keys and 6 custom mappings, and the selected
 * scheme is mirrored into three observable item collections. Most setters raise VisualStateChanged
 * alongside PropertyChanged, so a listener can redraw the overlay whenever anything it shows
 * changes.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using ValraLor.Client.Services.GameplayHud;
using ValraLor.Client.Utils;
using ValraLor.ServerCommon;
using Prism.Mvvm;

namespace ValraLor.Client.ViewModels;
using ValraLor.Client.Models;

public sealed class GameplayHudViewModel : BindableBase
{
    /// <summary>
    /// Virtual-key codes that key capture refuses. HandlePanelKeyDown shows the reserved-key
    /// message for any of these, and for any code outside 1..255, instead of assigning it.
    /// </summary>
    private static readonly HashSet<int> ForbiddenVirtualKeys =
    [
        1, 2, 3, 4, 5, 6, 13, 8, 16, 17, 18, 27, 33, 34, 35, 36, 45, 46,
        91, 92, 93, 118, 119, 121, 160, 161, 162, 163, 164, 165
    ];

    /// <summary>
    /// Records which cell is waiting for a key press: a normal skill or inventory key, or the
    /// source or target half of a custom mapping. It is paired with captureIndex.
    /// </summary>
    private enum CaptureKind
    {
        None,
        Normal,
        CustomOrigin,
        CustomTarget
    }

    private bool isSettingsOpen;
    private bool isMapNameCollapsed;
    private bool lockMouse;
    private bool altEnterEnabled;
    private bool topmost;
    private GameHudAction hoveredAction;
    private GameHudAction pressedAction;
    private GameplayHudTab activeTab;
    private GameHudPanelTarget hoveredPanelTarget;
    private GameHudPanelTarget pressedPanelTarget;
    private string panelStatus = "F7 打开或关闭 · Esc 取消";
    private bool panelStatusIsError;
    private bool isPanelApplyPending;
    private bool isKeyConfigLoaded;
    private bool isKeyConfigLoading;
    private bool keyConfigDirty;
    private bool keyConfigPersistencePending;
    /// <summary>
    /// Non-null while the last save of the key configuration has failed.
    /// RefreshPanelStatusForActiveTab shows this message in preference to every tab-specific
    /// status.
    /// </summary>
    private string keyConfigPersistenceError;
    private int selectedScheme;
    private bool enabledKey;
    private bool isKeyConfigSupported = true;
    private CaptureKind captureKind;
    /// <summary>
    /// The 1-based item index of the cell being captured. It is meaningful only while captureKind
    /// is not None.
    /// </summary>
    private int captureIndex;
    /// <summary>
    /// Working copy of the platform key configuration. It is always replaced by a normalized
    /// instance, so LoadScheme can rely on every index from 1 to 18 and 1 to 6 being present in
    /// each of the three schemes.
    /// </summary>
    private PlatformConfig platformConfig;
    /// <summary>
    /// Copy taken when the panel opens, used by CancelPanel to roll back key edits. It is null when
    /// the key configuration was not loaded at that time, and again after a commit.
    /// </summary>
    private PlatformConfig snapshotPlatformConfig;
    private int snapshotSelectedScheme;
    private bool snapshotEnabledKey;
    private bool snapshotLockMouse;
    private bool snapshotAltEnter;
    private bool snapshotTopmost;
    private GameSessionPhase sessionPhase;
    private GameEndReason? sessionFailureReason;
    /// <summary>
    /// Set once an update naming the local user has supplied a failure reason. After that, later
    /// uid-0 updates can no longer override the reason.
    /// </summary>
    private bool hasLocalSessionFailureReason;
    private int? endingProgress;
    private GameHudArchiveState archiveState;
    private int archiveRemainingSeconds;
    private GameHudReturnState returnState;
    private bool returnRequested;
    private bool returnCommandFailed;
    private string gamePathRttText = "--ms";
    private string gamePathRttColor = "#8A93A0";
    private bool isSightDistanceVisible;
    private string sightDistanceText = string.Empty;

    public event Action VisualStateChanged;

    /// <summary>
    /// The null config normalizes to three schemes with every key unbound, so LoadScheme(0) fills
    /// the collections before any platform config arrives. IsKeyConfigLoaded stays false until
    /// LoadPlatformConfig runs.
    /// </summary>
    public GameplayHudViewModel(GameplayHudLaunchContext context)
    {
        MapName = string.IsNullOrWhiteSpace(context.MapName) ? "未知地图" : context.MapName;
        lockMouse = context.WindowedLockMouse;
        topmost = context.WindowedTopmost;
        altEnterEnabled = context.AltEnterEnabled;
        SightRate = context.SightRate;

        platformConfig = NormalizePlatformConfig(null);
        LoadScheme(0);
    }

    public string MapName { get; }
    public int SightRate { get; }
    public string GamePathRttText
    {
        get => gamePathRttText;
        private set => SetVisualProperty(ref gamePathRttText, value);
    }
    public string GamePathRttColor
    {
        get => gamePathRttColor;
        private set => SetVisualProperty(ref gamePathRttColor, value);
    }
    public string SightDistanceText => sightDistanceText;
    public bool IsSightDistanceVisible => isSightDistanceVisible;

    public ObservableCollection<GameplayHudNormalKeyItem> SkillKeys { get; } = [];
    public ObservableCollection<GameplayHudNormalKeyItem> InventoryKeys { get; } = [];
    public ObservableCollection<GameplayHudCustomKeyItem> CustomKeys { get; } = [];

    public bool IsMapNameCollapsed
    {
        get => isMapNameCollapsed;
        private set => SetVisualProperty(ref isMapNameCollapsed, value);
    }
    public GameHudAction HoveredAction
    {
        get => hoveredAction;
        private set => SetVisualProperty(ref hoveredAction, value);
    }
    public GameHudAction PressedAction
    {
        get => pressedAction;
        private set => SetVisualProperty(ref pressedAction, value);
    }
    public bool IsSettingsOpen
    {
        get => isSettingsOpen;
        private set => SetVisualProperty(ref isSettingsOpen, value);
    }

    /// <summary>
    /// A value is shown only when the state is Ready or GameLagging, the sample is 0 to 15000 ms
    /// old, and the median RTT is non-negative. Otherwise the text falls back to "--ms" with a
    /// neutral color. For example, 73 passes the 50 ms threshold but not the 100 ms one, so it gets
    /// the middle color; 120 gets the last one.
    /// </summary>
    public void ApplyNetworkQuality(GameNetworkQualityDto quality)
    {
        int? rtt = quality.GamePathRttP50Ms;
        bool hasValue =
            quality.State is GameNetworkQualityState.Ready or GameNetworkQualityState.GameLagging &&
            quality.SampleAgeMs is >= 0 and <= 15000 &&
            rtt.HasValue && rtt.Value >= 0;
        int value = rtt ?? 0;
        GamePathRttText = hasValue ? $"{value}ms" : "--ms";
        GamePathRttColor = !hasValue
            ? "#8A93A0"
            : value <= 50
                ? "#00FF4C"
                : value <= 100
                    ? "#FFD600"
                    : "#FF2020";
    }

    public void ShowSightDistance(int distance)
    {
        // Distances outside 400..4000 are ignored and leave the current display untouched. They do
        // not hide it.
        if (distance is < 400 or > 4000) return;
        bool changed = SetProperty(ref sightDistanceText, $"视距 {distance}");
        // The compound |= makes both SetProperty calls run, and the visual event is raised once if
        // either the text or the visibility changed.
        changed |= SetProperty(ref isSightDistanceVisible, true);
        if (changed) VisualStateChanged?.Invoke();
    }

    public void HideSightDistance()
    {
        if (!SetProperty(ref isSightDistanceVisible, false)) return;
        VisualStateChanged?.Invoke();
    }

    public GameplayHudTab ActiveTab
    {
        get => activeTab;
        private set
        {
            // Returns early when the tab is unchanged, so the three derived IsXxxTab flags are
            // notified only on a real switch.
            if (!SetVisualProperty(ref activeTab, value)) return;
            RaisePropertyChanged(nameof(IsGameSettingsTab));
            RaisePropertyChanged(nameof(IsKeyBindingsTab));
            RaisePropertyChanged(nameof(IsKeyMappingsTab));
        }
    }
    public bool IsGameSettingsTab => ActiveTab == GameplayHudTab.GameSettings;
    public bool IsKeyBindingsTab => ActiveTab == GameplayHudTab.KeyBindings;
    public bool IsKeyMappingsTab => ActiveTab == GameplayHudTab.KeyMappings;
    public GameHudPanelTarget HoveredPanelTarget
    {
        get => hoveredPanelTarget;
        private set => SetVisualProperty(ref hoveredPanelTarget, value);
    }
    public GameHudPanelTarget PressedPanelTarget
    {
        get => pressedPanelTarget;
        private set => SetVisualProperty(ref pressedPanelTarget, value);
    }
    public string PanelStatus
    {
        get => panelStatus;
        private set => SetVisualProperty(ref panelStatus, value);
    }
    public bool PanelStatusIsError
    {
        get => panelStatusIsError;
        private set => SetVisualProperty(ref panelStatusIsError, value);
    }
    public bool IsPanelApplyPending
    {
        get => isPanelApplyPending;
        private set => SetVisualProperty(ref isPanelApplyPending, value);
    }
    public bool IsKeyConfigSupported
    {
        get => isKeyConfigSupported;
        private set => SetVisualProperty(ref isKeyConfigSupported, value);
    }
    public bool IsKeyConfigLoaded
    {
        get => isKeyConfigLoaded;
        private set => SetVisualProperty(ref isKeyConfigLoaded, value);
    }
    public bool IsKeyConfigLoading
    {
        get => isKeyConfigLoading;
        private set => SetVisualProperty(ref isKeyConfigLoading, value);
    }
    public int SelectedScheme
    {
        get => selectedScheme;
        private set
        {
            // Uses plain SetProperty and raises VisualStateChanged itself, because
            // MappingSchemeSummary must be notified as well.
            if (!SetProperty(ref selectedScheme, value)) return;
            RaisePropertyChanged(nameof(MappingSchemeSummary));
            VisualStateChanged?.Invoke();
        }
    }
    /// <summary>
    /// The summary is 1-based, so internal scheme 0 shows as scheme 1.
    /// </summary>
    public string MappingSchemeSummary => $"当前方案 {SelectedScheme + 1}";
    public bool EnabledKey
    {
        get => enabledKey;
        private set => SetVisualProperty(ref enabledKey, value);
    }

    /// <summary>
    /// The end panel is shown once the plugin reports any return state other than Hidden, or once
    /// the session phase reaches Ending, Ended or Aborted.
    /// </summary>
    public bool IsEndPanelVisible =>
        ReturnState != GameHudReturnState.Hidden ||
        sessionPhase is
            GameSessionPhase.Ending or
            GameSessionPhase.Ended or
            GameSessionPhase.Aborted;

    public bool IsStatusPanelVisible =>
        IsEndPanelVisible ||
        archiveState != GameHudArchiveState.Hidden;

    /// <summary>
    /// True while the archive is actively recovering. It is also true when the archive is hidden,
    /// no return is in progress, the return state is Hidden or Waiting, and the recorded failure
    /// reason is one of the three archive failures.
    /// </summary>
    public bool IsNetworkRecoveryPending =>
        archiveState == GameHudArchiveState.Recovering ||
        (archiveState == GameHudArchiveState.Hidden &&
         !returnRequested &&
         ReturnState is GameHudReturnState.Hidden or GameHudReturnState.Waiting &&
         sessionFailureReason is GameEndReason.ArchiveDisconnectTimeout or
            GameEndReason.ArchiveProtocolFailed or
            GameEndReason.ArchiveIntegrityFailed);

    public bool IsStatusCritical =>
        IsNetworkRecoveryPending ||
        archiveState == GameHudArchiveState.Failed;

    public bool LockMouse
    {
        get => lockMouse;
        private set => SetVisualProperty(ref lockMouse, value);
    }
    public bool AltEnterEnabled
    {
        get => altEnterEnabled;
        private set => SetVisualProperty(ref altEnterEnabled, value);
    }
    public bool Topmost
    {
        get => topmost;
        private set => SetVisualProperty(ref topmost, value);
    }
    /// <summary>
    /// Compares the live values with the snapshot. Setters that change these values raise
    /// SettingsDirty explicitly, since it is computed.
    /// </summary>
    public bool SettingsDirty => LockMouse != snapshotLockMouse || AltEnterEnabled != snapshotAltEnter || Topmost != snapshotTopmost;
    public bool KeyConfigDirty => keyConfigDirty;
    public bool KeyConfigPersistencePending => keyConfigPersistencePending;

    /// <summary>
    /// Overwrites both the live values and the baseline, so the result is never dirty.
    /// </summary>
    public void SynchronizeRuntimeSettings(bool lockMouseValue, bool altEnterValue, bool topmostValue)
    {
        LockMouse = lockMouseValue;
        AltEnterEnabled = altEnterValue;
        Topmost = topmostValue;
        snapshotLockMouse = lockMouseValue;
        snapshotAltEnter = altEnterValue;
        snapshotTopmost = topmostValue;
        RaisePropertyChanged(nameof(SettingsDirty));
    }

    /// <summary>
    /// While the panel is open with unsaved edits, the user's edited values stay visible and only
    /// the baseline moves. As a result, SettingsDirty reflects the edits against the new baseline.
    /// Otherwise the live values follow the new values too.
    /// </summary>
    public void RebaseRuntimeSettings(bool lockMouseValue, bool altEnterValue, bool topmostValue)
    {
        if (!IsSettingsOpen || !SettingsDirty)
        {
            LockMouse = lockMouseValue;
            AltEnterEnabled = altEnterValue;
            Topmost = topmostValue;
        }

        snapshotLockMouse = lockMouseValue;
        snapshotAltEnter = altEnterValue;
        snapshotTopmost = topmostValue;
        RaisePropertyChanged(nameof(SettingsDirty));
    }

    /// <summary>
    /// Checks in order: a requested return, a failed return command while the return is ready, an
    /// archive status, a pending network recovery, the plugin return state, and finally the session
    /// phase. An unmatched phase yields an empty title.
    /// </summary>
    public string EndTitle
    {
        get
        {
            if (returnRequested) return "游戏已结束，正在返回...";
            if (returnCommandFailed && ReturnState == GameHudReturnState.Ready)
                return "返回平台失败，请点击按钮重试";

            string archiveStatus = FormatArchiveStatus();
            if (archiveStatus != null) return archiveStatus;

            if (IsNetworkRecoveryPending) return "网络断开，正在等待存档恢复...";
            return ReturnState switch
            {
                GameHudReturnState.Waiting => FormatSavingStatus(),
                GameHudReturnState.Ready => "游戏已经结束...",
                GameHudReturnState.Failed => "游戏已结束，存档保存异常",
                _ => sessionPhase switch
                {
                    GameSessionPhase.Ending => FormatSavingStatus(),
                    GameSessionPhase.Ended => "游戏已结束，正在返回",
                    GameSessionPhase.Aborted => "本局游戏已结束",
                    _ => string.Empty
                }
            };
        }
    }
    public GameHudReturnState ReturnState
    {
        get => returnState;
        private set
        {
            // Any real change of return state drops an earlier command-failure flag and refreshes
            // every derived end-panel property.
            if (!SetProperty(ref returnState, value)) return;
            returnCommandFailed = false;
            NotifyReturnUiChanged();
        }
    }
    public bool CanReturn => ReturnState == GameHudReturnState.Ready && !returnRequested;
    public string ReturnButtonText => "返回平台";

    public void ToggleMapName()
    {
        IsMapNameCollapsed = !IsMapNameCollapsed;
    }

    public void SetPointerState(GameHudAction action, bool pressed)
    {
        // Undefined enum values coming from the caller are collapsed to None so that the hover
        // state stays valid.
        if (!Enum.IsDefined(action))
            action = GameHudAction.None;

        HoveredAction = action;
        PressedAction = pressed ? action : GameHudAction.None;
    }

    public void TogglePanelFromHotkey()
    {
        // While an apply is waiting for confirmation, the hotkey neither opens nor cancels the
        // panel.
        if (IsPanelApplyPending)
        {
            return;
        }

        if (IsSettingsOpen)
        {
            CancelPanel();
            return;
        }

        OpenPanel();
    }

    public void SetSettingsOpen(bool value)
    {
        // Closing is refused while an apply is pending. Opening still goes through OpenPanel,
        // which does nothing if the panel is already open.
        if (IsPanelApplyPending && !value)
        {
            return;
        }

        if (value)
        {
            OpenPanel();
        }
        else
        {
            IsSettingsOpen = false;
            ClearCapture();
        }
    }

    /// <summary>
    /// Snapshots must be taken before IsSettingsOpen becomes true, so a cancel always has a
    /// baseline. Opening twice keeps the first snapshot.
    /// </summary>
    private void OpenPanel()
    {
        if (IsSettingsOpen) return;

        snapshotLockMouse = LockMouse;
        snapshotAltEnter = AltEnterEnabled;
        snapshotTopmost = Topmost;
        CaptureKeyConfigSnapshot();
        RefreshPanelStatusForActiveTab();
        IsSettingsOpen = true;
    }

    public void CancelPanel()
    {
        if (IsPanelApplyPending) return;

        LockMouse = snapshotLockMouse;
        AltEnterEnabled = snapshotAltEnter;
        Topmost = snapshotTopmost;
        // Key edits are rolled back only if a snapshot exists. If the config was still unloaded
        // when the panel opened, there is nothing to restore.
        if (snapshotPlatformConfig != null)
        {
            platformConfig = ClonePlatformConfig(snapshotPlatformConfig);
            SelectedScheme = snapshotSelectedScheme;
            EnabledKey = snapshotEnabledKey;
            LoadScheme(SelectedScheme);
        }
        SetKeyConfigDirty(false);
        ClearCapture();
        ClearPanelPointer();
        IsSettingsOpen = false;
    }

    /// <summary>
    /// Clearing snapshotPlatformConfig means a later CancelPanel cannot roll key edits back past
    /// this commit. The next OpenPanel takes a fresh snapshot.
    /// </summary>
    public void CommitPanel()
    {
        IsPanelApplyPending = false;
        CommitAppliedSettings();
        if (IsKeyConfigLoaded) CommitAppliedKeyConfig();
        snapshotPlatformConfig = null;
        ClearCapture();
        ClearPanelPointer();
        IsSettingsOpen = false;
    }

    public void CommitAppliedSettings()
    {
        snapshotLockMouse = LockMouse;
        snapshotAltEnter = AltEnterEnabled;
        snapshotTopmost = Topmost;
        RaisePropertyChanged(nameof(SettingsDirty));
    }

    /// <summary>
    /// Writes the visible scheme back first, then encodes the enable state as a 1-based scheme
    /// number, with 0 meaning disabled. For example, an enabled internal scheme 1 is stored as 2.
    /// </summary>
    public void CommitAppliedKeyConfig()
    {
        if (!IsKeyConfigLoaded) return;
        StoreCurrentScheme();
        platformConfig.enabledKeyIndex = EnabledKey ? SelectedScheme + 1 : 0;
        snapshotPlatformConfig = ClonePlatformConfig(platformConfig);
        snapshotSelectedScheme = SelectedScheme;
        snapshotEnabledKey = EnabledKey;
        SetKeyConfigDirty(false);
    }

    /// <summary>
    /// Produces the same encoding as a commit, but returns a normalized copy and leaves snapshots
    /// and the dirty flag untouched. The caller can therefore send it before the apply is
    /// confirmed.
    /// </summary>
    public PlatformConfig ExportPlatformConfig()
    {
        StoreCurrentScheme();
        platformConfig.enabledKeyIndex = EnabledKey ? SelectedScheme + 1 : 0;
        return ClonePlatformConfig(platformConfig);
    }

    public bool ValidateKeyConfig(out string error)
    {
        // A custom mapping is valid only with both halves set or both empty. The first half-set
        // row is reported by its 1-based index.
        GameplayHudCustomKeyItem invalid = CustomKeys.FirstOrDefault(item => (item.Origin == 0) != (item.Target == 0));
        if (invalid != null)
        {
            error = $"自定义映射 {invalid.Index} 必须同时设置来源键和目标键";
            return false;
        }

        error = string.Empty;
        return true;
    }

    public void MarkKeyConfigLoading()
    {
        if (!IsKeyConfigSupported) return;
        IsKeyConfigLoading = true;
        // The loading message is shown only when nothing is loaded yet and the panel is not
        // displaying the game-settings tab, which has its own status text.
        if (!IsKeyConfigLoaded && (!IsSettingsOpen || ActiveTab != GameplayHudTab.GameSettings))
        {
            PanelStatus = "正在加载改键配置…";
            PanelStatusIsError = false;
        }
    }

    public void LoadPlatformConfig(PlatformConfig config)
    {
        IsKeyConfigSupported = true;
        platformConfig = NormalizePlatformConfig(config);
        int enabled = platformConfig.enabledKeyIndex;
        // Values 1..3 mean the scheme with that number is enabled. For example, 3 gives EnabledKey
        // true and SelectedScheme 2, while 0 gives disabled with scheme 0 selected.
        EnabledKey = enabled is >= 1 and <= 3;
        SelectedScheme = EnabledKey ? platformConfig.enabledKeyIndex - 1 : 0;
        LoadScheme(SelectedScheme);
        IsKeyConfigLoaded = true;
        IsKeyConfigLoading = false;
        SetKeyConfigDirty(false);
        // A config that arrives while the panel is open becomes the new cancel baseline. Otherwise
        // cancelling would roll back to the unloaded placeholder.
        if (IsSettingsOpen) CaptureKeyConfigSnapshot();
        if (IsSettingsOpen) RefreshPanelStatusForActiveTab();
    }

    public void MarkKeyConfigLoadFailed()
    {
        IsKeyConfigLoading = false;
        // A failure after a successful load keeps the loaded config and its status untouched.
        if (IsKeyConfigLoaded) return;
        PanelStatus = "改键配置加载失败，本局游戏设置仍可使用";
        PanelStatusIsError = true;
    }

    public void MarkKeyConfigUnsupported()
    {
        IsKeyConfigSupported = false;
        IsKeyConfigLoading = false;
        IsKeyConfigLoaded = false;
        PanelStatus = "当前插件不支持本局实时改键，请更新平台和插件组件";
        PanelStatusIsError = true;
    }

    public void MarkPanelApplyPending()
    {
        IsPanelApplyPending = true;
        // Any capture in progress is abandoned, so no key press can change the config while the
        // plugin confirms it.
        ClearCapture();
        PanelStatus = "正在等待插件确认设置…";
        PanelStatusIsError = false;
    }

    public void MarkPanelApplyFinished()
    {
        IsPanelApplyPending = false;
    }

    public void MarkKeyConfigPersistenceFailed(string message)
    {
        // The error is stored even while the panel is closed, so RefreshPanelStatusForActiveTab
        // shows it the next time the panel opens.
        keyConfigPersistencePending = true;
        keyConfigPersistenceError = message;
        RaisePropertyChanged(nameof(KeyConfigPersistencePending));
        if (!IsSettingsOpen) return;
        PanelStatus = message;
        PanelStatusIsError = true;
    }

    public void MarkKeyConfigPersistenceSucceeded()
    {
        // Does nothing if there was no outstanding failure, which avoids needless notifications
        // and status resets.
        if (!keyConfigPersistencePending && keyConfigPersistenceError == null) return;
        keyConfigPersistencePending = false;
        keyConfigPersistenceError = null;
        RaisePropertyChanged(nameof(KeyConfigPersistencePending));
        if (IsSettingsOpen) RefreshPanelStatusForActiveTab();
    }

    public void ShowPanelError(string message)
    {
        PanelStatus = message;
        PanelStatusIsError = true;
    }

    public void UpdatePanelPointer(int x, int y, bool pressed)
    {
        // Fixed targets such as tabs, toggles and buttons take priority. Key cells are tested only
        // when no fixed target is hit, and only on the tab that shows them.
        var fixedTarget = HitTestFixedTarget(x, y);
        HoveredPanelTarget = fixedTarget;
        PressedPanelTarget = pressed ? fixedTarget : GameHudPanelTarget.None;

        int itemIndex = 0;
        bool itemFastPart = false;
        bool keyHit = fixedTarget == GameHudPanelTarget.None &&
            ActiveTab == GameplayHudTab.KeyBindings &&
            TryHitNormalKey(x, y, out itemIndex, out itemFastPart);

        int customIndex = 0;
        bool customPart = false;
        bool customHit = fixedTarget == GameHudPanelTarget.None &&
            ActiveTab == GameplayHudTab.KeyMappings &&
            TryHitCustomKey(x, y, out customIndex, out customPart);

        // Every other cell has its pointer state cleared, so at most one normal cell and one
        // custom cell are highlighted at a time.
        foreach (var item in SkillKeys.Concat(InventoryKeys))
        {
            if (keyHit && item.Index == itemIndex)
                item.SetPointer(itemFastPart, pressed);
            else
                item.ClearPointer();
        }

        foreach (var item in CustomKeys)
        {
            if (customHit && item.Index == customIndex)
                item.SetPointer(customPart, pressed);
            else
                item.ClearPointer();
        }
    }

    public GameHudPanelCommand ActivatePanelPoint(int x, int y)
    {
        // Clicks are ignored entirely while an apply is pending, including Cancel and Apply.
        if (IsPanelApplyPending) return GameHudPanelCommand.None;

        GameHudPanelTarget fixedTarget = HitTestFixedTarget(x, y);
        switch (fixedTarget)
        {
            case GameHudPanelTarget.TabGameSettings:
                SelectTab(GameplayHudTab.GameSettings);
                return GameHudPanelCommand.None;
            case GameHudPanelTarget.TabKeyBindings:
                SelectTab(GameplayHudTab.KeyBindings);
                return GameHudPanelCommand.None;
            case GameHudPanelTarget.TabKeyMappings:
                SelectTab(GameplayHudTab.KeyMappings);
                return GameHudPanelCommand.None;
            case GameHudPanelTarget.ToggleLockMouse:
                LockMouse = !LockMouse;
                RaisePropertyChanged(nameof(SettingsDirty));
                return GameHudPanelCommand.None;
            case GameHudPanelTarget.ToggleAltEnter:
                AltEnterEnabled = !AltEnterEnabled;
                RaisePropertyChanged(nameof(SettingsDirty));
                return GameHudPanelCommand.None;
            case GameHudPanelTarget.ToggleTopmost:
                Topmost = !Topmost;
                RaisePropertyChanged(nameof(SettingsDirty));
                return GameHudPanelCommand.None;
            case GameHudPanelTarget.ResetKeys:
                if (EnsureKeyConfigAvailable()) ResetCurrentScheme();
                return GameHudPanelCommand.None;
            case GameHudPanelTarget.SetAllNormalCast:
                if (EnsureKeyConfigAvailable()) SetAllFast(false);
                return GameHudPanelCommand.None;
            case GameHudPanelTarget.SetAllQuickCast:
                if (EnsureKeyConfigAvailable()) SetAllFast(true);
                return GameHudPanelCommand.None;
            case GameHudPanelTarget.ToggleKeyEnabled:
                if (EnsureKeyConfigAvailable())
                {
                    EnabledKey = !EnabledKey;
                    SetKeyConfigDirty(true);
                }
                return GameHudPanelCommand.None;
            case GameHudPanelTarget.Scheme1:
            case GameHudPanelTarget.Scheme2:
            case GameHudPanelTarget.Scheme3:
                // The scheme index is the offset of the hit target from Scheme1. SelectScheme
                // clamps it to 0..2.
                if (EnsureKeyConfigAvailable()) SelectScheme((int)fixedTarget - (int)GameHudPanelTarget.Scheme1);
                return GameHudPanelCommand.None;
            case GameHudPanelTarget.ResetMappings:
                if (EnsureKeyConfigAvailable()) ResetMappings();
                return GameHudPanelCommand.None;
            // Cancel and Apply are only reported back as commands. The caller decides whether to
            // call CancelPanel or run the apply flow.
            case GameHudPanelTarget.Cancel:
                return GameHudPanelCommand.Cancel;
            case GameHudPanelTarget.Apply:
                return GameHudPanelCommand.Apply;
        }

        // Clicks on key cells need a loaded config. When it is unavailable,
        // EnsureKeyConfigAvailable explains why in the status.
        if (!EnsureKeyConfigAvailable()) return GameHudPanelCommand.None;

        if (ActiveTab == GameplayHudTab.KeyBindings && TryHitNormalKey(x, y, out int key, out bool fast))
        {
            // The right-hand fast part of a normal cell toggles fast casting at once. The rest of
            // the cell starts key capture instead.
            if (fast)
            {
                GameplayHudNormalKeyItem item = FindNormalKey(key);
                if (item != null)
                {
                    item.Fast = !item.Fast;
                    SetKeyConfigDirty(true);
                }
            }
            else
            {
                BeginCapture(CaptureKind.Normal, key);
            }
        }
        else if (ActiveTab == GameplayHudTab.KeyMappings && TryHitCustomKey(x, y, out int customIndex, out bool target))
        {
            BeginCapture(target ? CaptureKind.CustomTarget : CaptureKind.CustomOrigin, customIndex);
        }

        return GameHudPanelCommand.None;
    }

    public GameHudPanelCommand HandlePanelKeyDown(int virtualKey)
    {
        if (IsPanelApplyPending) return GameHudPanelCommand.None;
        // Escape (0x1B), which the status text offers as cancel, first aborts an active capture.
        // Only without a capture does it ask the caller to cancel the panel.
        if (virtualKey == 0x1B)
        {
            if (captureKind != CaptureKind.None)
            {
                ClearCapture();
                PanelStatus = "已取消按键录入";
                PanelStatusIsError = false;
                return GameHudPanelCommand.None;
            }
            return GameHudPanelCommand.Cancel;
        }

        // Outside capture mode, keys other than Escape are ignored by the panel.
        if (captureKind == CaptureKind.None) return GameHudPanelCommand.None;
        // The two keys named in the status text as clear keys (0x08 and 0x2E) unbind the cell
        // instead of being assigned.
        if (virtualKey is 0x08 or 0x2E)
        {
            AssignCapturedKey(0);
            return GameHudPanelCommand.None;
        }
        if (virtualKey is <= 0 or > 0xFF || ForbiddenVirtualKeys.Contains(virtualKey))
        {
            PanelStatus = KeyBindingText.ReservedKeyMessage(virtualKey);
            PanelStatusIsError = true;
            return GameHudPanelCommand.None;
        }

        AssignCapturedKey(virtualKey);
        return GameHudPanelCommand.None;
    }

    private void SelectTab(GameplayHudTab tab)
    {
        ClearCapture();
        ActiveTab = tab;
        RefreshPanelStatusForActiveTab();
    }

    private void RefreshPanelStatusForActiveTab()
    {
        bool isSettings = ActiveTab == GameplayHudTab.GameSettings;
        // Priority is the persistence error, then the game-settings message, then unsupported,
        // loaded, loading, and finally not-yet-loaded. Only the persistence error and the
        // unsupported case on a key tab are flagged as errors.
        PanelStatus = keyConfigPersistenceError ?? (isSettings
            ? "游戏设置本局即时生效"
            : !IsKeyConfigSupported
            ? "当前插件不支持本局实时改键，请更新组件"
            : IsKeyConfigLoaded
                ? "点击按键格后，直接按新键 · Backspace/Delete 清除"
                : IsKeyConfigLoading
                    ? "正在加载改键配置…"
                    : "改键配置尚未加载");
        PanelStatusIsError = keyConfigPersistenceError != null || (!isSettings && !IsKeyConfigSupported);
    }

    private bool EnsureKeyConfigAvailable()
    {
        if (!IsKeyConfigSupported) { PanelStatus = "当前插件不支持本局实时改键，请更新组件"; PanelStatusIsError = true; return false; }
        if (IsKeyConfigLoaded) return true;
        // Still loading is reported as a normal status, while a config that is neither loaded nor
        // loading is reported as an error.
        PanelStatus = IsKeyConfigLoading ? "正在加载改键配置…" : "改键配置不可用，请稍后重新打开面板";
        PanelStatusIsError = !IsKeyConfigLoading;
        return false;
    }

    private void SelectScheme(int schemeIndex)
    {
        schemeIndex = Math.Clamp(schemeIndex, 0, 2);
        // Current edits are written into platformConfig before switching, so unsaved changes to
        // each scheme survive switching back and forth.
        if (schemeIndex == SelectedScheme) return;
        StoreCurrentScheme();
        SelectedScheme = schemeIndex;
        LoadScheme(schemeIndex);
        // The change counts as dirty only while keys are enabled, because only then does the
        // selected scheme change the exported enabledKeyIndex.
        if (EnabledKey) SetKeyConfigDirty(true);
        PanelStatus = $"正在编辑方案 {schemeIndex + 1}";
        PanelStatusIsError = false;
    }

    /// <summary>
    /// Clears every normal key, fast flag and custom mapping of the visible scheme only. Other
    /// schemes keep their stored values.
    /// </summary>
    private void ResetCurrentScheme()
    {
        foreach (var item in SkillKeys.Concat(InventoryKeys))
        {
            item.Key = 0;
            item.Fast = false;
        }
        foreach (var item in CustomKeys)
        {
            item.Origin = 0;
            item.Target = 0;
        }
        SetKeyConfigDirty(true);
        ClearCapture();
        PanelStatus = $"方案 {SelectedScheme + 1} 已重置，点击应用后生效";
        PanelStatusIsError = false;
    }

    private void ResetMappings()
    {
        foreach (var item in CustomKeys)
        {
            item.Origin = 0;
            item.Target = 0;
        }
        SetKeyConfigDirty(true);
        ClearCapture();
        PanelStatus = "按键映射已清空，点击应用后生效";
        PanelStatusIsError = false;
    }

    private void SetAllFast(bool value)
    {
        foreach (GameplayHudNormalKeyItem item in SkillKeys.Concat(InventoryKeys)) item.Fast = value;
        SetKeyConfigDirty(true);
        PanelStatus = value ? "技能栏和背包栏已设为快捷施法" : "技能栏和背包栏已设为常规施法";
        PanelStatusIsError = false;
    }

    /// <summary>
    /// Clears any earlier capture first, so only one cell shows as capturing.
    /// </summary>
    private void BeginCapture(CaptureKind kind, int index)
    {
        ClearCapture();
        captureKind = kind;
        captureIndex = index;
        UpdateCaptureFlags();
        PanelStatus = "请按新键 · Esc 取消 · Backspace/Delete 清除";
        PanelStatusIsError = false;
    }

    private void AssignCapturedKey(int virtualKey)
    {
        // An unmodified quick-chat key cannot be bound to a normal key or a mapping source. A
        // mapping target is exempt from this check.
        if (virtualKey != 0 && captureKind != CaptureKind.CustomTarget &&
            platformConfig.quickChats.Any(item => item.key == virtualKey && item.modifiers == 0))
        {
            ClearCapture();
            PanelStatus = "该按键已被快捷喊话占用，请先在平台设置中修改";
            PanelStatusIsError = true;
            return;
        }

        GameplayHudCustomKeyItem customItem = captureKind is CaptureKind.CustomOrigin or CaptureKind.CustomTarget
            ? CustomKeys.FirstOrDefault(item => item.Index == captureIndex)
            : null;
        // A mapping's source and target must differ. Entering the same key as the opposite half is
        // rejected and the capture ends.
        if (virtualKey != 0 && customItem != null &&
            ((captureKind == CaptureKind.CustomOrigin && customItem.Target == virtualKey) ||
             (captureKind == CaptureKind.CustomTarget && customItem.Origin == virtualKey)))
        {
            ClearCapture();
            PanelStatus = "自定义映射的来源键和目标键不能相同";
            PanelStatusIsError = true;
            return;
        }

        // Runs before the assignment, so the key ends up bound only to the captured cell. Clearing
        // (key 0) skips the duplicate search.
        bool clearedDuplicate = virtualKey != 0 && ClearDuplicateKey(virtualKey);
        switch (captureKind)
        {
            case CaptureKind.Normal:
                GameplayHudNormalKeyItem normalItem = FindNormalKey(captureIndex);
                if (normalItem != null) normalItem.Key = virtualKey;
                break;
            case CaptureKind.CustomOrigin:
                if (customItem != null)
                {
                    customItem.Origin = virtualKey;
                    // Clearing one half of a custom mapping clears the other as well, which keeps
                    // rows either fully set or empty, as ValidateKeyConfig requires.
                    if (virtualKey == 0) customItem.Target = 0;
                }
                break;
            case CaptureKind.CustomTarget:
                if (customItem != null)
                {
                    customItem.Target = virtualKey;
                    if (virtualKey == 0) customItem.Origin = 0;
                }
                break;
        }

        SetKeyConfigDirty(true);
        ClearCapture();
        PanelStatus = virtualKey == 0
            ? "按键已清除"
            : clearedDuplicate
                ? $"已设置为 {FormatVirtualKey(virtualKey)}，并清除冲突绑定"
                : $"已设置为 {FormatVirtualKey(virtualKey)}";
        PanelStatusIsError = false;
    }

    /// <summary>
    /// Every normal cell holding the key is unbound, including the one being captured, which is
    /// reassigned right after. A custom row is skipped only when it is the row being captured in
    /// custom mode. Any other row using the key in either half loses both halves. Returns whether
    /// anything was cleared.
    /// </summary>
    private bool ClearDuplicateKey(int virtualKey)
    {
        bool cleared = false;
        foreach (GameplayHudNormalKeyItem item in SkillKeys.Concat(InventoryKeys))
        {
            if (item.Key == virtualKey)
            {
                item.Key = 0;
                cleared = true;
            }
        }

        foreach (GameplayHudCustomKeyItem item in CustomKeys)
        {
            if ((item.Index == captureIndex && captureKind is CaptureKind.CustomOrigin or CaptureKind.CustomTarget) ||
                item.Origin != virtualKey && item.Target != virtualKey) continue;
            item.Origin = 0;
            item.Target = 0;
            cleared = true;
        }
        return cleared;
    }

    private void ClearCapture()
    {
        captureKind = CaptureKind.None;
        captureIndex = 0;
        UpdateCaptureFlags();
    }

    private void UpdateCaptureFlags()
    {
        foreach (GameplayHudNormalKeyItem item in SkillKeys.Concat(InventoryKeys))
            item.IsCapturing = captureKind == CaptureKind.Normal && item.Index == captureIndex;
        foreach (GameplayHudCustomKeyItem item in CustomKeys)
        {
            item.IsOriginCapturing = captureKind == CaptureKind.CustomOrigin && item.Index == captureIndex;
            item.IsTargetCapturing = captureKind == CaptureKind.CustomTarget && item.Index == captureIndex;
        }
    }

    /// <summary>
    /// Coordinates are panel-relative. The tab strip spans x 12..528, with three 168-pixel tabs
    /// separated by 4-pixel gaps. For example, x = 200 gives tabX 188, which is KeyBindings, while
    /// x = 182 gives tabX 170, which lands in a gap and returns None.
    /// </summary>
    private GameHudPanelTarget HitTestFixedTarget(int x, int y)
    {
        if (x is >= 12 and < 528 && y is >= 8 and < 42)
        {
            int tabX = x - 12;
            return tabX is >= 0 and < 168
                ? GameHudPanelTarget.TabGameSettings
                : tabX is >= 172 and < 340
                    ? GameHudPanelTarget.TabKeyBindings
                    : tabX is >= 344 and < 512
                        ? GameHudPanelTarget.TabKeyMappings
                        : GameHudPanelTarget.None;
        }

        // The Cancel and Apply buttons are tested on every tab, before any tab-specific areas.
        if (y is >= 396 and < 428)
        {
            if (x is >= 376 and < 488) return GameHudPanelTarget.Cancel;
            if (x is >= 498 and < 610) return GameHudPanelTarget.Apply;
        }

        if (ActiveTab == GameplayHudTab.GameSettings && x is >= 12 and < 608)
        {
            if (y is >= 84 and < 122) return GameHudPanelTarget.ToggleLockMouse;
            if (y is >= 128 and < 166) return GameHudPanelTarget.ToggleAltEnter;
            if (y is >= 172 and < 210) return GameHudPanelTarget.ToggleTopmost;
        }
        else if (ActiveTab == GameplayHudTab.KeyBindings)
        {
            if (y is >= 56 and < 80)
            {
                if (x is >= 326 and < 400) return GameHudPanelTarget.ResetKeys;
                if (x is >= 404 and < 500) return GameHudPanelTarget.SetAllNormalCast;
                if (x is >= 504 and < 608) return GameHudPanelTarget.SetAllQuickCast;
            }
            if (y is >= 242 and < 284 && x is >= 310 and < 608) return GameHudPanelTarget.ToggleKeyEnabled;
            if (y is >= 316 and < 368)
            {
                if (x is >= 310 and < 404) return GameHudPanelTarget.Scheme1;
                if (x is >= 412 and < 506) return GameHudPanelTarget.Scheme2;
                if (x is >= 514 and < 608) return GameHudPanelTarget.Scheme3;
            }
        }
        else if (ActiveTab == GameplayHudTab.KeyMappings && y is >= 60 and < 86)
        {
            if (x is >= 374 and < 494) return GameHudPanelTarget.ToggleKeyEnabled;
            if (x is >= 504 and < 608) return GameHudPanelTarget.ResetMappings;
        }

        return GameHudPanelTarget.None;
    }

    /// <summary>
    /// Skill cells form a 4×3 grid of 149×42 cells starting at (12, 86). For example, (200, 140)
    /// gives column 1, row 1 and index 6, and it is not the fast part since 200 - 161 = 39 &lt;
    /// 107. Inventory cells form a 2×3 grid of 143×42 cells at (12, 242), numbered from 13. For
    /// (250, 300) that gives column 1, row 1 and index 16, with the fast part starting at x 256.
    /// </summary>
    private static bool TryHitNormalKey(int x, int y, out int index, out bool fastPart)
    {
        index = 0;
        fastPart = false;
        if (x is >= 12 and < 608 && y is >= 86 and < 212)
        {
            int column = Math.Min(3, (x - 12) / 149);
            int row = (y - 86) / 42;
            index = row * 4 + column + 1;
            fastPart = x - (12 + column * 149) >= 107;
            return index is >= 1 and <= 12;
        }
        if (x is >= 12 and < 298 && y is >= 242 and < 368)
        {
            int column = Math.Min(1, (x - 12) / 143);
            int row = (y - 242) / 42;
            index = 13 + row * 2 + column;
            int columnStart = 12 + (column + 1) * 143;
            fastPart = x >= columnStart - 42;
            return index is >= 13 and <= 18;
        }
        return false;
    }

    /// <summary>
    /// Rows are 46 pixels apart starting at y 94, and the last 2 pixels of each row are a gap. For
    /// example, y = 150 gives row 1 and index 2, while y = 138 falls in the gap. The x range
    /// 130..330 is the source cell and 380..580 is the target cell.
    /// </summary>
    private static bool TryHitCustomKey(int x, int y, out int index, out bool targetPart)
    {
        index = 0;
        targetPart = false;
        if (y is < 94 or >= 370) return false;
        int row = (y - 94) / 46;
        if (row is < 0 or >= 6 || y >= 94 + row * 46 + 44) return false;
        index = row + 1;
        if (x is >= 130 and < 330) return true;
        if (x is >= 380 and < 580)
        {
            targetPart = true;
            return true;
        }
        index = 0;
        return false;
    }

    /// <summary>
    /// Indexes 1..12 are looked up among skill keys and higher ones among inventory keys.
    /// </summary>
    private GameplayHudNormalKeyItem FindNormalKey(int index) => index <= 12
        ? SkillKeys.FirstOrDefault(item => item.Index == index)
        : InventoryKeys.FirstOrDefault(item => item.Index == index);

    private void ClearPanelPointer()
    {
        HoveredPanelTarget = GameHudPanelTarget.None;
        PressedPanelTarget = GameHudPanelTarget.None;
        ClearItemPointer();
    }

    private void ClearItemPointer()
    {
        foreach (var item in SkillKeys.Concat(InventoryKeys)) item.ClearPointer();
        foreach (var item in CustomKeys) item.ClearPointer();
    }

    /// <summary>
    /// An unloaded config gives a null snapshot, so a later cancel leaves key items alone.
    /// Otherwise the visible scheme is stored first so that the snapshot includes its current
    /// edits.
    /// </summary>
    private void CaptureKeyConfigSnapshot()
    {
        if (!IsKeyConfigLoaded)
        {
            snapshotPlatformConfig = null;
            return;
        }
        StoreCurrentScheme();
        snapshotPlatformConfig = ClonePlatformConfig(platformConfig);
        snapshotSelectedScheme = SelectedScheme;
        snapshotEnabledKey = EnabledKey;
        SetKeyConfigDirty(false);
    }

    /// <summary>
    /// Rebuilds all three collections with new items from the chosen scheme. Any previous items and
    /// their pointer or capture flags are discarded, so the capture flags are reapplied afterwards.
    /// </summary>
    private void LoadScheme(int schemeIndex)
    {
        schemeIndex = Math.Clamp(schemeIndex, 0, 2);
        KeyConfig config = platformConfig.KeyConfig[schemeIndex];
        SkillKeys.Clear();
        InventoryKeys.Clear();
        CustomKeys.Clear();

        for (int index = 1; index <= 18; index++)
        {
            // First() expects every index to exist, which holds because platformConfig is always a
            // normalized config.
            NormalKey key = config.normalKeys.First(item => item.index == index);
            var item = new GameplayHudNormalKeyItem(
                index,
                index <= 12 ? $"技能 {index}" : $"背包 {index - 12}",
                key.key,
                key.fast,
                OnItemVisualChanged);
            if (index <= 12) SkillKeys.Add(item);
            else InventoryKeys.Add(item);
        }

        for (int index = 1; index <= 6; index++)
        {
            CustomKey key = config.customKeys.First(item => item.index == index);
            CustomKeys.Add(new GameplayHudCustomKeyItem(index, key.origin, key.@new, OnItemVisualChanged));
        }

        UpdateCaptureFlags();
        VisualStateChanged?.Invoke();
    }

    /// <summary>
    /// Replaces the selected scheme with a fresh KeyConfig built from the visible items. This is
    /// the only path by which item edits reach platformConfig.
    /// </summary>
    private void StoreCurrentScheme()
    {
        if (platformConfig.KeyConfig.Count <= SelectedScheme) return;

        var config = new KeyConfig { onlyToHero = false };
        config.normalKeys.AddRange(SkillKeys.Concat(InventoryKeys).Select(item => new NormalKey
        {
            index = item.Index,
            key = item.Key,
            fast = item.Fast
        }));
        config.customKeys.AddRange(CustomKeys.Select(item => new CustomKey
        {
            index = item.Index,
            origin = item.Origin,
            @new = item.Target
        }));
        platformConfig.KeyConfig[SelectedScheme] = config;
    }

    /// <summary>
    /// Always yields 3 schemes with 18 normal keys and 6 custom mappings each, plus 8 quick chats.
    /// Duplicate indexes resolve to the last entry, and key codes are clamped to 0..255. Half-set
    /// mappings are emptied, modifiers keep only the low three bits, and chat text is cut to 84
    /// characters. A null source gives an all-empty config with keys disabled.
    /// </summary>
    private static PlatformConfig NormalizePlatformConfig(PlatformConfig source)
    {
        var output = new PlatformConfig
        {
            enabledKeyIndex = source?.enabledKeyIndex is >= 1 and <= 3 ? source.enabledKeyIndex : 0,
            quickChatEnabled = source?.quickChatEnabled ?? false
        };

        for (int schemeIndex = 0; schemeIndex < 3; schemeIndex++)
        {
            KeyConfig schemeSource = source?.KeyConfig?.ElementAtOrDefault(schemeIndex);
            var scheme = new KeyConfig { onlyToHero = false };
            for (int index = 1; index <= 18; index++)
            {
                NormalKey matches = schemeSource?.normalKeys?.LastOrDefault(key => key.index == index);
                scheme.normalKeys.Add(new NormalKey
                {
                    index = index,
                    key = Math.Clamp(matches?.key ?? 0, 0, 255),
                    fast = matches?.fast ?? false
                });
            }
            for (int index = 1; index <= 6; index++)
            {
                CustomKey matches = schemeSource?.customKeys?.LastOrDefault(key => key.index == index);
                int origin = Math.Clamp(matches?.origin ?? 0, 0, 255);
                int target = Math.Clamp(matches?.@new ?? 0, 0, 255);
                if ((origin == 0) != (target == 0)) { origin = 0; target = 0; }
                scheme.customKeys.Add(new CustomKey { index = index, origin = origin, @new = target });
            }
            output.KeyConfig.Add(scheme);
        }

        for (int index = 0; index < 8; index++)
        {
            QuickChat matches = source?.quickChats?.ElementAtOrDefault(index);
            output.quickChats.Add(new QuickChat
            {
                key = Math.Clamp(matches?.key ?? 0, 0, 255),
                modifiers = (matches?.modifiers ?? 0) & 0b111,
                content = matches?.content?.Substring(0, Math.Min(matches.content.Length, 84)) ?? string.Empty
            });
        }
        return output;
    }

    /// <summary>
    /// Cloning goes through normalization, so a clone has the same content shape as the source but
    /// built from new objects.
    /// </summary>
    private static PlatformConfig ClonePlatformConfig(PlatformConfig source) => NormalizePlatformConfig(source);

    private void SetKeyConfigDirty(bool value)
    {
        // Notifies only on a real change, so repeated dirty marks during editing stay cheap.
        if (keyConfigDirty == value) return;
        keyConfigDirty = value;
        RaisePropertyChanged(nameof(KeyConfigDirty));
        VisualStateChanged?.Invoke();
    }

    /// <summary>
    /// Passed to every item so that edits to individual cells also trigger an overlay redraw.
    /// </summary>
    private void OnItemVisualChanged()
    {
        VisualStateChanged?.Invoke();
    }

    public void MarkReturnRequested()
    {
        returnRequested = true;
        returnCommandFailed = false;
        NotifyReturnUiChanged();
    }

    public void RestoreReturnAfterCommandFailure()
    {
        // Only undoes a return that was actually requested. The failure flag then switches the
        // title to the retry message while the return state stays Ready.
        if (!returnRequested) return;
        returnRequested = false;
        returnCommandFailed = true;
        NotifyReturnUiChanged();
    }

    public void ApplyPluginState(GameHudReturnState state)
    {
        if (!Enum.IsDefined(state)) state = GameHudReturnState.Hidden;
        // When the state has not changed, the plugin report still clears a recorded command
        // failure.
        if (ReturnState != state) ReturnState = state;
        else if (returnCommandFailed)
        {
            returnCommandFailed = false;
            NotifyReturnUiChanged();
        }
    }

    public void ApplyArchiveStatus(GameHudArchiveState state, int remainingSeconds)
    {
        if (!Enum.IsDefined(state)) state = GameHudArchiveState.Hidden;
        // Remaining time is clamped to 0..3600 seconds. Repeated identical reports do not raise
        // notifications.
        remainingSeconds = Math.Clamp(remainingSeconds, 0, 60 * 60);
        if (archiveState == state && archiveRemainingSeconds == remainingSeconds) return;

        archiveState = state;
        archiveRemainingSeconds = remainingSeconds;
        NotifyReturnUiChanged();
    }

    public void ApplySessionState(GameSessionStateChangedDto update)
    {
        // Progress is kept only during the Ending phase, clamped to 0..100. Other phases clear it,
        // so the saving text falls back to the form without a percentage.
        int? progress = update.GlobalPhase == GameSessionPhase.Ending
            ? update.Progress is int value ? Math.Clamp(value, 0, 100) : null
            : null;
        GameEndReason? failure = sessionFailureReason;
        // A failure reason addressed to the current user, as given by DataManage.User, always wins
        // and sticks. A reason with uid 0 applies only until such a user-specific reason has
        // arrived.
        if (update.Uid == DataManage.User.uid && update.FailureReason.HasValue)
        {
            failure = update.FailureReason;
            hasLocalSessionFailureReason = true;
        }
        else if (update.Uid == 0 && update.FailureReason.HasValue && !hasLocalSessionFailureReason)
        {
            failure = update.FailureReason;
        }

        if (sessionPhase == update.GlobalPhase &&
            sessionFailureReason == failure &&
            endingProgress == progress)
        {
            return;
        }

        sessionPhase = update.GlobalPhase;
        sessionFailureReason = failure;
        endingProgress = progress;
        NotifyReturnUiChanged();
    }

    private string FormatSavingStatus() => endingProgress is int progress
        ? $"游戏已结束，正在保存存档 {progress}%"
        : "游戏已结束，正在保存存档...";

    private string FormatArchiveStatus() => archiveState switch
    {
        GameHudArchiveState.Connecting => "正在连接存档服务...",
        GameHudArchiveState.Synchronizing => archiveRemainingSeconds > 0
            ? $"存档同步中 {archiveRemainingSeconds}s"
            : "存档握手与数据对齐中...",
        GameHudArchiveState.Recovering => archiveRemainingSeconds > 0
            ? $"网络断开，正在等待存档恢复 {archiveRemainingSeconds}s"
            : "网络断开，正在等待存档恢复...",
        GameHudArchiveState.Saving => FormatSavingStatus(),
        GameHudArchiveState.Ready => "游戏已经结束...",
        GameHudArchiveState.Failed => "游戏已结束，存档保存异常",
        _ => null
    };

    /// <summary>
    /// The end-panel properties are computed rather than stored, so each of them is raised
    /// explicitly whenever an input to them changes.
    /// </summary>
    private void NotifyReturnUiChanged()
    {
        RaisePropertyChanged(nameof(IsEndPanelVisible));
        RaisePropertyChanged(nameof(IsStatusPanelVisible));
        RaisePropertyChanged(nameof(IsNetworkRecoveryPending));
        RaisePropertyChanged(nameof(IsStatusCritical));
        RaisePropertyChanged(nameof(EndTitle));
        RaisePropertyChanged(nameof(CanReturn));
        VisualStateChanged?.Invoke();
    }

    /// <summary>
    /// Key 0 means unbound and is shown as "未设置" ("not set"); other codes are formatted by
    /// KeyBindingText.
    /// </summary>
    internal static string FormatVirtualKey(int value) => value == 0 ? "未设置" : KeyBindingText.FormatKey(value);

    /// <summary>
    /// Wraps Prism's SetProperty so that a real change also raises VisualStateChanged. It returns
    /// false, without raising anything, when the value is unchanged.
    /// </summary>
    private bool SetVisualProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
    {
        if (!SetProperty(ref storage, value, propertyName)) return false;
        VisualStateChanged?.Invoke();
        return true;
    }
}
