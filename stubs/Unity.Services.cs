// Stand-in for Unity Gaming Services: Core, Authentication, Relay, Multiplayer sessions and Vivox
// text chat (Unity.Services.*): the members that src/ calls. These are plain stand-ins for sign-in,
// relay, session and chat servers that can't be had here; processes on this machine share their
// state through a folder (env STANDIN_SERVICES_DIR, default <temp>/standin-services), kept as
// plain JSON text: users.json, sessions/<id>.json, relay/<join code>.json, and append-only chat
// logs of one JSON line per event: chat/<channel>.log and pages/<player id>.log.
// Every call does its work at once and hands back a finished task, so the game's awaits carry on
// on the main thread; a hidden pump object reads other processes' chat news each frame.
#pragma warning disable CS1998 // the async methods finish at once; async keeps their errors in the task
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Unity.Networking.Transport.Relay;
using Unity.Services.Authentication;
using UnityEngine;
using Process = System.Diagnostics.Process;

namespace Unity.Services.Core
{
    /// <summary>
    /// Accounts, Relays, Sessions and Chat keep what several processes share as JSON under
    /// Shared.Root. Each read-modify-write runs inside Shared.Locked and each replacement goes
    /// through Shared.Save. Relay, session and chat-login calls first require a signed-in player
    /// through Accounts.Me, and relay codes and sessions are treated as gone once the recorded host
    /// process id is no longer alive.
    /// </summary>
    public enum ServicesInitializationState { Uninitialized, Initialized }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }

        /// <summary>Fails, as the real one does, when the project has no cloud project id.</summary>
        public static async Task InitializeAsync()
        {
            if (string.IsNullOrEmpty(Application.cloudProjectId))
                throw new Exception("No cloud project ID is set: link the project to Unity Gaming Services.");
            Directory.CreateDirectory(Shared.Root);
            State = ServicesInitializationState.Initialized;
        }
    }

    /// <summary>The folder the processes share, with a lock, atomic writes and small helpers.</summary>
    internal static class Shared
    {
        internal static string Root => Environment.GetEnvironmentVariable("STANDIN_SERVICES_DIR") is { Length: > 0 } d
            ? d : Path.Combine(Path.GetTempPath(), "standin-services");
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

        /// <summary>Runs work while holding the folder's lock file (exclusive across processes).</summary>
        internal static T Locked<T>(Func<T> work)
        {
            Directory.CreateDirectory(Root);
            var until = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                FileStream f;
                try { f = new FileStream(Path.Combine(Root, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (DateTime.UtcNow < until) { Thread.Sleep(5); continue; }
                using (f) return work();
            }
        }
        internal static void Locked(Action work) => Locked(() => { work(); return 0; });

        /// <summary>The JSON in a file, or null when there is no such file.</summary>
        internal static T Load<T>(string path) where T : class
        {
            try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json); }
            catch (IOException) { return null; }
        }

        /// <summary>Writes beside the file and renames it over, so a reader sees the old or the new text.</summary>
        internal static void Save(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, value.GetType(), Json));
            File.Move(tmp, path, true);
        }

        internal static bool Alive(int pid)
        {
            try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
            catch (ArgumentException) { return false; }
        }

        /// <summary>Names that become file names: letters, digits, '-' and '_' only.</summary>
        internal static string FileName(string name, string what)
        {
            if (string.IsNullOrEmpty(name) || !name.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_'))
                throw new Exception("Invalid " + what + ": '" + name + "'.");
            return name;
        }

        internal static string NewId() => Guid.NewGuid().ToString("N");
    }
}

