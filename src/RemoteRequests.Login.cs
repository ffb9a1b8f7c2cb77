/*
 * Sends authenticated HTTP requests to a remote service for sign-in and related actions, and
 * reports results through EventBus publications and AnalyticsTracker instead of return values;
 * only CheckResultCode returns a value to its caller. Each method builds its own ApiClient with
 * UTF-8 encoding, a content type, and a user agent made from the app version and the logged-in
 * user's PcId. Every method except LoginAsync also sends the session token as a header. LoginAsync
 * drives the main chain: it posts the credentials, stores the user id, password and session in the
 * AppContext singleton, then awaits four follow-up checks in a fixed order, and any failed check
 * stops the chain. Methods that show a loading indicator publish OpenLoadding before the request
 * and CloseLoadding in finally, so the two are always paired.
 */
using App.Chat;
using Newtonsoft.Json;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;


public static partial class RemoteRequests {
    /// <summary>
    /// Uses a non-empty local copy if one exists; otherwise it downloads the image, applies the
    /// EXIF orientation and saves it as JPEG. A ProfileBg notification with the tuple (contextTag,
    /// imageName, imageIndex, localPath) is sent only after a cached hit or a successful save.
    /// Missing inputs, a rejected path, an empty download and every failure end with no
    /// notification.
    /// </summary>
    public static async void ProfileImageSaver(string sessionToken, string imageName, object contextTag, int imageIndex, int? exifOrientation) {
        if (StringHelper.IsNullOrEmpty(sessionToken) || StringHelper.IsNullOrEmpty(imageName))
            return;
        string fileName = imageName.Replace(StringTable.Get(-239689499), string.Empty);
        string imageFolder = AppContext.GetInstance().GetProfileImageFolder();
        string localPath = Path.Combine(imageFolder, fileName);
        // Path.Combine returns fileName alone when fileName is rooted, so localPath does not
        // always lie under imageFolder. The method returns before any network call when
        // IsInsideFolder rejects it.
        if (!IsInsideFolder(imageFolder, localPath))
            return;
        if (File.Exists(localPath) && new FileInfo(localPath).Length > 0L) {
            AnalyticsTracker.Track(NotificationKind.ProfileBg, Tuple.Create<object, string, int, string>(contextTag, imageName, imageIndex, localPath));
            return;
        }
        Logger.Debug(StringTable.Get(-239675639));
        try {
            using (ApiClient client = new ApiClient { Encoding = Encoding.UTF8 }) {
                client.Headers[HttpRequestHeader.ContentType] = StringTable.Get(-239679633);
                client.Headers.Add(StringTable.Get(-239679628), sessionToken);
                client.Headers[HttpRequestHeader.UserAgent] = StringTable.Get(-239679674) + AppContext.GetInstance().Version + StringTable.Get(-239679663) + AppContext.GetInstance().GetLoginUser()?.PcId + StringTable.Get(-239679704);
                byte[] downloadBytes = await client.DownloadDataTaskAsync(StringTable.Get(-239675535) + HttpUtility.UrlEncode(imageName)).ConfigureAwait(true);
                // An empty body returns without a notification. The finally block still writes its
                // log line.
                if (downloadBytes == null || downloadBytes.Count() <= 0)
                    return;
                try {
                    using (MemoryStream stream = new MemoryStream(downloadBytes))
                    using (Image originalImage = Image.FromStream(stream)) {
                        // Maps EXIF orientation values 2 to 8 onto GDI+ RotateFlip. For example, 6
                        // applies Rotate90FlipNone, a clockwise quarter turn. Null, 1 and any
                        // other value leave the image as decoded.
                        switch (exifOrientation) {
                            case 2:
                                originalImage.RotateFlip(RotateFlipType.RotateNoneFlipX);
                                break;
                            case 3:
                                originalImage.RotateFlip(RotateFlipType.Rotate180FlipNone);
                                break;
                            case 4:
                                originalImage.RotateFlip(RotateFlipType.Rotate180FlipX);
                                break;
                            case 5:
                                originalImage.RotateFlip(RotateFlipType.Rotate90FlipX);
                                break;
                            case 6:
                                originalImage.RotateFlip(RotateFlipType.Rotate90FlipNone);
                                break;
                            case 7:
                                originalImage.RotateFlip(RotateFlipType.Rotate270FlipX);
                                break;
                            case 8:
                                originalImage.RotateFlip(RotateFlipType.Rotate270FlipNone);
                                break;
                        }
                        // The output is always JPEG, whatever the format of the downloaded bytes.
                        originalImage.Save(localPath, ImageFormat.Jpeg);
                    }
                }
                catch (Exception ex2) {
                    // Bytes that are no image raise no notification with a path to a missing file.
                    Logger.Debug(ex2.Message + StringTable.Get(-239687146) + ex2.StackTrace);
                    return;
                }
                AnalyticsTracker.Track(NotificationKind.ProfileBg, Tuple.Create<object, string, int, string>(contextTag, imageName, imageIndex, localPath));
            }
        }
        catch (WebException ex) {
            // A WebException whose message contains the configured marker text is treated as a
            // refused token: it signs the user out instead of logging the stack. Every request
            // method below repeats this same pattern.
            if (!string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf(StringTable.Get(-239679940)) >= 0) {
                Logger.Debug(StringTable.Get(-239679946));
                BroadcastLogout();
                return;
            }
            // Other web errors are only logged, so whoever waits for ProfileBg receives nothing.
            Logger.Debug(ex.Message + StringTable.Get(-239687146) + ex.StackTrace);
        }
        catch (Exception ex1) {
            Logger.Debug(ex1.Message + StringTable.Get(-239687146) + ex1.StackTrace);
        }
        finally {
            // Runs on every exit, including the early returns inside the try block.
            Logger.Debug(StringTable.Get(-239675632));
        }
    }

