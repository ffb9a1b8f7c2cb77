/*
 * Sends the chat client's worker requests to the server through ApiClient and turns the JSON
 * replies into EventBus events. Every method first checks its arguments and returns silently when
 * one is missing. Each then builds a fresh client with UTF-8 encoding, a form content type, the
 * token under Consts.Auth, and a user agent made from the app version and the login user's PC id.
 * Replies are parsed into response types where CodeNumber 2000 means success. In most methods, a
 * WebException whose message contains the BaseString session-timeout marker triggers
 * BroadcastLogout instead of a failure event.
 */
using App.Chat;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows;

public static partial class RemoteRequests
{
    /// <summary>
    /// 用户登出
    /// </summary>
    /// <param name="Token"></param>
    /// <param name="Context"></param>
    static async void Logout2(String Token, Object Context)
    {
        // A missing token or context stops everything here, including the local logout, so local
        // state is left untouched.
        if (StringHelper.IsNullOrEmpty(Token) || Context == null) return;

        // The PC id is copied out before the local logout below, because after AppContext.Logout
        // the login user may no longer be available to build the request headers.
        String pcId = AppContext.GetInstance().GetLoginUser()?.PcId;
        // The local logout and the LogoutSuccess event come before the server call, so the local
        // session ends even when the request below fails or times out. The server's answer only
        // ever reaches the log.
        AppContext.GetInstance().Logout();
        EventBus.Publish(AppEvent.LogoutSuccess, Context);
        Logger.Debug("用户登出服务器数据");

        try
        {
            using (ApiClient client = new ApiClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                client.Headers.Add(Consts.Auth, Token);
                client.Headers[HttpRequestHeader.UserAgent] = "wxditalk-client " + AppContext.GetInstance().Version + "(" + pcId + ")";

                // The body is empty, so the token header alone tells the server which session to
                // end. ConfigureAwait(true) resumes on the captured context.
                string result = await client.UploadStringTaskAsync(Cfg.olLogOutWorkerInfoApi, "POST", string.Empty).ConfigureAwait(true);

                // An empty reply is logged as a timeout without raising any event, because the
                // local logout has already happened.
                if (string.IsNullOrEmpty(result))
                {
                    Logger.Debug("连接服务器超时!");
                    return;
                }

                Logger.Debug(BaseString.服务器返回结果 + result);
            }
        }
        catch (WebException wex)
        {
            // Failures here are only logged. There is no session-timeout check, since the user is
            // already logged out locally.
            Logger.Debug("用户登出失败: " + wex.Message + Environment.NewLine + wex.StackTrace);
        }
        catch (Exception ex)
        {
            Logger.Debug("用户登出异常: " + ex.Message + Environment.NewLine + ex.StackTrace);
        }
        finally
        {
            Logger.Debug("客户端对服务器的退出命令已发送!");
        }
    }

    /// <summary>
    /// 广播方式提交用户信息协议
    /// </summary>
    /// <param name="Token"></param>
    /// <param name="Payload"></param>
    /// <param name="Context"></param>
    public static async Task BroadcastUserInfo(string Token, BatchRequest Payload, object Context)
    {
        // Returns without a request when the token, payload or context is missing, or when the
        // payload has no items. Context is never sent; it only has to be non-null.
        if (StringHelper.IsNullOrEmpty(Token) || Payload == null || Context == null) return;
        if (Payload.Items == null || Payload.Items.Count <= 0) return;

        Logger.Debug("广播模式提交用户信息!");

        // There is no catch block. A WebException or any other failure faults the returned Task
        // and reaches whoever awaits it, while the finally still logs the end marker.
        try
        {
            using (ApiClient client = new ApiClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                client.Headers.Add(Consts.Auth, Token);
                client.Headers[HttpRequestHeader.UserAgent] = "wxditalk-client " + AppContext.GetInstance().Version + "(" + AppContext.GetInstance().GetLoginUser()?.PcId + ")";

                // The whole BatchRequest is serialized with Json.NET and posted as the request
                // body.
                string result = await client.UploadStringTaskAsync(Cfg.olReportWorkerInfoApi, "POST", JsonConvert.SerializeObject(Payload)).ConfigureAwait(true);

                // The reply is only logged; nothing is parsed or published from it.
                if (StringHelper.IsNullOrEmpty(result)) return;

                Logger.Debug("提交用户信息结果: " + result);
            }
        }
        finally
        {
            Logger.Debug("广播模式提交用户信息-END");
        }
    }

