// The game objects that the plugins expect, as the game would have them in a running world.
using KrokoshaCasualtiesMP;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public static class GameWorld
    {
        public static PlayerCamera Camera { get; private set; }

        public static PauseHandler Pause { get; private set; }

        public static Container Backpack { get; private set; }

        public static ConsoleScript GameConsole { get; private set; }

        public static void Create()
        {
            var body = new GameObject("Player").AddComponent<Body>();
            body.gameObject.AddComponent<PantSound>().painSounds = new[] { AudioClip.Create("pain1", 1, 1, 44100, false), AudioClip.Create("pain2", 1, 1, 44100, false) };
            body.talker = body.gameObject.AddComponent<Talker>();
            body.talker.body = body;
            body.talker.text = body.gameObject.AddComponent<TextMeshPro>();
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

            new GameObject("Minigames").AddComponent<MinigameBase>();
            new GameObject("World").AddComponent<WorldGeneration>();
            new GameObject("Settings Menu").AddComponent<SettingsMenu>();
            GameConsole = new GameObject("Console").AddComponent<ConsoleScript>();
            Session.StartHost(body);
        }

        /// <summary>Runs a typed line in the game console.</summary>
        public static void RunConsoleLine(string line)
        {
            Debug.Log("> " + line);
            GameConsole.RunLine(line);
        }
    }
}
