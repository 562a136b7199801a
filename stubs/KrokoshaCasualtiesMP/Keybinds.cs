// Stand-in for the multiplayer mod's keybinds, language texts and console state.
using System.Collections.Generic;
using UnityEngine;

namespace KrokoshaCasualtiesMP
{
    /// <summary>The keybinds that mods add to the game's, by action name.</summary>
    public static class CoopKeybinds
    {
        public static Dictionary<string, KeyCode> as_dict = new Dictionary<string, KeyCode>();
    }

    public static class Con
    {
        /// <summary>Whether the game's console is open.</summary>
        public static bool IsConsoleOpen() => ConsoleScript.instance != null && ConsoleScript.instance.active;
    }

    /// <summary>The mod's own texts (English).</summary>
    public static class Lang
    {
        private static readonly Dictionary<string, string> texts = new Dictionary<string, string>
        {
            ["netpanel_title"] = "Multiplayer",
            ["netmode"] = "Mode:",
            ["netmode_host"] = "Host",
            ["netmode_server"] = "Server",
            ["netmode_client"] = "Client",
            ["netpanel_avgping"] = "Average Ping:",
            ["netpanel_ping"] = "Ping:",
            ["netpanel_settings"] = "Settings",
            ["netpanel_connectedplrs"] = "Connected Players:",
            ["netpanel_laststatus"] = "Last Status:"
        };

        /// <summary>The text of a key, or the key itself when there is none.</summary>
        public static string Get(ref string key, ref bool hadKey)
        {
            hadKey = texts.TryGetValue(key, out string text);
            return hadKey ? text : key;
        }
    }
}
