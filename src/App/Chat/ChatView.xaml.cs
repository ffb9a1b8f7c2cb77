/*
 * Keeps one chat room's view model in step with app-wide events and drives its window. Assigning
 * Code fills the display fields: title, member count, bot and uninvited flags, and the favorite
 * and mute flags. MessageReceiver takes every event on the bus and keeps only those for this
 * room's Tid or this window. It hands the work to the WPF dispatcher, the EventDispatcher queue or
 * the BodyHtmlService queue. A small state machine moves the room from its talk view into a fetch.
 * ChatView builds the view model, starts the fetch when the window has loaded and closes the view
 * model when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Stateless;
using Application = System.Windows.Application;
using Keyboard = System.Windows.Input.Keyboard;

namespace App.Chat
{
    public sealed partial class ChatRoomViewModel : ViewModelBase, IViewModel
    {
        /// <summary>
        /// Win32 call that brings the window with the given handle to the foreground; it returns
        /// true when the window was brought forward.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Setting the room recomputes every derived display property from it; a null room leaves
        /// Name, Title and MemberCount null and the flags false.
        /// </summary>
        public ChatRoomData Code
        {
            get { return room; }
            set
            {
                room = value;
                // The server-given name is the default; the member-list block below only fills it
                // in when it is empty.
                Name = room?.Name;
                MemberCount = room?.MemList?.Count();
                Title = Name;

                // The IsBot setter also sets IsUninvited and clears IsBottom, so the two non-bot
                // assignments below must come after it to override those values.
                IsBot = room?.IsBot != null && (bool)room?.IsBot;
                if (!IsBot)
                    IsUninvited = room?.IsAloneChat != null && (bool)room?.IsAloneChat;
                if (!IsBot)
                    IsUninvited = room?.IsUninvited != null && (bool)room?.IsUninvited;
                // A room counts as bottom unless it is explicitly marked uninvited; a null
                // IsUninvited gives true.
                if (!IsBot)
                    IsBottom = room?.IsUninvited == null || !(bool)room?.IsUninvited;
                // The backing fields are written directly so that the IsFavorite and IsNotifyMute
                // setters, which queue server requests, do not run on load.
                isFavorite = room?.IsFavorite != null && (bool)room?.IsFavorite;
                // Mute is the inverse of IsNotify, and a null IsNotify reads as not muted.
                isNotifyMute = room?.IsNotify != null && !(bool)room?.IsNotify;
                // Name
                if (room?.MemList != null)
                {
                    // MemList is known to be non-null inside this block, so cnt is simply the
                    // member count.
                    var cnt = room?.MemList?.Count == null ? 1 : room.MemList.Count;
                    // With one member, a room whose IsAloneChat is explicitly false shows a fixed
                    // placeholder name; a null IsAloneChat keeps the server name.
                    if (cnt == 1)
                    {
                        if (room?.IsAloneChat != null && !(bool)room?.IsAloneChat)
                            Name = "대화상대 초대";
                        Title = Name;
                    }
                    else if (cnt == 2)
                    {
                        // One-to-one room with no name: the first member whose id is not the
                        // signed-in user's becomes the title, for example "Kim Manager".
                        if (string.IsNullOrEmpty(Name))
                        {
                            foreach (var mem in room.MemList)
                            {
                                // The signed-in user's id is read again for each member; the loop
                                // stops at the first other member.
                                if (mem.UserId != AppContext.GetInstance().GetRequestInfo().Id)
                                {
                                    Name = mem.Name + " " + mem.Rank;
                                    Title = Name;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Zero or three or more members: every member other than the signed-in
                        // user is appended. For example, members (me, Kim Manager, Lee Staff) give
                        // "Kim Manager, Lee Staff". With zero members the loop does nothing and
                        // Name stays empty.
                        if (string.IsNullOrEmpty(Name))
                        {
                            foreach (var mem in room.MemList)
                            {
                                if (mem.UserId != AppContext.GetInstance().GetRequestInfo().Id)
                                {
                                    // The first match has an empty Name, so no leading comma is
                                    // added; each later match is prefixed with ", ".
                                    Name = (!string.IsNullOrEmpty(Name) ? Name + ", " : string.Empty) + mem.Name + " " + mem.Rank;
                                    Title = Name;
                                }

                            }
                        }
                    }

                }
                // Covers paths that changed Name without updating Title, such as one member with a
                // null IsAloneChat.
                Title = Name;
                // IsNotifyMute and IsFavorite are raised by hand because their backing fields were
                // set above without going through the setters.
                OnPropertyChanged("Code");
                // IsNotifyMute is raised through its name only, so the setter's mute request and
                // ChatMute publish do not run.
                OnPropertyChanged("IsNotifyMute");
                OnPropertyChanged("IsFavorite");

            }
        }

        /// <summary>
        /// Window caption, kept equal to Name by the Code setter.
        /// </summary>
        public string Title
        {
            get { return title; }
            set { title = value; OnPropertyChanged("Title"); }
        }

        /// <summary>
        /// Favorite toggle bound to the UI.
        /// </summary>
        public bool IsFavorite
        {
            get { return isFavorite; }
            set
            {
                // Only a real change goes further, so writing the same value again sends nothing.
                if (isFavorite != value)
                {
                    isFavorite = value;
                    // The add or remove request is queued only when the new value differs from the
                    // server's copy in Code.
                    if (Code.IsFavorite != isFavorite)
                        EventDispatcher.GetInstance().Enqueue(ProcTryAddDelChatroomName, null);
                }
            }
        }

        /// <summary>
        /// Bound flag with change notification.
        /// </summary>
        public bool IsFile
        {
            get { return isFile; }
            set { isFile = value; OnPropertyChanged("IsFile"); }
        }

        /// <summary>
        /// Shows or hides the in-room search box.
        /// </summary>
        public bool IsSearchView
        {
            get { return isSearchView; }
            set
            {
                isSearchView = value; OnPropertyChanged("IsSearchView");
                // Opening search moves both logical and keyboard focus into the title bar's search
                // box, so typing goes there at once; closing leaves focus as it is.
                if (IsSearchView)
                {
                    if (window?._titleBar?.SearchTb != null)
                    {
                        window?._titleBar?.SearchTb.Focus();
                        Keyboard.Focus(window._titleBar.SearchTb);
                    }
                }
            }
        }

        /// <summary>
        /// Shows or hides the member panel.
        /// </summary>
        public bool IsMemberView
        {
            get { return isMemberView; }
            set
            {
                isMemberView = value; OnPropertyChanged("IsMemberView");
                // Closing the panel sends focus back to the message input box.
                if (!isMemberView)
                {
                    if (window?.TalkTb != null)
                    {
                        window?.TalkTb.Focus();
                        Keyboard.Focus(window?.TalkTb);
                    }

                }
                // Opening it asks for the room's members, which arrive as UpdateChatroomMore.
                else
                    RemoteRequests.LoadChatroomMore(AppContext.GetInstance().GetSessionToken(), Code.Tid, this);
            }
        }

        /// <summary>
        /// Mute toggle; unlike IsFavorite it has no equality check.
        /// </summary>
        public bool IsNotifyMute
        {
            get { return isNotifyMute; }
            set
            {
                // Each assignment, even of the current value, queues the mute request and
                // publishes ChatMute.
                isNotifyMute = value;
                OnPropertyChanged("IsNotifyMute");
                EventDispatcher.GetInstance().Enqueue(ProcTryMute, null);

                // Publishes the room and its new mute state so other listeners can update; this
                // view model's own ChatMute case does nothing.
                EventBus.Publish(AppEvent.ChatMute, Tuple.Create(Code, isNotifyMute));
            }
        }

        /// <summary>
        /// Bound flag with change notification.
        /// </summary>
        public bool IsAvailableTalkArchiveSet
        {
            get { return isAvailableTalkArchiveSet; }
            set { isAvailableTalkArchiveSet = value; OnPropertyChanged("IsAvailableTalkArchiveSet"); }
        }

        /// <summary>
        /// Member list shown in the member panel.
        /// </summary>
        public ObservableCollection<MemberItem> MemItems
        {
            get { return memItems; }
            set
            {
                memItems = value; OnPropertyChanged("MemItems");
            }
        }

        /// <summary>
        /// Search hits shown in the search view.
        /// </summary>
        public ObservableCollection<SearchResultItem> SearchResults
        {
            get { return searchResults; }
            set { searchResults = value; OnPropertyChanged("SearchResults"); }
        }

        /// <summary>
        /// Plain storage with no change notification, so bindings are not told when it changes.
        /// </summary>
        public string LastUpdateTalkId
        {
            get { return lastUpdateTalkId; }
            set { lastUpdateTalkId = value; }
        }

        /// <summary>
        /// Runs CancelCreateGooroomee later on the UI thread, so a caller on a background thread
        /// returns at once; the remote-request and accept/reject events all route here.
        /// </summary>
        private void BeginCancelCreateGooroomee()
        {
            Application.Current.Dispatcher.BeginInvoke((Action)CancelCreateGooroomee);
        }

        /// <summary>
        /// This handles app-wide events for every open room. Each case filters by this room's Tid
        /// or by this window before acting, and UI work is posted to the dispatcher with
        /// BeginInvoke. Any exception is logged and swallowed, so one bad event body cannot stop
        /// later events.
        /// </summary>
        private void MessageReceiver(CommandMessage message)
        {
            // During shutdown there is no dispatcher to post to, so every event is dropped.
            if (Application.Current == null || Application.Current.Dispatcher == null) return;
            if (message == null) return;

            try
            {
                switch (message.Command)
                {
                    // Both refreshes are queued on the EventDispatcher, the data refresh before
                    // the view refresh.
                    case AppEvent.RefureshData:
                        EventDispatcher.GetInstance().Enqueue(delegate { ProcDataRefesh(); }, null);
                        EventDispatcher.GetInstance().Enqueue(delegate { ProcRefesh(); }, null);

                        break;
                    case AppEvent.DeleteTalkSuccess:
                        Application.Current.Dispatcher.BeginInvoke((Action)ProcRefesh);
                        break;
                    case AppEvent.FontUpdate:
                        Application.Current.Dispatcher.BeginInvoke((Action)ProcChatFontUpdate);
                        break;
                    // Ignored until a user is signed in. The body comes in one of two tuple
                    // shapes, each ending with the room's Tid.
                    case AppEvent.UpdateLastReadTalk:
                        if (message.GetBody() == null || string.IsNullOrEmpty(AppContext.GetInstance().GetRequestInfo()?.Id)) return;
                        // Shape one carries only the last-read talk.
                        if (message.GetBody() is Tuple<LastReadTalkInfo, string>)
                        {

                            var datas = message.GetBody() as Tuple<LastReadTalkInfo, string>;
                            if (datas.Item2 != Code.Tid)
                                return;
                            Application.Current.Dispatcher.BeginInvoke((Action)delegate { ProcUpdateLastReadTalk(datas.Item1); });
                        }
                        // Shape two carries a status with both the last talk id and the unread
                        // count; a null status is dropped.
                        if (message.GetBody() is Tuple<LastReadTalkStatus, string>)
                        {

                            var datas = message.GetBody() as Tuple<LastReadTalkStatus, string>;
                            if (datas.Item2 != Code.Tid || datas.Item1 == null)
                                return;
                            Application.Current.Dispatcher.BeginInvoke((Action)delegate
                            {
                                ProcUpdateLastReadTalk(datas.Item1.last_talk_id_in_chatroom);
                                ProcUpdateLastReadCount(datas.Item1.unread_message_count);
                            });
                        }

                        break;
                    // Here GetTalks runs on the thread that raised the event, not on the
                    // dispatcher.
                    case AppEvent.UpdateTalkCheck:

                        var tuple = message.GetBody() as Tuple<List<FileEntry>, string>;
                        if (tuple == null) return;
                        // Code?.Tid keeps a room without data from throwing here.
                        if (tuple.Item2 != Code?.Tid) return;
                        GetTalks(tuple.Item1);
                        break;
                    // Talks are merged on the calling thread, then the view is updated.
                    case AppEvent.UpdateTalk:

                        var body = message.GetBody() as Tuple<TalkInfo, string>;

                        if (body == null) return;
                        if (body.Item2 != Code?.Tid) return;
                        GetTalks(body.Item1.Talks, body.Item1.Mode);
                        Application.Current.Dispatcher.BeginInvoke((Action)delegate { ProcUpdateTalk(); });
                        // Read marking waits until the dispatcher is idle, after pending input and
                        // rendering, so it runs after ProcUpdateTalk's layout work.
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)ProcUpdateTalkIsRead);

                        break;
                    // Item3 is the talk to select; it is stored before GetTalks so it is already
                    // set while the talks load.
                    case AppEvent.UpdateTalkSelect:

                        var tuple3 = message.GetBody() as Tuple<TalkInfo, string, string>;
                        if (tuple3 == null) return;
                        if (tuple3.Item2 != Code?.Tid) return;
                        SelectTid = tuple3.Item3;
                        GetTalks(tuple3.Item1.Talks, tuple3.Item1.Mode);
                        break;
                    // Item2 is passed through to ProcUpdateChatroom unchanged.
                    case AppEvent.UpdateChatroom:

                        var body2 = message.GetBody() as Tuple<ChatRoomData, bool>;
                        var code = body2.Item1;
                        // Room updates with no members are dropped, so a partial room cannot blank
                        // the member list.
                        if (code == null || code.MemList == null || code.MemList.Count <= 0) return;
                        if (code.Tid != Code.Tid) return;
                        Application.Current.Dispatcher?.BeginInvoke((Action)delegate { ProcUpdateChatroom(code, body2.Item2); });
                        break;
                    // Reply to the member-panel request made by IsMemberView.
                    case AppEvent.UpdateChatroomMore:

                        var body3 = message.GetBody() as ChatroomMoreInfo;
                        if (body3 == null || body3.MemList == null || body3.MemList.Count <= 0) return;
                        if (body3.Tid != Code.Tid) return;
                        Application.Current.Dispatcher?.BeginInvoke((Action)delegate { ProcUpdateChatroomMore(body3); });
                        break;
                    // After a successful invite, the room is fetched again on the worker queue so
                    // the member list updates, and the success UI runs on the dispatcher.
                    case AppEvent.InviteChatroomSuccess:

                        var sbody = message.GetBody() as InviteResultInfo;
                        if (sbody == null || sbody.Tid != Code.Tid) return;
                        EventDispatcher.GetInstance().Enqueue(delegate { ReqFetchChatroom(Code); }, null);
                        Application.Current.Dispatcher?.BeginInvoke((Action)delegate { ProcInviteChatroomSuccess(); });
                        break;
                    // Not filtered by Tid, so each open room's view model handles an invite
                    // failure.
                    case AppEvent.InviteChatroomFailed:

                        var fmessage = message.GetBody() as string;
                        Application.Current.Dispatcher?.BeginInvoke((Action)delegate { ProcInviteChatroomFailed(fmessage); });
                        break;
                    // Handled by every open room.
                    case AppEvent.ExitProgram:
                        Application.Current.Dispatcher.BeginInvoke((Action)delegate { ProcExitProgramBefore(); });
                        break;
                    // The filter only skips a tuple naming another window; a body of any other
                    // shape gets past it.
                    case AppEvent.DetailUserInfoViewOpen:
                        var odata = message.GetBody() as Tuple<UserInfoItem, Window>;
                        if (odata != null && odata.Item2 != window) return;
                        Application.Current.Dispatcher?.BeginInvoke((Action)delegate { ProcDetailUserInfoViewOpen(); });
                        break;
                    // Same rule as opening: a null or non-window body is handled, another window
                    // is skipped.
                    case AppEvent.DetailUserInfoViewClose:
                        var odata2 = message.GetBody() as Window;
                        if (odata2 != null && odata2 != window) return;
                        Application.Current.Dispatcher?.BeginInvoke((Action)delegate { ProcDetailUserInfoViewClose(); });
                        break;
                    // Item3 is the object that made the request; compared by reference, it only
                    // matches requests that passed this view model, such as LoadChatroomMore.
                    case AppEvent.RemoteRequestFailed:
                        var rmessageo1 = message.GetBody() as Tuple<string, string, object>;
                        if (rmessageo1 == null || rmessageo1.Item3 != this) return;
                        Application.Current.Dispatcher?.BeginInvoke((Action)delegate { ProcMyRequestCmdSendFailed(); });
                        break;
                    // Filtered but needs no action here.
                    case AppEvent.RemoteRequestSuccess:
                        var rmessageo2 = message.GetBody() as Tuple<string, string, object>;
                        if (rmessageo2 == null || rmessageo2.Item3 != this) return;
                        break;
                    // Every remote-request, accept, reject and cancel outcome below ends any
                    // pending Gooroomee creation.
                    case AppEvent.RemoteRequestCancelSuccess:
                        BeginCancelCreateGooroomee();
                        break;
                    case AppEvent.RemoteRequestCancelFailed:
                        BeginCancelCreateGooroomee();
                        break;
                    case AppEvent.RemoteAcceptQuery:
                        BeginCancelCreateGooroomee();
                        break;
                    case AppEvent.RemoteAcceptQueryOK:
                        BeginCancelCreateGooroomee();
                        break;
                    case AppEvent.RemoteReject:
                        BeginCancelCreateGooroomee();
                        break;
                    case AppEvent.RemoteCancel:
                        BeginCancelCreateGooroomee();
                        break;
                    case AppEvent.RemoteAccept:
                        BeginCancelCreateGooroomee();
                        break;
                    // Forwarded talks are matched by the talk's TiUuid against this room's Tid.
                    case AppEvent.ForwardTalk:
                        if (!(message.GetBody() is ForwardTalkInfo)) return;
                        if ((message.GetBody() as ForwardTalkInfo).Code.TiUuid != Code.Tid) return;
                        Application.Current.Dispatcher?.BeginInvoke((Action)delegate { ProcForwardTalk(); });
                        break;
                    // Target selection belongs to the window that opened the forward dialog.
                    case AppEvent.ForwardTalkSelect:
                        if (!(message.GetBody() is Tuple<ForwardTargetInfo, Window>)) return;
                        var tuple2 = message.GetBody() as Tuple<ForwardTargetInfo, Window>;
                        if (tuple2.Item2 != window) return;
                        Application.Current.Dispatcher?.BeginInvoke((Action)delegate { ProcForwardTalkSelect(); });
                        break;
                    case AppEvent.ForwardTalkSelectList:
                        if (!(message.GetBody() is Tuple<List<ForwardTalkItem>, Window>)) return;
                        var tuple4 = message.GetBody() as Tuple<List<ForwardTalkItem>, Window>;
                        if (tuple4.Item2 != window) return;
                        Application.Current.Dispatcher?.BeginInvoke((Action)delegate { ProcForwardTalkSelectList(); });
                        break;
                    case AppEvent.ForwardComplete:
                        if (!(message.GetBody() is Window)) return;
                        if (message.GetBody() as Window != window) return;
                        Application.Current.Dispatcher?.BeginInvoke((Action)delegate { ProcForwardComplete(); });
                        break;
                    // The forward info is stored before the handler is posted, so ProcForwardToMe
                    // can read it from ForwardTalkTemp.
                    case AppEvent.ForwardToMe:

                        if (!(message.GetBody() is ForwardTalkInfo)) return;
                        if ((message.GetBody() as ForwardTalkInfo).Code.TiUuid != Code.Tid) return;
                        ForwardTalkTemp = message.GetBody() as ForwardTalkInfo;
                        Application.Current.Dispatcher?.BeginInvoke((Action)delegate { ProcForwardToMe(); });
                        break;
                    // Item1 is the talk JSON to send and Item2 the window that asked for it.
                    case AppEvent.ForwardToMeSendTalk:
                        if (!(message.GetBody() is Tuple<string, object>)) return;
                        var Ftuple5 = message.GetBody() as Tuple<string, object>;
                        var talkJsonObject = Ftuple5.Item1;

                        var objWindow = Ftuple5.Item2 as Window;
                        if (objWindow != window) return;

                        Application.Current.Dispatcher?.BeginInvoke((Action)delegate { ProcForwardToMeSendTalk(talkJsonObject); });
                        break;
                    // Compared against the backing room field, which Code returns.
                    case AppEvent.ExitChatroom:
                        var chatid = message.GetBody() as string;
                        if (StringHelper.IsNullOrEmpty(chatid)) return;
                        if (room.Tid != chatid) return;
                        Application.Current.Dispatcher.BeginInvoke((Action)delegate { ProcExitChatroom(chatid); });
                        break;
                    // Item1 is the window given as requester; OnSearchKeyDown passes the ChatView
                    // itself, so only that window's search shows the hits.
                    case AppEvent.SearchTalkSuccess:
                        if (!(message.GetBody() is Tuple<object, SearchTalkInfo>)) return;
                        var Ftuple6 = message.GetBody() as Tuple<object, SearchTalkInfo>;

                        var hitTalks = Ftuple6.Item2;
                        if (Ftuple6.Item1 as Window != window) return;
                        Application.Current.Dispatcher?.BeginInvoke((Action)delegate { ProcSearchTalkSuccess(hitTalks); });
                        break;
                    case AppEvent.SearchTalkFailed:
                        break;
                    case AppEvent.EvalAutobotSuccess:
                        if (!(message.GetBody() is string)) return;
                        if ((message.GetBody() as string) != Code.Tid) return;
                        Application.Current.Dispatcher?.BeginInvoke((Action)delegate { ProcEvalAutobotSuccess(); });
                        break;
                    case AppEvent.BodyHtml:
                        break;
                    // HTML detail is parsed on BodyHtmlService's queue, not on the UI thread.
                    case AppEvent.BodyHtmlDetail:
                        var html = message.GetBody() as Tuple<FileEntry, string>;
                        // Item1 is the file entry; its TiUuid must match this room's Tid.
                        if (html == null || html.Item1.TiUuid != Code.Tid) return;
                        BodyHtmlService.GetInstance().Enqueue(delegate { ProcBodyHtmlDetail(html); }, null);
                        break;
                    // A null body recolors every room; a Tid recolors only that room.
                    case AppEvent.ChangeChatRoomColor:
                        var s = message.GetBody() as string;
                        if (s != null && s != Code.Tid) return;
                        Application.Current.Dispatcher?.BeginInvoke((Action)delegate { ProcChangeChatRoomColor(); });
                        break;
                    // Applies to every room with no filter.
                    case AppEvent.ChangeChatRoomColorDefault:
                        Application.Current.Dispatcher?.BeginInvoke((Action)delegate { ProcChangeChatRoomColorDefault(); });
                        break;
                    // Item2 is the room Tid; Item1 holds the created meeting info.
                    case AppEvent.CreateGooroomeeSuccess:

                        var cd = message.GetBody() as Tuple<GooroomeeInfo, string>;
                        if (cd == null) return;
                        if (cd.Item2 != Code.Tid) return;
                        Application.Current.Dispatcher?.BeginInvoke((Action)delegate { ProcCreateGooroomeeSuccess(cd.Item1); });
                        break;
                    // A failure with an empty message is ignored, so no blank error is shown.
                    case AppEvent.CreateGooroomeeFailed:

                        var cf = message.GetBody() as Tuple<string, string>;
                        if (cf == null) return;
                        if (cf.Item2 != Code.Tid) return;
                        if (string.IsNullOrEmpty(cf.Item1)) return;
                        Application.Current.Dispatcher?.BeginInvoke((Action)delegate { ProcCreateGooroomeeFailed(cf.Item1); });
                        break;
                    // Item2 is the room Tid; Item1 holds the one-time URL info.
                    case AppEvent.GetGooroomeeOtpUrlSuccess:
                        var od = message.GetBody() as Tuple<GooroomeeOtpInfo, string>;
                        if (od == null) return;
                        if (od.Item2 != Code.Tid) return;
                        Application.Current.Dispatcher?.BeginInvoke((Action)delegate { ProcGetGooroomeeOtpUrlSuccess(od.Item1); });
                        break;
                    // As with creation failures, an empty message is dropped.
                    case AppEvent.GetGooroomeeOtpUrlFailed:

                        var of = message.GetBody() as Tuple<string, string>;
                        if (of == null) return;
                        if (of.Item2 != Code.Tid) return;
                        if (string.IsNullOrEmpty(of.Item1)) return;
                        Application.Current.Dispatcher?.BeginInvoke((Action)delegate { ProcGetGooroomeeOtpUrlFailed(of.Item1); });
                        break;

                    // These events reach every listener on the bus, but this view model takes no
                    // action on them.
                    case AppEvent.RequestUpdateChatroom:
                        break;
                    case AppEvent.UpdateCount:
                        break;
                    case AppEvent.CheckCreateCahtroom:
                        break;
                    case AppEvent.InviteChatroom:
                        break;
                    case AppEvent.ChatMute:
                        break;
                    case AppEvent.CmdExitProgram:
                        break;
                    case AppEvent.NotifyBalloon:
                        break;
                    case AppEvent.VexCheckUserSuccess:
                        break;
                    case AppEvent.VexCheckUserFail:
                        break;
                    case AppEvent.TokenFailed:
                        break;
                    case AppEvent.DuplicateTokens:
                        break;
                    case AppEvent.ServerError403:
                        break;
                    case AppEvent.InvalidIdPW:
                        break;
                    case AppEvent.Crypto:
                        break;
                    case AppEvent.FileListInfoFailed:
                        break;
                    case AppEvent.FileListInfoSuccess:
                        break;
                    case AppEvent.PowerSaveLogout:
                        break;
                    case AppEvent.PowerSaveLogin:
                        break;
                    case AppEvent.Logout:
                        break;
                    case AppEvent.TalkArchiveOptions:
                        break;
                    case AppEvent.ForwardToMeCreateChatroom:
                        break;
                    case AppEvent.UpdateUserState:
                        break;
                    case AppEvent.GetLegacyAuthTokenSuccess:
                        break;
                    case AppEvent.ApprovalCountSuccess:
                        break;
                    case AppEvent.ApprovalCountFailed:
                        break;
                    case AppEvent.EmailCountSuccess:
                        break;
                    case AppEvent.EmailCountFailed:
                        break;
                    case AppEvent.GetMsgAuthTokenSuccess:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Logs the message and stack trace with the file and method name and a fixed
                // number; the exception goes no further.
                Logger.Err(ex.Message + " " + ex.StackTrace, "ChatView.xaml.cs", "MessageReceiver", 2824);
            }
        }

        /// <summary>
        /// May only run once per view model; a second call throws.
        /// </summary>
        private void InitializeStack()
        {
            if (stateMachine != null)
                throw new InvalidOperationException("The state machine has already been initialized.");

            // Every room starts in TalkView.
            stateMachine = new StateMachine<ChatRoomState, StateTrigger>(ChatRoomState.TalkView);
            stateMachine.OnTransitioned(t => OnTransitioned(t));
            // BeginFetchChat is the only transition and is allowed only from TalkView. Stateless
            // throws when a trigger is fired in a state that does not permit it, including firing
            // it again from FetchView.
            stateMachine.Configure(ChatRoomState.TalkView).Permit(StateTrigger.BeginFetchChat, ChatRoomState.FetchView);
            // ProcFetchView runs each time FetchView is entered; the null is the action's optional
            // description.
            stateMachine.Configure(ChatRoomState.FetchView).OnEntry(ProcFetchView, null);
        }

        /// <summary>
        /// Bound state value with change notification; nothing here ties it to the state machine's
        /// own state.
        /// </summary>
        public ChatRoomState StateMain
        {
            get { return stateMain; }
            set { stateMain = value; OnPropertyChanged("StateMain"); }
        }

        /// <summary>
        /// Registered for every transition; the body currently does nothing.
        /// </summary>
        private void OnTransitioned(StateMachine<ChatRoomState, StateTrigger>.Transition transition)
        {
        }

        /// <summary>
        /// Bound string with change notification.
        /// </summary>
        public string Source
        {
            get { return source; }
            set { source = value; OnPropertyChanged("Source"); }
        }

        /// <summary>
        /// Bound string with change notification.
        /// </summary>
        public string Message
        {
            get { return message; }
            set { message = value; OnPropertyChanged("Message"); }
        }

        /// <summary>
        /// Bound flag with change notification.
        /// </summary>
        public bool IsEmoView
        {
            get { return isEmoView; }
            set { isEmoView = value; OnPropertyChanged("IsEmoView"); }
        }

        /// <summary>
        /// Bound flag with change notification.
        /// </summary>
        public bool IsBottom
        {
            get { return isBottom; }
            set { isBottom = value; OnPropertyChanged("IsBottom"); }
        }

        /// <summary>
        /// Besides its own value, this setter resets layout: IsUninvited follows the value,
        /// IsBottom goes false, and the grid span and input height change.
        /// </summary>
        public bool IsBot
        {
            get { return isBot; }
            set
            {
                isBot = value;
                IsUninvited = value;
                IsBottom = false;
                if (isBot)
                {
                    // Bot rooms let the message area span two rows and collapse the input box's
                    // minimum height to 0.
                    BotSpan = 2;
                    InputMinHeight = 0d;
                }
                else
                {
                    // Ordinary rooms keep a one-row span and an 80-unit minimum input height.
                    BotSpan = 1;
                    InputMinHeight = 80d;
                }
                // Raised last, after the dependent properties already hold their new values.
                OnPropertyChanged("IsBot");
            }
        }

        /// <summary>
        /// Bound flag with change notification.
        /// </summary>
        public bool IsUninvited
        {
            get { return isUninvited; }
            set { isUninvited = value; OnPropertyChanged("IsUninvited"); }
        }

        /// <summary>
        /// Grid span for the message area: 2 for bots, 1 otherwise, set from IsBot.
        /// </summary>
        public int BotSpan
        {
            get { return botSpan; }
            set { botSpan = value; OnPropertyChanged("BotSpan"); }
        }

        /// <summary>
        /// Emoticon preview toggle.
        /// </summary>
        public bool IsEmoPreView
        {
            get { return isEmoPreView; }
            set
            {
                isEmoPreView = value;
                OnPropertyChanged("IsEmoPreView");
                // Hiding the preview clears the selection, so a later send cannot carry a stale
                // emoticon.
                if (!isEmoPreView)
                    SelectedEmo = null;
            }
        }

        /// <summary>
        /// Upload-in-progress flag.
        /// </summary>
        public bool IsUploadFile
        {
            get { return isUploadFile; }
            set
            {
                // Only a real change resets Percent to 0, so both starting and finishing an upload
                // clear the progress bar.
                if (isUploadFile != value)
                {
                    isUploadFile = value;
                    OnPropertyChanged("IsUploadFile");
                    Percent = 0;
                }
            }
        }

        /// <summary>
        /// Bound name with change notification.
        /// </summary>
        public string CurrentUploadFileName
        {
            get { return currentUploadFileName; }
            set { currentUploadFileName = value; OnPropertyChanged("CurrentUploadFileName"); }
        }
    }

    /// <summary>
    /// The chat room window. Its view model is the DataContext and stops listening to the event
    /// bus when the window closes.
    /// </summary>
    public sealed partial class ChatView : Window
    {
        /// <summary>
        /// Created once in the constructor and used as the DataContext for the window's lifetime.
        /// </summary>
        private readonly ChatRoomViewModel viewModel;

        public ChatView(ChatRoomData room)
        {
            // InitializeComponent must run first: it creates _titleBar and the other named
            // elements, which the view model and the KeyDown hook below use.
            InitializeComponent();
            // The view model gets this window so it can focus controls and filter window-addressed
            // events.
            viewModel = new ChatRoomViewModel(this, room);
            DataContext = viewModel;
            // The fetch waits for Loaded, so it starts only once the window's elements are in the
            // visual tree.
            Loaded += OnLoaded;
            Closed += OnClosed;
            _titleBar.SearchTb.KeyDown += OnSearchKeyDown;
        }

        /// <summary>
        /// Enter in the search box searches this room's talks; the results come back to this
        /// window as SearchTalkSuccess. An empty box sends nothing, as SearchTalkInfo checks.
        /// </summary>
        private void OnSearchKeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter sends a search; the room's Tid limits it to this room.
            if (e.Key == Key.Enter)
                RemoteRequests.SearchTalkInfo(AppContext.GetInstance().GetSessionToken(), _titleBar.SearchTb.Text, this, viewModel.Code.Tid);
        }

        /// <summary>
        /// Starts loading the room's talks once the window is shown.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            viewModel.BeginFetchChat();
        }

        /// <summary>
        /// Closing the window ends the view model through Close.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            viewModel.Close();
        }
    }
}
