/*
 * Adds two Harmony patches to the game's PauseHandler when the plugin loads. The TryQuit prefix
 * unpauses the game, restyles the quit button and calls ToMainMenu, then returns false so the
 * game's own TryQuit never runs. The Start postfix gives the button the same style when the
 * handler starts and resets its quit-press counter.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace NoSelfDestructOnQuit
{
    [BepInPlugin("BELMEMEX.noselfdestructonquit", "No Self-Destruct on Quit", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            // Harmony reads each class's HarmonyPatch attribute to find the method to patch.
            new Harmony("BELMEMEX.noselfdestructonquit").CreateClassProcessor(typeof(Patch_TryQuit)).Patch();
            new Harmony("BELMEMEX.noselfdestructonquit").CreateClassProcessor(typeof(Patch_Start)).Patch();
        }
    }

    // This patches only the quit path.
    [HarmonyPatch(typeof(PauseHandler), "TryQuit")]
    public static class Patch_TryQuit
    {
        private static bool Prefix(PauseHandler __instance)
        {
            // The paused check means TogglePause only runs when a pause is active.
            if (PauseHandler.paused)
                    PauseHandler.TogglePause();
            // A null exitSprite leaves the current sprite in place, but the color is still set to
            // white.
            if (__instance.exitSprite != null)
                __instance.quitButton.sprite = __instance.exitSprite;
            __instance.quitButton.color = UnityEngine.Color.white;
            var comp = __instance.quitButton.GetComponent<UITooltip>();
            if (comp != null)
            {
                    comp.tipName = Locale.GetOther("pauseexit");
                    comp.tipDesc = "";
                    comp.skipLocale = true;
            }
            PlayerCamera.main.ToMainMenu();
            // A Harmony prefix that returns false skips the original TryQuit.
            return false;
        }
        // goes straight to ToMainMenu, no self-destruct.
    }

    // This patches only Start, for initalizing the quit button
    [HarmonyPatch(typeof(PauseHandler), "Start")]
    public static class Patch_Start
    {
        private static void Postfix(PauseHandler __instance)
        {
            if (__instance.exitSprite != null)
                    __instance.quitButton.sprite = __instance.exitSprite;
            var comp = __instance.quitButton.GetComponent<UITooltip>();
            if (comp != null)
            {
                    comp.tipName = Locale.GetOther("pauseexit");
                    comp.tipDesc = "";
                    comp.skipLocale = true;
            }
            __instance.quitButton.color = UnityEngine.Color.white;
            // The quit-press count starts at zero each time Start runs.
            __instance.timesQuitPressed = 0;
        }
    }
}