    /// <summary>
    /// Requests a fixed endpoint with the token and returns true only when the reply's CodeNumber
    /// is 2000. An empty token, an empty reply and any exception all give false. This includes a
    /// reply of JSON null, because the null result then throws when CodeNumber is read. Unlike the
    /// other methods, a refused token does not broadcast logout here. LoginAsync calls this first
    /// among its post-login checks.
    /// </summary>
    public static async Task<bool> CheckResultCode(string sessionToken) {
        if (string.IsNullOrEmpty(sessionToken))
            return false;
        try {
            using (ApiClient client = new ApiClient { Encoding = Encoding.UTF8 }) {
                client.Headers[HttpRequestHeader.ContentType] = StringTable.Get(-239679633);
                client.Headers.Add(StringTable.Get(-239679628), sessionToken);
                client.Headers[HttpRequestHeader.UserAgent] = StringTable.Get(-239679674) + AppContext.GetInstance().Version + StringTable.Get(-239679663) + AppContext.GetInstance().GetLoginUser()?.PcId + StringTable.Get(-239679704);
                string returnStr = await client.DownloadStringTaskAsync(StringTable.Get(-239676266)).ConfigureAwait(true);
                if (StringHelper.IsNullOrEmpty(returnStr))
                    return false;
                return JsonConvert.DeserializeObject<ResultCodeResponse>(returnStr).CodeNumber == 2000;
            }
        }
        catch (Exception) {
        }
        return false;
    }

