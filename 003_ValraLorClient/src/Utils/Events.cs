/*
 * Declares the Prism pub/sub event types that the client passes through the shared event
 * aggregator. Each class holds no logic and only fixes the payload type for its channel.
 * Publishers call GetEvent<T>().Publish with that payload, and subscribers register through
 * GetEvent<T>().Subscribe. Because these events are the only link between publisher and
 * subscriber, changing a payload type means updating both ends together.
 */
using System;
using System.Collections.Concurrent;

using ValraLor.Client.Diagnostics;
using ValraLor.Client.Models;
using ValraLor.Client.ViewModels;
using ValraLor.ServerCommon;
using System.Windows;
using System.Windows.Controls;
using Microsoft.AspNetCore.SignalR.Client;
using Prism.Events;
using FriendMessage = ValraLor.Client.Models.FriendMessage;
using GameRoom = ValraLor.Client.Models.GameRoom;

namespace ValraLor.Client.Utils;

/// <summary>
/// 聊天界面,全局事件
/// </summary>
public sealed class FriendMessageEvent : PubSubEvent<FriendMessage>;

/// <summary>
/// 地图更新后选中首项，刷新历史记录
/// </summary>
public sealed class MainMapHistoryEvent : PubSubEvent;

/// <summary>
/// 地图收藏状态变更后刷新首页收藏列表。
/// </summary>
public sealed class MapFavoriteChangedEvent : PubSubEvent;

/// <summary>
/// 房间存在事件,用于检测房间是否被其他人删除
/// </summary>
public sealed class ExistRoomEvent : PubSubEvent;

/// <summary>
/// 关闭设置界面
/// </summary>
public sealed class SaveSettingEvent : PubSubEvent;

/// <summary>
/// 游戏启动事件
/// </summary>
public sealed class GameStartEvent : PubSubEvent<Tuple<byte[], string, int, string, int>>
{
    /// <summary>
    /// An empty explicit constructor; the payload is a five-item tuple whose parts are not read in
    /// this file.
    /// </summary>
    public GameStartEvent()
    {
    }
}

/// <summary>
/// 服务端游戏会话状态变更，客户端需按会话状态单向投影本地游戏控制。
/// </summary>
public sealed class GameSessionStateChangedEvent : PubSubEvent<GameSessionStateChangedDto>;

/// <summary>
/// CS 回到房间事件
/// </summary>
public sealed class GameReturnStateChangedEvent : PubSubEvent;

/// <summary>
/// CS 本机联网失败事件
/// </summary>
public sealed class LocalGameNetworkFailedEvent : PubSubEvent<(GameSessionRef session, string reason)>;

/// <summary>
/// 房间聊天事件
/// </summary>
public sealed class RoomMessageEvent : PubSubEvent<Tuple<int, string>>;

/// <summary>
/// 房间系统消息事件
/// </summary>
public sealed class RoomSystemMessageEvent : PubSubEvent<RoomSystemMessageDto>;

/// <summary>
/// 游戏房间更新事件
/// </summary>
public sealed class RoomUpdateEvent : PubSubEvent<GameRoom>;

/// <summary>
/// The payload is a pair of ints that this declaration does not interpret.
/// </summary>
public sealed class RoomPlayerNetworkLatencyUpdatedEvent : PubSubEvent<Tuple<int, int>>;

public sealed class RoomPlayerNetworkQualityUpdatedEvent : PubSubEvent<GameNetworkQualityDto>;

/// <summary>
/// Carries a RoomKickDto unchanged from publisher to subscribers.
/// </summary>
public sealed class RoomKickEvent : PubSubEvent<RoomKickDto>;

/// <summary>
/// The payload is a single int.
/// </summary>
public sealed class MapNmd5UpdateEvent : PubSubEvent<int>;
