// Stand-in for the game's settings: the list of options (with keybinds among them) that the game
// builds from its defaults when its settings menu starts.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Setting
{
    public enum SettingCategory { Audio, UserInterface, Controls }

    public string name;
    public SettingCategory category;
}

public class SettingBool : Setting
{
    public bool value;
}

public class SettingFloat : Setting
{
    public float value;
    public float min;
    public float max = 1f;
    public Func<float, string> formatValue;
}

public class SettingKeybind : Setting
{
    public KeyCode value;
    public Action apply;
}

public class Settings
{
    public static List<Setting> settings;

    public static T Get<T>(string name) where T : Setting
    {
        return settings?.Find(s => s != null && s.name == name) as T;
    }

    public static List<Setting> DefaultSettings()
    {
        return new List<Setting>
        {
            new SettingBool { name = "tooltips", category = Setting.SettingCategory.UserInterface, value = true },
            new SettingFloat { name = "volume", category = Setting.SettingCategory.Audio, value = 1f, min = 0f, max = 1f },
            new SettingKeybind { name = "interact", category = Setting.SettingCategory.Controls, value = KeyCode.F, apply = () => { } }
        };
    }
}

public class KeyBinds
{
    /// <summary>The binds in use this session by action name; they take precedence over the settings.</summary>
    public static Dictionary<string, KeyCode> cachedBinds = new Dictionary<string, KeyCode>();

    /// <summary>The key bound to an action, or None when it has no bind.</summary>
    public static KeyCode GetBind(string name)
    {
        if (cachedBinds.TryGetValue(name, out KeyCode cached)) return cached;
        SettingKeybind bind = Settings.Get<SettingKeybind>(name);
        return bind == null ? KeyCode.None : bind.value;
    }

    /// <summary>The name shown for an action's key; empty when it has none.</summary>
    public static string GetBindName(string name)
    {
        KeyCode key = GetBind(name);
        return key == KeyCode.None ? "" : key.ToString();
    }
}

public class SettingsMenu : MonoBehaviour
{
    /// <summary>The game builds its settings from the defaults once its settings menu starts.</summary>
    public void Start()
    {
        Locale.LoadLanguage();
        if (Settings.settings == null) Settings.settings = Settings.DefaultSettings();
    }
}