    /// <summary>
    /// Loads another user's phone details and publishes them with loadingOwner so the requesting
    /// view can match the reply. Non-2000 codes go to HandleErrorCode. Exceptions other than
    /// WebException are only logged.
    /// </summary>
    public static async void FetchUserPhoneInfo(string sessionToken, object loadingOwner, string userAccount) {
        // The loading owner is required because the success event carries it back for matching.
        // userAccount is not checked, and HttpUtility.UrlEncode returns null for null, which adds
        // nothing to the address.
        if (StringHelper.IsNullOrEmpty(sessionToken) || loadingOwner == null)
            return;
        Logger.Debug(StringTable.Get(-239677082));
        try {
            using (ApiClient client = new ApiClient { Encoding = Encoding.UTF8 }) {
                client.Headers[HttpRequestHeader.ContentType] = StringTable.Get(-239679633);
                client.Headers.Add(StringTable.Get(-239679628), sessionToken);
                client.Headers[HttpRequestHeader.UserAgent] = StringTable.Get(-239679674) + AppContext.GetInstance().Version + StringTable.Get(-239679663) + AppContext.GetInstance().GetLoginUser()?.PcId + StringTable.Get(-239679704);
                string returnStr = await client.DownloadStringTaskAsync(StringTable.Get(-239676471) + HttpUtility.UrlEncode(userAccount) + StringTable.Get(-239677111)).ConfigureAwait(true);
                if (StringHelper.IsNullOrEmpty(returnStr))
                    return;
                // Logs the whole raw reply before parsing it.
                Logger.Debug(StringTable.Get(-239677092) + returnStr);
                UserPhoneInfoResponse response = JsonConvert.DeserializeObject<UserPhoneInfoResponse>(returnStr);
                if (response.ResultCode == 2000) {
                    EventBus.Publish(AppEvent.UserPhoneInfoSuccess, Tuple.Create<UserInfo, object>(response.User, loadingOwner));
                }
                else {
                    // The requesting view gets no event on this path, because HandleErrorCode
                    // receives only the code and not loadingOwner.
                    HandleErrorCode(response.ResultCode);
                }
            }
        }
        catch (WebException ex) {
            if (!string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf(StringTable.Get(-239679940)) >= 0) {
                Logger.Debug(StringTable.Get(-239679946));
                BroadcastLogout();
                return;
            }
            Logger.Debug(ex.Message + StringTable.Get(-239687146) + ex.StackTrace);
        }
        catch (Exception ex1) {
            Logger.Debug(ex1.Message + StringTable.Get(-239687146) + ex1.StackTrace);
        }
        finally {
            Logger.Debug(StringTable.Get(-239677148));
        }
    }

