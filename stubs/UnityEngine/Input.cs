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

        public static bool anyKey => held.Count > 0;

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
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }
}
