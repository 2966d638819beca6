using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using TAKSuccessor.Units;

namespace TAKSuccessor.Networking
{
    /// <summary>
    /// Multiplayer: host-authoritative, Warcraft-III style. No game ticks
    /// between machines; the host runs the one simulation and every other
    /// client replays the orders it is sent.
    ///
    /// Wire format is hand-rolled (FastBufferWriter) on ONE custom message
    /// channel, not netcode ServerRpc/ClientRpc code generation, so every byte
    /// stays under the host's control.
    /// </summary>
    public static class Net
    {
        public const int GamePort = 7777;
        public const int DiscoveryPort = 47778;

        /// <summary>
        /// What both machines must agree on before they may fight: the protocol tag
        /// and the build.
        /// </summary>
        static string version;
        /// <summary>
        /// Application.version is read once and cached; both sides compare this whole string.
        /// </summary>
        public static string Version => version ??= "TAKS-1-" + Application.version;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void ReadVersion() { version = null; _ = Version; }

        /// <summary>Host/Starter: the game sim is advancing. Client: a batch is being applied.</summary>
        public static bool InBattle;

        /// <summary>Client during a batch: this machine's faction is being driven by the host's orders.</summary>
        public static bool Puppet;

        /// <summary>Host: an order batch is under way whose unit targets must resolve from the wire, not the display.</summary>
        public static bool Watching;

        // ------------------------------------------------------------------
        // Packet types (the first byte of every packet).

        public enum Msg : byte
        {
            /// <summary>
            /// Values are fixed on the wire; reordering or inserting a member changes every byte
            /// after it and breaks older peers.
            /// </summary>
            Lobby = 1, LobbyRequest, Chat, Start, Kick,            // 1..5
            Order = 10,                                            // client -> host
            Spawn, Snapshot, Death, Event, Outcome, Remove,        // host  -> client
        }

        static NetworkManager NM => NetworkManager.Singleton;
        public static bool Active => NM != null && NM.IsListening;
        public static bool IsHost => Active && NM.IsServer;
        public static bool IsClient => Active && !NM.IsServer;

        /// <summary>True where gameplay decisions may be made (host or offline).</summary>
        public static bool Authority => !IsClient;

        /// <summary>Local client id, 0 offline.</summary>
        public static ulong LocalId => Active ? NM.LocalClientId : 0;

        // ------------------------------------------------------------------
        // Packets

        public delegate void Handler(ulong sender, FastBufferReader r);
        static readonly Dictionary<Msg, Handler> handlers = new();

        /// <summary>Register a receiver for one packet type (first byte).</summary>
        public static void On(Msg kind, Handler h) => handlers[kind] = h;

        /// <summary>Single inbound path for the one custom message channel.</summary>
        internal static void Dispatch(ulong sender, FastBufferReader r)
        {
            // An unknown type byte is ignored silently, so a newer peer's packets do not break
            // this one.
            r.ReadValueSafe(out byte kind);
            if (handlers.TryGetValue((Msg)kind, out var h))
            {
                // A handler that throws is logged and the packet dropped, so one bad packet cannot
                // take down the message channel.
                try { h(sender, r); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>Starts a packet with its type byte.</summary>
        public static FastBufferWriter Begin(Msg kind, int size = 256)
        {
            // Allocator.Temp memory lasts only this frame; the caller should send and dispose the
            // writer before the frame ends.
            var w = new FastBufferWriter(size, Allocator.Temp);
            byte k = (byte)kind;
            w.WriteValueSafe(in k);
            return w;
        }

        const string Channel = "TAK";

        public static void SendToHost(FastBufferWriter w)
        {
            if (!IsClient) return;
            NM.CustomMessagingManager.SendNamedMessage(Channel, NetworkManager.ServerClientId,
                w, NetworkDelivery.ReliableFragmentedSequenced);
        }

        public static void SendToAll(FastBufferWriter w, ulong except = ulong.MaxValue)
        {
            if (!IsHost) return;
            foreach (var c in NM.ConnectedClientsIds)
            {
                // The host is skipped because it already ran the simulation locally; except is
                // used to leave out the client that sent the original packet.
                if (c == NetworkManager.ServerClientId || c == except) continue;
                NM.CustomMessagingManager.SendNamedMessage(Channel, c,
                    w, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        public static void Send(ulong client, FastBufferWriter w)
        {
            if (!IsHost || client == NetworkManager.ServerClientId) return;
            NM.CustomMessagingManager.SendNamedMessage(Channel, client,
                w, NetworkDelivery.ReliableFragmentedSequenced);
        }

        /// <summary>
        /// Register the ONE custom message channel; every packet arrives through
        /// Dispatch.
        /// </summary>
        internal static void RegisterChannel()
        {
            NM.CustomMessagingManager.RegisterNamedMessageHandler(Channel,
                (ulong sender, FastBufferReader reader) => Dispatch(sender, reader));
        }

        // Strings: length-prefixed, two bytes a character.
        public static void Write(ref FastBufferWriter w, string s)
        {
            // Null is sent as an empty string, so a null comes back as empty on the reading side.
            w.WriteValueSafe(s ?? "", oneByteChars: false);
        }

        public static string ReadString(ref FastBufferReader r)
        {
            r.ReadValueSafe(out string s, oneByteChars: false);
            return s;
        }

        public static void Write(ref FastBufferWriter w, Vector3 v)
        {
            w.WriteValueSafe(in v.x); w.WriteValueSafe(in v.y); w.WriteValueSafe(in v.z);
        }

        public static Vector3 ReadVector(ref FastBufferReader r)
        {
            r.ReadValueSafe(out float x); r.ReadValueSafe(out float y); r.ReadValueSafe(out float z);
            return new Vector3(x, y, z);
        }

        // Which faction this machine drives.
        public static int LocalFaction = 0;
    }
}
