/*
 * Sends authenticated HTTP requests for emoticon sets, a group's cloud folder listing, a message
 * auth token, employee status data and group creation, and reports the outcomes to callers. Each
 * method is async void. It checks its token and caller object first, then builds an ApiClient with
 * UTF-8 encoding, a form content type, an AuthToken header and a User-Agent. It awaits one
 * request, deserializes the JSON, and treats ret == 2000 as success, publishing EventBus events or
 * analytics. A WebException whose message contains "(401)" triggers BroadcastLogout, and other
 * errors are logged. GetEmoticonPolicies also writes decompressed files under the user save root
 * and refills the emoticon collections held by AppContext.
 */
using App.Chat;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;

public static partial class RemoteRequests
{
    /// <param name="token">登录令牌</param>
    /// <param name="obj">请求的窗体id</param>
    /// <param name="showLoading">是否显示等待提示</param>
    public static async void GetEmoticonPolicies(string token, object obj, bool showLoading)
    {
        // An empty token or null obj returns before any loading indicator is opened, so no
        // CloseLoadding is published either.
        if (StringHelper.IsNullOrEmpty(token) || obj == null) return;
        // Cache check: the network is skipped only when the shared list is non-empty and every
        // ImagePath still exists on disk. One missing file causes the whole set to be downloaded
        // again. An empty list always downloads.
        if (AppContext.GetInstance().GetEmoticonPolicies().Count > 0)
        {
            bool allFilesExist = true;
            foreach (var v in AppContext.GetInstance().GetEmoticonPolicies())
            {
                if (!File.Exists(v.ImagePath))
                {
                    allFilesExist = false;
                    break;
                }
            }
            if (allFilesExist)
            {
                AnalyticsTracker.Track(NotificationKind.EmoticonPoliciesSuccess, obj);
                return;
            }
        }
        Logger.Debug("下载最新表情……………………");
        // The same showLoading flag guards CloseLoadding in the finally block, so open and close
        // stay paired.
        if (showLoading)
        {
            EventBus.Publish(AppEvent.OpenLoadding, obj);
        }
        // The outer try/finally closes the loading prompt on every exit path, including the early
        // returns for an empty response, bad data or a 401.
        try
        {
            try
            {
                using (ApiClient client = new ApiClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    client.Headers.Add("AuthToken", token);
                    client.Headers[HttpRequestHeader.UserAgent] = StringTable.Get(-239679674) + AppContext.GetInstance().Version + StringTable.Get(-239679663) + (AppContext.GetInstance().GetLoginUser()?.PcId) + StringTable.Get(-239679704);
                    // ConfigureAwait(true) resumes on the captured context, if one exists, so the
                    // shared list is changed and events are published there.
                    string json = await client.DownloadStringTaskAsync(StringTable.Get(-239674231)).ConfigureAwait(true);
                    // An empty response leaves the existing emoticon list untouched and reports
                    // nothing beyond the log.
                    if (StringHelper.IsNullOrEmpty(json))
                    {
                        Logger.Debug(StringTable.Get(-239675110));
                        return;
                    }
                    Logger.Debug(json);
                    EmoticonPolicyResponse dEmoticonPolicies = JsonConvert.DeserializeObject<EmoticonPolicyResponse>(json);
                    if (dEmoticonPolicies.ret == 2000)
                    {
                        // These checks run before the list is cleared, so a malformed payload
                        // keeps the previous emoticon set.
                        if (dEmoticonPolicies.data == null
                            || dEmoticonPolicies.data.FullName == null
                            || dEmoticonPolicies.data.Data == null
                            || dEmoticonPolicies.data.Version == null)
                        {
                            Logger.Debug("下载表情数据错误………………");
                            return;
                        }
                        try
                        {
                            // The list is AppContext's own instance, cleared and refilled in
                            // place. Every holder of that instance sees the new contents.
                            var list = AppContext.GetInstance().GetEmoticonPolicies();
                            list.Clear();
                            // FullName, Version and Data are read as parallel lists by index, with
                            // FullName's count driving the loop. If Version or Data is shorter, or
                            // a Version entry is null, the code throws and the catch below empties
                            // the list.
                            for (int i = 0, j = dEmoticonPolicies.data.FullName.Count; i < j; i++)
                            {
                                string path = AppContext.GetInstance().GetUserSaveRoot();
                                var name = dEmoticonPolicies.data.FullName[i];
                                var version = dEmoticonPolicies.data.Version[i];
                                // The file name is the name and the version value joined with no
                                // separator. For example, name "smile" with version 3 becomes
                                // "smile3" under the save root.
                                string FilePath = Path.Combine(path, name + version.Value);
                                // Entries whose combined path falls outside the save root, such as
                                // names with ".." or a rooted path, are skipped. They are added to
                                // neither the file set nor the list.
                                if (!IsInsideFolder(path, FilePath))
                                {
                                    Logger.Debug("表情文件名无效：" + name);
                                    continue;
                                }
                                try
                                {
                                    // A failed write is ignored and the entry is still registered.
                                    // A later call then finds the file missing through File.Exists
                                    // and downloads the whole set again.
                                    File.WriteAllBytes(FilePath, ContentDecoder.Decompress(dEmoticonPolicies.data.Data[i]));
                                }
                                catch (Exception) { }
                                // The Contains check keeps each name-plus-version string in the
                                // emoticon file collection only once across repeated downloads.
                                if (!AppContext.GetInstance().GetEmoticonFiles().Contains(name + version.Value))
                                {
                                    AppContext.GetInstance().GetEmoticonFiles().Add(name + version.Value);
                                }
                                list.Add(new EmoticonGroup()
                                {
                                    Name = dEmoticonPolicies.data.FullName[i],
                                    Version = dEmoticonPolicies.data.Version[i] ?? 0,
                                    ImagePath = FilePath,
                                });
                            }
                            // Success is tracked only after every entry has been processed.
                            // Skipped entries do not prevent it.
                            AnalyticsTracker.Track(NotificationKind.EmoticonPoliciesSuccess, obj);
                        }
                        catch (Exception)
                        {
                            // Any exception during the refill empties the shared list rather than
                            // leaving a partial set. The next call then sees a count of 0 and
                            // downloads again.
                            AppContext.GetInstance().GetEmoticonPolicies().Clear();
                        }
                    }
                    else
                    {
                        // A non-2000 result is only logged. No event is published, and no success
                        // is tracked.
                        if (StringHelper.IsNullOrEmpty(dEmoticonPolicies.Msg))
                        {
                            Logger.Debug(StringTable.Get(-239675322));
                        }
                        else
                        {
                            Logger.Debug(StringTable.Get(-239675401) + dEmoticonPolicies.Msg);
                        }
                    }
                }
            }
            catch (System.Net.WebException we)
            {
                // A 401 is detected by a substring of the exception message, not by a status code.
                // After BroadcastLogout the finally block still closes the loading prompt.
                if (!string.IsNullOrEmpty(we.Message) && we.Message.IndexOf("(401)") >= 0)
                {
                    Logger.Debug("(401)返回401跳转登录……");
                    BroadcastLogout();
                    return;
                }
                Logger.Debug(we.Message + "\t\n" + we.StackTrace);
            }
            catch (Exception e)
            {
                Logger.Debug(e.Message + "\t\n" + e.StackTrace);
            }
        }
        finally
        {
            Logger.Debug("关闭等待提示……");
            if (showLoading)
            {
                EventBus.Publish(AppEvent.CloseLoadding, obj);
            }
        }
    }