    /// <summary>
    /// 搜索对话
    /// </summary>
    /// <param name="Token"></param>
    /// <param name="Keyword"></param>
    /// <param name="Context"></param>
    /// <param name="TalkId"></param>
    public static async void SearchTalkInfo(string Token, string Keyword, object Context, string TalkId)
    {
        // TalkId is not checked. A null TalkId turns into an empty talkId parameter through string
        // concatenation.
        if (StringHelper.IsNullOrEmpty(Token) || StringHelper.IsNullOrEmpty(Keyword) || Context == null) return;

        Logger.Debug("搜索对话!");
        // OpenLoadding is paired with CloseLoadding in the finally block, so the loading indicator
        // closes on every path, including the return inside the WebException handler.
        EventBus.Publish(AppEvent.OpenLoadding, Context);

        try
        {
            using (ApiClient client = new ApiClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                client.Headers.Add(Consts.Auth, Token);
                client.Headers[HttpRequestHeader.UserAgent] = "wxditalk-client " + AppContext.GetInstance().Version + "(" + AppContext.GetInstance().GetLoginUser()?.PcId + ")";

                // Only the keyword is URL-encoded; TalkId is appended as given. For keyword "a b"
                // and TalkId "t1", the query becomes ?talkId=t1&q=a+b&_v=2.
                string result = await client.DownloadStringTaskAsync(Cfg.olSearchTalkWorkerInfoApi + "?talkId=" + TalkId + "&q=" + HttpUtility.UrlEncode(Keyword) + "&_v=2").ConfigureAwait(true);

                if (!StringHelper.IsNullOrEmpty(result))
                {
                    Logger.Debug(result);

                    // If the reply is the JSON literal null, report is null and the switch throws.
                    // That exception lands in the general catch, which only logs it.
                    TalkSearchResponse report = JsonConvert.DeserializeObject<TalkSearchResponse>(result);

                    // Only code 2000 counts as success; every other code is reported as a failure
                    // unless the session handling takes it.
                    switch (report.CodeNumber)
                    {
                        case 2000:
                            // The success payload is a tuple of the caller's Context and
                            // FindTalkInfo.
                            EventBus.Publish(AppEvent.SearchTalkSuccess, Tuple.Create(Context, report.FindTalkInfo));
                            break;
                        default:

                            // Codes that the session handling takes produce no SearchTalkFailed
                            // event, so that the user does not also see a search error.
                            if (HandleErrorCode(report.CodeNumber))
                                break;

                            // An empty Msg falls back to a generic unknown-error text as the
                            // second tuple item.
                            if (StringHelper.IsNullOrEmpty(report.Msg))
                                EventBus.Publish(AppEvent.SearchTalkFailed, Tuple.Create("搜索对话失败!", "未知错误!"));
                            else
                                EventBus.Publish(AppEvent.SearchTalkFailed, Tuple.Create("搜索对话失败!", report.Msg));

                            break;
                    }

                }
                else
                {
                    // An empty reply is reported as a server timeout.
                    EventBus.Publish(AppEvent.SearchTalkFailed, Tuple.Create("搜索对话失败!", "连接服务器超时!"));
                }
            }
        }
        catch (WebException wex)
        {
            // The session-timeout marker is matched as a substring of the exception message. On a
            // match the method logs, calls BroadcastLogout and returns without publishing
            // SearchTalkFailed.
            if (!string.IsNullOrEmpty(wex.Message) && wex.Message.IndexOf(BaseString.为此认证密钥失败Code表示服务器上会话超时) >= 0)
            {
                Logger.Debug(BaseString.执行自动退出对话框);
                BroadcastLogout();
                return;
            }

            // Any other WebException is reported under the local-system error title, with the
            // exception message as detail.
            EventBus.Publish(AppEvent.SearchTalkFailed, Tuple.Create(BaseString.本地系统错误, wex.Message));

            Logger.Debug(wex.Message + Environment.NewLine + wex.StackTrace);
        }
        catch (Exception ex)
        {

            // Non-web exceptions, such as a JSON parse error, are only logged; no SearchTalkFailed
            // event follows.
            Logger.Debug(ex.Message + Environment.NewLine + ex.StackTrace);
        }
        finally
        {
            Logger.Debug("搜索对话-END");
            EventBus.Publish(AppEvent.CloseLoadding, Context);
        }



    }


