// Stand-in for the Unity engine's resources: the objects the engine holds, including inactive ones,
// and the assets loaded by path (blank placeholders: a silent clip under Sounds/, and the prefabs
// that the host adds with Add, not a Unity API).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        /// <summary>The asset at the path, the same object each time it is loaded.</summary>
        public static Object Load(string path)
        {
            if (!assets.TryGetValue(path, out Object asset))
                assets[path] = asset = path.StartsWith("Sounds/") ? AudioClip.Create(path, 0, 1, 44100, false) : new Object { name = path };
            return asset;
        }

        /// <summary>Not Unity: makes an asset loadable by its path.</summary>
        public static void Add(string path, Object asset) => assets[path] = asset;

        public static T Load<T>(string path) where T : Object => Load(path) as T;

        public static T GetBuiltinResource<T>(string path) where T : Object =>
            typeof(T) == typeof(Font) ? (T)(Object)Font.CreateDynamicFontFromOSFont(path, 14) : null;

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Cast<T>(Object.Find(typeof(T), true)));
    }
}
