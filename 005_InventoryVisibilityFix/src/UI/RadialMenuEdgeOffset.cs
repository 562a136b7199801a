/*
 * Shifts the player camera's radial menu upward as the player's body nears the bottom edge of the
 * world, and records the shift so it can be undone. Restore and Apply bracket each menu handler
 * call. Restore subtracts the recorded offset; Apply computes a new one from the player's height
 * and adds it; the static fields carry that offset between the two. Apply also refreshes the
 * save-panel button positions on each call.
 */
using UnityEngine;

namespace InventoryVisibilityFix.UI
{
    internal static class RadialMenuEdgeOffset
    {
        /// <summary>
        /// These hold the camera and menu that lastOffset was added to. lastOffset is zero when
        /// nothing needs undoing.
        /// </summary>
        private static PlayerCamera lastCamera;
        private static RectTransform lastRadialMenu;
        private static float lastOffset;

        public static void Restore(PlayerCamera camera)
        {
            if (camera == null || camera.radialMenu == null)
            {
                return;
            }

            RectTransform radialMenu = camera.radialMenu;
            // When a different camera or menu shows up, the pending shift is first removed from
            // the old menu, so that menu is not left displaced.
            if (lastCamera != camera || lastRadialMenu != radialMenu)
            {
                if (lastOffset != 0f)
                {
                    ClearTrackedOffset();
                }
            }

            if (lastCamera == camera && lastRadialMenu == radialMenu && lastOffset != 0f)
            {
                Vector2 position = radialMenu.anchoredPosition;
                position.y -= lastOffset;
                radialMenu.anchoredPosition = position;
                lastOffset = 0f;
            }

            lastCamera = camera;
            lastRadialMenu = radialMenu;
        }

        public static void Apply(PlayerCamera camera)
        {
            if (camera == null || camera.radialMenu == null)
            {
                return;
            }

            RectTransform radialMenu = camera.radialMenu;
            float offset = CalculateOffset(camera);
            SavePanelButtonOffset.Apply();
            // Records a zero offset so the next Restore moves nothing.
            if (offset <= 0f)
            {
                lastCamera = camera;
                lastRadialMenu = radialMenu;
                lastOffset = 0f;
                return;
            }

            Vector2 position = radialMenu.anchoredPosition;
            position.y += offset;
            radialMenu.anchoredPosition = position;

            lastCamera = camera;
            lastRadialMenu = radialMenu;
            lastOffset = offset;
        }

        private static void ClearTrackedOffset()
        {
            if (lastRadialMenu != null)
            {
                Vector2 position = lastRadialMenu.anchoredPosition;
                position.y -= lastOffset;
                lastRadialMenu.anchoredPosition = position;
            }

            lastCamera = null;
            lastRadialMenu = null;
            lastOffset = 0f;
        }

        private static float CalculateOffset(PlayerCamera camera)
        {
            if (!ModSettings.Enabled)
            {
                return 0f;
            }

            if (camera.body == null)
            {
                return 0f;
            }

            WorldGeneration world = WorldGeneration.world;
            if (world == null || world.height == 0)
            {
                return 0f;
            }

            float bottomY = -world.halfHeight;
            float edgeThreshold = world.height * ModSettings.BottomThreshold;
            float edgeStartY = bottomY + edgeThreshold;
            float playerY = camera.body.transform.position.y;
            if (playerY >= edgeStartY)
            {
                return 0f;
            }

            // InverseLerp runs from 0 at edgeStartY to 1 at bottomY and clamps outside that range.
            // For example, with height 1000, halfHeight 500 and threshold 0.02, edgeStartY is
            // -480. A body at -490 gives 0.5 and 75 px with the default 150, and a body at -500 or
            // below gets the full 150.
            float edgeProgress = Mathf.InverseLerp(edgeStartY, bottomY, playerY);
            return Mathf.Lerp(0f, ModSettings.MaxUpwardOffset, edgeProgress);
        }
    }
}
