/*
 * Checks CatPatch's basic wiring in the game test host. It logs a load message on a newly created
 * console, registers its six keybinds with defaults in three stores and keeps the player's choice
 * through a settings reload, and sends nothing for a key while the console or crafting panel is
 * open. Each test puts back the global state it changes.
 */
using System.Linq;
using Host;
using KrokoshaCasualtiesMP;
using UnityEngine;
using Xunit;

namespace Mods.Tests
{
    [Collection("Game")]
    public class CatPatchTests
    {
        [Fact]
        public void ConsoleSaysCatPatchIsLoaded()
        {
            using var log = new LogCapture();
            // One frame after a console is created, the mod's load line is logged.
            var console = new GameObject("Console 2").AddComponent<ConsoleScript>();

            Engine.Frame();

            Assert.Contains("CatPatch is loaded!", log.Text);
            Object.Destroy(console.gameObject);
            // Points the global console back at the game's own, since the created one is being
            // destroyed.
            ConsoleScript.instance = GameWorld.GameConsole;
        }

        [Fact]
        public void KeybindsAreRegisteredWithDefaultsAndKeepThePlayersChoice()
        {
            var defaults = new (string, KeyCode)[]
            {
                ("cat_patch_hug", KeyCode.H), ("cat_patch_reject_hug", KeyCode.J), ("cat_patch_kiss", KeyCode.None),
                ("cat_patch_emote_wheel", KeyCode.None), ("cat_patch_spray", KeyCode.G), ("cat_patch_inspect", KeyCode.I)
            };
            // Each bind must agree in KeyBinds, the CoopKeybinds dictionary and the settings
            // entry.
            foreach ((string action, KeyCode key) in defaults)
            {
                Assert.Equal(key, KeyBinds.GetBind(action));
                Assert.Equal(key, CoopKeybinds.as_dict[action]);
                Assert.Equal(key, Settings.Get<SettingKeybind>(action).value);
            }

            // A player's choice of K is set, then the settings menu starts again; the bind stays K
            // rather than resetting to G, and the next lines restore G.
            KeyBinds.cachedBinds["cat_patch_spray"] = KeyCode.K;
            Object.FindObjectOfType<SettingsMenu>().Start();

            Assert.Equal(KeyCode.K, KeyBinds.GetBind("cat_patch_spray"));
            KeyBinds.cachedBinds["cat_patch_spray"] = KeyCode.G;
        }

        [Fact]
        public void KeysDoNothingWhileTheConsoleOrCraftingPanelIsOpen()
        {
            Body friend = new GameObject("Friend").AddComponent<Body>();
            // The friend stands one unit to the right of the local body.
            friend.transform.position = GameWorld.Camera.body.transform.position + Vector3.right;
            Session.AddRemotePlayer(7, friend, "Friend");
            // Runs 1.1 s, then clears Sent, so only messages caused by the presses below are
            // counted.
            Engine.Run(1.1f);
            Session.Sent.Clear();

            GameWorld.GameConsole.active = true;
            Game.Press(KeyCode.H);
            GameWorld.GameConsole.active = false;
            GameWorld.Camera.craftingPanel.SetActive(true);
            Game.Press(KeyCode.H);
            // Message 31061 is absent after both blocked presses and present, addressed to 7, once
            // both panels are closed.
            Assert.DoesNotContain(Session.Sent, m => m.MsgId == 31061);

            GameWorld.Camera.craftingPanel.SetActive(false);
            Game.Press(KeyCode.H);
            Assert.Contains(Session.Sent, m => m.MsgId == 31061 && m.To == 7);

            Session.RemovePlayer(7);
            Object.Destroy(friend.gameObject);
        }
    }
}
