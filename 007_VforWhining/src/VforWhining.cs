/*
 * A BepInEx plugin whose Awake applies every Harmony patch in this assembly. One postfix adds a
 * "whining" keybind defaulting to V to the game's default settings, and another adds the text
 * "Whining" under "gamesetwhining" after each language load. A postfix on camera input plays a
 * random pain sound at the player's body when that key goes down.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;
using HarmonyLib;

namespace VforWhining
{
    [HarmonyPatch(typeof(PlayerCamera), "HandleInput")]
    class PlayerCamera_HandleInput_Patch
    {
        private static void Postfix(PlayerCamera __instance)
        {
            var key = KeyBinds.GetBind("whining");
            // GetBind returning None falls back to V.
            if (key == KeyCode.None) key = KeyCode.V;
            if (Input.GetKeyDown(key))
            {
                var pantSound = __instance.body.GetComponent<PantSound>();
                var field = AccessTools.Field(typeof(PantSound), "body");
                if(field != null)
                {
                    var body = field.GetValue(pantSound) as Body;
                    if (body != null)
                    {
                        // A positive eatTime doubles as a cooldown, and setting it to 0.5 blocks
                        // repeats while it stays above zero.
                        if (body.eatTime > 0 || !body.conscious) return;
                        body.eatTime = 0.5f;
                        // Integer Random.Range excludes its maximum, so the index stays within 0
                        // to Length minus one.
                        Sound.Play(pantSound.painSounds[UnityEngine.Random.Range(0, pantSound.painSounds.Length)], __instance.body.transform.position, false, true);
                    }
                }
            }
        }
    }
    
    [HarmonyPatch(typeof(Settings), "DefaultSettings")]
    class Settings_DefaultSettings_Patch
    {
        private static List<Setting> Postfix(List<Setting> __result)
        {
            // The apply action is empty because the bind is looked up on each key check.
            __result.Add(new SettingKeybind { name = "whining", value = KeyCode.V, apply = () => { }, category = Setting.SettingCategory.Controls });
            return __result;
        }
    }
    
    [HarmonyPatch(typeof(Locale), "LoadLanguage")]
    class Locale_LoadLanguage_Patch
    {
        private static void Postfix()
        {
            Locale.currentLang.other.Add("gamesetwhining", "Whining");
        }
    }
    
    [BepInPlugin("Kestrel_M.VforWhining", "VforWhining", "1.1.0")]
    public class VforWhiningMain : BaseUnityPlugin
    {
        private void Awake()
        {
            Harmony harmony = new Harmony("Kestrel_M.VforWhining");
            harmony.PatchAll();
        }
    }
}
