// Stand-in for the Unity engine's resources: the objects the engine holds, including inactive ones,
// and the assets loaded by path, which the host adds (Add, not a Unity API) as blank placeholders.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        /// <summary>Not Unity: makes an asset loadable by its path.</summary>
        public static void Add(string path, Object asset) => assets[path] = asset;

        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out Object a) ? a as T : null;

        public static T GetBuiltinResource<T>(string path) where T : Object =>
            typeof(T) == typeof(Font) ? (T)(Object)Font.CreateDynamicFontFromOSFont(path, 14) : null;

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Cast<T>(Object.Find(typeof(T), true)));
    }
}
