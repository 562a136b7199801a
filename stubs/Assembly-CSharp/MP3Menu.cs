// Stand-in for the game's MP3 player menu: a dropdown of the songs in the custom music folder,
// whose list (and clips) the game loads once and keeps in static fields.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;

public class MP3Menu : MonoBehaviour
{
    public static List<AudioClip> clips;
    public static List<TMP_Dropdown.OptionData> dropdownList;
    public static bool loadingMusic;

    public TMP_Dropdown dropdown;

    /// <summary>Loads the song list from the custom music folder unless it is loaded or loading.</summary>
    public void UpdateList()
    {
        if (dropdownList != null || loadingMusic) return;
        loadingMusic = true;
        clips = new List<AudioClip>();
        dropdownList = new List<TMP_Dropdown.OptionData>();
        string[] extensions = { ".mp3", ".wav", ".ogg" };
        foreach (string file in Directory.GetFiles(Path.Combine(Application.dataPath, "custommusic")).OrderBy(f => f, StringComparer.Ordinal))
        {
            if (!extensions.Contains(Path.GetExtension(file).ToLowerInvariant())) continue;
            clips.Add(AudioClip.Create(Path.GetFileNameWithoutExtension(file), 0, 2, 44100, false));
            dropdownList.Add(new TMP_Dropdown.OptionData(Path.GetFileNameWithoutExtension(file)));
        }
        loadingMusic = false;
    }
}
