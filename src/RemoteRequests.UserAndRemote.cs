/*
 * Makes authenticated HTTP calls for the signed-in user: it checks a talk state, fetches and
 * caches profile images, loads the user's own profile, loads the state options, invites members
 * into a chatroom and starts a remote request for a string key. Each call builds a fresh ApiClient
 * with the same content type, token header and user agent, awaits a string or byte response,
 * deserializes JSON and treats a code of 2000 as success. Results leave through AppContext setters
 * and EventBus events, except for the booleans returned by the two Task<bool> methods. A
 * WebException whose message contains "401" triggers BroadcastLogout, while other exceptions are
 * logged or swallowed. Methods that show a loading indicator publish OpenLoadding before the try
 * and CloseLoadding in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using Newtonsoft.Json;
using System.Net;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Media;
using App.Chat;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using Point = System.Drawing.Point;

public static partial class RemoteRequests
{
    /// <summary>
    /// Returns true only when the server answers with Code 2000, after storing r.Data.State through
    /// SetTalkState. An empty token, a null body, any other code or any exception all give false. A
    /// null Data on a 2000 reply throws inside the try and also ends as false.
    /// </summary>
    public static async Task<bool> QueryTState(string Token)
    {
        if (string.IsNullOrEmpty(Token))
            return false;
        Logger.Debug("QueryTStateRequest");
        try
        {
            using (var client = new ApiClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = StringTable.Get(-239679633);
                client.Headers.Add(StringTable.Get(-239679628), Token);
                // The user agent is a fixed product tag, a space, the app version, ";", the login
                // user's PcId and a StringTable suffix. When no user is logged in, ?. yields null
                // and the concatenation treats it as an empty string.
                client.Headers[HttpRequestHeader.UserAgent] = "ValteTec" + " " + AppContext.GetInstance().Version + ";" + AppContext.GetInstance().GetLoginUser()?.PcId + StringTable.Get(-239679704);

                var s = await client.DownloadStringTaskAsync(StringTable.Get(-239674231));
                if (s == null)
                    return false;
                Logger.Debug("QueryTStateRequest" + s);
                // A body that is not valid JSON throws here, and a literal "null" body yields a
                // null r that throws on the next line; both are caught and end as false.
                var r = JsonConvert.DeserializeObject<ProfileResponse>(s);
                if (r.Code == 2000)
                {
                    AppContext.GetInstance().SetTalkState(r.Data.State);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        catch (WebException ex) { }
        catch (Exception ex) { }
        finally
        {
            Logger.Debug("DownloadUserGloryRequest");
        }
        return false;
    }

    /// <summary>
    /// Resolves a profile image to a local file under the head folder and reports it by tracking a
    /// Profile notification carrying (Owner, ImageUrl, Index, filePath); callers get no return
    /// value. A cached file is reused when it is listed in GetHeadFiles and non-empty, or when it
    /// is non-empty and was written recently. Otherwise the bytes are downloaded, turned upright
    /// from the EXIF orientation and saved as JPEG.
    /// </summary>
    public static async void DownloadHead(string Token, string ImageUrl, object Owner, int Index, bool ShowLoading, ExifInfo ExifInfo)
    {
        if (StringHelper.IsNullOrEmpty(Token) || StringHelper.IsNullOrEmpty(ImageUrl))
            return;
        // Every "/headue/" occurrence is removed, so "/headue/a1.jpg" becomes "a1.jpg". Other
        // separators or ".." segments stay in the name, so the combined path is checked next, and
        // the method returns silently if it leaves the head folder.
        var fileName = ImageUrl.Replace("/headue/", string.Empty);
        var headFolder = AppContext.GetInstance().GetHeadFolder();
        var filePath = Path.Combine(headFolder, fileName);
        if (!IsInsideFolder(headFolder, filePath))
            return;
        // The fast path needs the name in the in-memory list and a non-empty file on disk; it does
        // no age check.
        if (AppContext.GetInstance().GetHeadFiles().Contains(fileName) && File.Exists(filePath) && new FileInfo(filePath).Length > 0)
        {
            AnalyticsTracker.Track(NotificationKind.Profile, Tuple.Create(Owner, ImageUrl, Index, filePath));
            return;
        }
        if (File.Exists(filePath) && new FileInfo(filePath).Length > 0)
        {
            var info = File.GetLastWriteTime(filePath);
            // Only dates are compared. With today the 10th the limit is the 3rd, so a file written
            // on the 4th passes (4 > 3), while one from the 3rd fails and is downloaded again.
            if (info.Date > DateTime.Now.Date.AddDays(-7))
            {
                // Registering the name lets the next call take the first branch without reading
                // the write time.
                if (!AppContext.GetInstance().GetHeadFiles().Contains(fileName))
                    AppContext.GetInstance().GetHeadFiles().Add(fileName);
                AnalyticsTracker.Track(NotificationKind.Profile, Tuple.Create(Owner, ImageUrl, Index, filePath));
                return;
            }
        }
        Logger.Debug("DownloadHeadRequest");
        // A loading indicator opened here is closed in finally on every path.
        if (ShowLoading)
            EventBus.Publish(AppEvent.OpenLoadding, Owner);
        try
        {
            using (var client = new ApiClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = StringTable.Get(-239679633);
                client.Headers.Add(StringTable.Get(-239679628), Token);
                client.Headers[HttpRequestHeader.UserAgent] = "ValteTec" + " " + AppContext.GetInstance().Version + ";" + AppContext.GetInstance().GetLoginUser()?.PcId + StringTable.Get(-239679704);
                // The image URL is URL-encoded and appended to a base address from StringTable. A
                // null or empty byte array skips caching and tracking but still reaches finally.
                var result = await client.DownloadDataTaskAsync(StringTable.Get(-239675535) + HttpUtility.UrlEncode(ImageUrl));
                if (result != null && result.Count() > 0)
                {
                    try
                    {
                        var degree = 0;
                        // Orientation follows the EXIF orientation tag (1 to 8). Value 1, a
                        // missing value or anything out of range falls to default, and the image
                        // is saved unchanged.
                        if (ExifInfo != null)
                        {
                            if (ExifInfo.Orientation.HasValue)
                                degree = ExifInfo.Orientation.Value;
                        }
                        using (MemoryStream oMemoryStream = new MemoryStream(result))
                        {
                            using (Image img = Image.FromStream(oMemoryStream))
                            {
                                switch (degree)
                                {
                                    case 2:
                                        img.RotateFlip(RotateFlipType.RotateNoneFlipX);
                                        break;
                                    case 3:
                                        img.RotateFlip(RotateFlipType.Rotate180FlipNone);
                                        break;
                                    case 4:
                                        img.RotateFlip(RotateFlipType.Rotate180FlipX);
                                        break;
                                    case 5:
                                        img.RotateFlip(RotateFlipType.Rotate90FlipX);
                                        break;
                                    // Tag 6 marks an image that needs a 90° clockwise turn to
                                    // stand upright, which Rotate90FlipNone applies.
                                    case 6:
                                        img.RotateFlip(RotateFlipType.Rotate90FlipNone);
                                        break;
                                    case 7:
                                        img.RotateFlip(RotateFlipType.Rotate270FlipX);
                                        break;
                                    case 8:
                                        img.RotateFlip(RotateFlipType.Rotate270FlipNone);
                                        break;
                                    default:
                                        break;
                                }
                                // Saving re-encodes whatever format arrived as JPEG and overwrites
                                // any older file at filePath. The rotation is written into the
                                // pixels, so later reads need no EXIF handling.
                                img.Save(filePath, ImageFormat.Jpeg);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Bytes that are no image are not cached and raise no Profile notification.
                        Logger.Debug(ex.Message + "," + ex.StackTrace);
                        return;
                    }
                    if (!AppContext.GetInstance().GetHeadFiles().Contains(fileName))
                        AppContext.GetInstance().GetHeadFiles().Add(fileName);
                    // Tracking runs only after the save succeeded and the name is registered, so
                    // the reported path refers to a file just written.
                    AnalyticsTracker.Track(NotificationKind.Profile, Tuple.Create(Owner, ImageUrl, Index, filePath));
                }
            }
        }
        catch (WebException ex)
        {
            // The 401 test inspects the exception message text, not the HTTP status. On a match
            // the method returns after BroadcastLogout, and finally still closes any loading
            // indicator.
            if (!string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf("401") >= 0)
            {
                Logger.Debug("Authorization failed-471");
                BroadcastLogout();
                return;
            }
            Logger.Debug(ex.Message + "," + ex.StackTrace);
        }
        catch (Exception ex) { Logger.Debug(ex.Message + "," + ex.StackTrace); }
        finally
        {
            Logger.Debug("DownloadHeadRequest");
            if (ShowLoading)
                EventBus.Publish(AppEvent.CloseLoadding, Owner);
        }
    }

    /// <summary>
    /// Normalizes both paths with Path.GetFullPath and tests for a case-insensitive prefix match
    /// against the base folder with a trailing separator added. The separator keeps a sibling such
    /// as "C:\heads2\x.jpg" from matching the base "C:\heads". An empty or null base resolves to
    /// the current directory, and any exception from path resolution, such as a null path, yields
    /// false.
    /// </summary>
    private static bool IsInsideFolder(string baseFolder, string path)
    {
        try
        {
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Publishes MeInfoSuccess and UserInfoSuccess for the current user. If a login user exists
    /// with jjq set and UserUpdate carries a non-empty Code and Color, it patches the in-memory
    /// profile and publishes both events with no network call. Otherwise it fetches the profile,
    /// applies the same patch to the returned user, stores it with SetLoginUser and publishes the
    /// events.
    /// </summary>
    public static async void MeInfoRequest(ProfileUpdate UserUpdate, object Context, string Token)
    {
        try
        {
            if (AppContext.GetInstance().GetLoginUser() != null)
                if (AppContext.GetInstance().GetLoginUser().jjq.HasValue && UserUpdate != null)
                    if (AppContext.GetInstance().GetLoginUser()?.Profile != null && !string.IsNullOrEmpty(UserUpdate.Code) && !string.IsNullOrEmpty(UserUpdate.Color))
                    {
                        // Only Code and Color are checked, so Name and jff are copied even when
                        // empty or null.
                        AppContext.GetInstance().GetLoginUser().Profile.Code = UserUpdate.Code;
                        AppContext.GetInstance().GetLoginUser().Profile.Color = UserUpdate.Color;
                        AppContext.GetInstance().GetLoginUser().Profile.Name = UserUpdate.Name;
                        AppContext.GetInstance().GetLoginUser().Profile.jff = UserUpdate.jff;
                        Logger.ProfileDebug("CodeColor:::::::::::" + AppContext.GetInstance().GetLoginUser().Profile.Code);
                        // The locally built response carries CodeNumber 2000 and the stored user,
                        // so listeners receive the same shape as a server reply.
                        var r = new ResultCodeResponse { Code = "2000", CodeNumber = 2000, Msg = string.Empty, User = AppContext.GetInstance().GetLoginUser() };
                        EventBus.Publish(AppEvent.MeInfoSuccess, r);
                        EventBus.Publish(AppEvent.UserInfoSuccess, Tuple.Create(r, Context));
                        return;
                    }
        }
        catch (Exception ex) { }
        // This is reached both when the local shortcut does not apply and when it threw. An empty
        // token or null Context then ends the call with no event.
        if (StringHelper.IsNullOrEmpty(Token) || Context == null)
            return;
        Logger.Debug("MeInfoRequest");
        try
        {
            using (var client = new ApiClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = StringTable.Get(-239679633);
                client.Headers.Add(StringTable.Get(-239679628), Token);
                client.Headers[HttpRequestHeader.UserAgent] = "ValteTec" + " " + AppContext.GetInstance().Version + ";" + AppContext.GetInstance().GetLoginUser()?.PcId + StringTable.Get(-239679704);
                var s = await client.DownloadStringTaskAsync(StringTable.Get(-239676266));
                // An empty body is reported as LoginFailed, not MeInfoFailed, with title and text
                // from StringTable.
                if (StringHelper.IsNullOrEmpty(s))
                {
                    EventBus.Publish(AppEvent.LoginFailed, Tuple.Create(StringTable.Get(-239674586), StringTable.Get(-239676323)));
                    return;
                }
                Logger.Debug("MeInfoRequest" + s);
                Logger.ProfileDebug("MeInfoRequest" + s);
                var r = JsonConvert.DeserializeObject<ResultCodeResponse>(s);
                // This response type is tested on CodeNumber, while the other replies here are
                // tested on Code.
                if (r.CodeNumber == 2000)
                {
                    if (UserUpdate != null)
                    {
                        if (r.User?.Profile != null && !string.IsNullOrEmpty(UserUpdate.Code) && !string.IsNullOrEmpty(UserUpdate.Color))
                        {
                            r.User.Profile.Code = UserUpdate.Code;
                            r.User.Profile.Color = UserUpdate.Color;
                            r.User.Profile.Name = UserUpdate.Name;
                            r.User.Profile.jff = UserUpdate.jff;
                            Logger.ProfileDebug("CodeColor:::::::::::" + r.User.Profile.Code);
                        }
                    }
                    // The server copy, patched or not, replaces the stored login user, so a later
                    // call may take the local shortcut if jjq is set on it.
                    AppContext.GetInstance().SetLoginUser(r.User);
                    EventBus.Publish(AppEvent.MeInfoSuccess, r);
                    EventBus.Publish(AppEvent.UserInfoSuccess, Tuple.Create(r, Context));
                }
                else
                {
                    // Codes that HandleErrorCode takes end the request silently, with no failure event.
                    if (HandleErrorCode(r.CodeNumber))
                        return;
                    if (StringHelper.IsNullOrEmpty(r.Msg))
                        EventBus.Publish(AppEvent.MeInfoFailed, Tuple.Create(StringTable.Get(-239676405), StringTable.Get(-239679897)));
                    else
                        EventBus.Publish(AppEvent.MeInfoFailed, Tuple.Create(StringTable.Get(-239676405), r.Msg));
                }
            }
        }
        catch (WebException ex)
        {
            if (!string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf("401") >= 0)
            {
                Logger.Debug("Authorization failed-471");
                BroadcastLogout();
                return;
            }
            // Web errors other than 401 are published as LoginFailed with the exception message
            // and logged through ProfileDebug.
            EventBus.Publish(AppEvent.LoginFailed, Tuple.Create(StringTable.Get(-239674586), ex.Message));
            Logger.ProfileDebug(ex.Message + "," + ex.StackTrace);
        }
        catch (Exception ex) { Logger.ProfileDebug(ex.Message + "," + ex.StackTrace); }
        finally
        {
            Logger.Debug("MeInfoRequest");
        }
    }

    /// <summary>
    /// Loads the selectable user states, stores them in AppContext and publishes UserStateOptions
    /// with the stored value read back. Returns true only for Code 2000; an empty token, empty
    /// body, null or non-2000 reply, or any exception returns false and publishes nothing.
    /// </summary>
    public static async Task<bool> GetUserStateOptions(string Token)
    {
        if (string.IsNullOrEmpty(Token))
            return false;
        try
        {
            using (var client = new ApiClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = StringTable.Get(-239679633);
                client.Headers.Add(StringTable.Get(-239679628), Token);
                client.Headers[HttpRequestHeader.UserAgent] = "ValteTec" + " " + AppContext.GetInstance().Version + ";" + AppContext.GetInstance().GetLoginUser()?.PcId + StringTable.Get(-239679704);
                var s = await client.DownloadStringTaskAsync(StringTable.Get(-239676939));
                if (StringHelper.IsNullOrEmpty(s))
                    return false;
                Logger.Debug("GetUserStateOptionsRequest" + s);
                var r = JsonConvert.DeserializeObject<UserStateResponse>(s);
                if (r != null && r.Code == 2000)
                {
                    // Stores the options list; Data being null passes null through.
                    AppContext.GetInstance().SetUserStateOptions(r.Data?.Options);
                    EventBus.Publish(AppEvent.UserStateOptions, AppContext.GetInstance().GetUserStateOptions());
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        catch (WebException ex) { }
        catch (Exception ex) { }
        return false;
    }

    /// <summary>
    /// Sends the member list as JSON to a room-specific address (a StringTable base, then RoomId,
    /// then "/State") with the HTTP method from StringTable. A loading indicator stays open for
    /// Owner until finally. It needs a non-empty token and room id, a non-null Owner and at least
    /// one member; otherwise it returns before any event.
    /// </summary>
    public static async void InviteChatroomRequest(string Token, string RoomId, MemberListResponse Request, object Owner)
    {
        if (StringHelper.IsNullOrEmpty(Token) || StringHelper.IsNullOrEmpty(RoomId) || Request == null || Request.Members == null || Request.Members.Count <= 0 || Owner == null)
            return;
        Logger.Debug("InviteChatroomRequest");
        EventBus.Publish(AppEvent.OpenLoadding, Owner);
        try
        {
            using (var client = new ApiClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = StringTable.Get(-239679633);
                client.Headers.Add(StringTable.Get(-239679628), Token);
                client.Headers[HttpRequestHeader.UserAgent] = "ValteTec" + " " + AppContext.GetInstance().Version + ";" + AppContext.GetInstance().GetLoginUser()?.PcId + StringTable.Get(-239679704);
                var s = await client.UploadStringTaskAsync(StringTable.Get(-239681060) + RoomId + "/State", StringTable.Get(-239680719),
                    JsonConvert.SerializeObject(Request));
                if (StringHelper.IsNullOrEmpty(s))
                {
                    // An empty body publishes a failure with StringTable texts, and the return
                    // still passes through finally, which closes the indicator.
                    EventBus.Publish(AppEvent.InviteChatroomFailed, Tuple.Create(StringTable.Get(-239718648), StringTable.Get(-239718631)));
                    return;
                }
                Logger.Debug("InviteChatroomRequest" + s);
                var r = JsonConvert.DeserializeObject<InviteResponse>(s);
                if (r.Code == 2000)
                {
                    EventBus.Publish(AppEvent.InviteChatroomSuccess, r.Data);
                    // On success FetchChatroom is called with the returned room id, the Owner and
                    // two true flags.
                    FetchChatroom(Token, r.Data?.Tid, Owner, true, true);
                }
                else
                {
                    // A non-2000 reply goes to HandleErrorCode first. If it does not take the
                    // code, InviteChatroomFailed is published with r.Msg, or with a StringTable
                    // text when Msg is empty.
                    if (HandleErrorCode(r.Code))
                        return;
                    if (StringHelper.IsNullOrEmpty(r.Msg))
                        EventBus.Publish(AppEvent.InviteChatroomFailed, Tuple.Create(StringTable.Get(-239718648), StringTable.Get(-239718708)));
                    else
                        EventBus.Publish(AppEvent.InviteChatroomFailed, Tuple.Create(StringTable.Get(-239718648), r.Msg));
                    return;
                }
            }
        }
        catch (WebException ex)
        {
            if (!string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf("401") >= 0)
            {
                Logger.Debug("Authorization failed-471");
                BroadcastLogout();
                return;
            }
            Logger.Debug(ex.Message + "," + ex.StackTrace);
        }
        catch (Exception ex) { Logger.Debug(ex.Message + "," + ex.StackTrace); }
        finally
        {
            Logger.Debug("InviteChatroomRequest");
            EventBus.Publish(AppEvent.CloseLoadding, Owner);
        }
    }

    /// <summary>
    /// Posts a Payload built from Key to an address that also carries the URL-encoded key. It
    /// records the answer in GetRemoteRequests under Key with a false flag and publishes
    /// RemoteRequestSuccess with (Key, Answer, Owner). Because it returns a Task, callers can await
    /// the whole exchange, including CloseLoadding in finally.
    /// </summary>
    public static async Task RemoteRequest(string Token, string Key, object Owner)
    {
        if (StringHelper.IsNullOrEmpty(Token) || StringHelper.IsNullOrEmpty(Key) || Owner == null)
            return;
        Logger.Debug("StartRemoteRequest");
        EventBus.Publish(AppEvent.OpenLoadding, Owner);
        try
        {
            using (var client = new ApiClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = StringTable.Get(-239679633);
                client.Headers.Add(StringTable.Get(-239679628), Token);
                client.Headers[HttpRequestHeader.UserAgent] = "ValteTec" + " " + AppContext.GetInstance().Version + ";" + AppContext.GetInstance().GetLoginUser()?.PcId + StringTable.Get(-239679704);
                // The key goes into the address URL-encoded and is also given to the Payload
                // constructor for the body.
                var body = JsonConvert.SerializeObject(new Payload<string>(Key));
                var s = await client.UploadStringTaskAsync(StringTable.Get(-239719246) + HttpUtility.UrlEncode(Key), StringTable.Get(-239680719), body);
                if (StringHelper.IsNullOrEmpty(s))
                {
                    // Failure events here carry Owner as a third item, so listeners can tell which
                    // view the request came from.
                    EventBus.Publish(AppEvent.RemoteRequestFailed, Tuple.Create(StringTable.Get(-239718648), StringTable.Get(-239718631), Owner));
                    return;
                }
                Logger.Debug("StartRemoteRequest" + s);
                var r = JsonConvert.DeserializeObject<RemoteResponse>(s);
                if (r.Code == 2000)
                {
                    try
                    {
                        // Dictionary.Add throws on a duplicate key; the catch keeps the first
                        // stored entry, and success is still raised with the new Answer value.
                        AppContext.GetInstance().GetRemoteRequests().Add(Key, new Tuple<string, bool>(r.Data?.Answer, false));
                    }
                    catch (Exception ex) { }
                    EventBus.Publish(AppEvent.RemoteRequestSuccess, Tuple.Create(Key, r.Data?.Answer, Owner));
                }
                else
                {
                    // Non-2000 replies go straight to RemoteRequestFailed with r.Msg as it is,
                    // empty or not; HandleErrorCode is not consulted here.
                    EventBus.Publish(AppEvent.RemoteRequestFailed, Tuple.Create(StringTable.Get(-239718648), r.Msg, Owner));
                }
            }
        }
        catch (WebException ex)
        {
            // A 401 ends with BroadcastLogout only. Other web errors and other exceptions are
            // logged with no failure event, so listeners see only CloseLoadding.
            if (!string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf("401") >= 0)
            {
                Logger.Debug("Authorization failed-471");
                BroadcastLogout();
                return;
            }
            Logger.Debug(ex.Message + "," + ex.StackTrace);
        }
        catch (Exception ex) { Logger.Debug(ex.Message + "," + ex.StackTrace); }
        finally
        {
            Logger.Debug("EndRemoteRequest");
            EventBus.Publish(AppEvent.CloseLoadding, Owner);
        }
    }
}