    /// <param name="token">登录令牌</param>
    /// <param name="groupId">群组id</param>
    /// <param name="obj">请求的窗体id</param>
    /// <param name="folderId">目录id，为空则加载根目录</param>
    public static async void GetFileListInfo(string token, string groupId, object obj, string folderId)
    {
        // Unlike the other methods, a missing groupId also aborts the request.
        if (StringHelper.IsNullOrEmpty(token) || StringHelper.IsNullOrEmpty(groupId) || obj == null) return;
        Logger.Debug(StringTable.Get(-239673971));
        try
        {
            using (ApiClient client = new ApiClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                client.Headers.Add("AuthToken", token);
                client.Headers[HttpRequestHeader.UserAgent] = StringTable.Get(-239679674) + AppContext.GetInstance().Version + StringTable.Get(-239679663) + (AppContext.GetInstance().GetLoginUser()?.PcId) + StringTable.Get(-239679704);
                string json = string.Empty;
                // An empty folderId requests the root listing. Otherwise the URL-encoded folderId
                // is sent as a query parameter, followed by a StringTable suffix.
                if (string.IsNullOrEmpty(folderId))
                {
                    json = await client.DownloadStringTaskAsync("/file/listCloudFolders/" + groupId + "/0").ConfigureAwait(true);
                }
                else
                {
                    json = await client.DownloadStringTaskAsync("/file/listCloudFolders/" + groupId + "/0?folderId=" + HttpUtility.UrlEncode(folderId) + StringTable.Get(-239674044)).ConfigureAwait(true);
                }
                Logger.Debug("服务器返回加载目录结果：" + json);
                // An empty response returns without publishing, so the caller receives neither a
                // success nor a failure event.
                if (string.IsNullOrEmpty(json)) return;
                FileListResponse dListFileInfo = JsonConvert.DeserializeObject<FileListResponse>(json);
                if (dListFileInfo.ret == 2000)
                {
                    // The success payload pairs obj with the folder list. The list is null when
                    // the response carries no data.
                    EventBus.Publish(AppEvent.FileListInfoSuccess, Tuple.Create<object, List<FileEntry>>(obj, dListFileInfo.data?.fxSaveCloudFolder));
                }
                else
                {
                    // When the server gives no message, a StringTable default is used as the
                    // failure text.
                    if (string.IsNullOrEmpty(dListFileInfo.Msg))
                    {
                        EventBus.Publish(AppEvent.FileListInfoFailed, Tuple.Create<object, string>(obj, StringTable.Get(-239674054)));
                    }
                    else
                    {
                        EventBus.Publish(AppEvent.FileListInfoFailed, Tuple.Create<object, string>(obj, dListFileInfo.Msg));
                    }
                }
            }
        }
        catch (System.Net.WebException we)
        {
            // Network and other exceptions in this method only log. Callers are never sent
            // FileListInfoFailed for them.
            if (!string.IsNullOrEmpty(we.Message) && we.Message.IndexOf("(401)") >= 0)
            {
                Logger.Debug("(401)返回401跳转登录……");
                BroadcastLogout();
                return;
            }
            Logger.Debug(we.Message + "\t\n" + we.StackTrace);
        }
        catch (Exception e)
        {
            Logger.Debug(e.Message + "\t\n" + e.StackTrace);
        }
        finally
        {
            Logger.Debug("完成加载网络目录……");
        }
    }

