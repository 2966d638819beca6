/*
 * Signs the player in with Unity Authentication and runs three online services on top of that
 * sign-in: Vivox text chat rooms and direct pages, a browser of listed battles from Multiplayer
 * sessions, and hosting or joining a battle whose traffic NetSession carries over Relay. All state
 * is static; a hidden GameObject component, created on first use of I, supplies the Awake and
 * Update calls. Login or Register leads to SignedInAs, which starts the first battle listing and
 * the chat. HostBattle reserves the relay before it publishes the session, and JoinBattle joins
 * the session before it reads the relay code. While hosting, Update keeps the listing's properties
 * current, and outside a battle it refreshes the browser every few seconds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using Unity.Services.Core;
using Unity.Services.Authentication;
using Unity.Services.Multiplayer;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using Unity.Services.Vivox;
using TAKSuccessor.RTS;

namespace TAKSuccessor.Networking
{
    // Accounts, messaging, and the open-games browser. Lobby battles sit on top
    // of the hand-written transport (NetSession): Relay moves the bytes, the
    // multiplayer session turns the battle into something people can find.
    public class Online : MonoBehaviour
    {
        /// <summary>
        /// Backing field for I.
        /// </summary>
        static Online inst;
        /// <summary>
        /// Creates the component on a GameObject kept across scene loads. Awake and Update only run
        /// once something reads I, which InitServices and HostBattle do.
        /// </summary>
        static Online I { get {
            if (inst == null) { var go = new GameObject("TAK Online"); DontDestroyOnLoad(go); inst = go.AddComponent<Online>(); }
            return inst; } }

        // ---- account + chat --------------------------------------------------
        public static string Name = "";
        /// <summary>
        /// Set from the Authentication PlayerId on each sign-in.
        /// </summary>
        static string myId = "";
        /// <summary>
        /// Busy makes Login, Register, HostBattle and JoinBattle exclusive. A call made while
        /// another one runs returns at once and never invokes its done callback.
        /// </summary>
        public static bool Busy, SignedIn, Guest;
        /// <summary>
        /// Say keeps at most 30 entries. Status is the newest entry, or "" when the log is empty.
        /// </summary>
        public static readonly List<string> StatusLog = new List<string>();
        public static string Status => StatusLog.Count > 0 ? StatusLog[StatusLog.Count - 1] : "";

        // The lobby chat rooms - chat channels are the whole room.
        public static readonly string[] Rooms = { "The Boneyards", "Aramon Keep", "Taros Citadel", "Veruna Harbor",
            "Zhon Wilds", "Creon Workshop", "Novice Field", "Veterans Hall" };
        /// <summary>
        /// Display name of the room whose channel is joined, or "" when none. Incoming messages and
        /// join or leave notices are matched against Channel(Room).
        /// </summary>
        public static string Room = "";
        /// <summary>
        /// True only after a successful Vivox login. JoinRoomAsync, SayInRoom, Page and People do
        /// nothing useful while it is false.
        /// </summary>
        public static bool ChatReady;
        public static string ChatProblem = "";
        /// <summary>
        /// Static, so the Vivox event handlers are attached once per process even when StartChat
        /// runs again after a later sign-in.
        /// </summary>
        static bool hooked;
        /// <summary>
        /// Lines shown in the chat pane, capped at 300 by Log.
        /// </summary>
        public static readonly List<string> RoomLog = new List<string>();
        /// <summary>
        /// Filled by OnDirectMessage with the sender's id, display name and text.
        /// </summary>
        public static readonly Queue<(string id, string name, string text)> Pages = new Queue<(string, string, string)>();

        /// <summary>
        /// Appends a status line, drops the oldest once there are more than 30, and echoes the line
        /// to the Unity console.
        /// </summary>
        static void Say(string s)
        {
            StatusLog.Add(s);
            if (StatusLog.Count > 30) StatusLog.RemoveAt(0);
            Debug.Log("[Online] " + s);
        }

        /// <summary>
        /// InitServices throws this exact text, and Why checks for it, so the message passes
        /// through unchanged.
        /// </summary>
        public const string NotLinked =
            "This copy of the game isn't linked to Unity Gaming Services yet. In the Unity " +
            "editor: Edit > Project Settings > Services, link the project, then turn on Relay, " +
            "Lobby and Vivox in the Unity Cloud dashboard.";

        // Short, readable explanation of an exception.
        public static string Why(Exception e)
        {
            while (e is AggregateException && e.InnerException != null) e = e.InnerException;
            // A null Message falls back to the exception type's name.
            string msg = e.Message ?? e.GetType().Name;
            // Known service errors are matched by substring and replaced with short, friendly
            // messages.
            if (msg == NotLinked || msg.Contains("cloud project") || msg.Contains("projectId") || msg.Contains("Project ID")) return NotLinked;
            if (msg.Contains("WRONG_USERNAME_PASSWORD") || msg.Contains("Invalid username or password")) return "Wrong name or password.";
            if (msg.Contains("USERNAME_ALREADY_EXISTS") || msg.Contains("already exists")) return "That name is taken - pick another.";
            if (msg.Contains("Too Many Requests") || msg.Contains("429")) return "The service is busy - try again in a moment.";
            // Keeps only the first line. A message that begins with a newline has nl == 0 and is
            // kept whole.
            int nl = msg.IndexOf('\n');
            if (nl > 0) msg = msg.Substring(0, nl);
            // Long messages are cut to 160 characters plus "...", so a 200-character message
            // becomes 163 characters.
            return msg.Length <= 160 ? msg : msg.Substring(0, 160) + "...";
        }

        // ---- sessions --------------------------------------------------------

        static bool Linked => !string.IsNullOrEmpty(Application.cloudProjectId);

        static async Task InitServices()
        {
            if (!Linked) throw new Exception(NotLinked);
            if (UnityServices.State != ServicesInitializationState.Initialized) await UnityServices.InitializeAsync();
            _ = I;
            _ = NetSession.Instance;
        }

        // Pre-checks so simple mistakes get a plain message instead of the raw
        // error service's one. The server still validates everything afterwards.
        public static string CheckName(string n)
        {
            // Length is measured after trimming, so "  ab  " fails as a two-character name.
            if (string.IsNullOrWhiteSpace(n) || n.Trim().Length < 3 || n.Trim().Length > 20) return "A name is 3 to 20 characters long.";
            string clean = n.Trim();
            // Only ASCII letters and digits plus . - @ _ are allowed. For example, "Zoë" is
            // rejected because ë is above 127, and "a b" is rejected for its space. A null return
            // means the name is acceptable.
            for (int k = 0; k < clean.Length; k++)
                if (!(char.IsLetterOrDigit(clean[k]) && clean[k] < 128) && clean[k] != '.' && clean[k] != '-' && clean[k] != '@' && clean[k] != '_')
                    return "Names use letters, digits and . - @ _ only (no spaces).";
            return null;
        }

        public static string CheckPassword(string p)
        {
            // Rejects a null password and any length outside 8 to 30.
            if (p == null || p.Length < 8 || p.Length > 30) return "A password is 8 to 30 characters long.";
            bool up = false, lo = false, digit = false, other = false;
            // Each character counts toward exactly one class, checked in this order, so anything
            // not upper, lower or a digit (a space included) counts as a symbol. "Abcdefg1" fails
            // for lack of a symbol; "Abcdef1!" passes.
            foreach (char c in p)
                if (char.IsUpper(c)) up = true; else if (char.IsLower(c)) lo = true; else if (char.IsDigit(c)) digit = true; else other = true;
            if (!(up && lo && digit && other)) return "A password needs a capital letter, a small letter, a digit and a symbol.";
            return null;
        }

        /// <summary>
        /// Async void: the outcome reaches the caller only through done. Any exception ends with
        /// done(false) and a friendly message from Why in StatusLog.
        /// </summary>
        public static async void Login(string user, string password, bool guest, Action<bool> done)
        {
            if (Busy) return; Busy = true; user = (user ?? "").Trim(); bool ok = false;
            try
            {
                // Guest names are only length-checked (2 to 20 after trimming). Registered names
                // must pass CheckName.
                if (guest) { if (user.Length < 2 || user.Length > 20) throw new Exception("A guest name is 2 to 20 characters long."); }
                else { string bad = CheckName(user); if (bad != null) throw new Exception(bad); }
                Say("Connecting to the Boneyards...");
                await InitServices();
                var auth = AuthenticationService.Instance;
                // Signs out any previous player first and clears the cached credentials, so a guest
                // never resumes an earlier player.
                if (auth.IsSignedIn) auth.SignOut(true);
                // Dropping the stored session token makes the anonymous sign-in create a fresh
                // player instead of restoring a cached one.
                if (guest && auth.SessionTokenExists) auth.ClearSessionToken();
                if (guest) await auth.SignInAnonymouslyAsync();
                else await auth.SignInWithUsernamePasswordAsync(user, password ?? "");
                // Runs only after the sign-in call succeeds, so Name and SignedIn never describe a
                // failed attempt.
                await SignedInAs(user, guest);
                ok = true;
            }
            catch (Exception ex) { Say(Why(ex)); }
            // Reached on both success and failure, so Busy is always released before the callback
            // runs.
            Busy = false; done?.Invoke(ok);
        }

        /// <summary>
        /// Checks the name and password locally first. The sign-up call also signs the new player
        /// in, and SignedInAs then records them as a non-guest.
        /// </summary>
        public static async void Register(string user, string password, Action<bool> done)
        {
            if (Busy) return; Busy = true; user = (user ?? "").Trim(); bool ok = false;
            try
            {
                string bad = CheckName(user); if (bad != null) throw new Exception(bad);
                bad = CheckPassword(password); if (bad != null) throw new Exception(bad);
                Say("Registering " + user + "...");
                await InitServices();
                var auth = AuthenticationService.Instance;
                if (auth.IsSignedIn) auth.SignOut(true);
                await auth.SignUpWithUsernamePasswordAsync(user, password);
                Say("Registered. Welcome to the Boneyards, " + user + ".");
                await SignedInAs(user, false);
                ok = true;
            }
            catch (Exception ex) { Say(Why(ex)); }
            Busy = false; done?.Invoke(ok);
        }

        /// <summary>
        /// Records the identity and saves the name and guest flag to PlayerPrefs. It then clears
        /// the old chat and starts the listing and the chat without waiting for either. StartChat
        /// catches its own errors, so a chat failure never turns a sign-in into a failure.
        /// </summary>
        static async Task SignedInAs(string user, bool guest)
        {
            Name = user; Guest = guest; SignedIn = true;
            myId = AuthenticationService.Instance.PlayerId;
            PlayerPrefs.SetString("TAK.BYUser", user); PlayerPrefs.SetInt("TAK.BYGuest", guest ? 1 : 0);
            Say("Signed in as " + user + (guest ? " (guest)" : "") + ".");
            RoomLog.Clear();
            RefreshBattles();
            StartChat();
            await Task.CompletedTask;
        }

        /// <summary>
        /// Leaves the battle listing, then logs out of Vivox, then signs out of Authentication.
        /// Each service call has its own try, so a failure in one still lets the later steps run.
        /// Passing false to SignOut keeps the cached credentials, unlike the SignOut(true) in
        /// Login.
        /// </summary>
        public static async void Logout()
        {
            LeaveBattle();
            Room = "";
            // UGS chat is separate from the sign in, so it has to be left on its own.
            try
            {
                if (ChatReady) await VivoxService.Instance.LogoutAsync();
            }
            catch (Exception ex) { Debug.LogWarning("[Online] Vivox logout: " + ex.Message); }
            ChatReady = false;
            try
            {
                if (UnityServices.State == ServicesInitializationState.Initialized && AuthenticationService.Instance.IsSignedIn)
                    AuthenticationService.Instance.SignOut(false);
            }
            catch (Exception ex) { Debug.LogWarning("[Online] Sign out: " + ex.Message); }
            // Clearing SignedIn stops both RefreshBattles and the periodic refresh in Update.
            SignedIn = false;
            Battles.Clear();
            Say("Signed out.");
        }

        // ---- chat ------------------------------------------------------------

        public static event Action LogChanged;

        /// <summary>
        /// Appends one chat line, drops the oldest past 300, and raises LogChanged after every
        /// line.
        /// </summary>
        public static void Log(string line)
        {
            RoomLog.Add(line);
            if (RoomLog.Count > 300) RoomLog.RemoveAt(0);
            LogChanged?.Invoke();
        }

        // Channel names must be short and made of letters/digits/underscore.
        static string Channel(string room)
        {
            // Maps a room to a channel id such as "Aramon Keep" -> "taks_aramon_keep". The same
            // mapping filters incoming messages, so joining and matching always agree.
            var sb = new StringBuilder("taks_");
            foreach (char c in room.ToLowerInvariant()) sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            return sb.ToString();
        }

        static string ChatName(string n)
        {
            var sb = new StringBuilder();
            // Because && binds tighter than ||, this keeps ASCII letters and digits plus '-' and
            // '.' and turns everything else into '_'. For example, "j@ne doe" becomes "j_ne_doe".
            foreach (char c in n) sb.Append(char.IsLetterOrDigit(c) && c < 128 || c == '-' || c == '.' ? c : '_');
            // An empty name becomes "Player".
            return sb.Length > 0 ? sb.ToString() : "Player";
        }

        /// <summary>
        /// Initializes Vivox once and attaches handlers once. It logs out any earlier Vivox login
        /// so the current Name becomes the display name, logs in, then enters the first room.
        /// </summary>
        static async Task StartChat()
        {
            ChatProblem = "";
            try
            {
                var v = VivoxService.Instance;
                if (v.InitializationState != VivoxInitializationState.Initialized) await v.InitializeAsync();
                if (!hooked)
                {
                    hooked = true;
                    v.ChannelMessageReceived += OnChannelMessage;
                    v.DirectedMessageReceived += OnDirectMessage;
                    // Arrival and departure notices are shown only for the current room's channel
                    // and never for the local player.
                    v.ParticipantAddedToChannel += (p) => { if (!p.IsSelf && p.ChannelName == Channel(Room)) Log(p.DisplayName + " has entered the room."); };
                    v.ParticipantRemovedFromChannel += (p) => { if (!p.IsSelf && p.ChannelName == Channel(Room)) Log(p.DisplayName + " has left the room."); };
                    v.ConnectionFailedToRecover += () => { ChatReady = false; ChatProblem = "The chat connection was lost."; Log(ChatProblem); };
                }
                // Room is reset here so JoinRoomAsync does not skip Rooms[0] as the room already
                // entered.
                if (v.IsLoggedIn) { ChatReady = false; await v.LogoutAsync(); Room = ""; }
                await v.LoginAsync(new LoginOptions { DisplayName = ChatName(Name) });
                ChatReady = true;
                await JoinRoomAsync(Rooms[0]);
            }
            catch (Exception ex)
            {
                ChatReady = false;
                // Any failure leaves ChatReady false. The battle listing does not depend on chat
                // and keeps working.
                ChatProblem = "Chat is unavailable: " + Why(ex) + " (turn on Vivox for this project in the Unity Cloud dashboard). Battles still work.";
                Log(ChatProblem);
            }
        }

        /// <summary>
        /// Fire-and-forget wrapper for UI callers; errors are logged by JoinRoomAsync itself.
        /// </summary>
        public static async void JoinRoom(string room) => await JoinRoomAsync(room);

        static async Task JoinRoomAsync(string room)
        {
            // Does nothing while chat is down or when the requested room is already the current
            // one.
            if (!ChatReady || room == Room) return;
            try
            {
                var v = VivoxService.Instance;
                // The old channel is left only if Vivox still lists it as active.
                if (!string.IsNullOrEmpty(Room) && v.ActiveChannels.ContainsKey(Channel(Room))) await v.LeaveChannelAsync(Channel(Room));
                // Room changes before the join completes, so messages from the new channel pass
                // the OnChannelMessage filter as soon as they arrive.
                Room = room;
                await v.JoinGroupChannelAsync(Channel(room), ChatCapability.TextOnly);
                Log("You have entered " + room + ".");
            }
            catch (Exception ex) { Log("Couldn't enter " + room + ": " + Why(ex)); }
        }

        // Who is in the current room (chat channel) right now.
        public static List<(string id, string name, bool me)> People()
        {
            // Returns an empty list when chat is down or no room is joined.
            var list = new List<(string, string, bool)>();
            if (!ChatReady || string.IsNullOrEmpty(Room)) return list;
            // Any error while reading participants returns whatever was collected before it.
            try
            {
                if (VivoxService.Instance.ActiveChannels.TryGetValue(Channel(Room), out var parts))
                    foreach (var p in parts) list.Add((p.PlayerId, p.DisplayName, p.IsSelf));
            }
            catch { }
            // Puts the local player first, then the rest by name, ignoring case.
            list.Sort((a, b) => a.Item3 != b.Item3 ? (a.Item3 ? -1 : 1) : string.Compare(a.Item2, b.Item2, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        public static async void SayInRoom(string text)
        {
            // Blank text is ignored. When chat is down, the reason is shown in place of the
            // message.
            if (string.IsNullOrWhiteSpace(text)) return;
            if (!ChatReady) { Log(string.IsNullOrEmpty(ChatProblem) ? "Chat is unavailable." : ChatProblem); return; }
            // Echoed locally at once because OnChannelMessage drops the player's own messages, so
            // the sender sees the line exactly once.
            Log(Name + ": " + text);
            try { await VivoxService.Instance.SendChannelTextMessageAsync(Channel(Room), text); }
            catch (Exception ex) { Log("(not sent: " + Why(ex) + ")"); }
        }

        // A message to one player, by their id (PlayerId), directly over Vivox -
        // it works no matter which room either of you is in.
        public static async void Page(string playerId, string name, string text)
        {
            // Needs both text and a target id. The local echo at 301 exists because
            // OnDirectMessage ignores self-sent pages.
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrEmpty(playerId)) return;
            if (!ChatReady) { Log("Pages need the chat service: " + ChatProblem); return; }
            Log("[Page to " + name + "] " + text);
            try { await VivoxService.Instance.SendDirectTextMessageAsync(playerId, text); }
            catch (Exception ex) { Log("(page not sent: " + Why(ex) + ")"); }
        }

        /// <summary>
        /// Shows other players' messages, and only those from the current room's channel.
        /// </summary>
        static void OnChannelMessage(VivoxMessage m)
        {
            if (m.FromSelf) return;
            if (m.ChannelName != Channel(Room)) return;
            Log(m.SenderDisplayName + ": " + m.MessageText);
        }
        /// <summary>
        /// Each page from another player is both logged and queued in Pages.
        /// </summary>
        static void OnDirectMessage(VivoxMessage m)
        {
            if (m.FromSelf) return;
            Log("[Page from " + m.SenderDisplayName + "] " + m.MessageText);
            Pages.Enqueue((m.SenderPlayerId, m.SenderDisplayName, m.MessageText));
        }

        // ---- battle listings -------------------------------------------------
        public class Battle
        {
            /// <summary>
            /// Filled from the session properties HostBattle publishes and Save updates.
            /// </summary>
            public string id, name, host, map, status, skill, gameType, progress;
            public int players, maxPlayers, open;
            public bool password, locked, monarchExpendable;
            /// <summary>
            /// A battle counts as started if its session is locked or its host reports "In
            /// progress".
            /// </summary>
            public bool InProgress => locked || status == "In progress";
        }
        /// <summary>
        /// Rebuilt wholesale by RefreshBattles and emptied by Logout.
        /// </summary>
        public static readonly List<Battle> Battles = new List<Battle>();
        public static bool InBattleSession => Session != null;
        /// <summary>
        /// The session this client created or joined. LeaveBattle sets it to null.
        /// </summary>
        public static ISession Session;
        /// <summary>
        /// Empty after a successful listing, or Why's message from the last failure.
        /// </summary>
        public static string ListProblem = "";
        /// <summary>
        /// Stamped with unscaled time after every refresh attempt, successful or not.
        /// </summary>
        public static float ListedAt = -100f;
        /// <summary>
        /// Prevents overlapping queries when Update and a UI refresh both fire.
        /// </summary>
        static bool listing;

        /// <summary>
        /// Fetches up to 100 sessions. If the query throws, the previous Battles list stays as it
        /// was and ListProblem explains why.
        /// </summary>
        public static async void RefreshBattles()
        {
            if (!SignedIn || listing) return;
            listing = true;
            try
            {
                var result = await MultiplayerService.Instance.QuerySessionsAsync(new QuerySessionsOptions { Count = 100 });
                Battles.Clear();
                foreach (var info in result.Sessions)
                {
                    var p = info.Properties;
                    // Returns "" for a missing key, a null property or a null value, so the
                    // parsing below never sees null.
                    string At(string k) => p != null && p.TryGetValue(k, out var prop) && prop != null ? prop.Value ?? "" : "";
                    // Hides listings whose "ver" differs from Net.Version, including listings
                    // without a version.
                    if (At("ver") != Net.Version) continue;     // a different game version has no room here
                    // "mon" counts as expendable unless it is exactly "0", so a missing value
                    // reads as true.
                    var b = new Battle
                    {
                        id = info.Id, name = info.Name, host = At("host"), map = At("map"),
                        status = At("status"), skill = At("skill"), gameType = At("type"), progress = At("prog"),
                        maxPlayers = info.MaxPlayers, open = info.AvailableSlots,
                        password = At("pw") == "1", locked = info.IsLocked,
                        monarchExpendable = At("mon") != "0"
                    };
                    // A missing or non-numeric "players" leaves the count at 0.
                    int.TryParse(At("players"), out b.players);
                    Battles.Add(b);
                }
                // Battles still forming come before those in progress; within each group, battles
                // sort by name, ignoring case.
                Battles.Sort((a, x) => a.InProgress != x.InProgress ? (a.InProgress ? 1 : -1)
                                                                    : string.Compare(a.name, x.name, StringComparison.OrdinalIgnoreCase));
                ListProblem = "";
            }
            catch (Exception ex) { ListProblem = Why(ex); }
            ListedAt = Time.unscaledTime;
            listing = false;
        }

        /// <summary>
        /// Leaves any current transport, clamps the size, reserves a Relay allocation, and starts
        /// NetSession as host on it. Only then does it publish a session carrying the join code.
        /// For example, maxPlayers 1 becomes 2.
        /// </summary>
        public static async void HostBattle(string gameName, string password, int maxPlayers, string skill, string gameType, bool monarchExpendable, bool army, Action<bool> done)
        {
            if (Busy) return; Busy = true; bool ok = false;
            try
            {
                if (Net.Active) NetSession.Instance.Leave();
                maxPlayers = Mathf.Clamp(maxPlayers, 2, Players.MaxPlayers);
                Say("Reserving a relay for the battle...");

                // Relay first: the join code has to exist before the listing mentions it.
                var alloc = await RelayService.Instance.CreateAllocationAsync(maxPlayers - 1);
                // The allocation just above reserves maxPlayers - 1 connections, one per guest.
                // Guests need this code to reach the host.
                string joinCode = await RelayService.Instance.GetJoinCodeAsync(alloc.AllocationId);

                // "dtls" makes the relay connection encrypted. HostRelay reports failure through
                // NetSession.LastError, which becomes the exception text.
                if (!NetSession.Instance.HostRelay(Name, gameName, password, AllocationUtils.ToRelayServerData(alloc, "dtls")))
                    throw new Exception(NetSession.LastError);
                NetLobby.HostSetOptions(monarchExpendable, army);
                // The relay code has Member visibility, so only players who have joined the
                // session can read it. Every other property is public for the browser.
                var options = new SessionOptions
                {
                    Name = gameName, MaxPlayers = maxPlayers, IsPrivate = false,
                    SessionProperties = new Dictionary<string, SessionProperty>
                    {
                        ["ver"]     = new SessionProperty(Net.Version, VisibilityPropertyOptions.Public),
                        ["relay"]   = new SessionProperty(joinCode, VisibilityPropertyOptions.Member),
                        ["host"]    = new SessionProperty(Name, VisibilityPropertyOptions.Public),
                        ["map"]     = new SessionProperty(MapNow(), VisibilityPropertyOptions.Public),
                        ["status"]  = new SessionProperty("Forming", VisibilityPropertyOptions.Public),
                        ["pw"]      = new SessionProperty(string.IsNullOrEmpty(password) ? "0" : "1", VisibilityPropertyOptions.Public),
                        ["skill"]   = new SessionProperty(skill ?? "", VisibilityPropertyOptions.Public),
                        ["type"]    = new SessionProperty(gameType ?? "", VisibilityPropertyOptions.Public),
                        ["mon"]     = new SessionProperty(monarchExpendable ? "1" : "0", VisibilityPropertyOptions.Public),
                        ["players"] = new SessionProperty("1", VisibilityPropertyOptions.Public),
                        ["prog"]    = new SessionProperty("", VisibilityPropertyOptions.Public),
                    }
                };
                Session = await MultiplayerService.Instance.CreateSessionAsync(options);
                // Clearing the last published stamp makes the next Update save fresh properties at
                // once.
                I.published = "";
                Say("Battle '" + gameName + "' is open.");
                ok = true;
            }
            catch (Exception ex)
            {
                // On failure the transport is shut down and Session is cleared, so no half-hosted
                // battle stays behind.
                Say("Couldn't host: " + Why(ex));
                NetSession.LastError = Why(ex);
                if (Net.Active) NetSession.Instance.Leave();
                Session = null;
            }
            Busy = false; done?.Invoke(ok);
        }

        /// <summary>
        /// Joins the session first, because only members can read its "relay" property, then joins
        /// that relay through NetSession with the password.
        /// </summary>
        public static async void JoinBattle(Battle b, string password, Action<bool> done)
        {
            if (Busy || b == null) return; Busy = true; bool ok = false;
            try
            {
                if (Net.Active) NetSession.Instance.Leave();
                Say("Joining '" + b.name + "'...");
                Session = await MultiplayerService.Instance.JoinSessionByIdAsync(b.id);
                // A session without a relay code can't be joined yet.
                if (Session.Properties == null || !Session.Properties.TryGetValue("relay", out var relay) || string.IsNullOrEmpty(relay.Value))
                    throw new Exception("The battle has no connection yet - try again.");
                var alloc = await RelayService.Instance.JoinAllocationAsync(relay.Value);
                if (!NetSession.Instance.JoinRelay(AllocationUtils.ToRelayServerData(alloc, "dtls"), Name, password ?? ""))
                    throw new Exception(NetSession.LastError);
                ok = true;
            }
            catch (Exception ex)
            {
                NetSession.LastError = Why(ex);
                Say("Couldn't join: " + Why(ex));
                // Leaves the session if it was joined before the failure.
                LeaveBattle();
            }
            Busy = false; done?.Invoke(ok);
        }

        public static async void LeaveBattle()
        {
            // Session is cleared before any await, so a repeated call or Update no longer acts on
            // this battle. A host deletes the listing for everyone; a guest just leaves it.
            var s = Session; Session = null;
            if (s == null) return;
            try
            {
                if (s.IsHost) { await s.AsHost().DeleteAsync(); return; }
                await s.LeaveAsync();
            }
            catch (Exception ex) { Debug.LogWarning("[Online] Leaving the battle listing: " + ex.Message); }
        }

        void Awake()
        {
            // Whenever the transport session ends, the listing is taken down or left as well.
            NetSession.SessionEnded += () => LeaveBattle();
        }

        /// <summary>
        /// Uses the loaded map's name, then the lobby map's file name without extension, then a
        /// fixed fallback. For example, a lobby map path ending in "Ridge.tnt" gives "Ridge".
        /// </summary>
        static string MapNow()
        {
            var m = Maps.MapLoader.Current;
            if (m != null) return m.name;
            string p = NetLobby.Map;
            return string.IsNullOrEmpty(p) ? "Test battlefield" : System.IO.Path.GetFileNameWithoutExtension(p);
        }

        // Full scoreboard for the in-progress listing: battle length, then each
        // human then each computer player as name~colour~kills~losses, '|'-joined.
        static string Progress()
        {
            // Example output: "312|Red~2~5~1|Computer~4~3~6", a battle 312 seconds long with two
            // players.
            var sb = new StringBuilder();
            sb.Append((long)(DateTime.UtcNow - battleStart).TotalSeconds);
            for (int p = 0; p < Players.MaxPlayers; p++)
                if (Players.Active(p))
                {
                    // AI seats show "Computer". Human seats use the lobby seat name when one
                    // exists, otherwise Players.NameOf.
                    string nm = Players.IsAI(p) ? "Computer" : p < NetLobby.Seats.Length && NetLobby.Seats[p].Human ? NetLobby.Seats[p].name : Players.NameOf(p);
                    // '|' and '~' are removed from names so that ReadProgress splits the fields
                    // correctly.
                    sb.Append('|').Append((nm ?? "").Replace("|", "").Replace("~", ""))
                      .Append('~').Append(Players.Slot(p).color)
                      .Append('~').Append(MatchStats.Kills[p])
                      .Append('~').Append(MatchStats.Losses[p]);
                }
            return sb.ToString();
        }

        /// <summary>
        /// Stamp of the listing state last saved. An empty value forces a save on the next eligible
        /// Update.
        /// </summary>
        string published = "";
        /// <summary>
        /// Set when Net.InBattle turns true; Progress measures battle length from it.
        /// </summary>
        static System.DateTime battleStart;
        bool wasInBattle;
        /// <summary>
        /// Unscaled-time deadlines for the next listing save and the next browser refresh.
        /// </summary>
        float nextSave, nextList;

        // ---- reading progress (shared with the listing view) -----------------

        // Progress string from Progress(): "secs|name~colour~kills~losses|...".
        // Returns the battle length in seconds and the scoreboard rows.
        public static (int secs, List<(string name, int color, int kills, int losses)> rows) ReadProgress(string prog)
        {
            // An empty or null string gives 0 seconds and no rows.
            var rows = new List<(string, int, int, int)>();
            if (string.IsNullOrEmpty(prog)) return (0, rows);
            var parts = prog.Split('|');
            // A non-numeric length reads as 0.
            int.TryParse(parts[0], out int secs);
            for (int i = 1; i < parts.Length; i++)
            {
                var f = parts[i].Split('~');
                // Entries with fewer than four fields are skipped and extra fields are ignored.
                // Unparseable numbers become 0.
                if (f.Length >= 4)
                {
                    int.TryParse(f[1], out int col); int.TryParse(f[2], out int ki); int.TryParse(f[3], out int lo);
                    rows.Add((f[0], col, ki, lo));
                }
            }
            return (secs, rows);
        }

        /// <summary>
        /// Tracks the start of a battle and, for a host, republishes the listing when it changes.
        /// Outside a battle, it refreshes the browser on a timer.
        /// </summary>
        void Update()
        {
            float now = Time.unscaledTime;
            bool playing = Net.InBattle;

            if (playing && !wasInBattle) { battleStart = System.DateTime.UtcNow; }
            wasInBattle = playing;
            // Only a client that hosts both the listing session and the NetSession game writes
            // properties.
            if (Session != null && Session.IsHost && Net.IsHost && now >= nextSave)
            {
                string status = playing ? "In progress" : "Forming";
                string prog = playing ? Progress() : "";
                // In battle, the stamp includes now / 20, which changes once every 20 seconds. For
                // example, every time from 60 s to 79.9 s falls in bucket 3, so the scoreboard is
                // re-saved about every 20 seconds even when nothing else changes.
                string stamp = status + "#" + MapNow() + "#" + NetLobby.PlayerCount + "#" + NetLobby.MonarchExpendable +
                               "#" + (playing ? ((int)(now / 20f)).ToString() : "");   // progress refreshes every 20 s in battle
                if (stamp != published)
                {
                    published = stamp;
                    Save(status, prog);
                    // After a save, the next one waits at least 4 seconds.
                    nextSave = now + 4f;
                }
            }
            // Only refresh the browser outside a battle.
            if (SignedIn && !Busy && now >= nextList && !Net.InBattle)
            {
                nextList = now + 8f;
                RefreshBattles();
            }
        }

        /// <summary>
        /// Sets five properties and sends them in a single save call. If anything fails, published
        /// is cleared so a later Update tries again.
        /// </summary>
        async void Save(string status, string prog)
        {
            var host = Session?.AsHost();
            if (host == null) return;
            try
            {
                host.SetProperty("status", new SessionProperty(status, VisibilityPropertyOptions.Public));
                host.SetProperty("map", new SessionProperty(MapNow(), VisibilityPropertyOptions.Public));
                host.SetProperty("players", new SessionProperty(NetLobby.PlayerCount.ToString(), VisibilityPropertyOptions.Public));
                host.SetProperty("mon", new SessionProperty(NetLobby.MonarchExpendable ? "1" : "0", VisibilityPropertyOptions.Public));
                host.SetProperty("prog", new SessionProperty(prog, VisibilityPropertyOptions.Public));
                await host.SavePropertiesAsync();
            }
            catch (Exception ex) { Debug.LogWarning("[Online] Updating the listing: " + ex.Message); published = ""; }
        }
    }
}
