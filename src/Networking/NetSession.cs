using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Networking.Transport.Relay;
using UnityEngine;

namespace TAKSuccessor.Networking
{
    /// <summary>
    ///   The Netcode host. One for the whole game - it's the thing that actually connects
    ///   to the other computer, hosts a battle, and picks up a battle when we're sent to one.
    ///
    ///   Over a direct connection:   host → Host(),  joiner → Join().
    ///   Over the internet:          host → HostRelay(),  joiner → JoinRelay().
    /// </summary>
    public class NetSession : MonoBehaviour
    {
        static NetSession instance;

        const int Port = Net.GamePort;

        public static NetSession Instance
        {
            get
            {
                if (instance == null)
                {
                    var go = new GameObject("TAK Network");
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<NetSession>();
                }
                return instance;
            }
        }

        NetworkManager nm;
        UnityTransport transport;

        /// <summary>
        ///   Set while the session goes through the relay rather than a direct connection.
        ///   HostRelay() and JoinRelay() set it; the end of a session clears it.
        /// </summary>
        public static bool ThroughRelay;

        /// <summary>
        ///   Set whenever the line drops or a session fails to start, for whoever is on
        ///   the menu to hear about.
        /// </summary>
        public static string LastError = "";

        /// <summary> Raised whenever the session ends, however it ended. </summary>
        public static event System.Action SessionEnded;

        void Awake()
        {
            nm = gameObject.AddComponent<NetworkManager>();
            transport = gameObject.AddComponent<UnityTransport>();

            if (nm.NetworkConfig == null) nm.NetworkConfig = new NetworkConfig();
            nm.NetworkConfig.NetworkTransport = transport;

            // The handshake is how a joiner reports the game version it was started from,
            // its name and the password, so the host can decide before letting it in.
            nm.NetworkConfig.ConnectionApproval = true;
            nm.NetworkConfig.EnableSceneManagement = false;   // there's only ever the one scene
            nm.NetworkConfig.PlayerPrefab = null;             // we make our own player object, if any

            nm.NetworkConfig.TickRate = 30;

            nm.NetworkConfig.ClientConnectionBufferTimeout = 15;

            nm.ConnectionApprovalCallback = Approve;
            nm.OnClientConnectedCallback += OnConnected;
            nm.OnClientDisconnectCallback += OnDisconnected;
            // Both stop events end in Ended, so the cleanup runs once the server or client stops,
            // whichever side we were.
            nm.OnServerStopped += _ => Ended();
            nm.OnClientStopped += _ => Ended();
        }

        /// <summary>
        ///   It's over - whether it was us leaving, the host going, or the line dying.
        ///   Every way out of a session passes the same place.
        /// </summary>
        void Ended()
        {
            discovery?.StopBroadcast();
            ThroughRelay = false;    // back to direct connections

            // The flag is read before it is cleared, so the log below can still tell whether a
            // battle was running.
            bool battle = Net.InBattle;
            // Clearing InBattle must happen before NetLobby.Reset, which runs with the battle
            // already over.
            Net.InBattle = false;   // before NetLobby's reset
            NetLobby.Reset();

            SessionEnded?.Invoke();
            if (battle) Debug.Log("[Net] Session ended during the battle.");
        }

        // -------------------------------------------------------- host

        public bool Host(string playerName, string gameName, string password)
        {
            LastError = "";
            NetLobby.BeginHosting(playerName, gameName, password);
            transport.SetConnectionData("0.0.0.0", (ushort)Port, "0.0.0.0");

            // The game's version rides the connection approval handshake, so it is checked
            // before anybody connects rather than when the first message arrives - a joiner
            // started from a different version never gets in, and never says a word.
            nm.NetworkConfig.ConnectionData = System.Text.Encoding.UTF8.GetBytes(Net.Version);

            // On failure the lobby state that BeginHosting set up is undone, so a second attempt
            // starts fresh.
            if (!nm.StartHost())
            {
                LastError = $"Couldn't host (is port {Port} in use?)";
                NetLobby.Reset();
                return false;
            }

            // The channel and handlers are registered only after the start succeeded, so a failed
            // start leaves none behind.
            Net.RegisterChannel();
            NetLobby.RegisterHandlers();
            // Only direct hosting announces itself on the LAN. HostRelay never starts the
            // broadcast.
            NetSession.Discovery.StartBroadcast();

            Debug.Log($"[Net] Hosting '{gameName}' on port {Port}.");
            return true;
        }

