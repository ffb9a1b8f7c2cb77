/*
 * Tests sign-in, sign-out and session handling in RemoteRequests against the server, reading
 * results from AppEvent bodies and from the AppContext singleton that the requests update. The
 * login and logout tests check both which events fire and what the context holds afterwards, such
 * as the session token being cleared. The MeInfo tests cover fetching and merging, applying an
 * update to a cached user with no request, and fetching when the update lacks a color. The final
 * tests check which result codes count as session errors and whether the server's check calls
 * accept a token.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using App.Chat;
using Xunit;

namespace ChatClient.Tests
{
    public class SessionTests : ServerTest
    {
        [Fact]
        public void SignIn_LoadsRoomsAndStateOptionsBeforeLoginSuccess()
        {
            // LoginAsync is not awaited. The rooms, state options, ChatroomList and request info
            // are expected to be in place by the time LoginSuccess is seen, and that event's
            // second item is the password.
            RemoteRequests.LoginAsync("kim", "kim-pass", Owner);
            var success = WaitFor(AppEvent.LoginSuccess);

            Assert.Equal("kim-pass", Item2<string>(success));
            Assert.Equal(new[] { "room-1", "room-2" }, AppContext.GetInstance().GetChatRooms().Select(r => r.Tid));
            Assert.Equal(3, AppContext.GetInstance().GetUserStateOptions().Count);
            Assert.NotNull(Bodies(AppEvent.ChatroomList).Single());
            Assert.Equal("kim", AppContext.GetInstance().GetRequestInfo().Id);
            Assert.Equal(8, AppContext.GetInstance().GetSecurePassword().Length);
            // CloseLoadding is expected to follow a successful sign-in.
            WaitFor(AppEvent.CloseLoadding);
        }

        [Fact]
        public void WrongPassword_RaisesLoginFailedWithServerMessageAndDropsSession()
        {
            // Signing in first gives a live session, so the null token afterwards shows that the
            // failed login dropped it.
            SignIn();
            RemoteRequests.LoginAsync("kim", "wrong", Owner);

            var failed = WaitFor(AppEvent.LoginFailed);
            Assert.Equal("Wrong user id or password", Item2<string>(failed));
            Assert.Null(AppContext.GetInstance().GetSessionToken());
        }

        [Fact]
        public void BlankUser_RaisesLoginFailedWithoutRequest()
        {
            // A blank user id fails synchronously. LoginFailed is already recorded with no wait,
            // and the missing OpenLoadding shows that no request was started.
            RemoteRequests.LoginAsync(" ".Trim(), "kim-pass", Owner);

            Assert.Single(Bodies(AppEvent.LoginFailed));
            Assert.Empty(Bodies(AppEvent.OpenLoadding));
        }

        [Fact]
        public async Task UserInitiatedLogout_WaitsForServer_ThenOldTokenIsRefused()
        {
            var token = SignIn();
            // With the user-initiated flag, LogoutSuccess is not raised at once. The event carries
            // the owner only after the server answers.
            RemoteRequests.Logout(token, Owner, true);
            Assert.Empty(Bodies(AppEvent.LogoutSuccess));

            Assert.Same(Owner, WaitFor(AppEvent.LogoutSuccess));
            Assert.Null(AppContext.GetInstance().GetSessionToken());
            // After this sign-out the old token is refused by the server check.
            Assert.False(await RemoteRequests.CheckResultCode(token));
        }

        [Fact]
        public void Logout_NotStartedByUser_SignsOutAtOnce()
        {
            var token = SignIn();
            // Without the flag, sign-out happens immediately, so LogoutSuccess is already recorded
            // and the token is gone before any wait.
            RemoteRequests.Logout(token, Owner);

            Assert.Single(Bodies(AppEvent.LogoutSuccess));
            Assert.Null(AppContext.GetInstance().GetSessionToken());
            WaitFor(AppEvent.CloseLoadding);
            Assert.Empty(Bodies(AppEvent.LogoutFailed));
        }

        [Fact]
        public void RefusedToken_SignsTheUserOut()
        {
            SignIn();
            // The third argument is the token. A refused token is handled as a sign-out whose body
            // is the AppContext instance rather than the owner, and MeInfoFailed is not raised.
            RemoteRequests.MeInfoRequest(null, Owner, "not-a-token");

            Assert.Same(AppContext.GetInstance(), WaitFor(AppEvent.LogoutSuccess));
            Assert.Null(AppContext.GetInstance().GetSessionToken());
            Assert.Empty(Bodies(AppEvent.MeInfoFailed));
        }

        [Fact]
        public void MeInfo_FetchesProfileAndMergesTheUpdate()
        {
            var token = SignIn();
            // The merged result takes PcId from the server and the profile code from the update.
            // The new name also reaches the login user held in the context.
            RemoteRequests.MeInfoRequest(new ProfileUpdate { Code = "K9", Color = "#000000", Name = "Kimmy" }, Owner, token);

            var info = (ResultCodeResponse)WaitFor(AppEvent.MeInfoSuccess);
            Assert.Equal("PC-KIM", info.User.PcId);
            Assert.Equal("K9", info.User.Profile.Code);
            Assert.Equal("Kimmy", AppContext.GetInstance().GetLoginUser().Profile.Name);
            Assert.Same(Owner, Item2<object>(WaitFor(AppEvent.UserInfoSuccess)));
        }

        [Fact]
        public void MeInfo_WithCachedProfile_AppliesUpdateWithoutRequest()
        {
            // The cached user has PcId, jjq and a profile, and the update has a color.
            // MeInfoRequest then answers at once, even with a null owner and a null token. It
            // records a result with CodeNumber 2000 and applies the update to the cached profile.
            AppContext.GetInstance().SetLoginUser(new UserInfo { PcId = "PC-KIM", jjq = 1, Profile = new UserProfile { Code = "K1" } });
            RemoteRequests.MeInfoRequest(new ProfileUpdate { Code = "K2", Color = "#111111" }, null, null);

            var info = (ResultCodeResponse)Bodies(AppEvent.MeInfoSuccess).Single();
            Assert.Equal(2000, info.CodeNumber);
            Assert.Equal("K2", AppContext.GetInstance().GetLoginUser().Profile.Code);
        }

        [Fact]
        public void MeInfo_WithUpdateMissingColor_FetchesAndKeepsServerProfile()
        {
            var token = SignIn();
            // Here the cached user has no PcId and the update has no Color. The request goes to
            // the server, and the server's profile code is kept instead of the update's.
            AppContext.GetInstance().SetLoginUser(new UserInfo { jjq = 1, Profile = new UserProfile() });
            RemoteRequests.MeInfoRequest(new ProfileUpdate { Code = "K9" }, Owner, token);

            var info = (ResultCodeResponse)WaitFor(AppEvent.MeInfoSuccess);
            Assert.Equal("K1", info.User.Profile.Code);
        }

        [Fact]
        public void SignInElsewhere_IsTakenBySessionHandling_WithoutFailureOfItsOwn()
        {
            var first = SignIn();
            // The second sign-in makes the first token stale. Using that token raises
            // DuplicateTokens with SignedInElsewhereCode and does not raise UserInfoFailed.
            SignIn();
            RemoteRequests.GetEmployeeInfo(first, Owner, new[] { "lee" });

            Assert.Equal(RemoteRequests.SignedInElsewhereCode, WaitFor(AppEvent.DuplicateTokens));
            Assert.Empty(Bodies(AppEvent.UserInfoFailed));
        }

        [Fact]
        public void HandleErrorCode_TakesSessionCodesOnly()
        {
            // HandleErrorCode returns true only for session codes, and for TokenExpiredCode it
            // raises TokenFailed. For 4100 and 0 it returns false and adds no event, so a single
            // TokenFailed remains.
            Assert.True(RemoteRequests.HandleErrorCode(RemoteRequests.TokenExpiredCode));
            Assert.Single(Bodies(AppEvent.TokenFailed));
            Assert.False(RemoteRequests.HandleErrorCode(4100));
            Assert.False(RemoteRequests.HandleErrorCode(0));
            Assert.Single(Bodies(AppEvent.TokenFailed));
        }

        [Fact]
        public async Task CheckResultCodeAndQueryTState_AcceptTheSessionToken()
        {
            var token = SignIn();

            Assert.True(await RemoteRequests.CheckResultCode(token));
            Assert.True(await RemoteRequests.QueryTState(token));
            // A null token is refused by QueryTState.
            Assert.False(await RemoteRequests.QueryTState(null));
        }
    }
}
