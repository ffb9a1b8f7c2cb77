using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using App.Chat;

/// <summary>
/// The app-wide session: the signed-in user, the session token and what the sign-in loaded.
/// It lives in the global namespace, since a class in App.Chat would clash with System.AppContext.
/// </summary>
public sealed class AppContext
{
    private static readonly AppContext instance = new AppContext();

    private readonly SecureString securePassword = new SecureString();
    private readonly List<ChatRoomData> chatRooms = new List<ChatRoomData>();
    private readonly List<string> headFiles = new List<string>();
    private readonly Dictionary<string, Tuple<string, bool>> remoteRequests = new Dictionary<string, Tuple<string, bool>>();
    private readonly List<EmoticonGroup> emoticonPolicies = new List<EmoticonGroup>();
    private readonly List<string> emoticonFiles = new List<string>();
    private RequestInfo requestInfo;
    private UserInfo loginUser;
    private List<StateInfo> userStateOptions;
    private string talkState;

    public static AppContext GetInstance()
    {
        return instance;
    }

    public string Version { get; } = typeof(AppContext).Assembly.GetName().Version.ToString();

    public string UserId { get; set; }

    public void SetSession(string token, string userId)
    {
        requestInfo = new RequestInfo { Token = token, Id = userId };
    }

    public string GetSessionToken()
    {
        return requestInfo?.Token;
    }

    public RequestInfo GetRequestInfo()
    {
        return requestInfo;
    }

    public SecureString GetSecurePassword()
    {
        return securePassword;
    }

    public UserInfo GetLoginUser()
    {
        return loginUser;
    }

    /// <summary>Drops the local session: token, user, password and what the sign-in loaded.</summary>
    public void Logout()
    {
        requestInfo = null;
        loginUser = null;
        UserId = string.Empty;
        securePassword.Clear();
        chatRooms.Clear();
        userStateOptions = null;
        talkState = null;
    }

    /// <summary>The chat room list loaded at sign-in.</summary>
    public List<ChatRoomData> GetChatRooms()
    {
        return chatRooms;
    }

    public void SetChatRooms(List<ChatRoomData> rooms)
    {
        chatRooms.Clear();
        if (rooms != null)
            chatRooms.AddRange(rooms);
    }

    public void SetLoginUser(UserInfo user)
    {
        loginUser = user;
    }

    public void SetUserStateOptions(List<StateInfo> options)
    {
        userStateOptions = options;
    }

    public void SetTalkState(string state)
    {
        talkState = state;
    }

    /// <summary>The user state options loaded at sign-in.</summary>
    public List<StateInfo> GetUserStateOptions()
    {
        return userStateOptions;
    }

    /// <summary>Names of the head images already saved in this session.</summary>
    public List<string> GetHeadFiles()
    {
        return headFiles;
    }

    /// <summary>Remote requests by key: the server's answer and whether it was handled.</summary>
    public Dictionary<string, Tuple<string, bool>> GetRemoteRequests()
    {
        return remoteRequests;
    }

    public List<EmoticonGroup> GetEmoticonPolicies()
    {
        return emoticonPolicies;
    }

    public List<string> GetEmoticonFiles()
    {
        return emoticonFiles;
    }

    /// <summary>The signed-in user's own folder under the local application data.</summary>
    public string GetUserSaveRoot()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChatClient", UserId ?? string.Empty);
        Directory.CreateDirectory(root);
        return root;
    }

    /// <summary>The folder of the downloaded head images.</summary>
    public string GetHeadFolder()
    {
        return Directory.CreateDirectory(Path.Combine(GetUserSaveRoot(), "head")).FullName;
    }

    public string GetProfileImageFolder()
    {
        return Directory.CreateDirectory(Path.Combine(GetUserSaveRoot(), "profile")).FullName;
    }
}
