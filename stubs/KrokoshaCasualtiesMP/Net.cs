// Stand-in for the multiplayer mod's network layer: client ids, the message handler tables, the
// writers and the sends of a session that runs in this process. Session.cs plays the other side.
using System;
using System.Collections.Generic;
using System.Linq;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace KrokoshaCasualtiesMP
{
    /// <summary>A player's network id.</summary>
    public struct knetid
    {
        public ushort id;

        public knetid(ushort id) => this.id = id;

        public static implicit operator ushort(knetid k) => k.id;

        public static implicit operator knetid(ushort id) => new knetid(id);

        public override string ToString() => id.ToString();
    }

    /// <summary>
    /// Messages: a ushort id, then the payload. The handlers of the server and of the client are
    /// kept by id; what goes to this process runs its handler at once, the rest goes to Session.Sent.
    /// </summary>
    public static class Net
    {
        private static Dictionary<ushort, KrokoshaScavMultiplayer.KrokoshaHandleNamedMessageDelegate> SERVER_MESSAGE_HANDLERS = new Dictionary<ushort, KrokoshaScavMultiplayer.KrokoshaHandleNamedMessageDelegate>();
        private static Dictionary<ushort, KrokoshaScavMultiplayer.KrokoshaHandleNamedMessageDelegate> CLIENT_MESSAGE_HANDLERS = new Dictionary<ushort, KrokoshaScavMultiplayer.KrokoshaHandleNamedMessageDelegate>();

        /// <summary>Client handlers that the host's own client skips.</summary>
        internal static readonly HashSet<ushort> ignoredOnHost = new HashSet<ushort>();

        public static bool running => KrokoshaScavMultiplayer.network_system_is_running;

        public static bool is_client => running && !KrokoshaScavMultiplayer.is_server;

        internal static void RegisterServerReceiver(ushort msgId, KrokoshaScavMultiplayer.KrokoshaHandleNamedMessageDelegate handler) =>
            SERVER_MESSAGE_HANDLERS[msgId] = handler;

        internal static void RegisterClientReceiver(ushort msgId, KrokoshaScavMultiplayer.KrokoshaHandleNamedMessageDelegate handler) =>
            CLIENT_MESSAGE_HANDLERS[msgId] = handler;

        public static NetDataWriter CreateWriter(ushort msgId)
        {
            var writer = new NetDataWriter();
            writer.Put(msgId);
            return writer;
        }

        /// <summary>To the server: this process's own when it hosts, else the remote host.</summary>
        public static void Client_Send(ref DeliveryMethod method, ref NetDataWriter writer)
        {
            if (!running || NetPlayer.LOCAL_PLAYER == null) return;
            if (KrokoshaScavMultiplayer.is_server) Receive(true, NetPlayer.LOCAL_PLAYER.clientId, writer.CopyData());
            else Session.Sent.Add(new SentMessage(Session.HostId, method, writer.CopyData()));
        }

        /// <summary>From the server to the given clients: the local one runs its handler, remote ones are sent.</summary>
        public static void Server_SendToClients(ref DeliveryMethod method, ref NetDataWriter writer, ref IEnumerable<knetid> clients)
        {
            if (!running || !KrokoshaScavMultiplayer.is_server || clients == null) return;
            foreach (knetid client in clients.ToArray())
            {
                if (NetPlayer.LOCAL_PLAYER != null && client.id == NetPlayer.LOCAL_PLAYER.clientId.id)
                    Receive(false, NetPlayer.LOCAL_PLAYER.clientId, writer.CopyData());
                else if (NetPlayer.ClientIdToPlayerDict.ContainsKey(client))
                    Session.Sent.Add(new SentMessage(client, method, writer.CopyData()));
            }
        }

        /// <summary>Runs the handler of a message that reached this process's server or client.</summary>
        internal static void Receive(bool toServer, knetid sender, byte[] data)
        {
            NetDataReader reader = new NetDataReader(data);
            ushort msgId = reader.GetUShort();
            var handlers = toServer ? SERVER_MESSAGE_HANDLERS : CLIENT_MESSAGE_HANDLERS;
            if (!handlers.TryGetValue(msgId, out var handler))
            {
                Debug.LogWarning($"No {(toServer ? "server" : "client")} handler for message {msgId}");
                return;
            }
            if (!toServer && KrokoshaScavMultiplayer.is_server && ignoredOnHost.Contains(msgId)) return;
            try
            {
                handler(sender, ref reader);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    /// <summary>The delivery the mod sends with.</summary>
    public static class DS
    {
        public static DeliveryMethod RELIABLE = DeliveryMethod.ReliableOrdered;
    }

    /// <summary>Strings (long ones when large) and ids on the wire.</summary>
    public static class MyLiteNetLibExtensions
    {
        public static void Put(this NetDataWriter writer, string value, bool large)
        {
            if (large) writer.PutLargeString(value);
            else writer.Put(value);
        }

        public static void Get(this NetDataReader reader, out string value, bool large) =>
            value = large ? reader.GetLargeString() : reader.GetString();

        public static void Get(this NetDataReader reader, out knetid value) => value = new knetid(reader.GetUShort());
    }

    /// <summary>The server's side: its receivers, its clients and its measures (updated each frame).</summary>
    public static class ServerMain
    {
        public static double AVERAGE_PING;
        public static int CURRENT_TPS;
        public static int CURRENT_FPS;
        public static int AVG_CONNECTION_QUALITY = 100;

        public static void RegisterServerReceiver(ushort msgId, KrokoshaScavMultiplayer.KrokoshaHandleNamedMessageDelegate handler) =>
            Net.RegisterServerReceiver(msgId, handler);

        /// <summary>Every player's id, the host's own first.</summary>
        internal static List<knetid> AllClientIds => NetPlayer.ClientIdToPlayerDict.Keys.OrderBy(k => k.id).ToList();

        /// <summary>The remote clients of this host.</summary>
        public static List<knetid> AllClientIdsExceptHost =>
            KrokoshaScavMultiplayer.is_server ? AllClientIds.Where(k => NetPlayer.LOCAL_PLAYER == null || k.id != NetPlayer.LOCAL_PLAYER.clientId.id).ToList() : new List<knetid>();
    }

    /// <summary>The client's side: its receivers and what it measures of the server.</summary>
    public static class ClientMain
    {
        public static int LOCAL_PING;
        public static int SERVER_TPS;
        public static int SERVER_FPS;
        public static int MY_CONNECTION_QUALITY = 100;

        public static void RegisterClientReceiver(ushort msgId, KrokoshaScavMultiplayer.KrokoshaHandleNamedMessageDelegate handler, bool ignorehost)
        {
            Net.RegisterClientReceiver(msgId, handler);
            if (ignorehost) Net.ignoredOnHost.Add(msgId);
            else Net.ignoredOnHost.Remove(msgId);
        }
    }
}