    /// <summary>
    /// 在服务器上删除指定的临时对话
    /// </summary>
    public static async void RemoveTalk(string Token, string TalkId, string UserId, object Context)
    {
        // All four arguments must be non-empty, and Context non-null, before any request is made.
        if (string.IsNullOrEmpty(Token) || string.IsNullOrEmpty(TalkId) || string.IsNullOrEmpty(UserId) || Context == null) return;
        Logger.Debug("在服务器上删除指定的临时对话");

        try
        {
            using (ApiClient client = new ApiClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                client.Headers.Add(Consts.Auth, Token);
                client.Headers[HttpRequestHeader.UserAgent] = "wxditalk-client " + AppContext.GetInstance().Version + "(" + AppContext.GetInstance().GetLoginUser()?.PcId + ")";

                // TalkId travels in the query with action=user, while UserId goes in a JSON body
                // built from TalkIdRequest. TalkId is not URL-encoded.
                string result = await client.UploadStringTaskAsync(Cfg.olRemoveTalkWorkerInfoApi + "?talkId=" + TalkId + "&action=user", "POST", JsonConvert.SerializeObject(new TalkIdRequest { UserId = UserId })).ConfigureAwait(true);

                // Only a null reply ends early; an empty one is still logged. The reply is never
                // parsed, so callers learn nothing about whether the removal succeeded.
                if (result == null) return;

                Logger.Debug("删除对话结果: " + result);
            }
        }
        catch (WebException wex)
        {
            // Same session-timeout handling as in SearchTalkInfo: log, BroadcastLogout, return.
            if (!string.IsNullOrEmpty(wex.Message) && wex.Message.IndexOf(BaseString.为此认证密钥失败Code表示服务器上会话超时) >= 0)
            {
                Logger.Debug(BaseString.执行自动退出对话框);
                BroadcastLogout();
                return;
            }
            Logger.Debug(wex.Message + Environment.NewLine + wex.StackTrace);
        }
        catch (Exception ex)
        {

            // This method publishes no event on any path; other failures only reach the log.
            Logger.Debug(ex.Message + Environment.NewLine + ex.StackTrace);
        }
        finally
        {
            Logger.Debug("在服务器上删除指定的临时对话-END");
        }

    }

    /// <summary>
    /// 对话消息上报
    /// </summary>
    public static async Task SendTalkMsg(string Token, string TalkId, DateTime? Date, object Context)
    {
        // Date must have a value; a null Date returns before any request is made.
        if (StringHelper.IsNullOrEmpty(Token) || StringHelper.IsNullOrEmpty(TalkId) || !Date.HasValue || Context == null) return;

        Logger.Debug("对话消息上报...");
        try
        {
            using (ApiClient client = new ApiClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                client.Headers.Add(Consts.Auth, Token);
                client.Headers[HttpRequestHeader.UserAgent] = "wxditalk-client " + AppContext.GetInstance().Version + "(" + AppContext.GetInstance().GetLoginUser()?.PcId + ")";

                // Json.NET writes the DateTime as a quoted ISO 8601 string. Stripping the quotes
                // leaves the bare timestamp, which is then URL-encoded because it can contain ':'
                // and '+'.
                string dtTime = JsonConvert.ToString(Date.Value).Replace("\"", string.Empty);
                string result = await client.DownloadStringTaskAsync(Cfg.olReportTalkInfoApi + "?talkId=" + TalkId + "&startTime=" + HttpUtility.UrlEncode(dtTime)).ConfigureAwait(true);

                // The reply is logged before the empty check, so an empty reply still produces a
                // log entry.
                Logger.Debug("对话上报结果: " + result);

                if (!StringHelper.IsNullOrEmpty(result))
                {
                    EvalAutobotResponse report = JsonConvert.DeserializeObject<EvalAutobotResponse>(result);

                    switch (report.CodeNumber)
                    {
                        // On 2000, the new talk info is published paired with the TalkId that was
                        // reported. Every other code is ignored without calling HandleErrorCode or
                        // raising a failure event.
                        case 2000:
                            EventBus.Publish(AppEvent.UpdateTalk, Tuple.Create(report.NewTalkInfo, TalkId));
                            break;
                        default:
                            break;
                    }
                }
            }
        }
        catch (WebException wex)
        {
            // Although the method returns a Task, every exception is caught here or below, so
            // awaiting callers never see a failure from it.
            if (!string.IsNullOrEmpty(wex.Message) && wex.Message.IndexOf(BaseString.为此认证密钥失败Code表示服务器上会话超时) >= 0)
            {
                Logger.Debug(BaseString.执行自动退出对话框);
                BroadcastLogout();
                return;
            }
            Logger.Debug(wex.Message + Environment.NewLine + wex.StackTrace);
        }
        catch (Exception ex)
        {

            Logger.Debug(ex.Message + Environment.NewLine + ex.StackTrace);
        }
        finally
        {
            Logger.Debug("对话消息上报-END");
        }

    }

