/*
 * Checks a plugin that adds four inventory-edge-fix settings, lifts the radial menu when the
 * player is near the map's bottom edge, and spreads the save panel's buttons. The tests act on the
 * shared Settings.settings list, Locale, the world camera and the save panel, and each finally
 * block puts back what its test changed.
 */
using System.Collections.Generic;
using System.Linq;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Mods.Tests
{
    [Collection("Game")]
    public class InventoryVisibilityFixTests
    {
        /// <summary>
        /// The setting names the plugin is expected to register, each exactly once.
        /// </summary>
        private static readonly string[] Names = { "inventoryedgefix", "inventoryedgefixthreshold", "inventoryedgefixoffset", "inventoryedgefixmovebuttons" };

        private static int Count(List<Setting> settings, string name) => settings.Count(s => s.name == name);

        [Fact]
        public void OptionsAreAddedOnceWithFallbackTextsAndLegacyDefaultsReset()
        {
            // One of each must be in the live list and in a freshly built DefaultSettings list, so
            // registering does not add duplicates.
            foreach (string name in Names) Assert.Equal(1, Count(Settings.settings, name));
            List<Setting> rebuilt = Settings.DefaultSettings();
            foreach (string name in Names) Assert.Equal(1, Count(rebuilt, name));
            // The threshold is a fraction shown as a percentage: 0.02 is formatted as "2%".
            Assert.Equal("2%", Settings.Get<SettingFloat>("inventoryedgefixthreshold").formatValue(0.02f));

            // Fallback texts are used while the language has no entry. An entry added to
            // currentLang.other takes precedence, and is removed afterwards.
            Assert.Equal("Inventory Edge Fix", Locale.GetOther("gamesetinventoryedgefix"));
            Assert.Equal("Maximum upward inventory offset in UI pixels.", Locale.GetOther("gamesetinventoryedgefixoffsetdsc"));
            Locale.currentLang.other["gamesetinventoryedgefix"] = "Randfix";
            Assert.Equal("Randfix", Locale.GetOther("gamesetinventoryedgefix"));
            Locale.currentLang.other.Remove("gamesetinventoryedgefix");

            // A list loaded before the plugin started (its options saved by an older version).
            List<Setting> saved = Settings.settings;
            // Public static method reached by reflection, then invoked with no arguments.
            System.Reflection.MethodInfo register = Game.Plugin("com.meldefen.inventoryvisibilityfix")
                .GetType("InventoryVisibilityFix.ModSettings").GetMethod("RegisterIfSettingsLoaded");
            try
            {
                // Replaces the list with two saved floats and registers twice. A count of 4 means
                // the two missing settings were added once and nothing was duplicated.
                float[] Loaded(float threshold, float offset)
                {
                    Settings.settings = new List<Setting>
                    {
                        new SettingFloat { name = "inventoryedgefixthreshold", value = threshold },
                        new SettingFloat { name = "inventoryedgefixoffset", value = offset }
                    };
                    register.Invoke(null, null);
                    register.Invoke(null, null);
                    Assert.Equal(4, Settings.settings.Count);
                    return new[] { Settings.Get<SettingFloat>("inventoryedgefixthreshold").value, Settings.Get<SettingFloat>("inventoryedgefixoffset").value };
                }

                // Deleting this PlayerPrefs key makes the first Loaded call below run as if no
                // earlier check had happened.
                PlayerPrefs.DeleteKey("inventoryedgefixoffsetlegacychecked");
                // The first pass turns 0.25 and 200 into 0.02 and 150.
                Assert.Equal(new[] { 0.02f, 150f }, Loaded(0.25f, 200f));
                // Threshold 0.3 and offset 900 come back as 0.05 and 500.
                Assert.Equal(new[] { 0.05f, 500f }, Loaded(0.3f, 900f));
                // Values of 0.03 and 80 are kept as they are.
                Assert.Equal(new[] { 0.03f, 80f }, Loaded(0.03f, 80f));
            }
            finally
            {
                // Puts back the game's own list, since the rest of the run shares it.
                Settings.settings = saved;
            }
        }

        [Fact]
        public void MenuIsLiftedInTheBottomEdgeZoneWithoutStacking()
        {
            PlayerCamera camera = GameWorld.Camera;
            RectTransform menu = camera.radialMenu;
            try
            {
                // Moves the player's body, runs 0.2 s, and returns how far the menu sits above the
                // player.
                float Placed(float playerY)
                {
                    camera.body.transform.position = new Vector3(0f, playerY);
                    Engine.Run(0.2f);
                    return menu.anchoredPosition.y - playerY;
                }

                // The zone is 2% of the 1000-unit map: 20 units above the bottom at -500.
                Assert.Equal(0f, Placed(-470f));
                // At -495 the player is 5 units into the 20-unit zone, so the lift is (20 − 5) /
                // 20 × 150 = 112.5.
                Assert.Equal(112.5f, Placed(-495f), 3);
                // With the trade menu open the lift is the same, so the two do not add up.
                camera.tradeMenu.SetActive(true);
                Assert.Equal(112.5f, Placed(-495f), 3);
                // At the very bottom the full 150 applies.
                Assert.Equal(150f, Placed(-500f), 3);
                camera.tradeMenu.SetActive(false);

                Settings.Get<SettingBool>("inventoryedgefix").value = false;
                // With the fix turned off, the menu is not lifted at all.
                Assert.Equal(0f, Placed(-495f));
            }
            finally
            {
                // Restores the setting, the player's position and the trade menu for later tests.
                Settings.Get<SettingBool>("inventoryedgefix").value = true;
                camera.body.transform.position = Vector3.zero;
                camera.tradeMenu.SetActive(false);
            }
        }

        [Fact]
        public void SaveButtonsMoveApartWhileThePanelIsOpen()
        {
            GameObject panel = WorldGeneration.world.savePanel;
            // Includes inactive buttons, and keeps their order for the x-position strings below.
            RectTransform[] buttons = panel.GetComponentsInChildren<Button>(true).Select(b => (RectTransform)b.transform).ToArray();
            SettingBool move = Settings.Get<SettingBool>("inventoryedgefixmovebuttons");
            panel.SetActive(true);
            try
            {
                string Xs()
                {
                    Engine.Frame();
                    return string.Join(",", buttons.Select(b => b.anchoredPosition.x));
                }

                // Default x positions of the three buttons, before the move setting is turned on.
                Assert.Equal("0,-100,100", Xs());
                move.value = true;
                Assert.Equal("0,-250,250", Xs());
                // A second frame gives the same positions, so the shift is not applied again each
                // frame.
                Assert.Equal("0,-250,250", Xs());
                panel.SetActive(false);
                // Closing the panel puts the buttons back, and reopening it moves them apart
                // again.
                Assert.Equal("0,-100,100", Xs());
                panel.SetActive(true);
                Assert.Equal("0,-250,250", Xs());
                move.value = false;
                // Turning the setting off while the panel is open puts them back as well.
                Assert.Equal("0,-100,100", Xs());
            }
            finally
            {
                move.value = false;
                panel.SetActive(false);
                Engine.Frame();
            }
        }
    }
}
