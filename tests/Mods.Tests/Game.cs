using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mods.Tests
{
    /// <summary>The one game of the test run: the host's world with every plugin loaded once.</summary>
    public sealed class GameFixture
    {
        public GameFixture()
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            if (Directory.Exists("BepInEx/config")) Directory.Delete("BepInEx/config", true);
            AnimaleseTests.WriteVoices();
            GameWorld.Create();
            Chainloader.Start();
            // CatPatch checks for updates 2 s after start, off the main thread; its log waits for no test.
            using (var log = new LogCapture())
                for (int i = 0; i < 1000 && !log.Text.Contains("CatPatch update"); i++)
                {
                    Engine.Frame();
                    Thread.Sleep(5);
                }
        }
    }

    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }

    public static class Game
    {
        /// <summary>Presses a key for one frame, then runs one more so it is released.</summary>
        public static void Press(KeyCode key)
        {
            Input.Press(key);
            Engine.Frame();
            Engine.Frame();
        }

        public static Assembly Plugin(string guid) => Chainloader.PluginInfos[guid].Instance.GetType().Assembly;

        /// <summary>Sets a plugin's config value in its .cfg file and has the plugin reload it.</summary>
        public static void SetConfig(string guid, string key, string value)
        {
            ConfigFile config = Chainloader.PluginInfos[guid].Instance.Config;
            string[] lines = File.ReadAllLines(config.ConfigFilePath);
            File.WriteAllLines(config.ConfigFilePath, lines.Select(l => l.StartsWith(key + " =") ? key + " = " + value : l));
            config.Reload();
        }
    }

    /// <summary>Collects what is written to the console (the game's and the plugins' logs) while it lives.</summary>
    public sealed class LogCapture : IDisposable
    {
        private readonly TextWriter original = Console.Out;
        private readonly StringWriter captured = new StringWriter();

        public LogCapture() => Console.SetOut(captured);

        public string Text => captured.ToString();

        public void Dispose() => Console.SetOut(original);
    }
}
