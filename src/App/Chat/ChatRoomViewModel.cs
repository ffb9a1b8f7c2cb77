/*
 * Keeps the bindable state of one chat room window and changes it in response to bus events and
 * server replies. The constructor stores the window and room, subscribes MessageReceiver to the
 * EventBus and calls InitializeStack; Close removes that subscription. The Proc methods turn each
 * event or reply into property assignments, and every setter raises OnPropertyChanged under its
 * own name so bindings refresh. Loading talks goes through a Stateless state machine.
 * BeginFetchChat fires the trigger, ProcFetchView sets StateMain and asks the server for the talk
 * details, and GetTalks puts a fetched list in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Stateless;

namespace App.Chat
{
    public sealed partial class ChatRoomViewModel
    {
        /// <summary>
        /// The view this model belongs to. ProcExitProgramBefore and ProcExitChatroom both close it
        /// through ?., so a null window is tolerated.
        /// </summary>
        private ChatView window;
        private ChatRoomData room;
        private string title;
        private bool isFavorite;
        private bool isFile;
        private bool isSearchView;
        private bool isMemberView;
        private bool isNotifyMute;
        private bool isAvailableTalkArchiveSet;
        private ObservableCollection<MemberItem> memItems = new ObservableCollection<MemberItem>();
        private ObservableCollection<SearchResultItem> searchResults = new ObservableCollection<SearchResultItem>();
        private string lastUpdateTalkId;
        private ChatRoomState stateMain;
        /// <summary>
        /// Stateless machine over ChatRoomState and StateTrigger. Fire throws for a trigger that
        /// the current state does not permit.
        /// </summary>
        private StateMachine<ChatRoomState, StateTrigger> stateMachine;
        private string source;
        private string message;
        private bool isEmoView;
        private bool isBottom;
        private bool isBot;
        private bool isUninvited;
        private int botSpan;
        private bool isEmoPreView;
        private bool isUploadFile;
        private string currentUploadFileName;

        private string name;
        /// <summary>
        /// Null until a member list arrives; ProcUpdateChatroomMore then sets it to that list's
        /// count.
        /// </summary>
        private int? memberCount;
        /// <summary>
        /// Id of the talk to select. GetTalks looks it up in every new list; a null or empty value
        /// leaves SelectedTalk unchanged.
        /// </summary>
        private string selectTid;
        private ForwardTalkInfo forwardTalkTemp;
        private EmoticonGroup selectedEmo;
        private double inputMinHeight;
        private int percent;
        /// <summary>
        /// Starts as an empty collection, so Talks is not null before the first fetch; GetTalks
        /// also puts an empty collection in place of a null list.
        /// </summary>
        private ObservableCollection<FileEntry> talks = new ObservableCollection<FileEntry>();
        private string talkMode;
        private FileEntry selectedTalk;
        private string lastReadTalkId;
        private int unreadCount;
        private bool isDetailUserInfoView;
        private bool isForwardView;
        private bool isAutobotEvaluated;
        private string bodyHtml;
        private string roomColor;

        /// <summary>
        /// Subscribing here makes every event published from now on reach MessageReceiver on the
        /// publisher's thread. The bus keeps this instance in its list until Close is called.
        /// </summary>
        public ChatRoomViewModel(ChatView window, ChatRoomData room)
        {
            this.window = window;
            Code = room;
            EventBus.Subscribe(MessageReceiver);
            InitializeStack();
        }

        /// <summary>
        /// Stops this view model from receiving events. The window calls it when it closes.
        /// </summary>
        public void Close()
        {
            EventBus.Unsubscribe(MessageReceiver);
        }

        /// <summary>
        /// Moves the room into FetchView, whose entry loads the talks. Only the first call
        /// changes state, since FetchView permits no further trigger.
        /// </summary>
        public void BeginFetchChat()
        {
            // Checking CanFire first turns a repeated call into a no-op instead of an exception
            // from Fire.
            if (stateMachine.CanFire(StateTrigger.BeginFetchChat))
                stateMachine.Fire(StateTrigger.BeginFetchChat);
        }

        /// <summary>
        /// Each property below stores its value and raises OnPropertyChanged with its own name on
        /// every set, even when the value is unchanged.
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; OnPropertyChanged("Name"); }
        }

        public int? MemberCount
        {
            get { return memberCount; }
            set { memberCount = value; OnPropertyChanged("MemberCount"); }
        }

        public string SelectTid
        {
            get { return selectTid; }
            set { selectTid = value; OnPropertyChanged("SelectTid"); }
        }

        public ForwardTalkInfo ForwardTalkTemp
        {
            get { return forwardTalkTemp; }
            set { forwardTalkTemp = value; OnPropertyChanged("ForwardTalkTemp"); }
        }

        public EmoticonGroup SelectedEmo
        {
            get { return selectedEmo; }
            set { selectedEmo = value; OnPropertyChanged("SelectedEmo"); }
        }

        public double InputMinHeight
        {
            get { return inputMinHeight; }
            set { inputMinHeight = value; OnPropertyChanged("InputMinHeight"); }
        }

        public int Percent
        {
            get { return percent; }
            set { percent = value; OnPropertyChanged("Percent"); }
        }

        /// <summary>
        /// Assigning a new collection notifies under Talks, so bindings switch to the new instance.
        /// ProcRefesh and ProcChatFontUpdate raise the same notification without assigning
        /// anything, so bindings re-read the same collection.
        /// </summary>
        public ObservableCollection<FileEntry> Talks
        {
            get { return talks; }
            set { talks = value; OnPropertyChanged("Talks"); }
        }

        public string TalkMode
        {
            get { return talkMode; }
            set { talkMode = value; OnPropertyChanged("TalkMode"); }
        }

        public FileEntry SelectedTalk
        {
            get { return selectedTalk; }
            set { selectedTalk = value; OnPropertyChanged("SelectedTalk"); }
        }

        public string LastReadTalkId
        {
            get { return lastReadTalkId; }
            set { lastReadTalkId = value; OnPropertyChanged("LastReadTalkId"); }
        }

        public int UnreadCount
        {
            get { return unreadCount; }
            set { unreadCount = value; OnPropertyChanged("UnreadCount"); }
        }

        public bool IsDetailUserInfoView
        {
            get { return isDetailUserInfoView; }
            set { isDetailUserInfoView = value; OnPropertyChanged("IsDetailUserInfoView"); }
        }

        public bool IsForwardView
        {
            get { return isForwardView; }
            set { isForwardView = value; OnPropertyChanged("IsForwardView"); }
        }

        public bool IsAutobotEvaluated
        {
            get { return isAutobotEvaluated; }
            set { isAutobotEvaluated = value; OnPropertyChanged("IsAutobotEvaluated"); }
        }

        public string BodyHtml
        {
            get { return bodyHtml; }
            set { bodyHtml = value; OnPropertyChanged("BodyHtml"); }
        }

        public string RoomColor
        {
            get { return roomColor; }
            set { roomColor = value; OnPropertyChanged("RoomColor"); }
        }

        private void GetTalks(List<FileEntry> list)
        {
            // The list is replaced, not edited in place, because this runs on the publishing
            // thread rather than the UI thread.
            Talks = list == null ? new ObservableCollection<FileEntry>() : new ObservableCollection<FileEntry>(list);
            // The selection is matched by Id against the new list. If no talk has that Id,
            // FirstOrDefault gives null and the selection is cleared. Example: SelectTid "t7" with
            // a list that lacks t7 leaves SelectedTalk null.
            if (!string.IsNullOrEmpty(SelectTid))
                SelectedTalk = Talks.FirstOrDefault(t => t.Id == SelectTid);
        }

        /// <summary>
        /// The mode is set before the list, so TalkMode is already current when the Talks
        /// notification fires.
        /// </summary>
        private void GetTalks(List<FileEntry> list, string mode)
        {
            TalkMode = mode;
            GetTalks(list);
        }

        /// <summary>
        /// The session token is read from AppContext at call time, so a token renewed after
        /// construction is the one sent.
        /// </summary>
        private void ReqFetchChatroom(ChatRoomData room)
        {
            // The request reports back through UpdateChatroom, so its task is not awaited.
            _ = RemoteRequests.FetchChatroom(AppContext.GetInstance().GetSessionToken(), room.Tid, this, false, true);
        }

        /// <summary>
        /// Clearing Source drops any URL set by ProcCreateGooroomeeSuccess or
        /// ProcGetGooroomeeOtpUrlSuccess. ProcMyRequestCmdSendFailed runs this after a failed send.
        /// </summary>
        private void CancelCreateGooroomee()
        {
            Source = null;
        }

        private void ProcTryMute(object state)
        {
            // The server keeps whether notifications are enabled, the opposite of muted.
            RemoteRequests.SendPreferenceUpdate(AppContext.GetInstance().GetSessionToken(), Code.Tid, this, !IsNotifyMute);
        }

        private void ProcTryAddDelChatroomName(object state)
        {
            // Favourites are kept by room name. The room data then mirrors the sent value, so the
            // IsFavorite setter compares later changes against it.
            RemoteRequests.SendPreferenceUpdate(AppContext.GetInstance().GetSessionToken(), Code.Name, this, IsFavorite);
            Code.IsFavorite = IsFavorite;
        }

        /// <summary>
        /// StateMain changes before the request goes out, so the view is already in FetchView while
        /// the talk details are fetched.
        /// </summary>
        private void ProcFetchView()
        {
            StateMain = ChatRoomState.FetchView;
            ProcDataRefesh();
        }

        /// <summary>
        /// Requests the talks of the current room by Code.Tid; nothing is done here with the call's
        /// result. ProcUpdateChatroom also calls this when asked to refresh.
        /// </summary>
        private void ProcDataRefesh()
        {
            RemoteRequests.FetchTalkDetails(AppContext.GetInstance().GetSessionToken(), Code.Tid, this);
        }

        private void ProcRefesh()
        {
            OnPropertyChanged("Talks");
        }

        private void ProcChatFontUpdate()
        {
            // The talks are shown again so their text picks up the new font.
            OnPropertyChanged("Talks");
        }

        /// <summary>
        /// A null info is passed on as a null id, so it clears LastReadTalkId rather than throwing.
        /// </summary>
        private void ProcUpdateLastReadTalk(LastReadTalkInfo info)
        {
            ProcUpdateLastReadTalk(info?.TalkId);
        }

        private void ProcUpdateLastReadTalk(string talkId)
        {
            LastReadTalkId = talkId;
        }

        private void ProcUpdateLastReadCount(int count)
        {
            UnreadCount = count;
        }

        /// <summary>
        /// Takes the Id of the last talk in the current list, or null when the list is empty.
        /// Example: talks a, b, c give c.
        /// </summary>
        private void ProcUpdateTalk()
        {
            LastUpdateTalkId = Talks.LastOrDefault()?.Id;
        }

        /// <summary>
        /// Marking talks read resets only the unread count; LastReadTalkId stays as it was.
        /// </summary>
        private void ProcUpdateTalkIsRead()
        {
            UnreadCount = 0;
        }

        /// <summary>
        /// The room is replaced before the optional refresh, so ProcDataRefesh requests talks for
        /// the new room's Tid.
        /// </summary>
        private void ProcUpdateChatroom(ChatRoomData room, bool refresh)
        {
            Code = room;
            if (refresh)
                ProcDataRefesh();
        }

        /// <summary>
        /// Both the items and the count come from the same MemList, so MemberCount equals the
        /// number of MemberItem wrappers built here. Example: three members give three items and a
        /// count of 3.
        /// </summary>
        private void ProcUpdateChatroomMore(ChatroomMoreInfo more)
        {
            MemItems = new ObservableCollection<MemberItem>(more.MemList.Select(m => new MemberItem(m)));
            MemberCount = more.MemList.Count;
        }

        /// <summary>
        /// Success clears any earlier invite error text, and failure shows the text it receives, so
        /// Message holds only the latest outcome.
        /// </summary>
        private void ProcInviteChatroomSuccess()
        {
            Message = null;
        }

        private void ProcInviteChatroomFailed(string message)
        {
            Message = message;
        }

        private void ProcExitProgramBefore()
        {
            // Closing the window stops this view model listening to the event bus.
            window?.Close();
        }

        private void ProcDetailUserInfoViewOpen()
        {
            IsDetailUserInfoView = true;
        }

        private void ProcDetailUserInfoViewClose()
        {
            IsDetailUserInfoView = false;
        }

        private void ProcMyRequestCmdSendFailed()
        {
            CancelCreateGooroomee();
        }

        /// <summary>
        /// ForwardTalk and ForwardToMe open the forward view. Picking a target or a list closes it
        /// but keeps ForwardTalkTemp; only ForwardComplete also clears the pending talk.
        /// </summary>
        private void ProcForwardTalk()
        {
            IsForwardView = true;
        }

        private void ProcForwardTalkSelect()
        {
            IsForwardView = false;
        }

        private void ProcForwardTalkSelectList()
        {
            IsForwardView = false;
        }

        private void ProcForwardComplete()
        {
            IsForwardView = false;
            ForwardTalkTemp = null;
        }

        private void ProcForwardToMe()
        {
            IsForwardView = true;
        }

        /// <summary>
        /// The JSON text goes unchanged into the Message of a TalkRequest, which is posted to the
        /// current room's Tid.
        /// </summary>
        private void ProcForwardToMeSendTalk(string talkJson)
        {
            RemoteRequests.PostTalkMessage(AppContext.GetInstance().GetSessionToken(), Code.Tid, this, new TalkRequest { Message = talkJson }, null);
        }

        private void ProcExitChatroom(string chatId)
        {
            window?.Close();
        }

        /// <summary>
        /// A missing talk list gives an empty result collection instead of null. Each talk is
        /// wrapped in a SearchResultItem in the order it was received.
        /// </summary>
        private void ProcSearchTalkSuccess(SearchTalkInfo info)
        {
            var found = info.Talks ?? new List<FileEntry>();
            SearchResults = new ObservableCollection<SearchResultItem>(found.Select(t => new SearchResultItem(t)));
        }

        private void ProcEvalAutobotSuccess()
        {
            IsAutobotEvaluated = true;
        }

        /// <summary>
        /// Only Item2, the HTML text, is kept; the FileEntry in Item1 is not read.
        /// </summary>
        private void ProcBodyHtmlDetail(Tuple<FileEntry, string> html)
        {
            BodyHtml = html.Item2;
        }

        /// <summary>
        /// With no signed-in user or no profile, the ?. chain yields null, the same value
        /// ProcChangeChatRoomColorDefault sets.
        /// </summary>
        private void ProcChangeChatRoomColor()
        {
            // The room colour follows the signed-in user's profile colour.
            RoomColor = AppContext.GetInstance().GetLoginUser()?.Profile?.Color;
        }

        private void ProcChangeChatRoomColorDefault()
        {
            RoomColor = null;
        }

        /// <summary>
        /// Both success handlers write the returned Url into Source and both failure handlers write
        /// Message, so whichever reply arrives last wins.
        /// </summary>
        private void ProcCreateGooroomeeSuccess(GooroomeeInfo info)
        {
            Source = info.Url;
        }

        private void ProcCreateGooroomeeFailed(string message)
        {
            Message = message;
        }

        private void ProcGetGooroomeeOtpUrlSuccess(GooroomeeOtpInfo info)
        {
            Source = info.Url;
        }

        private void ProcGetGooroomeeOtpUrlFailed(string message)
        {
            Message = message;
        }
    }

    /// <summary>
    /// TalkView is the first member, so a default ChatRoomState is TalkView.
    /// </summary>
    public enum ChatRoomState
    {
        TalkView,
        FetchView,
    }

    /// <summary>
    /// The only trigger, fired by BeginFetchChat.
    /// </summary>
    public enum StateTrigger
    {
        BeginFetchChat,
    }

    /// <summary>
    /// Wraps a ChatMember for the member list; the member is fixed once constructed.
    /// </summary>
    public sealed class MemberItem
    {
        public MemberItem(ChatMember code)
        {
            Code = code;
        }

        public ChatMember Code { get; }
    }

    /// <summary>
    /// Wraps one found talk for the search results; the talk is fixed once constructed.
    /// </summary>
    public sealed class SearchResultItem
    {
        public SearchResultItem(FileEntry code)
        {
            Code = code;
        }

        public FileEntry Code { get; }
    }

    /// <summary>
    /// ProcForwardComplete clears the instance held in ForwardTalkTemp.
    /// </summary>
    public sealed class ForwardTalkInfo
    {
        public FileEntry Code { get; set; }
    }

    public sealed class ForwardTargetInfo
    {
    }

    public sealed class ForwardTalkItem
    {
    }

    /// <summary>
    /// ProcCreateGooroomeeSuccess copies Url into Source, and ProcGetGooroomeeOtpUrlSuccess does
    /// the same with GooroomeeOtpInfo.
    /// </summary>
    public sealed class GooroomeeInfo
    {
        public string Url { get; set; }
    }

    public sealed class GooroomeeOtpInfo
    {
        public string Url { get; set; }
    }
}
