/*
 * Lets the player hover sprays in the world, tints the one under the cursor, and opens a centred
 * preview panel with a Download button. Each frame Update finds the hovered spray in a list
 * refreshed every 0.25 s, applies a pulsing tint, and toggles the preview on the inspect key.
 * OnGUI draws the panel for _previewSpray, using animated GIF frames when the spray has GIF data
 * and otherwise the sprite's region of its texture. Download copies the source file or the
 * in-memory bytes into a sprays folder under the config path, without overwriting. Decoded GIFs
 * are cached by key, and failed keys are remembered so they are not retried every frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace CatPatchspace
{
    internal sealed class SprayInspector : MonoBehaviour
    {
        /// <summary>
        /// FindObjectsOfType is rerun at most this often, so a spray spawned in between cannot be
        /// hovered until up to 0.25 s later.
        /// </summary>
        private const double SprayRefreshIntervalSeconds = 0.25;

        private SprayInstance _hoveredSpray;
        /// <summary>
        /// The spray tinted last frame, kept so its colour can be reset to white when the hover
        /// moves away.
        /// </summary>
        private SprayInstance _previousHoveredSpray;
        private SprayInstance _previewSpray;
        /// <summary>
        /// Realtime at which the preview opened; GIF frames are picked by time elapsed since this
        /// moment.
        /// </summary>
        private double _previewStartedAt;
        private SprayInstance[] _sprayCache = new SprayInstance[0];
        private double _nextSprayRefreshAt;
        private string _downloadStatus = "";
        /// <summary>
        /// The status text is hidden once realtime passes this value.
        /// </summary>
        private double _downloadStatusUntil;
        private static Font _inspectFont;
        /// <summary>
        /// Decoded animations keyed by BuildGifCacheKey. Their textures are released in OnDestroy.
        /// </summary>
        private readonly Dictionary<string, GifAnimationData> _gifAnimationCache = new Dictionary<string, GifAnimationData>();
        /// <summary>
        /// Keys whose decode failed, so a bad GIF is not decoded and warned about again on every
        /// GUI pass.
        /// </summary>
        private readonly HashSet<string> _failedGifCacheKeys = new HashSet<string>();
        private GUIStyle _sprayPreviewTitleStyle;
        private GUIStyle _sprayPreviewButtonStyle;

        private void Awake()
        {
            Plugin.Logger.LogInfo("SprayInspector loaded.");
        }

        private void Update()
        {
            // Hiding sprays also drops the preview and resets the tint, so no spray stays
            // highlighted while hidden.
            if (!CatPatchClientSettings.ShowSprays)
            {
                ClosePreview();
                ClearHoverHighlight();
                return;
            }

            // Returning here skips hover and inspect handling for this frame, so the same frame's
            // inspect key cannot reopen the preview.
            if (_previewSpray != null && Input.GetKeyDown(KeyCode.Escape))
            {
                ClosePreview();
                return;
            }

            // Order matters: the hover must be found before tinting, and inspect input reads the
            // _hoveredSpray set just above.
            UpdateHoveredSpray();
            ApplyHoverHighlight();
            HandleInspectInput();
        }

        private void OnDisable()
        {
            ClosePreview();
            ClearHoverHighlight();
        }

        private void OnDestroy()
        {
            // DestroyTextures releases the frame textures this cache holds before the dictionary
            // is cleared.
            foreach (GifAnimationData animation in _gifAnimationCache.Values)
                animation?.DestroyTextures();

            _gifAnimationCache.Clear();
            _failedGifCacheKeys.Clear();
        }

        private void OnGUI()
        {
            if (!CatPatchClientSettings.ShowSprays)
                return;

            if (_previewSpray == null || _previewSpray.Renderer == null)
                return;

            Sprite sprite = _previewSpray.Renderer.sprite;
            if (sprite == null || sprite.texture == null)
                return;

            // Returns an animation frame when GIF data loads, otherwise the sprite's own texture.
            Texture2D texture = GetPreviewTexture(_previewSpray, sprite.texture);
            if (texture == null)
                return;

            EnsureSprayPreviewStyles();

            float sourceWidth = Mathf.Max(1f, texture.width);
            float sourceHeight = Mathf.Max(1f, texture.height);
            // Only the sprite's own texture is measured by its textureRect, because that texture
            // may be larger than the sprite; GIF frames use their full size.
            if (texture == sprite.texture)
            {
                sourceWidth = Mathf.Max(1f, sprite.textureRect.width);
                sourceHeight = Mathf.Max(1f, sprite.textureRect.height);
            }

            // Example: on a 1920x1080 screen the limits are 1420.8 x 734.4; a 256x256 spray gets
            // scale min(5.55, 2.87) = 2.87 and is drawn about 734 px square. Small sprays are
            // enlarged as well as large ones shrunk.
            float maxWidth = Mathf.Max(120f, Screen.width * 0.74f);
            float maxHeight = Mathf.Max(120f, Screen.height * 0.68f);
            float scale = Mathf.Min(maxWidth / sourceWidth, maxHeight / sourceHeight);
            if (float.IsNaN(scale) || float.IsInfinity(scale) || scale <= 0f)
                scale = 1f;

            float spriteWidth = sourceWidth * scale;
            float spriteHeight = sourceHeight * scale;
            // 28 gives a 14 px margin on each side. 126 is 54 px above the sprite for the title
            // and Close button plus 72 px below it for the Download row.
            float panelWidth = spriteWidth + 28f;
            float panelHeight = spriteHeight + 126f;
            Rect panelRect = new Rect(
                (Screen.width - panelWidth) * 0.5f,
                (Screen.height - panelHeight) * 0.5f,
                panelWidth,
                panelHeight);

            DrawSprayPreviewPanel(panelRect);
            // Consumes drag, scroll and context-click events over the panel so they do not reach
            // other GUI.
            CaptureInputForRect(panelRect);
            GUI.Label(
                new Rect(panelRect.x + 12f, panelRect.y + 10f, panelRect.width - 88f, 22f),
                "Spray Preview",
                _sprayPreviewTitleStyle);
            Color previousColor = GUI.backgroundColor;
            GUI.backgroundColor = Color.white;
            try
            {
                // Returning here inside the try still restores the background colour through the
                // finally block.
                if (GUI.Button(new Rect(panelRect.xMax - 98f, panelRect.y + 6f, 86f, 42f), "Close", _sprayPreviewButtonStyle))
                {
                    ClosePreview();
                    return;
                }

                Rect spriteRect = new Rect(panelRect.x + 14f, panelRect.y + 54f, spriteWidth, spriteHeight);

                DrawSpritePreviewTexture(spriteRect, texture, sprite);
                if (GUI.Button(
                    new Rect(panelRect.x + 14f, panelRect.yMax - 52f, 126f, 42f),
                    "Download",
                    _sprayPreviewButtonStyle))
                {
                    DownloadPreviewSpray(_previewSpray);
                }

                DrawDownloadStatus(panelRect);
            }
            finally
            {
                GUI.backgroundColor = previousColor;
            }

            // A left click outside the panel closes it, and Use marks the event handled so later
            // GUI code ignores it. Clicks inside the panel are left for the buttons.
            Event current = Event.current;
            if (current != null &&
                current.type == EventType.MouseDown &&
                current.button == 0 &&
                !panelRect.Contains(current.mousePosition))
            {
                ClosePreview();
                current.Use();
            }
        }

        private void DrawDownloadStatus(Rect rect)
        {
            if (string.IsNullOrWhiteSpace(_downloadStatus) || Time.realtimeSinceStartupAsDouble >= _downloadStatusUntil)
                return;

            // This style is rebuilt on every GUI pass, unlike the title and button styles, which
            // are cached.
            GUIStyle statusStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleLeft,
                font = GetInspectFont(),
                fontSize = 13,
                normal = { textColor = Color.white },
                wordWrap = true
            };
            GUI.Label(
                new Rect(rect.x + 150f, rect.yMax - 52f, rect.width - 164f, 42f),
                _downloadStatus,
                statusStyle);
        }

        private void EnsureSprayPreviewStyles()
        {
            // Built lazily here rather than in Awake because GUI.skin may only be read inside
            // OnGUI.
            if (_sprayPreviewTitleStyle == null)
            {
                _sprayPreviewTitleStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleLeft,
                    font = GetInspectFont(),
                    fontSize = 14,
                    fontStyle = FontStyle.Normal,
                    normal = { textColor = Color.white },
                    clipping = TextClipping.Clip
                };
            }

            if (_sprayPreviewButtonStyle == null)
            {
                _sprayPreviewButtonStyle = CreateKrokStyleButton();
                // Overrides the menu-scaled font size set by CreateKrokStyleButton with a fixed
                // 14.
                _sprayPreviewButtonStyle.fontSize = 14;
                _sprayPreviewButtonStyle.fontStyle = FontStyle.Normal;
                _sprayPreviewButtonStyle.padding = new RectOffset(5, 5, 4, 6);
                _sprayPreviewButtonStyle.clipping = TextClipping.Clip;
            }
        }

        private static void DrawSprayPreviewPanel(Rect rect)
        {
            Color previousColor = GUI.color;
            GUI.color = Color.white;
            GUI.Box(rect, GUIContent.none);
            GUI.color = previousColor;

            // Inset by 1 px so the box drawn above shows as a border around the dark fill.
            Rect innerRect = new Rect(rect.x + 1f, rect.y + 1f, rect.width - 2f, rect.height - 2f);
            Color previousInnerColor = GUI.color;
            GUI.color = new Color(0.03f, 0.09f, 0.055f, 0.94f);
            GUI.DrawTexture(innerRect, Texture2D.whiteTexture);
            GUI.color = previousInnerColor;
        }

        private static void DrawSpritePreviewTexture(Rect position, Texture2D texture, Sprite sprite)
        {
            if (texture == null)
                return;

            if (sprite != null && texture == sprite.texture)
            {
                // Pixel rect converted to normalized UVs. Example: a sprite at x=64, width 128 in
                // a 256-wide texture gives u=0.25 and width=0.5.
                Rect uvRect = new Rect(
                    sprite.textureRect.x / texture.width,
                    sprite.textureRect.y / texture.height,
                    sprite.textureRect.width / texture.width,
                    sprite.textureRect.height / texture.height);
                GUI.DrawTextureWithTexCoords(position, texture, uvRect, true);
            }
            else
            {
                // ScaleToFit keeps the frame's aspect ratio inside the rect.
                GUI.DrawTexture(position, texture, ScaleMode.ScaleToFit, true);
            }
        }

        private static void CaptureInputForRect(Rect rect)
        {
            Event current = Event.current;
            if (current == null || !rect.Contains(current.mousePosition))
                return;

            // MouseDown is not consumed here, so clicks still reach the buttons.
            if (current.type == EventType.MouseDrag || current.type == EventType.ScrollWheel || current.type == EventType.ContextClick)
            {
                current.Use();
            }
        }

        private void HandleInspectInput()
        {
            // No toggling while that guard reports an input UI as active, so typing the key does
            // nothing.
            if (CatPatchConsoleGuard.IsGameInputUiActive())
                return;

            if (!CatPatchKeybinds.GetKeyDown(CatPatchKeybinds.SprayInspectAction, CatPatchKeybinds.FallbackSprayInspectKey))
                return;

            // The key toggles, so pressing it again closes the preview even when another spray is
            // hovered.
            if (_previewSpray != null)
            {
                ClosePreview();
                return;
            }

            if (_hoveredSpray == null)
                return;

            _previewSpray = _hoveredSpray;
            _previewStartedAt = Time.realtimeSinceStartupAsDouble;
        }

        private Texture2D GetPreviewTexture(SprayInstance spray, Texture2D fallbackTexture)
        {
            GifAnimationData animation;
            if (!TryGetGifAnimation(spray, out animation))
                return fallbackTexture;

            double elapsed = Time.realtimeSinceStartupAsDouble - _previewStartedAt;
            Texture2D texture = animation.GetFrame(elapsed);
            return texture ?? fallbackTexture;
        }

        private bool TryGetGifAnimation(SprayInstance spray, out GifAnimationData animation)
        {
            animation = null;
            if (spray == null)
                return false;

            // Local-file keys include the last write time, so an edited file gets a new key and a
            // fresh decode; the old entry stays cached.
            string cacheKey = BuildGifCacheKey(spray);
            if (string.IsNullOrWhiteSpace(cacheKey) || _failedGifCacheKeys.Contains(cacheKey))
                return false;

            // A cached null or invalid entry reports false without trying another load.
            if (_gifAnimationCache.TryGetValue(cacheKey, out animation))
                return animation != null && animation.IsValid;

            string error;
            if (!TryLoadGifAnimation(spray, out animation, out error))
            {
                _failedGifCacheKeys.Add(cacheKey);
                Plugin.Logger.LogWarning("Failed to load animated GIF preview: " + error);
                return false;
            }

            if (animation == null || !animation.IsValid)
            {
                _failedGifCacheKeys.Add(cacheKey);
                return false;
            }

            _gifAnimationCache[cacheKey] = animation;
            return true;
        }

        private static bool TryLoadGifAnimation(SprayInstance spray, out GifAnimationData animation, out string error)
        {
            // A local .gif file takes precedence over downloaded bytes.
            if (IsLocalGifPath(spray.SourceFilePath))
                return GifAnimationDecoder.TryLoadFromFile(spray.SourceFilePath, out animation, out error);

            if (GifAnimationDecoder.IsGifBytes(spray.ImageBytes))
                return GifAnimationDecoder.TryLoad(spray.ImageBytes, out animation, out error);

            animation = null;
            error = "Spray does not have local or downloaded GIF data.";
            return false;
        }

        private static bool IsLocalGifPath(string path)
        {
            return !string.IsNullOrWhiteSpace(path) &&
                File.Exists(path) &&
                string.Equals(Path.GetExtension(path), ".gif", StringComparison.OrdinalIgnoreCase);
        }

        private static string BuildGifCacheKey(SprayInstance spray)
        {
            if (spray == null)
                return "";

            string sourcePath = spray.SourceFilePath;
            if (IsLocalGifPath(sourcePath))
            {
                try
                {
                    return "file|" + sourcePath + "|" + File.GetLastWriteTimeUtc(sourcePath).Ticks.ToString();
                }
                catch
                {
                    // If the timestamp cannot be read, the key falls back to the path alone.
                    return "file|" + sourcePath;
                }
            }

            if (GifAnimationDecoder.IsGifBytes(spray.ImageBytes))
                return "bytes|" + spray.SprayId + "|" + spray.ImageBytes.Length.ToString();

            return "";
        }

        private void ClosePreview()
        {
            _previewSpray = null;
            _previewStartedAt = 0d;
            // Clearing the status here means a reopened preview starts without a stale message.
            _downloadStatus = "";
            _downloadStatusUntil = 0d;
        }

        private void DownloadPreviewSpray(SprayInstance spray)
        {
            string savedPath;
            string error;
            if (!TrySaveSprayToFolder(spray, out savedPath, out error))
            {
                SetDownloadStatus(error);
                Plugin.Logger.LogWarning("Spray download from inspect failed: " + error);
                return;
            }

            string message = "Saved spray to " + Path.GetFileName(savedPath) + ".";
            SetDownloadStatus(message);
            HugController.ShowLocalMessage(message);
        }

        private void SetDownloadStatus(string message)
        {
            _downloadStatus = string.IsNullOrWhiteSpace(message) ? "" : message;
            // Each status message stays visible for 4 s of realtime.
            _downloadStatusUntil = Time.realtimeSinceStartupAsDouble + 4.0;
        }

        private static bool TrySaveSprayToFolder(SprayInstance spray, out string savedPath, out string error)
        {
            savedPath = "";
            error = "";

            try
            {
                byte[] bytes;
                string extension;
                if (!TryGetDownloadBytes(spray, out bytes, out extension, out error))
                    return false;

                string directory = GetSprayDirectory();
                Directory.CreateDirectory(directory);

                string baseName = BuildDownloadBaseName(spray);
                // Picks a name that does not exist yet, so a file already saved is never
                // overwritten.
                string path = GetUniqueDownloadPath(directory, baseName, extension);
                File.WriteAllBytes(path, bytes);
                savedPath = path;
                return true;
            }
            catch (Exception ex)
            {
                // A locked source, a read-only folder or a full disk is reported as the error.
                error = ex.Message;
                return false;
            }
        }

        private static bool TryGetDownloadBytes(SprayInstance spray, out byte[] bytes, out string extension, out string error)
        {
            bytes = null;
            extension = ".png";
            error = "";

            if (spray == null)
            {
                error = "No spray selected.";
                return false;
            }

            // A source file that exists is preferred and copied byte for byte; in-memory bytes are
            // used only without one.
            if (!string.IsNullOrWhiteSpace(spray.SourceFilePath) && File.Exists(spray.SourceFilePath))
            {
                bytes = File.ReadAllBytes(spray.SourceFilePath);
                // The source path's extension is used when it is a known image type; otherwise the
                // type is sniffed from the bytes.
                extension = NormalizeImageExtension(Path.GetExtension(spray.SourceFilePath), bytes);
                if (bytes != null && bytes.Length > 0)
                    return true;

                error = "The source spray file is empty.";
                return false;
            }

            if (spray.ImageBytes != null && spray.ImageBytes.Length > 0)
            {
                bytes = spray.ImageBytes;
                extension = DetectImageExtension(bytes);
                return true;
            }

            error = "This spray has no image bytes available to save.";
            return false;
        }

        private static string GetSprayDirectory()
        {
            return Path.Combine(Paths.ConfigPath, "Cat-Patch", "sprays");
        }

        private static string BuildDownloadBaseName(SprayInstance spray)
        {
            string sprayId = spray != null ? spray.SprayId : "";
            if (!string.IsNullOrWhiteSpace(sprayId))
                return "catpatch-spray-" + SanitizeFileName(sprayId);

            // Without an id, the name uses the UTC time to the second.
            return "catpatch-spray-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
        }

        private static string GetUniqueDownloadPath(string directory, string baseName, string extension)
        {
            extension = string.IsNullOrWhiteSpace(extension) ? ".png" : extension;
            string path = Path.Combine(directory, baseName + extension);
            if (!File.Exists(path))
                return path;

            // Example: if catpatch-spray-abc.png exists, -1 through -999 are tried in turn, and a
            // GUID suffix is used after that.
            for (int i = 1; i < 1000; i++)
            {
                path = Path.Combine(directory, baseName + "-" + i.ToString() + extension);
                if (!File.Exists(path))
                    return path;
            }

            return Path.Combine(directory, baseName + "-" + Guid.NewGuid().ToString("N") + extension);
        }

        private static string SanitizeFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return "unknown";

            // Each invalid character is replaced by '-', so "a/b" becomes "a-b".
            char[] invalid = Path.GetInvalidFileNameChars();
            char[] chars = fileName.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                for (int j = 0; j < invalid.Length; j++)
                {
                    if (chars[i] == invalid[j])
                    {
                        chars[i] = '-';
                        break;
                    }
                }
            }

            return new string(chars);
        }

        private static string NormalizeImageExtension(string extension, byte[] bytes)
        {
            extension = string.IsNullOrWhiteSpace(extension) ? "" : extension.ToLowerInvariant();
            // .jpeg is normalized to .jpg; any other extension is ignored in favour of sniffing.
            if (extension == ".gif" || extension == ".png" || extension == ".jpg" || extension == ".jpeg")
                return extension == ".jpeg" ? ".jpg" : extension;

            return DetectImageExtension(bytes);
        }

        private static string DetectImageExtension(byte[] bytes)
        {
            // Fewer than 4 bytes cannot be sniffed, and every unmatched case below also falls back
            // to .png.
            if (bytes == null || bytes.Length < 4)
                return ".png";

            if (GifAnimationDecoder.IsGifBytes(bytes))
                return ".gif";

            if (bytes.Length >= 8 &&
                bytes[0] == 137 && bytes[1] == 80 && bytes[2] == 78 && bytes[3] == 71)
            {
                return ".png";
            }

            if (bytes[0] == 255 && bytes[1] == 216)
                return ".jpg";

            return ".png";
        }

        private void UpdateHoveredSpray()
        {
            _hoveredSpray = null;
            // Without a main camera nothing can be hovered, and _hoveredSpray stays null.
            if (Camera.main == null)
                return;

            Vector3 mouseWorld = Camera.main.ScreenToWorldPoint(Input.mousePosition);
            SprayInstance[] sprays = GetSprayCache();
            float bestDistance = float.MaxValue;

            for (int i = 0; i < sprays.Length; i++)
            {
                SprayInstance spray = sprays[i];
                if (spray == null || spray.Renderer == null)
                    continue;

                Bounds bounds = spray.Renderer.bounds;
                // Only x and y are compared, so the spray's depth and the point's z play no part.
                bool containsMouse =
                    mouseWorld.x >= bounds.min.x &&
                    mouseWorld.x <= bounds.max.x &&
                    mouseWorld.y >= bounds.min.y &&
                    mouseWorld.y <= bounds.max.y;

                if (!containsMouse)
                    continue;

                float distance = Vector2.Distance(bounds.center, mouseWorld);
                // When sprays overlap, the one whose centre is nearest the cursor wins; on a tie
                // the earlier one in the array is kept.
                if (distance >= bestDistance)
                    continue;

                bestDistance = distance;
                _hoveredSpray = spray;
            }
        }

        private SprayInstance[] GetSprayCache()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            if (now >= _nextSprayRefreshAt)
            {
                _sprayCache = UnityEngine.Object.FindObjectsOfType<SprayInstance>();
                _nextSprayRefreshAt = now + SprayRefreshIntervalSeconds;
            }

            return _sprayCache;
        }

        private void ApplyHoverHighlight()
        {
            // The previous spray is reset to white only when the hover has moved to another spray
            // or to none.
            if (_previousHoveredSpray != null && _previousHoveredSpray != _hoveredSpray)
                SetSprayColor(_previousHoveredSpray, Color.white);

            // The tint is reapplied every frame so the pulse from GetHoverColor animates.
            if (_hoveredSpray != null)
                SetSprayColor(_hoveredSpray, GetHoverColor());

            _previousHoveredSpray = _hoveredSpray;
        }

        private void ClearHoverHighlight()
        {
            if (_previousHoveredSpray != null)
                SetSprayColor(_previousHoveredSpray, Color.white);

            _previousHoveredSpray = null;
            _hoveredSpray = null;
        }

        private static void SetSprayColor(SprayInstance spray, Color color)
        {
            if (spray == null || spray.Renderer == null)
                return;

            spray.Renderer.color = color;
        }

        private static Color GetHoverColor()
        {
            // Alpha swings between 0.55 and 0.90. At 7 rad/s of unscaled time that is about 1.1
            // pulses per second.
            float pulse = 0.55f + (0.35f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 7f)));
            return new Color(0.62f, 0.86f, 1.0f, pulse);
        }

        private static GUIStyle CreateKrokStyleButton()
        {
            float scale = GetMenuScale();
            GUIStyle style = new GUIStyle(GUI.skin.button)
            {
                font = GetInspectFont(),
                fontSize = Mathf.RoundToInt(14f * scale),
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleCenter
            };

            try
            {
                // Reflection failures are swallowed; the style then keeps the default skin's
                // button look.
                InvokeKrokStaticMethod("UIBullshit", "_GUI_SetButtonSkinTexture", style, true);
            }
            catch
            {
            }

            return style;
        }
        private static Font GetInspectFont()
        {
            if (_inspectFont != null)
                return _inspectFont;

            try
            {
                // Asks the OS for a font by these names at size 16; if none is found, the skin
                // font or a built-in font is used. The result is cached in a static field.
                _inspectFont = Font.CreateDynamicFontFromOSFont(new string[] { "Retro Gaming", "RetroGaming", "Retro Gaming Regular" }, 16);
            }
            catch
            {
                _inspectFont = null;
            }

            if (_inspectFont == null)
                _inspectFont = GUI.skin != null && GUI.skin.font != null ? GUI.skin.font : Resources.GetBuiltinResource<Font>("Arial.ttf");

            return _inspectFont;
        }
        private static float GetMenuScale()
        {
            try
            {
                object value = InvokeKrokStaticMethod("UIMainMenu", "GetMenuUIScale");
                // A float result is clamped to 0.5–3. A missing method or a non-float result gives
                // 1.
                if (value is float)
                    return Mathf.Clamp((float)value, 0.5f, 3f);
            }
            catch
            {
            }

            return 1f;
        }

        private static object InvokeKrokStaticMethod(string typeName, string methodName, params object[] args)
        {
            Type type = FindKrokType(typeName);
            if (type == null)
                return null;

            // Static methods are matched whether public or not; an overload match throws, and the
            // callers catch that.
            MethodInfo method = type.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null)
                return null;

            // The target is null because the method is static; exceptions from the call propagate
            // to the callers, which catch them.
            return method.Invoke(null, args);
        }

        private static Type FindKrokType(string typeName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                // Each assembly is checked for the namespaced name first and then the bare name;
                // the first assembly with a match wins.
                Type type = assemblies[i].GetType("KrokoshaCasualtiesMP." + typeName);
                if (type != null)
                    return type;

                type = assemblies[i].GetType(typeName);
                if (type != null)
                    return type;
            }

            return null;
        }
    }
}
