using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using App.Chat;
using Newtonsoft.Json;

public static partial class RemoteRequests
{
    /// <summary>Result code of a session token that has expired.</summary>
    public const int TokenExpiredCode = 4001;
    /// <summary>Result code of a session token replaced by a sign-in elsewhere.</summary>
    public const int SignedInElsewhereCode = 4002;
    /// <summary>Result code of a request the server forbids to this user.</summary>
    public const int ForbiddenCode = 4003;

    /// <summary>
    /// What every request does when the server refuses the token: the user is signed out here and
    /// the screens are told with LogoutSuccess.
    /// </summary>
    public static void BroadcastLogout()
    {
        Logout2(AppContext.GetInstance().GetSessionToken(), AppContext.GetInstance());
    }

    /// <summary>
    /// Takes the non-2000 result codes that belong to the session handling: raises the matching
    /// event and returns true, so the request raises no failure of its own. Other codes return
    /// false.
    /// </summary>
    public static bool HandleErrorCode(int code)
    {
        switch (code)
        {
            case TokenExpiredCode:
                EventBus.Publish(AppEvent.TokenFailed, code);
                return true;
            case SignedInElsewhereCode:
                EventBus.Publish(AppEvent.DuplicateTokens, code);
                return true;
            case ForbiddenCode:
                EventBus.Publish(AppEvent.ServerError403, code);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Loads one chat room and raises UpdateChatroom with the room and the refresh flag.
    /// </summary>
    public static async Task FetchChatroom(string Token, string RoomId, object Owner, bool ShowLoading, bool Refresh)
    {
        if (StringHelper.IsNullOrEmpty(Token) || StringHelper.IsNullOrEmpty(RoomId) || Owner == null)
            return;
        Logger.Debug("FetchChatroomRequest");
        if (ShowLoading)
            EventBus.Publish(AppEvent.OpenLoadding, Owner);
        try
        {
            using (var client = new ApiClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = StringTable.Get(-239679633);
                client.Headers.Add(StringTable.Get(-239679628), Token);
                client.Headers[HttpRequestHeader.UserAgent] = StringTable.Get(-239679674) + AppContext.GetInstance().Version + StringTable.Get(-239679663) + AppContext.GetInstance().GetLoginUser()?.PcId + StringTable.Get(-239679704);
                var s = await client.DownloadStringTaskAsync("/chat_room/" + HttpUtility.UrlEncode(RoomId));
                if (StringHelper.IsNullOrEmpty(s))
                    return;
                Logger.Debug("FetchChatroomRequest" + s);
                var r = JsonConvert.DeserializeObject<ChatroomDataResponse>(s);
                if (r.Code == 2000)
                    EventBus.Publish(AppEvent.UpdateChatroom, Tuple.Create(r.Data, Refresh));
                else
                    HandleErrorCode(r.Code);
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
            if (ShowLoading)
                EventBus.Publish(AppEvent.CloseLoadding, Owner);
        }
    }
}
