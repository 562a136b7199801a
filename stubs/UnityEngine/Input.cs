// Stand-in for the Unity engine's input. Not Unity APIs: Press, Hold and Release, which the host
// program and the tests call to press a key (or mouse button) in the next frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pressOnce = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> holdNext = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> releaseNext = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; set; }

        public static Vector2 mouseScrollDelta { get; set; }

        public static bool anyKeyDown => down.Count > 0;

        /// <summary>Not Unity: the key goes down in the next frame and up in the one after.</summary>
        public static void Press(KeyCode key) => pressOnce.Add(key);

        /// <summary>Not Unity: the key goes down in the next frame and stays held until Release.</summary>
        public static void Hold(KeyCode key) => holdNext.Add(key);

        /// <summary>Not Unity: a held key goes up in the next frame.</summary>
        public static void Release(KeyCode key) => releaseNext.Add(key);

        internal static void BeginFrame()
        {
            down.Clear();
            up.Clear();
            foreach (KeyCode k in releaseNext) if (held.Remove(k)) up.Add(k);
            releaseNext.Clear();
            foreach (KeyCode k in holdNext) if (held.Add(k)) down.Add(k);
            holdNext.Clear();
            foreach (KeyCode k in pressOnce)
            {
                if (held.Add(k)) down.Add(k);
                releaseNext.Add(k);
            }
            pressOnce.Clear();
        }

        internal static KeyCode FirstKeyDown() => down.Count > 0 ? System.Linq.Enumerable.First(down) : KeyCode.None;

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        public static bool GetKey(KeyCode key) => held.Contains(key);

        public static bool GetKeyUp(KeyCode key) => up.Contains(key);

        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
    }

    public enum KeyCode
    {
        None = 0,
        Escape = 27,
        E = 101, F, G, H, I, J, K,
        Q = 113,
        V = 118,
        Mouse0 = 323, Mouse1, Mouse2
    }
}
