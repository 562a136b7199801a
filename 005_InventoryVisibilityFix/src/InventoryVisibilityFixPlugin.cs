/*
 * Loads the mod under BepInEx. On startup it applies every Harmony patch declared in this assembly
 * and adds the mod's settings to the settings list if that list already exists. On destruction it
 * removes only the patches registered under its own id.
 */
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace InventoryVisibilityFix
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class InventoryVisibilityFixPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.meldefen.inventoryvisibilityfix";
        public const string PluginName = "Inventory Visibility Fix";
        public const string PluginVersion = "1.0.1";

        private Harmony harmony;

        private void Awake()
        {
            harmony = new Harmony(PluginGuid);
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            ModSettings.RegisterIfSettingsLoaded();
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        private void OnDestroy()
        {
            harmony?.UnpatchAll(PluginGuid);
            harmony = null;
        }
    }
}
