/*
 * Checks the sorting plugin through the host game: pressing E reorders the container the camera is
 * showing. The sort is skipped, with a logged reason, while the game is paused, an item is
 * dragged, the trade or crafting menu is open or a minigame runs, and also when the items are
 * already in order. FillBackpack replaces the backpack's contents and makes it the current
 * container, and Order reads the result back as name:condition pairs by child index.
 */
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace Mods.Tests
{
    [Collection("Game")]
    public class AutoSortTests
    {
        private const string Guid = "com.ixveria.autosort";

        private static Container FillBackpack(params (string id, float condition, string[] tags)[] items)
        {
            Container backpack = GameWorld.Backpack;
            // Clears items left by earlier tests in the shared world before the new ones are
            // loaded.
            foreach (Transform child in backpack.transform) Object.Destroy(child.gameObject);
            foreach (var (id, condition, tags) in items)
            {
                Item item = new GameObject(id).AddComponent<Item>();
                item.id = id;
                item.condition = condition;
                item.Stats = new ItemInfo { tags = tags };
                backpack.LoadItem(item);
            }
            // E sorts the camera's current container, so the backpack has to be made current.
            GameWorld.Camera.currentContainer = backpack;
            return backpack;
        }

        /// <summary>
        /// For example "machete:1,rock:1"; the conditions tell apart items with the same id.
        /// </summary>
        private static string Order(Container c) =>
            string.Join(",", Enumerable.Range(0, c.transform.childCount).Select(i => c.transform.GetChild(i).name + ":" + c.transform.GetChild(i).GetComponent<Item>().condition));

        [Fact]
        public void SortKeyOrdersToolsThenTagsIdsAndCondition()
        {
            // Expected: tools first in a fixed order (machete, wrench, titaniummultitool, not
            // alphabetical), then by tags (med before z), then by id (apple before rock), then by
            // condition, highest first. The two bandages' tags differ only in spaces and order,
            // and the 0.9 one still comes first.
            Container backpack = FillBackpack(
                ("rock", 0.5f, new[] { "z" }),
                ("bandage", 0.2f, new[] { " med", "a" }),
                ("titaniummultitool", 1f, new string[0]),
                ("bandage", 0.9f, new[] { "med", " a" }),
                ("wrench", 1f, new string[0]),
                ("apple", 1f, new[] { "z" }),
                ("machete", 0.3f, new string[0]),
                ("rock", 0.5f, new[] { "z" }));
            // The two rocks match in every key; the first must end at index 6, ahead of its twin,
            // so equal items keep their order.
            Transform firstRock = backpack.transform.GetChild(0);

            using (var log = new LogCapture())
            {
                Game.Press(KeyCode.E);
                Assert.Contains("Container view repopulated", log.Text);
            }

            Assert.Equal("machete:0.3,wrench:1,titaniummultitool:1,bandage:0.9,bandage:0.2,apple:1,rock:0.5,rock:0.5", Order(backpack));
            Assert.Same(firstRock, backpack.transform.GetChild(6));
        }

        [Fact]
        public void NothingMovesWhenBlockedAndEachReasonIsLogged()
        {
            // Logging lets each skip reason reach the log; the finally block turns it off again
            // for the other tests.
            Game.SetConfig(Guid, "EnableLog", "true");
            try
            {
                Container backpack = FillBackpack(("rock", 1f, new string[0]), ("machete", 1f, new string[0]));
                PlayerCamera camera = GameWorld.Camera;
                var menu = new GameObject("Menu");
                // "rock:1,machete:1", the unsorted order that every blocked press must leave
                // unchanged.
                string before = Order(backpack);

                // Applies one block, presses E and checks that its reason was logged, then lifts
                // the block and checks that no item moved.
                void Blocked(string reason, System.Action block, System.Action unblock)
                {
                    block();
                    using (var log = new LogCapture())
                    {
                        Game.Press(KeyCode.E);
                        Assert.Contains(reason, log.Text);
                    }
                    unblock();
                    Assert.Equal(before, Order(backpack));
                }

                Blocked("game is paused", () => PauseHandler.paused = true, () => PauseHandler.paused = false);
                Blocked("dragging an item", () => camera.dragItem = backpack.transform.GetChild(0).GetComponent<Item>(), () => camera.dragItem = null);
                Blocked("trade menu is open", () => camera.tradeMenu.SetActive(true), () => camera.tradeMenu.SetActive(false));
                Blocked("crafting panel is open", () => camera.craftingPanel.SetActive(true), () => camera.craftingPanel.SetActive(false));
                // The menu object only hosts the Minigame component that marks a minigame as
                // running; it is destroyed at the end.
                Blocked("minigame is active", () => MinigameBase.main.currentMinigame = menu.AddComponent<Minigame>(), () => MinigameBase.main.currentMinigame = null);

                // With every block lifted, E sorts: machete is a tool and moves ahead of rock.
                Game.Press(KeyCode.E);
                Assert.Equal("machete:1,rock:1", Order(backpack));

                using (var log = new LogCapture())
                {
                    // A second press finds the items already in order and only logs the skip.
                    Game.Press(KeyCode.E);
                    Assert.Contains("Skipped sort: container is already ordered.", log.Text);
                }
                Object.Destroy(menu);
            }
            finally
            {
                Game.SetConfig(Guid, "EnableLog", "false");
            }
        }
    }
}
