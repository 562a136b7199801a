/*
 * Watches a "custommusic" folder under the game's data path. When its audio files change, it
 * clears MP3Menu's static music cache through reflection and rebuilds the dropdown of each active
 * menu. Awake resolves the reflected fields and takes a baseline snapshot. Update polls once per
 * second of unscaled time, and a changed snapshot schedules one reload a short delay later. The
 * reload warns about mislabelled .mp3 files, resets the cache, then refreshes the menus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class CustomMusicHotReload : BaseUnityPlugin
{
    private const string PluginGuid = "codex.casualtiesunknown.custommusichotreload";
    private const string PluginName = "Custom Music Hot Reload";
    private const string PluginVersion = "1.0.0";
    private const float PollIntervalSeconds = 1.0f;
    /// <summary>
    /// Each poll that finds a change sets the reload 0.35 s ahead; since polls are 1 s apart, the
    /// reload normally runs before the next poll.
    /// </summary>
    private const float ReloadDebounceSeconds = 0.35f;

    private string customMusicFolder;
    private string lastSnapshot = string.Empty;
    private float nextPollAt;
    private bool reloadPending;
    private float reloadAt;
    /// <summary>
    /// These may be null if MP3Menu lacks a field of that name; every use checks for null and skips
    /// it.
    /// </summary>
    private FieldInfo clipsField;
    private FieldInfo dropdownListField;
    private FieldInfo loadingMusicField;

    private void Awake()
    {
        customMusicFolder = Path.Combine(Application.dataPath, "custommusic");
        Directory.CreateDirectory(customMusicFolder);

        // The fields are static, so they are read and written with a null target below.
        BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        Type menuType = typeof(MP3Menu);
        clipsField = menuType.GetField("clips", flags);
        dropdownListField = menuType.GetField("dropdownList", flags);
        loadingMusicField = menuType.GetField("loadingMusic", flags);

        // The baseline keeps files already present at startup from triggering a reload.
        lastSnapshot = BuildFolderSnapshot();
        nextPollAt = Time.unscaledTime + PollIntervalSeconds;

        Logger.LogInfo("Watching custom music folder: " + customMusicFolder);
    }

    private void Update()
    {
        if (Time.unscaledTime >= nextPollAt)
        {
            nextPollAt = Time.unscaledTime + PollIntervalSeconds;
            PollFolderChanges();
        }

        if (reloadPending && Time.unscaledTime >= reloadAt)
        {
            // The flag is cleared before reloading, so a failed reload is not retried until
            // another change is detected.
            reloadPending = false;
            ReloadCustomMusic();
        }
    }

    private void PollFolderChanges()
    {
        string nextSnapshot = BuildFolderSnapshot();
        // Ordinal comparison means any change in a name, size or write time counts, including a
        // file being added or removed.
        if (string.Equals(nextSnapshot, lastSnapshot, StringComparison.Ordinal))
        {
            return;
        }

        lastSnapshot = nextSnapshot;
        reloadPending = true;
        reloadAt = Time.unscaledTime + ReloadDebounceSeconds;
        Logger.LogInfo("Detected custom music changes. Scheduling hot reload.");
    }

    private string BuildFolderSnapshot()
    {
        if (!Directory.Exists(customMusicFolder))
        {
            return string.Empty;
        }

        // Only the top directory is scanned, and sorting makes the snapshot independent of
        // enumeration order.
        IEnumerable<string> files = Directory.EnumerateFiles(customMusicFolder, "*.*", SearchOption.TopDirectoryOnly)
            .Where(IsSupportedMusicFile)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase);

        return string.Join("|", files
            .Select(file =>
            {
                FileInfo info = new FileInfo(file);
                // Invariant culture keeps numbers locale-neutral; a 2048-byte "a.ogg" gives
                // "a.ogg:2048:" plus its UTC write ticks, with entries joined by "|".
                return string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0}:{1}:{2}",
                    info.Name,
                    info.Length,
                    info.LastWriteTimeUtc.Ticks);
            })
            .ToArray());
    }

    private bool IsSupportedMusicFile(string path)
    {
        // GetExtension includes the dot and returns an empty string for files without an
        // extension, which never match.
        string extension = Path.GetExtension(path);
        return extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".wav", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".ogg", StringComparison.OrdinalIgnoreCase);
    }

    private void ReloadCustomMusic()
    {
        try
        {
            LogSuspiciousMusicFiles();
            ResetStaticMusicCache();
            RefreshOpenMenus();
            Logger.LogInfo("Custom music cache reloaded.");
        }
        catch (Exception exception)
        {
            Logger.LogError("Failed to hot reload custom music: " + exception);
        }
    }

    /// <summary>
    /// Leaves MP3Menu with no cached clips or list; RefreshOpenMenus depends on UpdateList
    /// rebuilding dropdownList afterwards.
    /// </summary>
    private void ResetStaticMusicCache()
    {
        if (loadingMusicField != null)
        {
            loadingMusicField.SetValue(null, false);
        }

        if (dropdownListField != null)
        {
            dropdownListField.SetValue(null, null);
        }

        if (clipsField != null)
        {
            clipsField.SetValue(null, null);
        }
    }

    private void RefreshOpenMenus()
    {
        // FindObjectsOfTypeAll also returns inactive objects, hence the active and enabled checks.
        MP3Menu[] menus = Resources.FindObjectsOfTypeAll<MP3Menu>();
        for (int index = 0; index < menus.Length; index++)
        {
            MP3Menu menu = menus[index];
            if (menu == null || menu.dropdown == null || !menu.isActiveAndEnabled || !menu.gameObject.activeInHierarchy)
            {
                continue;
            }

            try
            {
                // Any running coroutines are stopped before the rebuild, and the loading flag is
                // reset again for this menu's refresh.
                menu.StopAllCoroutines();
                if (loadingMusicField != null)
                {
                    loadingMusicField.SetValue(null, false);
                }

                int previousValue = menu.dropdown.value;
                menu.dropdown.ClearOptions();
                menu.UpdateList();

                var catalog = dropdownListField != null
                    ? dropdownListField.GetValue(null) as List<TMP_Dropdown.OptionData>
                    : null;

                if (catalog != null)
                {
                    menu.dropdown.AddOptions(catalog);
                    if (menu.dropdown.options.Count > 0)
                    {
                        // The old selection is clamped to the new list: index 5 with only 3
                        // options becomes 2.
                        menu.dropdown.value = Mathf.Clamp(previousValue, 0, menu.dropdown.options.Count - 1);
                        menu.dropdown.RefreshShownValue();
                    }
                }
            }
            catch (Exception exception)
            {
                // The catch is per menu, so one failing menu does not stop the others from
                // refreshing.
                Logger.LogWarning("Failed to refresh an open MP3 menu: " + exception.Message);
            }
        }
    }

    private void LogSuspiciousMusicFiles()
    {
        if (!Directory.Exists(customMusicFolder))
        {
            return;
        }

        string[] files = Directory.GetFiles(customMusicFolder, "*.*", SearchOption.TopDirectoryOnly);
        for (int index = 0; index < files.Length; index++)
        {
            string file = files[index];
            if (!IsSupportedMusicFile(file))
            {
                continue;
            }

            try
            {
                string extension = Path.GetExtension(file);
                // Math.Min reads at most 16 bytes and copes with shorter files; an empty file
                // gives an empty header and no warning.
                byte[] header = new byte[Math.Min(16, (int)new FileInfo(file).Length)];
                using (FileStream stream = File.OpenRead(file))
                {
                    stream.Read(header, 0, header.Length);
                }

                string asciiHeader = System.Text.Encoding.ASCII.GetString(header);
                // "ftyp" is the box type that opens ISO base media (MP4/M4A) files; it is searched
                // for anywhere in the header.
                bool looksLikeMp4 = asciiHeader.Contains("ftyp");
                if (extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase) && looksLikeMp4)
                {
                    Logger.LogWarning("Custom music file has .mp3 extension but MP4/M4A header, game may reject it: " + Path.GetFileName(file));
                }
            }
            catch (Exception exception)
            {
                // An unreadable file is logged and skipped, and the remaining files are still
                // inspected.
                Logger.LogWarning("Failed to inspect custom music file header: " + Path.GetFileName(file) + " :: " + exception.Message);
            }
        }
    }
}