    /// <summary>
    /// 获取用户信息
    /// </summary>
    /// <returns></returns>
    public static async void GetUserInfo(String Token, Object Context, IList<String> PcIds)
    {
        if (StringHelper.IsNullOrEmpty(Token) || Context == null) return;
        // A null or empty PC id list returns without any event.
        if (PcIds == null || PcIds.Count <= 0) return;

        Logger.Debug("获取用户信息...");
        try
        {
            // The ids are joined with commas, and the joined list is URL-encoded as one value. For
            // ids A and B the parameter becomes pcIds=A%2cB.
            String url = Cfg.olGetAllUserInfoApi + "?pcIds=" + HttpUtility.UrlEncode(string.Join(",", PcIds.ToArray()));

            using (ApiClient client = new ApiClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                client.Headers.Add(Consts.Auth, Token);
                client.Headers[HttpRequestHeader.UserAgent] = "wxditalk-client " + AppContext.GetInstance().Version + "(" + AppContext.GetInstance().GetLoginUser()?.PcId + ")";

                string result = await client.DownloadStringTaskAsync(url).ConfigureAwait(true);

                if (StringHelper.IsNullOrEmpty(result))
                {
                    // Failure events in this method are three-item tuples whose last item is the
                    // caller's Context.
                    EventBus.Publish(AppEvent.UserInfoFailed, Tuple.Create("获取用户信息失败!", "连接服务器超时!", Context));
                    return;
                }

                Logger.Debug("服务器返回结果..." + result);
                WorkInfoListResponse rlt = JsonConvert.DeserializeObject<WorkInfoListResponse>(result);

                switch (rlt.CodeNumber)
                {
                    case 2000:
                        // A success reply without any WorkInfos publishes nothing at all.
                        if (rlt.Data?.WorkInfos != null && rlt.Data.WorkInfos.Count > 0)
                        {
                            foreach (UserInfoItem wk in rlt.Data.WorkInfos)
                            {
                                // Each worker yields three events in order. The first is a
                                // ResultCodeResponse copying the envelope's Code, CodeNumber and
                                // Msg, with that item as WorkDateInfo. Then come the PC mode name
                                // and color, then the user state name, color and work date.
                                EventBus.Publish(AppEvent.UserInfoSuccess, Tuple.Create(new ResultCodeResponse
                                {
                                    Code = rlt.Code,
                                    CodeNumber = rlt.CodeNumber,
                                    Msg = rlt.Msg,
                                    WorkDateInfo = wk
                                }, Context));
                                // Mode and State may be null, in which case their name and color
                                // fields go out as null inside the tuples.
                                EventBus.Publish(AppEvent.UpdatePcState, Tuple.Create(wk.PcId, wk?.Mode?.Name, wk?.Mode?.Color));
                                EventBus.Publish(AppEvent.UpdateUserState, Tuple.Create(wk.PcId, wk?.State?.Name, wk?.State?.Color, wk?.WorkDate));
                            }
                        }
                        break;
                    default:

                        // As in SearchTalkInfo, codes for which HandleErrorCode returns true raise
                        // no UserInfoFailed event.
                        if (HandleErrorCode(rlt.CodeNumber))
                            break;

                        if (StringHelper.IsNullOrEmpty(rlt.Msg))
                            EventBus.Publish(AppEvent.UserInfoFailed, Tuple.Create("获取用户信息失败!", "未知错误!", Context));
                        else
                            EventBus.Publish(AppEvent.UserInfoFailed, Tuple.Create("获取用户信息失败!", rlt.Msg, Context));
                        break;
                }
            }

        }
        catch (WebException wex)
        {
            if (!string.IsNullOrEmpty(wex.Message) && wex.Message.IndexOf(BaseString.为此认证密钥失败Code表示服务器上会话超时) >= 0)
            {
                Logger.Debug(BaseString.执行自动退出对话框);
                BroadcastLogout();
                return;
            }

            // Other web errors are only logged here, while the general catch below also publishes
            // UserInfoFailed.
            Logger.Debug(wex.Message + Environment.NewLine + wex.StackTrace);
        }
        catch (Exception ex)
        {
            Logger.Debug(ex.Message + Environment.NewLine + ex.StackTrace);
            EventBus.Publish(AppEvent.UserInfoFailed, Tuple.Create("获取用户信息失败!", "未知错误!", Context));
        }
        finally
        {
            Logger.Debug("指定获取用户信息..." + "END");
        }
    }

