/*
 * Plugin entry point plus its Harmony patches. Awake stores the logger and instance, applies the
 * assembly's [HarmonyPatch] classes, registers keybind defaults, binds server and client settings,
 * and attaches the feature components to the plugin's GameObject. The patches hook the game's
 * console start, main and multiplayer menus, settings defaults, and the server-side chat and voice
 * receive paths. Chat and voice from a client are dropped when the host moderation menu says to
 * block that client.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using KrokoshaCasualtiesMP;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using System.Net.Http;
using System.Security.Cryptography;
using Object = UnityEngine.Object;

namespace CatPatchspace
{
    [BepInPlugin("meow.catpatch", "CatPatch", "1.0.1")]
    [BepInDependency("KrokoshaCasualtiesMP", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGUID = "meow.catpatch";
        public const string ModName = "CatPatch";
        public const string ModVersion = "1.0.1";
        
        /// <summary>
        /// Static so the patch classes can log without a Plugin reference; it stays null until
        /// Awake assigns it.
        /// </summary>
        internal static ManualLogSource Logger;
        public static Plugin Instance { get; private set; }
        private readonly Harmony _harmony = new(ModGUID);
        private SpraySoundPlayer _soundPlayer;

        public void Awake()
        {
            Logger = base.Logger;

            Instance = this;
            
            // Logger is already assigned here, so a voice patch skipped in Prepare can log its
            // warning.
            _harmony.PatchAll();
            // Also called from the SettingsMenu.Start and Settings.DefaultSettings patches, so
            // defaults are registered on whichever of those paths runs.
            CatPatchKeybinds.RegisterDefaultsOnce();
            
            //Config
            CatPatchServerSettings.Bind(Config);
            CatPatchClientSettings.Bind(Config);
            
            //Attachments
            gameObject.AddComponent<SpraySoundPlayer>();
            // SpraySoundPlayer is added just above, before this line, because SprayController's
            // Awake looks it up with GetComponent. AddComponent runs Awake immediately on an
            // active object, so this order matters.
            gameObject.AddComponent<HugController>();
            gameObject.AddComponent<KissController>();
            gameObject.AddComponent<EmoteController>();
            gameObject.AddComponent<DogpileController>();
            gameObject.AddComponent<ChallengeModeController>();
            gameObject.AddComponent<SprayController>();
            gameObject.AddComponent<SprayInspector>();
            gameObject.AddComponent<CatPatchUpdater>();
            gameObject.AddComponent<CatPatchHostSettingsMenu>();
            gameObject.AddComponent<CatPatchHostModerationMenu>();
            _soundPlayer = GetComponent<SpraySoundPlayer>();
            
            Logger.LogInfo($"Plugin CatPatch is loaded!");
        }
    }
}

//Patches
namespace CatPatchspace
{
    internal class Patches
    {
        [HarmonyPatch(typeof(ConsoleScript))]
        internal static class ConsolePatch
        {
            [HarmonyPatch("Start")]
            [HarmonyPostfix]
            private static void StartPatch()
            {
                // Postfix, so it runs after the console's own Start has finished.
                ConsoleScript.instance.LogToConsole($"CatPatch is loaded!");
            }
        }

        [HarmonyPatch(typeof(UIMainMenu), nameof(UIMainMenu._GUI_DrawSideMenuWithPlayerList))]
        internal static class MultiplayerSideMenuPatch
        {
            [HarmonyPrefix]
            private static bool Prefix()
            {
                // Returning true lets the original side-menu method run unchanged.
                return true;
            }
        }

        [HarmonyPatch(typeof(UIBullshit), nameof(UIBullshit.__GUI__AllTheMenus))]
        internal static class MultiplayerAllMenusPatch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                // Postfix on the game's all-menus GUI pass, so the mod's overlay and moderation
                // button are drawn after the game's menus in the same pass.
                CatPatchHostSettingsMenu.DrawOverlayFromKrokMenu();
                CatPatchHostModerationMenu.DrawMenuButtonFromKrokMenu();
            }
        }

        [HarmonyPatch(typeof(SettingsMenu), nameof(SettingsMenu.Start))]
        internal static class SettingsMenuStartPatch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                CatPatchKeybinds.RegisterDefaultsOnce();
            }
        }

        [HarmonyPatch(typeof(Settings), nameof(Settings.DefaultSettings))]
        internal static class SettingsDefaultSettingsPatch
        {
            [HarmonyPrefix]
            private static void Prefix()
            {
                CatPatchKeybinds.RegisterDefaultsOnce();
            }
        }

        [HarmonyPatch(typeof(Chat), nameof(Chat.Server_PlayerChatMessageSend))]
        internal static class ServerChatMutePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(object clientId)
            {
                // Returning false skips the original send, dropping chat from blocked clients.
                // Harmony binds the argument by name, so the original must have a parameter called
                // clientId.
                return !CatPatchHostModerationMenu.ShouldBlockServerChatFromClient(clientId);
            }
        }

        [HarmonyPatch]
        internal static class ServerVoiceMutePatch
        {
            [HarmonyPrepare]
            private static bool Prepare()
            {
                // When Prepare returns false, Harmony skips this patch class instead of failing
                // PatchAll for lack of a target.
                bool found = TargetMethod() != null;
                if (!found)
                {
                    Plugin.Logger?.LogWarning("Voice mute patch skipped: Krokosha MP voice receiver method was not found.");
                }

                return found;
            }

            [HarmonyTargetMethod]
            private static MethodBase TargetMethod()
            {
                // Tries two exact method names, then falls back to any method whose name contains
                // Server, Voice and Blob.
                return AccessTools.Method(typeof(Voicechat), "ServerReciever__VoiceChatBlob") ??
                       AccessTools.Method(typeof(Voicechat), "ServerReceiver__VoiceChatBlob") ??
                       FindServerVoiceBlobMethod();
            }

            private static MethodBase FindServerVoiceBlobMethod()
            {
                // The search covers public and non-public, static and instance methods, and the
                // first name match is used.
                MethodInfo[] methods = typeof(Voicechat).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    string name = method.Name;
                    if (name.Contains("Server") && name.Contains("Voice") && name.Contains("Blob"))
                    {
                        return method;
                    }
                }

                return null;
            }

            [HarmonyPrefix]
            private static bool Prefix(object clientId)
            {
                // Uses the same by-name clientId binding as the chat patch; false drops the
                // incoming voice data for blocked clients.
                return !CatPatchHostModerationMenu.ShouldBlockServerVoiceFromClient(clientId);
            }
        }
    }
}