namespace Unity.Services.Authentication
{
    using Unity.Services.Core;

    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        string PlayerId { get; }
        Task SignUpWithUsernamePasswordAsync(string username, string password);
        Task SignInWithUsernamePasswordAsync(string username, string password);
        Task SignInAnonymouslyAsync();
        void SignOut(bool clearCredentials = false);
        bool SessionTokenExists { get; }
        void ClearSessionToken();
    }

    public static class AuthenticationService
    {
        public static IAuthenticationService Instance { get; } = new Accounts();
    }

    /// <summary>Accounts in users.json: lower-case name -> salted PBKDF2 hash and a player id.</summary>
    internal sealed class Accounts : IAuthenticationService
    {
        sealed class User { public string Name, Salt, Hash, Id; }
        static string UsersFile => Path.Combine(Shared.Root, "users.json");

        public bool IsSignedIn => PlayerId != null;
        public string PlayerId { get; private set; }
        /// <summary>The session token: the last signed-in player, whom an anonymous sign in resumes.</summary>
        string SessionToken;
        /// <summary>
        /// The token is held only in this object's memory, so it is lost when the process ends; the
        /// real service keeps it in PlayerPrefs, so an anonymous sign in can resume the same player
        /// in a later run.
        /// </summary>
        public bool SessionTokenExists => SessionToken != null;

        /// <summary>The signed-in player's id; the other services refuse anyone else.</summary>
        internal static string Me => AuthenticationService.Instance.PlayerId ?? throw new Exception("The player is not signed in.");

        public async Task SignUpWithUsernamePasswordAsync(string username, string password)
        {
            Ready();
            // Only a blank username or an empty password is refused here; the real service also
            // rejects usernames and passwords that break its length and character rules.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password)) throw new Exception("Invalid username or password.");
            SessionToken = PlayerId = Shared.Locked(() =>
            {
                var users = Shared.Load<Dictionary<string, User>>(UsersFile) ?? new Dictionary<string, User>();
                string key = username.ToLowerInvariant();
                if (users.ContainsKey(key)) throw new Exception("USERNAME_ALREADY_EXISTS: username already exists.");
                byte[] salt = RandomNumberGenerator.GetBytes(16);
                users[key] = new User { Name = username, Salt = Convert.ToBase64String(salt), Hash = Hash(password, salt), Id = Shared.NewId() };
                Shared.Save(UsersFile, users);
                return users[key].Id;
            });
        }

        public async Task SignInWithUsernamePasswordAsync(string username, string password)
        {
            Ready();
            var users = Shared.Locked(() => Shared.Load<Dictionary<string, User>>(UsersFile)) ?? new Dictionary<string, User>();
            if (username == null || !users.TryGetValue(username.ToLowerInvariant(), out var u)
                || !CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(u.Hash),
                                                            Convert.FromBase64String(Hash(password ?? "", Convert.FromBase64String(u.Salt)))))
                throw new Exception("WRONG_USERNAME_PASSWORD: Invalid username or password.");
            SessionToken = PlayerId = u.Id;
        }

        /// <summary>A guest: the player of the cached session token, else a fresh player id.</summary>
        public async Task SignInAnonymouslyAsync() { Ready(); SessionToken = PlayerId = SessionToken ?? Shared.NewId(); }

        public void SignOut(bool clearCredentials = false) { PlayerId = null; if (clearCredentials) SessionToken = null; }

        public void ClearSessionToken()
        {
            if (IsSignedIn) throw new Exception("The player is signed in.");
            SessionToken = null;
        }

        void Ready()
        {
            if (UnityServices.State != ServicesInitializationState.Initialized) throw new Exception("Unity Services are not initialized.");
            if (IsSignedIn) throw new Exception("The player is already signed in.");
        }

        static string Hash(string password, byte[] salt)
            => Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, 10000, HashAlgorithmName.SHA256, 32));
    }
}

namespace Unity.Services.Relay.Models
{
    /// <summary>The host's side of a relay: here, a free loopback port the host listens on.</summary>
    public class Allocation
    {
        public Guid AllocationId { get; internal set; }
        internal string Address;
        internal ushort Port;
    }

    /// <summary>The joiner's side: the host's loopback address behind a join code.</summary>
    public class JoinAllocation
    {
        internal string Address;
        internal ushort Port;
    }

