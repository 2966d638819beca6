// Stand-in for the Netcode for GameObjects and Unity Transport packages (Unity.Netcode,
// Unity.Netcode.Transports.UTP, Unity.Networking.Transport.Relay): the members that src/ calls.
// Named messages go between processes over TCP. Every frame on the wire is
// [int32 length][byte kind][body], length counting kind + body, numbers little-endian:
// Hello (joiner's ConnectionData), Welcome (ulong client id), Bye (UTF-8 reason),
// Named (ushort name length, UTF-8 name, message bytes), Ping/Pong (long timestamp).
// Socket threads fill a queue; NetworkManager empties it on the main thread each frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Unity.Collections;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Unity.Networking.Transport.Relay
{
    /// <summary>Where the relay stand-in's host listens and its joiners connect.</summary>
    public struct RelayServerData
    {
        internal readonly string Address;
        internal readonly ushort Port;
        internal RelayServerData(string address, ushort port) { Address = address; Port = port; }
    }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { ReliableFragmentedSequenced }

    public abstract class NetworkTransport : MonoBehaviour { }

    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public bool ConnectionApproval;
        public byte[] ConnectionData = new byte[0];
        public bool EnableSceneManagement = true;
        /// <summary>
        /// This stub never spawns a player object, so PlayerPrefab and CreatePlayerObject have no
        /// effect here, unlike Netcode, which spawns PlayerPrefab for an approved client whose
        /// response asks for one.
        /// </summary>
        public GameObject PlayerPrefab;
        public uint TickRate = 30;
        /// <summary>
        /// Never read by this stub, so an approval left Pending waits with no time limit; Netcode
        /// drops a client whose connection is not approved within this many seconds.
        /// </summary>
        public int ClientConnectionBufferTimeout = 10;
    }

    /// <summary>The bytes and position a writer or reader works on; copies of the struct share it.</summary>
    sealed class NetBytes { internal byte[] Data; internal int Pos, End; }

    public struct FastBufferWriter : IDisposable
    {
        readonly NetBytes b;
        readonly int max;

        /// <summary>Grows as it is written, up to maxSize when one at least size is given.</summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            b = new NetBytes { Data = new byte[Math.Max(size, 16)] };
            // Here a maxSize below size, the default -1 included, lets the buffer grow without
            // limit; Netcode's writer then keeps to size and throws on a write past it.
            max = maxSize >= size ? maxSize : int.MaxValue;
        }

        internal ReadOnlySpan<byte> Written => b?.Data == null
            ? throw new ObjectDisposedException(nameof(FastBufferWriter)) : b.Data.AsSpan(0, b.Pos);

        Span<byte> Take(int n)
        {
            if (b?.Data == null) throw new ObjectDisposedException(nameof(FastBufferWriter));
            if (b.Pos + n > max) throw new OverflowException("Writing past the end of the buffer");
            if (b.Pos + n > b.Data.Length) Array.Resize(ref b.Data, Math.Max(b.Data.Length * 2, b.Pos + n));
            var s = b.Data.AsSpan(b.Pos, n);
            b.Pos += n;
            return s;
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
            => MemoryMarshal.Write(Take(Unsafe.SizeOf<T>()), in value);

        /// <summary>uint count of characters, then one byte (Latin-1) or two (UTF-16) each.</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            WriteValueSafe((uint)s.Length);
            if (oneByteChars) Encoding.Latin1.GetBytes(s, Take(s.Length));
            else MemoryMarshal.AsBytes(s.AsSpan()).CopyTo(Take(s.Length * 2));
        }

        public void Dispose() { if (b != null) b.Data = null; }
    }

    public struct FastBufferReader
    {
        readonly NetBytes b;

        internal FastBufferReader(byte[] data, int offset) { b = new NetBytes { Data = data, Pos = offset, End = data.Length }; }

        ReadOnlySpan<byte> Take(int n)
        {
            if (b == null || n < 0 || b.Pos + n > b.End) throw new OverflowException("Reading past the end of the buffer");
            var s = b.Data.AsSpan(b.Pos, n);
            b.Pos += n;
            return s;
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
            => value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint n);
            s = oneByteChars ? Encoding.Latin1.GetString(Take((int)n))
                             : new string(MemoryMarshal.Cast<byte, char>(Take((int)n * 2)));
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager nm;
        internal readonly Dictionary<string, HandleNamedMessageDelegate> Handlers = new();
        internal CustomMessagingManager(NetworkManager nm) { this.nm = nm; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => Handlers[name] = callback;

        /// <summary>Every delivery is reliable and in order (TCP).</summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery) => nm.SendNamed(messageName, clientId, messageStream.Written);
    }

    public class NetworkManager : MonoBehaviour, IStandInTick
    {
        public struct ConnectionApprovalRequest { public byte[] Payload; public ulong ClientNetworkId; }
        public class ConnectionApprovalResponse { public bool Approved, CreatePlayerObject, Pending; public string Reason; }

        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback, OnClientDisconnectCallback;
        /// <summary>Raised by Shutdown and by a lost connection; a host raises both (client first).</summary>
        public event Action<bool> OnClientStopped, OnServerStopped;

        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// <summary>On a client: the reason the host gave when it refused or dropped us.</summary>
        public string DisconnectReason { get; private set; } = "";
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        /// <summary>On the host: every approved client, the host's own 0 first.</summary>
        public IReadOnlyList<ulong> ConnectedClientsIds => clients;

        readonly List<ulong> clients = new();
        readonly List<(ulong id, ConnectionApprovalResponse resp)> pending = new();
        UnityTransport transport;
        bool welcomed;   // a client the host has approved

        internal const byte Connected = 0, Hello = 1, Welcome = 2, Bye = 3, Named = 4, Lost = 255;

        void Awake() { if (Singleton == null) Singleton = this; }

        void OnDestroy()
        {
            Shutdown();
            if (Singleton == this) Singleton = null;
        }

        /// <summary>Listens, then approves itself as client 0 (the callback sees its ConnectionData).</summary>
        public bool StartHost()
        {
            if (!Begin(true)) return false;
            Approve(ServerClientId, NetworkConfig.ConnectionData);
            return IsListening;
        }

        /// <summary>True once the connection is under way; the outcome comes as callbacks.</summary>
        public bool StartClient() => Begin(false);

        bool Begin(bool server)
        {
            if (IsListening) { Debug.LogWarning("[Netcode] Already running: Shutdown first."); return false; }
            transport = NetworkConfig?.NetworkTransport as UnityTransport;
            if (transport == null) { Debug.LogError("[Netcode] NetworkConfig.NetworkTransport is not a UnityTransport."); return false; }
            if (!(server ? transport.StartServer() : transport.StartClient())) return false;
            Singleton = this;
            IsServer = server;
            IsListening = true;
            LocalClientId = ServerClientId;
            DisconnectReason = "";
            welcomed = false;
            clients.Clear();
            pending.Clear();
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        /// <summary>Host only: tells the client why, then lets it go.</summary>
        public void DisconnectClient(ulong clientId, string reason)
        {
            if (!IsServer || clientId == ServerClientId) { Debug.LogWarning("[Netcode] Only the host disconnects clients."); return; }
            transport.Send(clientId, Bye, Encoding.UTF8.GetBytes(reason ?? ""));
            transport.Disconnect(clientId);
            pending.RemoveAll(p => p.id == clientId);
            if (clients.Remove(clientId)) OnClientDisconnectCallback?.Invoke(clientId);
        }

        /// <summary>Closes every connection at once and raises the stopped callbacks.</summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            // This stub ignores discardMessageQueue and stops everything before returning; Netcode
            // only marks the shutdown here and completes it in a later update.
            if (!IsListening) return;
            bool wasServer = IsServer;
            IsListening = IsServer = welcomed = false;
            transport.Shutdown();
            clients.Clear();
            pending.Clear();
            OnClientStopped?.Invoke(wasServer);
            if (wasServer) OnServerStopped?.Invoke(true);
        }

        void Approve(ulong id, byte[] payload)
        {
            var resp = new ConnectionApprovalResponse { Approved = true };
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
            {
                resp.Approved = false;
                ConnectionApprovalCallback(new ConnectionApprovalRequest { ClientNetworkId = id, Payload = payload }, resp);
            }
            if (resp.Pending) pending.Add((id, resp)); else Decide(id, resp);
        }

        void Decide(ulong id, ConnectionApprovalResponse resp)
        {
            if (resp.Approved)
            {
                clients.Add(id);
                if (id != ServerClientId) transport.Send(id, Welcome, BitConverter.GetBytes(id));
                OnClientConnectedCallback?.Invoke(id);
            }
            else if (id == ServerClientId) { Debug.LogWarning("[Netcode] The host refused its own connection."); Shutdown(); }
            else
            {
                transport.Send(id, Bye, Encoding.UTF8.GetBytes(resp.Reason ?? ""));
                transport.Disconnect(id);
            }
        }

        internal void SendNamed(string name, ulong to, ReadOnlySpan<byte> data)
        {
            if (!IsListening || (IsServer ? !clients.Contains(to) : !welcomed || to != ServerClientId)) return;
            byte[] n = Encoding.UTF8.GetBytes(name), body = new byte[2 + n.Length + data.Length];
            BitConverter.TryWriteBytes(body, (ushort)n.Length);
            n.CopyTo(body, 2);
            data.CopyTo(body.AsSpan(2 + n.Length));
            transport.Send(to, Named, body);
        }

        /// <summary>Each frame: settle approvals no longer pending, then hand on what arrived.</summary>
        void IStandInTick.Tick()
        {
            for (int i = 0; i < pending.Count; i++)
                if (!pending[i].resp.Pending) { var p = pending[i]; pending.RemoveAt(i--); Decide(p.id, p.resp); }
            while (IsListening && transport.Poll(out var e)) Handle(e.id, e.kind, e.body);
        }

        void Handle(ulong id, byte kind, byte[] body)
        {
            switch (kind)
            {
                case Connected:
                    if (!IsServer) transport.Send(ServerClientId, Hello, NetworkConfig.ConnectionData ?? new byte[0]);
                    break;
                case Hello:
                    if (IsServer && !clients.Contains(id) && !pending.Exists(p => p.id == id)) Approve(id, body);
                    break;
                case Welcome:
                    if (IsServer) break;
                    welcomed = true;
                    LocalClientId = BitConverter.ToUInt64(body);
                    OnClientConnectedCallback?.Invoke(LocalClientId);
                    break;
                case Bye:
                    if (!IsServer) DisconnectReason = Encoding.UTF8.GetString(body);
                    break;
                case Named:
                    if (IsServer ? !clients.Contains(id) : !welcomed) break;
                    int n = BitConverter.ToUInt16(body);
                    if (CustomMessagingManager.Handlers.TryGetValue(Encoding.UTF8.GetString(body, 2, n), out var h))
                        try { h(IsServer ? id : ServerClientId, new FastBufferReader(body, 2 + n)); }
                        catch (Exception ex) { Debug.LogException(ex); }
                    break;
                case Lost:
                    if (IsServer)
                    {
                        pending.RemoveAll(p => p.id == id);
                        if (clients.Remove(id)) OnClientDisconnectCallback?.Invoke(id);
                    }
                    else
                    {
                        OnClientDisconnectCallback?.Invoke(LocalClientId);
                        Shutdown();
                    }
                    break;
            }
        }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    using Unity.Networking.Transport.Relay;

    /// <summary>
    ///   TCP in place of Unity Transport. The host listens (accept thread); each connection has a
    ///   reader thread that answers pings itself and queues everything else for the main thread.
    ///   Host connections are numbered 1, 2, ... (their client ids); a client's one connection is 0.
    /// </summary>
    public class UnityTransport : NetworkTransport
    {
        const byte Ping = 5, Pong = 6;

        string address = "127.0.0.1", listenAddress;
        ushort port = 7777;
        Session session;

        sealed class Conn
        {
            internal NetworkStream Stream;
            internal readonly object Lock = new();
            internal volatile int Rtt;
            internal bool Ending;   // the host has said goodbye: nothing more is written
            internal void Close() { try { Stream.Socket.Close(); } catch (Exception) { } }
        }

        sealed class Session
        {
            internal bool Server;
            internal volatile bool Closed;
            internal TcpListener Listener;
            internal Timer Pinger;
            internal readonly ConcurrentDictionary<ulong, Conn> Conns = new();
            internal readonly ConcurrentQueue<(ulong id, byte kind, byte[] body)> Inbox = new();

            internal void Close()
            {
                Closed = true;
                lock (Live) Live.Remove(this);
                Pinger?.Dispose();
                try { Listener?.Stop(); } catch (Exception) { }
                foreach (var c in Conns.Values) c.Close();
            }
        }

        static readonly HashSet<Session> Live = new();
        static UnityTransport()
        {
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { Session[] all; lock (Live) all = [.. Live]; foreach (var s in all) s.Close(); };
        }

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            address = ipv4Address;
            this.port = port;
            this.listenAddress = listenAddress;
        }

        /// <summary>The relay stand-in hands out the host's own address and port.</summary>
        public void SetRelayServerData(RelayServerData serverData) => SetConnectionData(serverData.Address, serverData.Port, serverData.Address);

        /// <summary>Milliseconds of the last ping's round trip (at least 1); 0 before one came back.</summary>
        public ulong GetCurrentRtt(ulong clientId)
            => session != null && session.Conns.TryGetValue(clientId, out var c) ? (ulong)c.Rtt : 0;

        internal bool StartServer()
        {
            string at = listenAddress ?? address;
            var s = new Session { Server = true };
            try { s.Listener = new TcpListener(IPAddress.Parse(at), port); s.Listener.Start(); }
            catch (Exception e)
            {
                Debug.LogWarning($"[Transport] Can't listen on {at}:{port}: {e.Message}");
                s.Listener?.Stop();
                return false;
            }
            Begin(s);
            Run(() =>
            {
                ulong next = 0;
                try
                {
                    while (true) { var sock = s.Listener.AcceptSocket(); ulong id = ++next; Run(() => Open(s, id, sock)); }
                }
                catch (Exception) { }   // the listener was stopped
            });
            return true;
        }

        internal bool StartClient()
        {
            if (!IPAddress.TryParse(address, out var ip)) { Debug.LogWarning($"[Transport] Not an address: {address}"); return false; }
            var s = new Session();
            Begin(s);
            Run(() =>
            {
                var sock = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try { sock.Connect(ip, port); }
                catch (Exception e)
                {
                    sock.Dispose();
                    Debug.LogWarning($"[Transport] Can't connect to {ip}:{port}: {e.Message}");
                    if (!s.Closed) s.Inbox.Enqueue((0, NetworkManager.Lost, null));
                    return;
                }
                Open(s, 0, sock);
            });
            return true;
        }

        void Begin(Session s)
        {
            session?.Close();
            session = s;
            lock (Live) Live.Add(s);
            s.Pinger = new Timer(_ =>
            {
                foreach (var c in s.Conns.Values) Write(c, Ping, BitConverter.GetBytes(Stopwatch.GetTimestamp()));
            }, null, 0, 1000);
        }

        static void Run(Action a) => new Thread(() => a()) { IsBackground = true, Name = "Transport" }.Start();

        /// <summary>Reads frames until the connection ends, then reports it lost.</summary>
        static void Open(Session s, ulong id, Socket sock)
        {
            sock.NoDelay = true;
            sock.SendTimeout = 5000;   // a peer that stops reading is dropped rather than stalling the frame
            var c = new Conn { Stream = new NetworkStream(sock, true) };
            s.Conns[id] = c;
            if (s.Closed) c.Close();
            s.Inbox.Enqueue((id, NetworkManager.Connected, null));
            try
            {
                Write(c, Ping, BitConverter.GetBytes(Stopwatch.GetTimestamp()));   // a first round trip at once
                var head = new byte[4];
                while (true)
                {
                    c.Stream.ReadExactly(head);
                    int n = BitConverter.ToInt32(head);
                    if (n < 1 || n > 64 << 20) throw new InvalidOperationException("bad frame length " + n);
                    var frame = new byte[n];
                    c.Stream.ReadExactly(frame);
                    byte[] body = frame[1..];
                    if (frame[0] == Ping) Write(c, Pong, body);
                    else if (frame[0] == Pong)
                        c.Rtt = Math.Max(1, (int)Math.Ceiling(Stopwatch.GetElapsedTime(BitConverter.ToInt64(body)).TotalMilliseconds));
                    else s.Inbox.Enqueue((id, frame[0], body));
                }
            }
            catch (Exception) { }   // closed by either side
            c.Close();
            s.Conns.TryRemove(new KeyValuePair<ulong, Conn>(id, c));
            if (!s.Closed) s.Inbox.Enqueue((id, NetworkManager.Lost, null));
        }

        static void Write(Conn c, byte kind, ReadOnlySpan<byte> body)
        {
            var f = new byte[5 + body.Length];
            BitConverter.TryWriteBytes(f, 1 + body.Length);
            f[4] = kind;
            body.CopyTo(f.AsSpan(5));
            lock (c.Lock)
                try { if (!c.Ending) c.Stream.Write(f); }
                catch (Exception) { c.Close(); }
        }

        internal bool Poll(out (ulong id, byte kind, byte[] body) e)
        {
            e = default;
            return session != null && session.Inbox.TryDequeue(out e);
        }

        /// <summary>The host's sends to itself (client 0) come back through its own queue.</summary>
        internal void Send(ulong id, byte kind, ReadOnlySpan<byte> body)
        {
            if (session == null) return;
            if (session.Server && id == NetworkManager.ServerClientId) session.Inbox.Enqueue((id, kind, body.ToArray()));
            else if (session.Conns.TryGetValue(id, out var c)) Write(c, kind, body);
        }

        /// <summary>Ends our side after what was sent; the reader closes when the other side does.</summary>
        internal void Disconnect(ulong id)
        {
            if (session == null || !session.Conns.TryGetValue(id, out var c)) return;
            lock (c.Lock)
                try { c.Ending = true; c.Stream.Socket.Shutdown(SocketShutdown.Send); }
                catch (Exception) { c.Close(); }
        }

        internal void Shutdown()
        {
            session?.Close();
            session = null;
        }
    }
}