        // -------------------------------------------------------- join

        public bool Join(string address, string playerName, string password)
        {
            LastError = "";
            if (string.IsNullOrWhiteSpace(address)) { LastError = "No address."; return false; }
            address = address.Trim();

            // The transport wants a numeric address, so anything that isn't one is a
            // name, which is resolved the same way every other program on this
            // computer does.
            if (!System.Net.IPAddress.TryParse(address, out _))
            {
                // The first IPv4 address is used, since the host listens on IPv4; otherwise the first
                // resolved address. A name with no addresses throws on [0],
                // which the catch reports the same way as a failed lookup.
                try
                {
                    var all = System.Net.Dns.GetHostAddresses(address);
                    address = (System.Array.Find(all, a => a.AddressFamily ==
                        System.Net.Sockets.AddressFamily.InterNetwork) ?? all[0]).ToString();
                }
                catch { LastError = $"Can't find '{address}'."; return false; }
            }

            transport.SetConnectionData(address, (ushort)Port);

            // Everything the host needs in order to decide is in one payload, because
            // it is evaluated once per attempt and then the connection is over.
            nm.NetworkConfig.ConnectionData = System.Text.Encoding.UTF8.GetBytes(
                Net.Version + "\n" + playerName + "\n" + password);

            NetLobby.BeginJoining(playerName);

            if (!nm.StartClient())
            {
                LastError = "Couldn't start the connection.";
                NetLobby.Reset();
                return false;
            }
            Net.RegisterChannel();
            NetLobby.RegisterHandlers();
            Debug.Log($"[Net] Joining {address}:{Port} as {playerName}.");
            return true;
        }

        // -------------------------------------------------------- relay

        /// <summary>
        ///   Host a game on the relay instead of on our own address.
        ///
        ///   The connection out is a necessity - firewalls refuse connections in, not
        ///   connections out.
        /// </summary>
        public bool HostRelay(string playerName, string gameName, string password,
            RelayServerData relay)
        {
            LastError = "";
            NetLobby.BeginHosting(playerName, gameName, password);
            transport.SetRelayServerData(relay);

            nm.NetworkConfig.ConnectionData = System.Text.Encoding.UTF8.GetBytes(Net.Version);

            if (!nm.StartHost()) { LastError = "Couldn't start the battle on the relay."; NetLobby.Reset(); return false; }

            // ThroughRelay is set only after StartHost succeeds, so a failed relay start leaves it
            // false.
            ThroughRelay = true;
            Net.RegisterChannel();
            NetLobby.RegisterHandlers();

            Debug.Log($"[Net] Hosting '{gameName}' through the relay.");
            return true;
        }

        public bool JoinRelay(RelayServerData relay, string playerName, string password)
        {
            LastError = "";
            transport.SetRelayServerData(relay);

            nm.NetworkConfig.ConnectionData = System.Text.Encoding.UTF8.GetBytes(
                Net.Version + "\n" + playerName + "\n" + password);

            NetLobby.BeginJoining(playerName);

            if (!nm.StartClient()) { LastError = "Couldn't start the connection."; NetLobby.Reset(); return false; }
            ThroughRelay = true;
            Net.RegisterChannel();
            NetLobby.RegisterHandlers();
            Debug.Log($"[Net] Joining through the relay as {playerName}.");
            return true;
        }

        public void Leave()
        {
            // Shutdown is skipped when nothing is listening. In that case only the broadcast flag
            // is cleared here.
            if (nm != null && nm.IsListening) nm.Shutdown();
            discovery?.StopBroadcast();
        }

        // -------------------------------------------------------- the approval handshake

