// The game objects that the plugins expect, as the game would have them in a running world.
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public static class GameWorld
    {
        public static PlayerCamera Camera { get; private set; }

        public static PauseHandler Pause { get; private set; }

        public static Container Backpack { get; private set; }

        public static void Create()
        {
            var body = new GameObject("Player").AddComponent<Body>();
            Camera = new GameObject("Main Camera").AddComponent<PlayerCamera>();
            Camera.body = body;
            Backpack = new GameObject("Backpack").AddComponent<Container>();
            Camera.currentContainer = Backpack;

            var pauseMenu = new GameObject("Pause Menu");
            Pause = pauseMenu.AddComponent<PauseHandler>();
            var quitButton = new GameObject("Quit Button", typeof(RectTransform));
            quitButton.transform.SetParent(pauseMenu.transform);
            Pause.quitButton = quitButton.AddComponent<Image>();
            quitButton.AddComponent<UITooltip>();
            Pause.exitSprite = Sprite.Create(new Texture2D(16, 16), new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
            Pause.exitSprite.name = "exit";

            var minigames = new GameObject("Minigames").AddComponent<MinigameBase>();
            // The minigames' prefabs: inactive objects that the game clones; the shrapnel one has three pieces.
            minigames.syringeMinigame = new GameObject("Syringe Minigame", typeof(SyringeMinigame));
            minigames.syringeMinigame.SetActive(false);
            minigames.shrapnelMinigame = new GameObject("Shrapnel Minigame", typeof(ShrapnelMinigame));
            minigames.shrapnelMinigame.SetActive(false);
            Sprite shrapnelArt = Sprite.Create(new Texture2D(8, 8), new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));
            shrapnelArt.name = "shrapnel";
            foreach (Vector2 at in new[] { new Vector2(-20f, 0f), new Vector2(0f, 10f), new Vector2(20f, -5f) })
            {
                var piece = new GameObject("Shrapnel", typeof(RectTransform), typeof(Image));
                piece.transform.SetParent(minigames.shrapnelMinigame.transform);
                ((RectTransform)piece.transform).anchoredPosition = at;
                piece.GetComponent<Image>().sprite = shrapnelArt;
            }
            new GameObject("World").AddComponent<WorldGeneration>();
            new GameObject("Settings Menu").AddComponent<SettingsMenu>();
        }

        /// <summary>Runs a typed line in the game console, once the game has one.</summary>
        public static void RunConsoleLine(string line)
        {
            Debug.Log("> " + line);
        }
    }
}