    public static class AllocationUtils
    {
        /// <summary>The connection type is not used: the Netcode stand-in speaks plain TCP on loopback.</summary>
        public static RelayServerData ToRelayServerData(Allocation allocation, string connectionType)
            => new RelayServerData(allocation.Address, allocation.Port);
        public static RelayServerData ToRelayServerData(JoinAllocation allocation, string connectionType)
            => new RelayServerData(allocation.Address, allocation.Port);
    }
}

namespace Unity.Services.Relay
{
    using Unity.Services.Core;
    using Unity.Services.Relay.Models;

    public interface IRelayService
    {
        Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null);
        Task<string> GetJoinCodeAsync(Guid allocationId);
        Task<JoinAllocation> JoinAllocationAsync(string joinCode);
    }

    public static class RelayService
    {
        public static IRelayService Instance { get; } = new Relays();
    }

    /// <summary>Join codes live in relay/CODE.json with the host's endpoint and process id.</summary>
    internal sealed class Relays : IRelayService
    {
        sealed class Code { public string Address; public ushort Port; public int Pid; }
        readonly Dictionary<Guid, Allocation> mine = new Dictionary<Guid, Allocation>();
        static string CodeFile(string code) => Path.Combine(Shared.Root, "relay", code + ".json");

        public async Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null)
        {
            _ = Accounts.Me;
            // The region argument is ignored and any count of at least 1 is accepted; the real
            // Relay service places the allocation in a region and rejects counts above its limit.
            if (maxConnections < 1) throw new Exception("maxConnections must be at least 1.");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            ushort port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var a = new Allocation { AllocationId = Guid.NewGuid(), Address = "127.0.0.1", Port = port };
            mine[a.AllocationId] = a;
            return a;
        }

        public async Task<string> GetJoinCodeAsync(Guid allocationId)
        {
            _ = Accounts.Me;
            if (!mine.TryGetValue(allocationId, out var a)) throw new Exception("Allocation not found.");
            const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            return Shared.Locked(() =>
            {
                string code;
                do code = new string(Enumerable.Range(0, 6).Select(_ => letters[RandomNumberGenerator.GetInt32(letters.Length)]).ToArray());
                while (File.Exists(CodeFile(code)));
                Shared.Save(CodeFile(code), new Code { Address = a.Address, Port = a.Port, Pid = Environment.ProcessId });
                return code;
            });
        }

        public async Task<JoinAllocation> JoinAllocationAsync(string joinCode)
        {
            _ = Accounts.Me;
            var c = Shared.Load<Code>(CodeFile(Shared.FileName(joinCode?.ToUpperInvariant(), "join code")));
            if (c == null || !Shared.Alive(c.Pid)) throw new Exception("Join code not found.");
            return new JoinAllocation { Address = c.Address, Port = c.Port };
        }
    }
}

namespace Unity.Services.Multiplayer
{
    using Unity.Services.Core;

    public enum VisibilityPropertyOptions { Public, Member }

    public class SessionProperty
    {
        public SessionProperty(string value, VisibilityPropertyOptions visibility = VisibilityPropertyOptions.Public)
        { Value = value; Visibility = visibility; }
        public string Value { get; }
        internal readonly VisibilityPropertyOptions Visibility;
    }

    public class BaseSessionOptions
    {
        public string Name { get; set; }
        public int MaxPlayers { get; set; }
        public bool IsPrivate { get; set; }
        public Dictionary<string, SessionProperty> SessionProperties { get; set; } = new Dictionary<string, SessionProperty>();
    }
    public class SessionOptions : BaseSessionOptions { }

    public class QuerySessionsOptions { public int Count { get; set; } = 100; }
    public class QuerySessionsResults { public IList<ISessionInfo> Sessions { get; internal set; } }

    public interface ISessionInfo
    {
        string Id { get; }
        string Name { get; }
        int MaxPlayers { get; }
        int AvailableSlots { get; }
        bool IsLocked { get; }
        IReadOnlyDictionary<string, SessionProperty> Properties { get; }
    }