    /// <summary>
    /// 获取播报密钥
    /// </summary>
    /// <param name="token">登录令牌</param>
    /// <param name="obj">请求的窗体id</param>
    /// <param name="userName">用户名</param>
    public static async void GetMsgAuthToken(string token, object obj, string userName)
    {
        // userName is not validated and is sent exactly as given.
        if (string.IsNullOrEmpty(token) || obj == null) return;
        Logger.Debug(StringTable.Get(-239675920));
        try
        {
            using (ApiClient client = new ApiClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                client.Headers.Add("AuthToken", token);
                client.Headers[HttpRequestHeader.UserAgent] = StringTable.Get(-239679674) + AppContext.GetInstance().Version + StringTable.Get(-239679663) + (AppContext.GetInstance().GetLoginUser()?.PcId) + StringTable.Get(-239679704);
                // The body is JSON of a StringPair holding the logged-in user's PcId and userName.
                // The PcId is null when no login user is present.
                string json = await client.UploadStringTaskAsync("/im/app/open/v1/get-msg-auth-token", StringTable.Get(-239680719), JsonConvert.SerializeObject(new StringPair<string, string>(AppContext.GetInstance().GetLoginUser()?.PcId, userName)))
                    .ConfigureAwait(true);
                // Only null is rejected here. An empty string goes on to deserialization, and any
                // failure there ends in the general catch.
                if (json == null) return;
                // Only the response length is logged, so the token text never reaches the log.
                Logger.Debug("播报密钥返回：" + json.Length);
                MsgAuthTokenResponse dGetMsgAuthToken = JsonConvert.DeserializeObject<MsgAuthTokenResponse>(json);
                // Only ret == 2000 produces an event. Every other result is dropped without a log
                // or failure event.
                if (dGetMsgAuthToken.ret == 2000)
                {
                    // The payload is just the tokenId and token, without obj, so subscribers
                    // cannot tell which window asked.
                    EventBus.Publish(AppEvent.GetMsgAuthTokenSuccess, Tuple.Create(dGetMsgAuthToken.data.tokenId, dGetMsgAuthToken.data.token));
                }
            }
        }
        catch (System.Net.WebException we)
        {
            if (!string.IsNullOrEmpty(we.Message) && we.Message.IndexOf("(401)") >= 0)
            {
                Logger.Debug("(401)返回401跳转登录……");
                BroadcastLogout();
                return;
            }
            Logger.Debug(we.Message + "\t\n" + we.StackTrace);
        }
        catch (Exception e)
        {
            Logger.Debug(e.Message + "\t\n" + e.StackTrace);
        }
        finally
        {
            Logger.Debug("完成网络链接播报密钥……");
        }
    }

