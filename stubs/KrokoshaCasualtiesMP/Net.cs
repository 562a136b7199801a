// Stand-in for the multiplayer mod's network layer: client ids, the message handler tables, the
// writers and the sends of a session that runs in this process. Session.cs plays the other side.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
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

    /// <summary>The mod's own plugin: its session state and the simple messages.</summary>
    [BepInPlugin("KrokoshaCasualtiesMP", "KrokoshaCasualtiesMP", "1.0.0")]
    public class KrokoshaScavMultiplayer : BaseUnityPlugin
    {
        public delegate void KrokoshaHandleNamedMessageDelegate(knetid clientId, ref NetDataReader reader);

        public static bool network_system_is_running;
        public static bool is_server;

        /// <summary>Sends a message that is only its id.</summary>
        public static void Client_SendSimpleMessageToServer(ref ushort msgId)
        {
            NetDataWriter writer = Net.CreateWriter(msgId);
            DeliveryMethod method = DeliveryMethod.ReliableOrdered;
            Net.Client_Send(ref method, ref writer);
        }

        /// <summary>Sends every client a message of its id and one ushort.</summary>
        public static void Server_SendRelayMessageToClients(ref ushort msgId, ushort value)
        {
            NetDataWriter writer = Net.CreateWriter(msgId);
            writer.Put(value);
            DeliveryMethod method = DeliveryMethod.ReliableOrdered;
            IEnumerable<knetid> clients = ServerMain.AllClientIds;
            Net.Server_SendToClients(ref method, ref writer, ref clients);
        }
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

    public static class ServerMain
    {
        public static void RegisterServerReceiver(ushort msgId, KrokoshaScavMultiplayer.KrokoshaHandleNamedMessageDelegate handler) =>
            Net.RegisterServerReceiver(msgId, handler);

        /// <summary>Every player's id, the host's own first.</summary>
        internal static List<knetid> AllClientIds => NetPlayer.ClientIdToPlayerDict.Keys.OrderBy(k => k.id).ToList();
    }

    public static class ClientMain
    {
        public static void RegisterClientReceiver(ushort msgId, KrokoshaScavMultiplayer.KrokoshaHandleNamedMessageDelegate handler, bool ignorehost)
        {
            Net.RegisterClientReceiver(msgId, handler);
            if (ignorehost) Net.ignoredOnHost.Add(msgId);
            else Net.ignoredOnHost.Remove(msgId);
        }
    }
}