        /// <summary>
        ///   Runs on the host, once per connection attempt. Here we DECIDE: refuse them
        ///   with a word about why, or let them in.
        /// </summary>
        void Approve(NetworkManager.ConnectionApprovalRequest req,
                     NetworkManager.ConnectionApprovalResponse resp)
        {
            // Pending is false, so the decision below is final for this attempt and takes effect
            // when the method returns.
            resp.CreatePlayerObject = false;
            resp.Pending = false;

            // The host's own request - it's how a HOST comes to be on Netcode at all
            // (StartHost is a client connecting to itself), so it can't be turned away.
            // Only joiners' payloads are version\nname\npassword.
            if (req.ClientNetworkId == NetworkManager.ServerClientId)
            {
                resp.Approved = true;
                return;
            }

            // Joiners send version\nname\npassword. A null payload becomes empty text, so p[0] is
            // "" and the version check refuses it. Split always returns at least one element, so
            // p.Length < 1 never holds.
            string[] p = System.Text.Encoding.UTF8.GetString(req.Payload ?? new byte[0])
                                              .Split('\n');

            string refuse = null;
            // The order of checks decides which reason a joiner hears. A wrong version is reported
            // before a started battle, a wrong password, or a full game.
            if (p.Length < 1 || p[0] != Net.Version)
                refuse = "Different game version.";
            else if (Net.InBattle)
                refuse = "The battle has already started.";
            else if (!string.IsNullOrEmpty(NetLobby.Password)
                  && (p.Length < 3 || p[2] != NetLobby.Password))
                refuse = "Wrong password.";
            else if (!NetLobby.HasFreeSeat())
                refuse = "The game is full.";

            resp.Approved = refuse == null;
            resp.Reason = refuse ?? "";

            // The NAME belongs on the seat, and not on the message that asks for it: a
            // message still in flight keeps the name it was written with and lands on a
            // seat somebody else has since had.
            if (refuse == null)
                NetLobby.PendingName[req.ClientNetworkId] =
                    p.Length > 1 ? p[1] : "Player";
        }

        // -------------------------------------------------------- connections

        void OnConnected(ulong id)
        {
            // On the host every connection, including the host's own id, goes to HostPlayerJoined.
            // A client only logs its own arrival.
            if (nm.IsServer) { NetLobby.HostPlayerJoined(id); return; }
            if (id == nm.LocalClientId) Debug.Log("[Net] Connected to the host.");
        }

        void OnDisconnected(ulong id)
        {
            // On the host, a disconnect by the server's own id does not count as a player leaving.
            if (nm.IsServer) { if (id != NetworkManager.ServerClientId) NetLobby.HostPlayerLeft(id); return; }

            // A client's disconnect means the host has gone - or we never got there.
            // Netcode says why it let go, and that is what the player is told.
            string reason = nm.DisconnectReason;
            // Netcode's reason, such as the refusal text from Approve, wins. Otherwise an earlier
            // error is kept, and a generic message is written only when none exists.
            if (!string.IsNullOrEmpty(reason)) LastError = reason;
            else if (string.IsNullOrEmpty(LastError))
                LastError = Net.InBattle ? "Lost the connection to the host."
                                         : "Couldn't connect to the host.";
        }

        /// <summary>
        ///   Finding games has to happen before anyone has joined one, so it can't
        ///   live in NetLobby like the rest of the messages - it's a separate little
        ///   channel on its own port, and this is the part of NetSession that knows
        ///   about it.
        /// </summary>
        public Discovery Finder => discovery ??= new Discovery();
        Discovery discovery;
        void Update()
        {
            discovery?.Tick();

            // Keep running in the background while online, so nothing that waits on a tick
            // stalls while the window is behind another one. The player's own setting is
            // read once, before we have ever changed it.
            if (ownRunInBackground == null) ownRunInBackground = Application.runInBackground;
            // runInBackground is forced on while a session is active or the player is signed in.
            // Otherwise it goes back to the player's own setting.
            bool keep = Net.Active || Online.SignedIn || ownRunInBackground.Value;
            // The property is written only when it differs from the wanted value.
            if (Application.runInBackground != keep) Application.runInBackground = keep;
        }

        static bool? ownRunInBackground;

        void OnDestroy() => discovery?.Dispose();
        void OnApplicationQuit() => discovery?.Dispose();

        /// <summary>
        ///   Games on the local network, by UDP broadcast.
        ///
        ///   UDP can say something to everyone at once, which is exactly what finding
        ///   out "who's up" is. Broadcast reaches exactly the network it's plugged into,
        ///   and nobody else's.
        /// </summary>
        public class Discovery : System.IDisposable
        {
            const int DiscoveryPort = Net.DiscoveryPort;

            public class Game
            {
                public string address, name, host, map, status;
                public int players, seats;
                public bool monarchExpendable, password;
                public float seen;
            }
            public readonly System.Collections.Generic.List<Game> Games =
                new System.Collections.Generic.List<Game>();

