/*
 * Sends the app's authenticated system requests (profile lookup, logout, chat room rename, space
 * child room listing and extra chat room details) through ApiClient and turns their outcomes into
 * EventBus events. Each method builds a new client with UTF-8 encoding, the token in the
 * Authorization header and a user agent built from AppContext's version and the login user's PcId,
 * then awaits one download or upload. Where a reply is parsed as JSON, code 2000 counts as success
 * and other codes go to HandleErrorCode. A WebException whose message contains the 401 text calls
 * BroadcastLogout instead. Four of the five methods are async void, so callers cannot await them
 * and learn of results only through the published events.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using App.Chat;
using Newtonsoft.Json;

/// <summary>
/// 系统相关的接口
/// </summary>
public static partial class RemoteRequests
{
    /// <summary>
    /// 獲取用戶信息
    /// </summary>
    public static async void LoadUserInfo(string token, object userContext, string keyword)
    {
        // A missing token or context ends the call without publishing anything, so a listener
        // waiting for UserInfoFailed or UserProfileBgSuccess gets no event.
        if (StringHelper.IsNullOrEmpty(token) || userContext == null)
        {
            return;
        }
        Logger.Debug(StringTable.Get(-239677169));
        try
        {
            using (var wc = new ApiClient())
            {
                // UTF-8 is set so that the Chinese text in replies and messages decodes correctly.
                wc.Encoding = System.Text.Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = "okhttp/3.10.0.2";
                wc.Headers.Add("Authorization", token);
                // When no user is logged in, ?.PcId yields null and concatenation treats it as an
                // empty string, giving a device segment like "/Android//MC0"; the other methods
                // build the same header the same way.
                wc.Headers[HttpRequestHeader.UserAgent] = "Mercury/" + AppContext.GetInstance().Version + "/Android/" + AppContext.GetInstance().GetLoginUser()?.PcId + "/MC0";
                // The keyword is URL-encoded before it is placed between the two table strings, so
                // spaces or reserved characters in it stay inside the query. ConfigureAwait(true)
                // resumes on the captured context, if any, so the publishes below run there.
                string result = await wc.DownloadStringTaskAsync(StringTable.Get(-239676471) + HttpUtility.UrlEncode(keyword) + StringTable.Get(-239677162)).ConfigureAwait(true);
                if (StringHelper.IsNullOrEmpty(result))
                {
                    // Each failure tuple carries a title, a message and the caller's context, so
                    // listeners can tell which request failed.
                    EventBus.Publish(AppEvent.UserInfoFailed, Tuple.Create("Tip", StringTable.Get(-239679783), userContext));
                    return;
                }
                Logger.Debug("获取用户信息GetUserInfo Result: " + result);
                // A body that is not valid JSON throws here. A body of "null" yields a null
                // response and throws on response.Code. Either way the general catch raises
                // UserInfoFailed.
                ProfileBackgroundResponse response = JsonConvert.DeserializeObject<ProfileBackgroundResponse>(result);
                // Code 2000 is success and publishes response.Data.Background together with the
                // caller's context; any other code goes to HandleErrorCode first.
                if (response.Code == 2000)
                {
                    // If Data is null, reading Background throws and the general catch turns this
                    // into UserInfoFailed.
                    EventBus.Publish(AppEvent.UserProfileBgSuccess, Tuple.Create(userContext, response.Data.Background));
                }
                else if (!HandleErrorCode(response.Code))
                {
                    // A failure event is raised only when HandleErrorCode returns false. The
                    // server's Msg is preferred, and the table fallback is used only when Msg is
                    // null or empty.
                    if (StringHelper.IsNullOrEmpty(response.Msg))
                    {
                        EventBus.Publish(AppEvent.UserInfoFailed, Tuple.Create("Tip", StringTable.Get(-239679897), userContext));
                    }
                    else
                    {
                        EventBus.Publish(AppEvent.UserInfoFailed, Tuple.Create("Tip", response.Msg, userContext));
                    }
                }
            }
        }
        catch (WebException e)
        {
            // A 401 is recognised only by this exact localized message text. A WebException whose
            // message is worded otherwise falls through to the plain log below.
            if (!string.IsNullOrEmpty(e.Message) && e.Message.IndexOf("远程服务器返回错误: (401) 未授权。") >= 0)
            {
                Logger.Debug("未授权, 登出");
                // Access refused ends in BroadcastLogout() and a return, so no failure event is raised for
                // this request.
                BroadcastLogout();
                return;
            }
            // Other web errors are only logged and raise no UserInfoFailed, unlike the general
            // catch below.
            Logger.Debug(e.Message + "\nStackTrace: " + e.StackTrace);
        }
        catch (Exception e)
        {
            Logger.Debug(e.Message + "\nStackTrace: " + e.StackTrace);
            EventBus.Publish(AppEvent.UserInfoFailed, Tuple.Create("Tip", StringTable.Get(-239679897), userContext));
        }
        finally
        {
            Logger.Debug("Finish Get User Info...");
        }
    }

    /// <summary>
    /// 登出
    /// </summary>
    public static async void Logout(string token, object context, bool isUserInitiated = false)
    {
        if (StringHelper.IsNullOrEmpty(token) || context == null)
        {
            return;
        }
        // The user id and the chat room list are cleared before any network call, so local state
        // is reset even if the logout request later fails.
        AppContext.GetInstance().UserId = string.Empty;
        AppContext.GetInstance().GetChatRooms().Clear();
        // Read once, before the forced branch below calls AppContext.Logout(), and reused in the
        // user agent instead of reading the login user again.
        string deviceId = AppContext.GetInstance().GetLoginUser()?.PcId;
        // When the user did not start the logout, Logout() runs and LogoutSuccess is raised at once,
        // without waiting for the server.
        if (!isUserInitiated)
        {
            AppContext.GetInstance().Logout();
            EventBus.Publish(AppEvent.LogoutSuccess, context);
        }
        Logger.Debug(StringTable.Get(-239718827));
        // Paired with the CloseLoadding in finally, which runs on every path after this point,
        // including the early returns.
        EventBus.Publish(AppEvent.OpenLoadding, context);
        try
        {
            using (var wc = new ApiClient())
            {
                wc.Encoding = System.Text.Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = "okhttp/3.10.0.2";
                wc.Headers.Add("Authorization", token);
                wc.Headers[HttpRequestHeader.UserAgent] = "Mercury/" + AppContext.GetInstance().Version + "/Android/" + deviceId + "/MC0";
                // Sends a request to /user/logout using the HTTP method from the string table and
                // an empty body.
                string result = await wc.UploadStringTaskAsync("/user/logout", StringTable.Get(-239680719), string.Empty).ConfigureAwait(true);
                // For a forced logout, local state is already reset and LogoutSuccess already
                // raised, so the reply is ignored. An exception from the request still raises
                // LogoutFailed below.
                if (!isUserInitiated)
                {
                    return;
                }
                if (StringHelper.IsNullOrEmpty(result))
                {
                    // Logout failure tuples hold only a title and a message, without the context.
                    EventBus.Publish(AppEvent.LogoutFailed, Tuple.Create(StringTable.Get(-239674586), StringTable.Get(-239679783)));
                    return;
                }
                LogoutResponse response = JsonConvert.DeserializeObject<LogoutResponse>(result);
                // Only code 2000 counts as success; Logout() and LogoutSuccess then run only after
                // the server confirms.
                if (response.Code == 2000)
                {
                    AppContext.GetInstance().Logout();
                    EventBus.Publish(AppEvent.LogoutSuccess, context);
                }
                else if (!HandleErrorCode(response.Code))
                {
                    // As in LoadUserInfo, the server's Msg wins over the table fallback, and
                    // nothing is raised when HandleErrorCode returns true.
                    if (StringHelper.IsNullOrEmpty(response.Msg))
                    {
                        EventBus.Publish(AppEvent.LogoutFailed, Tuple.Create(StringTable.Get(-239718870), StringTable.Get(-239679897)));
                    }
                    else
                    {
                        EventBus.Publish(AppEvent.LogoutFailed, Tuple.Create(StringTable.Get(-239718870), response.Msg));
                    }
                }
            }
        }
        catch (WebException e)
        {
            // A 401 calls BroadcastLogout even though the user id and chat rooms were already
            // cleared above.
            if (!string.IsNullOrEmpty(e.Message) && e.Message.IndexOf("远程服务器返回错误: (401) 未授权。") >= 0)
            {
                Logger.Debug("未授权, 登出");
                BroadcastLogout();
                return;
            }
            // Web errors other than 401 are reported with the exception message as the failure
            // text.
            EventBus.Publish(AppEvent.LogoutFailed, Tuple.Create(StringTable.Get(-239674586), e.Message));
            Logger.Debug("退出登录异常：" + e.Message + "\nStackTrace: " + e.StackTrace);
        }
        catch (Exception e)
        {
            EventBus.Publish(AppEvent.LogoutFailed, Tuple.Create(StringTable.Get(-239674586), e.Message));
            Logger.Debug("退出登录异常：" + e.Message + "\nStackTrace: " + e.StackTrace);
        }
        finally
        {
            Logger.Debug("退出登录完成....");
            EventBus.Publish(AppEvent.CloseLoadding, context);
        }
    }

    /// <summary>
    /// 更改聊天室
    /// </summary>
    public static async void UpdateChatroomName(string token, string chatroomId, string chatroomName, object context)
    {
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(chatroomId) || string.IsNullOrEmpty(chatroomName) || context == null)
        {
            return;
        }
        Logger.Debug("进入聊天室请求：正在进入...");
        EventBus.Publish(AppEvent.OpenLoadding, context);
        try
        {
            using (var wc = new ApiClient())
            {
                wc.Encoding = System.Text.Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = "okhttp/3.10.0.2";
                wc.Headers.Add("Authorization", token);
                wc.Headers[HttpRequestHeader.UserAgent] = "Mercury/" + AppContext.GetInstance().Version + "/Android/" + AppContext.GetInstance().GetLoginUser()?.PcId + "/MC0";
                // The new name is sent as a JSON-serialized NamedRequest body, and the chatroom id
                // is placed in the path.
                string result = await wc.UploadStringTaskAsync("/chat_room/" + chatroomId + "/room_change", StringTable.Get(-239718892), JsonConvert.SerializeObject(new NamedRequest() { Name = chatroomName })).ConfigureAwait(true);
                // Only a null result stops here. An empty body still counts as success, and the
                // body is never parsed for a code.
                if (result == null)
                {
                    return;
                }
                Logger.Debug("进入聊天室Result: " + result);
                // Listeners receive just the chatroom id and must fetch the updated room
                // themselves.
                EventBus.Publish(AppEvent.RequestUpdateChatroom, chatroomId);
            }
        }
        catch (WebException e)
        {
            if (!string.IsNullOrEmpty(e.Message) && e.Message.IndexOf("远程服务器返回错误: (401) 未授权。") >= 0)
            {
                Logger.Debug("未授权, 登出");
                BroadcastLogout();
                return;
            }
            Logger.Debug(e.Message + "\nStackTrace: " + e.StackTrace);
        }
        catch (Exception e)
        {
            Logger.Debug(e.Message + "\nStackTrace: " + e.StackTrace);
        }
        finally
        {
            Logger.Debug("Finish Request Update Chatroom...");
            // Paired with the OpenLoadding raised before the request, including when a 401
            // triggers BroadcastLogout().
            EventBus.Publish(AppEvent.CloseLoadding, context);
        }
    }

    /// <summary>
    /// 获取请求更新聊天室
    /// </summary>
    public static async Task RequestSpaceChildRooms(string token, PostPayload payload, object context)
    {
        if (StringHelper.IsNullOrEmpty(token) || payload == null || context == null)
        {
            return;
        }
        Logger.Debug("神的指引：正在加载...");
        try
        {
            using (var wc = new ApiClient())
            {
                wc.Encoding = System.Text.Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = "okhttp/3.10.0.2";
                wc.Headers.Add("Authorization", token);
                wc.Headers[HttpRequestHeader.UserAgent] = "Mercury/" + AppContext.GetInstance().Version + "/Android/" + AppContext.GetInstance().GetLoginUser()?.PcId + "/MC0";
                // The whole payload object is serialized as the JSON body.
                string result = await wc.UploadStringTaskAsync("/chatrooms/space_child_room_v2", StringTable.Get(-239718892), JsonConvert.SerializeObject(payload)).ConfigureAwait(true);
                if (StringHelper.IsNullOrEmpty(result))
                {
                    return;
                }
                // The reply is only logged; no event is raised and nothing is returned. Because
                // every exception is caught below, the returned Task completes normally whether or
                // not the request succeeded.
                Logger.Debug("神的指引：" + result);
            }
        }
        catch (WebException e)
        {
            if (!string.IsNullOrEmpty(e.Message) && e.Message.IndexOf("远程服务器返回错误: (401) 未授权。") >= 0)
            {
                Logger.Debug("未授权, 登出");
                BroadcastLogout();
                return;
            }
            Logger.Debug(e.Message + "\nStackTrace: " + e.StackTrace);
        }
        catch (Exception e)
        {
            Logger.Debug(e.Message + "\nStackTrace: " + e.StackTrace);
        }
        finally
        {
            Logger.Debug(StringTable.Get(-239720156));
        }
    }

    /// <summary>
    /// 請求更新聊天室更多
    /// </summary>
    public static async void LoadChatroomMore(string token, string chatroomId, object context)
    {
        if (StringHelper.IsNullOrEmpty(token) || StringHelper.IsNullOrEmpty(chatroomId) || context == null)
        {
            return;
        }
        Logger.Debug("Loading Check Update Chatroom More：Loading...");
        try
        {
            using (var wc = new ApiClient())
            {
                wc.Encoding = System.Text.Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = "okhttp/3.10.0.2";
                wc.Headers.Add("Authorization", token);
                wc.Headers[HttpRequestHeader.UserAgent] = "Mercury/" + AppContext.GetInstance().Version + "/Android/" + AppContext.GetInstance().GetLoginUser()?.PcId + "/MC0";
                // The chatroom id followed by a table suffix forms the path of a GET request.
                string result = await wc.DownloadStringTaskAsync("/chat_room/" + chatroomId + StringTable.Get(-239720835)).ConfigureAwait(true);
                // Logged before the empty check, so an empty reply still leaves a log line.
                Logger.Debug("Check Update Chatroom>More：" + result);
                if (StringHelper.IsNullOrEmpty(result))
                {
                    return;
                }
                ChatroomResponse response = JsonConvert.DeserializeObject<ChatroomResponse>(result);
                if (response.Code == 2000)
                {
                    // response.Data is published unchanged; a null Data would still be raised as
                    // UpdateChatroomMore.
                    EventBus.Publish(AppEvent.UpdateChatroomMore, response.Data);
                }
                else
                {
                    // Failure codes are handed to HandleErrorCode only; its return value is ignored and no
                    // failure event is raised.
                    HandleErrorCode(response.Code);
                }
            }
        }
        catch (WebException e)
        {
            // A 401 ends in BroadcastLogout; other web errors and parse failures are only logged,
            // and no failure event exists for this request.
            if (!string.IsNullOrEmpty(e.Message) && e.Message.IndexOf("远程服务器返回错误: (401) 未授权。") >= 0)
            {
                Logger.Debug("未授权, 登出");
                BroadcastLogout();
                return;
            }
            Logger.Debug(e.Message + "\nStackTrace: " + e.StackTrace);
        }
        catch (Exception e)
        {
            Logger.Debug(e.Message + "\nStackTrace: " + e.StackTrace);
        }
        finally
        {
            Logger.Debug("Finish Check Update Chatroom More...");
        }
    }

    internal sealed class SharedStringCache
    {
        /// <summary>
        /// Has no initializer, so it stays null until some code assigns it. Reading it before that
        /// assignment throws.
        /// </summary>
        public static Dictionary<string, string> Entries;
    }
}
