/*
 * Exercises the chat-room and talk requests of RemoteRequests against the server that ServerTest
 * provides, checking which AppEvent or NotificationKind each call raises and what its body
 * carries. Each test signs in and passes the returned token to every request. FetchRoom and Search
 * wrap a request so a test can re-read room state or search results after changing them. Some
 * server changes land later than the call that made them, so those tests poll with short sleeps
 * before the final assertion. The last test captures Trace output to confirm that a request
 * reached the server.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Chat;
using Xunit;

namespace ChatClient.Tests
{
    public class RoomTalkTests : ServerTest
    {
        /// <summary>
        /// Calls Clear before the fetch so that WaitFor returns the UpdateChatroom raised by this
        /// fetch rather than one recorded earlier in the same test. The fetch task is blocked on,
        /// and the room is the first item of the event body.
        /// </summary>
        private ChatRoomData FetchRoom(string token, string tid)
        {
            Clear();
            RemoteRequests.FetchChatroom(token, tid, Owner, false, true).Wait();
            return Item1<ChatRoomData>(WaitFor(AppEvent.UpdateChatroom));
        }

        /// <summary>
        /// SearchTalkInfo is not awaited here, so the WaitFor on SearchTalkSuccess is what blocks
        /// until the reply arrives. The results are the second item of that body.
        /// </summary>
        private SearchTalkInfo Search(string token, string keyword)
        {
            Clear();
            RemoteRequests.SearchTalkInfo(token, keyword, Owner, "room-1");
            return Item2<SearchTalkInfo>(WaitFor(AppEvent.SearchTalkSuccess));
        }

        [Fact]
        public async Task ProbeChatroom_StoresAndPublishesTheRoomList()
        {
            var token = SignIn("lee", "lee-pass");
            // The room list is emptied first, so the single entry found afterwards can only have
            // come from this probe.
            AppContext.GetInstance().GetChatRooms().Clear();

            Assert.True(await RemoteRequests.ProbeChatroom(token, Owner));
            Assert.Equal("room-1", AppContext.GetInstance().GetChatRooms().Single().Tid);
            // Assert.Same requires the room held in the app context and the room inside the list
            // carried by ChatroomList to be the same instance.
            Assert.Same(AppContext.GetInstance().GetChatRooms().Single(), ((System.Collections.Generic.List<ChatRoomData>)Bodies(AppEvent.ChatroomList).Single()).Single());
        }

        [Fact]
        public void RenamedRoom_ComesBackUnderItsNewName()
        {
            var token = SignIn();
            RemoteRequests.UpdateChatroomName(token, "room-1", "Launch", Owner);

            // RequestUpdateChatroom carries only the room id. The test waits for CloseLoadding
            // before refetching, so the rename round trip has finished when the name is read back.
            Assert.Equal("room-1", WaitFor(AppEvent.RequestUpdateChatroom));
            WaitFor(AppEvent.CloseLoadding);
            Assert.Equal("Launch", FetchRoom(token, "room-1").Name);
        }

        [Fact]
        public void InvitedMembers_AppearInTheRoomThatUpdateChatroomCarries()
        {
            var token = SignIn();
            RemoteRequests.InviteChatroomRequest(token, "room-1", new MemberListResponse { Members = new System.Collections.Generic.List<string> { "park" } }, Owner);

            Assert.Equal("room-1", ((InviteResultInfo)WaitFor(AppEvent.InviteChatroomSuccess)).Tid);
            // The UpdateChatroom that follows the invite carries the refreshed room as its first
            // item and a flag as its second, which must be true.
            var update = WaitFor(AppEvent.UpdateChatroom);
            Assert.Contains("park", Item1<ChatRoomData>(update).MemList.Select(m => m.UserId));
            Assert.True(Item2<bool>(update));
        }

        [Fact]
        public void Invite_FailureCarriesServerMessage_AndEmptyListSendsNothing()
        {
            var token = SignIn();
            RemoteRequests.InviteChatroomRequest(token, "room-1", new MemberListResponse { Members = new System.Collections.Generic.List<string>() }, Owner);
            // The empty member list is checked right after the call with no wait. A missing
            // OpenLoadding shows that no request was started.
            Assert.Empty(Bodies(AppEvent.OpenLoadding));

            RemoteRequests.InviteChatroomRequest(token, "room-1", new MemberListResponse { Members = new System.Collections.Generic.List<string> { "ghost" } }, Owner);
            Assert.Equal("Unknown users: ghost", Item2<string>(WaitFor(AppEvent.InviteChatroomFailed)));
            // The failed invite must not be followed by a room refresh.
            Assert.Empty(Bodies(AppEvent.UpdateChatroom));
        }

        [Fact]
        public void PostedTalk_IsFoundBySearch_AndGoneAfterRemoveTalk()
        {
            var token = SignIn();
            // The PendingTalk goes in with an empty FileEntry. A successful post is expected to
            // fill its Id, and the test then reuses that Id for the search and the removal.
            var callback = new PendingTalk { Code = new FileEntry() };
            RemoteRequests.PostTalkMessage(token, "room-1", Owner, new TalkRequest { Message = "lunch at noon" }, callback);

            Assert.Same(callback, Item2<object>(WaitFor(NotificationKind.TalkSuccess)));
            Assert.NotNull(callback.Code.Id);
            Assert.Equal(callback.Code.Id, Search(token, "lunch").Talks.Single().Id);

            RemoteRequests.RemoveTalk(token, callback.Code.Id, "kim", Owner);
            // Removal takes effect later, so the search is retried up to 50 times at 100 ms
            // intervals, about five seconds in all, before the final check.
            for (var i = 0; i < 50 && Search(token, "lunch").Talks.Count > 0; i++)
                Thread.Sleep(100);
            Assert.Empty(Search(token, "lunch").Talks);
        }

        [Fact]
        public void PostTalk_FailureCodes_NotifyTalkFailed()
        {
            var token = SignIn();
            var callback = new PendingTalk { Code = new FileEntry() };

            // 4305 (not a member) first raises the server's message, then the generic failure.
            RemoteRequests.PostTalkMessage(token, "room-3", Owner, new TalkRequest { Message = "hi" }, callback);
            // The count of 2 makes the test wait until both TalkFailed notices are recorded, so
            // both can be indexed safely.
            WaitFor(NotificationKind.TalkFailed, 2);
            var failed = Notices(NotificationKind.TalkFailed);
            Assert.Equal("You are not a member of this room", Item2<string>(failed[0]));
            Assert.Same(callback, Item2<object>(failed[1]));

            Clear();
            // This room fails with a single TalkFailed notice that carries the callback object.
            // The Clear beforehand means the count of one checked below covers only this call and
            // the next one.
            RemoteRequests.PostTalkMessage(token, "room-9", Owner, new TalkRequest { Message = "hi" }, callback);
            Assert.Same(callback, Item2<object>(WaitFor(NotificationKind.TalkFailed)));
            // With a null owner the call is expected to raise nothing. After a fixed 300 ms wait
            // the count is still the one notice from the previous call. The Id stays null because
            // none of the three posts succeeded.
            RemoteRequests.PostTalkMessage(token, "room-1", null, new TalkRequest { Message = "hi" }, callback);
            Thread.Sleep(300);
            Assert.Single(Notices(NotificationKind.TalkFailed));
            Assert.Null(callback.Code.Id);
        }

        [Fact]
        public async Task TalkDetails_ThenLastReadTalkOfTheRoom()
        {
            var token = SignIn();
            RemoteRequests.FetchTalkDetails(token, "room-1", Owner);
            // FetchTalkDetails is not awaited. The UpdateTalk body pairs the TalkInfo with the
            // room id.
            var talks = WaitFor(AppEvent.UpdateTalk);
            Assert.Equal("room-1", Item2<string>(talks));
            Assert.Equal("Good morning", Item1<TalkInfo>(talks).Talks.Single().Message);

            // FetchLastReadTalkAsync is awaited, but its event is still collected through WaitFor,
            // so the test does not depend on when the event is raised.
            await RemoteRequests.FetchLastReadTalkAsync(token, "room-1", Owner);
            var lastRead = WaitFor(AppEvent.UpdateLastReadTalk);
            Assert.Equal("1", Item1<LastReadTalkInfo>(lastRead).TalkId);
            Assert.Equal("room-1", Item2<string>(lastRead));
        }

        [Fact]
        public async Task SendTalkMsg_PublishesTalksSinceTheDate_AndNeedsADate()
        {
            var token = SignIn();
            // A null date returns without publishing anything, so the empty check holds right
            // after the await.
            await RemoteRequests.SendTalkMsg(token, "room-1", null, Owner);
            Assert.Empty(Bodies(AppEvent.UpdateTalk));

            // The earlier date yields the one talk. The later date yields none. The second reply
            // is read with a count of 2 because the first UpdateTalk is still recorded.
            await RemoteRequests.SendTalkMsg(token, "room-1", new DateTime(2026, 11, 30), Owner);
            Assert.Single(Item1<TalkInfo>(WaitFor(AppEvent.UpdateTalk)).Talks);
            await RemoteRequests.SendTalkMsg(token, "room-1", new DateTime(2026, 12, 2), Owner);
            Assert.Empty(Item1<TalkInfo>(WaitFor(AppEvent.UpdateTalk, 2)).Talks);
        }

        [Fact]
        public void LoadChatroomMore_PublishesTheMembers()
        {
            var token = SignIn();
            RemoteRequests.LoadChatroomMore(token, "room-1", Owner);

            var more = (ChatroomMoreInfo)WaitFor(AppEvent.UpdateChatroomMore);
            // The members are compared in order, so the order returned by the server is part of
            // what is tested.
            Assert.Equal(new[] { "kim", "lee" }, more.MemList.Select(m => m.UserId));
        }

        [Fact]
        public void PreferenceUpdate_TurnsTheRoomsNotificationsOff()
        {
            var token = SignIn();
            // Notifications must be on before the update, otherwise the later false reading would
            // prove nothing.
            Assert.True(FetchRoom(token, "room-1").IsNotify);
            RemoteRequests.SendPreferenceUpdate(token, "room-1", Owner, false);

            // The preference change is polled up to 50 times at 100 ms intervals before the final
            // check.
            for (var i = 0; i < 50 && FetchRoom(token, "room-1").IsNotify == true; i++)
                Thread.Sleep(100);
            Assert.False(FetchRoom(token, "room-1").IsNotify);
        }

        [Fact]
        public async Task SpaceChildRooms_ReachTheServer()
        {
            var token = SignIn();
            // Trace.Listeners is process-wide. The listener is attached only around the call and
            // removed in finally, so other tests do not keep writing into it.
            var log = new StringTraceListener();
            Trace.Listeners.Add(log);
            try
            {
                await RemoteRequests.RequestSpaceChildRooms(token, new PostPayload(), Owner);
            }
            finally
            {
                Trace.Listeners.Remove(log);
            }
            // The test looks for the room id in the JSON form that appears in the traced request
            // text.
            Assert.Contains("\"Tid\":\"room-1\"", log.Text);
        }

        /// <summary>
        /// Collects everything written to Trace into one string. Writes may arrive on other threads
        /// while the test reads Text, so both sides lock the same builder.
        /// </summary>
        private sealed class StringTraceListener : TraceListener
        {
            private readonly System.Text.StringBuilder text = new System.Text.StringBuilder();

            public string Text
            {
                get { lock (text) return text.ToString(); }
            }

            public override void Write(string message)
            {
                lock (text)
                    text.Append(message);
            }

            public override void WriteLine(string message)
            {
                // Appends a newline and delegates to Write, so the lock is taken once per line.
                Write(message + "\n");
            }
        }
    }
}
