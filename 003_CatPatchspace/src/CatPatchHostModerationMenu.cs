/*
 * Draws an in-game host moderation window and a replacement multiplayer side panel with Unity's
 * immediate-mode GUI, and applies the moderation actions picked in them. Drawing reaches the
 * window through OnGUI or through the internal entry points DrawMenuButtonFromKrokMenu and
 * DrawPatchedSidePanel. All of these share static state: the window rectangle, current tab, target
 * selection, status line and cached styles. Player data is read by reflection each frame into
 * sorted ModerationPlayerEntry lists. Each action checks IsHostSessionAvailable before it acts.
 * Chat, voice and spray mutes are kept in static collections that the internal query methods read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace CatPatchspace
{
    /// <summary>
    /// Derives from MonoBehaviour so Unity calls OnGUI on it. Nearly all state is static, so every
    /// instance and the static entry points share one window, one selection and one set of mutes.
    /// </summary>
    internal sealed class CatPatchHostModerationMenu : MonoBehaviour
    {
        /// <summary>
        /// GUI.depth for the moderation window and its overlay button. Unity draws lower depth
        /// values on top, so -30000 puts them above the side panel, which is drawn at
        /// KrokMenuHostDepth (-20000).
        /// </summary>
        private const int MenuOverlayDepth = -30000;
        private const int KrokMenuHostDepth = -20000;
        /// <summary>
        /// Window id passed to GUI.Window. It is computed once from the string's hash and then kept
        /// in a static readonly field, so every frame in one run uses the same id. GUI.Window
        /// relies on that to keep the window's drag and focus state between frames.
        /// </summary>
        private static readonly int WindowId = "CatPatchHostModeration".GetHashCode();

        /// <summary>
        /// Set by ToggleWindow. Cleared by the Close button and whenever a draw path finds that
        /// ShouldDrawUi fails.
        /// </summary>
        private static bool _windowOpen;
        /// <summary>
        /// Set on the first open, so PositionWindowTopMiddle runs only once. Later opens keep the
        /// last dragged position and only clamp it to the screen.
        /// </summary>
        private static bool _windowPositionInitialized;
        /// <summary>
        /// Starting layout is 1060 by 720 at y = 20. PositionWindowTopMiddle and
        /// CenterWindowIfOutsideScreen also take their width and height from this value.
        /// </summary>
        private static readonly Rect DefaultWindowRect = new Rect(0f, 20f, 1060f, 720f);
        private static Rect _windowRect = DefaultWindowRect;
        /// <summary>
        /// Scroll offset of the tab content area. DrawTabs resets it to zero whenever another tab
        /// is picked, so a new tab always opens at its top.
        /// </summary>
        private static Vector2 _scroll;
        private static ModerationTab _tab = ModerationTab.Actions;
        /// <summary>
        /// Client id of the current target on the Actions tab. When that player leaves,
        /// EnsureActionsSelection replaces it with the first (lowest) listed id. When nobody is
        /// listed it becomes 0.
        /// </summary>
        private static ulong _actionsSelectedClientId;
        private static bool _actionsTargetDropdownOpen;
        private static Vector2 _actionsDropdownScroll;
        /// <summary>
        /// _statusText, _statusImportant and _statusUntil together form the status line written by
        /// SetStatus. The line shows while realtimeSinceStartupAsDouble is below _statusUntil.
        /// _statusImportant chooses a red tint instead of green.
        /// </summary>
        private static string _statusText = "";
        private static bool _statusImportant;
        private static double _statusUntil;
        private static Vector2 _sidePanelScroll;
        /// <summary>
        /// Key of the slider being dragged, or null when no slider is dragged. Keys are built from
        /// the row label with a "float_" or "int_" prefix, or are a fixed key. Two slider rows of
        /// the same kind with the same label would therefore share drag state.
        /// </summary>
        private static string _activeSliderKey;
        /// <summary>
        /// Screen-space rectangle of the scrollable tab area. DrawTabContent stores it each frame,
        /// and DrawHorizontalSlider checks it so that a press on a row scrolled out of view cannot
        /// grab that row's slider.
        /// </summary>
        private static Rect _tabContentScreenRect;
        /// <summary>
        /// Chat and voice mutes keyed by client id, kept for as long as the process runs. In this
        /// class, entries are added and removed only through TrySetServerMuteSet.
        /// </summary>
        private static readonly HashSet<ulong> ServerChatMutedClientIds = new HashSet<ulong>();
        private static readonly HashSet<ulong> ServerVoiceMutedClientIds = new HashSet<ulong>();
        /// <summary>
        /// Spray mute expiry for each client, stored as realtimeSinceStartupAsDouble seconds.
        /// Expired entries are removed lazily, when GetHostSprayMuteRemainingSeconds reads them.
        /// </summary>
        private static readonly Dictionary<ulong, double> MutedSprayUntilByClientId = new Dictionary<ulong, double>();
        /// <summary>
        /// Raw text of the spray mute minutes field. DrawSpraysTab parses it again on every draw
        /// and uses 10 when the text does not parse.
        /// </summary>
        private static string _sprayMuteMinutes = "10";

        private static GUIStyle _titleStyle;
        private static GUIStyle _subtitleStyle;
        private static GUIStyle _tabSelectedStyle;
        private static GUIStyle _sectionHeaderStyle;
        private static GUIStyle _rowMainStyle;
        private static GUIStyle _rowMetaStyle;
        private static GUIStyle _statusStyle;
        private static GUIStyle _buttonStyle;
        private static GUIStyle _actionButtonStyle;
        private static GUIStyle _playerButtonStyle;
        /// <summary>
        /// _stylesReady makes EnsureStyles build the styles only once. Once applying the skin
        /// texture to the custom styles has thrown, _buttonSkinFailed stops RefreshButtonStyle from
        /// trying again.
        /// </summary>
        private static bool _stylesReady;
        private static bool _buttonSkinFailed;
        /// <summary>
        /// Non-public instance field timeRagdolled of Body, looked up once when the class is first
        /// used. If the field is absent this is null, and ForceRagdollForSeconds then does nothing.
        /// </summary>
        private static readonly FieldInfo BodyTimeRagdolledField =
            typeof(Body).GetField("timeRagdolled", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// The order of these values must match TabLabels, because DrawTabs casts the loop index
        /// straight to this enum. The last value is shown with the label "Run Settings".
        /// </summary>
        private enum ModerationTab
        {
            Actions,
            Players,
            Mute,
            Sprays,
            Bans,
            MeowsFinalChallenge
        }

        /// <summary>
        /// One cell of the Actions grid. It holds the button text, the delegate that is called with
        /// the target's client id and name, and a tag that RunAction writes to the log.
        /// </summary>
        private readonly struct ActionButton
        {
            public readonly string Label;
            public readonly Func<ulong, string, bool> Action;
            public readonly string Tag;

            public ActionButton(string label, Func<ulong, string, bool> action, string tag)
            {
                Label = label;
                Action = action;
                Tag = tag;
            }
        }

        /// <summary>
        /// Tab labels by index: six entries, one for each ModerationTab value, in the same order.
        /// </summary>
        private static readonly string[] TabLabels = new string[]
        {
            "Actions",
            "Players",
            "Mute",
            "Sprays",
            "Bans",
            "Run Settings"
        };

        /// <summary>
        /// Flattened player row used by every tab. PingMs is -1 when the reported ping was zero or
        /// negative, and the rows then show "?".
        /// </summary>
        private struct ModerationPlayerEntry
        {
            public ulong ClientId;
            public string Name;
            public int PingMs;
        }

        /// <summary>
        /// When no menu is open, this still calls DrawWindowOverlay. Its ShouldDrawUi check then
        /// fails and clears _windowOpen, so the window closes together with the menus. When a menu
        /// is open, this returns at once and leaves drawing to the static entry points.
        /// </summary>
        private void OnGUI()
        {
            if (IsAnyKrokMenuOpen())
                return;

            DrawWindowOverlay();
        }

        /// <summary>
        /// Entry point for code that runs while the menus are drawn. It draws the overlay button
        /// and, when the window is open, the window itself. GUI depth, colours and enabled state
        /// are saved first and restored in finally, so the surrounding menu keeps its own settings
        /// even if drawing throws.
        /// </summary>
        internal static void DrawMenuButtonFromKrokMenu()
        {
            if (!ShouldDrawUi())
            {
                _windowOpen = false;
                return;
            }

            // Styles must exist before any button is drawn. RefreshButtonStyle runs on every call
            // because it writes to the global GUI.skin.button, which other UI can change between
            // frames.
            EnsureStyles();
            RefreshButtonStyle();

            int previousDepth = GUI.depth;
            Color previousColor = GUI.color;
            Color previousBackgroundColor = GUI.backgroundColor;
            Color previousContentColor = GUI.contentColor;
            bool previousEnabled = GUI.enabled;

            // Resets the tint to white and enables the GUI so that colours or a disabled state
            // left by the caller do not carry into the window.
            GUI.depth = MenuOverlayDepth;
            GUI.color = Color.white;
            GUI.backgroundColor = Color.white;
            GUI.contentColor = Color.white;
            GUI.enabled = true;

            try
            {
                DrawHostModerationOverlayButton();

                if (_windowOpen)
                    DrawModerationWindow();
            }
            finally
            {
                GUI.depth = previousDepth;
                GUI.color = previousColor;
                GUI.backgroundColor = previousBackgroundColor;
                GUI.contentColor = previousContentColor;
                GUI.enabled = previousEnabled;
            }
        }

        /// <summary>
        /// Saves, resets and restores the GUI state in the same way as DrawMenuButtonFromKrokMenu.
        /// It draws only the window, not the overlay button, and returns early while the window is
        /// closed.
        /// </summary>
        private static void DrawWindowOverlay()
        {
            if (!ShouldDrawUi())
            {
                _windowOpen = false;
                return;
            }

            if (!_windowOpen)
                return;

            EnsureStyles();
            RefreshButtonStyle();

            int previousDepth = GUI.depth;
            Color previousColor = GUI.color;
            Color previousBackgroundColor = GUI.backgroundColor;
            Color previousContentColor = GUI.contentColor;
            bool previousEnabled = GUI.enabled;

            GUI.depth = MenuOverlayDepth;
            GUI.color = Color.white;
            GUI.backgroundColor = Color.white;
            GUI.contentColor = Color.white;
            GUI.enabled = true;

            try
            {
                if (_windowOpen)
                    DrawModerationWindow();
            }
            finally
            {
                GUI.depth = previousDepth;
                GUI.color = previousColor;
                GUI.backgroundColor = previousBackgroundColor;
                GUI.contentColor = previousContentColor;
                GUI.enabled = previousEnabled;
            }
        }

        /// <summary>
        /// Draws a replacement multiplayer side panel: title, mode and ping, a settings button, the
        /// Host Moderation button, the player list and a footer. Returns true only when the panel
        /// was drawn. Returns false when networking is off, when no menu is open, or when drawing
        /// threw; in the last case the exception message is logged as a warning.
        /// </summary>
        internal static bool DrawPatchedSidePanel()
        {
            try
            {
                if (!KrokoshaCasualtiesMP.Net.running || !IsAnyKrokMenuOpen())
                    return false;

                EnsureStyles();
                RefreshButtonStyle();

                int previousDepth = GUI.depth;
                // The side panel is drawn at -20000, which places it behind the moderation window
                // at -30000.
                GUI.depth = KrokMenuHostDepth;

                bool inWorld = KrokoshaCasualtiesUtils.Util.IsInWorld();

                GUI.skin.label.alignment = TextAnchor.UpperLeft;
                try
                {
                    // Puts the panel's top at 540 minus half the panel height before ScaleRect is
                    // applied, which centres the panel on y = 540. TryGetSidePanelContentRect
                    // repeats this exact computation so that the overlay button lines up with this
                    // panel.
                    Rect sidePanelRect = KrokoshaCasualtiesMP.UIBullshit.ScaleRect(
                        0f,
                        540f - KrokoshaCasualtiesMP.UIMainMenu.PANEL_SIZE_Y * 0.5f,
                        KrokoshaCasualtiesMP.UIMainMenu.PANEL_SIZE_X,
                        KrokoshaCasualtiesMP.UIMainMenu.PANEL_SIZE_Y,
                        inWorld);

                    // The panel is fully opaque in a world and 0.7 opaque elsewhere. Opacity and
                    // gray are locals only because the panel method takes them by ref.
                    float opacity = inWorld ? 1f : 0.7f;
                    float gray = 0.6980392f;
                    KrokoshaCasualtiesMP.UIBullshit._GUI_9SlicePanel(
                        ref sidePanelRect,
                        ref opacity,
                        ref gray,
                        true,
                        KrokoshaCasualtiesMP.UIBullshit.unscaled_uiBlockNano);

                    float border = KrokoshaCasualtiesMP.UIBullshit.uiBlockNanoBorderSize;
                    // The content area is the panel minus its border, and all GUILayout calls
                    // below draw inside it.
                    Rect contentRect = KrokoshaCasualtiesUtils.Util_MiscSystemExtensions.ShrinkBorder(sidePanelRect, ref border);
                    GUILayout.BeginArea(contentRect);
                    // Saves seven settings of the shared GUI.skin.label, because the code below
                    // changes them. The finally block puts each one back and closes the layout
                    // area, even when drawing throws.
                    float fixedHeight = GUI.skin.label.fixedHeight;
                    int fontSize = GUI.skin.label.fontSize;
                    bool stretchHeight = GUI.skin.label.stretchHeight;
                    TextAnchor alignment = GUI.skin.label.alignment;
                    bool wordWrap = GUI.skin.label.wordWrap;
                    RectOffset margin = GUI.skin.label.margin;
                    Color textColor = GUI.skin.label.normal.textColor;
                    try
                    {
                        GUI.skin.label.alignment = TextAnchor.MiddleCenter;
                        GUI.skin.label.wordWrap = false;
                        GUI.skin.label.margin = new RectOffset(0, 0, 0, 0);
                        // The title is 1.3 times the base font size; for example, 20 becomes 26,
                        // with a row height of 1.75 times that (45.5). Size and alignment are
                        // restored straight after the title so the rows below use the base style.
                        GUI.skin.label.fontSize = Mathf.RoundToInt(fontSize * 1.3f);
                        GUILayout.Label(GetLang("netpanel_title") + " v3.1.2", GUILayout.Height(GUI.skin.label.fontSize * 1.75f));
                        GUI.skin.label.fontSize = fontSize;
                        GUI.skin.label.alignment = alignment;

                        DrawPanelInfo();

                        // Shows the settings button only in a world while the main menu is closed.
                        // Otherwise a blank label takes its place, so the rows below stay at the
                        // same height.
                        bool showSettingsButton = KrokoshaCasualtiesUtils.Util.IsInWorld() && !KrokoshaCasualtiesMP.UIMainMenu.IsOpen();
                        if (showSettingsButton)
                            DrawSettingsButton();
                        else
                            GUILayout.Label(" ");

                        DrawHostModerationLayoutButton();

                        // showSettingsButton also decides whether the player count is drawn as a
                        // button that opens the direct-connect tab or as a plain label.
                        DrawConnectedPlayersSection(showSettingsButton, fontSize);
                        DrawSidePanelFooter(contentRect, fontSize, wordWrap, stretchHeight);
                    }
                    finally
                    {
                        GUI.skin.label.fixedHeight = fixedHeight;
                        GUI.skin.label.fontSize = fontSize;
                        GUI.skin.label.stretchHeight = stretchHeight;
                        GUI.skin.label.alignment = alignment;
                        GUI.skin.label.wordWrap = wordWrap;
                        GUI.skin.label.margin = margin;
                        GUI.skin.label.normal.textColor = textColor;
                        GUILayout.EndArea();
                    }
                }
                finally
                {
                    GUI.depth = previousDepth;
                }

                return true;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("Failed to draw patched MP side panel: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Flips the window's visibility. On the first open the window is placed top-middle. On
        /// every open it is clamped to the current screen size, so a screen resized while the
        /// window was closed is taken into account.
        /// </summary>
        internal static void ToggleWindow()
        {
            _windowOpen = !_windowOpen;

            if (_windowOpen)
            {
                if (!_windowPositionInitialized)
                {
                    PositionWindowTopMiddle();
                    _windowPositionInitialized = true;
                }
                ClampWindowToScreen();
            }
        }

        /// <summary>
        /// Mode text is dedicated server, host or client. The second line shows the average ping on
        /// a server and the player's own ping on a connected client. While connecting, or with no
        /// local player, it shows a blank label instead, which keeps the panel height steady.
        /// </summary>
        private static void DrawPanelInfo()
        {
            string mode;
            if (KrokoshaCasualtiesMP.KrokoshaScavMultiplayer.is_server)
                mode = KrokoshaCasualtiesMP.KrokoshaScavMultiplayer.is_dedicated_server ? GetLang("netmode_server") : GetLang("netmode_host");
            else
                mode = GetLang("netmode_client");

            GUILayout.Label("   " + GetLang("netmode") + mode);

            if (KrokoshaCasualtiesMP.KrokoshaScavMultiplayer.network_system_im_client_and_waiting_connecting)
            {
                GUILayout.Label(" ");
            }
            else if (KrokoshaCasualtiesMP.KrokoshaScavMultiplayer.is_server)
            {
                GUILayout.Label("   " + GetLang("netpanel_avgping") + Math.Round(KrokoshaCasualtiesMP.ServerMain.AVERAGE_PING).ToString());
            }
            else if (KrokoshaCasualtiesMP.NetPlayer.LOCAL_PLAYER != null)
            {
                GUILayout.Label("   " + GetLang("netpanel_ping") + KrokoshaCasualtiesMP.ClientMain.LOCAL_PING.ToString());
            }
            else
            {
                GUILayout.Label(" ");
            }
        }

        /// <summary>
        /// When clicked while the main menu is open in a world, it opens the brightness panel and
        /// closes the main menu. Otherwise it toggles the main menu and, if the menu ends up open,
        /// switches it to the settings tab.
        /// </summary>
        private static void DrawSettingsButton()
        {
            if (!GUILayout.Button(GetLang("netpanel_settings"), GUILayout.MinHeight(42f * GetMenuScale())))
                return;

            if (KrokoshaCasualtiesMP.UIMainMenu.mainmenu_open && KrokoshaCasualtiesUtils.Util.IsInWorld())
            {
                KrokoshaCasualtiesUtils.Util.OpenBrightnessPanel(true);
                KrokoshaCasualtiesMP.UIMainMenu.SetOpen(false);
                return;
            }

            KrokoshaCasualtiesMP.UIMainMenu.SetOpen(!KrokoshaCasualtiesMP.UIMainMenu.mainmenu_open);
            if (KrokoshaCasualtiesMP.UIMainMenu.mainmenu_open)
                KrokoshaCasualtiesMP.UIMainMenu.current_tab = KrokoshaCasualtiesMP.UIMainMenu.menutab_settings;
        }

        /// <summary>
        /// Layout-based Host Moderation button inside the patched side panel. A click toggles the
        /// window and plays a UI click sound.
        /// </summary>
        private static void DrawHostModerationLayoutButton()
        {
            bool previousEnabled = GUI.enabled;
            GUI.enabled = previousEnabled;

            try
            {
                if (GUILayout.Button("Host Moderation", GUILayout.MinHeight(42f * GetMenuScale())))
                {
                    ToggleWindow();
                    TryPlayMiniClick();
                }
            }
            finally
            {
                GUI.enabled = previousEnabled;
            }
        }

        /// <summary>
        /// Absolute-position Host Moderation button drawn over the side panel for the
        /// DrawMenuButtonFromKrokMenu path. It sits just above a reserved footer band. At scale 1
        /// the button is 42 high with 116 reserved, so its top is 158 above the panel bottom; at
        /// scale 2 it is 80 high with 232 reserved. Its top is never less than 148 times the scale
        /// below the top of the panel.
        /// </summary>
        private static void DrawHostModerationOverlayButton()
        {
            if (!KrokoshaCasualtiesMP.Net.running || !IsAnyKrokMenuOpen())
                return;

            EnsureStyles();
            RefreshButtonStyle();

            Rect panelRect;
            if (!TryGetSidePanelContentRect(out panelRect))
                return;

            float scale = GetMenuScale();
            float horizontalPadding = 8f * scale;
            float buttonHeight = Mathf.Max(42f, 40f * scale);
            float bottomReserved = Mathf.Max(116f, 116f * scale);

            float buttonY = panelRect.yMax - bottomReserved - buttonHeight;
            buttonY = Mathf.Max(panelRect.y + 148f * scale, buttonY);

            Rect buttonRect = new Rect(
                panelRect.x + horizontalPadding,
                buttonY,
                panelRect.width - horizontalPadding * 2f,
                buttonHeight);

            bool previousEnabled = GUI.enabled;
            GUI.enabled = previousEnabled;

            try
            {
                if (GUI.Button(buttonRect, "Host Moderation", _buttonStyle))
                {
                    ToggleWindow();
                    TryPlayMiniClick();
                }
            }
            finally
            {
                GUI.enabled = previousEnabled;
            }

            // Consumes mouse and key events over the button, so UI drawn later in the same GUI
            // pass does not react to the same click.
            CaptureInputForRect(buttonRect);
        }

        /// <summary>
        /// Rebuilds the side panel's content rectangle the same way DrawPatchedSidePanel does. If
        /// that throws, it uses a 350 by 750 rectangle times the menu scale, at the left edge and
        /// centred vertically; at scale 1 on a 1080-high screen it starts at y = 165. Returns false
        /// for a result with zero size.
        /// </summary>
        private static bool TryGetSidePanelContentRect(out Rect screenRect)
        {
            screenRect = Rect.zero;

            try
            {
                bool inWorld = KrokoshaCasualtiesUtils.Util.IsInWorld();
                Rect sidePanelRect = KrokoshaCasualtiesMP.UIBullshit.ScaleRect(
                    0f,
                    540f - KrokoshaCasualtiesMP.UIMainMenu.PANEL_SIZE_Y * 0.5f,
                    KrokoshaCasualtiesMP.UIMainMenu.PANEL_SIZE_X,
                    KrokoshaCasualtiesMP.UIMainMenu.PANEL_SIZE_Y,
                    inWorld);

                float border = KrokoshaCasualtiesMP.UIBullshit.uiBlockNanoBorderSize;
                screenRect = KrokoshaCasualtiesUtils.Util_MiscSystemExtensions.ShrinkBorder(sidePanelRect, ref border);
                return screenRect.width > 0f && screenRect.height > 0f;
            }
            catch
            {
                float scale = GetMenuScale();
                screenRect = new Rect(
                    0f,
                    Mathf.Max(0f, (Screen.height - 750f * scale) * 0.5f),
                    350f * scale,
                    750f * scale);
                return screenRect.width > 0f && screenRect.height > 0f;
            }
        }

        /// <summary>
        /// Draws a player count header followed by a scrolling list. The count comes from
        /// GetPlayerEntries, which skips players without a readable client id, while the list draws
        /// the whole snapshot, so the two numbers can differ. Labels here use 0.9 times the base
        /// font size. The finally block resets text colour and size, because every row changes the
        /// colour.
        /// </summary>
        private static void DrawConnectedPlayersSection(bool inWorldSidePanel, int baseFontSize)
        {
            if (!KrokoshaCasualtiesMP.Net.running || KrokoshaCasualtiesMP.KrokoshaScavMultiplayer.network_system_im_client_and_waiting_connecting)
                return;

            GUILayout.BeginVertical();
            GUI.skin.label.fontSize = Mathf.RoundToInt(baseFontSize * 0.9f);

            try
            {
                GUILayout.BeginHorizontal();
                string text = GetLang("netpanel_connectedplrs") +
                              GetPlayerEntries().Count.ToString() + "/" + KrokoshaCasualtiesMP.KrokoshaScavMultiplayer.rules.PLAYER_COUNT_LIMIT.ToString();

                if (inWorldSidePanel)
                {
                    if (GUILayout.Button(text, GUILayout.MinHeight(42f * GetMenuScale())))
                    {
                        KrokoshaCasualtiesMP.UIMainMenu.SetOpen(true);
                        // Opens the main menu on the direct-connect tab and sets that tab's
                        // second-panel toolbar to index 0.
                        KrokoshaCasualtiesMP.UIMainMenu.current_tab = KrokoshaCasualtiesMP.UIMainMenu.menutab_directconnect;
                        TrySetConnectionSecondPanelToolbar(0);
                    }
                }
                else
                {
                    GUILayout.Label(text);
                }
                GUILayout.EndHorizontal();

                _sidePanelScroll = GUILayout.BeginScrollView(_sidePanelScroll, GUILayout.ExpandHeight(true));
                foreach (KrokoshaCasualtiesMP.NetPlayer player in GetNetPlayersSnapshot())
                    DrawSidePanelPlayer(player);
                GUILayout.EndScrollView();
            }
            finally
            {
                GUI.skin.label.normal.textColor = Color.white;
                GUI.skin.label.fontSize = baseFontSize;
                GUILayout.EndVertical();
            }
        }

        private static void DrawSidePanelPlayer(KrokoshaCasualtiesMP.NetPlayer player)
        {
            if (player == null)
                return;

            // Row height is the height of one label line but at least 22, and the profile icon is
            // drawn square at that size.
            float iconSize = Mathf.Max(22f, GUI.skin.label.CalcSize(new GUIContent("0")).y);
            GUILayout.BeginHorizontal(GUILayout.Height(iconSize));
            try
            {
                Texture2D icon = player.profilepic_any_smalltolarge;
                if (icon != null)
                    GUILayout.Label(icon, GUILayout.Width(iconSize), GUILayout.Height(iconSize));

                // Id and name are drawn in the player's colour. The finally block sets the colour
                // back to white for the next row.
                GUI.skin.label.normal.textColor = player.plrcolor;

                ulong clientId;
                // Shows "?" in place of the id when the client id cannot be read.
                string id = TryGetClientId(player, out clientId) ? clientId.ToString(CultureInfo.InvariantCulture) : "?";
                GUILayout.Label(id + ": " + player.playername, GUILayout.ExpandWidth(true));
                GUILayout.Label("ping: " + player.ping_as_ms.ToString(), GUILayout.Width(86f * GetMenuScale()));
            }
            finally
            {
                GUI.skin.label.normal.textColor = Color.white;
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Footer with a recent status message, packet stability, server TPS and FPS and, on a
        /// client, local TPS and FPS. The two FlexibleSpace calls place the status text in the
        /// middle of the free space and push the stats to the bottom.
        /// </summary>
        private static void DrawSidePanelFooter(Rect screenRect, int baseFontSize, bool wordWrap, bool stretchHeight)
        {
            GUI.skin.label.alignment = TextAnchor.UpperLeft;
            GUILayout.FlexibleSpace();

            // Shows the status message only for 10 seconds after it last changed, as a wrapped
            // label at 0.75 times the base font size. The wrap and stretch settings are put back
            // right after the label.
            if (Time.realtimeSinceStartupAsDouble - KrokoshaCasualtiesMP.KrokoshaScavMultiplayer.last_multiplayer_status_message_change_time < 10.0)
            {
                GUI.skin.label.wordWrap = true;
                GUI.skin.label.stretchHeight = true;
                GUI.skin.label.fontSize = Mathf.RoundToInt(baseFontSize * 0.75f);
                GUILayout.Label(GetLang("netpanel_laststatus") + "\n" + KrokoshaCasualtiesMP.KrokoshaScavMultiplayer.multiplayer_status_message);
                GUI.skin.label.wordWrap = wordWrap;
                GUI.skin.label.stretchHeight = stretchHeight;
            }

            GUILayout.FlexibleSpace();

            // The TPS labels take 70% of the panel width, which leaves the FPS label the remaining
            // 30%.
            float tpsLabelWidth = screenRect.width * 0.7f;
            GUI.skin.label.fontSize = baseFontSize;
            GUI.skin.label.wordWrap = false;
            GUI.skin.label.alignment = TextAnchor.UpperLeft;
            GUILayout.BeginHorizontal();
            GUILayout.Label("PACKET STABILITY: " + GetConnectionQualityText() + "%");
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("SERVER TPS: " + KrokoshaCasualtiesMP.ClientMain.SERVER_TPS.ToString(), GUILayout.Width(tpsLabelWidth));
            GUILayout.Label("FPS: " + KrokoshaCasualtiesMP.ClientMain.SERVER_FPS.ToString());
            GUILayout.EndHorizontal();
            if (KrokoshaCasualtiesMP.Net.is_client)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("LOCAL TPS: " + KrokoshaCasualtiesMP.ServerMain.CURRENT_TPS.ToString(), GUILayout.Width(tpsLabelWidth));
                GUILayout.Label("FPS: " + KrokoshaCasualtiesMP.ServerMain.CURRENT_FPS.ToString());
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// The UI is shown only while networking runs and a menu is open. Any exception during the
        /// check counts as false.
        /// </summary>
        private static bool ShouldDrawUi()
        {
            try
            {
                return KrokoshaCasualtiesMP.Net.running && IsAnyKrokMenuOpen();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clamps first, so a screen resize between frames cannot leave the window off screen.
        /// GUI.Window returns the rectangle after any drag, and it is stored back for the next
        /// frame. Input over the window is consumed afterwards.
        /// </summary>
        private static void DrawModerationWindow()
        {
            ClampWindowToScreen();
            _windowRect = GUI.Window(WindowId, _windowRect, DrawWindowContents, "Host Moderation");
            CaptureInputForRect(_windowRect);
        }

        /// <summary>
        /// Window body callback; all coordinates are window-local. From the frame inward, the
        /// layout is: 8 px margins, a 64 px header, a 218 px wide tab column, the content card to
        /// its right (64 px shorter than the tab column), and under the content the status line and
        /// the Close button.
        /// </summary>
        private static void DrawWindowContents(int windowId)
        {
            Rect contentFrame = new Rect(8f, 22f, _windowRect.width - 16f, _windowRect.height - 30f);
            DrawCard(contentFrame, false, true);

            Rect headerRect = new Rect(contentFrame.x + 8f, contentFrame.y + 8f, contentFrame.width - 16f, 64f);
            DrawCard(headerRect, true, true);
            GUI.Label(new Rect(headerRect.x + 12f, headerRect.y + 7f, headerRect.width - 190f, 22f), "Host Moderation", _titleStyle);
            // The count subtracts one entry and is floored at zero, so a list of 4 entries shows
            // 3.
            string headerText = IsHostSessionAvailable()
                ? "Connected players: " + Math.Max(0, GetPlayerEntries().Count - 1)
                : "Host a lobby to use moderation actions.";
            GUI.Label(new Rect(headerRect.x + 12f, headerRect.y + 31f, headerRect.width - 24f, 22f), headerText, _subtitleStyle);

            Rect tabsRect = new Rect(contentFrame.x + 8f, headerRect.yMax + 8f, 218f, contentFrame.height - 120f);
            DrawCard(tabsRect, false, true);
            DrawTabs(tabsRect);

            Rect contentRect = new Rect(tabsRect.xMax + 8f, tabsRect.y, contentFrame.xMax - tabsRect.xMax - 16f, tabsRect.height - 64f);
            DrawCard(contentRect, false, true);
            Rect scrollHost = new Rect(contentRect.x + 10f, contentRect.y + 10f, contentRect.width - 20f, contentRect.height - 20f);
            DrawTabContent(scrollHost);

            Rect statusRect = new Rect(contentRect.x, contentRect.yMax + 8f, contentRect.width - 136f, 42f);
            // The status line is drawn only while it has not expired and is not blank. Its text
            // colour is tinted for this draw only and then restored, because the style is shared.
            if (Time.realtimeSinceStartupAsDouble < _statusUntil && !string.IsNullOrWhiteSpace(_statusText))
            {
                DrawCard(statusRect, _statusImportant, false);
                Color previousTextColor = _statusStyle.normal.textColor;
                _statusStyle.normal.textColor = _statusImportant ? new Color(1f, 0.64f, 0.64f) : new Color(0.72f, 0.92f, 0.72f);
                GUI.Label(new Rect(statusRect.x + 8f, statusRect.y + 9f, statusRect.width - 12f, 24f), _statusText, _statusStyle);
                _statusStyle.normal.textColor = previousTextColor;
            }

            Rect closeRectAligned = new Rect(contentRect.xMax - 128f, contentRect.yMax + 8f, 128f, 50f);
            if (DrawMpButton(closeRectAligned, "Close", true))
                _windowOpen = false;

            // The window can be dragged by the top 20 px strip, except for its rightmost 110 px.
            GUI.DragWindow(new Rect(0f, 0f, _windowRect.width - 110f, 20f));
        }

        /// <summary>
        /// Tab column. The selected tab is drawn as a highlighted label and every other tab as a
        /// button; clicking a button stores its index as the current tab and resets the scroll.
        /// Under the tabs it shows host status and the same player count as the header.
        /// </summary>
        private static void DrawTabs(Rect tabsRect)
        {
            float x = tabsRect.x + 8f;
            float y = tabsRect.y + 10f;
            float width = tabsRect.width - 16f;
            GUI.Label(new Rect(x, y, width, 32f), "Sections", _sectionHeaderStyle);
            y += 36f;

            for (int i = 0; i < TabLabels.Length; i++)
            {
                Rect tabRect = new Rect(x, y, width, 54f);
                if ((int)_tab == i)
                {
                    DrawCard(tabRect, true, true);
                    GUI.Label(tabRect, TabLabels[i], _tabSelectedStyle);
                }
                else if (DrawMpButton(tabRect, TabLabels[i], true))
                {
                    _tab = (ModerationTab)i;
                    _scroll = Vector2.zero;
                }
                y += 60f;
            }

            y += 8f;
            GUI.Label(new Rect(x, y, width, 32f), "status", _sectionHeaderStyle);
            y += 34f;
            GUI.Label(new Rect(x, y, width, 36f), IsHostSessionAvailable() ? "Working" : "Host only", _rowMetaStyle);
            y += 38f;
            GUI.Label(new Rect(x, y, width, 18f), "players: " + Math.Max(0, GetPlayerEntries().Count - 1), _rowMetaStyle);
        }

        /// <summary>
        /// Scroll view over a fixed canvas 2200 px tall; content below that height cannot be
        /// reached. The canvas is 44 px narrower than the visible area, but at least 120 wide,
        /// which leaves room for the vertical scrollbar that is always shown. Each tab draws in
        /// canvas coordinates starting at y = 0 and advances y by ref.
        /// </summary>
        private static void DrawTabContent(Rect contentRect)
        {
            Rect viewRect = new Rect(0f, 0f, Mathf.Max(120f, contentRect.width - 44f), 2200f);
            // Stored before BeginScrollView, while GUI coordinates still match contentRect, so the
            // slider hit test has the right screen area.
            _tabContentScreenRect = GUIUtility.GUIToScreenRect(contentRect);
            _scroll = GUI.BeginScrollView(contentRect, _scroll, viewRect, false, true);

            float y = 0f;
            // Without a host session only a notice is drawn. EndScrollView must still be called to
            // close the BeginScrollView above.
            if (!IsHostSessionAvailable())
            {
                GUI.Label(new Rect(8f, y + 6f, viewRect.width - 16f, 42f), "No access. Host a lobby to use this menu.", _rowMetaStyle);
                GUI.EndScrollView();
                return;
            }

            switch (_tab)
            {
                case ModerationTab.Actions:
                    DrawActionsTab(viewRect.width, ref y);
                    break;
                case ModerationTab.Players:
                    DrawPlayersTab(viewRect.width, ref y);
                    break;
                case ModerationTab.Mute:
                    DrawMuteTab(viewRect.width, ref y);
                    break;
                case ModerationTab.Sprays:
                    DrawSpraysTab(viewRect.width, ref y);
                    break;
                case ModerationTab.Bans:
                    DrawBansTab(viewRect.width, ref y);
                    break;
                case ModerationTab.MeowsFinalChallenge:
                    DrawMeowsFinalChallengeTab(viewRect.width, ref y);
                    break;
                default:
                    GUI.Label(new Rect(8f, y + 6f, viewRect.width - 16f, 42f), "This section will be rebuilt without the old backend dependencies.", _rowMetaStyle);
                    break;
            }

            GUI.EndScrollView();
        }

        /// <summary>
        /// Actions tab: a target dropdown, a target card, then three rows of four action buttons.
        /// The selection is corrected before use, so GetSelectedActionsEntry either finds the
        /// target or falls back to the first entry.
        /// </summary>
        private static void DrawActionsTab(float width, ref float y)
        {
            var players = GetPlayerEntries();
            GUI.Label(new Rect(8f, y, width - 16f, 34f), "Player Actions", _sectionHeaderStyle);
            y += 36f;
            GUI.Label(new Rect(8f, y, width - 16f, 16f), "THE VOICES ARE WINNING TODAY!!!!!!!1", _rowMetaStyle);
            y += 20f;

            // This early return also keeps GetSelectedActionsEntry from indexing an empty list.
            if (players.Count == 0)
            {
                GUI.Label(new Rect(8f, y, width - 16f, 20f), "No players connected.", _rowMetaStyle);
                y += 24f;
                return;
            }

            EnsureActionsSelection(players);
            ModerationPlayerEntry selected = GetSelectedActionsEntry(players);

            Rect targetRow = new Rect(6f, y, width - 12f, 64f);
            DrawCard(targetRow, true, true);
            GUI.Label(new Rect(targetRow.x + 8f, targetRow.y + 22f, 58f, 20f), "Target", _rowMainStyle);
            string dropdownText = selected.ClientId + ": " + selected.Name;
            Rect dropdownRect = new Rect(targetRow.x + 64f, targetRow.y + 4f, Mathf.Max(180f, targetRow.width - 72f), 56f);
            if (DrawActionButton(dropdownRect, dropdownText, true))
                _actionsTargetDropdownOpen = !_actionsTargetDropdownOpen;

            y += 70f;

            // Inline dropdown list. Its height is 8 plus 56 per player, capped at 260: 3 players
            // give 176 and no scrolling, while 5 players would need 288 and so scroll. Picking a
            // row sets the target and closes the list.
            if (_actionsTargetDropdownOpen)
            {
                float rowHeight = 56f;
                float visibleMaxHeight = Mathf.Min(260f, 8f + players.Count * rowHeight);
                Rect dropdownPanel = new Rect(6f, y, width - 12f, visibleMaxHeight);
                DrawCard(dropdownPanel, false, true);
                Rect listRect = new Rect(
                    0f,
                    0f,
                    Mathf.Max(120f, dropdownPanel.width - 44f),
                    Mathf.Max(dropdownPanel.height - 4f, players.Count * rowHeight + 6f));
                _actionsDropdownScroll = GUI.BeginScrollView(
                    new Rect(dropdownPanel.x + 2f, dropdownPanel.y + 2f, dropdownPanel.width - 4f, dropdownPanel.height - 4f),
                    _actionsDropdownScroll,
                    listRect,
                    false,
                    true);

                float rowY = 4f;
                for (int i = 0; i < players.Count; i++)
                {
                    ModerationPlayerEntry entry = players[i];
                    Rect rowRect = new Rect(4f, rowY, listRect.width - 8f, 50f);
                    if (entry.ClientId == _actionsSelectedClientId)
                        DrawCard(rowRect, true, false);

                    string rowText = entry.ClientId + ": " + entry.Name + " (ping " + (entry.PingMs >= 0 ? entry.PingMs.ToString() : "?") + ")";
                    if (DrawActionButton(rowRect, rowText, true))
                    {
                        _actionsSelectedClientId = entry.ClientId;
                        _actionsTargetDropdownOpen = false;
                    }

                    rowY += rowHeight;
                }

                GUI.EndScrollView();
                y += visibleMaxHeight + 8f;
            }

            Rect targetInfo = new Rect(6f, y, width - 12f, 52f);
            DrawCard(targetInfo, false, true);
            GUI.Label(new Rect(targetInfo.x + 8f, targetInfo.y + 7f, targetInfo.width - 16f, 100f), selected.ClientId + ": " + selected.Name, _rowMainStyle);
            GUI.Label(new Rect(targetInfo.x + 8f, targetInfo.y + 25f, targetInfo.width - 16f, 100f), "host command target", _rowMetaStyle);

            y += 58f;

            float gap = 8f;
            // Four equal buttons with three 8 px gaps and 8 px margins. On a 600 px canvas each
            // button is (600 - 16 - 24) / 4 = 140 px wide.
            float buttonWidth = (width - 16f - gap * 3f) / 4f;
            float buttonHeight = 50f;

            DrawActionGridRow(width, ref y, selected, buttonWidth, buttonHeight, gap,
                new ActionButton("Tp To You", TryTeleportSelectedToHost, "tp_to_host"),
                new ActionButton("Tp To Them", TryTeleportHostToSelected, "tp_host_to_target"),
                new ActionButton("Heal/Revive", TryReviveSelected, "revive"),
                new ActionButton("Kill", TryKillSelected, "kill"));

            DrawActionGridRow(width, ref y, selected, buttonWidth, buttonHeight, gap,
                new ActionButton("Knock Out", TryKnockoutSelected, "knockout"),
                new ActionButton("Drop Inventory", TryDropInventorySelected, "drop_inventory"),
                new ActionButton("Explode", TryExplodeSelected, "explode"),
                new ActionButton("Obliterate", TryObliterateSelected, "obliterate"));

            DrawActionGridRow(width, ref y, selected, buttonWidth, buttonHeight, gap,
                new ActionButton("Mindwipe", TryMindwipeSelected, "mindwipe"),
                new ActionButton("Skin", TrySkinSelected, "skin"),
                new ActionButton("Stub toe", TryStubToeSelected, "stub_toe"),
                new ActionButton("Fling", TryFlingSelected, "fling"));

            y += 6f;
        }

        /// <summary>
        /// Each row offers Admin or Unadmin, Kick and Ban. Admin is enabled for any non-zero id
        /// while hosting. Kick and Ban are also disabled for the local player. The action methods
        /// check these conditions again themselves.
        /// </summary>
        private static void DrawPlayersTab(float width, ref float y)
        {
            var players = GetPlayerEntries();
            GUI.Label(new Rect(8f, y, width - 16f, 34f), "Kick, Ban, Admin", _sectionHeaderStyle);
            y += 36f;

            if (players.Count == 0)
            {
                GUI.Label(new Rect(8f, y, width - 16f, 20f), "No players connected.", _rowMetaStyle);
                y += 24f;
                return;
            }

            for (int i = 0; i < players.Count; i++)
            {
                ModerationPlayerEntry entry = players[i];
                Rect rowRect = new Rect(6f, y, width - 12f, 50f);
                DrawCard(rowRect, false, true);

                string meta = entry.ClientId + ": " + entry.Name + "  |  ping " + (entry.PingMs >= 0 ? entry.PingMs.ToString() : "?");
                GUI.Label(new Rect(rowRect.x + 8f, rowRect.y + 16f, rowRect.width - 316f, 18f), meta, _rowMainStyle);

                bool enabled = IsHostSessionAvailable() && entry.ClientId != 0;
                bool canModerate = IsHostSessionAvailable() && entry.ClientId != 0 && !IsLocalPlayer(entry.ClientId);
                bool isAdmin = HasAdminPrivilege(entry.ClientId);
                Rect adminRect = new Rect(rowRect.xMax - 304f, rowRect.y + 4f, 96f, 42f);
                Rect kickRect = new Rect(rowRect.xMax - 202f, rowRect.y + 4f, 96f, 42f);
                Rect banRect = new Rect(rowRect.xMax - 100f, rowRect.y + 4f, 96f, 42f);
                // HasAdminPrivilege is true for the local player as well, so the host's own row
                // shows Unadmin, and TrySetAdminPrivilege then refuses the change.
                if (DrawPlayerButton(adminRect, isAdmin ? "Unadmin" : "Admin", enabled))
                    TrySetAdminPrivilege(entry.ClientId, !isAdmin, entry.Name);
                if (DrawPlayerButton(kickRect, "Kick", canModerate))
                    TryKickPlayer(entry.ClientId, entry.Name);
                if (DrawPlayerButton(banRect, "Ban", canModerate))
                    TryBanPlayer(entry.ClientId, entry.Name);

                y += 56f;
            }
        }

        /// <summary>
        /// Lists the ban entries, each with an Unban button. The snapshot is taken first, so
        /// removing an entry during this loop does not shift the list being drawn.
        /// </summary>
        private static void DrawBansTab(float width, ref float y)
        {
            var bans = GetBanEntriesSnapshot();

            GUI.Label(new Rect(8f, y, width - 16f, 34f), "Banned Steam IDs", _sectionHeaderStyle);
            y += 36f;
            if (KrokoshaCasualtiesMP.BanList.Instance == null)
            {
                GUI.Label(new Rect(8f, y, width - 16f, 36f), "Ban list is unavailable. Host a lobby first.", _rowMetaStyle);
                y += 40f;
                return;
            }

            if (bans.Count == 0)
            {
                GUI.Label(new Rect(8f, y, width - 16f, 18f), "None", _rowMetaStyle);
                y += 22f;
                return;
            }

            for (int i = 0; i < bans.Count; i++)
            {
                KrokoshaCasualtiesMP.BanList.BanEntry entry = bans[i];
                if (entry == null)
                    continue;

                Rect rowRect = new Rect(6f, y, width - 12f, 50f);
                DrawCard(rowRect, false, true);

                string text = FormatBanEntry(entry);
                GUI.Label(new Rect(rowRect.x + 8f, rowRect.y + 8f, rowRect.width - 128f, 18f), text, _rowMainStyle);
                // Entries that have an IP are labelled as IP/name fallback bans; all others as
                // Steam bans.
                string subtitle = entry.HasIP() ? "IP/name fallback ban" : "Steam ban";
                GUI.Label(new Rect(rowRect.x + 8f, rowRect.y + 26f, rowRect.width - 128f, 16f), subtitle, _rowMetaStyle);

                Rect unbanRect = new Rect(rowRect.xMax - 112f, rowRect.y + 4f, 104f, 42f);
                if (DrawPlayerButton(unbanRect, "Unban", true))
                {
                    bool removed = TryRemoveBanEntry(entry);
                    SetStatus(removed ? "Unbanned: " + text : "Failed to unban: " + text, !removed);
                }

                y += 56f;
            }
        }

        /// <summary>
        /// Spray controls: a mute length field, a clear-all button and a global cooldown slider,
        /// then Mute, Unmute and Clear buttons for each player.
        /// </summary>
        private static void DrawSpraysTab(float width, ref float y)
        {
            var players = GetPlayerEntries();

            GUI.Label(new Rect(8f, y, width - 16f, 34f), "Spray Moderation", _sectionHeaderStyle);
            y += 36f;

            Rect controlRect = new Rect(6f, y, width - 12f, 86f);
            DrawCard(controlRect, true, false);
            GUI.Label(new Rect(controlRect.x + 8f, controlRect.y + 13f, 112f, 20f), "Mute minutes:", _rowMainStyle);
            _sprayMuteMinutes = GUI.TextField(new Rect(controlRect.x + 122f, controlRect.y + 8f, 72f, 32f), _sprayMuteMinutes ?? "10");
            if (DrawPlayerButton(new Rect(controlRect.xMax - 126f, controlRect.y + 6f, 118f, 42f), "Clear all", true))
            {
                string message;
                // Passes a null client id for the clear-all case. A negative count is treated as
                // failure, and the message then gets a prefix.
                int removed = SprayNetworkController.TryHostClearSprays(null, out message);
                SetStatus(removed >= 0 ? message : "Clear failed: " + message, removed < 0);
            }

            GUI.Label(new Rect(controlRect.x + 8f, controlRect.y + 54f, 114f, 20f), "Cooldown", _rowMainStyle);
            float cooldown = CatPatchServerSettings.SprayCooldownSeconds;
            Rect cooldownSliderRect = new Rect(controlRect.x + 124f, controlRect.y + 55f, Mathf.Max(120f, controlRect.width - 198f), 22f);
            // The cooldown ranges from 0 to 120 and is rounded to whole seconds. It is written
            // back to the setting on every draw of this tab, even when nothing changed.
            cooldown = DrawHorizontalSlider("spray_cooldown", cooldownSliderRect, cooldown, 0f, 120f);
            cooldown = Mathf.Round(cooldown);
            CatPatchServerSettings.SprayCooldownSeconds = cooldown;
            GUI.Label(new Rect(controlRect.xMax - 66f, controlRect.y + 54f, 58f, 20f), cooldown.ToString("0") + "s", _rowMainStyle);

            y += 94f;

            if (players.Count == 0)
            {
                GUI.Label(new Rect(8f, y, width - 16f, 20f), "No players connected.", _rowMetaStyle);
                y += 24f;
                return;
            }

            double minutes;
            // The mute length is parsed with the invariant culture, so "1.5" always means one and
            // a half minutes. Text that does not parse gives 10, and any value below 0.1 becomes
            // 0.1 (6 seconds).
            if (!double.TryParse((_sprayMuteMinutes ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out minutes))
                minutes = 10.0;
            minutes = Math.Max(0.1, minutes);

            for (int i = 0; i < players.Count; i++)
            {
                ModerationPlayerEntry entry = players[i];
                int mutedSeconds = GetHostSprayMuteRemainingSeconds(entry.ClientId);
                string muteStatus = mutedSeconds > 0 ? "Muted (" + mutedSeconds + "s)" : "Allowed";

                Rect rowRect = new Rect(6f, y, width - 12f, 50f);
                DrawCard(rowRect, false, true);
                GUI.Label(new Rect(rowRect.x + 8f, rowRect.y + 16f, rowRect.width - 292f, 18f), entry.ClientId + ": " + entry.Name + "  |  " + muteStatus, _rowMainStyle);

                Rect muteRect = new Rect(rowRect.xMax - 280f, rowRect.y + 4f, 86f, 42f);
                Rect unmuteRect = new Rect(rowRect.xMax - 188f, rowRect.y + 4f, 86f, 42f);
                Rect clearRect = new Rect(rowRect.xMax - 96f, rowRect.y + 4f, 88f, 42f);

                if (DrawPlayerButton(muteRect, "Mute", true))
                {
                    string message;
                    if (TrySetHostSprayMute(entry.ClientId, minutes, out message))
                        SetStatus(message, false);
                    else
                        SetStatus("Spray mute failed: " + message, true);
                }

                if (DrawPlayerButton(unmuteRect, "Unmute", true))
                {
                    string message;
                    if (TryClearHostSprayMute(entry.ClientId, out message))
                        SetStatus(message, false);
                    else
                        SetStatus(message, true);
                }

                if (DrawPlayerButton(clearRect, "Clear", true))
                {
                    string message;
                    int removed = SprayNetworkController.TryHostClearSprays(entry.ClientId, out message);
                    SetStatus(removed >= 0 ? message : "Spray clear failed: " + message, removed < 0);
                }

                y += 56f;
            }
        }

        /// <summary>
        /// Run settings tab: a dogpile toggle and a challenge toggle. Only while challenge mode is
        /// on does it also show trap density, floating landmine and spike orientation toggles,
        /// per-trap multipliers, the thornback count and the starter kit text. Toggles write their
        /// setting only when the value changes; slider rows and the text area write on every draw.
        /// </summary>
        private static void DrawMeowsFinalChallengeTab(float width, ref float y)
        {
            // Sets DogpileRadius to 1 on every draw of this tab, before anything else runs.
            CatPatchServerSettings.DogpileRadius = 1f;

            GUI.Label(new Rect(8f, y, width - 16f, 34f), "Dogpile Sleep", _sectionHeaderStyle);
            y += 38f;

            bool dogpileEnabled = CatPatchServerSettings.DogpileEnabled;
            bool nextDogpileEnabled = DrawToggleRow(
                new Rect(8f, y, width - 16f, 38f),
                dogpileEnabled,
                "Sleeping on others gives good quality sleep?");
            if (nextDogpileEnabled != dogpileEnabled)
                CatPatchServerSettings.DogpileEnabled = nextDogpileEnabled;
            y += 44f;

            GUI.Label(new Rect(8f, y, width - 16f, 34f), "Meow's final challenge", _sectionHeaderStyle);
            y += 36f;
            GUI.Label(new Rect(8f, y, width - 16f, 18f), "This makes for any vile combo of traps.", _rowMetaStyle);
            y += 22f;
            bool challengeEnabled = CatPatchServerSettings.ChallengeModeEnabled;
            bool nextChallengeEnabled = DrawToggleRow(new Rect(8f, y, width - 16f, 38f), challengeEnabled, "Enable challenge mode");
            if (nextChallengeEnabled != challengeEnabled)
                CatPatchServerSettings.ChallengeModeEnabled = nextChallengeEnabled;
            y += 42f;

            // Uses the newly chosen value, so the extra controls appear or disappear in the same
            // frame as the click.
            if (!nextChallengeEnabled)
                return;

            DrawFloatSliderRow(width, ref y, "Trap amount", CatPatchServerSettings.ChallengeTrapDensity, 0.1f, 5f, 10f, "x",
                delegate(float value) { CatPatchServerSettings.ChallengeTrapDensity = value; });

            bool randomLandmineHeight = CatPatchServerSettings.ChallengeRandomLandmineHeight;
            bool nextRandomLandmineHeight = DrawToggleRow(new Rect(8f, y, width - 16f, 38f), randomLandmineHeight, "Allow floating landmines");
            if (nextRandomLandmineHeight != randomLandmineHeight)
                CatPatchServerSettings.ChallengeRandomLandmineHeight = nextRandomLandmineHeight;
            y += 42f;

            bool randomSpikeOrientation = CatPatchServerSettings.ChallengeRandomSpikeOrientation;
            bool nextRandomSpikeOrientation = DrawToggleRow(new Rect(8f, y, width - 16f, 38f), randomSpikeOrientation, "Random spike trap orientation");
            if (nextRandomSpikeOrientation != randomSpikeOrientation)
                CatPatchServerSettings.ChallengeRandomSpikeOrientation = nextRandomSpikeOrientation;
            y += 46f;

            GUI.Label(new Rect(8f, y, width - 16f, 34f), "Trap multipliers", _sectionHeaderStyle);
            y += 38f;
            string[] trapIds = CatPatchServerSettings.ChallengeTrapIds;
            for (int i = 0; i < trapIds.Length; i++)
            {
                string trapId = trapIds[i];
                // trapId is declared inside the loop body, so each delegate captures its own copy
                // and writes to its own trap.
                DrawFloatSliderRow(width, ref y, FormatTrapName(trapId), CatPatchServerSettings.GetChallengeTrapMultiplier(trapId), 0f, 10f, 10f, "x",
                    delegate(float value) { CatPatchServerSettings.SetChallengeTrapMultiplier(trapId, value); });
            }

            DrawIntSliderRow(width, ref y, "Elder thornbacks", CatPatchServerSettings.ChallengeElderThornbackCount, 0, 20,
                delegate(int value) { CatPatchServerSettings.ChallengeElderThornbackCount = value; });

            y += 8f;
            GUI.Label(new Rect(8f, y, width - 16f, 34f), "Starter kit item IDs", _sectionHeaderStyle);
            y += 36f;
            // A new word-wrapped copy of the skin's text area style is built on every draw.
            GUIStyle textAreaStyle = new GUIStyle(GUI.skin.textArea) { wordWrap = true };
            CatPatchServerSettings.ChallengeStarterKitItems = GUI.TextArea(
                new Rect(8f, y, width - 16f, 92f),
                CatPatchServerSettings.ChallengeStarterKitItems,
                textAreaStyle);
            y += 100f;
        }

        /// <summary>
        /// Draws a label, a slider and the value text in one 30 px row. The slider result is
        /// rounded to steps of 1/roundingMultiplier; with 10, a drag to 2.37 stores 2.4. The text
        /// shows one decimal plus the suffix, or two decimals when there is no suffix. setValue
        /// runs on every draw.
        /// </summary>
        private static void DrawFloatSliderRow(float width, ref float y, string label, float value, float min, float max, float roundingMultiplier, string suffix, Action<float> setValue)
        {
            Rect rowRect = new Rect(6f, y, width - 12f, 28f);
            GUI.Label(new Rect(rowRect.x + 2f, rowRect.y + 4f, 140f, 20f), label, _rowMainStyle);
            Rect sliderRect = new Rect(rowRect.x + 148f, rowRect.y + 7f, Mathf.Max(120f, rowRect.width - 212f), 20f);
            float next = DrawHorizontalSlider("float_" + label, sliderRect, value, min, max);
            next = Mathf.Round(next * roundingMultiplier) / roundingMultiplier;
            setValue(next);
            string valueText = string.IsNullOrWhiteSpace(suffix) ? next.ToString("0.00") : next.ToString("0.0") + suffix;
            GUI.Label(new Rect(rowRect.xMax - 54f, rowRect.y + 4f, 52f, 20f), valueText, _rowMainStyle);
            y += 30f;
        }

        private static void DrawIntSliderRow(float width, ref float y, string label, int value, int min, int max, Action<int> setValue)
        {
            Rect rowRect = new Rect(6f, y, width - 12f, 28f);
            GUI.Label(new Rect(rowRect.x + 2f, rowRect.y + 4f, 140f, 20f), label, _rowMainStyle);
            Rect sliderRect = new Rect(rowRect.x + 148f, rowRect.y + 7f, Mathf.Max(120f, rowRect.width - 212f), 20f);
            // Integer rows round the float slider value to the nearest whole number; for example,
            // 7.6 becomes 8.
            int next = Mathf.RoundToInt(DrawHorizontalSlider("int_" + label, sliderRect, value, min, max));
            setValue(next);
            GUI.Label(new Rect(rowRect.xMax - 54f, rowRect.y + 4f, 52f, 20f), next.ToString("0"), _rowMainStyle);
            y += 30f;
        }

        /// <summary>
        /// Draws a checkbox and a label, with an invisible button over the whole row. A click
        /// anywhere in the row returns the flipped value; otherwise it returns the value passed in.
        /// The row is also reported to the cursor overlap check.
        /// </summary>
        private static bool DrawToggleRow(Rect rect, bool value, string label)
        {
            Rect checkbox = new Rect(rect.x + 2f, rect.y + 3f, 32f, 32f);
            Rect textRect = new Rect(checkbox.xMax + 10f, rect.y + 8f, rect.width - checkbox.width - 18f, 22f);
            Rect screenRect = GUIUtility.GUIToScreenRect(rect);
            DrawCheckbox(checkbox, value);
            GUI.Label(textRect, label, _rowMainStyle);
            TryRegisterCursorOverlap(screenRect);
            return GUI.Button(rect, GUIContent.none, GUIStyle.none) ? !value : value;
        }

        /// <summary>
        /// Black square with a 3 px white frame. When set, a white square inset by 8 px is drawn
        /// inside it, 16 px wide in a 32 px box.
        /// </summary>
        private static void DrawCheckbox(Rect rect, bool value)
        {
            Color prev = GUI.color;
            GUI.color = Color.black;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 3f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - 3f, rect.width, 3f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, 3f, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.xMax - 3f, rect.y, 3f, rect.height), Texture2D.whiteTexture);
            if (value)
            {
                Rect fill = new Rect(rect.x + 8f, rect.y + 8f, rect.width - 16f, rect.height - 16f);
                GUI.DrawTexture(fill, Texture2D.whiteTexture);
            }
            GUI.color = prev;
        }

        private static void DrawSliderTrack(Rect sliderRect)
        {
            Rect track = new Rect(sliderRect.x, sliderRect.y + 3f, sliderRect.width, 6f);
            Color prev = GUI.color;
            GUI.color = new Color(0.02f, 0.02f, 0.02f, 0.95f);
            GUI.DrawTexture(track, Texture2D.whiteTexture);
            GUI.color = new Color(1f, 1f, 1f, 0.95f);
            GUI.DrawTexture(new Rect(track.x, track.y, track.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(track.x, track.yMax - 1f, track.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(track.x, track.y, 1f, track.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(track.xMax - 1f, track.y, 1f, track.height), Texture2D.whiteTexture);
            GUI.color = prev;
        }

        /// <summary>
        /// Custom slider driven by the cursor position. A left press inside the padded area (16 px
        /// taller than the track) and inside the visible tab area makes this key the active slider.
        /// While the button stays held, the value follows the cursor even outside the slider.
        /// Example: a track from x 100 to 300 with the cursor at 150 is 0.25 of the way, which
        /// gives 30 on a 0 to 120 range. Returns min when max is not above min.
        /// </summary>
        private static float DrawHorizontalSlider(string key, Rect sliderRect, float value, float min, float max)
        {
            if (max <= min)
                return min;

            // Clamped first, so the thumb is never drawn past either end of the track.
            value = Mathf.Clamp(value, min, max);
            Rect inputRect = new Rect(sliderRect.x, sliderRect.y - 8f, sliderRect.width, sliderRect.height + 16f);
            Rect screenSliderRect = GUIUtility.GUIToScreenRect(inputRect);
            TryRegisterCursorOverlap(screenSliderRect);

            Event current = Event.current;
            Vector2 cursor = KrokoshaCasualtiesMP.UIBullshit.GetCursorPosInGUI();
            // A row scrolled out of the visible area is clipped, so it cannot take the press.
            bool mouseInSlider = screenSliderRect.Contains(cursor) && _tabContentScreenRect.Contains(cursor);

            if (current != null && current.type == EventType.MouseDown && current.button == 0 && mouseInSlider)
            {
                _activeSliderKey = key;
                current.Use();
            }

            if (current != null && current.type == EventType.MouseUp && current.button == 0 && _activeSliderKey == key)
            {
                _activeSliderKey = null;
                current.Use();
            }

            // Also checks the held mouse button directly, so if the mouse-up event is missed, the
            // drag still ends on the first draw after the button is released.
            if (Input.GetMouseButton(0) && _activeSliderKey == key)
            {
                float normalized = Mathf.InverseLerp(screenSliderRect.x, screenSliderRect.xMax, cursor.x);
                value = Mathf.Lerp(min, max, Mathf.Clamp01(normalized));
            }
            else if (!Input.GetMouseButton(0) && _activeSliderKey == key)
            {
                _activeSliderKey = null;
            }

            DrawSliderTrack(sliderRect);
            // The thumb is 12 px wide and centred on the value's position along the track.
            float normalizedValue = Mathf.InverseLerp(min, max, value);
            float thumbx = Mathf.Lerp(sliderRect.x, sliderRect.xMax, normalizedValue);
            Rect thumb = new Rect(thumbx - 6f, sliderRect.y - 1f, 12f, 16f);
            Color prev = GUI.color;
            GUI.color = Color.white;
            GUI.DrawTexture(thumb, Texture2D.whiteTexture);
            GUI.color = Color.black;
            GUI.DrawTexture(new Rect(thumb.x + 3f, thumb.y + 3f, thumb.width - 6f, thumb.height - 6f), Texture2D.whiteTexture);
            GUI.color = prev;

            return value;
        }

        /// <summary>
        /// Reports a screen rectangle to the game's cursor overlap check. Any exception from that
        /// check is ignored.
        /// </summary>
        private static void TryRegisterCursorOverlap(Rect screenRect)
        {
            try
            {
                KrokoshaCasualtiesMP.UIBullshit.CheckCursorOverlap(ref screenRect);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Display names for known trap ids. The switch is case sensitive, so "CaveTicks" and
        /// "caveticks" get different labels. Other ids get their first letter upper-cased; for
        /// example, "spider" becomes "Spider". Blank ids show "Unknown".
        /// </summary>
        private static string FormatTrapName(string trapId)
        {
            switch (trapId)
            {
                case "spikestabber":
                    return "Spike stabber";
                case "barbedwirefence":
                    return "Barbed wire";
                case "CaveTicks":
                    return "Cave ticks A";
                case "caveticks":
                    return "Tick Swarm";
                case "jumppad":
                    return "Jump pad";
                case "soundcannon":
                    return "Sound cannon";
                case "wallbiter":
                    return "Wall biter";
                case "shadecrawler":
                    return "Shade crawler";
                case "thornbackyoung":
                    return "Thornback";
                case "overgrowntick":
                    return "Overgrown tick";
                case "grabberplant":
                    return "Grabber plant";
                case "skullcrusher":
                    return "Skull crusher";
                default:
                    if (string.IsNullOrWhiteSpace(trapId))
                        return "Unknown";
                    return char.ToUpperInvariant(trapId[0]) + trapId.Substring(1);
            }
        }

        /// <summary>
        /// For each player, draws chat and voice mute toggles plus a button that acts on both. The
        /// combined button reads Unmute All only while both are muted; when just one is muted, it
        /// mutes both.
        /// </summary>
        private static void DrawMuteTab(float width, ref float y)
        {
            var players = GetPlayerEntries();
            GUI.Label(new Rect(8f, y, width - 16f, 34f), "Server Mutes", _sectionHeaderStyle);
            y += 36f;
            GUI.Label(new Rect(8f, y, width - 16f, 18f), "You can mute annoying people here", _rowMetaStyle);
            y += 22f;

            if (players.Count == 0)
            {
                GUI.Label(new Rect(8f, y, width - 16f, 20f), "No players connected.", _rowMetaStyle);
                y += 24f;
                return;
            }

            for (int i = 0; i < players.Count; i++)
            {
                ModerationPlayerEntry entry = players[i];
                bool chatMuted = IsClientServerChatMuted(entry.ClientId);
                bool voiceMuted = IsClientServerVoiceMuted(entry.ClientId);
                bool fullyMuted = chatMuted && voiceMuted;

                Rect rowRect = new Rect(6f, y, width - 12f, 56f);
                DrawCard(rowRect, false, true);
                GUI.Label(new Rect(rowRect.x + 8f, rowRect.y + 7f, rowRect.width - 330f, 18f), entry.ClientId + ": " + entry.Name, _rowMainStyle);
                GUI.Label(new Rect(rowRect.x + 8f, rowRect.y + 25f, rowRect.width - 330f, 16f), "chat: " + (chatMuted ? "muted" : "ok") + "   vc: " + (voiceMuted ? "muted" : "ok"), _rowMetaStyle);

                Rect chatRect = new Rect(rowRect.xMax - 318f, rowRect.y + 6f, 100f, 42f);
                Rect voiceRect = new Rect(rowRect.xMax - 214f, rowRect.y + 6f, 100f, 42f);
                Rect bothRect = new Rect(rowRect.xMax - 110f, rowRect.y + 6f, 100f, 42f);

                if (DrawPlayerButton(chatRect, chatMuted ? "Chat On" : "Chat Off", true))
                {
                    string message;
                    if (TrySetServerChatMuteFromHostUi(entry.ClientId, !chatMuted, out message))
                        SetStatus(message, false);
                    else
                        SetStatus(string.IsNullOrWhiteSpace(message) ? "Mute action failed." : message, true);
                }

                if (DrawPlayerButton(voiceRect, voiceMuted ? "VC On" : "VC Off", true))
                {
                    string message;
                    if (TrySetServerVoiceMuteFromHostUi(entry.ClientId, !voiceMuted, out message))
                        SetStatus(message, false);
                    else
                        SetStatus(string.IsNullOrWhiteSpace(message) ? "Voice mute action failed." : message, true);
                }

                if (DrawPlayerButton(bothRect, fullyMuted ? "Unmute All" : "Mute All", true))
                {
                    string message;
                    if (TrySetServerMuteFromHostUi(entry.ClientId, !fullyMuted, out message))
                        SetStatus(message, false);
                    else
                        SetStatus(string.IsNullOrWhiteSpace(message) ? "Mute action failed." : message, true);
                }

                y += 62f;
            }
        }

        /// <summary>
        /// Reports a click only when enabled is true. GUI.enabled is combined with the caller's
        /// state for the draw and restored afterwards. DrawActionButton and DrawPlayerButton below
        /// do the same with their own styles.
        /// </summary>
        private static bool DrawMpButton(Rect rect, string text, bool enabled)
        {
            bool previousEnabled = GUI.enabled;
            GUI.enabled = previousEnabled && enabled;
            try
            {
                bool clicked = GUI.Button(rect, text ?? "", _buttonStyle);
                return clicked && enabled;
            }
            finally
            {
                GUI.enabled = previousEnabled;
            }
        }

        private static bool DrawActionButton(Rect rect, string text, bool enabled)
        {
            bool previousEnabled = GUI.enabled;
            GUI.enabled = previousEnabled && enabled;
            try
            {
                bool clicked = GUI.Button(rect, text ?? "", _actionButtonStyle);
                return clicked && enabled;
            }
            finally
            {
                GUI.enabled = previousEnabled;
            }
        }

        private static bool DrawPlayerButton(Rect rect, string text, bool enabled)
        {
            bool previousEnabled = GUI.enabled;
            GUI.enabled = previousEnabled && enabled;
            try
            {
                bool clicked = GUI.Button(rect, text ?? "", _playerButtonStyle);
                return clicked && enabled;
            }
            finally
            {
                GUI.enabled = previousEnabled;
            }
        }

        /// <summary>
        /// Lays out four buttons from left to right starting at x = 8, then moves y down by the
        /// button height plus 6.
        /// </summary>
        private static void DrawActionGridRow(float width, ref float y, ModerationPlayerEntry selected, float buttonWidth, float buttonHeight, float gap, ActionButton first, ActionButton second, ActionButton third, ActionButton fourth)
        {
            float x = 8f;
            DrawActionGridButton(new Rect(x, y, buttonWidth, buttonHeight), selected, first);
            x += buttonWidth + gap;
            DrawActionGridButton(new Rect(x, y, buttonWidth, buttonHeight), selected, second);
            x += buttonWidth + gap;
            DrawActionGridButton(new Rect(x, y, buttonWidth, buttonHeight), selected, third);
            x += buttonWidth + gap;
            DrawActionGridButton(new Rect(x, y, buttonWidth, buttonHeight), selected, fourth);
            y += buttonHeight + 6f;
        }

        /// <summary>
        /// A click runs the button's action on the current target through RunAction.
        /// </summary>
        private static void DrawActionGridButton(Rect rect, ModerationPlayerEntry selected, ActionButton button)
        {
            if (DrawActionButton(rect, button.Label, true))
                RunAction(button.Action, selected, button.Tag);
        }

        /// <summary>
        /// Card drawing in layers: a dark fill (greenish when accent is set), the skin's box frame,
        /// a translucent tint layer, and optionally a 1 px outline. GUI.color is restored after
        /// each layer.
        /// </summary>
        private static void DrawCard(Rect rect, bool accent, bool showOutline)
        {
            Color previous = GUI.color;
            GUI.color = accent
                ? new Color(0.055f, 0.11f, 0.095f, 0.99f)
                : new Color(0.018f, 0.022f, 0.03f, 0.99f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, false);
            GUI.color = Color.white;
            GUI.Box(rect, GUIContent.none);
            GUI.color = previous;

            Color previousTint = GUI.color;
            GUI.color = accent
                ? new Color(0.85f, 1f, 0.9f, 0.04f)
                : new Color(0f, 0f, 0f, 0.18f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, false);
            GUI.color = previousTint;

            if (showOutline)
                DrawOutline(rect, accent ? new Color(0.52f, 0.82f, 0.6f, 0.45f) : new Color(0.63f, 0.72f, 0.82f, 0.28f), 1f);
        }

        /// <summary>
        /// Draws four strips of the given thickness along the edges. Rectangles with zero size, or
        /// a thickness of zero, draw nothing.
        /// </summary>
        private static void DrawOutline(Rect rect, Color color, float thickness)
        {
            if (rect.width <= 0f || rect.height <= 0f || thickness <= 0f)
                return;

            Color previousColor = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, thickness), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, thickness, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), Texture2D.whiteTexture);
            GUI.color = previousColor;
        }

        /// <summary>
        /// Marks mouse, key, scroll and context-click events over the rectangle as used, so
        /// controls drawn later in the same GUI pass ignore them. Layout and repaint events are
        /// left alone, so drawing carries on normally.
        /// </summary>
        private static void CaptureInputForRect(Rect rect)
        {
            Event current = Event.current;
            if (current == null || !rect.Contains(current.mousePosition))
                return;

            switch (current.type)
            {
                case EventType.MouseDown:
                case EventType.MouseUp:
                case EventType.MouseDrag:
                case EventType.KeyDown:
                case EventType.KeyUp:
                case EventType.ScrollWheel:
                case EventType.ContextClick:
                    current.Use();
                    break;
            }
        }

        /// <summary>
        /// Builds rows from the player snapshot. Players without a readable client id are skipped,
        /// rich text tags are removed from names, blank names become "Player &lt;id&gt;", and ping
        /// is converted to ms. A read error keeps the rows gathered up to that point. Rows are
        /// sorted by client id, so the order is stable and the first row has the lowest id.
        /// </summary>
        private static List<ModerationPlayerEntry> GetPlayerEntries()
        {
            var entries = new List<ModerationPlayerEntry>();

            try
            {
                foreach (KrokoshaCasualtiesMP.NetPlayer player in GetNetPlayersSnapshot())
                {
                    if (player == null) continue;
                    ulong clientId;
                    if (!TryGetClientId(player, out clientId))
                        continue;

                    string playerName = StripRichTextTags(player.playername ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(playerName))
                        playerName = "Player " + clientId;
                    entries.Add(new ModerationPlayerEntry
                    {
                        ClientId = clientId,
                        Name = playerName,
                        PingMs = RoundPingMs(player.ping)
                    });
                }
            }
            catch
            {
                // Ignore server state read errors.
            }

            entries.Sort(delegate(ModerationPlayerEntry a, ModerationPlayerEntry b)
            {
                return a.ClientId.CompareTo(b.ClientId);
            });

            return entries;
        }

        /// <summary>
        /// Reads the static dictionary ClientIdToPlayerDict by reflection and collects its non-null
        /// values without duplicates. Only when this gives no players are the static living and
        /// dead player lists read instead.
        /// </summary>
        private static List<KrokoshaCasualtiesMP.NetPlayer> GetNetPlayersSnapshot()
        {
            var players = new List<KrokoshaCasualtiesMP.NetPlayer>();

            try
            {
                FieldInfo mapField = typeof(KrokoshaCasualtiesMP.NetPlayer).GetField("ClientIdToPlayerDict", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                object mapObject = mapField != null ? mapField.GetValue(null) : null;
                System.Collections.IDictionary map = mapObject as System.Collections.IDictionary;
                if (map != null)
                {
                    foreach (System.Collections.DictionaryEntry pair in map)
                    {
                        KrokoshaCasualtiesMP.NetPlayer player = pair.Value as KrokoshaCasualtiesMP.NetPlayer;
                        if (player != null && !players.Contains(player))
                            players.Add(player);
                    }
                }
            }
            catch
            {
                // The static player lists below are used as a fallback.
            }

            if (players.Count == 0)
            {
                AddPlayersFromStaticList("AllLivingPlayers", players);
                AddPlayersFromStaticList("AllDeadPlayers", players);
            }

            return players;
        }

        /// <summary>
        /// Appends players from the named static enumerable field, skipping nulls and players
        /// already in the list. A missing field, or any error, adds nothing.
        /// </summary>
        private static void AddPlayersFromStaticList(string fieldName, List<KrokoshaCasualtiesMP.NetPlayer> players)
        {
            try
            {
                FieldInfo field = typeof(KrokoshaCasualtiesMP.NetPlayer).GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                System.Collections.IEnumerable list = field != null ? field.GetValue(null) as System.Collections.IEnumerable : null;
                if (list == null)
                    return;

                foreach (object obj in list)
                {
                    KrokoshaCasualtiesMP.NetPlayer player = obj as KrokoshaCasualtiesMP.NetPlayer;
                    if (player != null && !players.Contains(player))
                        players.Add(player);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the clientId property by reflection. If that gives no usable value, it reads the
        /// field named &lt;clientId&gt;k__BackingField instead. Either value is passed through
        /// TryConvertClientId.
        /// </summary>
        private static bool TryGetClientId(KrokoshaCasualtiesMP.NetPlayer player, out ulong clientId)
        {
            clientId = 0;
            if (player == null)
                return false;

            try
            {
                PropertyInfo property = typeof(KrokoshaCasualtiesMP.NetPlayer).GetProperty("clientId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                object value = property != null ? property.GetValue(player, null) : null;
                if (TryConvertClientId(value, out clientId))
                    return true;

                FieldInfo field = typeof(KrokoshaCasualtiesMP.NetPlayer).GetField("<clientId>k__BackingField", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                value = field != null ? field.GetValue(player) : null;
                return TryConvertClientId(value, out clientId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts any built-in integer type, or an object that has an instance field named id. A
        /// negative signed value makes Convert.ToUInt64 throw; that is caught and reported as
        /// false.
        /// </summary>
        private static bool TryConvertClientId(object value, out ulong clientId)
        {
            clientId = 0;
            if (value == null)
                return false;

            try
            {
                if (value is byte || value is ushort || value is uint || value is ulong || value is sbyte || value is short || value is int || value is long)
                {
                    clientId = Convert.ToUInt64(value, CultureInfo.InvariantCulture);
                    return true;
                }

                FieldInfo idField = value.GetType().GetField("id", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (idField != null)
                {
                    clientId = Convert.ToUInt64(idField.GetValue(value), CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Converts a client id into the parameter type a reflected method expects: uint, ushort,
        /// ulong, or a type named knetid built from a ushort. Ids too large for the target type are
        /// refused; for example, 70000 fails for both ushort and knetid. Any other parameter type
        /// gives false.
        /// </summary>
        private static bool TryBuildClientIdArgument(ulong clientId, Type targetType, out object argument)
        {
            argument = null;
            if (targetType == null)
                return false;

            try
            {
                if (targetType == typeof(uint))
                {
                    if (clientId > uint.MaxValue)
                        return false;
                    argument = (uint)clientId;
                    return true;
                }

                if (targetType == typeof(ushort))
                {
                    if (clientId > ushort.MaxValue)
                        return false;
                    argument = (ushort)clientId;
                    return true;
                }

                if (targetType == typeof(ulong))
                {
                    argument = clientId;
                    return true;
                }

                if (targetType.Name == "knetid")
                {
                    if (clientId > ushort.MaxValue)
                        return false;
                    argument = Activator.CreateInstance(targetType, new object[] { (ushort)clientId });
                    return argument != null;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Calls the static TryGetPlayerFromClientId by reflection. The out argument is read back
        /// from args[1] after Invoke. Success needs a true return value and a non-null player.
        /// </summary>
        private static bool TryGetNetPlayerByClientId(ulong clientId, out KrokoshaCasualtiesMP.NetPlayer player)
        {
            player = null;
            try
            {
                MethodInfo method = typeof(KrokoshaCasualtiesMP.NetPlayer).GetMethod("TryGetPlayerFromClientId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (method == null)
                    return false;

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length < 2)
                    return false;

                object id;
                if (!TryBuildClientIdArgument(clientId, parameters[0].ParameterType, out id))
                    return false;

                object[] args = new object[] { id, null };
                object result = method.Invoke(null, args);
                player = args[1] as KrokoshaCasualtiesMP.NetPlayer;
                return result is bool && (bool)result && player != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same pattern for TryGetNetPlayerAndBodyFromClientId, reading the player from args[1] and
        /// the body from args[2]. The return value must be true, and both the player and the body
        /// must be set.
        /// </summary>
        private static bool TryGetNetPlayerAndBodyByClientId(ulong clientId, out KrokoshaCasualtiesMP.NetPlayer player, out Body body)
        {
            player = null;
            body = null;
            try
            {
                MethodInfo method = typeof(KrokoshaCasualtiesMP.NetPlayer).GetMethod("TryGetNetPlayerAndBodyFromClientId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (method == null)
                    return false;

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length < 3)
                    return false;

                object id;
                if (!TryBuildClientIdArgument(clientId, parameters[0].ParameterType, out id))
                    return false;

                object[] args = new object[] { id, null, null };
                object result = method.Invoke(null, args);
                player = args[1] as KrokoshaCasualtiesMP.NetPlayer;
                body = args[2] as Body;
                return result is bool && (bool)result && player != null && body != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps the current target if it is still listed; otherwise picks the first row, which has
        /// the lowest id after sorting. An empty list resets the id to 0 and closes the dropdown.
        /// </summary>
        private static void EnsureActionsSelection(List<ModerationPlayerEntry> players)
        {
            if (players == null || players.Count == 0)
            {
                _actionsSelectedClientId = 0;
                _actionsTargetDropdownOpen = false;
                return;
            }

            for (int i = 0; i < players.Count; i++)
            {
                if (players[i].ClientId == _actionsSelectedClientId)
                    return;
            }

            _actionsSelectedClientId = players[0].ClientId;
        }

        /// <summary>
        /// The caller must pass a non-empty list. Falls back to the first row when the selected id
        /// is not found.
        /// </summary>
        private static ModerationPlayerEntry GetSelectedActionsEntry(List<ModerationPlayerEntry> players)
        {
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i].ClientId == _actionsSelectedClientId)
                    return players[i];
            }

            return players[0];
        }

        /// <summary>
        /// Runs a target action once host status is confirmed. An exception is shown as an error
        /// status; otherwise the action sets its own status. Whenever a tag is given the result is
        /// logged, and after an exception it is logged with ok=false.
        /// </summary>
        private static void RunAction(Func<ulong, string, bool> action, ModerationPlayerEntry selected, string tag)
        {
            if (!IsHostSessionAvailable())
            {
                SetStatus("Host only action.", true);
                return;
            }

            if (action == null)
                return;

            bool ok = false;
            try
            {
                ok = action(selected.ClientId, selected.Name ?? "");
            }
            catch (Exception e)
            {
                SetStatus("Action failed: " + e.Message, true);
            }

            if (!string.IsNullOrWhiteSpace(tag))
                Plugin.Logger.LogInfo("HostMod action " + tag + " target=" + selected.ClientId + " ok=" + ok);
        }

        /// <summary>
        /// Looks up a player together with their body; every Actions tab method uses this. Ids
        /// above uint.MaxValue are refused before any reflection call. A player whose body cannot
        /// be found also fails.
        /// </summary>
        private static bool TryGetTargetPlayer(ulong clientId, out KrokoshaCasualtiesMP.NetPlayer player, out Body body, out string error)
        {
            player = null;
            body = null;
            error = "";
            if (clientId > uint.MaxValue)
            {
                error = "Player id is out of range.";
                return false;
            }

            if (!TryGetNetPlayerAndBodyByClientId(clientId, out player, out body) || player == null || body == null)
            {
                error = "Player body not found.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Player-only lookup used by admin, kick and ban, which do not need a body.
        /// </summary>
        private static bool TryGetPlayer(ulong clientId, out KrokoshaCasualtiesMP.NetPlayer player, out string error)
        {
            player = null;
            error = "";
            if (!TryGetNetPlayerByClientId(clientId, out player) || player == null)
            {
                error = "Player not found.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// True when the id matches the local player's id. False when there is no local player,
        /// when its id cannot be read, or when an error occurs.
        /// </summary>
        private static bool IsLocalPlayer(ulong clientId)
        {
            try
            {
                KrokoshaCasualtiesMP.NetPlayer local = KrokoshaCasualtiesMP.NetPlayer.LOCAL_PLAYER;
                ulong localId;
                return local != null && TryGetClientId(local, out localId) && localId == clientId;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The local player always counts as admin; for other players this reads
        /// server_plrstate.admin_privilege. Unknown players and read errors count as not admin.
        /// </summary>
        private static bool HasAdminPrivilege(ulong clientId)
        {
            KrokoshaCasualtiesMP.NetPlayer player;
            string error;
            if (!TryGetPlayer(clientId, out player, out error))
                return false;

            try
            {
                if (player.is_local)
                    return true;
            }
            catch
            {
            }

            try
            {
                return player.server_plrstate != null && player.server_plrstate.admin_privilege;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the admin flag in the player's server state. Refuses when not hosting, when the
        /// player is not found, and for the local player. A missing state or any other failure
        /// while writing is caught and shown as an error status.
        /// </summary>
        private static bool TrySetAdminPrivilege(ulong clientId, bool enabled, string playerName)
        {
            if (!IsHostSessionAvailable())
            {
                SetStatus("Only host can change admin.", true);
                return false;
            }

            KrokoshaCasualtiesMP.NetPlayer player;
            string error;
            if (!TryGetPlayer(clientId, out player, out error))
            {
                SetStatus(error, true);
                return false;
            }

            try
            {
                if (player.is_local)
                {
                    SetStatus("Host admin cannot be changed.", true);
                    return false;
                }
            }
            catch
            {
            }

            try
            {
                player.server_plrstate.admin_privilege = enabled;
            }
            catch (Exception e)
            {
                SetStatus("Admin toggle failed: " + e.Message, true);
                return false;
            }

            string label = string.IsNullOrWhiteSpace(playerName) ? "Player " + clientId : playerName;
            SetStatus((enabled ? "Granted admin to " : "Removed admin from ") + label + ".", false);
            return true;
        }

        /// <summary>
        /// Kicks through Server_Kick after the host, lookup and self checks. If reading is_local
        /// throws, only the self check is skipped.
        /// </summary>
        private static bool TryKickPlayer(ulong clientId, string playerName)
        {
            if (!IsHostSessionAvailable())
            {
                SetStatus("Host only action.", true);
                return false;
            }

            KrokoshaCasualtiesMP.NetPlayer player;
            string error;
            if (!TryGetPlayer(clientId, out player, out error))
            {
                SetStatus(error, true);
                return false;
            }

            try
            {
                if (player.is_local)
                {
                    SetStatus("Host cannot kick themselves.", true);
                    return false;
                }
            }
            catch
            {
            }

            player.Server_Kick("Kicked by host.");
            string label = string.IsNullOrWhiteSpace(playerName) ? "Player " + clientId : playerName;
            SetStatus("Kicked " + label + ".", false);
            return true;
        }

        /// <summary>
        /// Bans by Steam id and then kicks. Needs a ban list instance and a non-zero Steam id. The
        /// literal "NULL" is passed as the first argument, which FormatBanEntry's fallback treats
        /// as no IP. The label falls back to "Player &lt;id&gt;" when the name is blank.
        /// </summary>
        private static bool TryBanPlayer(ulong clientId, string playerName)
        {
            if (!IsHostSessionAvailable())
            {
                SetStatus("Host only action.", true);
                return false;
            }

            if (KrokoshaCasualtiesMP.BanList.Instance == null)
            {
                SetStatus("Ban list is unavailable.", true);
                return false;
            }

            KrokoshaCasualtiesMP.NetPlayer player;
            string error;
            if (!TryGetPlayer(clientId, out player, out error))
            {
                SetStatus(error, true);
                return false;
            }

            try
            {
                if (player.is_local)
                {
                    SetStatus("Host cannot ban themselves.", true);
                    return false;
                }
            }
            catch
            {
            }

            ulong steamId = player.steam_id;
            if (steamId == 0)
            {
                SetStatus("Cannot ban " + playerName + ": Steam ID unavailable.", true);
                return false;
            }

            string label = string.IsNullOrWhiteSpace(playerName) ? "Player " + clientId : playerName;
            KrokoshaCasualtiesMP.BanList.Add("NULL", label, steamId);
            player.Server_Kick("Banned by host.");
            SetStatus("Banned " + label + ".", false);
            return true;
        }

        /// <summary>
        /// Copies the non-null entries into a new list, so drawing is not affected by later changes
        /// to the ban list. The list is empty when there is no ban list or when reading fails.
        /// </summary>
        private static List<KrokoshaCasualtiesMP.BanList.BanEntry> GetBanEntriesSnapshot()
        {
            var results = new List<KrokoshaCasualtiesMP.BanList.BanEntry>();
            try
            {
                if (KrokoshaCasualtiesMP.BanList.Instance == null || KrokoshaCasualtiesMP.BanList.Entries == null)
                    return results;

                for (int i = 0; i < KrokoshaCasualtiesMP.BanList.Entries.Count; i++)
                {
                    KrokoshaCasualtiesMP.BanList.BanEntry entry = KrokoshaCasualtiesMP.BanList.Entries[i];
                    if (entry != null)
                        results.Add(entry);
                }
            }
            catch
            {
            }

            return results;
        }

        /// <summary>
        /// Entries with a Steam id are removed by that id; all others are removed by the entry
        /// itself. Exceptions give false.
        /// </summary>
        private static bool TryRemoveBanEntry(KrokoshaCasualtiesMP.BanList.BanEntry entry)
        {
            if (entry == null || KrokoshaCasualtiesMP.BanList.Instance == null)
                return false;

            try
            {
                if (entry.steamid != 0)
                    return KrokoshaCasualtiesMP.BanList.RemoveBySteamId(entry.steamid);

                return KrokoshaCasualtiesMP.BanList.Remove(entry);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the entry's own ToString. If that throws, it builds "SteamID:… IP:… Name:…",
        /// leaving out a zero Steam id and an IP that is blank or "NULL".
        /// </summary>
        private static string FormatBanEntry(KrokoshaCasualtiesMP.BanList.BanEntry entry)
        {
            if (entry == null)
                return "";

            try
            {
                return entry.ToString();
            }
            catch
            {
                string line = "";
                if (entry.steamid != 0)
                    line += "SteamID:" + entry.steamid + "  ";
                if (!string.IsNullOrWhiteSpace(entry.ip) && entry.ip != "NULL")
                    line += "IP:" + entry.ip + "  ";

                return line + "Name:" + entry.name;
            }
        }

        /// <summary>
        /// Internal queries on the mute sets. The ShouldBlock variants also need an active host
        /// session, so nothing is blocked while not hosting. The object overloads accept any id
        /// form that TryConvertClientId accepts and return false for ids it cannot convert.
        /// </summary>
        internal static bool IsClientServerChatMuted(ulong clientId)
        {
            return ServerChatMutedClientIds.Contains(clientId);
        }

        internal static bool IsClientServerVoiceMuted(ulong clientId)
        {
            return ServerVoiceMutedClientIds.Contains(clientId);
        }

        internal static bool ShouldBlockServerChatFromClient(uint clientId)
        {
            return IsHostSessionAvailable() && IsClientServerChatMuted(clientId);
        }

        internal static bool ShouldBlockServerChatFromClient(object clientId)
        {
            ulong converted;
            return TryConvertClientId(clientId, out converted) && IsHostSessionAvailable() && IsClientServerChatMuted(converted);
        }

        internal static bool ShouldBlockServerVoiceFromClient(uint clientId)
        {
            return IsHostSessionAvailable() && IsClientServerVoiceMuted(clientId);
        }

        internal static bool ShouldBlockServerVoiceFromClient(object clientId)
        {
            ulong converted;
            return TryConvertClientId(clientId, out converted) && IsHostSessionAvailable() && IsClientServerVoiceMuted(converted);
        }

        private static bool TrySetServerChatMuteFromHostUi(ulong clientId, bool muted, out string message)
        {
            return TrySetServerMuteSet(ServerChatMutedClientIds, clientId, muted, "Chat", out message);
        }

        private static bool TrySetServerVoiceMuteFromHostUi(ulong clientId, bool muted, out string message)
        {
            return TrySetServerMuteSet(ServerVoiceMutedClientIds, clientId, muted, "Voice", out message);
        }

        /// <summary>
        /// Mutes or unmutes both sets, and both calls always run. Success needs both calls to
        /// succeed. On failure, the message comes from whichever call failed, or from the chat call
        /// when both failed; for the host, both fail with "Host cannot be muted.".
        /// </summary>
        private static bool TrySetServerMuteFromHostUi(ulong clientId, bool muted, out string message)
        {
            string chatMessage;
            string voiceMessage;
            bool chatOk = TrySetServerChatMuteFromHostUi(clientId, muted, out chatMessage);
            bool voiceOk = TrySetServerVoiceMuteFromHostUi(clientId, muted, out voiceMessage);
            if (chatOk && voiceOk)
            {
                message = muted
                    ? "Muted chat and voice for client " + clientId + "."
                    : "Unmuted chat and voice for client " + clientId + ".";
                return true;
            }

            message = chatOk ? voiceMessage : chatMessage;
            return false;
        }

        /// <summary>
        /// Shared change to one mute set. Refuses when not hosting, for id 0, and for the local
        /// player. Adding an id that is already present, or removing one that is absent, still
        /// reports success.
        /// </summary>
        private static bool TrySetServerMuteSet(HashSet<ulong> set, ulong clientId, bool muted, string label, out string message)
        {
            message = "";
            if (!IsHostSessionAvailable())
            {
                message = "Host only action.";
                return false;
            }

            if (clientId == 0 || IsLocalPlayer(clientId))
            {
                message = "Host cannot be muted.";
                return false;
            }

            if (muted)
                set.Add(clientId);
            else
                set.Remove(clientId);

            message = label + (muted ? " muted client " : " unmuted client ") + clientId + ".";
            return true;
        }

        /// <summary>
        /// Stores the expiry time and replaces any earlier one. Minutes are raised to at least 0.1;
        /// 10 minutes stores the current time plus 600 seconds. The message shows up to two
        /// decimals, so 1.5 appears as "1.5".
        /// </summary>
        internal static bool TrySetHostSprayMute(ulong clientId, double minutes, out string message)
        {
            message = "";
            if (!IsHostSessionAvailable())
            {
                message = "Host only.";
                return false;
            }

            minutes = Math.Max(0.1, minutes);
            MutedSprayUntilByClientId[clientId] = Time.realtimeSinceStartupAsDouble + minutes * 60.0;
            message = string.Format(CultureInfo.InvariantCulture, "Spray muted client {0} for {1:0.##} minute(s).", clientId, minutes);
            return true;
        }

        /// <summary>
        /// Removes the mute. Reports failure when not hosting and when the client has no entry. An
        /// expired entry that has not been pruned yet is still found here, and removing it reports
        /// success.
        /// </summary>
        internal static bool TryClearHostSprayMute(ulong clientId, out string message)
        {
            message = "";
            if (!IsHostSessionAvailable())
            {
                message = "Host only.";
                return false;
            }

            if (MutedSprayUntilByClientId.Remove(clientId))
            {
                message = "Spray unmuted client " + clientId + ".";
                return true;
            }

            message = "Client " + clientId + " is not spray muted.";
            return false;
        }

        /// <summary>
        /// Seconds left, rounded up, and at least 1 while the mute is active: 12.3 s left gives 13,
        /// and 0.2 gives 1. Once the mute has expired, the entry is removed and 0 is returned, so
        /// this also prunes the dictionary.
        /// </summary>
        internal static int GetHostSprayMuteRemainingSeconds(ulong clientId)
        {
            double until;
            if (!MutedSprayUntilByClientId.TryGetValue(clientId, out until))
                return 0;

            double left = until - Time.realtimeSinceStartupAsDouble;
            if (left <= 0)
            {
                MutedSprayUntilByClientId.Remove(clientId);
                return 0;
            }

            return Mathf.Max(1, Mathf.CeilToInt((float)left));
        }

        /// <summary>
        /// Resolves the local player's id, then its player and body through TryGetTargetPlayer.
        /// Both teleport actions use it.
        /// </summary>
        private static bool TryGetLocalHostPlayer(out KrokoshaCasualtiesMP.NetPlayer player, out Body body, out string error)
        {
            player = null;
            body = null;
            error = "";

            KrokoshaCasualtiesMP.NetPlayer local = KrokoshaCasualtiesMP.NetPlayer.LOCAL_PLAYER;
            if (local == null)
            {
                error = "Local host player not found.";
                return false;
            }

            ulong localId;
            if (!TryGetClientId(local, out localId))
            {
                error = "Local host player id not found.";
                return false;
            }

            return TryGetTargetPlayer(localId, out player, out body, out error);
        }

        /// <summary>
        /// Moves the target to the host body's current position through the target's
        /// Server_TeleportCharacter. Both bodies must be found first.
        /// </summary>
        private static bool TryTeleportSelectedToHost(ulong clientId, string name)
        {
            KrokoshaCasualtiesMP.NetPlayer target;
            Body targetBody;
            string error;
            if (!TryGetTargetPlayer(clientId, out target, out targetBody, out error))
            {
                SetStatus(error, true);
                return false;
            }

            KrokoshaCasualtiesMP.NetPlayer host;
            Body hostBody;
            if (!TryGetLocalHostPlayer(out host, out hostBody, out error))
            {
                SetStatus(error, true);
                return false;
            }

            target.Server_TeleportCharacter(hostBody.transform.position);
            SetStatus("Teleported " + name + " to you.", false);
            return true;
        }

        /// <summary>
        /// The reverse of the action above: the host is moved to the target body's position.
        /// </summary>
        private static bool TryTeleportHostToSelected(ulong clientId, string name)
        {
            KrokoshaCasualtiesMP.NetPlayer target;
            Body targetBody;
            string error;
            if (!TryGetTargetPlayer(clientId, out target, out targetBody, out error))
            {
                SetStatus(error, true);
                return false;
            }

            KrokoshaCasualtiesMP.NetPlayer host;
            Body hostBody;
            if (!TryGetLocalHostPlayer(out host, out hostBody, out error))
            {
                SetStatus(error, true);
                return false;
            }

            host.Server_TeleportCharacter(targetBody.transform.position);
            SetStatus("Teleported you to " + name + ".", false);
            return true;
        }

        /// <summary>
        /// Needs the body lookup to succeed, as every Actions tab method does, then revives through
        /// the found player.
        /// </summary>
        private static bool TryReviveSelected(ulong clientId, string name)
        {
            KrokoshaCasualtiesMP.NetPlayer player;
            Body body;
            string error;
            if (!TryGetTargetPlayer(clientId, out player, out body, out error))
            {
                SetStatus(error, true);
                return false;
            }

            player.Server_ReviveCharacter(true, false);
            SetStatus("Revived " + name + ".", false);
            return true;
        }

        /// <summary>
        /// Sets heart rate, blood oxygen and brain health to 0 and temperature to 1000, then
        /// ragdolls the body. Like every other action here that changes the body directly, it then
        /// calls Server_RemindPlayersCurrentState(false, true); teleport, revive, drop and explode
        /// do not.
        /// </summary>
        private static bool TryKillSelected(ulong clientId, string name)
        {
            KrokoshaCasualtiesMP.NetPlayer player;
            Body body;
            string error;
            if (!TryGetTargetPlayer(clientId, out player, out body, out error))
            {
                SetStatus(error, true);
                return false;
            }

            body.heartRate = 0f;
            body.temperature = 1000f;
            body.bloodOxygen = 0f;
            body.brainHealth = 0f;
            body.Ragdoll();
            player.Server_RemindPlayersCurrentState(false, true);

            SetStatus("Killed " + name + ".", false);
            return true;
        }

        /// <summary>
        /// Sets consciousness to zero and ragdolls the body, followed by the same state call as
        /// Kill.
        /// </summary>
        private static bool TryKnockoutSelected(ulong clientId, string name)
        {
            KrokoshaCasualtiesMP.NetPlayer player;
            Body body;
            string error;
            if (!TryGetTargetPlayer(clientId, out player, out body, out error))
            {
                SetStatus(error, true);
                return false;
            }

            body.consciousness = 0f;
            body.Ragdoll();
            player.Server_RemindPlayersCurrentState(false, true);
            SetStatus("Knocked out " + name + ".", false);
            return true;
        }

        private static bool TryDropInventorySelected(ulong clientId, string name)
        {
            KrokoshaCasualtiesMP.NetPlayer player;
            Body body;
            string error;
            if (!TryGetTargetPlayer(clientId, out player, out body, out error))
            {
                SetStatus(error, true);
                return false;
            }

            player.Server_DropAllInventory();
            SetStatus("Dropped inventory for " + name + ".", false);
            return true;
        }

        /// <summary>
        /// Creates an explosion with default parameters except for its position, which is the
        /// target body's position.
        /// </summary>
        private static bool TryExplodeSelected(ulong clientId, string name)
        {
            KrokoshaCasualtiesMP.NetPlayer player;
            Body body;
            string error;
            if (!TryGetTargetPlayer(clientId, out player, out body, out error))
            {
                SetStatus(error, true);
                return false;
            }

            var explosion = new ExplosionParams();
            explosion.position = body.transform.position;
            WorldGeneration.CreateExplosion(explosion);

            SetStatus("Boom on " + name + ".", false);
            return true;
        }

        /// <summary>
        /// Dismembers each intact limb whose lower-cased full name contains head, arm, hand, leg or
        /// foot. A name such as "forearm" matches through "arm". The status reports how many limbs
        /// were cut.
        /// </summary>
        private static bool TryObliterateSelected(ulong clientId, string name)
        {
            KrokoshaCasualtiesMP.NetPlayer player;
            Body body;
            string error;
            if (!TryGetTargetPlayer(clientId, out player, out body, out error))
            {
                SetStatus(error, true);
                return false;
            }

            int dismembered = 0;
            foreach (Limb limb in body.limbs)
            {
                if (limb == null || limb.dismembered)
                    continue;

                string limbName = (limb.fullName ?? "").ToLowerInvariant();
                if (!limbName.Contains("head") && !limbName.Contains("arm") && !limbName.Contains("hand") && !limbName.Contains("leg") && !limbName.Contains("foot"))
                    continue;

                limb.Dismember();
                dismembered++;
            }

            player.Server_RemindPlayersCurrentState(false, true);
            SetStatus("Obliterated " + name + " (" + dismembered + " limbs).", false);
            return true;
        }

        /// <summary>
        /// Prefers the registry liquid "mindwipe", calling its onDrink with 60. If that liquid is
        /// missing, it adds a MindwipeScript unless the body already has one. An exception on the
        /// liquid path also falls back to adding the component.
        /// </summary>
        private static bool TryMindwipeSelected(ulong clientId, string name)
        {
            KrokoshaCasualtiesMP.NetPlayer player;
            Body body;
            string error;
            if (!TryGetTargetPlayer(clientId, out player, out body, out error))
            {
                SetStatus(error, true);
                return false;
            }

            try
            {
                LiquidType mindwipe;
                if (Liquids.Registry != null && Liquids.Registry.TryGetValue("mindwipe", out mindwipe) && mindwipe != null)
                {
                    mindwipe.onDrink(60f, body);
                }
                else if (!body.GetComponent<MindwipeScript>())
                {
                    body.gameObject.AddComponent<MindwipeScript>();
                }
            }
            catch
            {
                if (!body.GetComponent<MindwipeScript>())
                    body.gameObject.AddComponent<MindwipeScript>();
            }

            player.Server_RemindPlayersCurrentState(false, true);
            SetStatus("Mindwiped " + name + ".", false);
            return true;
        }

        /// <summary>
        /// Sets skin health to 0 on every intact limb and reports how many limbs were changed.
        /// </summary>
        private static bool TrySkinSelected(ulong clientId, string name)
        {
            KrokoshaCasualtiesMP.NetPlayer player;
            Body body;
            string error;
            if (!TryGetTargetPlayer(clientId, out player, out body, out error))
            {
                SetStatus(error, true);
                return false;
            }

            int destroyed = 0;
            foreach (Limb limb in body.limbs)
            {
                if (limb == null || limb.dismembered)
                    continue;

                limb.skinHealth = 0f;
                destroyed++;
            }

            player.Server_RemindPlayersCurrentState(false, true);
            SetStatus("Skinned " + name + " (" + destroyed + " limbs).", false);
            return true;
        }

        /// <summary>
        /// Finds a left foot limb, breaks its bone, sets muscle health to zero, raises pain to at
        /// least 100, takes 20 off skin health and tries to dislocate it. The body is then
        /// ragdolled, and timeRagdolled is raised to at least 1.1.
        /// </summary>
        private static bool TryStubToeSelected(ulong clientId, string name)
        {
            KrokoshaCasualtiesMP.NetPlayer player;
            Body body;
            string error;
            if (!TryGetTargetPlayer(clientId, out player, out body, out error))
            {
                SetStatus(error, true);
                return false;
            }

            Limb toe = FindLeftFootLimb(body);
            if (toe == null)
            {
                SetStatus("Left foot limb not found.", true);
                return false;
            }

            toe.BreakBone();
            toe.muscleHealth = 0f;
            toe.pain = Mathf.Max(100f, toe.pain);
            toe.skinHealth -= 20f;
            TryForceDislocateLimb(toe);
            body.Ragdoll();
            ForceRagdollForSeconds(body, 1.1f);
            player.Server_RemindPlayersCurrentState(false, true);

            SetStatus("Stubbed toe for " + name + ".", false);
            return true;
        }

        private static bool TryFlingSelected(ulong clientId, string name)
        {
            KrokoshaCasualtiesMP.NetPlayer player;
            Body body;
            string error;
            if (!TryGetTargetPlayer(clientId, out player, out body, out error))
            {
                SetStatus(error, true);
                return false;
            }

            // Fling it out at a random angle and launch crazy fast.
            float randomX = UnityEngine.Random.Range(-1f, 1f);
            // The direction has x in [-1, 1] and y in [0.9, 1.8], so it always points upward. It
            // is then normalised; for example, (1, 1) becomes about (0.71, 0.71).
            float randomY = UnityEngine.Random.Range(0.9f, 1.8f);
            Vector2 dir = new Vector2(randomX, randomY);
            if (dir.sqrMagnitude < 0.001f)
                dir = new Vector2(0.2f, 1f);
            dir.Normalize();

            // The ragdoll is forced before any velocities are set, and timeRagdolled is raised to
            // at least 2.4.
            body.Ragdoll();
            ForceRagdollForSeconds(body, 2.4f);

            // The main body launches at 16 to 24 along the direction. Each limb gets the direction
            // scaled by 0.75 to 1.25 plus a random offset of up to 1.4 in length, multiplied by
            // the same speed, and an extra random spin.
            float launch = UnityEngine.Random.Range(16f, 24f);
            if (body.rb != null)
            {
                body.rb.velocity = dir * launch;
                body.rb.angularVelocity = UnityEngine.Random.Range(-220f, 220f);
            }

            foreach (Limb limb in body.limbs)
            {
                if (limb == null || limb.rb == null)
                    continue;

                Vector2 jitter = dir * UnityEngine.Random.Range(0.75f, 1.25f) + UnityEngine.Random.insideUnitCircle * 1.4f;
                limb.rb.velocity = jitter * launch;
                limb.rb.angularVelocity += UnityEngine.Random.Range(-360f, 360f);
            }

            player.Server_RemindPlayersCurrentState(false, true);

            SetStatus("Flung " + name + ".", false);
            return true;
        }

        /// <summary>
        /// Search order: the first intact limb named FootB, or whose names contain "footb", or
        /// contain both "left" and "foot", is returned at once. Failing that it returns the first
        /// limb containing "foot", and otherwise null. Matching uses fullName and name together,
        /// lower-cased.
        /// </summary>
        private static Limb FindLeftFootLimb(Body body)
        {
            if (body == null || body.limbs == null)
                return null;

            Limb fallback = null;
            foreach (Limb limb in body.limbs)
            {
                if (limb == null || limb.dismembered)
                    continue;

                string limbNames = ((limb.fullName ?? "") + " " + (limb.name ?? "")).ToLowerInvariant();
                if (string.Equals((limb.name ?? "").Trim(), "FootB", StringComparison.OrdinalIgnoreCase) || limbNames.Contains("footb"))
                    return limb;

                if (limbNames.Contains("left") && limbNames.Contains("foot"))
                    return limb;

                if (fallback == null && limbNames.Contains("foot"))
                    fallback = limb;
            }

            return fallback;
        }

        /// <summary>
        /// Tries, in order: a parameterless DislocateBone method, a parameterless Dislocate method,
        /// a bool field boneDislocated and a bool field dislocated, stopping at the first one
        /// found. Errors are ignored, so a limb with none of these is left unchanged.
        /// </summary>
        private static void TryForceDislocateLimb(Limb limb)
        {
            if (limb == null)
                return;

            try
            {
                MethodInfo method = limb.GetType().GetMethod("DislocateBone", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method != null && method.GetParameters().Length == 0)
                {
                    method.Invoke(limb, null);
                    return;
                }

                method = limb.GetType().GetMethod("Dislocate", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method != null && method.GetParameters().Length == 0)
                {
                    method.Invoke(limb, null);
                    return;
                }
            }
            catch
            {
            }

            try
            {
                FieldInfo field = limb.GetType().GetField("boneDislocated", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null && field.FieldType == typeof(bool))
                {
                    field.SetValue(limb, true);
                    return;
                }

                field = limb.GetType().GetField("dislocated", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null && field.FieldType == typeof(bool))
                    field.SetValue(limb, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Raises timeRagdolled to at least the given seconds without lowering a larger value: a
        /// current 0.5 with seconds 1.1 gives 1.1, while a current 3 stays 3. A current value that
        /// is not a float is treated as 0.
        /// </summary>
        private static void ForceRagdollForSeconds(Body body, float seconds)
        {
            if (body == null || seconds <= 0f || BodyTimeRagdolledField == null)
                return;

            try
            {
                object current = BodyTimeRagdolledField.GetValue(body);
                float currentValue = current is float ? (float)current : 0f;
                BodyTimeRagdolledField.SetValue(body, Mathf.Max(currentValue, seconds));
            }
            catch
            {
            }
        }

        /// <summary>
        /// A host session means the network system is running and this instance is the server.
        /// Errors count as not hosting. The moderation methods in this class check this before they
        /// act.
        /// </summary>
        private static bool IsHostSessionAvailable()
        {
            try
            {
                return KrokoshaCasualtiesMP.KrokoshaScavMultiplayer.network_system_is_running &&
                       KrokoshaCasualtiesMP.KrokoshaScavMultiplayer.is_server;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Ping is given in seconds: 0.0456 becomes 46 ms. Zero or negative means unknown, and the
        /// method returns -1.
        /// </summary>
        private static int RoundPingMs(double secondsValue)
        {
            if (secondsValue <= 0)
                return -1;

            return Mathf.Max(0, Mathf.RoundToInt((float)(secondsValue * 1000.0)));
        }

        /// <summary>
        /// Removes everything from '&lt;' through the next '&gt;' by compacting the array in place;
        /// for example, "&lt;b&gt;Bob&lt;/b&gt;" becomes "Bob". A stray '&gt;' outside a tag is
        /// dropped, and an unclosed '&lt;' drops the rest of the string.
        /// </summary>
        private static string StripRichTextTags(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            char[] raw = value.ToCharArray();
            bool inTag = false;
            int output = 0;
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == '<')
                {
                    inTag = true;
                    continue;
                }
                if (c == '>')
                {
                    inTag = false;
                    continue;
                }

                if (!inTag)
                    raw[output++] = c;
            }

            return new string(raw, 0, output);
        }

        /// <summary>
        /// Builds all styles once from the current skin. The flag is set first, so later calls
        /// never rebuild them. A failure while applying the skin texture is remembered in
        /// _buttonSkinFailed. White text for every state and the current button font are applied
        /// either way.
        /// </summary>
        private static void EnsureStyles()
        {
            if (_stylesReady)
                return;

            _stylesReady = true;

            _titleStyle = new GUIStyle(GUI.skin.label);
            _titleStyle.fontSize = 16;
            _titleStyle.fontStyle = FontStyle.Normal;
            _titleStyle.normal.textColor = Color.white;
            _titleStyle.alignment = TextAnchor.UpperLeft;

            _subtitleStyle = new GUIStyle(GUI.skin.label);
            _subtitleStyle.fontSize = 12;
            _subtitleStyle.fontStyle = FontStyle.Normal;
            _subtitleStyle.normal.textColor = new Color(0.82f, 0.88f, 0.95f);
            _subtitleStyle.alignment = TextAnchor.UpperLeft;
            _subtitleStyle.wordWrap = true;

            _tabSelectedStyle = new GUIStyle(GUI.skin.label);
            _tabSelectedStyle.fontSize = 12;
            _tabSelectedStyle.fontStyle = FontStyle.Normal;
            _tabSelectedStyle.normal.textColor = Color.white;
            _tabSelectedStyle.alignment = TextAnchor.MiddleCenter;

            _sectionHeaderStyle = new GUIStyle(GUI.skin.label);
            _sectionHeaderStyle.fontSize = 21;
            _sectionHeaderStyle.fontStyle = FontStyle.Normal;
            _sectionHeaderStyle.normal.textColor = new Color(0.92f, 0.96f, 1f);
            _sectionHeaderStyle.alignment = TextAnchor.UpperLeft;

            _rowMainStyle = new GUIStyle(GUI.skin.label);
            _rowMainStyle.fontSize = 12;
            _rowMainStyle.normal.textColor = Color.white;
            _rowMainStyle.alignment = TextAnchor.UpperLeft;

            _rowMetaStyle = new GUIStyle(GUI.skin.label);
            _rowMetaStyle.fontSize = 11;
            _rowMetaStyle.normal.textColor = new Color(0.8f, 0.86f, 0.92f);
            _rowMetaStyle.alignment = TextAnchor.UpperLeft;
            _rowMetaStyle.wordWrap = true;

            _statusStyle = new GUIStyle(GUI.skin.label);
            _statusStyle.fontSize = 12;
            _statusStyle.fontStyle = FontStyle.Normal;
            _statusStyle.alignment = TextAnchor.MiddleLeft;

            _buttonStyle = new GUIStyle(GUI.skin.button);
            _buttonStyle.font = GUI.skin.button.font;
            _buttonStyle.fontSize = 14;
            _buttonStyle.fontStyle = FontStyle.Normal;
            _buttonStyle.alignment = TextAnchor.MiddleCenter;
            _buttonStyle.padding = new RectOffset(12, 12, 6, 8);
            _buttonStyle.clipping = TextClipping.Clip;

            _actionButtonStyle = new GUIStyle(GUI.skin.button);
            _actionButtonStyle.font = GUI.skin.button.font;
            _actionButtonStyle.fontSize = 14;
            _actionButtonStyle.fontStyle = FontStyle.Normal;
            _actionButtonStyle.alignment = TextAnchor.MiddleCenter;
            _actionButtonStyle.padding = new RectOffset(5, 5, 2, 4);
            _actionButtonStyle.clipping = TextClipping.Clip;

            _playerButtonStyle = new GUIStyle(GUI.skin.button);
            _playerButtonStyle.font = GUI.skin.button.font;
            _playerButtonStyle.fontSize = 13;
            _playerButtonStyle.fontStyle = FontStyle.Normal;
            _playerButtonStyle.alignment = TextAnchor.MiddleCenter;
            _playerButtonStyle.padding = new RectOffset(5, 5, 2, 4);
            _playerButtonStyle.clipping = TextClipping.Clip;

            try
            {
                KrokoshaCasualtiesMP.UIBullshit._GUI_SetButtonSkinTexture(_buttonStyle, true);
                KrokoshaCasualtiesMP.UIBullshit._GUI_SetButtonSkinTexture(_actionButtonStyle, true);
                KrokoshaCasualtiesMP.UIBullshit._GUI_SetButtonSkinTexture(_playerButtonStyle, true);
            }
            catch
            {
                _buttonSkinFailed = true;
            }

            SetButtonTextColor(_buttonStyle, Color.white);
            SetButtonTextColor(_actionButtonStyle, Color.white);
            SetButtonTextColor(_playerButtonStyle, Color.white);
            SyncButtonFonts();
        }

        /// <summary>
        /// Runs before each draw. It reapplies the skin texture and white text to the shared
        /// GUI.skin.button. It then does the same for the three custom styles, unless an earlier
        /// attempt failed, and copies the current button font across.
        /// </summary>
        private static void RefreshButtonStyle()
        {
            try
            {
                KrokoshaCasualtiesMP.UIBullshit._GUI_SetButtonSkinTexture(GUI.skin.button, true);
                SetButtonTextColor(GUI.skin.button, Color.white);
            }
            catch
            {
            }

            if (_buttonSkinFailed)
                return;

            try
            {
                if (_buttonStyle != null)
                    KrokoshaCasualtiesMP.UIBullshit._GUI_SetButtonSkinTexture(_buttonStyle, true);
                if (_actionButtonStyle != null)
                    KrokoshaCasualtiesMP.UIBullshit._GUI_SetButtonSkinTexture(_actionButtonStyle, true);
                if (_playerButtonStyle != null)
                    KrokoshaCasualtiesMP.UIBullshit._GUI_SetButtonSkinTexture(_playerButtonStyle, true);
            }
            catch
            {
                _buttonSkinFailed = true;
            }

            SetButtonTextColor(_buttonStyle, Color.white);
            SetButtonTextColor(_actionButtonStyle, Color.white);
            SetButtonTextColor(_playerButtonStyle, Color.white);
            SyncButtonFonts();
        }

        /// <summary>
        /// Copies the skin's button font into the custom styles; does nothing when the skin has no
        /// font set.
        /// </summary>
        private static void SyncButtonFonts()
        {
            Font font = GUI.skin.button != null ? GUI.skin.button.font : null;
            if (font == null)
                return;

            if (_buttonStyle != null)
                _buttonStyle.font = font;
            if (_actionButtonStyle != null)
                _actionButtonStyle.font = font;
            if (_playerButtonStyle != null)
                _playerButtonStyle.font = font;
        }

        /// <summary>
        /// Sets all eight states (normal, hover, active, focused and their "on" variants), so the
        /// text stays the same colour however the button is hovered, pressed or toggled.
        /// </summary>
        private static void SetButtonTextColor(GUIStyle style, Color color)
        {
            if (style == null)
                return;

            style.normal.textColor = color;
            style.hover.textColor = color;
            style.active.textColor = color;
            style.focused.textColor = color;
            style.onNormal.textColor = color;
            style.onHover.textColor = color;
            style.onActive.textColor = color;
            style.onFocused.textColor = color;
        }

        /// <summary>
        /// Centres the window horizontally at the default y and size; on a 1920 wide screen, x =
        /// (1920 - 1060) / 2 = 430. On screens narrower than 1060, x is 0.
        /// </summary>
        private static void PositionWindowTopMiddle()
        {
            _windowRect = new Rect(
                Mathf.Max(0f, (Screen.width - DefaultWindowRect.width) * 0.5f),
                DefaultWindowRect.y,
                DefaultWindowRect.width,
                DefaultWindowRect.height);
        }

        /// <summary>
        /// Recentres the window when it has no size or lies wholly outside the screen, keeping it
        /// at least 20 from the top-left corner, then clamps it.
        /// </summary>
        private static void CenterWindowIfOutsideScreen()
        {
            if (_windowRect.width <= 0f || _windowRect.height <= 0f ||
                _windowRect.x < -_windowRect.width || _windowRect.y < -_windowRect.height ||
                _windowRect.x > Screen.width || _windowRect.y > Screen.height)
            {
                _windowRect = new Rect(
                    Mathf.Max(20f, (Screen.width - DefaultWindowRect.width) * 0.5f),
                    Mathf.Max(20f, (Screen.height - DefaultWindowRect.height) * 0.5f),
                    DefaultWindowRect.width,
                    DefaultWindowRect.height);
            }

            ClampWindowToScreen();
        }

        /// <summary>
        /// Width is limited to the screen width minus 20 but never below 860, and height to the
        /// screen height minus 20 but never below 560; the position is then clamped to the screen.
        /// On 1920 by 1080 the default 1060 by 720 is kept and x stays within 0 to 860. On an 800
        /// wide screen the width becomes 860 and x is pinned to 0, so the window is wider than the
        /// screen.
        /// </summary>
        private static void ClampWindowToScreen()
        {
            float width = Mathf.Max(860f, Mathf.Min(Screen.width - 20f, _windowRect.width));
            float height = Mathf.Max(560f, Mathf.Min(Screen.height - 20f, _windowRect.height));

            _windowRect.width = width;
            _windowRect.height = height;
            _windowRect.x = Mathf.Clamp(_windowRect.x, 0f, Mathf.Max(0f, Screen.width - _windowRect.width));
            _windowRect.y = Mathf.Clamp(_windowRect.y, 0f, Mathf.Max(0f, Screen.height - _windowRect.height));
        }

        /// <summary>
        /// Any exception while asking whether a menu is open counts as no menu open, which hides
        /// the moderation UI.
        /// </summary>
        private static bool IsAnyKrokMenuOpen()
        {
            try
            {
                return KrokoshaCasualtiesMP.UIBullshit.IsAnyMenuOpen();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Menu scale clamped to the range 0.5 to 3, or 1 when it cannot be read.
        /// </summary>
        private static float GetMenuScale()
        {
            try
            {
                return Mathf.Clamp(KrokoshaCasualtiesMP.UIMainMenu.GetMenuUIScale(), 0.5f, 3f);
            }
            catch
            {
                return 1f;
            }
        }

        /// <summary>
        /// Writes the static _CONNECTIONSECONDPANEL_TOOLBAR field by reflection. Errors are
        /// ignored.
        /// </summary>
        private static void TrySetConnectionSecondPanelToolbar(int toolbarIndex)
        {
            try
            {
                FieldInfo field = typeof(KrokoshaCasualtiesMP.UIMainMenu).GetField("_CONNECTIONSECONDPANEL_TOOLBAR", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                    field.SetValue(null, toolbarIndex);
            }
            catch
            {
            }
        }

        private static void TryPlayMiniClick()
        {
            try
            {
                KrokoshaCasualtiesUtils.Util.PlayUISound(
                    PlayerCamera.UISoundType.Click,
                    1f,
                    1f);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces the status line, which then shows for 6 seconds of real time.
        /// </summary>
        private static void SetStatus(string message, bool important)
        {
            _statusText = (message ?? "").Trim();
            _statusImportant = important;
            _statusUntil = Time.realtimeSinceStartupAsDouble + 6.0;
        }

        /// <summary>
        /// Looks up localised text through Lang.Get. If that throws, it returns a built-in English
        /// string for the side panel keys, or the key itself for any other key.
        /// </summary>
        private static string GetLang(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return "";

            try
            {
                bool hadKey = false;
                return KrokoshaCasualtiesMP.Lang.Get(ref key, ref hadKey);
            }
            catch
            {
                switch (key)
                {
                    case "netpanel_title": return "Multiplayer";
                    case "netmode": return "Mode:";
                    case "netmode_host": return "Host";
                    case "netmode_server": return "Server";
                    case "netmode_client": return "Client";
                    case "netpanel_avgping": return "Average Ping:";
                    case "netpanel_ping": return "Ping:";
                    case "netpanel_settings": return "Settings";
                    case "netpanel_connectedplrs": return "Connected Players:";
                    case "netpanel_laststatus": return "Last Status:";
                    default: return key;
                }
            }
        }

        /// <summary>
        /// Reads the client's own connection quality on a client and the server's average
        /// otherwise, both by reflection. Shows "100" when the field is missing or null.
        /// </summary>
        private static string GetConnectionQualityText()
        {
            object value = KrokoshaCasualtiesMP.Net.is_client
                ? GetStaticFieldValue(typeof(KrokoshaCasualtiesMP.ClientMain), "MY_CONNECTION_QUALITY")
                : GetStaticFieldValue(typeof(KrokoshaCasualtiesMP.ServerMain), "AVG_CONNECTION_QUALITY");
            return value != null ? value.ToString() : "100";
        }

        /// <summary>
        /// Reads a static field by reflection. Returns null for a null type, a blank name, a
        /// missing field or any error.
        /// </summary>
        private static object GetStaticFieldValue(Type type, string fieldName)
        {
            if (type == null || string.IsNullOrWhiteSpace(fieldName))
                return null;

            try
            {
                FieldInfo field = type.GetField(fieldName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                return field != null ? field.GetValue(null) : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
