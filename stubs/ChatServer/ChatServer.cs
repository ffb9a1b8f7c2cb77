// Stand-in for the chat server, which cannot be had. It serves every address that RemoteRequests
// calls, with the method each call uses, keeps its users, rooms, talks, groups, files, emoticons
// and images in memory, seeded from data.json, and answers in the envelope the client reads:
// {"code": ..., "msg": ..., "data": ...}. The client's hidden strings are opaque ids (StringTable
// hands back the id's own text), so the routes below match those same ids.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ChatStub
{
    public sealed class ChatServer : IDisposable
    {
        // Methods the client sends as hidden ids.
        private const string Put = "-239718892";
        private const string Post2 = "-239680719";
        private const string Delete = "-239681523";

        public const int Success = 2000;
        public const int TokenExpired = 4001;
        public const int SignedInElsewhere = 4002;
        public const int BadRequest = 4100;
        public const int InvalidIdOrPassword = 4101;
        public const int NotFound = 4404;
        public const int NotMember = 4305;

        private readonly HttpListener listener = new HttpListener();
        private readonly object gate = new object();
        private readonly StubData data;
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        private readonly HashSet<string> replacedTokens = new HashSet<string>();
        private readonly Dictionary<string, Dictionary<string, bool>> preferences = new Dictionary<string, Dictionary<string, bool>>();
        private readonly Dictionary<string, Dictionary<string, string>> lastRead = new Dictionary<string, Dictionary<string, string>>();
        private readonly List<RemoteSession> remotes = new List<RemoteSession>();
        private int nextId = 1000;
        private Thread thread;

        public ChatServer(string prefix, string dataFile)
        {
            data = JsonConvert.DeserializeObject<StubData>(File.ReadAllText(dataFile));
            listener.Prefixes.Add(prefix);
        }

        /// <summary>Long ids of what was handed in with KlogId, in order.</summary>
        public List<long> KlogIds { get; } = new List<long>();

        public void Start()
        {
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public void Dispose()
        {
            if (listener.IsListening)
                listener.Stop();
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var raw = context.Request.RawUrl;
                var q = raw.IndexOf('?');
                // The client URL-encodes the values it puts in an address, a space as '+'.
                var path = HttpUtility.UrlDecode(q < 0 ? raw : raw.Substring(0, q));
                // The client's relative hidden-id addresses arrive under the root.
                if (path.StartsWith("/-"))
                    path = path.Substring(1);
                var query = HttpUtility.ParseQueryString(q < 0 ? string.Empty : raw.Substring(q + 1));
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                object result;
                lock (gate)
                    result = Route(context.Request.HttpMethod, path, query, body, TokenOf(context.Request));
                var bytes = result as byte[] ?? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result));
                response.ContentType = result is byte[] ? "application/octet-stream" : "application/json";
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Refused)
            {
                response.StatusCode = 401;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                var bytes = Encoding.UTF8.GetBytes(ex.Message);
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            finally
            {
                response.Close();
            }
        }

        private static string TokenOf(HttpListenerRequest request)
        {
            foreach (var name in new[] { "-239679628", "AppToken", "Authorization", "AuthToken" })
                if (!string.IsNullOrEmpty(request.Headers[name]))
                    return request.Headers[name];
            return null;
        }

        private object Route(string method, string path, System.Collections.Specialized.NameValueCollection query, string body, string token)
        {
            if (path == "-239680270")
                return Login(JObject.Parse(body));
            // A token replaced by a later sign-in of the same user is answered with its own code;
            // any other unknown token is refused.
            if (token != null && replacedTokens.Contains(token))
                return Fail(SignedInElsewhere, "Signed in elsewhere");
            if (token == null || !tokens.ContainsKey(token))
                throw new Refused();
            var user = data.Users.First(u => u.Id == tokens[token]);
            var json = string.IsNullOrEmpty(body) ? new JObject() : JObject.Parse(body);

            switch (path)
            {
                case "-239676266":
                    return Ok(UserRecord(user));
                case "-239674231":
                    return TalkStateAndEmoticons(user);
                case "-239676939":
                    return Ok(new JObject { ["Options"] = JArray.FromObject(data.StateOptions) });
                case "-239680030":
                    return Ok(new JObject { ["Rooms"] = new JArray(RoomsOf(user).Select(r => RoomData(r, user))) });
                case "-239720606":
                    return UpdateState(user, (string)json["State"]);
                case "-239719118":
                    return AnswerRemote(json);
                case "-239680930":
                    return CallPhone((string)json["Number"]);
                case "-239679684":
                    return CreateGroup(json);
                case "/user/logout":
                case "/worker/logout":
                    tokens.Remove(token);
                    return Ok(null);
                case "/user/list":
                    return Ok(new JArray(data.Users.Where(u => u.Name.Contains((string)json["Name"] ?? string.Empty)).Select(UserState)));
                case "/user/info":
                    return Ok(new JObject { ["UserStates"] = new JArray(UsersNamed(query["userList"]).Select(UserState)) });
                case "/user/tags":
                    return Ok(JArray.FromObject(data.Tags));
                case "/group/modify":
                    return ModifyGroup(json);
                case "/autobot/response":
                    return AutoResponse(query["msg"]);
                case "/autobot/klog":
                    KlogIds.Add((long)json["KlogId"]);
                    return Ok(null);
                case "/talk/last_read":
                    return LastRead(user, query["talkId"]);
                case "/chatrooms/space_child_room_v2":
                    return Ok(new JArray(RoomsOf(user).Select(r => RoomData(r, user))));
                case "/worker/report":
                    return Report(json);
                case "/worker/info":
                    return Ok(new JObject { ["WorkInfos"] = new JArray(Split(query["pcIds"], ",").Select(pcId => data.Users.FirstOrDefault(u => u.PcId == pcId)).Where(u => u != null).Select(WorkInfo)) });
                case "/talk/search":
                    return Search(user, query["talkId"], query["q"]);
                case "/talk/remove":
                    return RemoveTalk(query["talkId"]);
                case "/talk/report":
                    return TalksSince(user, query["talkId"], DateTime.Parse(query["startTime"]));
                case "/im/app/open/v1/get-msg-auth-token":
                    return Ok(new JObject { ["tokenId"] = (string)json["Second"], ["token"] = Guid.NewGuid().ToString("N") });
            }

            string id;
            if (Between(path, "-239681060", "-239719803", out id))
                return PostTalk(user, id, (string)json["Message"]);
            if (Between(path, "-239681060", "-239721131", out id))
                return TalkDetails(user, id);
            if (Between(path, "-239681060", "/State", out id))
                return Invite(id, json["Members"]?.ToObject<List<string>>());
            if (Between(path, "-239673351", "-239673437", out id))
                return FindTalk(id) == null ? Fail(NotFound, "No such talk") : Ok(null);
            if (Between(path, "-239676471", "-239677162", out id))
                return WithUser(id, u => Ok(new JObject { ["Background"] = u.Background }));
            if (Between(path, "-239676471", "-239677111", out id))
                return WithUser(id, u => Ok(UserRecord(u)));
            if (Between(path, "-239719987", "-239720049", out id))
                return Prefer(user, id, (bool)json["Enabled"]);
            if (Between(path, "/chat_room/", "/room_change", out id))
                return WithRoom(id, r => { r.Name = (string)json["Name"]; return Ok(null); });
            if (Between(path, "/chat_room/", "-239720835", out id))
                return WithRoom(id, r => Ok(new JObject { ["Tid"] = r.Tid, ["MemList"] = Members(r) }));
            if (path.StartsWith("/chat_room/"))
                return WithRoom(path.Substring("/chat_room/".Length), r => Ok(RoomData(r, user)));
            if (path.StartsWith("-239719246"))
                return method == Delete ? CancelRemote(path.Substring(10), (string)json["Id"]) : StartRemote(path.Substring(10));
            if (path.StartsWith("-239675535"))
                return Image(path.Substring(10));
            if (path.StartsWith("-239676818"))
                return Ok(new JObject { ["employees"] = new JArray(UsersNamed(path.Substring(10), "-239695981").Select(u => new JObject { ["Id"] = u.Id, ["statuses"] = JObject.FromObject(u.State) })) });
            if (path.StartsWith("/file/listCloudFolders/"))
                return Files(path.Substring("/file/listCloudFolders/".Length).Split('/')[0], query["folderId"]);
            return Fail(NotFound, "Unknown address " + method + " " + path);
        }

        private object Login(JObject request)
        {
            var user = data.Users.FirstOrDefault(u => u.Id == (string)request["UserId"]);
            if (user == null || user.Password != (string)request["Password"])
                return Fail(InvalidIdOrPassword, "Wrong user id or password");
            // A new sign-in replaces the user's earlier tokens.
            foreach (var old in tokens.Where(t => t.Value == user.Id).Select(t => t.Key).ToList())
            {
                tokens.Remove(old);
                replacedTokens.Add(old);
            }
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = user.Id;
            return Ok(new JObject { ["Token"] = token });
        }

        private object TalkStateAndEmoticons(StubUser user)
        {
            // One address serves both the user's talk state and the emoticon packs, gzip-packed.
            return Ok(new JObject
            {
                ["State"] = user.TalkState,
                ["FullName"] = new JArray(data.Emoticons.Select(e => e.FullName)),
                ["Version"] = new JArray(data.Emoticons.Select(e => e.Version)),
                ["Data"] = new JArray(data.Emoticons.Select(e => Gzip(Encoding.UTF8.GetBytes(e.Content)))),
            });
        }

        private object UpdateState(StubUser user, string state)
        {
            var option = data.StateOptions.FirstOrDefault(s => s.Name == state);
            if (option == null)
                return Fail(BadRequest, "Unknown state " + state);
            user.State = option;
            return Ok(null);
        }

        private object CallPhone(string number)
        {
            var callee = data.Users.FirstOrDefault(u => u.Phone == number);
            return Ok(callee == null
                ? new JObject { ["Success"] = false, ["Message"] = "No user has the number " + number }
                : new JObject { ["Success"] = true, ["Message"] = "Calling " + callee.Name });
        }

        private object CreateGroup(JObject request)
        {
            var name = (string)request["Name"];
            if (string.IsNullOrEmpty(name))
                return Fail(BadRequest, "A group needs a name");
            data.Groups.Add(new StubGroup { Id = NewId(), Name = name, Members = request["Members"]?.ToObject<List<string>>() ?? new List<string>() });
            return Ok(new JObject { ["success"] = true });
        }

        private object ModifyGroup(JObject request)
        {
            var group = data.Groups.FirstOrDefault(g => g.Id == (string)request["Id"]);
            if (group == null)
                return Fail(NotFound, "No such group");
            switch ((string)request["Cmd"])
            {
                case "rename":
                    group.Name = (string)request["Name"];
                    break;
                case "retype":
                    group.Type = (int)request["Type"];
                    break;
                default:
                    return Fail(BadRequest, "Unknown command " + (string)request["Cmd"]);
            }
            return Ok(new JObject { ["IsSuccess"] = true });
        }

        private object AutoResponse(string message)
        {
            var answer = data.Autobot.FirstOrDefault(a => (message ?? string.Empty).Contains(a.Key));
            return answer.Key == null ? Fail(NotFound, "No answer for " + message) : Ok(answer.Value);
        }

        private object LastRead(StubUser user, string tid)
        {
            return WithRoom(tid, r =>
            {
                string talk = null;
                if (lastRead.ContainsKey(user.Id))
                    lastRead[user.Id].TryGetValue(tid, out talk);
                return Ok(new JObject { ["TalkId"] = talk });
            });
        }

        private object Report(JObject request)
        {
            foreach (var item in request["Items"] ?? new JArray())
            {
                var user = data.Users.FirstOrDefault(u => u.PcId == (string)item["PcId"]);
                if (user == null)
                    continue;
                user.Mode = item["Mode"]?.ToObject<StubState>() ?? user.Mode;
                user.State = item["State"]?.ToObject<StubState>() ?? user.State;
                user.WorkDate = (string)item["WorkDate"] ?? user.WorkDate;
            }
            return Ok(null);
        }

        private object Search(StubUser user, string tid, string keyword)
        {
            var rooms = RoomsOf(user).Where(r => string.IsNullOrEmpty(tid) || r.Tid == tid);
            return Ok(new JObject { ["Talks"] = new JArray(rooms.SelectMany(r => r.Talks).Where(t => t.Message != null && t.Message.Contains(keyword)).Select(JObject.FromObject)) });
        }

        private object RemoveTalk(string talkId)
        {
            foreach (var room in data.Rooms)
                if (room.Talks.RemoveAll(t => t.Id == talkId) > 0)
                    return Ok(null);
            return Fail(NotFound, "No such talk");
        }

        private object TalksSince(StubUser user, string tid, DateTime since)
        {
            return WithRoom(tid, r => Ok(new JObject { ["Talks"] = new JArray(r.Talks.Where(t => t.Time >= since).Select(JObject.FromObject)), ["Mode"] = "report" }));
        }

        private object PostTalk(StubUser user, string tid, string message)
        {
            return WithRoom(tid, r =>
            {
                if (!r.Members.Contains(user.Id))
                    return Fail(NotMember, "You are not a member of this room");
                var talk = new StubTalk { Id = NewId(), TiUuid = r.Tid, Message = message, Name = user.Name, Time = DateTime.Now };
                r.Talks.Add(talk);
                return Ok(new JObject { ["Talk"] = JObject.FromObject(talk) });
            });
        }

        private object TalkDetails(StubUser user, string tid)
        {
            return WithRoom(tid, r =>
            {
                // Loading a room's talks marks its newest talk as read by this user.
                if (r.Talks.Count > 0)
                {
                    if (!lastRead.ContainsKey(user.Id))
                        lastRead[user.Id] = new Dictionary<string, string>();
                    lastRead[user.Id][tid] = r.Talks.Last().Id;
                }
                return Ok(new JObject { ["Talks"] = new JArray(r.Talks.Select(JObject.FromObject)), ["Mode"] = "all" });
            });
        }

        private object Invite(string tid, List<string> members)
        {
            return WithRoom(tid, r =>
            {
                var unknown = (members ?? new List<string>()).Where(m => data.Users.All(u => u.Id != m)).ToList();
                if (members == null || members.Count == 0 || unknown.Count > 0)
                    return Fail(NotFound, "Unknown users: " + string.Join(",", unknown));
                r.Members.AddRange(members.Where(m => !r.Members.Contains(m)));
                return Ok(new JObject { ["Tid"] = r.Tid });
            });
        }

        private object Prefer(StubUser user, string target, bool enabled)
        {
            if (!preferences.ContainsKey(user.Id))
                preferences[user.Id] = new Dictionary<string, bool>();
            preferences[user.Id][target] = enabled;
            return Ok(null);
        }

        private object StartRemote(string target)
        {
            if (data.Users.All(u => u.Id != target && u.PcId != target))
                return Fail(NotFound, "No such user " + target);
            var session = new RemoteSession { Target = target, Answer = NewId() };
            remotes.Add(session);
            return Ok(new JObject { ["Answer"] = session.Answer });
        }

        private object CancelRemote(string target, string answer)
        {
            var session = remotes.FirstOrDefault(r => r.Target == target && r.Answer == answer && !r.Ended);
            if (session == null)
                return Fail(NotFound, "No such remote request");
            session.Ended = true;
            return Ok(null);
        }

        private object AnswerRemote(JObject request)
        {
            // The body names the remote request under the key of its answer: cancel or accept.
            var cancel = (string)request["-239688715"];
            var answer = cancel ?? (string)request["-239688746"];
            var session = remotes.FirstOrDefault(r => r.Answer == answer && !r.Ended);
            if (session == null)
                return Fail(NotFound, "No such remote request");
            session.Ended = cancel != null;
            return Ok(null);
        }

        private object Image(string name)
        {
            string image;
            if (!data.Images.TryGetValue(name, out image))
                return Fail(NotFound, "No such image");
            return Convert.FromBase64String(image);
        }

        private object Files(string groupId, string folderId)
        {
            var cloud = data.Clouds.FirstOrDefault(c => c.GroupId == groupId);
            if (cloud == null)
                return Fail(NotFound, "No such group");
            if (string.IsNullOrEmpty(folderId))
                return Ok(new JObject { ["fxSaveCloudFolder"] = new JArray(cloud.Folders.Select(f => new JObject { ["Id"] = f.Id, ["Name"] = f.Name }).Concat(cloud.Files.Select(JObject.FromObject))) });
            // The client appends a hidden id to the folder id.
            var folder = cloud.Folders.FirstOrDefault(f => f.Id + "-239674044" == folderId);
            if (folder == null)
                return Fail(NotFound, "No such folder");
            return Ok(new JObject { ["fxSaveCloudFolder"] = JArray.FromObject(folder.Files) });
        }

        private object WithRoom(string tid, Func<StubRoom, object> work)
        {
            var room = data.Rooms.FirstOrDefault(r => r.Tid == tid);
            return room == null ? Fail(NotFound, "No such room") : work(room);
        }

        private object WithUser(string id, Func<StubUser, object> work)
        {
            var user = data.Users.FirstOrDefault(u => u.Id == id);
            return user == null ? Fail(NotFound, "No such user") : work(user);
        }

        private IEnumerable<StubRoom> RoomsOf(StubUser user)
        {
            return data.Rooms.Where(r => r.Members.Contains(user.Id));
        }

        private IEnumerable<StubUser> UsersNamed(string ids, string separator = ",")
        {
            return Split(ids, separator).Select(id => data.Users.FirstOrDefault(u => u.Id == id)).Where(u => u != null);
        }

        private static IEnumerable<string> Split(string value, string separator)
        {
            return (value ?? string.Empty).Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
        }

        private JObject RoomData(StubRoom room, StubUser user)
        {
            Dictionary<string, bool> prefs;
            preferences.TryGetValue(user.Id, out prefs);
            // Notifications are kept by room id, favourites by room name.
            bool notify = prefs == null || !prefs.ContainsKey(room.Tid) || prefs[room.Tid];
            bool favorite = prefs != null && prefs.ContainsKey(room.Name ?? string.Empty) ? prefs[room.Name] : room.IsFavorite;
            return new JObject
            {
                ["Tid"] = room.Tid,
                ["Name"] = room.Name,
                ["MemList"] = Members(room),
                ["IsBot"] = room.IsBot,
                ["IsAloneChat"] = room.IsAloneChat,
                ["IsFavorite"] = favorite,
                ["IsNotify"] = notify,
            };
        }

        private JArray Members(StubRoom room)
        {
            return new JArray(room.Members.Select(id => data.Users.First(u => u.Id == id)).Select(u => new JObject { ["UserId"] = u.Id, ["Name"] = u.Name, ["Rank"] = u.Rank }));
        }

        private static JObject UserRecord(StubUser user)
        {
            return new JObject
            {
                ["PcId"] = user.PcId,
                ["jjq"] = 1,
                ["Profile"] = new JObject { ["Code"] = user.Code, ["Color"] = user.Color, ["Name"] = user.Name, ["jff"] = user.Rank },
            };
        }

        private static JObject UserState(StubUser user)
        {
            return new JObject { ["UserName"] = user.Id, ["State"] = JObject.FromObject(user.State), ["WorkDate"] = user.WorkDate };
        }

        private static JObject WorkInfo(StubUser user)
        {
            return new JObject { ["PcId"] = user.PcId, ["Mode"] = JObject.FromObject(user.Mode), ["State"] = JObject.FromObject(user.State), ["WorkDate"] = user.WorkDate };
        }

        private StubTalk FindTalk(string id)
        {
            return data.Rooms.SelectMany(r => r.Talks).FirstOrDefault(t => t.Id == id);
        }

        private string NewId()
        {
            return (nextId++).ToString();
        }

        private static byte[] Gzip(byte[] bytes)
        {
            using (var output = new MemoryStream())
            {
                using (var zip = new GZipStream(output, CompressionMode.Compress))
                    zip.Write(bytes, 0, bytes.Length);
                return output.ToArray();
            }
        }

        private static bool Between(string path, string prefix, string suffix, out string middle)
        {
            middle = null;
            if (!path.StartsWith(prefix) || !path.EndsWith(suffix) || path.Length <= prefix.Length + suffix.Length)
                return false;
            middle = path.Substring(prefix.Length, path.Length - prefix.Length - suffix.Length);
            return true;
        }

        private static JObject Ok(JToken payload)
        {
            return new JObject { ["code"] = Success, ["msg"] = string.Empty, ["data"] = payload };
        }

        private static JObject Fail(int code, string message)
        {
            return new JObject { ["code"] = code, ["msg"] = message };
        }

        private sealed class Refused : Exception
        {
        }

        private sealed class RemoteSession
        {
            public string Target;
            public string Answer;
            public bool Ended;
        }
    }

    public class StubData
    {
        public List<StubUser> Users = new List<StubUser>();
        public List<StubRoom> Rooms = new List<StubRoom>();
        public List<StubGroup> Groups = new List<StubGroup>();
        public List<StubCloud> Clouds = new List<StubCloud>();
        public List<StubEmoticon> Emoticons = new List<StubEmoticon>();
        public Dictionary<string, string> Images = new Dictionary<string, string>();
        public List<StubState> StateOptions = new List<StubState>();
        public Dictionary<string, string> Autobot = new Dictionary<string, string>();
        public List<string> Tags = new List<string>();
    }

    public class StubUser
    {
        public string Id, Password, PcId, Name, Rank, Phone, Code, Color, Background, TalkState, WorkDate;
        public StubState State, Mode;
    }

    public class StubState
    {
        public string Name, Color;
    }

    public class StubRoom
    {
        public string Tid, Name;
        public bool IsBot, IsAloneChat, IsFavorite;
        public List<string> Members = new List<string>();
        public List<StubTalk> Talks = new List<StubTalk>();
    }

    public class StubTalk
    {
        public string Id, TiUuid, Name, Message;
        public DateTime Time;
    }

    public class StubGroup
    {
        public string Id, Name;
        public int Type;
        public List<string> Members = new List<string>();
    }

    public class StubCloud
    {
        public string GroupId;
        public List<StubFolder> Folders = new List<StubFolder>();
        public List<StubFile> Files = new List<StubFile>();
    }

    public class StubFolder
    {
        public string Id, Name;
        public List<StubFile> Files = new List<StubFile>();
    }

    public class StubFile
    {
        public string Id, Name;
    }

    public class StubEmoticon
    {
        public string FullName, Content;
        public int Version;
    }
}