    public interface ISession
    {
        bool IsHost { get; }
        IReadOnlyDictionary<string, SessionProperty> Properties { get; }
        IHostSession AsHost();
        Task LeaveAsync();
    }

    public interface IHostSession : ISession
    {
        void SetProperty(string key, SessionProperty property);
        Task SavePropertiesAsync();
        Task DeleteAsync();
    }

    public interface IMultiplayerService
    {
        Task<IHostSession> CreateSessionAsync(SessionOptions sessionOptions);
        Task<ISession> JoinSessionByIdAsync(string sessionId);
        Task<QuerySessionsResults> QuerySessionsAsync(QuerySessionsOptions queryOptions);
    }

    public static class MultiplayerService
    {
        public static IMultiplayerService Instance { get; } = new Sessions();
    }

    /// <summary>
    /// One sessions/ID.json per session. A session whose host process has ended is gone, as a real
    /// one is when its heartbeat stops.
    /// </summary>
    internal sealed class Sessions : IMultiplayerService
    {
        internal sealed class Prop { public string Value; public bool Member; }
        internal sealed class Record
        {
            public string Id, Name; public int MaxPlayers, HostPid; public bool IsPrivate;
            public List<string> Players = new List<string>();
            public Dictionary<string, Prop> Properties = new Dictionary<string, Prop>();
        }
        internal static string FileOf(string id) => Path.Combine(Shared.Root, "sessions", Shared.FileName(id, "session id") + ".json");

        public async Task<IHostSession> CreateSessionAsync(SessionOptions sessionOptions)
        {
            var r = new Record
            {
                Id = Shared.NewId().Substring(0, 12), Name = sessionOptions.Name, MaxPlayers = sessionOptions.MaxPlayers,
                IsPrivate = sessionOptions.IsPrivate, HostPid = Environment.ProcessId, Players = { Accounts.Me },
            };
            if (r.MaxPlayers < 1) throw new Exception("MaxPlayers must be at least 1.");
            foreach (var kv in sessionOptions.SessionProperties ?? new Dictionary<string, SessionProperty>())
                r.Properties[kv.Key] = new Prop { Value = kv.Value.Value, Member = kv.Value.Visibility == VisibilityPropertyOptions.Member };
            Shared.Locked(() => Shared.Save(FileOf(r.Id), r));
            return new Session(r, true, true);
        }

        public async Task<ISession> JoinSessionByIdAsync(string sessionId)
        {
            string me = Accounts.Me;
            return Shared.Locked(() =>
            {
                var r = Shared.Load<Record>(FileOf(sessionId));
                if (r == null || !Shared.Alive(r.HostPid)) throw new Exception("Session not found.");
                if (!r.Players.Contains(me))
                {
                    if (r.Players.Count >= r.MaxPlayers) throw new Exception("The session is full.");
                    r.Players.Add(me);
                    Shared.Save(FileOf(r.Id), r);
                }
                return new Session(r, true, false);
            });
        }

        /// <summary>Public sessions of live hosts, with their public properties only.</summary>
        public async Task<QuerySessionsResults> QuerySessionsAsync(QuerySessionsOptions queryOptions)
        {
            _ = Accounts.Me;
            var found = new List<ISessionInfo>();
            var dir = new DirectoryInfo(Path.Combine(Shared.Root, "sessions"));
            if (dir.Exists)
                foreach (var f in dir.GetFiles("*.json").OrderBy(f => f.CreationTimeUtc))
                {
                    Record r;
                    try { r = Shared.Load<Record>(f.FullName); } catch (JsonException) { continue; }
                    if (r == null || r.IsPrivate || !Shared.Alive(r.HostPid)) continue;
                    if (found.Count < queryOptions.Count) found.Add(new Session(r, false, false));
                }
            return new QuerySessionsResults { Sessions = found };
        }
    }

    /// <summary>A session as one process sees it: members see member properties too.</summary>
    internal sealed class Session : IHostSession, ISessionInfo
    {
        readonly Sessions.Record r;
        readonly bool member;
        internal Session(Sessions.Record r, bool member, bool host) { this.r = r; this.member = member; IsHost = host; }

