// Stand-in for the multiplayer mod's players: each one a client id with a body in this world, and
// the host's actions on them.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KrokoshaCasualtiesMP
{
    public class NetPlayer
    {
        public static NetPlayer LOCAL_PLAYER;

        public static Dictionary<knetid, NetPlayer> ClientIdToPlayerDict = new Dictionary<knetid, NetPlayer>();

        /// <summary>The players by their bodies' state, brought up to date each frame.</summary>
        public static List<NetPlayer> AllLivingPlayers = new List<NetPlayer>();
        public static List<NetPlayer> AllDeadPlayers = new List<NetPlayer>();

        public knetid clientId { get; internal set; }

        public Body body;
        public string playername;
        public bool is_local;
        public ulong steam_id;
        /// <summary>Round trip, in seconds.</summary>
        public float ping;
        public Color plrcolor = Color.white;
        public Texture2D profilepic_any_smalltolarge;
        /// <summary>What the server keeps of the player; none on a client.</summary>
        public NetPlayerServerState server_plrstate;

        public int ping_as_ms => Mathf.RoundToInt(ping * 1000f);

        public static NetPlayer GetNetPlayerFromClientId(knetid clientId) =>
            ClientIdToPlayerDict.TryGetValue(clientId, out NetPlayer player) ? player : null;

        public static bool TryGetPlayerFromClientId(knetid clientId, out NetPlayer player)
        {
            player = GetNetPlayerFromClientId(clientId);
            return player != null;
        }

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

        /// <summary>The players whose bodies are within the radius of the position.</summary>
        public static List<NetPlayer> GetPlayersInRadius(Vector2 position, float radius) =>
            ClientIdToPlayerDict.Values.Where(p => p.body != null && Vector2.Distance(position, p.body.transform.position) <= radius).ToList();

        internal static void RefreshLists()
        {
            AllLivingPlayers.Clear();
            AllDeadPlayers.Clear();
            foreach (NetPlayer p in ClientIdToPlayerDict.Values.OrderBy(p => p.clientId.id))
                (p.body != null && p.body.alive ? AllLivingPlayers : AllDeadPlayers).Add(p);
        }

        /// <summary>Disconnects the player from this host's session.</summary>
        public void Server_Kick(string reason)
        {
            Debug.Log($"Kicked {playername}: {reason}");
            Session.RemovePlayer(clientId);
        }

        public void Server_TeleportCharacter(Vector3 position)
        {
            if (body != null) body.transform.position = position;
        }

        /// <summary>Heals the body back to life: its vitals as new, awake.</summary>
        public void Server_ReviveCharacter(bool a, bool b)
        {
            if (body == null) return;
            body.heartRate = 70f;
            body.temperature = 37f;
            body.bloodOxygen = body.brainHealth = body.consciousness = 100f;
            body.alive = true;
            body.conscious = true;
            Server_RemindPlayersCurrentState(false, false);
        }

        /// <summary>Brings every player's view of this player up to date with its body.</summary>
        public void Server_RemindPlayersCurrentState(bool a, bool b)
        {
            RefreshLists();
            Debug.Log($"Players reminded of {playername}: {(body != null && body.alive ? "alive" : "dead")}");
        }

        /// <summary>The items the body carries fall to the ground where it stands.</summary>
        public void Server_DropAllInventory()
        {
            if (body == null) return;
            foreach (Item item in body.GetComponentsInChildren<Item>(true))
            {
                item.transform.SetParent(null);
                item.transform.position = body.transform.position;
            }
        }
    }

    public class NetPlayerServerState
    {
        public bool admin_privilege;
    }
}
