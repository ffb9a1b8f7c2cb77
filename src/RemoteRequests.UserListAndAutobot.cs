/*
 * Sends user, group, autobot and read-position requests to the server and reports the outcomes
 * through EventBus instead of return values. Every method builds the same headers (JSON content
 * type, the caller's token and a user agent from the app version and the signed-in user), sends
 * one GET or POST, deserializes the reply and checks whether its code is 2000. Most methods pass
 * other codes to HandleErrorCode, which can end the call without a failure event. A WebException
 * whose message contains the token-expiry marker calls BroadcastLogout and sends no failure event.
 * The nested HttpRuntimeAccessor looks up a non-public type and a static method by reflection
 * once, in its static constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using App.Chat;

public static partial class RemoteRequests {
    #region GetUserListBulk

    /// <summary>
    /// Because this method is async void, callers cannot await it or see its exceptions. The result
    /// arrives only as GetUserListBulkSuccess or GetUserListBulkFailed, each paired with the
    /// caller's key so listeners can match replies to requests. A missing token, name or key
    /// returns before any request or log line.
    /// </summary>
    public static async void GetUserListBulkAsync(string token, string name, object key) {
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(name) || key == null) {
            return;
        }
        Logger.Debug("GetUserListBulkAsync开始调用");
        try {
            using (ApiClient webClient = new ApiClient()) {
                webClient.Encoding = System.Text.Encoding.UTF8;
                webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                webClient.Headers.Add("AppToken", token);
                // The user agent is rebuilt for every request. With no signed-in user,
                // the revision segment is empty. For example, version "1.2" gives
                // "ValteTec_Win_1.2_R_B87_IOS".
                webClient.Headers[HttpRequestHeader.UserAgent] = "ValteTec_Win_" + AppContext.GetInstance().Version + "_R" + AppContext.GetInstance().GetLoginUser()?.PcId + "_B87_IOS";
                // The name is wrapped in JsonPayload<string> and posted as the JSON body.
                var parameterString = JsonConvert.SerializeObject(new JsonPayload<string>(name));
                string result = await webClient.UploadStringTaskAsync(UrlConst.QUERY_USER_LIST, "POST", parameterString);
                // An empty body publishes nothing, so listeners waiting on key get neither event.
                // The same holds for every exception path below.
                if (!string.IsNullOrEmpty(result)) {
                    Logger.Debug("响应信息GetUserListBulkAsync:" + result);
                    var responsePackage = JsonConvert.DeserializeObject<GetUserListBulkResponse>(result);
                    // Unlike the other calls here, a non-2000 code is not passed to
                    // HandleErrorCode. Every such code publishes the failed event with the server
                    // message, which may be null.
                    if (responsePackage.Code == 2000) {
                        EventBus.Publish(AppEvent.GetUserListBulkSuccess,
                            Tuple.Create(responsePackage.Result, key));
                    }
                    else {
                        EventBus.Publish(AppEvent.GetUserListBulkFailed,
                            Tuple.Create(responsePackage.Msg, key));
                    }
                }
            }
        }
        catch (WebException exception) {
            // Token expiry is recognized only by the marker text appearing in the exception
            // message. In that case logout is broadcast and no failure event is sent.
            if (!string.IsNullOrEmpty(exception.Message) && exception.Message.IndexOf(UrlConst.USER_TOKEN_EXPIRE) >= 0) {
                Logger.Debug(UrlConst.USER_TOKEN_EXPIRE);
                BroadcastLogout();
            }
            else {
                Logger.Debug(exception.Message + "堆栈" + exception.StackTrace);
            }
        }
        catch (Exception exception) {
            Logger.Debug(exception.Message + "堆栈" + exception.StackTrace);
        }
        finally {
            Logger.Debug("GetUserListBulkAsync结束");
        }
    }
    #endregion

    #region GetUserInfo

    /// <summary>
    /// Both guards return silently, so an empty name list produces no request and no event. Each
    /// user's state is published on its own, and only the failure events carry key.
    /// </summary>
    public static async void GetUserInfoAsync(string token, object key, IList<string> userNames) {
        if (StringHelper.IsNullOrEmpty(token) || key == null) {
            return;
        }
        if (userNames == null || userNames.Count <= 0) {
            return;
        }
        Logger.Debug("GetUserInfoAsync开始调用");
        try {
            using (ApiClient webClient = new ApiClient()) {
                webClient.Encoding = System.Text.Encoding.UTF8;
                webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                webClient.Headers.Add("AppToken", token);
                webClient.Headers[HttpRequestHeader.UserAgent] = "ValteTec_Win_" + AppContext.GetInstance().Version + "_R" + AppContext.GetInstance().GetLoginUser()?.PcId + "_B87_IOS";
                // The names are comma-joined and the whole list is URL-encoded as one query value.
                // For example, ["a","b"] becomes "a,b" and then userList=a%2cb.
                string result = await webClient.DownloadStringTaskAsync(UrlConst.QUERY_USER_INFO + "?userList=" + HttpUtility.UrlEncode(string.Join(",", userNames.ToArray())));
                // Unlike the bulk call, an empty body is reported to listeners as a network
                // failure.
                if (StringHelper.IsNullOrEmpty(result)) {
                    EventBus.Publish(AppEvent.UserInfoFailed, Tuple.Create(UrlConst.QUERY_USER_INFO, Constant.ERROR_NET_FAILED, key));
                    return;
                }
                Logger.Debug("响应信息GetUserInfoAsync:" + result);
                var info = JsonConvert.DeserializeObject<UserStateListResponse>(result);
                if (info.Code == 2000) {
                    // Code 2000 with a missing or empty UserStates list ends with no event at all.
                    if (info.Result?.UserStates != null && info.Result?.UserStates.Count > 0) {
                        foreach (UserState userInfo in info.Result.UserStates) {
                            // The tuple holds the name, state name, color and work date. The
                            // null-conditional operators leave a field null when the state is
                            // absent instead of throwing.
                            EventBus.Publish(AppEvent.UpdateUserState, Tuple.Create(userInfo.UserName, userInfo?.State?.Name, userInfo?.State?.Color, userInfo?.WorkDate));
                        }
                    }
                }
                else {
                    // A failure code that HandleErrorCode takes ends silently, with no failure event.
                    if (HandleErrorCode(info.Code)) {
                        return;
                    }
                    if (StringHelper.IsNullOrEmpty(info.Msg)) {
                        EventBus.Publish(AppEvent.UserInfoFailed, Tuple.Create(UrlConst.QUERY_USER_INFO, Constant.ERROR_GET_USER_LIST_FAILED, key));
                    }
                    else {
                        EventBus.Publish(AppEvent.UserInfoFailed, Tuple.Create(UrlConst.QUERY_USER_INFO, info.Msg, key));
                    }
                }
            }
        }
        catch (WebException exception) {
            if (!string.IsNullOrEmpty(exception.Message) && exception.Message.IndexOf(UrlConst.USER_TOKEN_EXPIRE) >= 0) {
                Logger.Debug(UrlConst.USER_TOKEN_EXPIRE);
                BroadcastLogout();
            }
            else {
                // Other web errors are only logged here. Non-web exceptions below also publish
                // UserInfoFailed, so listeners hear about parse errors but not transport errors.
                Logger.Debug(exception.Message + "堆栈" + exception.StackTrace);
            }
        }
        catch (Exception exception) {
            Logger.Debug(exception.Message + "堆栈" + exception.StackTrace);
            EventBus.Publish(AppEvent.UserInfoFailed, Tuple.Create(UrlConst.QUERY_USER_INFO, Constant.ERROR_GET_USER_LIST_FAILED, key));
        }
        finally {
            Logger.Debug("GetUserInfoAsync结束");
        }
    }
    #endregion

    #region ModifyGroup
    /// <summary>
    /// This method returns a Task, so callers can await the whole chain, including the follow-up
    /// request below. The group object is both the request body and the success payload, and it is
    /// modified in place.
    /// </summary>
    public static async Task ModifyGroupAsync(string token, Group groupSet, object key) {
        if (StringHelper.IsNullOrEmpty(token) || groupSet == null || key == null) {
            return;
        }
        Logger.Debug("ModifyGroupAsync开始调用");
        try {
            using (ApiClient webClient = new ApiClient()) {
                webClient.Encoding = System.Text.Encoding.UTF8;
                webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                webClient.Headers.Add("AppToken", token);
                webClient.Headers[HttpRequestHeader.UserAgent] = "ValteTec_Win_" + AppContext.GetInstance().Version + "_R" + AppContext.GetInstance().GetLoginUser()?.PcId + "_B87_IOS";
                // The whole Group is serialized as the body, so every serialized property of
                // groupSet is sent.
                string result = await webClient.UploadStringTaskAsync(UrlConst.MODIFY_GROUP, "POST", JsonConvert.SerializeObject(groupSet));
                if (StringHelper.IsNullOrEmpty(result)) {
                    // Failure events here carry two message values and do not include the caller's
                    // key.
                    EventBus.Publish(AppEvent.ModifyGroupFailed, Tuple.Create(Constant.ERROR_NET_FAILED, Constant.ERROR_GET_USER_LIST_FAILED));
                    return;
                }
                Logger.Debug("响应信息ModifyGroupAsync:" + result);
                var groupResponse = JsonConvert.DeserializeObject<ModifyGroupResponse>(result);
                if (groupResponse.Code == 2000) {
                    // A 2000 code alone is not enough: the result must also be present and report
                    // IsSuccess.
                    if (groupResponse.Result == null || groupResponse.Result.IsSuccess == false) {
                        EventBus.Publish(AppEvent.ModifyGroupFailed, Tuple.Create(Constant.ERROR_NET_FAILED, Constant.ERROR_GET_USER_LIST_FAILED));
                        return;
                    }
                    // A pending extension command is sent as a second request. Cmd takes its value
                    // and ExtentionCmd is cleared before recursing, so the nested call finds it
                    // empty and takes the success branch, giving at most two requests per call.
                    // Only that inner call publishes success.
                    if (!string.IsNullOrEmpty(groupSet.ExtentionCmd)) {
                        groupSet.Cmd = groupSet.ExtentionCmd;
                        groupSet.ExtentionCmd = string.Empty;
                        await ModifyGroupAsync(token, groupSet, key);
                    }
                    else {
                        // For a robot group, the name is copied into AName before the group is
                        // handed to listeners.
                        if (groupSet.Type == Group.ROBOT) {
                            groupSet.AName = groupSet.Name;
                        }
                        EventBus.Publish(AppEvent.ModifyGroupSuccess, Tuple.Create(groupSet, key));
                    }
                }
                else {
                    if (HandleErrorCode(groupResponse.Code)) {
                        return;
                    }
                    if (StringHelper.IsNullOrEmpty(groupResponse.Msg)) {
                        EventBus.Publish(AppEvent.ModifyGroupFailed, Tuple.Create(Constant.ERROR_NET_FAILED, Constant.ERROR_GET_USER_LIST_FAILED));
                    }
                    else {
                        EventBus.Publish(AppEvent.ModifyGroupFailed, Tuple.Create(Constant.ERROR_NET_FAILED, groupResponse.Msg));
                    }
                }
            }
        }
        catch (WebException exception) {
            if (!string.IsNullOrEmpty(exception.Message) && exception.Message.IndexOf(UrlConst.USER_TOKEN_EXPIRE) >= 0) {
                Logger.Debug(UrlConst.USER_TOKEN_EXPIRE);
                BroadcastLogout();
            }
            else {
                Logger.Debug(exception.Message + "堆栈" + exception.StackTrace);
            }
        }
        catch (Exception exception) {
            Logger.Debug(exception.Message + "堆栈" + exception.StackTrace);
        }
        finally {
            Logger.Debug("ModifyGroupAsync结束");
        }
    }
    #endregion

    #region GetAutoResponse

    /// <summary>
    /// A missing token or key returns before the loading indicator opens. Once past the guard, the
    /// indicator opened for key is closed in finally, so early returns and exceptions also close
    /// it.
    /// </summary>
    public static async void GetAutoResponseAsync(string token, object key, string msg) {
        if (StringHelper.IsNullOrEmpty(token) || key == null) {
            return;
        }
        Logger.Debug("GetAutoResponseAsync开始调用");
        EventBus.Publish(AppEvent.OpenLoadding, key);
        try {
            using (ApiClient webClient = new ApiClient()) {
                webClient.Encoding = System.Text.Encoding.UTF8;
                webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                webClient.Headers.Add("AppToken", token);
                webClient.Headers[HttpRequestHeader.UserAgent] = "ValteTec_Win_" + AppContext.GetInstance().Version + "_R" + AppContext.GetInstance().GetLoginUser()?.PcId + "_B87_IOS";
                // msg is URL-encoded and appended directly to GET_AUTO_RESPONSE, with no separator
                // added here.
                string result = await webClient.DownloadStringTaskAsync(UrlConst.GET_AUTO_RESPONSE + HttpUtility.UrlEncode(msg));
                if (StringHelper.IsNullOrEmpty(result)) {
                    EventBus.Publish(AppEvent.SearchAutoBotFailed, Tuple.Create(Constant.SEARCH_AUTO_BOT_ERROR_RESULT_NULL, Constant.ERROR_NET_FAILED));
                    return;
                }
                Logger.Debug(result);
                var responsPackage = JsonConvert.DeserializeObject<SearchAutoBotResponse>(result);

                if (responsPackage.Code == 2000) {
                    // Success hands listeners the whole response package along with key, not only
                    // its Result.
                    EventBus.Publish(AppEvent.SearchAutoBotSuccess, Tuple.Create(key, responsPackage));
                }
                else {
                    if (HandleErrorCode(responsPackage.Code)) {
                        return;
                    }
                    if (StringHelper.IsNullOrEmpty(responsPackage.Msg)) {
                        EventBus.Publish(AppEvent.SearchAutoBotFailed, Tuple.Create(Constant.SEARCH_AUTO_BOT_ERROR_INFO_FAILED, Constant.ERROR_GET_USER_LIST_FAILED));
                    }
                    else {
                        EventBus.Publish(AppEvent.SearchAutoBotFailed, Tuple.Create(Constant.SEARCH_AUTO_BOT_ERROR_INFO_FAILED, responsPackage.Msg));
                    }
                }
            }
        }
        catch (WebException exception) {
            if (!string.IsNullOrEmpty(exception.Message) && exception.Message.IndexOf(UrlConst.USER_TOKEN_EXPIRE) >= 0) {
                Logger.Debug(UrlConst.USER_TOKEN_EXPIRE);
                BroadcastLogout();
            }
            else {
                // This is the only method here that reports non-expiry web errors as a failure
                // event. Its general catch below only logs.
                EventBus.Publish(AppEvent.SearchAutoBotFailed, Tuple.Create(Constant.ERROR_NET_FAILED, exception.Message));
                Logger.Debug(exception.Message + "堆栈" + exception.StackTrace);
            }
        }
        catch (Exception exception) {
            Logger.Debug(exception.Message + "堆栈" + exception.StackTrace);
        }
        finally {
            Logger.Debug("GetAutoResponseAsync结束");
            EventBus.Publish(AppEvent.CloseLoadding, key);
        }
    }
    #endregion

    /// <summary>
    /// 上报klogId
    /// </summary>
    /// <param name="token"></param>
    /// <param name="key"></param>
    /// <param name="klogId"></param>
    /// <returns></returns>
    public static async Task OnResponsKLogIdAsync(string token, object key, long klogId) {
        // Reports one klog id to the server. The outcome is only logged and never published as an
        // event, and key is only checked for null.
        if (string.IsNullOrEmpty(token) || key == null) {
            return;
        }
        Logger.Debug("OnResponsKLogIdAsync开始调用");
        try {
            using (ApiClient webClient = new ApiClient()) {
                webClient.Encoding = System.Text.Encoding.UTF8;
                webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                webClient.Headers.Add("AppToken", token);
                webClient.Headers[HttpRequestHeader.UserAgent] = "ValteTec_Win_" + AppContext.GetInstance().Version + "_R" + AppContext.GetInstance().GetLoginUser()?.PcId + "_B87_IOS";
                // The id is wrapped in FetchDetailRequest and posted as JSON.
                var parameterString = JsonConvert.SerializeObject(new FetchDetailRequest() {
                    KlogId = klogId
                });
                var result = await webClient.UploadStringTaskAsync(UrlConst.UP_KLOG_ID, "POST", parameterString);
                if (result == null) {
                    return;
                }
                var responsePackage = JsonConvert.DeserializeObject<FetchDetailResponse>(result);
                // This returns early only when the code is not 2000 and HandleErrorCode takes it.
                // Every other response, failures included, falls through and is logged.
                if (responsePackage.Code != 2000 && HandleErrorCode(responsePackage.Code)) {
                    return;
                }
                Logger.Debug("响应信息OnResponsKLogIdAsync:" + result);
                // The response goes to both the general log and the klog-id log. Errors below go
                // only to the klog-id log, except token expiry, which goes to the general log.
                Logger.LogIdDebug("响应信息OnResponsKLogIdAsync:" + result);
            }
        }
        catch (WebException exception) {
            if (!string.IsNullOrEmpty(exception.Message) && exception.Message.IndexOf(UrlConst.USER_TOKEN_EXPIRE) >= 0) {
                Logger.Debug(UrlConst.USER_TOKEN_EXPIRE);
                BroadcastLogout();
            }
            else {
                Logger.LogIdDebug(exception.Message + "堆栈" + exception.StackTrace);
            }
        }
        catch (Exception exception) {
            Logger.LogIdDebug(exception.Message + "堆栈" + exception.StackTrace);
        }
        finally {
            Logger.Debug("OnResponsKLogIdAsync结束");
        }
    }

    /// <summary>
    /// 根据会话ID查询最后阅读消息位置
    /// </summary>
    /// <param name="token"></param>
    /// <param name="talkId"></param>
    /// <param name="key"></param>
    /// <returns></returns>
    public static async Task FetchLastReadTalkAsync(string token, string talkId, object key) {
        // Queries the last-read position of one conversation. The success event carries talkId
        // rather than key, so listeners match on the conversation id.
        if (StringHelper.IsNullOrEmpty(token) || StringHelper.IsNullOrEmpty(talkId) || key == null) {
            return;
        }
        Logger.Debug("FetchLastReadTalkAsync开始调用");
        try {
            using (ApiClient webClient = new ApiClient()) {
                webClient.Encoding = System.Text.Encoding.UTF8;
                webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                webClient.Headers.Add("AppToken", token);
                webClient.Headers[HttpRequestHeader.UserAgent] = "ValteTec_Win_" + AppContext.GetInstance().Version + "_R" + AppContext.GetInstance().GetLoginUser()?.PcId + "_B87_IOS";
                // talkId is inserted without URL encoding and followed by
                // FETCH_LAST_READ_TALK_SUFFIX, so its characters reach the query string as given.
                var result = await webClient.DownloadStringTaskAsync(UrlConst.FETCH_LAST_READ_TALK + "?talkId=" + talkId + UrlConst.FETCH_LAST_READ_TALK_SUFFIX);
                // The body is logged before the empty check, so an empty reply still leaves a log
                // line.
                Logger.Debug("响应信息FetchLastReadTalkAsync:" + result);
                if (StringHelper.IsNullOrEmpty(result)) {
                    return;
                }
                var responsePackage = JsonConvert.DeserializeObject<UpdateLastReadResponse>(result);
                // Non-2000 codes end silently, with no HandleErrorCode call and no failure event.
                if (responsePackage.Code == 2000) {
                    EventBus.Publish(AppEvent.UpdateLastReadTalk, Tuple.Create(responsePackage.Result, talkId));
                }
            }
        }
        catch (WebException exception) {
            if (!string.IsNullOrEmpty(exception.Message) && exception.Message.IndexOf(UrlConst.USER_TOKEN_EXPIRE) >= 0) {
                Logger.Debug(UrlConst.USER_TOKEN_EXPIRE);
                BroadcastLogout();
            }
            else {
                Logger.Debug(exception.Message + "堆栈" + exception.StackTrace);
            }
        }
        catch (Exception exception) {
            Logger.Debug(exception.Message + "堆栈" + exception.StackTrace);
        }
        finally {
            Logger.Debug("FetchLastReadTalkAsync结束");
        }
    }

    internal static partial class HttpRuntimeAccessor {
        /// <summary>
        /// This field is assigned before the try block, so it is set even when the lookups below
        /// fail.
        /// </summary>
        private static object lockObject;
        /// <summary>
        /// Holds the object built through the non-public parameterless constructor. It stays null
        /// if an earlier lookup fails.
        /// </summary>
        private static object instance;
        /// <summary>
        /// The method is assigned before its signature checks, so a failed check still leaves it
        /// set while the exception is logged.
        /// </summary>
        private static MethodInfo method;

        /// <summary>
        /// The runtime runs this static constructor once, before the class is first used. Each
        /// failed step throws a SystemException, which the catch below only logs, leaving the later
        /// fields null.
        /// </summary>
        static HttpRuntimeAccessor() {
            lockObject = new object();
            try {
                // The type is looked up in the assembly that defines HttpRuntime, by a name taken
                // from StringTable.
                Type type = Assembly.GetAssembly(typeof(HttpRuntime)).GetType(StringTable.Get(-239622403));
                if (type == null) {
                    throw new SystemException(StringTable.Get(-239622464));
                }
                // Only a non-public instance constructor with no parameters is accepted.
                ConstructorInfo constructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (constructor == null) {
                    throw new SystemException(StringTable.Get(-239622468));
                }
                instance = constructor.Invoke(null);
                if (instance == null) {
                    throw new SystemException(StringTable.Get(-239622555));
                }
                method = type.GetMethod(StringTable.Get(-239622582), BindingFlags.Static | BindingFlags.NonPublic);
                if (method == null) {
                    throw new SystemException(StringTable.Get(-239622575));
                }
                if (method.ReturnType != typeof(string)) {
                    throw new SystemException(StringTable.Get(-239622648));
                }
                // The method must take exactly one parameter, and it must be of type string.
                if (method.GetParameters().Length != 1 || method.GetParameters()[0].ParameterType != typeof(string)) {
                    throw new SystemException(StringTable.Get(-239622668));
                }
            }
            catch (Exception exception) {
                // Logging is the only handling and the exception is not rethrown, so a failed
                // lookup does not surface as a TypeInitializationException.
                Logger.Debug(exception.Message, exception.StackTrace);
            }
        }
    }
}
