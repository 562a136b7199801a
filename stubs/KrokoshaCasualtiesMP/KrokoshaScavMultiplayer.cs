// Stand-in for the multiplayer mod's own plugin: its session state, rules and status, the simple
// messages, and what it runs each frame (the measures of the session, its menus).
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace KrokoshaCasualtiesMP
{
    [BepInPlugin("KrokoshaCasualtiesMP", "KrokoshaCasualtiesMP", "1.0.0")]
    public class KrokoshaScavMultiplayer : BaseUnityPlugin
    {
        public delegate void KrokoshaHandleNamedMessageDelegate(knetid clientId, ref NetDataReader reader);

        public static bool network_system_is_running;
        public static bool is_server;
        public static bool is_dedicated_server;
        /// <summary>A client between its start and the host's answer; here a client connects at once.</summary>
        public static bool network_system_im_client_and_waiting_connecting;
        public static KrokoshaMultiplayerGameRules rules = new KrokoshaMultiplayerGameRules();
        public static string multiplayer_status_message = "";
        public static double last_multiplayer_status_message_change_time = double.NegativeInfinity;

        private void Awake()
        {
            Chat.Register();
            Voicechat.Register();
            gameObject.AddComponent<UIBullshit>();
        }

        private void Update()
        {
            int fps = Time.deltaTime > 0f ? Mathf.RoundToInt(1f / Time.deltaTime) : 0;
            ServerMain.CURRENT_TPS = ServerMain.CURRENT_FPS = is_server ? fps : 0;
            if (is_server) ClientMain.SERVER_TPS = ClientMain.SERVER_FPS = fps;
            List<NetPlayer> remote = NetPlayer.ClientIdToPlayerDict.Values.Where(p => !p.is_local).ToList();
            ServerMain.AVERAGE_PING = remote.Count > 0 ? remote.Average(p => p.ping_as_ms) : 0;
            ClientMain.LOCAL_PING = NetPlayer.LOCAL_PLAYER != null ? NetPlayer.LOCAL_PLAYER.ping_as_ms : 0;
            NetPlayer.RefreshLists();
        }

        internal static void SetStatus(string message)
        {
            multiplayer_status_message = message;
            last_multiplayer_status_message_change_time = Time.realtimeSinceStartup;
            Debug.Log("Multiplayer: " + message);
        }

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

    /// <summary>The host's rules for its session.</summary>
    public class KrokoshaMultiplayerGameRules
    {
        public bool EnableSleep = true;
        /// <summary>Players a session holds, the host's own included.</summary>
        public int PLAYER_COUNT_LIMIT = 8;
    }
}