    /// <summary>
    /// 获取用户信息
    /// </summary>
    /// <param name="token">登录令牌</param>
    /// <param name="obj">请求的窗体id</param>
    /// <param name="jids">需要获取的用户列表</param>
    public static async void GetEmployeeInfo(string token, object obj, IList<string> jids)
    {
        if (StringHelper.IsNullOrEmpty(token) || obj == null) return;
        // A null or empty jids list makes no request and publishes nothing.
        if (jids == null || jids.Count <= 0)
        {
            return;
        }
        Logger.Debug("开始获取用户信息");
        try
        {
            using (ApiClient client = new ApiClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                client.Headers.Add("AuthToken", token);
                client.Headers[HttpRequestHeader.UserAgent] = StringTable.Get(-239679674) + AppContext.GetInstance().Version + StringTable.Get(-239679663) + (AppContext.GetInstance().GetLoginUser()?.PcId) + StringTable.Get(-239679704);
                // The ids are joined with a StringTable separator, and the whole joined string is
                // URL-encoded once and appended to a StringTable base path.
                string json = await client.DownloadStringTaskAsync(StringTable.Get(-239676818) + HttpUtility.UrlEncode(string.Join(StringTable.Get(-239695981), jids.ToArray()))).ConfigureAwait(true);
                if (StringHelper.IsNullOrEmpty(json))
                {
                    // UserInfoFailed payloads are three-part tuples: a StringTable title, a
                    // message and obj.
                    EventBus.Publish(AppEvent.UserInfoFailed, Tuple.Create(StringTable.Get(-239676405), StringTable.Get(-239679783), obj));
                    return;
                }
                Logger.Debug(StringTable.Get(-239676887) + json);
                EmployeeListResponse dUserInfo = JsonConvert.DeserializeObject<EmployeeListResponse>(json);
                if (dUserInfo.ret == 2000)
                {
                    // One UpdatePcState event is published per employee, carrying its Id, status
                    // name and status color. These are null when statuses is missing. No event
                    // goes back to obj on success.
                    if (dUserInfo.data?.employees != null)
                    {
                        if (dUserInfo.data?.employees.Count > 0)
                        {
                            foreach (var v in dUserInfo.data.employees)
                            {
                                EventBus.Publish(AppEvent.UpdatePcState, Tuple.Create(v.Id, v?.statuses?.Name, v?.statuses?.Color));
                            }
                        }
                    }
                }
                else
                {
                    // Codes that HandleErrorCode takes end here without a failure event.
                    if (HandleErrorCode(dUserInfo.ret))
                    {
                        return;
                    }
                    // An empty server message falls back to a StringTable default text.
                    if (StringHelper.IsNullOrEmpty(dUserInfo.Msg))
                    {
                        EventBus.Publish(AppEvent.UserInfoFailed, Tuple.Create(StringTable.Get(-239676405), StringTable.Get(-239679897), obj));
                    }
                    else
                    {
                        EventBus.Publish(AppEvent.UserInfoFailed, Tuple.Create(StringTable.Get(-239676405), dUserInfo.Msg, obj));
                    }
                }
            }
        }
        catch (System.Net.WebException we)
        {
            if (!string.IsNullOrEmpty(we.Message) && we.Message.IndexOf("(401)") >= 0)
            {
                Logger.Debug("(401)返回401跳转登录……");
                BroadcastLogout();
                return;
            }
            // A non-401 WebException is only logged here, whereas other exceptions also publish
            // UserInfoFailed below.
            Logger.Debug(we.Message + "\t\n" + we.StackTrace);
        }
        catch (Exception e)
        {
            Logger.Debug(e.Message + "\t\n" + e.StackTrace);
            // This failure reuses the default message shown when the server sends no text.
            EventBus.Publish(AppEvent.UserInfoFailed, Tuple.Create(StringTable.Get(-239676405), StringTable.Get(-239679897), obj));
        }
        finally
        {
            Logger.Debug("完成网络链接好友数据……");
        }
    }