    /// <summary>
    /// Signs in with a user id and password. The outcome is published as LoginSuccess or
    /// LoginFailed, and each LoginFailed carries a pair of strings.
    /// </summary>
    public static async void LoginAsync(string userId, string password, object loadingOwner) {
        if (StringHelper.IsNullOrEmpty(userId) || StringHelper.IsNullOrEmpty(password) || loadingOwner == null) {
            // This rejection comes before OpenLoadding, so no loading indicator is opened or
            // closed for invalid input.
            EventBus.Publish(AppEvent.LoginFailed, Tuple.Create<string, string>(StringTable.Get(-239680452), StringTable.Get(-239680503)));
            return;
        }
        Logger.Debug(StringTable.Get(-239718772));
        EventBus.Publish(AppEvent.OpenLoadding, loadingOwner);
        try {
            using (ApiClient client = new ApiClient { Encoding = Encoding.UTF8 }) {
                client.Headers[HttpRequestHeader.ContentType] = StringTable.Get(-239679633);
                // No user is logged in yet, so userId takes the place of PcId in the user agent.
                client.Headers[HttpRequestHeader.UserAgent] = StringTable.Get(-239679674) + AppContext.GetInstance().Version + StringTable.Get(-239679663) + userId + StringTable.Get(-239679704);
                Logger.Debug(StringTable.Get(-239680281) + userId);
                // The credentials go in the body as a serialized LoginRequest, and no token header
                // is sent because no session exists yet.
                string returnStr = await client.UploadStringTaskAsync(StringTable.Get(-239680270), JsonConvert.SerializeObject(new LoginRequest(userId, password))).ConfigureAwait(true);
                if (StringHelper.IsNullOrEmpty(returnStr)) {
                    Logger.Debug(StringTable.Get(-239718782) + userId);
                    EventBus.Publish(AppEvent.LoginFailed, Tuple.Create<string, string>(StringTable.Get(-239680452), StringTable.Get(-239679783)));
                    return;
                }
                Logger.Debug(StringTable.Get(-239680396));
                LoginResponse loginResult = JsonConvert.DeserializeObject<LoginResponse>(returnStr);
                if (loginResult.ResultCode == 2000) {
                    // The user id, password and session are stored before the follow-up checks,
                    // because each check reads the token back through GetSessionToken.
                    AppContext.GetInstance().UserId = userId;
                    // The secure password is cleared first so that the characters of an earlier
                    // password do not come before the new ones.
                    AppContext.GetInstance().GetSecurePassword().Clear();
                    if (password.Length > 0) {
                        foreach (char c in password.ToCharArray()) {
                            AppContext.GetInstance().GetSecurePassword().AppendChar(c);
                        }
                    }
                    AppContext.GetInstance().SetSession(loginResult.Data.Token, userId);
                    Logger.Debug(StringTable.Get(-239718786) + userId);
                    // The checks run in this order: CheckResultCode, QueryTState,
                    // GetUserStateOptions, then ProbeChatroom. The first one that returns false
                    // publishes the same failure pair and skips the rest. Only ProbeChatroom
                    // receives loadingOwner.
                    if (!await CheckResultCode(AppContext.GetInstance().GetSessionToken())) {
                        EventBus.Publish(AppEvent.LoginFailed, Tuple.Create<string, string>(StringTable.Get(-239680452), StringTable.Get(-239680503)));
                        return;
                    }
                    if (!await QueryTState(AppContext.GetInstance().GetSessionToken())) {
                        EventBus.Publish(AppEvent.LoginFailed, Tuple.Create<string, string>(StringTable.Get(-239680452), StringTable.Get(-239680503)));
                        return;
                    }
                    if (!await GetUserStateOptions(AppContext.GetInstance().GetSessionToken())) {
                        EventBus.Publish(AppEvent.LoginFailed, Tuple.Create<string, string>(StringTable.Get(-239680452), StringTable.Get(-239680503)));
                        return;
                    }
                    if (!await ProbeChatroom(AppContext.GetInstance().GetSessionToken(), loadingOwner)) {
                        EventBus.Publish(AppEvent.LoginFailed, Tuple.Create<string, string>(StringTable.Get(-239680452), StringTable.Get(-239680503)));
                        return;
                    }
                    // The success event carries the parsed response and the plain password string.
                    EventBus.Publish(AppEvent.LoginSuccess, Tuple.Create<LoginResponse, string>(loginResult, password));
                }
                else {
                    // The context is logged out before the failure is reported. The server's Msg
                    // is shown when present; otherwise a configured fallback text is shown.
                    AppContext.GetInstance().Logout();
                    if (StringHelper.IsNullOrEmpty(loginResult.Msg)) {
                        Logger.Debug(StringTable.Get(-239718782) + userId + StringTable.Get(-239680554));
                        EventBus.Publish(AppEvent.LoginFailed, Tuple.Create<string, string>(StringTable.Get(-239680452), StringTable.Get(-239679897)));
                    }
                    else {
                        Logger.Debug(StringTable.Get(-239718782) + userId + StringTable.Get(-239687391) + loginResult.Msg);
                        EventBus.Publish(AppEvent.LoginFailed, Tuple.Create<string, string>(StringTable.Get(-239680452), loginResult.Msg));
                    }
                }
            }
        }
        catch (WebException ex) {
            if (!string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf(StringTable.Get(-239679940)) >= 0) {
                Logger.Debug(StringTable.Get(-239679946));
                BroadcastLogout();
                return;
            }
            // Unlike the other failure paths, this one uses a different first string and passes
            // the exception message as the detail.
            EventBus.Publish(AppEvent.LoginFailed, Tuple.Create<string, string>(StringTable.Get(-239674586), ex.Message));
            Logger.Debug(ex.Message + StringTable.Get(-239687146) + ex.StackTrace);
        }
        catch (Exception ex1) {
            EventBus.Publish(AppEvent.LoginFailed, Tuple.Create<string, string>(StringTable.Get(-239680452), ex1.Message));
            Logger.Debug(ex1.Message + StringTable.Get(-239687146) + ex1.StackTrace);
        }
        finally {
            Logger.Debug(StringTable.Get(-239680663));
            EventBus.Publish(AppEvent.CloseLoadding, loadingOwner);
        }
    }

