/*
 * Covers user lookup, presence, tags, groups, group files and emoticon downloads in RemoteRequests
 * against the server. Most requests are not awaited, so each test waits for the event it expects,
 * passing a count when several events of the same kind must arrive, and then reads all recorded
 * bodies in order. Event bodies are tuples whose positions are read through Item1, Item2 or casts,
 * so the tuple shapes asserted here are what listeners depend on. One test makes the server answer
 * every request with non-JSON text, and the emoticon test writes files under the user save root
 * and deletes them in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.Chat;
using Xunit;

namespace ChatClient.Tests
{
    public class UserGroupFileTests : ServerTest
    {
        /// <summary>
        /// Casts every body to the four-string state tuple. A body of any other shape throws
        /// InvalidCastException when ToList enumerates it.
        /// </summary>
        private static List<Tuple<string, string, string, string>> UserStates(IEnumerable<object> bodies)
        {
            return bodies.Cast<Tuple<string, string, string, string>>().ToList();
        }

        [Fact]
        public void GetUserInfo_ByPcIds_PublishesInfoModeAndStatePerUser()
        {
            var token = SignIn();
            RemoteRequests.GetUserInfo(token, Owner, new[] { "PC-KIM", "PC-LEE" });

            // Waiting for the second UpdateUserState is taken to mean that both lookups have
            // finished before the other event lists are read.
            WaitFor(AppEvent.UpdateUserState, 2);
            // Each UserInfoSuccess pairs a ResultCodeResponse with the caller, one per PcId and in
            // request order.
            Assert.Equal(new[] { "PC-KIM", "PC-LEE" }, Bodies(AppEvent.UserInfoSuccess).Select(b => Item1<ResultCodeResponse>(b).WorkDateInfo.PcId));
            Assert.All(Bodies(AppEvent.UserInfoSuccess), b => Assert.Same(Owner, Item2<object>(b)));
            // UpdatePcState bodies are three-string tuples whose first two items are the id and
            // the mode name.
            Assert.Equal(new[] { "PC-KIM:Office", "PC-LEE:Home" }, Bodies(AppEvent.UpdatePcState).Cast<Tuple<string, string, string>>().Select(t => t.Item1 + ":" + t.Item2));
            Assert.Equal(new[] { "PC-KIM:Online", "PC-LEE:Away" }, UserStates(Bodies(AppEvent.UpdateUserState)).Select(t => t.Item1 + ":" + t.Item2));

            // A reply that is not JSON ends in UserInfoFailed for the same caller.
            AnswerEveryRequestWith("<html>busy</html>");
            RemoteRequests.GetUserInfo(token, Owner, new[] { "PC-KIM" });
            // The failure body is a three-item tuple whose third item is the original caller.
            Assert.Same(Owner, ((Tuple<string, string, object>)WaitFor(AppEvent.UserInfoFailed)).Item3);
        }

        [Fact]
        public void GetEmployeeInfo_PublishesOnePcStatePerEmployee()
        {
            var token = SignIn();
            RemoteRequests.GetEmployeeInfo(token, Owner, new[] { "kim", "lee" });

            WaitFor(AppEvent.UpdatePcState, 2);
            Assert.Equal(new[] { "kim:Online", "lee:Away" }, Bodies(AppEvent.UpdatePcState).Cast<Tuple<string, string, string>>().Select(t => t.Item1 + ":" + t.Item2));
        }

        [Fact]
        public async Task GetUserInfoAsync_ShowsStates_IncludingOneJustSent()
        {
            var token = SignIn();
            RemoteRequests.GetUserInfoAsync(token, Owner, new[] { "lee" });
            var lee = (Tuple<string, string, string, string>)WaitFor(AppEvent.UpdateUserState);
            // The state tuple holds the user id, the state name, a color and a date string, in
            // that order.
            Assert.Equal(Tuple.Create("lee", "Away", "#AAAA00", "2026-12-02"), lee);

            // SendStateUpdate is awaited so that the following lookup sees the new state. The
            // second UpdateUserState is read because the first is still recorded.
            await RemoteRequests.SendStateUpdate(token, "Busy", Owner);
            RemoteRequests.GetUserInfoAsync(token, Owner, new[] { "kim" });
            var kim = (Tuple<string, string, string, string>)WaitFor(AppEvent.UpdateUserState, 2);
            Assert.Equal("kim", kim.Item1);
            Assert.Equal("Busy", kim.Item2);
        }

        [Fact]
        public void GetUserListBulk_ReturnsMatchingUsersWithKey()
        {
            var token = SignIn();
            // The key is a fragment of a user name, and exactly one user is expected to match.
            RemoteRequests.GetUserListBulkAsync(token, "Le", Owner);

            var found = WaitFor(AppEvent.GetUserListBulkSuccess);
            Assert.Equal(new[] { "lee" }, Item1<List<UserState>>(found).Select(u => u.UserName));
            Assert.Same(Owner, Item2<object>(found));
        }

        [Fact]
        public void LoadUserInfoAndPhoneInfo_ReturnBackgroundAndUserRecord()
        {
            var token = SignIn();
            RemoteRequests.LoadUserInfo(token, Owner, "kim");
            // Both requests are in flight together, and each event is waited for separately. Note
            // that the caller is the first item of the background body but the second item of the
            // phone body.
            RemoteRequests.FetchUserPhoneInfo(token, Owner, "lee");

            var background = WaitFor(AppEvent.UserProfileBgSuccess);
            Assert.Same(Owner, Item1<object>(background));
            Assert.Equal("kim-bg.png", Item2<string>(background));
            var phone = WaitFor(AppEvent.UserPhoneInfoSuccess);
            Assert.Equal("PC-LEE", Item1<UserInfo>(phone).PcId);
            Assert.Same(Owner, Item2<object>(phone));
        }

        [Fact]
        public async Task BroadcastUserInfo_ReportedStateIsServedAfterwards()
        {
            var token = SignIn();
            var item = new UserInfoItem { PcId = "PC-LEE", State = new StateInfo { Name = "Busy", Color = "#AA0000" } };
            // The broadcast is awaited before the lookup, so the state it reported must already be
            // served.
            await RemoteRequests.BroadcastUserInfo(token, new BatchRequest { Items = new List<UserInfoItem> { item } }, Owner);

            RemoteRequests.GetUserInfo(token, Owner, new[] { "PC-LEE" });
            var state = (Tuple<string, string, string, string>)WaitFor(AppEvent.UpdateUserState);
            Assert.Equal("PC-LEE", state.Item1);
            Assert.Equal("Busy", state.Item2);
        }

        [Fact]
        public void GetUserTagInfo_PublishesTheTags()
        {
            var token = SignIn();
            RemoteRequests.GetUserTagInfo(token, Owner);

            // The tag list is compared in order.
            Assert.Equal(new[] { "sales", "support" }, (List<string>)WaitFor(AppEvent.UserTagSuccess));
        }

        [Fact]
        public void GetMsgAuthToken_PublishesUserAndToken()
        {
            var token = SignIn();
            RemoteRequests.GetMsgAuthToken(token, Owner, "lee");

            var auth = WaitFor(AppEvent.GetMsgAuthTokenSuccess);
            Assert.Equal("lee", Item1<string>(auth));
            // Only the user id is compared exactly. The token is checked just for being present.
            Assert.False(string.IsNullOrEmpty(Item2<string>(auth)));
        }

        [Fact]
        public void CreateGroup_EchoesRequest_BlankNameFailsWithServerMessage()
        {
            var token = SignIn();
            var request = new GroupRequest { Name = "New", Members = new List<string> { "kim", "lee" } };
            RemoteRequests.CreateGroup(token, Owner, request);
            var created = WaitFor(AppEvent.CreateGroupSuccess);
            // CreateGroupSuccess carries the same request instance that was passed in, not a copy,
            // together with the caller.
            Assert.Same(request, Item1<GroupRequest>(created));
            Assert.Same(Owner, Item2<object>(created));

            RemoteRequests.CreateGroup(token, Owner, new GroupRequest { Name = "", Members = new List<string> { "kim" } });
            Assert.Equal("A group needs a name", Item2<string>(WaitFor(AppEvent.CreateGroupFailed)));
            // The blank-name failure must not add a second success.
            Assert.Single(Bodies(AppEvent.CreateGroupSuccess));
        }

        [Fact]
        public async Task ModifyGroup_RunsChainedCommand_ThenSucceedsOnceWithRobotName()
        {
            var token = SignIn();
            var group = new Group { Id = "g-1", Cmd = "rename", Name = "Renamed", ExtentionCmd = "retype", Type = Group.ROBOT };
            // With ExtentionCmd set, the awaited call runs a second command after the first.
            // Afterwards Cmd holds the extension command and ExtentionCmd is empty. For a ROBOT
            // group, AName takes the group name, and ModifyGroupSuccess fires only once for the
            // whole chain.
            await RemoteRequests.ModifyGroupAsync(token, group, Owner);

            var success = Bodies(AppEvent.ModifyGroupSuccess).Single();
            Assert.Same(group, Item1<Group>(success));
            Assert.Equal("retype", group.Cmd);
            Assert.Equal(string.Empty, group.ExtentionCmd);
            Assert.Equal("Renamed", group.AName);
            Assert.Empty(Bodies(AppEvent.ModifyGroupFailed));
        }

        [Fact]
        public async Task ModifyGroup_UnknownGroup_FailsWithServerMessage()
        {
            var token = SignIn();
            // This call is awaited, so both event lists can be read without waiting.
            await RemoteRequests.ModifyGroupAsync(token, new Group { Id = "g-9", Cmd = "rename", Name = "X" }, Owner);

            Assert.Equal("No such group", Item2<string>(Bodies(AppEvent.ModifyGroupFailed).Single()));
            Assert.Empty(Bodies(AppEvent.ModifyGroupSuccess));
        }

        [Fact]
        public void GetFileListInfo_ListsRootThenFolder()
        {
            var token = SignIn();
            // A null folder id lists the group's root, which holds the folder entry followed by a
            // file.
            RemoteRequests.GetFileListInfo(token, "g-1", Owner, null);
            var root = Item2<List<FileEntry>>(WaitFor(AppEvent.FileListInfoSuccess));
            Assert.Equal(new[] { "f-1", "file-3" }, root.Select(f => f.Id));
            Assert.Equal("readme.txt", root[1].Name);

            RemoteRequests.GetFileListInfo(token, "g-1", Owner, "f-1");
            // Passing the folder id lists that folder. The count of 2 is needed because the root
            // listing is still recorded.
            var folder = WaitFor(AppEvent.FileListInfoSuccess, 2);
            Assert.Same(Owner, Item1<object>(folder));
            Assert.Equal(new[] { "plan.txt", "notes.txt" }, Item2<List<FileEntry>>(folder).Select(f => f.Name));
        }

        [Fact]
        public void GetFileListInfo_UnknownGroup_FailsWithServerMessage()
        {
            var token = SignIn();
            RemoteRequests.GetFileListInfo(token, "g-9", Owner, null);

            // The failure body puts the caller first and the server's message second.
            var failed = WaitFor(AppEvent.FileListInfoFailed);
            Assert.Same(Owner, Item1<object>(failed));
            Assert.Equal("No such group", Item2<string>(failed));
        }

        [Fact]
        public void GetEmoticonPolicies_SavesPacks_UsesCache_RefetchesWhenAFileIsMissing()
        {
            var token = SignIn();
            var root = AppContext.GetInstance().GetUserSaveRoot();
            // Each pack is saved under the user save root as a file named after the pack, and the
            // finally block removes both files so later runs start empty.
            var smile = Path.Combine(root, "smile3");
            var wave = Path.Combine(root, "wave1");
            try
            {
                RemoteRequests.GetEmoticonPolicies(token, Owner, true);
                // The first call downloads both packs and writes them to disk before the success
                // notice, which carries the caller.
                Assert.Same(Owner, WaitFor(NotificationKind.EmoticonPoliciesSuccess));
                Assert.Equal("smile pack", File.ReadAllText(smile));
                Assert.Equal("wave pack", File.ReadAllText(wave));

                WaitFor(AppEvent.CloseLoadding);
                // After loading closes and events are cleared, a call made while both files exist
                // is served from cache. Success is recorded at once and no OpenLoadding is raised.
                Clear();
                RemoteRequests.GetEmoticonPolicies(token, Owner, true);
                Assert.Single(Notices(NotificationKind.EmoticonPoliciesSuccess));
                Assert.Empty(Bodies(AppEvent.OpenLoadding));

                // Deleting one file forces a fresh download. Clear is not called in between, so
                // the count of 2 includes the cached success above, and a single OpenLoadding
                // marks the new request.
                File.Delete(wave);
                RemoteRequests.GetEmoticonPolicies(token, Owner, true);
                WaitFor(NotificationKind.EmoticonPoliciesSuccess, 2);
                Assert.Single(Bodies(AppEvent.OpenLoadding));
                Assert.Equal("wave pack", File.ReadAllText(wave));
            }
            finally
            {
                // File.Delete does not throw for a missing file, so the cleanup also works if the
                // test failed before the files were written.
                File.Delete(smile);
                File.Delete(wave);
            }
        }
    }
}
