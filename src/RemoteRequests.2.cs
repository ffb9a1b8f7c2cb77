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
    private static async Task<bool> QueryTState(string Token)
    {
        if (string.IsNullOrEmpty(Token))
            return false;
        Logger.amf("QueryTStateRequest");
        try
        {
            using (var client = new ApiClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = StringTable.ber(-239679633);
                client.Headers.Add(StringTable.ber(-239679628), Token);
                client.Headers[HttpRequestHeader.UserAgent] = "ValteTec" + " " + AppContext.eog().Version + ";" + AppContext.eog().jsr()?.jir + StringTable.ber(-239679704);

                var s = await client.cho(StringTable.ber(-239674231));
                if (s == null)
                    return false;
                Logger.amf("QueryTStateRequest" + s);
                var r = JsonConvert.DeserializeObject<ProfileResponse>(s);
                if (r.jgl == 2000)
                {
                    AppContext.eog().eog(r.jgm.jlb);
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
            Logger.amf("DownloadUserGloryRequest");
        }
        return false;
    }

    /// <summary>
    /// Fire-and-forget (async void): the caller cannot await or observe failure, so every result is
    /// reported through AnalyticsTracker or the log. The cache is keyed by the URL with "/headue/"
    /// removed, so two URLs that differ only in that segment share one file.
    /// </summary>
    private static async void DownloadHead(string Token, string ImageUrl, object Owner, int Index, bool ShowLoading, ExifInfo ExifInfo)
    {
        if (StringHelper.bfn(Token) || StringHelper.bfn(ImageUrl))
            return;
        var fileName = ImageUrl.Replace("/headue/", string.Empty);
        var headFolder = AppContext.eog().eok();
        var filePath = Path.Combine(headFolder, fileName);
        // The file name comes from the server URL; a name holding ".." or a rooted path would
        // resolve outside the head folder, so such requests are dropped without a download.
        if (!IsInsideFolder(headFolder, filePath))
            return;
        // A name already in the in-memory set is reused without the age check; only a non-empty
        // file on disk counts, so a zero-byte file left by a failed save is fetched again.
        if (AppContext.eog().jsu().Contains(fileName) && File.Exists(filePath) && new FileInfo(filePath).Length > 0)
        {
            AnalyticsTracker.caq(NotificationKind.Profile, Tuple.Create(Owner, ImageUrl, Index, filePath));
            return;
        }
        if (File.Exists(filePath) && new FileInfo(filePath).Length > 0)
        {
            var info = File.GetLastWriteTime(filePath);
            // Date-only comparison: a file written within the last seven calendar days is fresh.
            // For example, on the 10th a file written on the 4th passes, one written on the 3rd is
            // downloaded again.
            if (info.Date > DateTime.Now.Date.AddDays(-7))
            {
                // Registering the name here lets later calls in this session take the faster path
                // above and skip the age check.
                if (!AppContext.eog().jsu().Contains(fileName))
                    AppContext.eog().jsu().Add(fileName);
                AnalyticsTracker.caq(NotificationKind.Profile, Tuple.Create(Owner, ImageUrl, Index, filePath));
                return;
            }
        }
        Logger.amf("DownloadHeadRequest");
        // No CloseLoadding is raised anywhere in this method, so a loading indicator opened here
        // is left to the receiver of the Profile notification or to the caller.
        if (ShowLoading)
            EventBus.eip(AppEvent.OpenLoadding, Owner);
        try
        {
            using (var client = new ApiClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = StringTable.ber(-239679633);
                client.Headers.Add(StringTable.ber(-239679628), Token);
                client.Headers[HttpRequestHeader.UserAgent] = "ValteTec" + " " + AppContext.eog().Version + ";" + AppContext.eog().jsr()?.jir + StringTable.ber(-239679704);
                var result = await client.cht(StringTable.ber(-239675535) + HttpUtility.UrlEncode(ImageUrl));
                if (result != null && result.Count() > 0)
                {
                    try
                    {
                        // The orientation value follows EXIF numbering 1-8; 1, a missing value and
                        // anything outside 2-8 save the image unchanged.
                        var degree = 0;
                        if (ExifInfo != null)
                        {
                            if (ExifInfo.jhv.HasValue)
                                degree = ExifInfo.jhv.Value;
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
                                // Always re-encoded as JPEG whatever the downloaded format, so the
                                // cached file may differ from the server bytes.
                                img.Save(filePath, ImageFormat.Jpeg);
                            }
                        }
                    }
                    catch (Exception ex) { }
                    if (!AppContext.eog().jsu().Contains(fileName))
                        AppContext.eog().jsu().Add(fileName);
                    AnalyticsTracker.caq(NotificationKind.Profile, Tuple.Create(Owner, ImageUrl, Index, filePath));
                }
            }
        }
        catch (WebException ex)
        {
            // An HTTP 401 is found by searching the exception text for "401" rather than by
            // reading the status code.
            if (!string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf("401") >= 0)
            {
                Logger.amf("Authorization failed-471");
                jrr();
                return;
            }
            Logger.amf(ex.Message + "," + ex.StackTrace);
        }
        catch (Exception ex) { Logger.amf(ex.Message + "," + ex.StackTrace); }
        finally
        {
            Logger.amf("DownloadHeadRequest");
        }
    }

    /// <summary>
    /// Returns true only when path resolves under baseFolder. The trailing separator stops a
    /// sibling such as "C:\heads2\x" matching base "C:\heads". An empty base means the current
    /// directory. Any exception from GetFullPath, such as invalid characters, counts as outside.
    /// </summary>
    private static bool IsInsideFolder(string baseFolder, string path)
    {
        try
        {
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            // Case-insensitive because Windows paths are.
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// When a cached profile exists with a jjq value and UserUpdate carries both Code and Color,
    /// the update is applied locally and success is raised without a network call. Otherwise the
    /// profile is fetched and the update is merged into the response.
    /// </summary>
    private static async void MeInfoRequest(ProfileUpdate UserUpdate, object Context, string Token)
    {
        try
        {
            if (AppContext.eog().jsr() != null)
                if (AppContext.eog().jsr().jjq.HasValue && UserUpdate != null)
                    if (AppContext.eog().jsr()?.jix != null && !string.IsNullOrEmpty(UserUpdate.Code) && !string.IsNullOrEmpty(UserUpdate.Color))
                    {
                        AppContext.eog().jsr().jix.Code = UserUpdate.Code;
                        AppContext.eog().jsr().jix.Color = UserUpdate.Color;
                        AppContext.eog().jsr().jix.Name = UserUpdate.Name;
                        AppContext.eog().jsr().jix.jff = UserUpdate.jff;
                        Logger.amh("CodeColor:::::::::::" + AppContext.eog().jsr().jix.Code);
                        // A synthetic 2000 response wraps the cached profile, so subscribers
                        // cannot tell it apart from a server reply.
                        var r = new ResultCodeResponse { Code = "2000", jez = 2000, Msg = string.Empty, jfa = AppContext.eog().jsr() };
                        EventBus.eip(AppEvent.MeInfoSuccess, r);
                        EventBus.eip(AppEvent.UserInfoSuccess, Tuple.Create(r, Context));
                        return;
                    }
        }
        catch (Exception ex) { }
        // Context is checked only here, so the local path above can raise UserInfoSuccess with a
        // null Context.
        if (StringHelper.bfn(Token) || Context == null)
            return;
        Logger.amf("MeInfoRequest");
        try
        {
            using (var client = new ApiClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = StringTable.ber(-239679633);
                client.Headers.Add(StringTable.ber(-239679628), Token);
                client.Headers[HttpRequestHeader.UserAgent] = "ValteTec" + " " + AppContext.eog().Version + ";" + AppContext.eog().jsr()?.jir + StringTable.ber(-239679704);
                var s = await client.cho(StringTable.ber(-239676266));
                if (StringHelper.bfn(s))
                {
                    EventBus.eip(AppEvent.LoginFailed, Tuple.Create(StringTable.ber(-239674586), StringTable.ber(-239676323)));
                    return;
                }
                Logger.amf("MeInfoRequest" + s);
                Logger.amh("MeInfoRequest" + s);
                var r = JsonConvert.DeserializeObject<ResultCodeResponse>(s);
                if (r.jez == 2000)
                {
                    if (UserUpdate != null)
                    {
                        // The update is merged only when it has both Code and Color; Name and jff
                        // then overwrite even if null.
                        if (r.jfa?.jix != null && !string.IsNullOrEmpty(UserUpdate.Code) && !string.IsNullOrEmpty(UserUpdate.Color))
                        {
                            r.jfa.jix.Code = UserUpdate.Code;
                            r.jfa.jix.Color = UserUpdate.Color;
                            r.jfa.jix.Name = UserUpdate.Name;
                            r.jfa.jix.jff = UserUpdate.jff;
                            Logger.amh("CodeColor:::::::::::" + r.jfa.jix.Code);
                        }
                    }
                    AppContext.eog().eog(r.jfa);
                    EventBus.eip(AppEvent.MeInfoSuccess, r);
                    EventBus.eip(AppEvent.UserInfoSuccess, Tuple.Create(r, Context));
                }
                else
                {
                    // Codes handled by dhv end the request silently, with no failure event.
                    if (dhv(r.jez))
                        return;
                    if (StringHelper.bfn(r.Msg))
                        EventBus.eip(AppEvent.MeInfoFailed, Tuple.Create(StringTable.ber(-239676405), StringTable.ber(-239679897)));
                    else
                        EventBus.eip(AppEvent.MeInfoFailed, Tuple.Create(StringTable.ber(-239676405), r.Msg));
                }
            }
        }
        catch (WebException ex)
        {
            if (!string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf("401") >= 0)
            {
                Logger.amf("Authorization failed-471");
                jrr();
                return;
            }
            EventBus.eip(AppEvent.LoginFailed, Tuple.Create(StringTable.ber(-239674586), ex.Message));
            Logger.amh(ex.Message + "," + ex.StackTrace);
        }
        catch (Exception ex) { Logger.amh(ex.Message + "," + ex.StackTrace); }
        finally
        {
            Logger.amf("MeInfoRequest");
        }
    }

    private static async Task<bool> GetUserStateOptions(string Token)
    {
        if (string.IsNullOrEmpty(Token))
            return false;
        try
        {
            using (var client = new ApiClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = StringTable.ber(-239679633);
                client.Headers.Add(StringTable.ber(-239679628), Token);
                client.Headers[HttpRequestHeader.UserAgent] = "ValteTec" + " " + AppContext.eog().Version + ";" + AppContext.eog().jsr()?.jir + StringTable.ber(-239679704);
                var s = await client.cho(StringTable.ber(-239676939));
                if (StringHelper.bfn(s))
                    return false;
                Logger.amf("GetUserStateOptionsRequest" + s);
                var r = JsonConvert.DeserializeObject<UserStateResponse>(s);
                // An empty or unparsable body, or a code other than 2000, returns false with no
                // event and no log of the cause.
                if (r != null && r.jhj == 2000)
                {
                    // Stores the options list; jhk being null passes null through.
                    AppContext.eog().eog(r.jhk?.jkf);
                    EventBus.eip(AppEvent.UserStateOptions, AppContext.eog().jsw());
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

    private static async void InviteChatroomRequest(string Token, string RoomId, MemberListResponse Request, object Owner)
    {
        // Nothing is sent for an empty member list or missing Owner, and no loading indicator is
        // shown, so no CloseLoadding is owed.
        if (StringHelper.bfn(Token) || StringHelper.bfn(RoomId) || Request == null || Request.Members == null || Request.Members.Count <= 0 || Owner == null)
            return;
        Logger.amf("InviteChatroomRequest");
        EventBus.eip(AppEvent.OpenLoadding, Owner);
        try
        {
            using (var client = new ApiClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = StringTable.ber(-239679633);
                client.Headers.Add(StringTable.ber(-239679628), Token);
                client.Headers[HttpRequestHeader.UserAgent] = "ValteTec" + " " + AppContext.eog().Version + ";" + AppContext.eog().jsr()?.jir + StringTable.ber(-239679704);
                // The member list is posted as JSON to the room's "/State" endpoint.
                var s = await client.chi(StringTable.ber(-239681060) + RoomId + "/State", StringTable.ber(-239680719),
                    Newtonsoft.Json.JsonConvert.SerializeObject(Request));
                if (StringHelper.bfn(s))
                {
                    EventBus.eip(AppEvent.InviteChatroomFailed, Tuple.Create(StringTable.ber(-239718648), StringTable.ber(-239718631)));
                    return;
                }
                Logger.amf("InviteChatroomRequest" + s);
                var r = JsonConvert.DeserializeObject<InviteResponse>(s);
                // The non-null check on r used elsewhere is absent here; a body that deserializes
                // to null throws and lands in the general catch, which logs it.
                if (r.jhl == 2000)
                {
                    EventBus.eip(AppEvent.InviteChatroomSuccess, r.jhm);
                    // On success the dhv overload is called with the returned jmc, the Owner and
                    // two true flags.
                    dhv(Token, r.jhm?.jmc, Owner, true, true);
                }
                else
                {
                    if (dhv(r.jhl))
                        return;
                    if (StringHelper.bfn(r.Msg))
                        EventBus.eip(AppEvent.InviteChatroomFailed, Tuple.Create(StringTable.ber(-239718648), StringTable.ber(-239718708)));
                    else
                        EventBus.eip(AppEvent.InviteChatroomFailed, Tuple.Create(StringTable.ber(-239718648), r.Msg));
                    return;
                }
            }
        }
        catch (WebException ex)
        {
            if (!string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf("401") >= 0)
            {
                Logger.amf("Authorization failed-471");
                jrr();
                return;
            }
            Logger.amf(ex.Message + "," + ex.StackTrace);
        }
        catch (Exception ex) { Logger.amf(ex.Message + "," + ex.StackTrace); }
        finally
        {
            Logger.amf("InviteChatroomRequest");
            // Raised in finally so every path that opened the indicator closes it, including the
            // early returns and the 401 handling.
            EventBus.eip(AppEvent.CloseLoadding, Owner);
        }
    }

    /// <summary>
    /// Unlike the methods above this returns Task, so callers may await completion; outcomes still
    /// arrive as events carrying Owner.
    /// </summary>
    private static async Task RemoteRequest(string Token, string Key, object Owner)
    {
        if (StringHelper.bfn(Token) || StringHelper.bfn(Key) || Owner == null)
            return;
        Logger.amf("StartRemoteRequest");
        EventBus.eip(AppEvent.OpenLoadding, Owner);
        try
        {
            using (var client = new ApiClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = StringTable.ber(-239679633);
                client.Headers.Add(StringTable.ber(-239679628), Token);
                client.Headers[HttpRequestHeader.UserAgent] = "ValteTec" + " " + AppContext.eog().Version + ";" + AppContext.eog().jsr()?.jir + StringTable.ber(-239679704);
                var body = JsonConvert.SerializeObject(new Payload<string>(Key));
                // The key is sent twice, URL-encoded in the path and as the JSON payload body.
                var s = await client.chi(StringTable.ber(-239719246) + HttpUtility.UrlEncode(Key), StringTable.ber(-239680719), body);
                if (StringHelper.bfn(s))
                {
                    EventBus.eip(AppEvent.RemoteRequestFailed, Tuple.Create(StringTable.ber(-239718648), StringTable.ber(-239718631), Owner));
                    return;
                }
                Logger.amf("StartRemoteRequest" + s);
                var r = JsonConvert.DeserializeObject<RemoteResponse>(s);
                if (r.jhz == 2000)
                {
                    try
                    {
                        // Dictionary.Add throws on a duplicate key; the catch keeps the first
                        // stored entry, and success is still raised with the new jee value.
                        AppContext.eog().jta().Add(Key, new Tuple<string, bool>(r.jia?.jee, false));
                    }
                    catch (Exception ex) { }
                    EventBus.eip(AppEvent.RemoteRequestSuccess, Tuple.Create(Key, r.jia?.jee, Owner));
                }
                else
                {
                    // The server Msg is passed on even when empty, unlike the fallback text used
                    // elsewhere.
                    EventBus.eip(AppEvent.RemoteRequestFailed, Tuple.Create(StringTable.ber(-239718648), r.Msg, Owner));
                }
            }
        }
        catch (WebException ex)
        {
            if (!string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf("401") >= 0)
            {
                Logger.amf("Authorization failed-471");
                jrr();
                return;
            }
            Logger.amf(ex.Message + "," + ex.StackTrace);
        }
        catch (Exception ex) { Logger.amf(ex.Message + "," + ex.StackTrace); }
        finally
        {
            // Logs "EndRemoteRequest" where the other methods repeat the start text.
            Logger.amf("EndRemoteRequest");
            EventBus.eip(AppEvent.CloseLoadding, Owner);
        }
    }
}
