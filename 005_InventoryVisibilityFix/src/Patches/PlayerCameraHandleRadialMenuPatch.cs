/*
 * Wraps the trade-menu and radial-menu handlers on PlayerCamera in the same way. The prefix takes
 * back the upward shift added after the previous call, the original method runs on the unshifted
 * menu, and the postfix computes and adds a fresh shift. This keeps shifts from piling up across
 * calls.
 */
using HarmonyLib;
using InventoryVisibilityFix.UI;

namespace InventoryVisibilityFix.Patches
{
    [HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.HandleTradeMenu))]
    internal static class PlayerCameraHandleTradeMenuPatch
    {
        private static void Prefix(PlayerCamera __instance)
        {
            RadialMenuEdgeOffset.Restore(__instance);
        }

        private static void Postfix(PlayerCamera __instance)
        {
            RadialMenuEdgeOffset.Apply(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.HandleRadialMenu))]
    internal static class PlayerCameraHandleRadialMenuPatch
    {
        private static void Prefix(PlayerCamera __instance)
        {
            RadialMenuEdgeOffset.Restore(__instance);
        }

        private static void Postfix(PlayerCamera __instance)
        {
            RadialMenuEdgeOffset.Apply(__instance);
        }
    }
}
