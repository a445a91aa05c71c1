/*
 * View models for an in-game overlay that lays players out in teams and rows and shows each
 * player's loading state. Each player view model takes fixed profile data at construction and then
 * receives session updates through Apply. Progress and milestone only ever move forward, so stale
 * or out-of-order updates cannot roll a player back. Changing Progress also raises change
 * notifications for the display properties derived from it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using ValraLor.Client.Services.Overlay;
using ValraLor.Client.Utils;
using ValraLor.ServerCommon;
using Prism.Mvvm;

namespace ValraLor.Client.ViewModels;

public sealed record GameOverlayPlayerRowViewModel(
    IReadOnlyList<GameOverlayPlayerViewModel> Players,
    bool CenterContents);

public sealed record GameOverlayTeamViewModel(
    IReadOnlyList<GameOverlayPlayerRowViewModel> Rows,
    bool ShowVersusSeparator);

public sealed class GameOverlayPlayerViewModel : BindableBase
{
    private static readonly Brush HealthyBrush = CreateBrush(60, 220, 140);
    private static readonly Brush LoadingBrush = CreateBrush(86, 190, 245);
    private static readonly Brush MutedBrush = CreateBrush(143, 157, 178);
    private static readonly Brush[] TeamBrushes =
    [
        CreateBrush(63, 88, 111),
        CreateBrush(81, 58, 66),
        CreateBrush(82, 72, 103),
        CreateBrush(58, 93, 82),
        CreateBrush(103, 84, 61)
    ];

    private int progress;
    private PlayerMilestone? milestone;
    private string statusText = "准备中";
    private Brush statusBrush = MutedBrush;

    public GameOverlayPlayerViewModel(GameOverlayPlayerInfo player)
    {
        Uid = player.Uid;
        NickName = string.IsNullOrWhiteSpace(player.NickName)
            ? $"玩家 {player.Uid}"
            : player.NickName;
        AvatarPath = player.AvatarPath ?? string.Empty;
        Avatar = PlatformAvatarImages.Get(
            player.PlatformAvatar,
            player.AvatarMd5);
        GroupIconPath = string.IsNullOrWhiteSpace(player.GroupIconPath)
            ? null
            : player.GroupIconPath;
        // A map level below 1 is shown as level 1, so a level of 0 displays as "LV1".
        MapLevelText = $"LV{Math.Max(1, player.MapLevel)}";
        TeamOrder = player.TeamOrder;
        // Masking off the sign bit keeps the index non-negative for negative orders: TeamOrder 7
        // gives 7 % 5 = 2, and -1 becomes int.MaxValue, which also gives 2.
        TeamAccent = TeamBrushes[(player.TeamOrder & int.MaxValue) % TeamBrushes.Length];
    }

    public int Uid { get; }

    public string NickName { get; }

    public string AvatarPath { get; }

    public ImageSource Avatar { get; }

    public string? GroupIconPath { get; }

    public string MapLevelText { get; }

    public int TeamOrder { get; }

    public Brush TeamAccent { get; }

    public int Progress
    {
        get => progress;
        private set
        {
            // SetProperty returns false when the value is unchanged, so the derived properties are
            // only re-notified after a real change.
            if (!SetProperty(ref progress, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(ProgressText));
            RaisePropertyChanged(nameof(ProgressBrush));
            RaisePropertyChanged(nameof(IsLoaded));
        }
    }

    public string ProgressText => $"{Progress}%";

    public Brush ProgressBrush => Progress switch
    {
        >= 100 => HealthyBrush,
        > 0 => LoadingBrush,
        _ => MutedBrush
    };

    public bool IsLoaded => Progress >= 100;

    public string StatusText
    {
        get => statusText;
        private set => SetProperty(ref statusText, value);
    }

    public Brush StatusBrush
    {
        get => statusBrush;
        private set => SetProperty(ref statusBrush, value);
    }

    public void Apply(GameSessionStateChangedDto state)
    {
        // A milestone is stored only if none is stored yet or it is higher in enum order, so a
        // null or lower milestone is ignored.
        if (state.Milestone.HasValue && (!milestone.HasValue || state.Milestone.Value > milestone.Value))
        {
            milestone = state.Milestone.Value;
        }

        if (state.Progress.HasValue)
        {
            // The incoming value is clamped to 0..100 and can only raise progress: from 40, an
            // update of 30 keeps 40 and an update of 150 gives 100.
            Progress = Math.Max(Progress, Math.Clamp(state.Progress.Value, 0, 100));
        }

        // When no milestone is stored, the lifted comparison is false and only progress decides.
        if (milestone >= PlayerMilestone.Loaded || Progress >= 100)
        {
            Progress = 100;
            SetStatus("即将进入", HealthyBrush);
            return;
        }

        // The player shows as loading if the whole session is loading, any progress exists, or the
        // map-ready milestone has been reached.
        if (state.GlobalPhase == GameSessionPhase.Loading ||
            Progress > 0 ||
            milestone >= PlayerMilestone.MapReady)
        {
            SetStatus("加载中", LoadingBrush);
            return;
        }

        SetStatus("准备中", MutedBrush);
    }

    /// <summary>
    /// Forces the same final state as Apply's loaded branch but leaves the stored milestone
    /// unchanged.
    /// </summary>
    public void MarkCompleted()
    {
        Progress = 100;
        SetStatus("即将进入", HealthyBrush);
    }

    private void SetStatus(string text, Brush brush)
    {
        StatusText = text;
        StatusBrush = brush;
    }

    private static Brush CreateBrush(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        // Freezing makes the brush immutable, so the static instances can be shared across threads
        // and windows.
        brush.Freeze();
        return brush;
    }
}
