/*
 * Sends authenticated HTTP requests to a remote API and reports the results through EventBus,
 * AnalyticsTracker and AppContext instead of return values. Every method follows the same pattern.
 * It checks its arguments, builds a disposable ApiClient with UTF-8 encoding, a shared content
 * type, the caller's token header and a user agent, then sends the request and inspects the reply.
 * A WebException whose message carries the shared marker triggers BroadcastLogout, and any other
 * exception is only logged. ProbeChatroom writes the chat room list into the AppContext singleton,
 * and the other methods only read the version and login user from it.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using App.Chat;
using Newtonsoft.Json;

public static partial class RemoteRequests
{
    /// <summary>
    /// Returns a Task so callers can await it. A loading indicator for loadingTarget is opened
    /// before the request and closed in finally, so after the guard every exit path, including
    /// exceptions and early returns, closes what was opened. isCancel chooses the payload key, and
    /// the RemoteCancel event is raised only when isCancel is false.
    /// </summary>
    public static async Task SendCancelRequest(string token, string content, object loadingTarget, bool isCancel)
    {
        // This guard returns before OpenLoadding is published, so an early exit never leaves an
        // unmatched CloseLoadding.
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(content) || loadingTarget == null)
        {
            return;
        }

        Logger.Debug(StringTable.Get(-239719129));
        EventBus.Publish(AppEvent.OpenLoadding, loadingTarget);

        try
        {
            using (var wc = new ApiClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = StringTable.Get(-239679633);
                wc.Headers.Add(StringTable.Get(-239679628), token);
                // If no user is logged in, the ?. operator yields null, and string concatenation
                // treats that as empty. The header is still set, just without the PcId part.
                wc.Headers[HttpRequestHeader.UserAgent] = StringTable.Get(-239679674) + AppContext.GetInstance().Version + StringTable.Get(-239679663) + AppContext.GetInstance().GetLoginUser()?.PcId + StringTable.Get(-239679704);

                // The body is a single key/value pair: one of two fixed keys, chosen by isCancel,
                // mapped to content.
                var body = JsonConvert.SerializeObject(new KeyValuePayload<string, string>(isCancel ? StringTable.Get(-239688715) : StringTable.Get(-239688746), content));
                // ConfigureAwait(true) resumes on the captured context, so the events published
                // after this await run on the caller's context.
                var res = await wc.UploadStringTaskAsync(StringTable.Get(-239719118), StringTable.Get(-239718892), body).ConfigureAwait(true);
                // RemoteCancel is raised once the upload returns, before the reply is checked. It
                // fires even when the response is empty, but not when the upload throws.
                if (!isCancel)
                {
                    EventBus.Publish(AppEvent.RemoteCancel, content);
                }

                // Returning here still runs finally, so the loading indicator closes.
                if (string.IsNullOrEmpty(res))
                {
                    return;
                }

                Logger.Debug(StringTable.Get(-239719182) + res);
            }
        }
        catch (WebException ex)
        {
            // A WebException whose message contains this marker is handed to BroadcastLogout and not logged as
            // an error; every request in this class treats that marker the same way.
            if (!string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf(StringTable.Get(-239679940)) >= 0)
            {
                Logger.Debug(StringTable.Get(-239679946));
                // The return inside catch still runs finally, so CloseLoadding is published on the
                // logout path too.
                BroadcastLogout();
                return;
            }

            Logger.Debug(ex.Message + StringTable.Get(-239687146) + ex.StackTrace);
        }
        catch (Exception ex)
        {
            Logger.Debug(ex.Message + StringTable.Get(-239687146) + ex.StackTrace);
        }
        finally
        {
            Logger.Debug(StringTable.Get(-239719202));
            EventBus.Publish(AppEvent.CloseLoadding, loadingTarget);
        }
    }

    /// <summary>
    /// Callers cannot await this async void method. Outcomes reach them only as TalkSuccess or
    /// TalkFailed notifications on AnalyticsTracker, keyed by talkId, and most failure paths send
    /// no notification when callback is null.
    /// </summary>
    public static async void PostTalkMessage(string token, string talkId, object listener, TalkRequest request, object callback)
    {
        if (StringHelper.IsNullOrEmpty(token) || StringHelper.IsNullOrEmpty(talkId) || listener == null)
        {
            return;
        }

        Logger.Debug(StringTable.Get(-239719750));

        try
        {
            using (var wc = new ApiClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = StringTable.Get(-239679633);
                wc.Headers.Add(StringTable.Get(-239679628), token);
                wc.Headers[HttpRequestHeader.UserAgent] = StringTable.Get(-239679674) + AppContext.GetInstance().Version + StringTable.Get(-239679663) + AppContext.GetInstance().GetLoginUser()?.PcId + StringTable.Get(-239679704);

                // The URL is built as a fixed prefix, then talkId, then a fixed suffix. The same
                // prefix is used by FetchTalkDetails.
                var res = await wc.UploadStringTaskAsync(StringTable.Get(-239681060) + talkId + StringTable.Get(-239719803), JsonConvert.SerializeObject(request)).ConfigureAwait(true);
                // An empty reply counts as a failure, but it is reported only when a callback
                // exists.
                if (StringHelper.IsNullOrEmpty(res))
                {
                    if (callback != null)
                    {
                        AnalyticsTracker.Track(NotificationKind.TalkFailed, Tuple.Create<string, object>(talkId, callback));
                    }
                    return;
                }

                Logger.Debug(StringTable.Get(-239680396) + res);
                TalkResponse model = JsonConvert.DeserializeObject<TalkResponse>(res);
                // Code 2000 is success here; the returned Id is copied onto the callback's Code
                // before TalkSuccess is raised, so listeners see the updated value.
                if (model != null && model.Code == 2000)
                {
                    if (model.Data?.Talk != null && callback != null)
                    {
                        (callback as PendingTalk).Code.Id = model.Data.Talk.Id;
                        AnalyticsTracker.Track(NotificationKind.TalkSuccess, Tuple.Create<string, object>(talkId, callback));
                    }
                    // A success whose body lacks Data.Talk, or that has no callback, returns
                    // silently with no notification.
                    return;
                }

                // Code 4305 raises an extra TalkFailed carrying the server's Msg, then falls
                // through to the callback notification below. For example, code 4305 with a
                // callback gives two TalkFailed events, any other non-2000 code with a callback
                // gives one, and without a callback only the 4305 case reports anything.
                if (model != null && model.Code == 4305)
                {
                    AnalyticsTracker.Track(NotificationKind.TalkFailed, Tuple.Create<string, string>(talkId, model.Msg));
                }

                if (callback != null)
                {
                    AnalyticsTracker.Track(NotificationKind.TalkFailed, Tuple.Create<string, object>(talkId, callback));
                }
            }
        }
        catch (WebException ex)
        {
            // On the logout marker, no TalkFailed is raised, unlike every other exception path in
            // this method.
            if (!string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf(StringTable.Get(-239679940)) >= 0)
            {
                Logger.Debug(StringTable.Get(-239679946));
                BroadcastLogout();
                return;
            }

            Logger.Debug(ex.Message + StringTable.Get(-239687146) + ex.StackTrace);
            if (callback != null)
            {
                AnalyticsTracker.Track(NotificationKind.TalkFailed, Tuple.Create<string, object>(talkId, callback));
            }
        }
        catch (Exception ex)
        {
            Logger.Debug(ex.Message + StringTable.Get(-239687146) + ex.StackTrace);
            if (callback != null)
            {
                AnalyticsTracker.Track(NotificationKind.TalkFailed, Tuple.Create<string, object>(talkId, callback));
            }
        }
        finally
        {
            Logger.Debug(StringTable.Get(-239719784));
        }
    }

    /// <summary>
    /// Posts a payload whose only set property is State. The reply is only logged, and no event is
    /// published on any path. listener is checked for null but not otherwise read.
    /// </summary>
    public static async Task SendStateUpdate(string token, string newState, object listener)
    {
        if (StringHelper.IsNullOrEmpty(token) || StringHelper.IsNullOrEmpty(newState) || listener == null)
        {
            return;
        }

        Logger.Debug(StringTable.Get(-239720553));

        try
        {
            using (var wc = new ApiClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = StringTable.Get(-239679633);
                wc.Headers.Add(StringTable.Get(-239679628), token);
                wc.Headers[HttpRequestHeader.UserAgent] = StringTable.Get(-239679674) + AppContext.GetInstance().Version + StringTable.Get(-239679663) + AppContext.GetInstance().GetLoginUser()?.PcId + StringTable.Get(-239679704);

                // Passes the same explicit method string as SendCancelRequest.
                var res = await wc.UploadStringTaskAsync(StringTable.Get(-239720606), StringTable.Get(-239718892), JsonConvert.SerializeObject(new UpdateTalkPayload() { State = newState })).ConfigureAwait(true);
                if (StringHelper.IsNullOrEmpty(res))
                {
                    return;
                }

                Logger.Debug(StringTable.Get(-239720665) + res);
            }
        }
        catch (WebException ex)
        {
            if (!string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf(StringTable.Get(-239679940)) >= 0)
            {
                Logger.Debug(StringTable.Get(-239679946));
                BroadcastLogout();
                return;
            }

            Logger.Debug(ex.Message + StringTable.Get(-239687146) + ex.StackTrace);
        }
        catch (Exception ex)
        {
            Logger.Debug(ex.Message + StringTable.Get(-239687146) + ex.StackTrace);
        }
        finally
        {
            Logger.Debug(StringTable.Get(-239720694));
        }
    }

    /// <summary>
    /// Fetches the talk with DownloadStringTaskAsync and, on code 2000, publishes UpdateTalk with
    /// the returned talk info paired with the requested talkId. Callers cannot await it.
    /// </summary>
    public static async void FetchTalkDetails(string token, string talkId, object listener)
    {
        if (StringHelper.IsNullOrEmpty(token) || StringHelper.IsNullOrEmpty(talkId) || listener == null)
        {
            return;
        }

        Logger.Debug(StringTable.Get(-239721143));

        try
        {
            using (var wc = new ApiClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = StringTable.Get(-239679633);
                wc.Headers.Add(StringTable.Get(-239679628), token);
                wc.Headers[HttpRequestHeader.UserAgent] = StringTable.Get(-239679674) + AppContext.GetInstance().Version + StringTable.Get(-239679663) + AppContext.GetInstance().GetLoginUser()?.PcId + StringTable.Get(-239679704);

                // Uses the same URL prefix as PostTalkMessage with a different suffix.
                var res = await wc.DownloadStringTaskAsync(StringTable.Get(-239681060) + talkId + StringTable.Get(-239721131)).ConfigureAwait(true);
                // The reply is logged before the emptiness check, so an empty or null reply is
                // logged as well.
                Logger.Debug(StringTable.Get(-239721028) + res);
                if (StringHelper.IsNullOrEmpty(res))
                {
                    return;
                }

                // If deserialization yields null, reading CodeNumber throws and the general catch below
                // logs it.
                EvalAutobotResponse model = JsonConvert.DeserializeObject<EvalAutobotResponse>(res);
                // This response type exposes CodeNumber rather than Code. Any value other than
                // 2000 ends the call with no event.
                if (model.CodeNumber == 2000)
                {
                    EventBus.Publish(AppEvent.UpdateTalk, Tuple.Create<TalkInfo, string>(model.NewTalkInfo, talkId));
                }
            }
        }
        catch (WebException ex)
        {
            if (!string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf(StringTable.Get(-239679940)) >= 0)
            {
                Logger.Debug(StringTable.Get(-239679946));
                BroadcastLogout();
                return;
            }

            Logger.Debug(ex.Message + StringTable.Get(-239687146) + ex.StackTrace);
        }
        catch (Exception ex)
        {
            Logger.Debug(ex.Message + StringTable.Get(-239687146) + ex.StackTrace);
        }
        finally
        {
            Logger.Debug(StringTable.Get(-239721183));
        }
    }

    /// <summary>
    /// Loads the chatroom list. Returns true on success, and also when the WebException marker is
    /// seen, so callers cannot tell those two cases apart.
    /// </summary>
    public static async Task<bool> ProbeChatroom(string token, object listener)
    {
        // Unlike the other methods there is no argument guard, so token and listener are used as
        // given.
        Logger.Debug(StringTable.Get(-239679973));

        try
        {
            using (var wc = new ApiClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = StringTable.Get(-239679633);
                wc.Headers.Add(StringTable.Get(-239679628), token);
                wc.Headers[HttpRequestHeader.UserAgent] = StringTable.Get(-239679674) + AppContext.GetInstance().Version + StringTable.Get(-239679663) + AppContext.GetInstance().GetLoginUser()?.PcId + StringTable.Get(-239679704);

                var res = await wc.DownloadStringTaskAsync(StringTable.Get(-239680030)).ConfigureAwait(true);
                // An empty reply returns false without publishing any message.
                if (StringHelper.IsNullOrEmpty(res))
                {
                    return false;
                }

                Logger.Debug(res);
                ChatroomListResponse model = JsonConvert.DeserializeObject<ChatroomListResponse>(res);
                if (model.Code == 2000)
                {
                    // The rooms are stored in AppContext before ChatroomList is published, so a
                    // handler that reads them back from AppContext sees the new list. If Data is
                    // null, both calls receive null.
                    AppContext.GetInstance().SetChatRooms(model.Data?.Rooms);
                    EventBus.Publish(AppEvent.ChatroomList, model.Data?.Rooms);
                    return true;
                }

                // Codes taken by HandleErrorCode end the call with false and no message event.
                if (HandleErrorCode(model.Code))
                {
                    return false;
                }

                // A failure code that HandleErrorCode does not take publishes a Message event with
                // a fixed title. The text is a fixed fallback when the server's Msg is empty and
                // the server's Msg otherwise, and listener is included so the receiver can route
                // it. Control then reaches the final return false.
                if (StringHelper.IsNullOrEmpty(model.Msg))
                {
                    EventBus.Publish(AppEvent.Message, Tuple.Create<string, string, object>(StringTable.Get(-239680045), StringTable.Get(-239679897), listener));
                }
                else
                {
                    EventBus.Publish(AppEvent.Message, Tuple.Create<string, string, object>(StringTable.Get(-239680045), model.Msg, listener));
                }
            }
        }
        catch (WebException ex)
        {
            if (!string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf(StringTable.Get(-239679940)) >= 0)
            {
                Logger.Debug(StringTable.Get(-239679946));
                BroadcastLogout();
                return true;
            }

            Logger.Debug(ex.Message + StringTable.Get(-239687146) + ex.StackTrace);
        }
        catch (Exception e)
        {
            Logger.Debug(e.Message + StringTable.Get(-239687146) + e.StackTrace);
        }
        finally
        {
            Logger.Debug(StringTable.Get(-239680068));
        }
        // Reached after the Message path and after any exception without the logout marker.
        return false;
    }

    /// <summary>
    /// Callers cannot await this async void method. Its guard checks status rather than listener,
    /// so listener may be null. After the guard, finally publishes CallPhoneFinished with listener
    /// on every path, including the logout path.
    /// </summary>
    public static async void CallPhoneRequest(string token, string number, string status, object listener)
    {
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(number) || string.IsNullOrEmpty(status))
        {
            return;
        }

        Logger.Debug(StringTable.Get(-239680948));

        try
        {
            using (var wc = new ApiClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = StringTable.Get(-239679633);
                wc.Headers.Add(StringTable.Get(-239679628), token);
                wc.Headers[HttpRequestHeader.UserAgent] = StringTable.Get(-239679674) + AppContext.GetInstance().Version + StringTable.Get(-239679663) + AppContext.GetInstance().GetLoginUser()?.PcId + StringTable.Get(-239679704);

                // Uses a different explicit method string from SendCancelRequest and
                // SendStateUpdate; it matches EvalAutobotRequest. The payload pairs number with
                // status.
                var res = await wc.UploadStringTaskAsync(StringTable.Get(-239680930), StringTable.Get(-239680719), JsonConvert.SerializeObject(new CallPhonePayload<string, string>(number, status))).ConfigureAwait(true);
                // Only null stops here. An empty string goes on to deserialization, unlike the
                // IsNullOrEmpty checks in most other methods.
                if (res == null)
                {
                    return;
                }

                CallPhoneResponse model = JsonConvert.DeserializeObject<CallPhoneResponse>(res);
                // With code 2000, CallPhoneFailed is raised only when Data.Success is false and
                // Data.Message is non-empty. A success, or a failure without a message, raises
                // nothing beyond CallPhoneFinished.
                if (model.Code == 2000)
                {
                    if (!model.Data.Success && !string.IsNullOrEmpty(model.Data.Message))
                    {
                        EventBus.Publish(AppEvent.CallPhoneFailed, Tuple.Create<string, object>(model.Data.Message, listener));
                    }
                }
                else if (HandleErrorCode(model.Code))
                {
                    return;
                }

                Logger.Debug(StringTable.Get(-239680993) + res);
            }
        }
        catch (WebException ex)
        {
            if (!string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf(StringTable.Get(-239679940)) >= 0)
            {
                Logger.Debug(StringTable.Get(-239679946));
                BroadcastLogout();
                return;
            }

            Logger.Debug(ex.Message + StringTable.Get(-239687146) + ex.StackTrace);
        }
        catch (Exception ex)
        {
            Logger.Debug(ex.Message + StringTable.Get(-239687146) + ex.StackTrace);
        }
        finally
        {
            EventBus.Publish(AppEvent.CallPhoneFinished, listener);
            Logger.Debug(StringTable.Get(-239681042));
        }
    }

    /// <summary>
    /// Callers cannot await this async void method. Any non-null reply, whatever its content,
    /// publishes EvalAutobotSuccess with the caller-supplied result string. finally publishes
    /// CloseLoadding for listener, although this method never publishes OpenLoadding itself.
    /// </summary>
    public static async void EvalAutobotRequest(string token, string talkId, object listener, EvalAutobotPayload payload, string result)
    {
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(talkId) || listener == null)
        {
            return;
        }

        Logger.Debug(StringTable.Get(-239673363));

        try
        {
            using (var wc = new ApiClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = StringTable.Get(-239679633);
                wc.Headers.Add(StringTable.Get(-239679628), token);
                wc.Headers[HttpRequestHeader.UserAgent] = StringTable.Get(-239679674) + AppContext.GetInstance().Version + StringTable.Get(-239679663) + AppContext.GetInstance().GetLoginUser()?.PcId + StringTable.Get(-239679704);

                // The URL wraps talkId between a fixed prefix and suffix, and the serialized
                // payload is sent as is.
                var res = await wc.UploadStringTaskAsync(StringTable.Get(-239673351) + talkId + StringTable.Get(-239673437), StringTable.Get(-239680719), JsonConvert.SerializeObject(payload)).ConfigureAwait(true);
                // As in CallPhoneRequest, only a null reply returns early. An empty string still
                // counts as success here.
                if (res == null)
                {
                    return;
                }

                Logger.Debug(StringTable.Get(-239673457) + res);
                EventBus.Publish(AppEvent.EvalAutobotSuccess, result);
            }
        }
        catch (WebException ex)
        {
            if (!string.IsNullOrEmpty(ex.Message) && ex.Message.IndexOf(StringTable.Get(-239679940)) >= 0)
            {
                Logger.Debug(StringTable.Get(-239679946));
                BroadcastLogout();
                return;
            }

            Logger.Debug(ex.Message + StringTable.Get(-239687146) + ex.StackTrace);
        }
        catch (Exception ex)
        {
            Logger.Debug(ex.Message + StringTable.Get(-239687146) + ex.StackTrace);
        }
        finally
        {
            Logger.Debug(StringTable.Get(-239673448));
            // Runs on every path after the guard, including the logout return, so the indicator
            // tied to listener is closed however the request ends.
            EventBus.Publish(AppEvent.CloseLoadding, listener);
        }
    }
}
