/*
 * Checks a remote JSON manifest for a newer CatPatch release, downloads and SHA-256-verifies the
 * package, and shows a Unity IMGUI popup that can hand a DLL update to a PowerShell helper and
 * then quit the game. Start schedules a one-time check a couple of seconds after launch and Update
 * fires it, after which ForceCheckNow, DownloadUpdate and ApplyDownloadedUpdateAndQuit move the
 * state along. The check and the download run on thread-pool workers, so the fields they write are
 * read and written under the static Sync lock, and OnGUI copies that state each frame before
 * drawing. A download must finish and pass the hash check before Apply & Quit is offered, and
 * automatic replacement is only attempted for packages judged to be a single DLL.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace CatPatchspace
{
    internal sealed class CatPatchUpdater : MonoBehaviour
    {
        private const string DefaultManifestUrl = "https://updates.example/releases/main/manifest.json";
        /// <summary>
        /// Applied by TimeoutWebClient to each request as both the request timeout and the
        /// read/write timeout, so a stalled server makes the worker fail after about five seconds
        /// and the busy flags are released.
        /// </summary>
        private const int RequestTimeoutMs = 5000;
        /// <summary>
        /// Measured on the real-time clock from Start, so game time scaling or pausing doesn't push
        /// back the first check.
        /// </summary>
        private const double StartupCheckDelaySeconds = 2.0;

        /// <summary>
        /// Set in Awake; if more than one component wakes, the last one wins.
        /// </summary>
        public static CatPatchUpdater Instance { get; private set; }

        /// <summary>
        /// Static, so one lock guards the instance fields below; worker threads and the Unity main
        /// thread both go through it.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// Replaced only by a successful check; a failed check leaves the previous manifest in
        /// place.
        /// </summary>
        private CatPatchUpdateManifest _manifest;
        private string _status = "Checking for CatPatch updates...";
        private string _error;
        private string _downloadPath;
        private bool _isChecking;
        private bool _isDownloading;
        private bool _updateAvailable;
        private bool _downloadComplete;
        /// <summary>
        /// Set when a check finds a newer version and cleared by a failed check or by the
        /// Later/Close button; OnGUI draws nothing while it is false.
        /// </summary>
        private bool _showStartupPopup;
        /// <summary>
        /// Blocks a second Apply &amp; Quit while the helper is being launched; it is reset when
        /// the launch fails and when a new download starts.
        /// </summary>
        private bool _applyStarted;
        /// <summary>
        /// Together with _startupCheckAt this makes the automatic check fire once; a manual
        /// ForceCheckNow also sets it, which cancels the pending automatic check.
        /// </summary>
        private bool _startupCheckStarted;
        private double _startupCheckAt;
        /// <summary>
        /// _popupRect and _popupScrollPosition are only touched from Unity callbacks on the main
        /// thread, so they are not guarded by Sync.
        /// </summary>
        private Rect _popupRect;
        private Vector2 _popupScrollPosition;

        /// <summary>
        /// Each public getter takes Sync because the workers write these fields from pool threads.
        /// </summary>
        public bool UpdateAvailable
        {
            get
            {
                lock (Sync)
                {
                    return _updateAvailable;
                }
            }
        }

        public bool IsBusy
        {
            get
            {
                lock (Sync)
                {
                    return _isChecking || _isDownloading;
                }
            }
        }

        public string Status
        {
            get
            {
                lock (Sync)
                {
                    return _status;
                }
            }
        }

        public string Error
        {
            get
            {
                lock (Sync)
                {
                    return _error;
                }
            }
        }

        public string LatestVersion
        {
            get
            {
                lock (Sync)
                {
                    return _manifest != null ? _manifest.LatestVersion : null;
                }
            }
        }

        public string DownloadPath
        {
            get
            {
                lock (Sync)
                {
                    return _downloadPath;
                }
            }
        }

        public bool DownloadComplete
        {
            get
            {
                lock (Sync)
                {
                    return _downloadComplete;
                }
            }
        }

        /// <summary>
        /// Same test OnGUI uses to enable Apply &amp; Quit, plus a null check on the manifest.
        /// </summary>
        public bool CanApplyDownloadedUpdate
        {
            get
            {
                lock (Sync)
                {
                    return _downloadComplete && _manifest != null && IsDllPackage(_manifest, _downloadPath);
                }
            }
        }

        private void Awake()
        {
            Instance = this;

            try
            {
                // Adds TLS 1.2 to the enabled protocols without removing the others; any failure
                // is ignored so the component still starts.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch
            {
            }
        }

        private void Start()
        {
            _startupCheckAt = Time.realtimeSinceStartupAsDouble + StartupCheckDelaySeconds;
            _popupRect = CreateDefaultPopupRect();
        }

        private void Update()
        {
            // Polled every frame until the delay has passed, then the flag stops any further
            // automatic checks.
            if (!_startupCheckStarted && Time.realtimeSinceStartupAsDouble >= _startupCheckAt)
            {
                _startupCheckStarted = true;
                ForceCheckNow();
            }
        }

        public void ForceCheckNow()
        {
            // The URL is read on the main thread and handed to the worker as an argument.
            string manifestUrl = CatPatchClientSettings.UpdateManifestUrl;

            lock (Sync)
            {
                // A request made while a check or download is running is dropped silently, so at
                // most one worker is active at a time.
                if (_isChecking || _isDownloading)
                    return;

                _startupCheckStarted = true;
                _isChecking = true;
                _error = null;
                _status = "Checking for CatPatch updates...";
            }

            ThreadPool.QueueUserWorkItem(_ => CheckForUpdatesWorker(manifestUrl));
        }

        public void DownloadUpdate()
        {
            lock (Sync)
            {
                // Downloading requires a finished check that found a newer version; otherwise the
                // call does nothing.
                if (_isChecking || _isDownloading || !_updateAvailable || _manifest == null)
                    return;

                _isDownloading = true;
                _error = null;
                _downloadComplete = false;
                // Clearing this flag lets a fresh download be applied even after an earlier apply
                // attempt.
                _applyStarted = false;
                _status = "Downloading CatPatch " + _manifest.LatestVersion + "...";
            }

            ThreadPool.QueueUserWorkItem(_ => DownloadUpdateWorker());
        }

        public List<string> GetChangelog()
        {
            lock (Sync)
            {
                // Returns a copy taken under the lock, so the caller can iterate it while a later
                // check swaps the manifest; it returns an empty list when nothing is known.
                if (_manifest == null || _manifest.Changelog == null)
                    return new List<string>();

                return new List<string>(_manifest.Changelog);
            }
        }

        private void CheckForUpdatesWorker(string manifestUrl)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(manifestUrl))
                    throw new InvalidDataException("Update manifest URL is empty. Meow failed, kill him with sticks");

                // Download, parsing and validation all happen outside the lock; any exception,
                // including a timeout or a JSON error, lands in the catch below.
                string json = DownloadString(manifestUrl);
                CatPatchUpdateManifest manifest = JsonConvert.DeserializeObject<CatPatchUpdateManifest>(json);
                ValidateManifest(manifest);
                // Example: a remote "v1.2.0" parses as 1.2.0 and is newer than 1.0.1, so available
                // is true; a remote "1.0.1" is equal and so not newer.
                bool available = IsRemoteVersionNewer(manifest.LatestVersion, Plugin.ModVersion);

                lock (Sync)
                {
                    _manifest = manifest;
                    _updateAvailable = available;
                    // A new manifest invalidates any earlier download, so the completion flag and
                    // path are reset even when no update is found.
                    _downloadComplete = false;
                    _downloadPath = null;

                    if (available)
                        _showStartupPopup = true;

                    _status = available
                        ? "CatPatch " + manifest.LatestVersion + " is available :)"
                        : "CatPatch is up to date.";
                }

                Plugin.Logger.LogInfo("CatPatch updater check complete. Latest=" + manifest.LatestVersion + ", current=1.0.1, available=" + available);
            }
            catch (Exception ex)
            {
                lock (Sync)
                {
                    // On failure the popup is hidden and availability is cleared, but _manifest
                    // keeps whatever an earlier check stored.
                    _error = ex.Message;
                    _updateAvailable = false;
                    _showStartupPopup = false;
                    _status = "CatPatch update check unavailable. :( all my hard work";
                }

                Plugin.Logger.LogWarning("CatPatch update check failed: " + ex);
            }
            finally
            {
                // Cleared in finally so the busy flag drops whether the check succeeded or threw.
                lock (Sync)
                {
                    _isChecking = false;
                }
            }
        }

        private void DownloadUpdateWorker()
        {
            CatPatchUpdateManifest manifest;
            lock (Sync)
            {
                // The manifest is read once under the lock; DownloadUpdate has already required it
                // to be non-null, and a later check replacing _manifest doesn't affect this
                // download.
                manifest = _manifest;
            }

            try
            {
                string fileName = GetDownloadFileName(manifest.DownloadUrl, manifest.LatestVersion);
                string updateDir = Path.Combine(Paths.ConfigPath, "CatPatch", "Updates");
                Directory.CreateDirectory(updateDir);

                // The file is written under a .tmp name first, so the final path only ever holds a
                // download that passed the hash check.
                string tempPath = Path.Combine(updateDir, fileName + ".tmp");
                string finalPath = Path.Combine(updateDir, fileName);

                DownloadFile(manifest.DownloadUrl, tempPath);

                // ComputeSha256 yields lowercase hex and NormalizeHash strips spaces and dashes
                // from the manifest value; the comparison ignores case, so uppercase or
                // dash-grouped hex in the manifest still matches.
                string actualHash = ComputeSha256(tempPath);
                string expectedHash = NormalizeHash(manifest.Sha256);
                if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(tempPath);
                    throw new InvalidDataException("Downloaded update failed SHA-256 verification.");
                }

                // File.Move throws when the target exists, so an older file with the same name is
                // deleted first.
                if (File.Exists(finalPath))
                    File.Delete(finalPath);

                File.Move(tempPath, finalPath);

                lock (Sync)
                {
                    _downloadPath = finalPath;
                    _downloadComplete = true;
                    // The status text depends on the package type: a DLL package can be applied by
                    // the helper, any other package has to be extracted by hand.
                    _status = IsDllPackage(manifest, finalPath)
                        ? "CatPatch update downloaded. Click Apply & Quit to replace the DLL after the game closes."
                        : "CatPatch update downloaded. Close the game, then extract the BepInEx folder from the zip into your game folder.";
                }

                Plugin.Logger.LogInfo("CatPatch update downloaded and verified: " + finalPath);
            }
            catch (Exception ex)
            {
                lock (Sync)
                {
                    _error = ex.Message;
                    _downloadComplete = false;
                    _status = "CatPatch update download failed.";
                }

                Plugin.Logger.LogWarning("CatPatch update download failed: " + ex);
            }
            finally
            {
                lock (Sync)
                {
                    // Cleared in finally so a new download or check can start after either
                    // outcome.
                    _isDownloading = false;
                }
            }
        }
        public void ApplyDownloadedUpdateAndQuit()
        {
            string sourcePath;

            lock (Sync)
            {
                // Ignored when an apply is already running, nothing has been downloaded, or the
                // path is missing.
                if (_applyStarted || !_downloadComplete || _manifest == null || string.IsNullOrWhiteSpace(_downloadPath))
                    return;

                sourcePath = _downloadPath;
                CatPatchUpdateManifest manifest = _manifest;

                // A non-DLL package is refused with an error, but _applyStarted stays false so the
                // popup remains usable.
                if (!IsDllPackage(manifest, sourcePath))
                {
                    _error = "Automatic replacement only supports direct CatPatch.dll downloads.";
                    return;
                }

                _applyStarted = true;
                _error = null;
                _status = "Starting CatPatch update helper...";
            }

            try
            {
                // The helper script is rewritten on every apply, so its content always matches
                // GetApplyHelperScript.
                string scriptPath = EnsureApplyHelperScript();
                // The destination is the file this assembly was loaded from, which the helper
                // overwrites once the game process has gone.
                string destinationPath = Assembly.GetExecutingAssembly().Location;
                string logPath = Path.Combine(Paths.ConfigPath, "CatPatch", "Updates", "CatPatchUpdateHelper.log");
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));

                // PowerShell gets this process id so the script can wait for the game to exit
                // before copying; execution policy is bypassed for this run only, and no window is
                // shown.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File " +
                                QuoteArgument(scriptPath) +
                                " -ProcessId " + Process.GetCurrentProcess().Id +
                                " -SourcePath " + QuoteArgument(sourcePath) +
                                " -DestinationPath " + QuoteArgument(destinationPath) +
                                " -LogPath " + QuoteArgument(logPath),
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                Process.Start(startInfo);

                lock (Sync)
                {
                    _status = "CatPatch update helper started. Quitting game...";
                }

                Plugin.Logger.LogInfo("CatPatch update helper started: " + scriptPath);

                // Quit is requested only after the helper has started; the file copy then happens
                // outside the game once it has exited.
                Application.Quit();
            }
            catch (Exception ex)
            {
                lock (Sync)
                {
                    // Resetting the flag on failure lets the user press Apply & Quit again.
                    _applyStarted = false;
                    _error = ex.Message;
                    _status = "Failed to start CatPatch update helper. All my hard work :(";
                }

                Plugin.Logger.LogWarning("Failed to start CatPatch update helper: " + ex);
            }
        }

        private void OnGUI()
        {
            CatPatchUpdateManifest manifest;
            string status;
            string error;
            string downloadPath;
            bool isBusy;
            bool downloadComplete;
            bool canApply;

            lock (Sync)
            {
                // Nothing is drawn unless a check found an update and the popup hasn't been
                // dismissed.
                if (!_showStartupPopup || !_updateAvailable || _manifest == null)
                    return;

                manifest = _manifest;
                status = _status;
                error = _error;
                downloadPath = _downloadPath;
                isBusy = _isChecking || _isDownloading;
                downloadComplete = _downloadComplete;
                // All shared state is copied into locals so the drawing and button logic work from
                // one snapshot while workers change the fields; the button handlers take the lock
                // themselves.
                canApply = _downloadComplete && IsDllPackage(_manifest, _downloadPath);
            }

            ClampPopupToScreen();
            // The window id is the hash of a constant string, so IMGUI matches the same window
            // across frames; the returned rect carries any drag the user made.
            _popupRect = GUI.Window("CatPatchUpdatePopup".GetHashCode(), _popupRect, delegate(int _)
            {
                DrawUpdatePopup(manifest, status, error, downloadPath, isBusy, downloadComplete, canApply);
            }, "CatPatch Update Available");
        }

        private void DrawUpdatePopup(
            CatPatchUpdateManifest manifest,
            string status,
            string error,
            string downloadPath,
            bool isBusy,
            bool downloadComplete,
            bool canApply)
        {
            GUIStyle wrap = new GUIStyle(GUI.skin.label)
            {
                wordWrap = true
            };

            GUILayout.BeginVertical();

            GUILayout.Label("CatPatch " + manifest.LatestVersion + " is available. You currently have 1.0.1.", wrap);
            GUILayout.Space(6f);

            // The scroll area fills the window minus room for the header and the buttons but never
            // drops below 170 pixels; at the default height of 520 it is 345.
            float changelogHeight = Mathf.Max(170f, _popupRect.height - 175f);
            _popupScrollPosition = GUILayout.BeginScrollView(_popupScrollPosition, GUILayout.Height(changelogHeight));

            if (manifest.Changelog != null && manifest.Changelog.Count > 0)
            {
                GUILayout.Label("Changelog", wrap);
                for (int i = 0; i < manifest.Changelog.Count; i++)
                {
                    GUILayout.Label("- " + manifest.Changelog[i], wrap);
                }

                GUILayout.Space(6f);
            }

            GUILayout.Label(status, wrap);

            if (!string.IsNullOrWhiteSpace(error))
            {
                GUILayout.Label("Error: " + error, wrap);
            }

            if (downloadComplete)
            {
                GUILayout.Space(6f);
                GUILayout.Label("Downloaded to:", wrap);
                GUILayout.Label(downloadPath, wrap);

                GUILayout.Label(
                    canApply
                        ? "Click Apply & Quit. CatPatch will close the game and the helper in BepInEx\\patchers will replace CatPatch.dll after the process exits."
                        : "Close the game, then extract the zip's BepInEx folder into the game folder.",
                    wrap);
            }
            else
            {
                GUILayout.Space(6f);
                // Before a download there is no local path, so the DLL test relies on the manifest
                // fields and the download URL alone.
                GUILayout.Label(
                    IsDllPackage(manifest, null)
                        ? "This update downloads CatPatch.dll directly. After download, CatPatch can apply it after quitting the game."
                        : "This update package contains a BepInEx folder. After downloading, close the game and merge that folder into your game directory.",
                    wrap);
            }

            GUILayout.EndScrollView();
            GUILayout.Space(8f);

            GUILayout.BeginHorizontal();

            // GUI.enabled greys out each button in turn: Download only while idle with nothing
            // downloaded, Apply & Quit only while idle with an applicable DLL, and the dismiss
            // button never.
            GUI.enabled = !isBusy && !downloadComplete;
            if (GUILayout.Button("Download"))
            {
                DownloadUpdate();
            }

            GUI.enabled = !isBusy && canApply;
            if (GUILayout.Button("Apply & Quit"))
            {
                ApplyDownloadedUpdateAndQuit();
            }

            GUI.enabled = true;
            if (GUILayout.Button(downloadComplete ? "Close" : "Later"))
            {
                DismissStartupPopup();
            }

            GUILayout.EndHorizontal();

            GUILayout.EndVertical();

            // Restored so that later IMGUI drawing in the frame isn't left disabled; the top 24
            // pixels of the window act as the drag handle.
            GUI.enabled = true;
            GUI.DragWindow(new Rect(0f, 0f, _popupRect.width, 24f));
        }

        /// <summary>
        /// Only hides the popup; the manifest and the download state are kept.
        /// </summary>
        private void DismissStartupPopup()
        {
            lock (Sync)
            {
                _showStartupPopup = false;
            }
        }

        private static Rect CreateDefaultPopupRect()
        {
            // Example: on a 1920x1080 screen this gives 720x520 centred at (600, 280); on a
            // 600x400 screen it shrinks to 560x360, keeping a 20-pixel margin on each side.
            float width = Mathf.Min(720f, Screen.width - 40f);
            float height = Mathf.Min(520f, Screen.height - 40f);
            return new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
        }

        private void ClampPopupToScreen()
        {
            // A zero or negative size, as before Start has run, falls back to the default centred
            // rect.
            if (_popupRect.width <= 0 || _popupRect.height <= 0)
            {
                _popupRect = CreateDefaultPopupRect();
            }

            // The size is first raised to at least 520x360 and then capped at the screen size less
            // 20 pixels, and the position is clamped to keep a 10-pixel margin; a 720-wide window
            // on a 1920-wide screen can sit at any x from 10 to 1190.
            _popupRect.width = Mathf.Min(Mathf.Max(_popupRect.width, 520f), Screen.width - 20f);
            _popupRect.height = Mathf.Min(Mathf.Max(_popupRect.height, 360f), Screen.height - 20f);
            _popupRect.x = Mathf.Clamp(_popupRect.x, 10f, Screen.width - _popupRect.width - 10f);
            _popupRect.y = Mathf.Clamp(_popupRect.y, 10f, Screen.height - _popupRect.height - 10f);
        }

        private static string DownloadString(string url)
        {
            // Each call builds and disposes its own client, so headers and timeouts never carry
            // over between requests.
            using (TimeoutWebClient client = CreateClient())
            {
                return client.DownloadString(url);
            }
        }

        private static void DownloadFile(string url, string path)
        {
            using (TimeoutWebClient client = CreateClient())
            {
                client.DownloadFile(url, path);
            }
        }

        private static TimeoutWebClient CreateClient()
        {
            TimeoutWebClient client = new TimeoutWebClient(RequestTimeoutMs);
            // The no-cache header asks caches along the way for a fresh copy, so a newly published
            // manifest is seen at once.
            client.Headers[HttpRequestHeader.UserAgent] = "CatPatch/1.0.1";
            client.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            return client;
        }

        /// <summary>
        /// Any missing field aborts the check through the worker's catch, so a partial manifest
        /// never marks an update as available.
        /// </summary>
        private static void ValidateManifest(CatPatchUpdateManifest manifest)
        {
            if (manifest == null)
                throw new InvalidDataException("Update manifest was empty. Uh i dunno lol");
            if (string.IsNullOrWhiteSpace(manifest.LatestVersion))
                throw new InvalidDataException("Update manifest is missing latest_version. thats weird");
            if (string.IsNullOrWhiteSpace(manifest.DownloadUrl))
                throw new InvalidDataException("Update manifest is missing download_url. :blush:");
            if (string.IsNullOrWhiteSpace(manifest.Sha256))
                throw new InvalidDataException("Update manifest is missing sha256. hmmmmm");
        }

        /// <summary>
        /// Unparseable versions become 0.0.0, so a malformed remote version is never newer; Version
        /// treats undefined parts as lower, so "1.0" counts as older than "1.0.1".
        /// </summary>
        private static bool IsRemoteVersionNewer(string remoteVersion, string currentVersion)
        {
            Version remote = ParseVersion(remoteVersion);
            Version current = ParseVersion(currentVersion);
            return remote.CompareTo(current) > 0;
        }

        private static Version ParseVersion(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return new Version(0, 0, 0);

            // Surrounding whitespace and any leading 'v' or 'V' are removed, so " v1.2.3 " parses
            // as 1.2.3.
            string cleaned = value.Trim().TrimStart('v', 'V');
            Version version;
            if (Version.TryParse(cleaned, out version))
                return version;

            return new Version(0, 0, 0);
        }

        private static string GetDownloadFileName(string downloadUrl, string latestVersion)
        {
            try
            {
                // Takes the last segment of the URL path, without the query string; for
                // .../files/CatPatch.dll?x=1 this is CatPatch.dll.
                string fileName = Path.GetFileName(new Uri(downloadUrl).AbsolutePath);
                if (!string.IsNullOrWhiteSpace(fileName))
                    return fileName;
            }
            catch
            {
            }

            // Used when the URL path ends in a slash or the URL can't be parsed.
            return "CatPatch-" + latestVersion + ".zip";
        }

        /// <summary>
        /// Four tests in order, first match wins: PackageType equals "dll", the manifest FileName
        /// ends in .dll, the given local path ends in .dll, or the download URL path ends in .dll;
        /// an unparseable URL counts as not a DLL.
        /// </summary>
        private static bool IsDllPackage(CatPatchUpdateManifest manifest, string downloadPath)
        {
            if (manifest != null && string.Equals(manifest.PackageType, "dll", StringComparison.OrdinalIgnoreCase))
                return true;

            if (manifest != null && !string.IsNullOrWhiteSpace(manifest.FileName) && manifest.FileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                return true;

            if (!string.IsNullOrWhiteSpace(downloadPath) && downloadPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                return true;

            if (manifest != null && !string.IsNullOrWhiteSpace(manifest.DownloadUrl))
            {
                try
                {
                    return new Uri(manifest.DownloadUrl).AbsolutePath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                }
            }

            return false;
        }

        private static string EnsureApplyHelperScript()
        {
            // The script goes into BepInEx's patchers folder, which is created if absent, and the
            // script file is overwritten each time.
            string patchersDir = Path.Combine(Paths.BepInExRootPath, "patchers");
            Directory.CreateDirectory(patchersDir);

            string scriptPath = Path.Combine(patchersDir, "CatPatchApplyUpdate.ps1");
            File.WriteAllText(scriptPath, GetApplyHelperScript(), Encoding.UTF8);
            return scriptPath;
        }

        private static string GetApplyHelperScript()
        {
            // The helper waits up to 120 seconds for the game process to exit, pauses another 700
            // ms, backs up the current DLL as .bak, copies the download over it, and logs the
            // outcome to LogPath with exit code 0 or 1.
            return "param(\n" +
                   "    [int]$ProcessId,\n" +
                   "    [string]$SourcePath,\n" +
                   "    [string]$DestinationPath,\n" +
                   "    [string]$LogPath\n" +
                   ")\n" +
                   "\n" +
                   "function Write-CatPatchLog {\n" +
                   "    param([string]$Message)\n" +
                   "    $stamp = Get-Date -Format 'yyyy-MM-dd HH:mm:ss'\n" +
                   "    Add-Content -LiteralPath $LogPath -Value \"[$stamp] $Message\"\n" +
                   "}\n" +
                   "\n" +
                   "try {\n" +
                   "    New-Item -ItemType Directory -Force -Path (Split-Path -Parent $LogPath) | Out-Null\n" +
                   "    Write-CatPatchLog \"Waiting for game process $ProcessId to exit.\"\n" +
                   "\n" +
                   "    $process = Get-Process -Id $ProcessId -ErrorAction SilentlyContinue\n" +
                   "    if ($process) {\n" +
                   "        Wait-Process -Id $ProcessId -Timeout 120 -ErrorAction SilentlyContinue\n" +
                   "    }\n" +
                   "\n" +
                   "    Start-Sleep -Milliseconds 700\n" +
                   "\n" +
                   "    if (!(Test-Path -LiteralPath $SourcePath)) {\n" +
                   "        throw \"Downloaded update was not found: $SourcePath\"\n" +
                   "    }\n" +
                   "\n" +
                   "    $destinationDir = Split-Path -Parent $DestinationPath\n" +
                   "    New-Item -ItemType Directory -Force -Path $destinationDir | Out-Null\n" +
                   "\n" +
                   "    if (Test-Path -LiteralPath $DestinationPath) {\n" +
                   "        Copy-Item -LiteralPath $DestinationPath -Destination ($DestinationPath + '.bak') -Force\n" +
                   "    }\n" +
                   "\n" +
                   "    Copy-Item -LiteralPath $SourcePath -Destination $DestinationPath -Force\n" +
                   "    Write-CatPatchLog \"Updated CatPatch.dll successfully.\"\n" +
                   "    exit 0\n" +
                   "}\n" +
                   "catch {\n" +
                   "    Write-CatPatchLog \"Failed to update CatPatch.dll: $($_.Exception.Message)\"\n" +
                   "    exit 1\n" +
                   "}\n";
        }

        private static string QuoteArgument(string value)
        {
            // Wraps the value in double quotes and backslash-escapes any inner quotes, and null
            // becomes a pair of empty quotes; C:\Games\My Cat becomes "C:\Games\My Cat", so paths
            // with spaces stay one argument.
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        private static string ComputeSha256(string path)
        {
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                // The 32 hash bytes become 64 lowercase hex characters through x2 formatting.
                byte[] hash = sha256.ComputeHash(stream);
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                    builder.Append(hash[i].ToString("x2"));
                return builder.ToString();
            }
        }

        private static string NormalizeHash(string value)
        {
            // Null becomes an empty string, which then fails the comparison against any real hash.
            return (value ?? string.Empty).Trim().Replace(" ", string.Empty).Replace("-", string.Empty);
        }

        public static string DefaultUrl
        {
            get { return DefaultManifestUrl; }
        }

        /// <summary>
        /// WebClient has no timeout property, so this subclass applies one to each request it
        /// creates.
        /// </summary>
        private sealed class TimeoutWebClient : WebClient
        {
            private readonly int _timeoutMs;

            public TimeoutWebClient(int timeoutMs)
            {
                _timeoutMs = timeoutMs;
            }

            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address);
                if (request != null)
                {
                    request.Timeout = _timeoutMs;
                }

                if (request is HttpWebRequest httpWebRequest)
                {
                    httpWebRequest.ReadWriteTimeout = _timeoutMs;
                    // Keep-alive is turned off so each request closes its connection when it is
                    // done.
                    httpWebRequest.KeepAlive = false;
                }

                return request;
            }
        }
    }
}
