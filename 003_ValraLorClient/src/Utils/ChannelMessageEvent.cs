/*
 * Declares Prism pub/sub events that components use to signal each other: map, rate and room
 * changes with no payload; download reminder snapshots and removals by id; and task progress and
 * snapshot invalidation.
 */
using Prism.Events;
using System;
using System.Collections.Concurrent;
using System.Windows.Media;

namespace ValraLor.Client.Utils
{
    /// <summary>
    /// 地图切换通知事件
    /// </summary>
    public sealed class MapUpdatedEvent : PubSubEvent { }

    /// <summary>
    /// 倍率变动通知事件
    /// </summary>
    public sealed class UpdateRateEvent : PubSubEvent { }

    /// <summary>
    /// 房间关闭通知事件
    /// </summary>
    public sealed class RoomCloseEvent : PubSubEvent { }

    /// <summary>
    /// 下载进度提醒窗口使用的进度快照。
    /// </summary>
    public sealed class DownloadReminderUpsertEvent : PubSubEvent<DownloadReminderPayload> { }

    /// <summary>
    /// 跨窗口领取下载文件后，关闭对应提醒窗口。
    /// </summary>
    public sealed class DownloadReminderRemoveEvent : PubSubEvent<int> { }

    /// <summary>
    /// An immutable snapshot built with init-only setters; the text fields default to empty rather
    /// than null.
    /// </summary>
    public sealed class DownloadReminderPayload
    {
        public int MapId { get; init; }
        public string Name { get; init; } = string.Empty;
        public ImageSource? ResourceIcon { get; init; }
        public string Total { get; init; } = string.Empty;
        public int Progress { get; init; }
        public string ProgressText { get; init; } = string.Empty;
        public string Speed { get; init; } = string.Empty;
    }

    /// <summary>
    /// Carries a pair of integers.
    /// </summary>
    public sealed class TaskProgressUpdateEvent : PubSubEvent<Tuple<int, int>> { }

    public sealed class TaskSnapshotInvalidatedEvent : PubSubEvent<int> { }
}
