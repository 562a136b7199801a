// The game objects that the plugins expect, as the game would have them in a running world.
using System;
using System.IO;
using System.Security.Cryptography;
using KrokoshaCasualtiesMP;
using Newtonsoft.Json;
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
            body.gameObject.AddComponent<Animator>();
            body.rb = body.gameObject.AddComponent<Rigidbody2D>();
            Camera = new GameObject("Main Camera").AddComponent<PlayerCamera>();
            Camera.body = body;
            Camera.gameObject.AddComponent<UnityEngine.Camera>().tag = "MainCamera";
            Backpack = new GameObject("Backpack").AddComponent<Container>();
            Camera.currentContainer = Backpack;
            Camera.radialMenu = new GameObject("Radial Menu", typeof(RectTransform)).GetComponent<RectTransform>();
            Camera.tradeMenu = new GameObject("Trade Menu");
            Camera.tradeMenu.SetActive(false);
            Camera.craftingPanel = new GameObject("Crafting Panel");
            Camera.craftingPanel.SetActive(false);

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
            var world = new GameObject("World").AddComponent<WorldGeneration>();
            // The map's rock on the Ground layer: its two side walls.
            foreach (float x in new[] { -world.halfWidth - 1f, world.halfWidth + 1f })
            {
                var rock = new GameObject("Rock") { layer = LayerMask.NameToLayer("Ground") };
                rock.transform.SetParent(world.transform);
                rock.transform.position = new Vector3(x, 0f);
                rock.AddComponent<BoxCollider2D>().size = new Vector2(2f, 2f * world.halfHeight + 4f);
            }
            // The save panel shown at the bottom of a layer, closed, with its buttons side by side.
            world.savePanel = new GameObject("Save Panel");
            world.savePanel.SetActive(false);
            foreach (float x in new[] { 0f, -100f, 100f })
            {
                var button = new GameObject("Button", typeof(RectTransform), typeof(Button));
                button.transform.SetParent(world.savePanel.transform);
                ((RectTransform)button.transform).anchoredPosition = new Vector2(x, -20f);
            }
            new GameObject("Settings Menu").AddComponent<SettingsMenu>();
            GameConsole = new GameObject("Console").AddComponent<ConsoleScript>();
            CreatePrefabs();
            // CatPatch reads its update manifest from the game folder, never from its default address,
            // and uses the spray backend stand-in on this machine (started with the README's command).
            Directory.CreateDirectory("BepInEx/config");
            if (!File.Exists("BepInEx/config/meow.catpatch.cfg"))
                File.WriteAllText("BepInEx/config/meow.catpatch.cfg", "[Client Settings]\nUpdateManifestUrl = " + new Uri(Path.GetFullPath("update-manifest.json")).AbsoluteUri + "\nSprayBackendUrl = http://127.0.0.1:5080\n");
            // The manifest there offers the installed CatPatch.dll, so the check at start finds it up to date.
            string catPatch = Path.GetFullPath("BepInEx/plugins/CatPatch.dll");
            if (!File.Exists("update-manifest.json"))
                File.WriteAllText("update-manifest.json", JsonConvert.SerializeObject(new { latest_version = "1.0.1", download_url = new Uri(catPatch).AbsoluteUri, sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(catPatch))) }));
            Session.StartHost(body);
        }

        /// <summary>The blank prefabs the game loads by name (kept under an inactive holder): its items, each
        /// with an Item of that id, and its traps and creatures.</summary>
        private static void CreatePrefabs()
        {
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            foreach (string id in new[] { "medkit", "belt", "pistol", "smallmagazine", "headlamp", "combatpen", "medicalsuture", "tourniquet", "chestdrain" })
            {
                var prefab = new GameObject(id);
                prefab.transform.SetParent(holder.transform);
                Item item = prefab.AddComponent<Item>();
                item.id = id;
                item.Stats = new ItemInfo { wearable = id == "belt" || id == "headlamp" };
                if (id == "medkit" || id == "belt") item.container = prefab.AddComponent<Container>();
                if (id == "pistol") prefab.AddComponent<GunScript>();
                if (id == "smallmagazine") prefab.AddComponent<AmmoScript>();
                Resources.Add(id, prefab);
            }
            foreach (string id in new[] { "spikestabber", "barbedwirefence", "beartrap", "CaveTicks", "caveticks", "jumppad", "landmine", "soundcannon", "coil", "wallbiter", "shadecrawler", "thornbackyoung", "overgrowntick", "grabberplant", "skullcrusher", "geyser", "turret", "thornbackelder" })
            {
                var prefab = new GameObject(id);
                prefab.transform.SetParent(holder.transform);
                Resources.Add(id, prefab);
            }
        }

        /// <summary>Runs a typed line in the game console.</summary>
        public static void RunConsoleLine(string line)
        {
            Debug.Log("> " + line);
            GameConsole.RunLine(line);
        }
    }
}
