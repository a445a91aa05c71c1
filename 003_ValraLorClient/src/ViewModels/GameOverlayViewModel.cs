/*
 * Drives an in-game WPF overlay showing room and map details, player cards and a loading
 * countdown. The constructor fixes the layout once: solo for one player, versus when players span
 * several team orders, cooperative otherwise, with players split into rows of at most five.
 * Runtime updates arrive through Apply for stage progress, UpdatePlayer for per-player state, and
 * SynchronizeLoadingCountdown and TickLoadingCountdown for a 180-second loading limit.
 * SetLoadingInputState can replace the countdown with a continue prompt, and the countdown methods
 * stand aside while that prompt is active. The shared fields loadingDeadline,
 * lastLoadingCountdownSeconds and loadingInputState tie these methods together.
 */
using ValraLor.Client.Services.GameplayHud;
using ValraLor.Client.Services.Overlay;
using ValraLor.ServerCommon;
using Prism.Mvvm;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace ValraLor.Client.ViewModels;

public sealed class GameOverlayViewModel : BindableBase
{
    private const int MaxPlayersPerRow = 5;
    private const int CriticalCountdownSeconds = 30;
    /// <summary>
    /// Brushes are frozen and shared by every instance; the countdown switches between them by
    /// remaining time.
    /// </summary>
    private static readonly Brush CountdownNormalBrush = CreateCountdownBrush(0x63, 0xC6, 0xFF);
    private static readonly Brush CountdownWarningBrush = CreateCountdownBrush(0xFA, 0xC4, 0x5C);
    private static readonly Brush CountdownCriticalBrush = CreateCountdownBrush(0xF4, 0x5C, 0x70);
    private static readonly Brush ContinuePromptBrush = CreateCountdownBrush(0xF4, 0xFA, 0xFF);
    private int stageIndex;
    private DateTimeOffset? loadingDeadline;
    private bool isLoadingCountdownVisible;
    private GameHudLoadingInputState loadingInputState;
    private readonly Dictionary<int, GameOverlayPlayerViewModel> playersByUid = [];
    /// <summary>
    /// Last rendered second; -1 forces the next tick to redraw even if the second has not changed.
    /// </summary>
    private int lastLoadingCountdownSeconds = -1;
    private string loadingCountdownText = "03:00";
    private Brush loadingCountdownBrush = CountdownNormalBrush;

    public ObservableCollection<GameOverlayPlayerViewModel> Players { get; } = [];

    public GameOverlayViewModel(GameOverlayLaunchContext context)
    {
        RoomName = string.IsNullOrWhiteSpace(context.RoomName) ? "平台对战房间" : context.RoomName;
        MapName = string.IsNullOrWhiteSpace(context.MapName) ? "Warcraft III" : context.MapName;
        // Versions without a leading v or V get one, so "1.2" becomes "v1.2" while "V1.2" is kept
        // as is.
        MapVersion = string.IsNullOrWhiteSpace(context.MapVersion)
            ? "版本未知"
            : context.MapVersion.StartsWith("v", StringComparison.OrdinalIgnoreCase)
                ? context.MapVersion
                : "v" + context.MapVersion;
        MapAuthor = string.IsNullOrWhiteSpace(context.MapAuthor) ? "作者未知" : context.MapAuthor;
        MapImagePath = context.MapImagePath ?? string.Empty;
        // Players are ordered by team, then slot, so rows and teams keep that order. A repeated
        // Uid would leave only the later model in the lookup.
        foreach (GameOverlayPlayerInfo player in context.Players
            .OrderBy(player => player.TeamOrder)
            .ThenBy(player => player.SlotOrder))
        {
            var model = new GameOverlayPlayerViewModel(player);
            Players.Add(model);
            playersByUid[player.Uid] = model;
        }
        PlayerCountText = $"{Players.Count} 位玩家";
        IGrouping<int, GameOverlayPlayerViewModel>[] teamGroups = [.. Players
            .GroupBy(player => player.TeamOrder)
            .OrderBy(group => group.Key)];
        // With zero players there are no team groups, so the layout is cooperative with no rows;
        // Players[0] is read only when exactly one player exists.
        LayoutKind = Players.Count == 1
            ? GameOverlayLayoutKind.Solo
            : teamGroups.Length > 1
                ? GameOverlayLayoutKind.Versus
                : GameOverlayLayoutKind.Cooperative;
        SoloPlayer = LayoutKind == GameOverlayLayoutKind.Solo ? Players[0] : null;
        PlayerRows = LayoutKind == GameOverlayLayoutKind.Cooperative
            ? BuildRows(Players)
            : [];
        if (LayoutKind == GameOverlayLayoutKind.Versus)
        {
            var teams = new List<GameOverlayTeamViewModel>(teamGroups.Length);
            for (var index = 0; index < teamGroups.Length; index++)
            {
                GameOverlayPlayerViewModel[] teamPlayers = [.. teamGroups[index]];
                teams.Add(new GameOverlayTeamViewModel(
                    BuildRows(teamPlayers),
                    index > 0));
            }
            Teams = teams;
        }
        else
        {
            Teams = [];
        }
    }

