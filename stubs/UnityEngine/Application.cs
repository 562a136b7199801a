// Stand-in for the Unity engine's Application: the game's data folder lies in the working
// directory (the game folder); Quit raises quitting, which ends the host program's run.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "Game_Data");

        public static string persistentDataPath => Path.Combine(Directory.GetCurrentDirectory(), "PersistentData");

        public static event Action quitting;

        public static void Quit()
        {
            Debug.Log("Application.Quit");
            quitting?.Invoke();
        }

        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);
    }
}
