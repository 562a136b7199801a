// Not part of the multiplayer mod: the session that the host program and the tests run in this
// process, and their side of the wire.
//   Session.StartHost(body)            host a session: the server plus the local player (id 0).
//   Session.StartClient(body, id)      join a remote host (id 0) as the local player with that id.
//   Session.StartOffline(body)         play alone: nothing runs, the local player (id 0) keeps its body.
//   Session.AddRemotePlayer(id, body, name, steamId)  a player of the other side, with its body in
//                                      this world (a host refuses a banned one, or one past the
//                                      rules' player limit: null); Session.RemovePlayer(id): it leaves.
//   Session.Deliver(from, writer)      a message the other side sends: from a remote client to this
//                                      host's server handlers, or from the remote host to this
//                                      client's handlers. Build it with Net.CreateWriter(msgId).
//   Session.Sent                       what this process sent to the other side (To, MsgId, Reader()).
//   Session.Stop()                     leave the session: no players, nothing running.
using System.Collections.Generic;
using LiteNetLib;
using LiteNetLib.Utils;

namespace KrokoshaCasualtiesMP
{
    public static class Session
    {
        /// <summary>The client id of a session's host player.</summary>
        public const ushort HostId = 0;

        public static List<SentMessage> Sent { get; } = new List<SentMessage>();

        public static NetPlayer StartHost(Body localBody, string name = "Host")
        {
            Stop();
            KrokoshaScavMultiplayer.is_server = true;
            if (BanList.Instance == null) BanList.Instance = new BanList();
            KrokoshaScavMultiplayer.SetStatus("Hosting");
            return StartLocal(localBody, HostId, name);
        }

        public static NetPlayer StartClient(Body localBody, ushort localId, string name = "Player")
        {
            Stop();
            KrokoshaScavMultiplayer.is_server = false;
            KrokoshaScavMultiplayer.SetStatus("Connected");
            return StartLocal(localBody, localId, name);
        }

        public static NetPlayer StartOffline(Body localBody, string name = "Player")
        {
            Stop();
            NetPlayer local = StartLocal(localBody, HostId, name);
            KrokoshaScavMultiplayer.network_system_is_running = false;
            return local;
        }

        public static NetPlayer AddRemotePlayer(ushort id, Body body, string name = null, ulong steamId = 0)
        {
            name = name ?? "Player " + id;
            bool hosting = KrokoshaScavMultiplayer.is_server;
            if (hosting && (BanList.IsBanned(steamId) || NetPlayer.ClientIdToPlayerDict.Count >= KrokoshaScavMultiplayer.rules.PLAYER_COUNT_LIMIT))
            {
                KrokoshaScavMultiplayer.SetStatus(name + " was refused");
                return null;
            }
            return Add(new NetPlayer { clientId = id, body = body, playername = name, steam_id = steamId, server_plrstate = hosting ? new NetPlayerServerState() : null });
        }

        public static void RemovePlayer(ushort id)
        {
            NetPlayer player = NetPlayer.GetNetPlayerFromClientId(id);
            if (player == null) return;
            NetPlayer.ClientIdToPlayerDict.Remove(player.clientId);
            if (player == NetPlayer.LOCAL_PLAYER) NetPlayer.LOCAL_PLAYER = null;
            NetPlayer.RefreshLists();
        }

        public static void Deliver(ushort from, NetDataWriter message)
        {
            if (Net.running) Net.Receive(KrokoshaScavMultiplayer.is_server, from, message.CopyData());
        }

        public static void Stop()
        {
            if (Net.running) KrokoshaScavMultiplayer.SetStatus("Disconnected");
            foreach (knetid id in new List<knetid>(NetPlayer.ClientIdToPlayerDict.Keys)) RemovePlayer(id);
            KrokoshaScavMultiplayer.network_system_is_running = false;
            KrokoshaScavMultiplayer.is_server = false;
            Sent.Clear();
        }

        private static NetPlayer StartLocal(Body body, ushort id, string name)
        {
            NetPlayer.LOCAL_PLAYER = Add(new NetPlayer { clientId = id, body = body, playername = name, is_local = true, server_plrstate = KrokoshaScavMultiplayer.is_server ? new NetPlayerServerState() : null });
            KrokoshaScavMultiplayer.network_system_is_running = true;
            return NetPlayer.LOCAL_PLAYER;
        }

        private static NetPlayer Add(NetPlayer player)
        {
            NetPlayer.ClientIdToPlayerDict[player.clientId] = player;
            NetPlayer.RefreshLists();
            return player;
        }
    }

    /// <summary>A message sent to the other side of the wire.</summary>
    public sealed class SentMessage
    {
        internal SentMessage(knetid to, DeliveryMethod method, byte[] data)
        {
            To = to.id;
            Method = method;
            Data = data;
        }

        public ushort To { get; }

        public DeliveryMethod Method { get; }

        public byte[] Data { get; }

        public ushort MsgId => new NetDataReader(Data).GetUShort();

        /// <summary>Reads the payload, after the message id.</summary>
        public NetDataReader Reader()
        {
            var reader = new NetDataReader(Data);
            reader.GetUShort();
            return reader;
        }
    }
}