        public string Id => r.Id;
        public string Name => r.Name;
        public int MaxPlayers => r.MaxPlayers;
        public int AvailableSlots => Math.Max(0, r.MaxPlayers - r.Players.Count);
        /// <summary>The game never locks a session.</summary>
        public bool IsLocked => false;
        public bool IsHost { get; }
        public IReadOnlyDictionary<string, SessionProperty> Properties => r.Properties.Where(kv => member || !kv.Value.Member).ToDictionary(
            kv => kv.Key, kv => new SessionProperty(kv.Value.Value, kv.Value.Member ? VisibilityPropertyOptions.Member : VisibilityPropertyOptions.Public));

        public IHostSession AsHost() => IsHost ? this : throw new InvalidOperationException("Only the host of a session can change it.");

        /// <summary>Kept here until SavePropertiesAsync.</summary>
        public void SetProperty(string key, SessionProperty property)
            => r.Properties[key] = new Sessions.Prop { Value = property.Value, Member = property.Visibility == VisibilityPropertyOptions.Member };

        public async Task SavePropertiesAsync() => Shared.Locked(() =>
        {
            var now = Shared.Load<Sessions.Record>(Sessions.FileOf(r.Id)) ?? throw new Exception("Session not found.");
            r.Players = now.Players;
            Shared.Save(Sessions.FileOf(r.Id), r);
        });

        public async Task DeleteAsync() => Shared.Locked(() => File.Delete(Sessions.FileOf(r.Id)));

        /// <summary>A member gives up its place; a host leaving ends the session.</summary>
        public async Task LeaveAsync()
        {
            if (IsHost) { await DeleteAsync(); return; }
            string me = Accounts.Me;
            Shared.Locked(() =>
            {
                var now = Shared.Load<Sessions.Record>(Sessions.FileOf(r.Id));
                if (now != null && now.Players.Remove(me)) Shared.Save(Sessions.FileOf(r.Id), now);
            });
        }
    }
}

namespace Unity.Services.Vivox
{
    using Unity.Services.Core;

    public enum ChatCapability { TextOnly }
    public enum VivoxInitializationState { Uninitialized, Initialized }

    public class LoginOptions { public string DisplayName { get; set; } }

    public class VivoxMessage
    {
        public string ChannelName { get; internal set; }
        public bool FromSelf { get; internal set; }
        public string MessageText { get; internal set; }
        public string SenderDisplayName { get; internal set; }
        public string SenderPlayerId { get; internal set; }
    }

    public class VivoxParticipant
    {
        public string ChannelName { get; internal set; }
        public string DisplayName { get; internal set; }
        public bool IsSelf { get; internal set; }
        public string PlayerId { get; internal set; }
    }

    public interface IVivoxService
    {
        VivoxInitializationState InitializationState { get; }
        bool IsLoggedIn { get; }
        ReadOnlyDictionary<string, ReadOnlyCollection<VivoxParticipant>> ActiveChannels { get; }
        event Action<VivoxMessage> ChannelMessageReceived;
        event Action<VivoxMessage> DirectedMessageReceived;
        event Action<VivoxParticipant> ParticipantAddedToChannel;
        event Action<VivoxParticipant> ParticipantRemovedFromChannel;
        event Action ConnectionFailedToRecover;
        Task InitializeAsync();
        Task LoginAsync(LoginOptions options = null);
        Task LogoutAsync();
        Task JoinGroupChannelAsync(string channelName, ChatCapability chatCapability);
        Task LeaveChannelAsync(string channelName);
        Task SendChannelTextMessageAsync(string channelName, string message);
        Task SendDirectTextMessageAsync(string playerId, string message);
    }

    public static class VivoxService
    {
        public static IVivoxService Instance => Chat.I;
    }

