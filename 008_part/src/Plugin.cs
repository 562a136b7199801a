/*
 * Sends a whine over the network and plays it on each machine. Awake registers a server handler
 * for the request and a client handler for its relay, then applies the Harmony patches. The server
 * checks that the sender is alive, plays the whine on that body and relays the sender's id to
 * clients, and each client finds that body and plays it too. PlayWhineOnBody picks a random pain
 * clip and uses a coroutine to keep specialCrying on for one second.
 */
using System.Collections;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using KrokoshaCasualtiesMP;
using KrokoshaCasualtiesUtils;
using LiteNetLib.Utils;
using UnityEngine;
using ClientMain = KrokoshaCasualtiesMP.ClientMain;
using ServerMain = KrokoshaCasualtiesMP.ServerMain;

[BepInPlugin("com.modder.vforwhiningmp", "V for Whining Multiplayer", "1.1.0")]
[BepInDependency("Kestrel_M.VforWhining", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("KrokoshaCasualtiesMP", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    public static ManualLogSource Log;
    private const ushort SERVER_WHINE = 40050;
    private const ushort CLIENT_WHINE = 40051;
    /// <summary>
    /// Lets the static handlers start coroutines; it is set in Awake before any receiver is
    /// registered.
    /// </summary>
    private static Plugin Instance;

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        ServerMain.RegisterServerReceiver(SERVER_WHINE, OnServerReceive);
        ClientMain.RegisterClientReceiver(CLIENT_WHINE, OnClientReceive, true);
        new Harmony("com.modder.vforwhiningmp").PatchAll();
        Log.LogInfo("V for Whining Multiplayer loaded!");
    }

    private static void OnServerReceive(knetid senderClientId, ref NetDataReader reader)
    {
        var senderBody = NetPlayer.GetBodyFromClientId(senderClientId);
        if (senderBody == null || !senderBody.alive) return;

        Body localBody;
        Util.TryGetLocalBody(out localBody);
        var isLocal = localBody != null && (ushort)NetPlayer.GetClientIdFromBody(localBody) == (ushort)senderClientId;

        // The host's own player hears nothing here, since its own press already played the sound;
        // its client skips the relay. Other players' whines play with sound on the host.
        if (isLocal)
        {
            PlayWhineOnBody(senderBody, false);
        }
        else
        {
            PlayWhineOnBody(senderBody, true);
        }

        ushort msgId = CLIENT_WHINE;
        // The relay carries the sender's id as a ushort, which OnClientReceive reads first to find
        // the body.
        KrokoshaScavMultiplayer.Server_SendRelayMessageToClients(ref msgId, (ushort)senderClientId);
    }

    private static void OnClientReceive(knetid d, ref NetDataReader reader)
    {
        ushort senderClientId;
        reader.Get(out senderClientId);

        NetPlayer netPlayer;
        Body senderBody;
        // Drops the whine if the id no longer maps to a known player and body.
        if (!NetPlayer.TryGetNetPlayerAndBodyFromClientId((knetid)senderClientId, out netPlayer, out senderBody)) return;

        Body localBody;
        Util.TryGetLocalBody(out localBody);
        var isLocal = localBody != null && (ushort)NetPlayer.GetClientIdFromBody(localBody) == senderClientId;

        // The sender's own client shows the crying but plays no clip, while everyone else also
        // hears it.
        PlayWhineOnBody(senderBody, !isLocal);
    }

    internal static void PlayWhineOnBody(Body body, bool playSound)
    {
        if (body == null || !body.alive) return;
        var pantSound = body.GetComponent<PantSound>();
        if (pantSound == null) return;
        var clips = pantSound.painSounds;
        if (clips == null || clips.Length == 0) return;
        // Random.Range with int bounds excludes the maximum, so with 3 clips the index is 0, 1 or
        // 2.
        var clip = clips[Random.Range(0, clips.Length)];
        if (clip == null) return;

        if (playSound)
        {
            AudioSource.PlayClipAtPoint(clip, body.transform.position);
        }
        body.eatTime = 0.5f;
        // Needs Instance to be set by Awake, because StartCoroutine is an instance member.
        Instance.StartCoroutine(CryForSeconds(body, 1f));
    }

    private static IEnumerator CryForSeconds(Body body, float seconds)
    {
        if (body == null) yield break;
        body.specialCrying = true;
        yield return new WaitForSeconds(seconds);
        // Checked again after the wait, because a destroyed Unity object compares equal to null.
        if (body != null) body.specialCrying = false;
    }
}
