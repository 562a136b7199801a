/*
 * Adds the mod's settings to the list DefaultSettings returns each time it is built, using the
 * same duplicate-checked path as startup.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace InventoryVisibilityFix.Patches
{
    [HarmonyPatch(typeof(Settings), nameof(Settings.DefaultSettings))]
    internal static class SettingsPatch
    {
        private static void Postfix(List<Setting> __result)
        {
            ModSettings.AddMissingSettings(__result);
        }
    }
}