            /// <summary>Where a hosted game announces itself: every machine on the local network,
            /// unless a setting points it elsewhere (the start points it at this machine).</summary>
            public static System.Net.IPAddress AnnounceTo = System.Net.IPAddress.Broadcast;

            System.Net.Sockets.UdpClient listener;
            System.Net.Sockets.UdpClient sender;
            float nextBroadcast;
            bool broadcasting;

            /// <summary>
            ///   A HOSTED game broadcasts itself.
            /// </summary>
            public static void StartBroadcast() => NetSession.Instance.Finder.broadcasting = true;
            public void StopBroadcast() => broadcasting = false;


            /// <summary>The listener is open on the network only while the menu is being looked
            /// at - not from the moment the game starts.</summary>
            public void Listen()
            {
                // A second call while the listener is already open changes nothing.
                if (listener != null) return;
                try
                {
                    listener = new System.Net.Sockets.UdpClient();
                    // ReuseAddress is set before Bind so that more than one process can bind the
                    // discovery port.
                    listener.Client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket,
                        System.Net.Sockets.SocketOptionName.ReuseAddress, true);
                    listener.Client.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Any,
                        DiscoveryPort));
                    listener.EnableBroadcast = true;
                }
                catch (System.Exception e)
                {
                    // Another copy is already listening on this computer - fine,
                    // it hears the same announcements and will list the same games.
                    Debug.LogWarning("[Net] Can't listen for LAN games: " + e.Message);
                    listener = null;
                }
            }

            public void StopListening()
            {
                listener?.Close(); listener = null;
                // The list is emptied along with the listener, so games found earlier don't appear
                // on the next look.
                Games.Clear();
            }

            public void Tick()
            {
                float now = Time.unscaledTime;

                if (broadcasting && now >= nextBroadcast
                 && Net.IsHost && !Net.InBattle)
                {
                    // One announcement goes out per second of unscaled time. Listeners drop a game
                    // after 4 seconds, so a game survives about three lost announcements.
                    nextBroadcast = now + 1f;   // a game forming needs hearing quickly
                    try
                    {
                        // The send socket is made once and reused until Dispose.
                        sender ??= new System.Net.Sockets.UdpClient { EnableBroadcast = true };
                        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(NetLobby.Announcement());
                        sender.Send(bytes, bytes.Length,
                                    new System.Net.IPEndPoint(AnnounceTo, DiscoveryPort));
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogWarning("[Net] LAN announcement failed: " + e.Message);
                    }
                }

                if (listener != null)
                {
                    try
                    {
                        // Every waiting datagram is drained in a single tick, so the queue doesn't
                        // build up between frames.
                        while (listener.Available > 0)
                        {
                            var from = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                            byte[] bytes = listener.Receive(ref from);
                            Heard(from.Address.ToString(),
                                  System.Text.Encoding.UTF8.GetString(bytes), now);
                        }
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogWarning("[Net] LAN listening: " + e.Message);
                    }

                    // Pruning runs only while listening. A game silent for over 4 seconds is
                    // removed.
                    Games.RemoveAll(g => now - g.seen > 4f);
                }
            }

            void Heard(string address, string text, float now)
            {
                // An announcement is version|name|host|map|players|seats|status|monarch|password.
                // Shorter messages, or ones from another version, are ignored.
                string[] p = text.Split('|');
                if (p.Length < 9 || p[0] != Net.Version) return;

                // Games are keyed by the sender's address, so a host's repeat announcements update
                // one entry. Two games on the same machine would overwrite each other.
                var g = Games.Find(x => x.address == address);
                if (g == null) { g = new Game { address = address }; Games.Add(g); }
                g.name    = p[1];
                g.host    = p[2];
                g.map     = p[3];
                // Unparsable counts become 0, because TryParse writes 0 when it fails.
                int.TryParse(p[4], out g.players);
                int.TryParse(p[5], out g.seats);
                g.status  = p[6];
                g.monarchExpendable = p[7] == "1";
                g.password          = p[8] == "1";
                g.seen = now;
            }

            public void Dispose()
            {
                listener?.Close(); listener = null;
                sender?.Close();   sender   = null;
            }
        }
    }
}
