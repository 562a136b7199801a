/*
 * Checks a PauseHandler whose quit, taken from the pause menu, unpauses the game and returns to
 * the main menu with the player still alive, and whose Start resets the quit button and the press
 * count.
 */
using Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Mods.Tests
{
    [Collection("Game")]
    public class NoSelfDestructOnQuitTests
    {
        [Fact]
        public void QuitFromPauseMenuUnpausesAndLeavesWithoutSelfDestruct()
        {
            // Sets a known text for the tooltip assert below.
            Locale.currentLang.other["pauseexit"] = "Exit to menu";
            PauseHandler pause = GameWorld.Pause;
            pause.quitButton.color = Color.red;
            // One earlier press is recorded before quitting. It must still read 1 afterwards.
            pause.timesQuitPressed = 1;
            PauseHandler.paused = true;

            pause.TryQuit();

            Assert.False(PauseHandler.paused);
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            Assert.True(GameWorld.Camera.body.alive);
            Assert.Equal(1, pause.timesQuitPressed);
            Assert.Same(pause.exitSprite, pause.quitButton.sprite);
            Assert.Equal(Color.white, pause.quitButton.color);
            UITooltip tip = pause.quitButton.GetComponent<UITooltip>();
            Assert.Equal("Exit to menu", tip.tipName);
            // The tooltip has an empty description and is marked skipLocale.
            Assert.Equal("", tip.tipDesc);
            Assert.True(tip.skipLocale);
        }

        [Fact]
        public void StartSetsUpTheQuitButtonAndResetsPresses()
        {
            var menu = new GameObject("Pause Menu 2");
            // The menu stays inactive while its fields are set, so Start runs only when it is
            // activated and a frame is run.
            menu.SetActive(false);
            PauseHandler pause = menu.AddComponent<PauseHandler>();
            pause.quitButton = new GameObject("Quit").AddComponent<Image>();
            Sprite old = Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), Vector2.zero);
            pause.quitButton.sprite = old;
            pause.quitButton.color = Color.red;
            pause.timesQuitPressed = 4;
            menu.SetActive(true);

            Engine.Frame();

            // Start keeps the sprite but resets the colour to white and the press count to 0.
            Assert.Same(old, pause.quitButton.sprite);
            Assert.Equal(Color.white, pause.quitButton.color);
            Assert.Equal(0, pause.timesQuitPressed);
            Object.Destroy(menu);
        }
    }
}