    /// <summary>
    /// 获取用户标偲列表
    /// </summary>
    /// <returns></returns>
    public static async void GetUserTagInfo(String Token, Object Context)
    {
        // The request carries no parameters; the token header alone selects whose tag list comes
        // back.
        if (StringHelper.IsNullOrEmpty(Token) || Context == null) return;

        Logger.Debug(BaseString.获取用户标偲列表);
        try
        {
            using (ApiClient client = new ApiClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                client.Headers.Add(Consts.Auth, Token);
                client.Headers[HttpRequestHeader.UserAgent] = "wxditalk-client " + AppContext.GetInstance().Version + "(" + AppContext.GetInstance().GetLoginUser()?.PcId + ")";

                string result = await client.DownloadStringTaskAsync(Cfg.olGetAllUserTagApi).ConfigureAwait(true);

                if (StringHelper.IsNullOrEmpty(result))
                {
                    // Every failure path in this method publishes UserTagFailed with a null
                    // payload, whatever Msg holds, so subscribers get no message text.
                    EventBus.Publish(AppEvent.UserTagFailed, null);
                    return;
                }

                Logger.Debug("用户标签列表: " + result);
                ApiResponse response = JsonConvert.DeserializeObject<ApiResponse>(result);

                // HandleErrorCode is not consulted here, so every non-2000 code is treated as a
                // plain failure.
                switch (response.CodeNumber)
                {
                    case 2000:
                        // The success payload is response.Data as deserialized, not paired with
                        // Context.
                        EventBus.Publish(AppEvent.UserTagSuccess, response?.Data);
                        break;
                    default:
                        if (StringHelper.IsNullOrEmpty(response.Msg))
                            EventBus.Publish(AppEvent.UserTagFailed, null);
                        else
                            EventBus.Publish(AppEvent.UserTagFailed, null);
                        break;
                }
            }
        }
        catch (WebException wex)
        {
            // A session timeout leads to BroadcastLogout and a return without the UserTagFailed
            // event that other web errors produce.
            if (!string.IsNullOrEmpty(wex.Message) && wex.Message.IndexOf(BaseString.为此认证密钥失败Code表示服务器上会话超时) >= 0)
            {
                Logger.Debug(BaseString.执行自动退出对话框);
                BroadcastLogout();
                return;
            }

            EventBus.Publish(AppEvent.UserTagFailed, null);
            Logger.Debug(wex.Message + Environment.NewLine + wex.StackTrace);
        }
        catch (Exception ex)
        {
            // Parse errors and any other exceptions also publish UserTagFailed, so subscribers
            // hear about every failure except a session timeout.
            EventBus.Publish(AppEvent.UserTagFailed, null);
            Logger.Debug(ex.Message + Environment.NewLine + ex.StackTrace);
        }
        finally
        {
            Logger.Debug(BaseString.获取用户标偲列表 + "END");
        }
    }
}
