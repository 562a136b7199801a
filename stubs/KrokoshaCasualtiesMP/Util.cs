// Stand-in for the multiplayer mod's helpers (namespace KrokoshaCasualtiesUtils).
using KrokoshaCasualtiesMP;
using UnityEngine;

namespace KrokoshaCasualtiesUtils
{
    public static class Util
    {
        /// <summary>The body of this machine's player: the one the player camera follows.</summary>
        public static bool TryGetLocalBody(out Body body)
        {
            body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            return body != null;
        }

        public static bool IsInWorld() => WorldGeneration.world != null;

        /// <summary>
        /// Adds a keybind with its default key to the mods' keybinds and, once the game has built
        /// its settings, to the game's Controls; a bind already there (the player's choice) is kept.
        /// </summary>
        public static void RegisterKeybind(string name, KeyCode defaultKey)
        {
            if (!CoopKeybinds.as_dict.ContainsKey(name)) CoopKeybinds.as_dict[name] = defaultKey;
            if (Settings.settings != null && Settings.Get<SettingKeybind>(name) == null)
                Settings.settings.Add(new SettingKeybind { name = name, value = CoopKeybinds.as_dict[name], apply = () => { }, category = Setting.SettingCategory.Controls });
        }

        public static void PlayUISound(PlayerCamera.UISoundType type, float volume, float pitch) =>
            Debug.Log($"UI sound {type} volume {volume:0.##} pitch {pitch:0.##}");

        /// <summary>Shows or hides the game's settings (where its brightness is set).</summary>
        public static void OpenBrightnessPanel(bool open)
        {
            foreach (SettingsMenu menu in Resources.FindObjectsOfTypeAll<SettingsMenu>()) menu.gameObject.SetActive(open);
        }
    }

    public static class Util_MiscSystemExtensions
    {
        /// <summary>The rect with the border taken off each side.</summary>
        public static Rect ShrinkBorder(this Rect rect, ref float border) =>
            new Rect(rect.x + border, rect.y + border, rect.width - 2f * border, rect.height - 2f * border);
    }
}
