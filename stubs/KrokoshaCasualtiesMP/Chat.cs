// Stand-in for the multiplayer mod's speech between players: the text chat, the voice chat and the
// forced speech of a player's talker.
using System.Collections.Generic;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace KrokoshaCasualtiesMP
{
    public static class Chat
    {
        /// <summary>A client's chat line to the server: the text.</summary>
        public const ushort MSG_SEND = 1000;
        /// <summary>The server's chat line to every client: the speaker's id, then the text.</summary>
        public const ushort MSG_SHOW = 1001;

        internal static void Register()
        {
            ServerMain.RegisterServerReceiver(MSG_SEND, Server_PlayerChatMessageSend);
            ClientMain.RegisterClientReceiver(MSG_SHOW, Client_ShowChatMessage, false);
        }

        public static void Server_PlayerChatMessageSend(knetid clientId, ref NetDataReader reader)
        {
            NetDataWriter writer = Net.CreateWriter(MSG_SHOW);
            writer.Put(clientId.id);
            writer.Put(reader.GetString());
            DeliveryMethod method = DS.RELIABLE;
            IEnumerable<knetid> clients = ServerMain.AllClientIds;
            Net.Server_SendToClients(ref method, ref writer, ref clients);
        }

        private static void Client_ShowChatMessage(knetid clientId, ref NetDataReader reader)
        {
            NetPlayer speaker = NetPlayer.GetNetPlayerFromClientId(reader.GetUShort());
            Debug.Log($"[Chat] {speaker?.playername ?? "?"}: {reader.GetString()}");
        }
    }

    public static class Voicechat
    {
        /// <summary>A client's voice to the server: the encoded sound, to the end of the message.</summary>
        public const ushort MSG_BLOB = 1002;
        /// <summary>The server's voice to the other clients: the speaker's id, then the sound.</summary>
        public const ushort MSG_PLAY = 1003;

        internal static void Register()
        {
            ServerMain.RegisterServerReceiver(MSG_BLOB, ServerReceiver__VoiceChatBlob);
            ClientMain.RegisterClientReceiver(MSG_PLAY, ClientReceiver__VoiceChatBlob, false);
        }

        public static void ServerReceiver__VoiceChatBlob(knetid clientId, ref NetDataReader reader)
        {
            NetDataWriter writer = Net.CreateWriter(MSG_PLAY);
            writer.Put(clientId.id);
            writer.Put(reader.GetRemainingBytes());
            DeliveryMethod method = DeliveryMethod.Sequenced;
            IEnumerable<knetid> others = ServerMain.AllClientIds.FindAll(k => k.id != clientId.id);
            Net.Server_SendToClients(ref method, ref writer, ref others);
        }

        private static void ClientReceiver__VoiceChatBlob(knetid clientId, ref NetDataReader reader)
        {
            NetPlayer speaker = NetPlayer.GetNetPlayerFromClientId(reader.GetUShort());
            Debug.Log($"[Voice] {speaker?.playername ?? "?"}: {reader.AvailableBytes} bytes");
        }
    }

    /// <summary>The mod's hold on what talkers say.</summary>
    public static class Talker_Talk_MultiplayerPatch
    {
        /// <summary>Makes the talker say the lines here, in its custom sound when one is given.</summary>
        public static void Force(Talker talker, List<string> lines, AudioClip sound, bool a, bool b)
        {
            if (talker == null || talker.text == null || lines == null) return;
            if (sound != null) talker.talkSoundCustom = sound;
            talker.text.text = string.Join("\n", lines);
        }
    }
}
