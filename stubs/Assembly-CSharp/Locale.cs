// Stand-in for the game's localization: the loaded language's texts by key.
using System.Collections.Generic;

public class Locale
{
    public static Language currentLang = new Language();

    /// <summary>Loads the chosen language afresh, as the game does when its settings menu starts.</summary>
    public static void LoadLanguage()
    {
        currentLang = new Language();
    }

    /// <summary>The text of a key in the loaded language, or the key itself when it has none.</summary>
    public static string GetOther(string str)
    {
        return currentLang.other.TryGetValue(str, out string text) ? text : str;
    }

    public class Language
    {
        public Dictionary<string, string> other = new Dictionary<string, string>();
    }
}
