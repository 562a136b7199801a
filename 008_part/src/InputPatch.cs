/*
 * Hooks camera input handling to send a bare whine request to the server on the whining key, at
 * most once a second, and only for a living body.
 */
using HarmonyLib;
using UnityEngine;
using KrokoshaCasualtiesMP;

[HarmonyPatch(typeof(PlayerCamera), "HandleInput")]
internal class InputPatch
{
    private const ushort SERVER_WHINE = 40050;
    private static float whineCooldown = 1f;
    private static float nextWhineTime = 0f;

    private static void Postfix(PlayerCamera __instance)
    {
        if (!KrokoshaScavMultiplayer.network_system_is_running) return;

        if (!Input.GetKeyDown(KeyBinds.GetBind("whining"))) return;

        if (Time.time < nextWhineTime) return;
        // The cooldown is set before the body check, so a press while dead still starts the
        // one-second wait.
        nextWhineTime = Time.time + whineCooldown;

        var body = __instance.body;
        if (body == null || !body.alive) return;

        ushort msgId = SERVER_WHINE;
        KrokoshaScavMultiplayer.Client_SendSimpleMessageToServer(ref msgId);
    }
}