    /// <summary>
    /// Sends requestId, wrapped in an Envelope, to an address built from the URL-encoded targetId.
    /// Any non-empty reply counts as success and is only logged, never parsed. An empty reply
    /// publishes RemoteRequestCancelFailed. Exceptions publish neither the success nor the failure
    /// event, only CloseLoadding.
    /// </summary>
    public static async void CancelRemoteRequest(string sessionToken, string targetId, string requestId, object loadingOwner) {
        if (string.IsNullOrEmpty(sessionToken) || string.IsNullOrEmpty(targetId) || string.IsNullOrEmpty(requestId) || loadingOwner == null)
            return;
        Logger.Debug(StringTable.Get(-239719382));
        EventBus.Publish(AppEvent.OpenLoadding, loadingOwner);
        try {
            using (ApiClient client = new ApiClient { Encoding = Encoding.UTF8 }) {
                client.Headers[HttpRequestHeader.ContentType] = StringTable.Get(-239679633);
                client.Headers.Add(StringTable.Get(-239679628), sessionToken);
                client.Headers[HttpRequestHeader.UserAgent] = StringTable.Get(-239679674) + AppContext.GetInstance().Version + StringTable.Get(-239679663) + AppContext.GetInstance().GetLoginUser()?.PcId + StringTable.Get(-239679704);
                string body = JsonConvert.SerializeObject(new Envelope<string>(requestId));
                // In this overload the middle argument is the HTTP method, which comes from the
                // string table.
                string returnStr = await client.UploadStringTaskAsync(StringTable.Get(-239719246) + HttpUtility.UrlEncode(targetId), StringTable.Get(-239681523), body).ConfigureAwait(true);
                if (string.IsNullOrEmpty(returnStr)) {
                    EventBus.Publish(AppEvent.RemoteRequestCancelFailed, Tuple.Create<string, string>(StringTable.Get(-239718648), StringTable.Get(-239718631)));
                    return;
                }
                Logger.Debug(StringTable.Get(-239719410) + returnStr);
                EventBus.Publish(AppEvent.RemoteRequestCancelSuccess, null);
            }
        }
        catch (WebException ex) {
            if (!string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf(StringTable.Get(-239679940)) >= 0) {
                Logger.Debug(StringTable.Get(-239679946));
                BroadcastLogout();
                return;
            }
            Logger.Debug(ex.Message + StringTable.Get(-239687146) + ex.StackTrace);
        }
        catch (Exception ex1) {
            Logger.Debug(ex1.Message + StringTable.Get(-239687146) + ex1.StackTrace);
        }
        finally {
            Logger.Debug(StringTable.Get(-239719405));
            EventBus.Publish(AppEvent.CloseLoadding, loadingOwner);
        }
    }

    /// <summary>
    /// Sends the enabled flag for targetName, URL-encoded into the address like the other calls.
    /// Only a null reply skips the log line, so an empty reply is still logged.
    /// </summary>
    public static async void SendPreferenceUpdate(string sessionToken, string targetName, object loadingOwner, bool enabled) {
        // loadingOwner is used only in this guard, since this method opens no loading indicator.
        if (string.IsNullOrEmpty(sessionToken) || string.IsNullOrEmpty(targetName) || loadingOwner == null)
            return;
        Logger.Debug(StringTable.Get(-239719957));
        try {
            using (ApiClient client = new ApiClient { Encoding = Encoding.UTF8 }) {
                client.Headers[HttpRequestHeader.ContentType] = StringTable.Get(-239679633);
                client.Headers.Add(StringTable.Get(-239679628), sessionToken);
                client.Headers[HttpRequestHeader.UserAgent] = StringTable.Get(-239679674) + AppContext.GetInstance().Version + StringTable.Get(-239679663) + AppContext.GetInstance().GetLoginUser()?.PcId + StringTable.Get(-239679704);
                // The body sets only Enabled. The target name sits in the address between two
                // configured pieces.
                string returnStr = await client.UploadStringTaskAsync(StringTable.Get(-239719987) + HttpUtility.UrlEncode(targetName) + StringTable.Get(-239720049), StringTable.Get(-239718892), JsonConvert.SerializeObject(new PreferenceRequest { Enabled = enabled })).ConfigureAwait(true);
                if (returnStr == null)
                    return;
                // The reply is logged but not parsed, and no event is published, so the outcome
                // appears only in the log.
                Logger.Debug(StringTable.Get(-239720063) + returnStr);
            }
        }
        catch (WebException ex) {
            if (!string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf(StringTable.Get(-239679940)) >= 0) {
                Logger.Debug(StringTable.Get(-239679946));
                BroadcastLogout();
                return;
            }
            Logger.Debug(ex.Message + StringTable.Get(-239687146) + ex.StackTrace);
        }
        catch (Exception ex1) {
            Logger.Debug(ex1.Message + StringTable.Get(-239687146) + ex1.StackTrace);
        }
        finally {
            // Written on every exit, including the refused-token return.
            Logger.Debug(StringTable.Get(-239720088));
        }
    }
}
