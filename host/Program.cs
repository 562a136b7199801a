// The start: does the host's part of the game. Its output folder is the game folder: it creates
// the game's objects, loads every plugin in BepInEx/plugins through the Chainloader, then runs
// frames. Each line on stdin is run by the game console and followed by a frame; the end of input
// or Application.Quit ends the run.
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static void Main()
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            Directory.CreateDirectory("BepInEx/plugins/animalese"); // 001's voice clips (none here)
            bool quit = false;
            Application.quitting += () => quit = true;
            GameWorld.Create();
            Chainloader.Start();
            Engine.Run(1f);
            string line;
            while (!quit && (line = Console.ReadLine()) != null)
            {
                GameWorld.RunConsoleLine(line);
                Engine.Frame();
            }
            Debug.Log($"Host ran {Time.frameCount} frames");
        }
    }
}
