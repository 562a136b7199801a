// Stand-in for the multiplayer mod's players: each one a client id with a body in this world.
using System.Collections.Generic;
using UnityEngine;

namespace KrokoshaCasualtiesMP
{
    public class NetPlayer
    {
        public static NetPlayer LOCAL_PLAYER;

        public static Dictionary<knetid, NetPlayer> ClientIdToPlayerDict = new Dictionary<knetid, NetPlayer>();

        public knetid clientId { get; internal set; }

        public Body body;
        public string playername;
        public bool is_local;

        public static NetPlayer GetNetPlayerFromClientId(knetid clientId) =>
            ClientIdToPlayerDict.TryGetValue(clientId, out NetPlayer player) ? player : null;

        public static Body GetBodyFromClientId(knetid clientId) => GetNetPlayerFromClientId(clientId)?.body;

        /// <summary>The id of the player with that body, or 0xFFFF when none has it.</summary>
        public static knetid GetClientIdFromBody(Body body)
        {
            foreach (NetPlayer player in ClientIdToPlayerDict.Values)
                if (body != null && player.body == body) return player.clientId;
            return new knetid(0xFFFF);
        }

        public static bool TryGetNetPlayerAndBodyFromClientId(knetid clientId, out NetPlayer player, out Body body)
        {
            player = GetNetPlayerFromClientId(clientId);
            body = player?.body;
            return player != null && body != null;
        }
    }
}
