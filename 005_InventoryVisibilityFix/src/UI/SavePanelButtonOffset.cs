/*
 * Spreads the two outermost buttons of the world's save panel apart horizontally while that option
 * is on and the panel is active, and puts them back otherwise. It is driven from
 * RadialMenuEdgeOffset.Apply, so it updates on each menu handler call. The leftmost and rightmost
 * buttons and their original positions are captured once per panel and kept in static fields. Each
 * Apply writes positions computed from those originals, so repeated calls set the same spread
 * instead of adding to it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace InventoryVisibilityFix.UI
{
    internal static class SavePanelButtonOffset
    {
        private static GameObject trackedPanel;
        private static RectTransform leftButton;
        private static RectTransform rightButton;
        private static Vector2 originalLeftPosition;
        private static Vector2 originalRightPosition;

        public static void Apply()
        {
            if (!ModSettings.MoveSaveButtons)
            {
                Restore();
                return;
            }

            WorldGeneration world = WorldGeneration.world;
            if (world == null || world.savePanel == null)
            {
                Restore();
                return;
            }

            GameObject savePanel = world.savePanel;
            if (!savePanel.activeInHierarchy)
            {
                Restore();
                return;
            }

            if (!EnsureTracked(savePanel))
            {
                return;
            }

            // The spread uses the full configured offset, not one scaled by depth. With 150, a
            // left button at x -100 moves to -250 and a right button at 100 moves to 250.
            float offset = ModSettings.MaxUpwardOffset;
            Vector2 leftPosition = originalLeftPosition;
            Vector2 rightPosition = originalRightPosition;
            leftPosition.x -= offset;
            rightPosition.x += offset;
            leftButton.anchoredPosition = leftPosition;
            rightButton.anchoredPosition = rightPosition;
        }

        private static bool EnsureTracked(GameObject savePanel)
        {
            // A tracked panel is reused only while both buttons still exist and differ; anything
            // else forces a fresh scan.
            if (trackedPanel == savePanel && leftButton != null && rightButton != null && leftButton != rightButton)
            {
                return true;
            }

            // Puts any previously tracked buttons back before the new panel's originals are
            // captured.
            Restore();
            // Passing true also collects buttons on inactive children.
            Button[] buttons = savePanel.GetComponentsInChildren<Button>(true);
            if (buttons == null || buttons.Length < 2)
            {
                return false;
            }

            List<RectTransform> rects = new List<RectTransform>();
            foreach (Button button in buttons)
            {
                if (button == null)
                {
                    continue;
                }

                RectTransform rect = button.GetComponent<RectTransform>();
                if (rect != null)
                {
                    rects.Add(rect);
                }
            }

            if (rects.Count < 2)
            {
                return false;
            }

            // Sorting by world-space x picks the leftmost and rightmost buttons, whatever their
            // order in the hierarchy.
            rects.Sort((a, b) => a.position.x.CompareTo(b.position.x));
            trackedPanel = savePanel;
            leftButton = rects[0];
            rightButton = rects[rects.Count - 1];
            originalLeftPosition = leftButton.anchoredPosition;
            originalRightPosition = rightButton.anchoredPosition;
            // Two Button components on one object share a RectTransform, so this can be false even
            // with two or more buttons, and Apply then leaves positions alone.
            return leftButton != rightButton;
        }

        /// <summary>
        /// Writes the captured originals back, then forgets the panel so the next tracking attempt
        /// scans again.
        /// </summary>
        private static void Restore()
        {
            if (leftButton != null)
            {
                leftButton.anchoredPosition = originalLeftPosition;
            }

            if (rightButton != null)
            {
                rightButton.anchoredPosition = originalRightPosition;
            }

            trackedPanel = null;
            leftButton = null;
            rightButton = null;
            originalLeftPosition = Vector2.zero;
            originalRightPosition = Vector2.zero;
        }
    }
}