    public string RoomName { get; }

    public string MapName { get; }

    public string MapVersion { get; }

    public string MapAuthor { get; }

    public string MapImagePath { get; }

    public string PlayerCountText { get; }

    public GameOverlayLayoutKind LayoutKind { get; }

    public bool IsSoloLayout => LayoutKind == GameOverlayLayoutKind.Solo;

    public bool IsCooperativeLayout => LayoutKind == GameOverlayLayoutKind.Cooperative;

    public bool IsVersusLayout => LayoutKind == GameOverlayLayoutKind.Versus;

    public GameOverlayPlayerViewModel? SoloPlayer { get; }

    public IReadOnlyList<GameOverlayPlayerRowViewModel> PlayerRows { get; }

    public IReadOnlyList<GameOverlayTeamViewModel> Teams { get; }

    public int StageIndex
    {
        get => stageIndex;
        private set => SetProperty(ref stageIndex, value);
    }

    public string LoadingCountdownText
    {
        get => loadingCountdownText;
        private set => SetProperty(ref loadingCountdownText, value);
    }

    public Brush LoadingCountdownBrush
    {
        get => loadingCountdownBrush;
        private set => SetProperty(ref loadingCountdownBrush, value);
    }

    public bool IsLoadingCountdownVisible
    {
        get => isLoadingCountdownVisible;
        private set => SetProperty(ref isLoadingCountdownVisible, value);
    }

    public bool IsLoadingInputPrompt
    {
        // && binds tighter than ||: the prompt shows for PressAnyKey, or for LocalConfirmed only
        // when other players are still expected.
        get => loadingInputState == GameHudLoadingInputState.PressAnyKey ||
               loadingInputState == GameHudLoadingInputState.LocalConfirmed && Players.Count > 1;
    }

    /// <summary>
    /// Stages only move forward; an update with a lower stage value than the current one is
    /// ignored, and reaching Completed marks every player completed.
    /// </summary>
    public void Apply(GameOverlayStage stage)
    {
        if ((int)stage < StageIndex)
        {
            return;
        }

        StageIndex = (int)stage;
        if (stage == GameOverlayStage.Completed)
        {
            foreach (GameOverlayPlayerViewModel player in Players)
            {
                player.MarkCompleted();
            }
        }
    }

    public void UpdatePlayer(GameSessionStateChangedDto state)
    {
        // Uid 0 and uids not in this room are ignored.
        if (state.Uid == 0 || !playersByUid.TryGetValue(state.Uid, out var player))
        {
            return;
        }
        player.Apply(state);
    }

