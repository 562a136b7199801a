/*
 * Drives the CatPatch settings window and its updater through the host's drawn GUI and frame loop.
 * Each test writes update-manifest.json, clicks "Check Now for Update" through Check, and polls
 * frames with Until, because the updater's answer arrives off the main thread. Offer builds on
 * Check: it writes a payload under update-files and advertises it as 1.2.0 with its file URL and
 * hash, which the Download and Apply & Quit tests then act on. The constructor opens the main menu
 * before every test. Dispose restores the shipped manifest, waits for the updater's last log line,
 * closes the menu and deletes downloaded and served files, so the next test starts from an
 * up-to-date state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BepInEx.Bootstrap;
using HarmonyLib;
using Host;
using KrokoshaCasualtiesMP;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

namespace Mods.Tests
{
    /// <summary>003's "Cat Patch" window and its updater. The manifest lies at the address the host
    /// configures (update-manifest.json in the game folder, put back after each test); downloads are file URLs.</summary>
    [Collection("Game")]
    public class CatPatchUpdaterTests : IDisposable
    {
        /// <summary>
        /// Exact window title and status texts that the tests wait for or assert on, so changed
        /// wording in the plugin fails these tests.
        /// </summary>
        private const string Window = "CatPatch Client Settings";
        private const string Popup = "CatPatch Update Available";
        private const string Available = "CatPatch 1.2.0 is available :)";
        private const string Unavailable = "CatPatch update check unavailable. :( all my hard work";
        private const string UpToDate = "CatPatch is up to date.";
        /// <summary>
        /// Folder the updater saves downloads to, resolved against the working directory that
        /// GameFixture sets.
        /// </summary>
        private static readonly string Updates = Path.GetFullPath("BepInEx/config/CatPatch/Updates");
        /// <summary>
        /// Read once per test instance, so Dispose can write back the manifest as it stood before
        /// the test.
        /// </summary>
        private readonly string shipped = File.ReadAllText("update-manifest.json");
        /// <summary>
        /// Static because the Harmony prefix ExitedGame is a static method and can only reach
        /// static state.
        /// </summary>
        private static Process exitedGame;

        /// <summary>
        /// xUnit builds one instance per test, so the menu, and with it the Cat Patch button, is
        /// open at the start of every test.
        /// </summary>
        public CatPatchUpdaterTests() => UIMainMenu.SetOpen(true);

        public void Dispose()
        {
            // Runs an up-to-date check against the restored manifest, so any status left over from
            // a test is replaced.
            using (var log = new LogCapture())
            {
                // The updater logs after it shows the status: its line must not reach the next test's capture.
                Check(shipped, UpToDate);
                // Waits at most 500 × 10 ms = 5 s for the completion line. Without this wait, the
                // line could land in the next test's LogCapture.
                for (int i = 0; i < 500 && !log.Text.Contains("CatPatch updater check complete"); i++) Thread.Sleep(10);
            }

            // Closing the menu takes effect on the next frame, before the served and downloaded
            // files are removed.
            UIMainMenu.SetOpen(false);
            Engine.Frame();
            if (Directory.Exists(Updates)) Directory.Delete(Updates, true);
            if (Directory.Exists("update-files")) Directory.Delete("update-files", true);
        }

        [Fact]
        public void CatPatchButtonOpensAndClosesTheClientSettingsWindow()
        {
            // With the menu closed the button is hidden, and clearing PlayerCamera.main brings it
            // back. The camera and the menu are then restored for the rest of the test.
            UIMainMenu.SetOpen(false);
            Engine.Frame();
            Assert.False(GUI.IsShown("Cat\nPatch"));
            PlayerCamera.main = null;
            Engine.Frame();
            Assert.True(GUI.IsShown("Cat\nPatch"));
            PlayerCamera.main = GameWorld.Camera;
            UIMainMenu.SetOpen(true);

            OpenWindow();
            // The window lists its toggle, the check button and the installed version, which the
            // manifests below compare against.
            foreach (string text in new[] { "Show sprays", "Check Now for Update", "Installed: 1.0.1" }) Assert.True(GUI.IsShown(text), text);
            Assert.Contains(GUI.Shown, d => d.Text.Contains("DEFAULT KEYBINDS:\n\nH: Hug\nG: Spray\nI: Inspect Spray"));
            // Reads the current ShowSprays value from the plugin's .cfg, so the assert holds
            // whichever way the setting started.
            string cfg = Chainloader.PluginInfos["meow.catpatch"].Instance.Config.ConfigFilePath;
            bool shown = File.ReadAllText(cfg).Contains("ShowSprays = true");
            GUI.Click("Show sprays");
            Engine.Frame();
            // One click flips the value and writes it to the file within a frame. The second click
            // below restores it.
            Assert.Contains("ShowSprays = " + (shown ? "false" : "true"), File.ReadAllText(cfg));
            GUI.Click("Show sprays");
            Engine.Frame();
            // The host logs Application.OpenURL calls, so the capture shows which address the
            // button opens.
            using (var log = new LogCapture())
            {
                GUI.Click("Suggest a feature, join the discord");
                Engine.Frame();
                Assert.Contains("Application.OpenURL: https://community.example/invite", log.Text);
            }

            // The same button that opens the window also closes it.
            GUI.Click("Cat\nPatch");
            Engine.Frame();
            Assert.False(GUI.IsShown(Window));
        }

        [Fact]
        public void UpdateCheckRunsTwoSecondsAfterStartAndOnCheckNow()
        {
            // With no manifest the check reports unavailable.
            Check(null, Unavailable); // unreachable; the game's own check is then done for good
            // The manifest that the freshly added updater will read when it runs its check.
            File.WriteAllText("update-manifest.json", Manifest("v1.2.0", "file:///CatPatch.dll", "00"));
            // An updater as the plugin adds it at start.
            var start = new GameObject("Updater").AddComponent(Game.Plugin("meow.catpatch").GetType("CatPatchspace.CatPatchUpdater"));
            // At 1.9 s the two-second delay has not passed, so no popup is drawn yet. Until then
            // runs frames until it appears.
            Engine.Run(1.9f);
            Assert.False(GUI.IsShown(Popup));
            Until(Popup);
            // The changelog entry from Manifest is drawn with a leading "- ".
            Assert.True(GUI.IsShown("- Hugs for everyone"));
            // Removes the added updater before the Check Now steps below.
            UnityEngine.Object.Destroy(start.gameObject);

            // The version text is shown as written, so "v1.2.0" appears with its "v" in the
            // status.
            Check(Manifest("v1.2.0", "file:///CatPatch.dll", "00"), "CatPatch v1.2.0 is available :)");
            Until(Popup);
            Assert.True(GUI.IsShown("Latest: v1.2.0"));
            // "v1.0.1" counts as equal to the installed 1.0.1, so the leading "v" does not affect
            // the comparison, and no popup is shown.
            Check(Manifest("v1.0.1", "file:///CatPatch.dll", "00"), UpToDate);
            Assert.False(GUI.IsShown(Popup));
            // A null sha256 makes the check unavailable, and the reason is drawn as an error line.
            Check(Manifest("1.3.0", "file:///CatPatch.dll", null), Unavailable);
            Assert.True(GUI.IsShown("Error: Update manifest is missing sha256. hmmmmm"));
            Check("{ not json", Unavailable);
        }

        [Fact]
        public void DownloadIsKeptOnlyWhenItsHashMatches()
        {
            // The payload bytes. The hash offered first below is not theirs, so the download must
            // be rejected.
            byte[] dll = Encoding.UTF8.GetBytes("CatPatch 1.2.0");
            Offer(dll, "CatPatch.dll", new string('0', 64));
            GUI.Click("Download");
            Engine.Frame();
            Until("CatPatch update download failed.");
            Assert.True(GUI.IsShown("Error: Downloaded update failed SHA-256 verification."));
            // After a failed verification no file is left in the updates folder.
            Assert.Empty(Directory.GetFiles(Updates));

            // Sha256 gives uppercase hex, so the updater accepts the hash in that case.
            Offer(dll, "CatPatch.dll", Sha256(dll));
            GUI.Click("Download");
            Engine.Frame();
            Until("CatPatch update downloaded. Click Apply & Quit to replace the DLL after the game closes.");
            // The file is kept under the name taken from the download URL.
            Assert.Equal(dll, File.ReadAllBytes(Path.Combine(Updates, "CatPatch.dll")));
            Assert.Contains(GUI.Shown, d => d.Text.StartsWith("Click Apply & Quit."));
        }

        [Fact]
        public void ApplyAndQuitStartsTheHelperThatReplacesTheDllOnceTheGameHasExited()
        {
            // The plugin's own DLL file on disk, which the helper is expected to overwrite.
            string plugin = Game.Plugin("meow.catpatch").Location;
            byte[] original = File.ReadAllBytes(plugin);
            // The same DLL with bytes after it, so the copy this process has loaded stays readable.
            byte[] update = original.Concat(Encoding.UTF8.GetBytes("CatPatch 1.2.0")).ToArray();
            // The update passes verification, so Apply & Quit has a DLL to install.
            Offer(update, "CatPatch.dll", Sha256(update));
            GUI.Click("Download");
            Engine.Frame();
            // The download status begins with "Downloaded to:", followed by the saved path.
            Until("Downloaded to:");
            // The game finds powershell.exe (stubs/) and pwsh (.tools/, which .ci/run installs) on its PATH.
            string repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
            // Uses ':' as the separator, as PATH does on Unix-like systems.
            Environment.SetEnvironmentVariable("PATH", $"{repo}/stubs:{repo}/.tools:{Environment.GetEnvironmentVariable("PATH")}");
            // The helper waits for the game's process: here it is handed one that has already exited.
            exitedGame = Process.Start("true");
            exitedGame.WaitForExit();
            // The prefix returns false, so Harmony skips Process.GetCurrentProcess and the updater
            // receives exitedGame instead.
            var harmony = new Harmony("tests.catpatch.exitedgame");
            harmony.Patch(AccessTools.Method(typeof(Process), nameof(Process.GetCurrentProcess)), new HarmonyMethod(typeof(CatPatchUpdaterTests), nameof(ExitedGame)));
            bool quit = false;
            Action onQuit = () => quit = true;
            // Records Application.quitting, so the test can show that Apply & Quit quits the game.
            Application.quitting += onQuit;
            try
            {
                GUI.Click("Apply & Quit");
                Engine.Frame();
            }
            finally
            {
                // Unhooked and unpatched even if the click throws, since the shared game keeps
                // running for every later test.
                Application.quitting -= onQuit;
                harmony.UnpatchAll(harmony.Id);
            }

            Assert.True(quit);
            // The helper script is written under BepInEx/patchers, which the finally block removes
            // again.
            Assert.True(File.Exists("BepInEx/patchers/CatPatchApplyUpdate.ps1"));
            string log = Path.Combine(Updates, "CatPatchUpdateHelper.log");
            try
            {
                // Polls the helper's log for up to 600 × 100 ms = 60 s, since the helper runs as a
                // separate process.
                for (int i = 0; i < 600 && !(File.Exists(log) && File.ReadAllText(log).Contains("Updated CatPatch.dll")); i++) Thread.Sleep(100);
                Assert.Contains("Updated CatPatch.dll successfully.", File.ReadAllText(log));
                // The plugin now holds the update's bytes, and the .bak copy holds the original
                // bytes.
                Assert.Equal(update, File.ReadAllBytes(plugin));
                Assert.Equal(original, File.ReadAllBytes(plugin + ".bak"));
            }
            finally
            {
                // The update is the original plus a suffix, so truncating to the original length
                // restores the original bytes in place.
                using (FileStream dll = File.OpenWrite(plugin)) dll.SetLength(original.Length);
                File.Delete(plugin + ".bak");
                Directory.Delete("BepInEx/patchers", true);
            }
        }

        [Fact]
        public void ApplyRefusesAPackageThatIsNotADll()
        {
            byte[] zip = Encoding.UTF8.GetBytes("PK zip");
            // A package whose name ends in .zip is treated as a manual install rather than a DLL.
            Offer(zip, "CatPatch-1.2.0.zip", Sha256(zip));
            GUI.Click("Download");
            Engine.Frame();
            // For a zip the status asks the player to extract it by hand.
            Until("Close the game, then extract the zip's BepInEx folder into the game folder.");

            using var log = new LogCapture();
            GUI.Click("Apply & Quit");
            Engine.Frame();
            // No Application.Quit in the log and no helper script mean Apply & Quit did nothing
            // for a zip.
            Assert.DoesNotContain("Application.Quit", log.Text);
            Assert.False(File.Exists("BepInEx/patchers/CatPatchApplyUpdate.ps1"));
        }

        /// <summary>
        /// Harmony prefix: assigning __result and returning false replaces the original call's
        /// return value with exitedGame.
        /// </summary>
        private static bool ExitedGame(ref Process __result)
        {
            __result = exitedGame;
            return false;
        }

        /// <summary>
        /// The anonymous type sets the manifest's snake_case field names. A null sha256 is written
        /// as a JSON null, which the updater reports as missing.
        /// </summary>
        private static string Manifest(string version, string url, string sha256) => JsonConvert.SerializeObject(
            new { latest_version = version, download_url = url, sha256, changelog = new[] { "Hugs for everyone" } });

        /// <summary>
        /// Convert.ToHexString yields 64 uppercase hex characters for a SHA-256 digest.
        /// </summary>
        private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

        /// <summary>Serves the file as a file URL, and has a check find it as version 1.2.0.</summary>
        private static void Offer(byte[] bytes, string name, string sha256)
        {
            // A full path is needed so that Uri.AbsoluteUri produces an absolute file URL.
            string path = Path.GetFullPath(Path.Combine("update-files", name));
            Directory.CreateDirectory("update-files");
            File.WriteAllBytes(path, bytes);
            // The version is offered without a "v", matching the Available text.
            Check(Manifest("1.2.0", new Uri(path).AbsoluteUri, sha256), Available);
        }

        /// <summary>Puts the manifest at the configured address (none for null), clicks "Check Now for Update"
        /// in the window and waits for the status.</summary>
        private static void Check(string manifest, string status)
        {
            // A null manifest removes the file altogether, so the check finds nothing at the
            // configured address.
            if (manifest == null) File.Delete("update-manifest.json");
            else File.WriteAllText("update-manifest.json", manifest);
            OpenWindow();
            GUI.Click("Check Now for Update");
            Engine.Frame();
            Until(status);
        }

        private static void OpenWindow()
        {
            // Runs a frame first so IsShown reflects the current state. The button toggles the
            // window, so it is clicked only when the window is closed.
            Engine.Frame();
            if (GUI.IsShown(Window)) return;
            GUI.Click("Cat\nPatch");
            Engine.Frame();
        }

        /// <summary>Runs frames until the text is drawn (the updater works off the main thread).</summary>
        private static void Until(string text)
        {
            // Up to 1000 rounds of a 20 ms sleep and one frame, which gives the background check
            // time to post its status.
            for (int i = 0; i < 1000 && !GUI.IsShown(text); i++)
            {
                Thread.Sleep(20);
                Engine.Frame();
            }

            // On failure, the message lists every text currently drawn, to show which status
            // appeared instead.
            Assert.True(GUI.IsShown(text), text + " | " + string.Join(" | ", GUI.Shown.Select(d => d.Text)));
        }
    }
}
