/*
 * Runs the client's RemoteRequests calls for head and profile images, remote requests, phone calls
 * and the autobot against the in-memory stub chat server. Each test gets a token from SignIn,
 * makes the call with Owner as the owning object, then waits for or counts the events and
 * notifications the client raises. Expected failure texts are the messages the stub's Fail calls
 * build, so changing them there breaks these tests.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.Chat;
using Xunit;

namespace ChatClient.Tests
{
    public class ImageRemoteBotTests : ServerTest
    {
        [Fact]
        public void DownloadHead_SavesJpegTurnedByExifOrientation()
        {
            var token = SignIn();
            var path = Path.Combine(AppContext.GetInstance().GetHeadFolder(), "kim.png");
            // Deleting first keeps a file from an earlier run from passing the checks; File.Delete
            // does not throw on a missing file.
            File.Delete(path);
            try
            {
                // EXIF orientation 6 asks for a quarter turn, which swaps width and height, so the
                // file is expected to be 2 wide, 4 high, and a JPEG despite the .png name.
                RemoteRequests.DownloadHead(token, "/headue/kim.png", Owner, 0, false, new ExifInfo { Orientation = 6 });

                var profile = (Tuple<object, string, int, string>)WaitFor(NotificationKind.Profile);
                Assert.Same(Owner, profile.Item1);
                Assert.Equal(path, profile.Item4);
                using (var image = Image.FromFile(profile.Item4))
                {
                    Assert.True(image.RawFormat.Equals(ImageFormat.Jpeg));
                    Assert.Equal(2, image.Width);
                    Assert.Equal(4, image.Height);
                }

                // A loading indicator shown for a head the server does not have is closed again.
                RemoteRequests.DownloadHead(token, "/headue/nobody.png", Owner, 0, true, null);
                Assert.Same(Owner, WaitFor(AppEvent.CloseLoadding));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ProfileImageSaver_SavesJpegAsSent_ThenUsesTheFileOnDisk()
        {
            var token = SignIn();
            var path = Path.Combine(AppContext.GetInstance().GetProfileImageFolder(), "lee-bg.png");
            File.Delete(path);
            try
            {
                RemoteRequests.ProfileImageSaver(token, "lee-bg.png", Owner, 1, null);

                var saved = (Tuple<object, string, int, string>)WaitFor(NotificationKind.ProfileBg);
                Assert.Equal(path, saved.Item4);
                using (var image = Image.FromFile(path))
                {
                    Assert.True(image.RawFormat.Equals(ImageFormat.Jpeg));
                    Assert.Equal(4, image.Width);
                    Assert.Equal(2, image.Height);
                }
                // The stub answers this token with 401, so the second ProfileBg notice is expected
                // to come from the file saved by the first call.
                RemoteRequests.ProfileImageSaver("not-a-token", "lee-bg.png", Owner, 1, null);
                Assert.Equal(2, Notices(NotificationKind.ProfileBg).Count);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ImageNamesLeavingTheirFolder_AreDroppedWithoutRequest()
        {
            var token = SignIn();
            RemoteRequests.DownloadHead(token, "/headue/../../outside.png", Owner, 0, false, null);
            RemoteRequests.ProfileImageSaver(token, "../../outside.png", Owner, 0, null);

            // Absence cannot be waited for, so the test sleeps long enough for any stray
            // background notice to arrive.
            Thread.Sleep(500);
            Assert.Empty(Notices(NotificationKind.Profile));
            Assert.Empty(Notices(NotificationKind.ProfileBg));
        }

        [Fact]
        public async Task RemoteRequest_StoresAnswer_ThenCancelSucceeds()
        {
            var token = SignIn();
            // Removing lee's entry first makes the stored answer checked below come from this run.
            AppContext.GetInstance().GetRemoteRequests().Remove("lee");
            await RemoteRequests.RemoteRequest(token, "lee", Owner);

            var started = (Tuple<string, string, object>)WaitFor(AppEvent.RemoteRequestSuccess);
            Assert.Equal("lee", started.Item1);
            Assert.Same(Owner, started.Item3);
            // The client keeps the server's answer id as Item1 of lee's entry, the value the
            // success event carries as Item2.
            Assert.Equal(started.Item2, AppContext.GetInstance().GetRemoteRequests()["lee"].Item1);

            // The stub cancels only an unended session whose target and answer both match, so the
            // stored answer must be passed.
            RemoteRequests.CancelRemoteRequest(token, "lee", started.Item2, Owner);
            WaitFor(AppEvent.RemoteRequestCancelSuccess);
            Assert.Empty(Bodies(AppEvent.RemoteRequestCancelFailed));
        }

        [Fact]
        public async Task RemoteRequest_UnknownUser_FailsWithServerMessage()
        {
            var token = SignIn();
            // The stub fails a target matching no user id or PC id with "No such user" plus the
            // target.
            await RemoteRequests.RemoteRequest(token, "nobody", Owner);

            var failed = WaitFor(AppEvent.RemoteRequestFailed);
            Assert.Equal("No such user nobody", Item2<string>(failed));
            Assert.Empty(Bodies(AppEvent.RemoteRequestSuccess));
        }

        [Fact]
        public async Task SendCancelRequest_RaisesRemoteCancelWithinPairedLoading()
        {
            var token = SignIn();
            await RemoteRequests.RemoteRequest(token, "lee", Owner);
            var answer = Item2<string>(WaitFor(AppEvent.RemoteRequestSuccess));
            // Clear drops the events from starting the request, so the Single checks count only
            // the cancel call's events.
            Clear();

            await RemoteRequests.SendCancelRequest(token, answer, Owner, false);
            Assert.Equal(answer, Assert.Single(Bodies(AppEvent.RemoteCancel)));
            Assert.Same(Owner, Assert.Single(Bodies(AppEvent.OpenLoadding)));
            Assert.Same(Owner, Assert.Single(Bodies(AppEvent.CloseLoadding)));
        }

        [Fact]
        public void CallPhone_UnknownNumberFails_KnownNumberOnlyFinishes()
        {
            var token = SignIn();
            // For an unknown number the stub still sends the success code, but with Success false
            // and a message, which the client reports through CallPhoneFailed.
            RemoteRequests.CallPhoneRequest(token, "999", "call", Owner);
            Assert.Same(Owner, WaitFor(AppEvent.CallPhoneFinished));
            var failed = Assert.Single(Bodies(AppEvent.CallPhoneFailed));
            Assert.Equal("No user has the number 999", Item1<string>(failed));

            Clear();
            RemoteRequests.CallPhoneRequest(token, "010-2222", "call", Owner);
            WaitFor(AppEvent.CallPhoneFinished);
            Assert.Empty(Bodies(AppEvent.CallPhoneFailed));
        }

        [Fact]
        public void EvalAutobot_PublishesResultAndClosesLoading()
        {
            var token = SignIn();
            RemoteRequests.EvalAutobotRequest(token, "1", Owner, new EvalAutobotPayload(), "room-1");

            Assert.Equal("room-1", WaitFor(AppEvent.EvalAutobotSuccess));
            Assert.Same(Owner, WaitFor(AppEvent.CloseLoadding));
        }

        [Fact]
        public void AutoResponse_AnswersKnownQuestion_FailsWithServerMessageOtherwise()
        {
            var token = SignIn();
            RemoteRequests.GetAutoResponseAsync(token, Owner, "vacation days?");
            var found = WaitFor(AppEvent.SearchAutoBotSuccess);
            Assert.Same(Owner, Item1<object>(found));
            // The stub answers with the text of the first autobot key found inside the question,
            // which arrives as Result.
            Assert.Equal("Vacation requests go to HR.", Item2<SearchAutoBotResponse>(found).Result);

            RemoteRequests.GetAutoResponseAsync(token, Owner, "lunch menu?");
            Assert.Equal("No answer for lunch menu?", Item2<string>(WaitFor(AppEvent.SearchAutoBotFailed)));
        }

        [Fact]
        public async Task ResponsKLogId_ReportsTheIdToTheServer()
        {
            var token = SignIn();
            await RemoteRequests.OnResponsKLogIdAsync(token, Owner, 42);

            // The stub stores each KlogId as a long, so the check needs 42L to match the list's
            // element type.
            Assert.Contains(42L, Server.KlogIds);
        }
    }
}
