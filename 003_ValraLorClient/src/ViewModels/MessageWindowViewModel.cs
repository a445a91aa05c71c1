/*
 * View model for a Prism dialog that shows a tabbed chat window: it keeps the open conversations
 * in ActiveChats, and `to` holds the uid of the selected one. Each selection change first loads
 * the newest page of that conversation from the local FreeSql database, then reconciles it with
 * the server through the SignalR hub and writes the result back. Sending a message, paging older
 * history and incoming FriendMessageEvent notifications all update the shared Messages list.
 * LoadMessagesAsync and LoadMoreMessagesAsync share the isLoadingMessages guard, and each rechecks
 * `to` after every await so that results for a conversation the user has left are dropped. The
 * event subscriptions made in the constructor stay active until OnDialogClosed removes them.
 */
using ValraLor.Client.Models;
using ValraLor.Client.Utils;
using Microsoft.AspNetCore.SignalR.Client;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;

namespace ValraLor.Client.ViewModels
{
    internal class MessageWindowViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// One page size is used for the local query, the server sync, history paging and the
        /// HasMoreHistory threshold.
        /// </summary>
        private const int MessagePageSize = 50;
        /// <summary>
        /// Shared by both loaders, so only one load runs at a time; a second call returns at once
        /// rather than waiting.
        /// </summary>
        private bool isLoadingMessages;
        /// <summary>
        /// Set by CloseChatCommand before it removes the selected tab. If SelectedChat then becomes
        /// null while this chat is still open, the setter selects this chat instead of leaving
        /// nothing selected.
        /// </summary>
        private ClientUser pendingSelectedChat;

        #region 属性

        public MainWindowViewModel Shell => MainWindowViewModel.Current;

        /// <summary>
        /// 消息列表集合
        /// </summary>
        private ObservableCollection<FriendMessage> messages = [];

        private bool hasMoreHistory = true;
        private string loadMoreText = "查看更多消息";
        private ObservableCollection<ClientUser> activeChats = new();
        private ClientUser selectedChat;
        /// <summary>
        /// Returns the larger of two estimates: the newline count plus one, and length / 40 + 1.
        /// For "a\nb" that is max(2, 1) = 2; for 85 characters with no newline it is max(1, 3) = 3;
        /// for an empty string it is 1. SendMessage rejects text whose estimate is above 19.
        /// </summary>
        public static int EstimateLineCount(string s)
        {
            int newlineLineCount = 1;
            int lengthLineCount; // 行
            foreach (var ch in s)
            {
                if (ch == '\n')
                {
                    newlineLineCount++;
                }
            }
            lengthLineCount = s.Length / 40 + 1;
            if (newlineLineCount > lengthLineCount)
            {
                return newlineLineCount;
            }
            else
            {
                return lengthLineCount;
            }


        }
        /// <summary>
        /// Uid of the conversation being shown. The loaders capture it before awaiting and compare
        /// it afterwards to detect a switch.
        /// </summary>
        private int to { get; set; }

        /// <summary>
        /// Looks only in the contact list, so a chat built by CreateFallbackChat yields null here.
        /// </summary>
        public ClientUser CurrentUser => MainWindowViewModel.contact.FirstOrDefault(x => x.uid == to);
        public ObservableCollection<ClientUser> ActiveChats
        {
            get => activeChats;
            set => SetProperty(ref activeChats, value);
        }

        public ClientUser SelectedChat
        {
            get => selectedChat;
            set
            {
                // The body runs only when the value really changes, so reselecting the same chat
                // does not reload it.
                if (SetProperty(ref selectedChat, value))
                {
                    if (value == null)
                    {
                        if (pendingSelectedChat != null && ActiveChats.Contains(pendingSelectedChat))
                        {
                            var nextChat = pendingSelectedChat;
                            pendingSelectedChat = null;
                            // Background priority defers the reselection until the current change
                            // has finished. The return skips the notifications because the
                            // deferred set raises them itself.
                            Application.Current.Dispatcher.BeginInvoke(() =>
                            {
                                SelectedChat = nextChat;
                            }, DispatcherPriority.Background);
                            return;
                        }

                        RaisePropertyChanged(nameof(CurrentUser));
                        RaisePropertyChanged(nameof(IsSystemChatSelected));
                        RaisePropertyChanged(nameof(CanSendMessage));
                        return;
                    }

                    pendingSelectedChat = null;
                    to = value.uid;
                    // The unread count is cleared locally right away. The read-marking call is not
                    // awaited, so its failures do not surface here.
                    value.UnreadCount = 0;
                    MarkConversationAsReadAsync(value.uid);
                    if (value.uid == SystemMessageConstants.SystemUid)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // ToList snapshots the matching ids so that RemoveReminderById does
                            // not change Reminders while it is being enumerated.
                            MainWindowViewModel.Current?.Reminders.Where(x => x.Id.StartsWith(MainWindowViewModel.SystemMessageReminderPrefix)).Select(x => x.Id).ToList().ForEach(x => MainWindowViewModel.RemoveReminderById(x));
                        });
                    }
                    RaisePropertyChanged(nameof(CurrentUser));
                    RaisePropertyChanged(nameof(IsSystemChatSelected));
                    RaisePropertyChanged(nameof(CanSendMessage));
                    
