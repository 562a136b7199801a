/*
 * Handles local sprays from key press to placement. A spray key is polled each frame; holding it
 * past a short delay with more than one image opens a paged radial picker. Release places the
 * chosen image at the world point under the cursor where the key was first pressed. Placement
 * applies a local cooldown only when offline or hosting, then hands the file to an upload queue
 * whose callback sends or spawns the spray through the network controller. Each frame also ticks
 * the network and upload helpers, clears sprays on a world layer change, and applies the
 * visibility setting. Images come from a config folder whose listing is refreshed at most once a
 * second, and the last pick is kept in PlayerPrefs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using KrokoshaCasualtiesMP;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace CatPatchspace
{
    internal sealed class SprayController : MonoBehaviour
    {
        /// <summary>
        /// Seconds of unscaled time the key must be held before the radial opens; a quicker tap
        /// places the current spray directly.
        /// </summary>
        private const float RadialOpenDelay = 0.28f;
        private const int SpraysPerPage = 5;
        private const double SprayFileRefreshIntervalSeconds = 1.0;
        /// <summary>
        /// Passed to the network controller in Awake, so sprays arriving over the network go
        /// through the same instance this component hides and clears.
        /// </summary>
        private readonly SprayVisualController _visualController = new SprayVisualController();
        /// <summary>
        /// Keyed by full path; entries stay until OnDestroy destroys them.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _previewTextureCache = new Dictionary<string, Texture2D>();
        private readonly SprayUploadQueue _uploadQueue = new SprayUploadQueue();
        /// <summary>
        /// Static, so the file listing and its one-second refresh time are shared by every instance
        /// and outlive the component.
        /// </summary>
        private static readonly List<string> CachedSprayFiles = new List<string>();
        private static double _nextSprayFileRefreshAt;

        private SprayNetworkController _networkController;
        private bool _sprayKeyHeld;
        private bool _radialOpen;
        private float _sprayKeyDownAt;
        private int _radialPage;
        /// <summary>
        /// Captured at key-down and used as both the radial centre and the placement point,
        /// regardless of where the cursor is at release.
        /// </summary>
        private Vector2 _sprayAnchorScreen;
        /// <summary>
        /// Realtime clock value before which a locally cooled-down spray is refused.
        /// </summary>
        private double _nextAllowedSprayAt;
        private SpraySoundPlayer _soundPlayer;
        private double _cooldownPopupUntil;
        private string _cooldownPopupText = "";
        /// <summary>
        /// Empty means no layer has been seen yet; the first key found is stored without clearing
        /// anything.
        /// </summary>
        private string _lastSprayLayerKey = "";

        private static Texture2D CreateStaticTexture(byte[] bytes)
        {
            // LoadImage replaces the 2x2 size with the decoded image's size; on failure the
            // texture is destroyed so it is not left behind.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(bytes))
            {
                UnityEngine.Object.Destroy(texture);
                return null;
            }

            return texture;
        }

        private bool TryGetPreviewTexture(string path, out Texture2D texture)
        {
            texture = null;
            // Existence is checked before the cache, so a deleted file reports no preview even if
            // a texture is cached for it.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return false;
            }

            if (_previewTextureCache.TryGetValue(path, out texture) && texture != null)
            {
                return true;
            }

            byte[] bytes = File.ReadAllBytes(path);
            Texture2D loadedTexture;
            // GIFs preview only their first frame; every other format goes through LoadImage.
            if (string.Equals(Path.GetExtension(path), ".gif", StringComparison.OrdinalIgnoreCase))
            {
                if (!GifAnimationDecoder.TryCreateFirstFrameTexture(bytes, out loadedTexture, out string error))
                {
                    Plugin.Logger.LogWarning("Failed to load GIF radial preview: " + error);
                    // Failures are not cached, so the file is read and decoded again on the next
                    // GUI draw.
                    return false;
                }
            }
            else
            {
                loadedTexture = CreateStaticTexture(bytes);
            }

            if (loadedTexture == null)
            {
                return false;
            }

            loadedTexture.wrapMode = TextureWrapMode.Clamp;
            loadedTexture.filterMode = FilterMode.Bilinear;
            _previewTextureCache[path] = loadedTexture;
            texture = loadedTexture;
            return true;
        }

        private void Awake()
        {
            _soundPlayer = GetComponent<SpraySoundPlayer>();
            _networkController = new SprayNetworkController(_visualController);
            _networkController.RegisterHandlersOnce();
        }

        private void Update()
        {
            _networkController.Tick();
            _uploadQueue.Tick();
            _networkController.RegisterHandlersOnce();
            // Runs before the visibility and input steps, so a held key or open radial is
            // cancelled on the same frame the layer changes.
            ClearSpraysOnLayerChange();
            _visualController.SetSpraysVisible(CatPatchClientSettings.ShowSprays);
            // With sprays hidden, any held key or open radial is dropped, so turning sprays back
            // on does not resume a half-finished press.
            if (!CatPatchClientSettings.ShowSprays)
            {
                CancelSprayInput();
                return;
            }

            HandleSprayInput();
        }

        private void ClearSpraysOnLayerChange()
        {
            WorldGeneration world = WorldGeneration.world;
            if (world == null)
            {
                _lastSprayLayerKey = "";
                return;
            }

            string layerKey = BuildLayerKey(world);
            if (string.IsNullOrWhiteSpace(_lastSprayLayerKey))
            {
                _lastSprayLayerKey = layerKey;
                return;
            }

            if (string.Equals(_lastSprayLayerKey, layerKey, StringComparison.Ordinal))
            {
                return;
            }

            _lastSprayLayerKey = layerKey;
            CancelSprayInput();
            // Network layer state is cleared before the visuals; the returned count is used only
            // for the log line.
            _networkController.ClearLayerState();
            int cleared = _visualController.ClearActiveSprays();
            if (cleared > 0)
            {
                Plugin.Logger.LogInfo("Cleared " + cleared + " CatPatch spray(s) for new layer.");
            }
        }

        private static string BuildLayerKey(WorldGeneration world)
        {
            // Joins the world object's instance ID with its travel, depth and layer counters, so a
            // new world object or a change in any counter gives a different key.
            return world.GetInstanceID() + ":" + world.totalTraveled + ":" + world.biomeDepth + ":" + world.amountOfLayers;
        }

        private void OnGUI()
        {
            if (!CatPatchClientSettings.ShowSprays)
            {
                return;
            }

            if (_radialOpen)
            {
                DrawRadialMenu();
            }

            DrawCooldownPopup();
        }

        private void HandleSprayInput()
        {
            // While the console or another input UI is active, any pending spray is cancelled
            // instead of reading keys.
            if (CatPatchConsoleGuard.IsGameInputUiActive())
            {
                CancelSprayInput();
                return;
            }

            KeyCode sprayKey = CatPatchKeybinds.GetKeyCode(CatPatchKeybinds.SprayAction, CatPatchKeybinds.FallbackSprayKey);
            // An unbound key resolves to KeyCode.None and is treated as spraying disabled.
            if (sprayKey == KeyCode.None)
            {
                CancelSprayInput();
                return;
            }

            // Key-down only records state and returns; opening the radial and placing the spray
            // happen on later frames.
            if (Input.GetKeyDown(sprayKey))
            {
                _sprayKeyHeld = true;
                _sprayKeyDownAt = Time.unscaledTime;
                _sprayAnchorScreen = Input.mousePosition;
                return;
            }

            // The radial opens only after the key has been held for 0.28 s and when at least two
            // sprays exist; with one spray there is nothing to choose, so release just places it.
            if (_sprayKeyHeld && !_radialOpen && Input.GetKey(sprayKey) &&
                Time.unscaledTime - _sprayKeyDownAt >= RadialOpenDelay &&
                GetAvailableSprayFiles().Count > 1)
            {
                _radialOpen = true;
                ClampRadialPage();
            }

            if (_radialOpen)
            {
                HandleRadialPaging();
            }

            // Release is acted on only if this component saw the press, so a key-up after a cancel
            // (such as a console opened mid-hold) places nothing.
            if (!_sprayKeyHeld || !Input.GetKeyUp(sprayKey))
            {
                return;
            }

            if (_radialOpen)
            {
                // Releasing outside every option keeps the previous selection; the spray is placed
                // either way.
                if (TryGetHoveredRadialSprayPath(out string selectedPath))
                    SetSelectedSprayPath(selectedPath);
                // Input state is cleared before placing, so an early return inside
                // TryPlaceSelectedSpray cannot leave the radial open.
                CancelSprayInput();
                TryPlaceSelectedSpray(_sprayAnchorScreen);
            }
            else
            {
                CancelSprayInput();
                TryPlaceSelectedSpray(_sprayAnchorScreen);
            }
        }

        private void CancelSprayInput()
        {
            _sprayKeyHeld = false;
            _radialOpen = false;
        }

        private void TryPlaceSelectedSpray(Vector2 screenPosition)
        {
            double now = Time.realtimeSinceStartupAsDouble;
            // As a client of a running server no local cooldown is checked, and the next allowed
            // time is simply set to now.
            bool useLocalCooldown = ShouldUseLocalSprayCooldown();
            if (useLocalCooldown && now < _nextAllowedSprayAt)
            {
                // Remaining time is rounded up, so 2.1 s shows as 3 s.
                int remainingSeconds = Mathf.CeilToInt((float)(_nextAllowedSprayAt - now));
                ShowCooldownPopup(remainingSeconds);
                Plugin.Logger.LogInfo("Spray is on cooldown: " + remainingSeconds + "s remaining.");
                return;
            }

            string path = GetSelectedSprayPath();
            // Covers both an empty folder, where no path is returned, and a file removed since the
            // last listing refresh.
            if (!File.Exists(path))
            {
                Plugin.Logger.LogWarning("No spray found at: " + path);
                return;
            }

            // Without a main camera nothing is sent and the cooldown is not started, because it is
            // set only further down.
            if (!TryGetWorldPosition(screenPosition, out Vector2 position))
            {
                return;
            }

            if (_soundPlayer != null)
            {
                _soundPlayer.PlaySprayRequestSound();
            }

            // The cooldown starts when the upload is queued, not when it succeeds, so a failed
            // upload still uses it up.
            _nextAllowedSprayAt = useLocalCooldown
                ? now + CatPatchServerSettings.SprayCooldownSeconds
                : now;
            // The closure captures the world position, so the spray lands where the key was
            // pressed whenever the queue invokes the callback.
            _uploadQueue.EnqueueFile(
                path,
                (string sprayId, byte[] imageBytes, string sourceFilePath) => _networkController.SendOrSpawnSpray(sprayId, imageBytes, position, sourceFilePath),
                error => ShowSprayUploadFailure(error));
        }

        private static bool ShouldUseLocalSprayCooldown()
        {
            try
            {
                // The local cooldown applies offline or when hosting; if reading the multiplayer
                // state throws, it falls back to applying it.
                return !KrokoshaScavMultiplayer.network_system_is_running || KrokoshaScavMultiplayer.is_server;
            }
            catch
            {
                return true;
            }
        }

        private static void ShowSprayUploadFailure(string error)
        {
            string message = "Spray failed to upload.";
            // The backend_unreachable marker is matched case-insensitively anywhere in the error
            // to pick a network hint; other non-empty errors are shown verbatim, and null or blank
            // ones get the generic text.
            if (!string.IsNullOrWhiteSpace(error) && error.IndexOf("backend_unreachable", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                message = "Spray failed: backend unreachable. Check DNS, VPN, firewall, or internet.";
            }
            else if (!string.IsNullOrWhiteSpace(error))
            {
                message = "Spray failed: " + error;
            }

            HugController.ShowLocalMessage(message);
        }

        private void ShowCooldownPopup(int remainingSeconds)
        {
            _cooldownPopupText = "Spray cooldown: " + remainingSeconds + "s remaining";
            // The popup lasts 2 s of real time; DrawCooldownPopup clears the text once that time
            // has passed.
            _cooldownPopupUntil = Time.realtimeSinceStartupAsDouble + 2.0;
        }

        private void DrawCooldownPopup()
        {
            if (string.IsNullOrWhiteSpace(_cooldownPopupText))
            {
                return;
            }

            if (Time.realtimeSinceStartupAsDouble >= _cooldownPopupUntil)
            {
                _cooldownPopupText = "";
                return;
            }

            GUIStyle style = new GUIStyle(GUI.skin.box)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 16,
                wordWrap = true
            };

            float width = 300f;
            float height = 42f;
            // Horizontally centred, with its top edge at 78% of the screen height from the top.
            Rect popupRect = new Rect(
                (Screen.width * 0.5f) - (width * 0.5f),
                Screen.height * 0.78f,
                width,
                height);
            GUI.Box(popupRect, _cooldownPopupText, style);
        }

        private static bool TryGetWorldPosition(Vector2 screenPosition, out Vector2 position)
        {
            position = Vector2.zero;
            if (Camera.main == null)
            {
                return false;
            }

            Vector3 worldPosition = Camera.main.ScreenToWorldPoint(screenPosition);
            // Only x and y of the world point are kept.
            position = new Vector2(worldPosition.x, worldPosition.y);
            return true;
        }

        private static string GetSprayDirectory()
        {
            return Path.Combine(Paths.ConfigPath, "Cat-Patch", "sprays");
        }

        private static List<string> GetAvailableSprayFiles()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            // Within a second of the last scan the cached list is returned as is; callers get the
            // shared list itself, not a copy.
            if (now < _nextSprayFileRefreshAt)
            {
                return CachedSprayFiles;
            }

            _nextSprayFileRefreshAt = now + SprayFileRefreshIntervalSeconds;

            // The folder is created on demand, so GetFiles does not throw when it is missing.
            Directory.CreateDirectory(GetSprayDirectory());
            CachedSprayFiles.Clear();
            string[] files = Directory.GetFiles(GetSprayDirectory());
            for (int i = 0; i < files.Length; i++)
            {
                string extension = Path.GetExtension(files[i]);
                if (string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(extension, ".gif", StringComparison.OrdinalIgnoreCase))
                {
                    CachedSprayFiles.Add(files[i]);
                }
            }
            // Sorted case-insensitively, so radial order and the files[0] default stay the same
            // across scans.
            CachedSprayFiles.Sort(StringComparer.OrdinalIgnoreCase);
            return CachedSprayFiles;
        }

        private static string GetSelectedSprayPath()
        {
            System.Collections.Generic.List<string> files = GetAvailableSprayFiles();
            if (files.Count == 0)
            {
                return "";
            }

            // Only the file name is stored, so the pick survives while a file of that name stays
            // in the folder; otherwise the alphabetically first file is used.
            string preferredFileName = PlayerPrefs.GetString("cat_patch_lastspray", "");
            for (int i = 0; i < files.Count; i++)
            {
                if (string.Equals(Path.GetFileName(files[i]), preferredFileName, StringComparison.OrdinalIgnoreCase))
                {
                    return files[i];
                }
            }

            return files[0];
        }

        private static void SetSelectedSprayPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            PlayerPrefs.SetString("cat_patch_lastspray", Path.GetFileName(path));
            PlayerPrefs.Save();
        }

        private void HandleRadialPaging()
        {
            int pageCount = GetRadialPageCount(GetAvailableSprayFiles().Count);
            if (pageCount <= 1)
            {
                _radialPage = 0;
                return;
            }

            float scroll = Input.mouseScrollDelta.y;
            if (Mathf.Abs(scroll) < 0.01f)
            {
                return;
            }

            // Scrolling down goes to the next page and up to the previous, wrapping at both ends.
            // For example, 12 sprays make 3 pages, and scrolling down on page 3 returns to page 1.
            _radialPage += scroll < 0f ? 1 : -1;
            if (_radialPage < 0)
            {
                _radialPage = pageCount - 1;
            }
            else if (_radialPage >= pageCount)
            {
                _radialPage = 0;
            }
        }

        private void OnDestroy()
        {
            // Cached preview textures are Unity objects, so they are destroyed explicitly when the
            // component goes away.
            foreach (Texture2D texture in _previewTextureCache.Values)
            {
                if (texture != null)
                {
                    Destroy(texture);
                }
            }

            _previewTextureCache.Clear();
        }

        private void ClampRadialPage()
        {
            int pageCount = GetRadialPageCount(GetAvailableSprayFiles().Count);
            // Keeps the page in range if the file count shrank between refreshes; with no files
            // the page resets to 0.
            _radialPage = pageCount <= 0 ? 0 : Mathf.Clamp(_radialPage, 0, pageCount - 1);
        }

        private static int GetRadialPageCount(int count)
        {
            if (count <= 0)
            {
                return 0;
            }

            // For example, 11 sprays give 11/5 = 2.2, which rounds up to 3 pages.
            return Mathf.CeilToInt(count / (float)SpraysPerPage);
        }

        private static List<string> GetRadialPage(List<string> allSprays, int page)
        {
            List<string> pageSprays = new List<string>();
            // The last page can hold fewer than five; with 11 sprays, page index 2 covers only
            // index 10.
            int start = Mathf.Max(0, page) * SpraysPerPage;
            int end = Mathf.Min(allSprays.Count, start + SpraysPerPage);
            for (int i = start; i < end; i++)
            {
                pageSprays.Add(allSprays[i]);
            }

            return pageSprays;
        }

        private void DrawRadialMenu()
        {
            var files = GetAvailableSprayFiles();
            if (files.Count == 0)
            {
                return;
            }

            ClampRadialPage();

            // ToGuiPoint flips y, because screen coordinates count up from the bottom while IMGUI
            // counts down from the top.
            Vector2 center = ToGuiPoint(_sprayAnchorScreen);
            int pageCount = GetRadialPageCount(files.Count);
            var pageFiles = GetRadialPage(files, _radialPage);

            GUI.Box(new Rect(center.x - 48f, center.y - 17f, 96f, 34f), (_radialPage + 1) + "/" + pageCount);

            // Hover is worked out once before drawing, so every option is compared against the
            // same path.
            TryGetHoveredRadialSprayPath(out string hoveredPath);
            for (int i = 0; i < pageFiles.Count; i++)
            {
                Rect option = GetRadialRect(center, i, pageFiles.Count);
                var prevColor = GUI.color;

                if (string.Equals(pageFiles[i], hoveredPath, StringComparison.OrdinalIgnoreCase))
                    GUI.color = new Color(1f, 0.95f, 0.55f, 1f);

                GUI.Box(option, "");

                if (TryGetPreviewTexture(pageFiles[i], out Texture2D texture))
                {
                    GUI.DrawTexture(new Rect(option.x + 4f, option.y + 4f, option.width - 8f, option.height - 8f), texture, ScaleMode.ScaleToFit, true);
                }
                else
                {
                    GUI.Label(option, GetDisplayName(pageFiles[i]));
                }
                // Restores the colour so the hover tint applies only to the hovered option.
                GUI.color = prevColor;
            }
        }

        /// <summary>
        /// Hit-tests with the same GetRadialRect layout that DrawRadialMenu uses, so the
        /// highlighted option is the one selected on release.
        /// </summary>
        private bool TryGetHoveredRadialSprayPath(out string path)
        {
            path = null;
            var files = GetAvailableSprayFiles();
            if (files.Count == 0) return false;

            ClampRadialPage();
            var pageFiles = GetRadialPage(files, _radialPage);

            Vector2 center = ToGuiPoint(_sprayAnchorScreen);
            Vector2 mouse = ToGuiPoint(Input.mousePosition);
            for (int i = 0; i < pageFiles.Count; i++)
            {
                Rect rect = GetRadialRect(center, i, pageFiles.Count);
                if (rect.Contains(mouse))
                {
                    path = pageFiles[i];
                    return true;
                }
            }

            return false;
        }

        private static Rect GetRadialRect(Vector2 center, int index, int count)
        {
            // Options are spaced evenly on an 80-unit circle, starting straight up and going
            // clockwise in IMGUI's downward y. With 4 options, index 1 sits at 0 degrees, right of
            // centre, and index 2 sits below it; each 70x40 rect is centred on its point.
            float angle = ((index / Mathf.Max(1f, (float)count)) * 360f - 90f) * Mathf.Deg2Rad;
            Vector2 offset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 80f;
            return new Rect(center.x + offset.x - 35f, center.y + offset.y - 20f, 70f, 40f);
        }

        private static Vector2 ToGuiPoint(Vector2 screenPoint)
        {
            return new Vector2(screenPoint.x, Screen.height - screenPoint.y);
        }

        private static string GetDisplayName(string path)
        {
            string name = Path.GetFileNameWithoutExtension(path) ?? "spray";
            // Names over 12 characters are cut to 11 plus a dot, so "myfavoritecat" (13) becomes
            // "myfavoritec.".
            return name.Length <= 12 ? name : name.Substring(0, 11) + ".";
        }
    }
}