    /// <summary>
    /// 创建群聊
    /// </summary>
    /// <param name="token">登录令牌</param>
    /// <param name="obj">请求的窗体id</param>
    /// <param name="createGroup">群聊信息</param>
    public static async void CreateGroup(string token, object obj, GroupRequest createGroup)
    {
        if (StringHelper.IsNullOrEmpty(token) || obj == null) return;
        Logger.Debug(StringTable.Get(-239681414));
        // The loading prompt here opens unconditionally, and the finally block closes it on every
        // path.
        EventBus.Publish(AppEvent.OpenLoadding, obj);
        try
        {
            using (ApiClient client = new ApiClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                client.Headers.Add("AuthToken", token);
                client.Headers[HttpRequestHeader.UserAgent] = StringTable.Get(-239679674) + AppContext.GetInstance().Version + StringTable.Get(-239679663) + (AppContext.GetInstance().GetLoginUser()?.PcId) + StringTable.Get(-239679704);
                // The request body is the GroupRequest serialized to JSON, sent to a StringTable
                // endpoint.
                string json = await client.UploadStringTaskAsync(StringTable.Get(-239679684), JsonConvert.SerializeObject(createGroup)).ConfigureAwait(true);
                if (StringHelper.IsNullOrEmpty(json))
                {
                    EventBus.Publish(AppEvent.CreateGroupFailed, Tuple.Create(StringTable.Get(-239665804), StringTable.Get(-239679897)));
                    return;
                }
                Logger.Debug("创建群聊返回信息：" + json);
                CreateGroupResponse rv = JsonConvert.DeserializeObject<CreateGroupResponse>(json);
                // Success needs both ret == 2000 and data.success being true. A missing data
                // object counts as failure.
                if (rv.ret == 2000)
                {
                    if (rv.data == null || rv.data.success == false)
                    {
                        EventBus.Publish(AppEvent.CreateGroupFailed, Tuple.Create(StringTable.Get(-239665804), StringTable.Get(-239679897)));
                        return;
                    }
                    // The success event returns the caller's own GroupRequest with obj, not data
                    // from the server.
                    EventBus.Publish(AppEvent.CreateGroupSuccess, Tuple.Create(createGroup, obj));
                }
                else
                {
                    // When HandleErrorCode accepts ret, the method ends with no CreateGroupFailed
                    // event, though the loading prompt still closes.
                    if (HandleErrorCode(rv.ret))
                    {
                        return;
                    }
                    if (StringHelper.IsNullOrEmpty(rv.Msg))
                    {
                        EventBus.Publish(AppEvent.CreateGroupFailed, Tuple.Create(StringTable.Get(-239665804), StringTable.Get(-239679897)));
                    }
                    else
                    {
                        EventBus.Publish(AppEvent.CreateGroupFailed, Tuple.Create(StringTable.Get(-239665804), rv.Msg));
                    }
                }
            }
        }
        catch (WebException we)
        {
            // After the logout broadcast the return still passes through finally, so CloseLoadding
            // is published for obj.
            if (!string.IsNullOrEmpty(we.Message) && we.Message.IndexOf("(401)") >= 0)
            {
                Logger.Debug("(401)返回401跳转登录……");
                BroadcastLogout();
                return;
            }
            Logger.Debug(we.Message + "\t\n" + we.StackTrace);
        }
        catch (Exception e)
        {
            // Non-network exceptions, including deserialization errors, are only logged.
            // CreateGroupFailed is not published for them.
            Logger.Debug(e.Message + "\t\n" + e.StackTrace);
        }
        finally
        {
            Logger.Debug("关闭等待提示……");
            EventBus.Publish(AppEvent.CloseLoadding, obj);
        }
    }
}