    /// <summary>
    /// Text chat through append-only logs: chat/CHANNEL.log holds join, leave and message lines for
    /// a channel, pages/PLAYERID.log the direct messages to a player. Each process remembers how far
    /// it has read and raises the events for new lines on the main thread, from ChatPump.
    /// </summary>
    internal sealed class Chat : IVivoxService
    {
        internal static readonly Chat I = new Chat();
        sealed class Line { public string K, Id, Name, Text; public int Pid; }
        static readonly JsonSerializerOptions OneLine = new JsonSerializerOptions { IncludeFields = true };

        readonly Dictionary<string, List<VivoxParticipant>> people = new Dictionary<string, List<VivoxParticipant>>();
        readonly Dictionary<string, ReadOnlyCollection<VivoxParticipant>> views = new Dictionary<string, ReadOnlyCollection<VivoxParticipant>>();
        readonly Dictionary<string, long> readTo = new Dictionary<string, long>();
        string me, myName;
        long pagesReadTo;
        ChatPump pump;

        Chat() { ActiveChannels = new ReadOnlyDictionary<string, ReadOnlyCollection<VivoxParticipant>>(views); }

        public VivoxInitializationState InitializationState { get; private set; }
        public bool IsLoggedIn => me != null;
        public ReadOnlyDictionary<string, ReadOnlyCollection<VivoxParticipant>> ActiveChannels { get; }
        public event Action<VivoxMessage> ChannelMessageReceived, DirectedMessageReceived;
        public event Action<VivoxParticipant> ParticipantAddedToChannel, ParticipantRemovedFromChannel;
        public event Action ConnectionFailedToRecover;

        static string ChannelFile(string ch) => Path.Combine(Shared.Root, "chat", Shared.FileName(ch, "channel name") + ".log");
        static string PagesFile(string id) => Path.Combine(Shared.Root, "pages", Shared.FileName(id, "player id") + ".log");

        public async Task InitializeAsync()
        {
            if (UnityServices.State != ServicesInitializationState.Initialized) throw new Exception("Unity Services are not initialized.");
            InitializationState = VivoxInitializationState.Initialized;
        }

        /// <summary>Logs in as the signed-in player; pages sent from now on reach this process.</summary>
        public async Task LoginAsync(LoginOptions options = null)
        {
            if (InitializationState != VivoxInitializationState.Initialized) throw new Exception("Vivox is not initialized.");
            string id = Accounts.Me;
            string path = PagesFile(id);
            pagesReadTo = File.Exists(path) ? new FileInfo(path).Length : 0;
            me = id; myName = options?.DisplayName ?? id;
            Pump();
        }

        public async Task LogoutAsync()
        {
            foreach (var ch in people.Keys.ToList()) await LeaveChannelAsync(ch);
            me = null;
        }

        /// <summary>Reads the channel so far for who is in it, then adds this player's join line.</summary>
        public async Task JoinGroupChannelAsync(string channelName, ChatCapability chatCapability)
        {
            if (!IsLoggedIn) throw new Exception("Not logged in to Vivox.");
            if (people.ContainsKey(channelName)) return;
            string path = ChannelFile(channelName);
            var list = new List<VivoxParticipant>
                { new VivoxParticipant { ChannelName = channelName, DisplayName = myName, IsSelf = true, PlayerId = me } };
            Shared.Locked(() =>
            {
                long pos = 0;
                var present = new Dictionary<string, Line>();
                foreach (var l in ReadNew(path, ref pos))
                    if (l.K == "join") present[l.Id] = l; else if (l.K == "leave") present.Remove(l.Id);
                foreach (var l in present.Values)
                    if (l.Id != me && Shared.Alive(l.Pid))
                        list.Add(new VivoxParticipant { ChannelName = channelName, DisplayName = l.Name, PlayerId = l.Id });
                Append(path, "join", null);
                readTo[channelName] = new FileInfo(path).Length;
            });
            people[channelName] = list;
            views[channelName] = list.AsReadOnly();
            Pump();
        }

        public async Task LeaveChannelAsync(string channelName)
        {
            if (!people.Remove(channelName)) throw new Exception("Not in channel " + channelName + ".");
            views.Remove(channelName); readTo.Remove(channelName);
            Shared.Locked(() => Append(ChannelFile(channelName), "leave", null));
        }