    /// <summary>
    /// Outside the loading phase the deadline is cleared, and the countdown is hidden unless an
    /// input prompt is using it.
    /// </summary>
    public void SynchronizeLoadingCountdown(GameSessionPhase phase, int elapsedSeconds)
    {
        if (phase != GameSessionPhase.Loading)
        {
            loadingDeadline = null;
            lastLoadingCountdownSeconds = -1;
            if (!IsLoadingInputPrompt)
            {
                IsLoadingCountdownVisible = false;
            }
            return;
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Example: 45 elapsed seconds give 135 remaining, so the deadline is now plus 135 seconds.
        // Negative elapsed counts as 0.
        var remainingSeconds = Math.Clamp(
            180 - Math.Max(0, elapsedSeconds),
            0,
            180);
        DateTimeOffset candidateDeadline = now.AddSeconds(remainingSeconds);
        // A visible countdown only ever moves its deadline earlier, so later server reports cannot
        // make the timer jump back up.
        if (!IsLoadingCountdownVisible ||
            loadingDeadline is null ||
            candidateDeadline < loadingDeadline.Value)
        {
            loadingDeadline = candidateDeadline;
        }
        IsLoadingCountdownVisible = true;
        if (!IsLoadingInputPrompt)
        {
            TickLoadingCountdown(now);
        }
    }

    public void SetLoadingInputState(GameHudLoadingInputState state)
    {
        if (loadingInputState == state)
        {
            return;
        }

        loadingInputState = state;
        RaisePropertyChanged(nameof(IsLoadingInputPrompt));
        // Resets the dedupe so that leaving the prompt redraws the countdown at once.
        lastLoadingCountdownSeconds = -1;
        if (IsLoadingInputPrompt)
        {
            LoadingCountdownText = state == GameHudLoadingInputState.PressAnyKey
                ? "按任意键继续"
                : "本机已确认，等待其他玩家确认";
            LoadingCountdownBrush = ContinuePromptBrush;
            IsLoadingCountdownVisible = true;
        }
        else if (loadingDeadline is null)
        {
            IsLoadingCountdownVisible = false;
        }
        else
        {
            IsLoadingCountdownVisible = true;
            TickLoadingCountdown(DateTimeOffset.UtcNow);
        }
    }

    public void TickLoadingCountdown(DateTimeOffset now)
    {
        // Does nothing while a prompt is shown, while hidden, or before a deadline exists.
        if (IsLoadingInputPrompt || !IsLoadingCountdownVisible || loadingDeadline is null)
        {
            return;
        }

        TimeSpan remaining = loadingDeadline.Value - now;
        // Rounded down and clamped to 0 to 180, so a passed deadline shows 00:00.
        int remainingSeconds = Math.Clamp((int)Math.Floor(remaining.TotalSeconds), 0, 180);
        if (remainingSeconds == lastLoadingCountdownSeconds)
        {
            return;
        }
        lastLoadingCountdownSeconds = remainingSeconds;
        // Example: 135 seconds renders as "02:15" in the warning brush, since it is above 30 but
        // at most 90.
        var countdownText = $"{remainingSeconds / 60:00}:{remainingSeconds % 60:00}";
        LoadingCountdownText = remainingSeconds <= CriticalCountdownSeconds
            ? countdownText + " · 即将取消"
            : countdownText;
        LoadingCountdownBrush = remainingSeconds <= CriticalCountdownSeconds
            ? CountdownCriticalBrush
            : remainingSeconds <= 90
                ? CountdownWarningBrush
                : CountdownNormalBrush;
    }

    /// <summary>
    /// Splits players into rows of MaxPlayersPerRow, so 7 players give rows of 5 and 2. A lone row
    /// is marked to center its contents.
    /// </summary>
    private static IReadOnlyList<GameOverlayPlayerRowViewModel> BuildRows(
        IEnumerable<GameOverlayPlayerViewModel> players)
    {
        var rows = new List<GameOverlayPlayerRowViewModel>();
        var current = new List<GameOverlayPlayerViewModel>(MaxPlayersPerRow);
        foreach (GameOverlayPlayerViewModel player in players)
        {
            current.Add(player);
            if (current.Count == MaxPlayersPerRow)
            {
                rows.Add(new GameOverlayPlayerRowViewModel(current.ToArray(), false));
                current.Clear();
            }
        }
        if (current.Count > 0)
        {
            rows.Add(new GameOverlayPlayerRowViewModel(current.ToArray(), false));
        }
        if (rows.Count == 1)
        {
            rows[0] = rows[0] with { CenterContents = true };
        }
        return rows;
    }

    private static Brush CreateCountdownBrush(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        // Freezing makes the brush immutable, which lets the static instances be shared across
        // threads.
        brush.Freeze();
        return brush;
    }
}
