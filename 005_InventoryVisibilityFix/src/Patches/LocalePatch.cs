/*
 * After Locale.GetOther runs, a result equal to the requested key counts as untranslated, and the
 * mod's fallback text replaces it when the table has that key.
 */
using HarmonyLib;

namespace InventoryVisibilityFix.Patches
{
    [HarmonyPatch(typeof(Locale), nameof(Locale.GetOther))]
    internal static class LocalePatch
    {
        private static void Postfix(string str, ref string __result)
        {
            if (__result != str)
            {
                return;
            }

            string fallback;
            if (ModSettings.TryGetLocaleFallback(str, out fallback))
            {
                __result = fallback;
            }
        }
    }
}
