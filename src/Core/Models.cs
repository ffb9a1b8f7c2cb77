/*
 * Declares the shapes sent to the server, read from its replies and carried through the event bus,
 * using Newtonsoft.Json. Response classes map the envelope's code and data onto their own
 * properties with JsonProperty. Properties without an attribute still bind, because Json.NET
 * matches member names case-insensitively when reading. Request bodies and the small generic
 * holders near the middle carry arguments into requests; each serializes under its property names.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace App.Chat
{
    // Requests and responses. Every response shares one envelope on the wire: the numeric result
    // code under "code", the text under "msg" and the payload under "data".

    public class RequestInfo
    {
        public string Token { get; set; }
        public string Id { get; set; }
    }

    /// <summary>A user's record; the signed-in user's is kept by AppContext.</summary>
    public class UserInfo
    {
        /// <summary>The PC/device id sent in every user agent.</summary>
        public string PcId { get; set; }
        public UserProfile Profile { get; set; }
        /// <summary>
        /// Nullable, so a missing member is read as null rather than 0.
        /// </summary>
        public int? jjq { get; set; }
    }

    public class UserProfile
    {
        public string Code { get; set; }
        public string Color { get; set; }
        public string Name { get; set; }
        public string jff { get; set; }
    }

    /// <summary>
    /// Adds no members, so it serializes exactly like UserProfile and only gives the update a type
    /// of its own.
    /// </summary>
    public class ProfileUpdate : UserProfile
    {
    }

    public class StateInfo
    {
        public string Name { get; set; }
        public string Color { get; set; }
    }

    public class UserState
    {
        public string UserName { get; set; }
        public StateInfo State { get; set; }
        public string WorkDate { get; set; }
    }

    /// <summary>
    /// Mode and State reuse StateInfo, so each carries a name and a colour, like UserState.State.
    /// </summary>
    public class UserInfoItem
    {
        public string PcId { get; set; }
        public StateInfo Mode { get; set; }
        public StateInfo State { get; set; }
        public string WorkDate { get; set; }
    }

    public class Employee
    {
        public string Id { get; set; }
        /// <summary>
        /// The lower-case name still binds from a Statuses member, because matching ignores case.
        /// </summary>
        public StateInfo statuses { get; set; }
    }

    /// <summary>A talk, or a file in a cloud folder.</summary>
    public class FileEntry
    {
        public string Id { get; set; }
        public string TiUuid { get; set; }
        public string Name { get; set; }
        public string Message { get; set; }
    }

    /// <summary>A talk waiting for the server's id.</summary>
    public class PendingTalk
    {
        public FileEntry Code { get; set; }
    }

    public class TalkInfo
    {
        public List<FileEntry> Talks { get; set; }
        public string Mode { get; set; }
    }

    /// <summary>
    /// Talks is null when the payload omits it; ProcSearchTalkSuccess uses an empty list in that
    /// case.
    /// </summary>
    public class SearchTalkInfo
    {
        public List<FileEntry> Talks { get; set; }
    }

    public class ChatMember
    {
        public string UserId { get; set; }
        public string Name { get; set; }
        public string Rank { get; set; }
    }

    /// <summary>
    /// The flags are nullable, so an absent value stays distinct from false.
    /// ProcTryAddDelChatroomName writes IsFavorite back after sending the preference.
    /// </summary>
    public class ChatRoomData
    {
        public string Tid { get; set; }
        public string Name { get; set; }
        public List<ChatMember> MemList { get; set; }
        public bool? IsBot { get; set; }
        public bool? IsAloneChat { get; set; }
        public bool? IsUninvited { get; set; }
        public bool? IsFavorite { get; set; }
        public bool? IsNotify { get; set; }
    }

    /// <summary>
    /// ProcUpdateChatroomMore builds both the member items and the member count from MemList.
    /// </summary>
    public class ChatroomMoreInfo
    {
        public string Tid { get; set; }
        public List<ChatMember> MemList { get; set; }
    }

    public class InviteResultInfo
    {
        public string Tid { get; set; }
    }

    public class LastReadTalkInfo
    {
        public string TalkId { get; set; }
    }

    /// <summary>
    /// The snake_case names match the server's member names directly, so no attributes are needed.
    /// </summary>
    public class LastReadTalkStatus
    {
        public string last_talk_id_in_chatroom { get; set; }
        public int unread_message_count { get; set; }
    }

    public class EmoticonGroup
    {
        public string Name { get; set; }
        public int Version { get; set; }
        public string ImagePath { get; set; }
    }

    public class ExifInfo
    {
        public int? Orientation { get; set; }
    }

    /// <summary>
    /// ROBOT is a const, so it belongs to the type and is not serialized with each group.
    /// </summary>
    public class Group
    {
        public const int ROBOT = 2;

        public string Id { get; set; }
        public string Name { get; set; }
        public string AName { get; set; }
        public int Type { get; set; }
        public string Cmd { get; set; }
        public string ExtentionCmd { get; set; }
    }

    // Request bodies.

    public class TalkRequest
    {
        public string Message { get; set; }
    }

    public class UpdateTalkPayload
    {
        public string State { get; set; }
    }

    /// <summary>
    /// Has no members, so it serializes as an empty object; the same holds for PostPayload.
    /// </summary>
    public class EvalAutobotPayload
    {
    }

    public class PostPayload
    {
    }

    public class NamedRequest
    {
        public string Name { get; set; }
    }

    public class MemberListResponse
    {
        public List<string> Members { get; set; }
    }

    public class BatchRequest
    {
        public List<UserInfoItem> Items { get; set; }
    }

    public class TalkIdRequest
    {
        public string UserId { get; set; }
    }

    public class FetchDetailRequest
    {
        public long KlogId { get; set; }
    }

    public class PreferenceRequest
    {
        public bool Enabled { get; set; }
    }

    public class GroupRequest
    {
        public string Name { get; set; }
        public List<string> Members { get; set; }
    }

    /// <summary>
    /// The credentials can't change once the request is built. Json.NET still writes get-only
    /// properties, so both appear in the body.
    /// </summary>
    public class LoginRequest
    {
        public LoginRequest(string userId, string password)
        {
            UserId = userId;
            Password = password;
        }

        public string UserId { get; }
        public string Password { get; }
    }

    /// <summary>A body of one member whose name is the key.</summary>
    public class KeyValuePayload<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public KeyValuePayload(TKey key, TValue value)
        {
            // The body is a JSON object with one member, and a null reference key makes Add throw.
            // Example: KeyValuePayload<string, int>("count", 3) serializes as {"count":3}.
            Add(key, value);
        }
    }

    /// <summary>
    /// Member names come from the property names, so the body always has Number and Status whatever
    /// TNumber and TStatus are.
    /// </summary>
    public class CallPhonePayload<TNumber, TStatus>
    {
        public CallPhonePayload(TNumber number, TStatus status)
        {
            Number = number;
            Status = status;
        }

        public TNumber Number { get; }
        public TStatus Status { get; }
    }

    /// <summary>
    /// First and Second are generic, so they hold any types, and both are fixed once constructed.
    /// </summary>
    public class StringPair<TFirst, TSecond>
    {
        public StringPair(TFirst first, TSecond second)
        {
            First = first;
            Second = second;
        }

        public TFirst First { get; }
        public TSecond Second { get; }
    }

    /// <summary>
    /// Payload, JsonPayload and Envelope each wrap one value under a fixed member name: Key, Name
    /// and Id.
    /// </summary>
    public class Payload<T>
    {
        public Payload(T key)
        {
            Key = key;
        }

        public T Key { get; }
    }

    public class JsonPayload<T>
    {
        public JsonPayload(T name)
        {
            Name = name;
        }

        public T Name { get; }
    }

    public class Envelope<T>
    {
        public Envelope(T id)
        {
            Id = id;
        }

        public T Id { get; }
    }

    // Responses.

    public class ResultCodeResponse
    {
        public string Code { get; set; }
        [JsonProperty("code")]
        public int CodeNumber { get; set; }
        public string Msg { get; set; }
        [JsonProperty("data")]
        public UserInfo User { get; set; }
        public UserInfoItem WorkDateInfo { get; set; }
    }

    public class TalkResponse
    {
        [JsonProperty("code")]
        public int Code { get; set; }
        public string Msg { get; set; }
        [JsonProperty("data")]
        public PostedTalk Data { get; set; }
    }

    /// <summary>
    /// Nests the posted talk one level below data, so readers go through Data.Talk.
    /// </summary>
    public class PostedTalk
    {
        public FileEntry Talk { get; set; }
    }

    /// <summary>
    /// data is read as a TalkInfo, which holds a talk list and a mode, the same two values
    /// GetTalks(list, mode) takes.
    /// </summary>
    public class EvalAutobotResponse
    {
        [JsonProperty("code")]
        public int CodeNumber { get; set; }
        public string Msg { get; set; }
        [JsonProperty("data")]
        public TalkInfo NewTalkInfo { get; set; }
    }

    public class ChatroomListResponse
    {
        [JsonProperty("code")]
        public int Code { get; set; }
        public string Msg { get; set; }
        [JsonProperty("data")]
        public ChatroomList Data { get; set; }
    }

    public class ChatroomList
    {
        public List<ChatRoomData> Rooms { get; set; }
    }

    public class ChatroomResponse
    {
        [JsonProperty("code")]
        public int Code { get; set; }
        public string Msg { get; set; }
        [JsonProperty("data")]
        public ChatroomMoreInfo Data { get; set; }
    }

    public class CallPhoneResponse
    {
        [JsonProperty("code")]
        public int Code { get; set; }
        public string Msg { get; set; }
        [JsonProperty("data")]
        public CallPhoneResult Data { get; set; }
    }

    public class CallPhoneResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    public class ProfileResponse
    {
        [JsonProperty("code")]
        public int Code { get; set; }
        public string Msg { get; set; }
        [JsonProperty("data")]
        public TalkStateInfo Data { get; set; }
    }

    public class TalkStateInfo
    {
        public string State { get; set; }
    }

    public class UserStateResponse
    {
        [JsonProperty("code")]
        public int Code { get; set; }
        public string Msg { get; set; }
        [JsonProperty("data")]
        public UserStateOptions Data { get; set; }
    }

    public class UserStateOptions
    {
        public List<StateInfo> Options { get; set; }
    }

    public class InviteResponse
    {
        [JsonProperty("code")]
        public int Code { get; set; }
        public string Msg { get; set; }
        [JsonProperty("data")]
        public InviteResultInfo Data { get; set; }
    }

    public class RemoteResponse
    {
        [JsonProperty("code")]
        public int Code { get; set; }
        public string Msg { get; set; }
        [JsonProperty("data")]
        public RemoteResult Data { get; set; }
    }

    public class RemoteResult
    {
        public string Answer { get; set; }
    }

    /// <summary>
    /// data here is a bare list of UserState, while UserStateListResponse nests the list inside an
    /// object under UserStates.
    /// </summary>
    public class GetUserListBulkResponse
    {
        public int Code { get; set; }
        public string Msg { get; set; }
        [JsonProperty("data")]
        public List<UserState> Result { get; set; }
    }

    public class UserStateListResponse
    {
        public int Code { get; set; }
        public string Msg { get; set; }
        [JsonProperty("data")]
        public UserStateList Result { get; set; }
    }

    public class UserStateList
    {
        public List<UserState> UserStates { get; set; }
    }

    /// <summary>
    /// Success is reported inside data as IsSuccess, separately from Code.
    /// </summary>
    public class ModifyGroupResponse
    {
        public int Code { get; set; }
        public string Msg { get; set; }
        [JsonProperty("data")]
        public SuccessResult Result { get; set; }
    }

    public class SuccessResult
    {
        public bool IsSuccess { get; set; }
    }

    /// <summary>
    /// data is read as a plain string; a JSON object or array in its place makes deserialization
    /// throw.
    /// </summary>
    public class SearchAutoBotResponse
    {
        public int Code { get; set; }
        public string Msg { get; set; }
        [JsonProperty("data")]
        public string Result { get; set; }
    }

    /// <summary>
    /// Only the code and message are read; a data member is ignored because no property matches it.
    /// </summary>
    public class FetchDetailResponse
    {
        public int Code { get; set; }
        public string Msg { get; set; }
    }

    public class UpdateLastReadResponse
    {
        public int Code { get; set; }
        public string Msg { get; set; }
        [JsonProperty("data")]
        public LastReadTalkInfo Result { get; set; }
    }

    public class ProfileBackgroundResponse
    {
        [JsonProperty("code")]
        public int Code { get; set; }
        public string Msg { get; set; }
        [JsonProperty("data")]
        public ProfileBackground Data { get; set; }
    }

    public class ProfileBackground
    {
        public string Background { get; set; }
    }

    public class LogoutResponse
    {
        [JsonProperty("code")]
        public int Code { get; set; }
        public string Msg { get; set; }
    }

    public class TalkSearchResponse
    {
        [JsonProperty("code")]
        public int CodeNumber { get; set; }
        public string Msg { get; set; }
        [JsonProperty("data")]
        public SearchTalkInfo FindTalkInfo { get; set; }
    }

    public class WorkInfoListResponse
    {
        public string Code { get; set; }
        [JsonProperty("code")]
        public int CodeNumber { get; set; }
        public string Msg { get; set; }
        public WorkInfoList Data { get; set; }
    }

    public class WorkInfoList
    {
        public List<UserInfoItem> WorkInfos { get; set; }
    }

    public class ApiResponse
    {
        [JsonProperty("code")]
        public int CodeNumber { get; set; }
        public string Msg { get; set; }
        public List<string> Data { get; set; }
    }

    /// <summary>
    /// ret takes the envelope's code. The byte[] entries in Data are read from base64 strings, the
    /// form Json.NET uses for byte arrays, and Version entries may be null.
    /// </summary>
    public class EmoticonPolicyResponse
    {
        [JsonProperty("code")]
        public int ret { get; set; }
        public string Msg { get; set; }
        public EmoticonPolicies data { get; set; }
    }

    public class EmoticonPolicies
    {
        public List<string> FullName { get; set; }
        public List<byte[]> Data { get; set; }
        public List<int?> Version { get; set; }
    }

    public class FileListResponse
    {
        [JsonProperty("code")]
        public int ret { get; set; }
        public string Msg { get; set; }
        public FileList data { get; set; }
    }

    /// <summary>
    /// Reuses FileEntry, the same type that models talks.
    /// </summary>
    public class FileList
    {
        public List<FileEntry> fxSaveCloudFolder { get; set; }
    }

    public class MsgAuthTokenResponse
    {
        [JsonProperty("code")]
        public int ret { get; set; }
        public string Msg { get; set; }
        public MsgAuthToken data { get; set; }
    }

    public class MsgAuthToken
    {
        public string tokenId { get; set; }
        public string token { get; set; }
    }

    public class EmployeeListResponse
    {
        [JsonProperty("code")]
        public int ret { get; set; }
        public string Msg { get; set; }
        public EmployeeList data { get; set; }
    }

    public class EmployeeList
    {
        public List<Employee> employees { get; set; }
    }

    public class CreateGroupResponse
    {
        [JsonProperty("code")]
        public int ret { get; set; }
        public string Msg { get; set; }
        public CreateGroupResult data { get; set; }
    }

    public class CreateGroupResult
    {
        public bool success { get; set; }
    }

    public class UserPhoneInfoResponse
    {
        [JsonProperty("code")]
        public int ResultCode { get; set; }
        public string Msg { get; set; }
        [JsonProperty("data")]
        public UserInfo User { get; set; }
    }

    /// <summary>
    /// Data has no attribute and binds from data through case-insensitive matching, while
    /// ResultCode is mapped explicitly from code.
    /// </summary>
    public class LoginResponse
    {
        [JsonProperty("code")]
        public int ResultCode { get; set; }
        public string Msg { get; set; }
        public LoginData Data { get; set; }
    }

    public class LoginData
    {
        public string Token { get; set; }
    }

    public class ChatroomDataResponse
    {
        public int Code { get; set; }
        public string Msg { get; set; }
        public ChatRoomData Data { get; set; }
    }
}