        public async Task SendChannelTextMessageAsync(string channelName, string message)
        {
            if (!IsLoggedIn || !people.ContainsKey(channelName)) throw new Exception("Not in channel " + channelName + ".");
            Shared.Locked(() => Append(ChannelFile(channelName), "msg", message));
        }

        public async Task SendDirectTextMessageAsync(string playerId, string message)
        {
            if (!IsLoggedIn) throw new Exception("Not logged in to Vivox.");
            Shared.Locked(() => Append(PagesFile(playerId), "msg", message));
        }

        void Append(string path, string kind, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var line = new Line { K = kind, Id = me, Name = myName, Text = text, Pid = Environment.ProcessId };
            File.AppendAllText(path, JsonSerializer.Serialize(line, OneLine) + "\n");
        }

        /// <summary>Whole lines added since pos (a line still being written waits for the next read).</summary>
        static List<Line> ReadNew(string path, ref long pos)
        {
            var got = new List<Line>();
            if (!File.Exists(path)) return got;
            byte[] buf;
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (f.Length <= pos) return got;
                f.Position = pos;
                buf = new byte[f.Length - pos];
                f.ReadExactly(buf);
            }
            int end = Array.LastIndexOf(buf, (byte)'\n') + 1;
            pos += end;
            foreach (var s in Encoding.UTF8.GetString(buf, 0, end).Split('\n', StringSplitOptions.RemoveEmptyEntries))
                got.Add(JsonSerializer.Deserialize<Line>(s, OneLine));
            return got;
        }

        void Pump()
        {
            if (pump != null) return;
            var go = new GameObject("Vivox stand-in") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            pump = go.AddComponent<ChatPump>();
        }

        /// <summary>Raises the events for lines other processes (and this one) added since the last poll.</summary>
        internal void Poll()
        {
            if (!IsLoggedIn) return;
            try
            {
                if (!Directory.Exists(Shared.Root)) throw new IOException("The shared services folder is gone.");
                foreach (var ch in people.Keys.ToList())
                {
                    if (!readTo.TryGetValue(ch, out long pos)) continue;
                    var lines = ReadNew(ChannelFile(ch), ref pos);
                    readTo[ch] = pos;
                    foreach (var l in lines)
                    {
                        if (!people.TryGetValue(ch, out var list)) break;   // a handler left the channel
                        if (l.K == "msg") ChannelMessageReceived?.Invoke(Message(ch, l));
                        else if (l.Id == me) continue;
                        else if (l.K == "join" && !list.Exists(p => p.PlayerId == l.Id))
                        {
                            var p = new VivoxParticipant { ChannelName = ch, DisplayName = l.Name, PlayerId = l.Id };
                            list.Add(p);
                            ParticipantAddedToChannel?.Invoke(p);
                        }
                        else if (l.K == "leave" && list.Find(p => p.PlayerId == l.Id) is { } gone)
                        {
                            list.Remove(gone);
                            ParticipantRemovedFromChannel?.Invoke(gone);
                        }
                    }
                }
                if (me != null)
                    foreach (var l in ReadNew(PagesFile(me), ref pagesReadTo))
                        if (l.K == "msg") DirectedMessageReceived?.Invoke(Message(null, l));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is JsonException)
            {
                Debug.LogWarning("[Vivox stand-in] " + e.Message);
                people.Clear(); views.Clear(); readTo.Clear(); me = null;
                ConnectionFailedToRecover?.Invoke();
            }
        }

        VivoxMessage Message(string ch, Line l) => new VivoxMessage
            { ChannelName = ch, FromSelf = l.Id == me, MessageText = l.Text, SenderDisplayName = l.Name, SenderPlayerId = l.Id };
    }

    /// <summary>Hidden object that lets the chat stand-in read the shared folder every frame.</summary>
    internal sealed class ChatPump : Component, IStandInTick
    {
        public void Tick() => Chat.I.Poll();
    }
}
