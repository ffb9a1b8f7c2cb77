/*
 * Collects the string constants the client shares: relative server paths split across UrlConst and
 * Cfg, the header name for the session token, user-facing error texts and the BaseString keys.
 * Because they are const, their values are copied into calling assemblies at compile time, so
 * changing one means rebuilding the callers in those assemblies.
 */
namespace App.Chat
{
    /// <summary>Server paths, relative to the ServerAddress setting.</summary>
    public static class UrlConst
    {
        public const string QUERY_USER_LIST = "/user/list";
        public const string QUERY_USER_INFO = "/user/info";
        public const string MODIFY_GROUP = "/group/modify";
        /// <summary>
        /// Ends at the query value, so the message text is appended directly after it.
        /// </summary>
        public const string GET_AUTO_RESPONSE = "/autobot/response?msg=";
        public const string UP_KLOG_ID = "/autobot/klog";
        public const string FETCH_LAST_READ_TALK = "/talk/last_read";
        /// <summary>
        /// Starts with &amp;, so it is appended to a path that already carries a query string.
        /// </summary>
        public const string FETCH_LAST_READ_TALK_SUFFIX = "&scope=chatroom";
        /// <summary>The text of a WebException for a refused token.</summary>
        public const string USER_TOKEN_EXPIRE = "(401)";
    }

    public static class Cfg
    {
        public const string olLogOutWorkerInfoApi = "/worker/logout";
        public const string olReportWorkerInfoApi = "/worker/report";
        public const string olSearchTalkWorkerInfoApi = "/talk/search";
        public const string olRemoveTalkWorkerInfoApi = "/talk/remove";
        public const string olReportTalkInfoApi = "/talk/report";
        public const string olGetAllUserInfoApi = "/worker/info";
        public const string olGetAllUserTagApi = "/user/tags";
    }

    public static class Consts
    {
        /// <summary>The header that carries the session token.</summary>
        public const string Auth = "Authorization";
    }

    public static class Constant
    {
        public const string ERROR_NET_FAILED = "Network request failed";
        public const string ERROR_GET_USER_LIST_FAILED = "Unknown error";
        public const string SEARCH_AUTO_BOT_ERROR_RESULT_NULL = "Auto response: no reply";
        public const string SEARCH_AUTO_BOT_ERROR_INFO_FAILED = "Auto response failed";
    }

    /// <summary>
    /// Each name equals its own value, so either can be used where the text is needed; edits must
    /// change both together.
    /// </summary>
    public static class BaseString
    {
        public const string 服务器返回结果 = "服务器返回结果";
        public const string 为此认证密钥失败Code表示服务器上会话超时 = "为此认证密钥失败Code表示服务器上会话超时";
        public const string 执行自动退出对话框 = "执行自动退出对话框";
        public const string 本地系统错误 = "本地系统错误";
        public const string 获取用户标偲列表 = "获取用户标偲列表";
    }
}