                    Title = value.nickName ?? "";
                    // Not awaited. If a load is already running, this call returns at once, and
                    // the running load's finally block sees the changed `to` and reloads.
                    LoadMessagesAsync();
                }
            }
        }

        private string sendtext = string.Empty;
        public string SendText
        {
            get { return sendtext; }
            set { SetProperty(ref sendtext, value); }
        }

        public bool IsSystemChatSelected => SelectedChat?.uid == SystemMessageConstants.SystemUid;

        /// <summary>
        /// The system reminder conversation is read-only.
        /// </summary>
        public bool CanSendMessage => !IsSystemChatSelected;
        public ObservableCollection<FriendMessage> Messages
        {
            get { return messages; }
            set { SetProperty(ref messages, value); }
        }

        public bool HasMoreHistory
        {
            get => hasMoreHistory;
            set => SetProperty(ref hasMoreHistory, value);
        }

        public string LoadMoreText
        {
            get => loadMoreText;
            set => SetProperty(ref loadMoreText, value);
        }

        private string _title = string.Empty;
        /// <summary>
        /// 同Title
        /// </summary>
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        
        #endregion

        #region events

        public event Action<IDialogResult> RequestClose;

        #endregion

        #region helper

        /// <summary>
        /// Placeholder for a uid that is neither a contact nor an open tab; the system uid gets its
        /// own name and an online status.
        /// </summary>
        private static ClientUser CreateFallbackChat(int uid) => new()
        {
            uid = uid,
            nickName = uid == SystemMessageConstants.SystemUid ? "系统提醒" : $"用户 {uid}",
            status = uid == SystemMessageConstants.SystemUid ? ClientUserStatus.在线 : ClientUserStatus.离线,
            avatarMd5 = string.Empty,
            group = UserGroup.普通,
            UnreadCount = 0
        };

        /// <summary>
        /// Resolution order: contact list first, then an already open tab, then a new placeholder.
        /// </summary>
        private ClientUser ResolveChatUser(int uid) =>
            MainWindowViewModel.contact.FirstOrDefault(x => x.uid == uid)
            ?? ActiveChats.FirstOrDefault(x => x.uid == uid)
            ?? CreateFallbackChat(uid);

        /// <summary>
        /// Adds a tab when none exists for the uid. When a tab holds an object other than the
        /// contact entry for that uid (such as a placeholder), the tab is replaced in place with
        /// the contact, so bindings see the contact's data.
        /// </summary>
        private void EnsureChatAvailable(int uid, bool selectChat)
        {
            var resolvedChat = ResolveChatUser(uid);
            var openedChat = ActiveChats.FirstOrDefault(x => x.uid == uid);

            if (openedChat == null)
            {
                ActiveChats.Add(resolvedChat);
                openedChat = resolvedChat;
            }
            else if (!ReferenceEquals(openedChat, resolvedChat) && MainWindowViewModel.contact.Any(x => x.uid == uid))
            {
                var index = ActiveChats.IndexOf(openedChat);
                ActiveChats[index] = resolvedChat;
                openedChat = resolvedChat;
            }

            if (selectChat)
            {
                SelectedChat = openedChat;
            }
        }
        #endregion

        #region commands

        /// <summary>
        /// 发送文本消息
        /// </summary>
        public DelegateCommand<string> SendMessage
        {
            // A new command instance is built on every get. Validation happens in order: empty
            // text, more than 250 characters, then an estimated line count above 19. Each failure
            // shows "MyDialog" with a message and stops.
            get => new(async (s) =>
            {
                if (IsSystemChatSelected)
                {
                    return;
                }
                SendText = s;
                if (SendText.Length == 0)
                {
                    DialogParameters parameters = new()
                    {
                        { "data", "不允许发送空消息" }
                    };
                    dialogService.ShowDialog("MyDialog", parameters, null);
                    return;
                }
                else if (SendText.Length > 250)
                {
                    DialogParameters parameters = new()
                    {
                        { "data", "消息超过字数限制" }
                    };
                    dialogService.ShowDialog("MyDialog", parameters, null);
                    return;
                }
                else if (EstimateLineCount(s) > 19)
                {
                    DialogParameters parameters = new()
                    {
                        { "data", "超出发送行数限制" }
                    };
                    dialogService.ShowDialog("MyDialog", parameters, null);
                    return;
                }

                // Captures the recipient before the await, so a reply arriving after a tab switch
                // still records the right conversation.
                var myMessage = new FriendMessage
                {
                    from = DataManage.User.uid,
                    to = this.to,
                    message = SendText,
                    isRead = true // 自己发送的消息都是已读
                };

                // 调用 Invoke 等待结果，并获取返回的 ID
                var result = await MySignalr.Invoke<Tuple<long, DateTime>>(DataManage.Hub, "SendMessage", myMessage.message, myMessage.to);

                // The hub returns the server-assigned id and timestamp, which become the local
                // message's key and time.
                myMessage.time = result.Item2;
                myMessage.id = result.Item1; // 赋值给本地对象

                // 更新 UI
                if (myMessage.to == to)
                {
                    // Added only if the user is still on the recipient's conversation.
                    Messages.Add(myMessage);
                }
                SendText = "";

                // 插入时带上 ID
                db.InsertOrUpdate<FriendMessage>().SetSource(myMessage).ExecuteAffrows();

                // 发送通知
                _eventAggregator.GetEvent<FriendMessageEvent>().Publish(myMessage);
            });
        }

        /// <summary>
        /// 加载更多历史消息按钮
        /// </summary>
        public DelegateCommand LoadMoreMessagesCommand => new(async () =>
        {
            await LoadMoreMessagesAsync();
        });

        /// <summary>
        /// Closes a tab and picks the neighbour to select: the tab to the right, or the one to the
        /// left when the closed tab is last. With three tabs, closing index 0 selects index 1, and
        /// closing index 2 also selects index 1.
        /// </summary>
        public DelegateCommand<ClientUser> CloseChatCommand => new((user) =>
        {
            if (user != null && ActiveChats.Contains(user))
            {
                var closedIndex = ActiveChats.IndexOf(user);
                ClientUser nextChat = null;

                if (ReferenceEquals(SelectedChat, user) && ActiveChats.Count > 1)
                {
                    var nextIndex = closedIndex < ActiveChats.Count - 1 ? closedIndex + 1 : closedIndex - 1;
                    nextChat = ActiveChats[nextIndex];
                    // Recorded before Remove so the setter can restore the neighbour if the
                    // removal clears SelectedChat first.
                    pendingSelectedChat = nextChat;
                }

                ActiveChats.Remove(user);

                if (ReferenceEquals(SelectedChat, user))
                {
                    // nextChat is null when the closed tab was the only one.
                    SelectedChat = nextChat;
                }

                if (!ActiveChats.Any())
                {
                    pendingSelectedChat = null;
                    // Closing the last tab closes the whole dialog.
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
                }
            }
        });

        #endregion

        public MessageWindowViewModel(IFreeSql sql, IEventAggregator eventAggregator, IDialogService dialogService)
        {
            db = sql;
            _eventAggregator = eventAggregator;
            // Opening a chat from elsewhere adds its tab if needed and selects it on the UI
            // thread.
            _openMessageSubscriptionToken = _eventAggregator.GetEvent<OpenMessageWindowEvent>().Subscribe(n =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    EnsureChatAvailable(n, true);
                });
            });
            // Subscribes with a strong reference and on the publisher thread, so every UI change
            // is marshalled through the Dispatcher.
            _subscriptionToken = _eventAggregator
                    .GetEvent<FriendMessageEvent>()
                    .Subscribe((s) =>
                    {
                        // The conversation key is the other party, whichever side sent the
                        // message.
                        var chatUid = s.from == DataManage.User.uid ? s.to : s.from;

                        if (chatUid == to)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // Skips messages already shown, such as the one SendMessage has
                                // just added.
                                if (Messages.All(x => x.id != s.id))
                                {
                                    Messages.Add(s);
                                }
                            });
                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // A message for another conversation only makes sure its tab
                                // exists, without selecting it.
                                EnsureChatAvailable(chatUid, false);
                            });
                        }
                    },
                    ThreadOption.PublisherThread, true);
            this.dialogService = dialogService;
        }

        /// <summary>
        /// 必须实现的关闭检查
        /// </summary>
        /// <returns></returns>
        public bool CanCloseDialog() => true;

        /// <summary>
        /// 关闭时清理（只清理事件订阅，不清理缓存）
        /// </summary>
        public void OnDialogClosed()
        {
            // Both subscriptions hold strong references, so without these calls the view model
            // would stay alive and keep reacting to events after the dialog closes.
            _eventAggregator.GetEvent<FriendMessageEvent>().Unsubscribe(_subscriptionToken);
            _eventAggregator.GetEvent<OpenMessageWindowEvent>().Unsubscribe(_openMessageSubscriptionToken);
        }

        /// <summary>
        /// Notifies the hub first, then marks the local copies of messages from that uid to the
        /// current user as read.
        /// </summary>
        private async Task MarkConversationAsReadAsync(int uid)
        {
            await DataManage.Hub.SendAsync("MarkConversationAsRead", uid);
            await db.Update<FriendMessage>()
                .Set(x => x.isRead, true)
                .Where(x => x.from == uid && x.to == DataManage.User.uid)
                .ExecuteAffrowsAsync();
        }

        /// <summary>
        /// Loads a conversation in two phases: the local cache is shown first, then the server sync
        /// result is merged in or replaces it, and the outcome is saved locally. Every early return
        /// still passes through the finally block, which reloads if the chat changed meanwhile.
        /// </summary>
        private async Task LoadMessagesAsync()
        {
            if (isLoadingMessages)
            {
                return;
            }

            var currentChatUid = to;
            isLoadingMessages = true;
            LoadMoreText = "加载中...";

            try
            {
                // Takes the newest 50 rows by id descending, then re-sorts them ascending for
                // display.
                var localLatestMessages = (await db.Select<FriendMessage>()
                        .Where(x => (x.from == DataManage.User.uid && x.to == currentChatUid) ||
                                    (x.to == DataManage.User.uid && x.from == currentChatUid))
                        .OrderByDescending(x => x.id) // ✨ 按 id 排序
                        .Take(MessagePageSize)
                        .ToListAsync())
                    .OrderBy(x => x.id) // ✨ 按 id 排序
                    .ToList();

                if (currentChatUid != to)
                {
                    return;
                }

                Messages = new ObservableCollection<FriendMessage>(localLatestMessages);


                // Sends the conversation uid, the newest and oldest local ids (0 when the cache is
                // empty), the local count and the page size. A null reply is treated as an empty
                // result.
                var syncResult = await MySignalr.Invoke<ConversationSyncDto>(
                        DataManage.Hub,
                        "SyncConversation",
                        currentChatUid,
                        localLatestMessages.LastOrDefault()?.id ?? 0, 
                        localLatestMessages.FirstOrDefault()?.id ?? 0, 
                        localLatestMessages.Count,
                        MessagePageSize) ?? new ConversationSyncDto();

                if (currentChatUid != to)
                {
                    return;
                }

                // Process Incremental Sync (New/Updated Messages)
                var syncedMessages = syncResult.Messages
                    .Select(ToFriendMessage)
                    .GroupBy(x => x.id) // ✨ 以 id 为键去重
                    .Select(x => x.OrderByDescending(y => y.time).First())
                    .OrderBy(x => x.id) // ✨ 以 id 为键排序
                    .ToList();

                // On a reload request the server window replaces the local view entirely.
                if (syncResult.RequiresReload)
                {
                    Messages = new ObservableCollection<FriendMessage>(syncedMessages);
                }
                else if (syncedMessages.Count > 0)
                {
                    foreach (var message in syncedMessages)
                    {
                        if (Messages.All(x => x.id != message.id)) // ✨ 以 id 为键去重
                        {
                            Messages.Add(message);
                        }
                    }
                    // The merge can put new ids out of order, so the list is deduplicated and
                    // re-sorted, then swapped in as a new collection.
                    var orderedMessages = Messages
                        .GroupBy(x => x.id) // ✨ 以 id 为键去重
                        .Select(x => x.OrderByDescending(y => y.time).First())
                        .OrderBy(x => x.id) // ✨ 以 id 为键排序
                        .ToList();
                    Messages = new ObservableCollection<FriendMessage>(orderedMessages);
                }

                if (syncResult.RequiresReload)
                {
                    // Clears this conversation's cached rows with ids at or above the server
                    // window start, or all of its rows when no start is given, before the server
                    // copy is written back below.
                    await db.Delete<FriendMessage>()
                        .Where(x => (x.from == DataManage.User.uid && x.to == currentChatUid) ||
                                    (x.to == DataManage.User.uid && x.from == currentChatUid))
                        .WhereIf(syncResult.ServerMinIdInWindow.HasValue, x => x.id >= syncResult.ServerMinIdInWindow)
                        .ExecuteAffrowsAsync();
                }

                if (Messages.Count > 0)
                {
                    await db.InsertOrUpdate<FriendMessage>()
                        .SetSource(Messages.ToList())
                        .ExecuteAffrowsAsync();
                }

                // A full page implies that older messages may exist: 50 shown gives true, 30 gives
                // false.
                HasMoreHistory = Messages.Count >= MessagePageSize;
            }
            finally
            {
                isLoadingMessages = false;
                LoadMoreText = HasMoreHistory ? "查看更多消息" : "没有更多消息了";
                if (currentChatUid != to)
                {
                    // Catches a selection change that happened during this load, including the
                    // case where the setter's own load call hit the guard.
                    _ = LoadMessagesAsync();
                }
            }
        }

        /// <summary>
        /// Copies the six message fields into a new FriendMessage. A null element throws
        /// ArgumentNullException.
        /// </summary>
        private static FriendMessage ToFriendMessage(FriendMessage message)
        {
            ArgumentNullException.ThrowIfNull(message);

            return new FriendMessage
            {
                id = message.id,
                from = message.from,
                to = message.to,
                message = message.message,
                time = message.time,
                isRead = message.isRead
            };
        }

        private async Task LoadMoreMessagesAsync()
        {
            if (isLoadingMessages || !HasMoreHistory)
            {
                return;
            }

            // The top message is the oldest, because the list is kept in ascending id order.
            var oldestMessageId = Messages.FirstOrDefault()?.id;

            // With an empty list or a non-positive id there is no anchor to page from.
            if (oldestMessageId is null or <= 0)
            {
                HasMoreHistory = false;
                LoadMoreText = "没有更多消息了";
                return;
            }

            var pageChatUid = to;
            isLoadingMessages = true;
            LoadMoreText = "加载中...";

            try
            {
                var olderMessagesFromServer = await MySignalr.Invoke<List<FriendMessage>>(
                    DataManage.Hub,
                    "LoadMoreMessages",
                    to, // 目标用户的 uid
                    oldestMessageId, // 目前界面最上面那条消息的 id
                    MessagePageSize);

                if (pageChatUid != to)
                {
                    return;
                }

                // A null server reply counts as an empty page.
                var olderMessages = (olderMessagesFromServer ?? [])
                    .Select(ToFriendMessage)
                    .ToList();

                if (olderMessages.Count == 0)
                {
                    HasMoreHistory = false;
                    return;
                }

                await db.InsertOrUpdate<FriendMessage>()
                    .SetSource(olderMessages)
                    .ExecuteAffrowsAsync();

                if (pageChatUid != to)
                {
                    return;
                }

                // Inserting at index 0 in descending id order leaves the page ascending at the
                // top: for ids 48 and 49, 49 goes in first and 48 ends above it.
                foreach (var message in olderMessages.OrderByDescending(x => x.id))
                {
                    if (Messages.All(x => x.id != message.id))
                    {
                        // 把从服务器翻页拉取的更老的内容插入到顶部
                        Messages.Insert(0, message);
                    }
                }

                // A short page means the server has no more history.
                HasMoreHistory = olderMessages.Count >= MessagePageSize;
            }
            finally
            {
                isLoadingMessages = false;
                LoadMoreText = HasMoreHistory ? "查看更多消息" : "没有更多消息了";
                if (pageChatUid != to)
                {
                    _ = LoadMessagesAsync();
                }
            }
        }
        /// <summary>
        /// The "data" parameter carries the uid of the chat to open. If that chat is already
        /// selected, the setter does nothing and no reload happens.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            to = parameters.GetValue<int>("data");
            var openedChat = ResolveChatUser(to);

            // 名称
            Title = openedChat.nickName ?? "";
            EnsureChatAvailable(to, true);

            RaisePropertyChanged(nameof(CurrentUser));
        }
        /// <summary>
        /// Local FreeSql database that caches messages.
        /// </summary>
        IFreeSql db { get; }

        /// <summary>
        /// 订阅MessageWindowViewModel的EventAggregator
        /// </summary>
        IEventAggregator _eventAggregator { get; }

        /// <summary>
        /// Token for the FriendMessageEvent subscription, released in OnDialogClosed.
        /// </summary>
        private readonly SubscriptionToken _subscriptionToken;

        IDialogService dialogService { get; }
        /// <summary>
        /// Token for the OpenMessageWindowEvent subscription, released in OnDialogClosed.
        /// </summary>
        private readonly SubscriptionToken _openMessageSubscriptionToken;
    }
}
