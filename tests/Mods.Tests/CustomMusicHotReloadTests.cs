/*
 * Checks a plugin that watches the game's custommusic folder, fills open MP3Menu dropdowns with
 * its music files once changes settle, and warns about .mp3 files with an MP4 header. Menu builds
 * a bare menu with a dropdown, Shown renders the options and selection as "a,b,c@0", and Clear
 * empties the folder and waits so each test starts with no songs.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace Mods.Tests
{
    [Collection("Game")]
    public class CustomMusicHotReloadTests
    {
        private static readonly string Folder = Path.Combine(Application.dataPath, "custommusic");

        private static void Song(string name, string content) => File.WriteAllText(Path.Combine(Folder, name), content);

        /// <summary>
        /// An inactive menu is built to show that only open menus are rebuilt.
        /// </summary>
        private static MP3Menu Menu(bool active)
        {
            var go = new GameObject("MP3 Menu");
            go.SetActive(active);
            MP3Menu menu = go.AddComponent<MP3Menu>();
            menu.dropdown = go.AddComponent<TMP_Dropdown>();
            return menu;
        }

        private static string Shown(MP3Menu menu) => string.Join(",", menu.dropdown.options.Select(o => o.text)) + "@" + menu.dropdown.value;

        /// <summary>Empties the folder and lets the plugin settle on it.</summary>
        private static void Clear()
        {
            foreach (string file in Directory.GetFiles(Folder)) File.Delete(file);
            // 1.5 s gives the plugin time to settle on the emptied folder.
            Engine.Run(1.5f);
        }

        [Fact]
        public void SettledChangesRebuildOpenMenusKeepingTheClampedSelection()
        {
            MP3Menu open = Menu(true), closed = Menu(false);
            try
            {
                Song("a.mp3", "a");
                Song("b.ogg", "b");
                Song("c.wav", "c");
                // The .txt file is not a song and does not appear in the list.
                Song("notes.txt", "n");
                Engine.Run(1.5f);
                Assert.Equal("a,b,c@0", Shown(open));
                // The inactive menu stays empty, with selection 0.
                Assert.Equal("@0", Shown(closed));

                // Selection 2 points at c. After the changes only two entries remain, so it is
                // clamped to 1: "a,d@1".
                open.dropdown.value = 2;
                File.Delete(Path.Combine(Folder, "b.ogg"));
                File.Delete(Path.Combine(Folder, "c.wav"));
                Song("d.mp3", "d");
                Engine.Run(1.5f);
                Assert.Equal("a,d@1", Shown(open));

                Song("a.mp3", "a rewritten");
                using (var log = new LogCapture())
                {
                    // Waits up to 30 frames for the reload to be scheduled. The reload has not
                    // happened after 0.3 s but has after 0.4 s.
                    for (int i = 0; i < 30 && !log.Text.Contains("Scheduling hot reload"); i++) Engine.Frame();
                    Engine.Run(0.3f);
                    Assert.DoesNotContain("Custom music cache reloaded.", log.Text);
                    Engine.Run(0.1f);
                    Assert.Contains("Custom music cache reloaded.", log.Text);
                }
            }
            finally
            {
                Object.Destroy(open.gameObject);
                Object.Destroy(closed.gameObject);
                Clear();
            }
        }

        [Fact]
        public void Mp3WithAnMp4HeaderIsWarnedAbout()
        {
            try
            {
                // renamed.mp3 carries the ftyp header, real.mp3 starts with ID3 and has ftyp
                // later, and clip.wav has the header but not the .mp3 extension. Only the first
                // should be warned about.
                Song("renamed.mp3", "\0\0\0 ftypM4A isom");
                Song("real.mp3", "ID3 0123456789abcdef ftyp");
                Song("clip.wav", "\0\0\0 ftypM4A ");
                using (var log = new LogCapture())
                {
                    Engine.Run(1.5f);
                    Assert.Contains("Custom music file has .mp3 extension but MP4/M4A header, game may reject it: renamed.mp3", log.Text);
                    Assert.DoesNotContain("real.mp3", log.Text);
                    Assert.DoesNotContain("clip.wav", log.Text);
                }
            }
            finally
            {
                Clear();
            }
        }
    }
}
