/*
 * Provides an in-process publish/subscribe hub. Receivers register a delegate, and Publish wraps
 * the event kind and body in one CommandMessage that each receiver gets in turn. The list is
 * locked only while it is changed or copied, and receivers run outside the lock on that copy. A
 * receiver can therefore subscribe or unsubscribe during delivery without deadlock, and the change
 * takes effect from the next Publish.
 */
using System;
using System.Collections.Generic;

namespace App.Chat
{
    /// <summary>
    /// The app-wide event bus: every subscriber receives each published event, in order, on the
    /// publishing thread.
    /// </summary>
    public static class EventBus
    {
        /// <summary>
        /// Duplicates are allowed. Subscribing the same delegate twice delivers each event twice,
        /// and each Unsubscribe call removes one copy.
        /// </summary>
        private static readonly List<Action<CommandMessage>> subscribers = new List<Action<CommandMessage>>();

        public static void Subscribe(Action<CommandMessage> receiver)
        {
            lock (subscribers)
                subscribers.Add(receiver);
        }

        public static void Unsubscribe(Action<CommandMessage> receiver)
        {
            // Delegates compare by target and method, so a new method-group delegate for the same
            // instance method removes the one added earlier. Removing an absent delegate does
            // nothing.
            lock (subscribers)
                subscribers.Remove(receiver);
        }

        public static void Publish(AppEvent command, object body)
        {
            Action<CommandMessage>[] receivers;
            lock (subscribers)
                receivers = subscribers.ToArray();
            var message = new CommandMessage(command, body);
            // An exception from one receiver stops delivery to the receivers after it and
            // propagates to the caller of Publish.
            foreach (var receiver in receivers)
                receiver(message);
        }
    }

    /// <summary>
    /// Every receiver gets this same instance. The body comes back as object, and the receiver
    /// casts it according to Command.
    /// </summary>
    public sealed class CommandMessage
    {
        private readonly object body;

        public CommandMessage(AppEvent command, object body)
        {
            Command = command;
            this.body = body;
        }

        public AppEvent Command { get; }

        public object GetBody()
        {
            return body;
        }
    }

    public enum AppEvent
    {
        ApprovalCountFailed, ApprovalCountSuccess, BodyHtml, BodyHtmlDetail, CallPhoneFailed, CallPhoneFinished,
        ChangeChatRoomColor, ChangeChatRoomColorDefault, ChatMute, ChatroomList, CheckCreateCahtroom, CloseLoadding,
        CmdExitProgram, CreateGooroomeeFailed, CreateGooroomeeSuccess, CreateGroupFailed, CreateGroupSuccess, Crypto,
        DeleteTalkSuccess, DetailUserInfoViewClose, DetailUserInfoViewOpen, DuplicateTokens, EmailCountFailed,
        EmailCountSuccess, EvalAutobotSuccess, ExitChatroom, ExitProgram, FileListInfoFailed, FileListInfoSuccess,
        FontUpdate, ForwardComplete, ForwardTalk, ForwardTalkSelect, ForwardTalkSelectList, ForwardToMe,
        ForwardToMeCreateChatroom, ForwardToMeSendTalk, GetGooroomeeOtpUrlFailed, GetGooroomeeOtpUrlSuccess,
        GetLegacyAuthTokenSuccess, GetMsgAuthTokenSuccess, GetUserListBulkFailed, GetUserListBulkSuccess, InvalidIdPW,
        InviteChatroom, InviteChatroomFailed, InviteChatroomSuccess, LoginFailed, LoginSuccess, Logout, LogoutFailed,
        LogoutSuccess, MeInfoFailed, MeInfoSuccess, Message, ModifyGroupFailed, ModifyGroupSuccess, NotifyBalloon,
        OpenLoadding, PowerSaveLogin, PowerSaveLogout, RefureshData, RemoteAccept, RemoteAcceptQuery,
        RemoteAcceptQueryOK, RemoteCancel, RemoteReject, RemoteRequestCancelFailed, RemoteRequestCancelSuccess,
        RemoteRequestFailed, RemoteRequestSuccess, RequestUpdateChatroom, SearchAutoBotFailed, SearchAutoBotSuccess,
        SearchTalkFailed, SearchTalkSuccess, ServerError403, TalkArchiveOptions, TokenFailed, UpdateChatroom,
        UpdateChatroomMore, UpdateCount, UpdateLastReadTalk, UpdatePcState, UpdateTalk, UpdateTalkCheck,
        UpdateTalkSelect, UpdateUserState, UserInfoFailed, UserInfoSuccess, UserPhoneInfoSuccess,
        UserProfileBgSuccess, UserStateOptions, UserTagFailed, UserTagSuccess, VexCheckUserFail, VexCheckUserSuccess,
    }
}
