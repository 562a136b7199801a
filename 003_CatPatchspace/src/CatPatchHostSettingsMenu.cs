/*
 * Draws an IMGUI overlay: a toggle button near the bottom of the screen that opens a draggable,
 * scrollable window with a client preference checkbox, updater controls and help text. OnGUI draws
 * it only when no host-game menu reports open, and DrawOverlayFromKrokMenu draws the same overlay
 * for callers outside that check. Open state, position and scroll live in static fields, so both
 * entry points and every instance share them. Host-game members are reached directly or by name
 * through reflection, and those calls are wrapped so failures fall back to defaults.
 */
using System;
using KrokoshaCasualtiesMP;
using UnityEngine;

namespace CatPatchspace {
  internal sealed class CatPatchHostSettingsMenu : MonoBehaviour {
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only by the instance that holds it, so destroying an
    /// older instance cannot clear a newer one.
    /// </summary>
    private static CatPatchHostSettingsMenu? _instance;
    private static bool _windowOpen;
    /// <summary>
    /// The position is computed on the first window draw from the screen size at that moment, and
    /// later screen changes do not move it.
    /// </summary>
    private static bool _windowPositionInitialized;
    private static Rect _windowRect = new Rect(0f, 0f, 560f, 520f);
    private static Vector2 _windowScrollPosition;

    private void Awake() { _instance = this; }
    private void OnDestroy() { if (ReferenceEquals(_instance, this)) _instance = null; }
    /// <summary>
    /// Returns early while a host-game menu reports open, so this path draws nothing in that state.
    /// </summary>
    private void OnGUI() { if (TryGetKrokMenuOpen()) return; DrawOverlay(); }

    internal static void DrawOverlayFromKrokMenu() { DrawOverlay(); }

    private static void DrawOverlay() {
      // Hiding the button also closes the window, so the window starts closed the next time the
      // button shows.
      if (!ShouldShowMenuButton()) { _windowOpen = false; return; }
      // Every GUI global changed below is restored in the finally block, so an exception while
      // drawing does not leak depth, tint or disabled state into other GUI code.
      int oldDepth = GUI.depth; Color oldColor = GUI.color;
      Color oldBackgroundColor = GUI.backgroundColor; Color oldContentColor = GUI.contentColor;
      bool oldEnabled = GUI.enabled;
      GUI.depth = -30000; GUI.color = Color.white; GUI.backgroundColor = Color.white;
      GUI.contentColor = Color.white; GUI.enabled = true;
      try { DrawSettingsButton(); if (_windowOpen) DrawSettingsWindow(); }
      finally {
        GUI.depth = oldDepth; GUI.color = oldColor; GUI.backgroundColor = oldBackgroundColor;
        GUI.contentColor = oldContentColor; GUI.enabled = oldEnabled;
      }
    }

    private static void DrawSettingsButton() {
      float menuScale = GetMenuScale();
      // With a menu scale of 1.5 the button is a 157.5-pixel square, placed at 60% of the screen
      // width and flush with the bottom edge.
      float size = 105f * menuScale;
      Rect buttonRect = new Rect(Screen.width * 0.6f, Screen.height - size, size, size);
      GUIStyle buttonStyle = CreateKrokStyleButton();
      Color oldBackgroundColor = GUI.backgroundColor;
      GUI.backgroundColor = new Color(0.9f, 0.9f, 0.9f, 1f);
      // GUI.Button returns true on the click event, which flips the open state.
      try { if (GUI.Button(buttonRect, "Cat\nPatch", buttonStyle)) _windowOpen = !_windowOpen; }
      finally { GUI.backgroundColor = oldBackgroundColor; }
    }

    private static void DrawSettingsWindow() {
      InitializeWindowPositionOnce();
      // The window ID is the string's hash. GUI.Window returns the rect after dragging, and
      // storing it back keeps the new position across frames.
      _windowRect = GUI.Window("CatPatchHostSettings".GetHashCode(), _windowRect, DrawWindowContents, "CatPatch Client Settings");
    }

    private static void InitializeWindowPositionOnce() {
      if (_windowPositionInitialized) return;
      _windowPositionInitialized = true;
      // On a 1920x1080 screen, x = 1920 - 560 - 20 = 1340 and y = (1080 - 520) / 2 = 280. On a
      // screen smaller than the window, Max holds both at 20.
      _windowRect.x = Mathf.Max(20f, Screen.width - _windowRect.width - 20f);
      _windowRect.y = Mathf.Max(20f, (Screen.height - _windowRect.height) * 0.5f);
    }

    private static void DrawWindowContents(int windowId) {
      GUIStyle labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true };
      GUIStyle buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 15, fontStyle = FontStyle.Normal,
        alignment = TextAnchor.MiddleCenter, wordWrap = true
      };
      // The vertical scrollbar is always shown, there is no horizontal one, and the view has no
      // background.
      _windowScrollPosition = GUILayout.BeginScrollView(
        _windowScrollPosition, false, true, GUIStyle.none, GUI.skin.verticalScrollbar,
        GUILayout.ExpandHeight(true));
      GUILayout.Label("Client Preferences", labelStyle);
      bool oldShowSprays = CatPatchClientSettings.ShowSprays;
      bool newShowSprays = DrawToggleRow("Show sprays", oldShowSprays, labelStyle);
      // The setter runs only when the value changes, not on every GUI event.
      if (newShowSprays != oldShowSprays) CatPatchClientSettings.ShowSprays = newShowSprays;
      DrawUpdaterControls(labelStyle, buttonStyle);
      GUILayout.Space(12f);
      if (GUILayout.Button("Suggest a feature, join the discord", buttonStyle, GUILayout.Height(48f))) {
        Application.OpenURL("https://community.example/invite");
      }
      GUILayout.Space(12f);
      GUILayout.Label("Host settings moved. Open server and click Host Moderation on the left.\n\n\nDEFAULT KEYBINDS:\n\nH: Hug\nG: Spray\nI: Inspect Spray", labelStyle);
      GUILayout.EndScrollView();
      // With no rect, the whole window becomes the drag handle. It is called last so the controls
      // above handle their clicks first.
      GUI.DragWindow();
    }

    private static bool DrawToggleRow(string label, bool value, GUIStyle labelStyle) {
      // Each row reserves 40 pixels of height at full width. The 30x30 box is inset 2 and 4
      // pixels, and the label starts 10 pixels to its right.
      Rect rowRect = GUILayoutUtility.GetRect(0f, 40f, GUILayout.ExpandWidth(true));
      Rect checkboxRect = new Rect(rowRect.x + 2f, rowRect.y + 4f, 30f, 30f);
      Rect labelRect = new Rect(checkboxRect.xMax + 10f, rowRect.y + 8f, rowRect.width - checkboxRect.width - 16f, 24f);
      // Converted to screen coordinates because the overlap registration works in screen space.
      Rect screenRowRect = GUIUtility.GUIToScreenRect(rowRect);
      DrawCheckbox(checkboxRect, value);
      GUI.Label(labelRect, label, labelStyle);
      TryRegisterCursorOverlap(screenRowRect);
      // An invisible button over the whole row lets a click on either the box or the label toggle
      // the value. It returns the flipped value only on the click event, so the caller must store
      // it.
      bool clicked = GUI.Button(rowRect, GUIContent.none, GUIStyle.none);
      if (clicked) return !value;
      return value;
    }

    private static bool IsCursorInScreenRect(Rect screenRect) {
      // Any exception from the cursor lookup counts as the cursor being outside.
      try { return screenRect.Contains(UIBullshit.GetCursorPosInGUI()); }
      catch { return false; }
    }

    private static void TryRegisterCursorOverlap(Rect screenRect) {
      // Exceptions are swallowed so a failing host call does not stop the row from drawing.
      try { UIBullshit.CheckCursorOverlap(ref screenRect); }
      catch {}
    }

    /// <summary>
    /// Draws a black fill, four 3-pixel white borders and, when checked, a white square inset 8
    /// pixels. For a 30-pixel box that square is 14x14.
    /// </summary>
    private static void DrawCheckbox(Rect rect, bool value) {
      Color oldColor = GUI.color;
      GUI.color = Color.black;
      GUI.DrawTexture(rect, Texture2D.whiteTexture);
      GUI.color = Color.white;
      GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 3f), Texture2D.whiteTexture);
      GUI.DrawTexture(new Rect(rect.x, rect.yMax - 3f, rect.width, 3f), Texture2D.whiteTexture);
      GUI.DrawTexture(new Rect(rect.x, rect.y, 3f, rect.height), Texture2D.whiteTexture);
      GUI.DrawTexture(new Rect(rect.xMax - 3f, rect.y, 3f, rect.height), Texture2D.whiteTexture);
      if (value) { Rect check = new Rect(rect.x + 8f, rect.y + 8f, rect.width - 16f, rect.height - 16f); GUI.DrawTexture(check, Texture2D.whiteTexture); }
      GUI.color = oldColor;
    }

    private static void DrawUpdaterControls(GUIStyle labelStyle, GUIStyle buttonStyle) {
      CatPatchUpdater? updater = GetUpdater();
      // If no updater can be found or created, the whole updates section is omitted.
      if (updater == null) return;
      GUILayout.Space(8f);
      GUILayout.Label("Updates", labelStyle);
      GUILayout.BeginHorizontal();
      bool oldEnabled = GUI.enabled;
      // The button is disabled while the updater is busy, and any outer disabled state is kept.
      // The prior state is restored in finally.
      GUI.enabled = oldEnabled && !updater.IsBusy;
      try { if (GUILayout.Button("Check Now for Update", buttonStyle, GUILayout.Height(42f))) updater.ForceCheckNow(); }
      finally { GUI.enabled = oldEnabled; }
      GUILayout.EndHorizontal();
      GUILayout.Label("Installed: 1.0.1", labelStyle);
      string latest = updater.LatestVersion;
      if (!string.IsNullOrWhiteSpace(latest)) GUILayout.Label($"Latest: {latest}", labelStyle);
      GUILayout.Label(updater.Status, labelStyle);
      string error = updater.Error;
      if (!string.IsNullOrWhiteSpace(error)) GUILayout.Label($"Error: {error}", labelStyle);
      // The changelog is listed only when an update is available.
      if (updater.UpdateAvailable) {
        System.Collections.Generic.List<string> changelog = updater.GetChangelog();
        foreach (string line in changelog) GUILayout.Label($"- {line}", labelStyle);
      }
    }

    /// <summary>
    /// Lookup order is the static Instance, then a scene search, then adding a new component to the
    /// plugin's GameObject. Each step's exceptions are ignored, and null comes back only when all
    /// three fail.
    /// </summary>
    private static CatPatchUpdater? GetUpdater() {
      CatPatchUpdater? updater = CatPatchUpdater.Instance;
      if (updater != null) return updater;
      try { updater = UnityEngine.Object.FindObjectOfType<CatPatchUpdater>(); if (updater != null) return updater; }
      catch {}
      try { if (Plugin.Instance != null) return Plugin.Instance.gameObject.AddComponent<CatPatchUpdater>(); }
      catch {}
      return null;
    }


    private static void DrawChallengeTrapMultiplierSliders() {
      string[] trapIds = CatPatchServerSettings.ChallengeTrapIds;
      for (int i = 0; i < trapIds.Length; i++) {
        string trapId = trapIds[i];
        GUILayout.BeginHorizontal();
        GUILayout.Label(FormatTrapName(trapId), GUILayout.Width(120f));
        float value = CatPatchServerSettings.GetChallengeTrapMultiplier(trapId);
        value = GUILayout.HorizontalSlider(value, 0f, 10f);
        // Rounds to one decimal: 2.34 becomes 23.4, then 23, then 2.3. The rounded value is
        // written back on every GUI pass.
        value = Mathf.Round(value * 10f) / 10f;
        CatPatchServerSettings.SetChallengeTrapMultiplier(trapId, value);
        GUILayout.Label($"{value:0.0}x", GUILayout.Width(50f));
        GUILayout.EndHorizontal();
      }

      GUILayout.BeginHorizontal();
      GUILayout.Label("Elder thornbacks", GUILayout.Width(120f));
      int elderValue = CatPatchServerSettings.ChallengeElderThornbackCount;
      float elderFloat = GUILayout.HorizontalSlider(elderValue, 0f, 20f);
      // The slider's float is rounded to a whole count between 0 and 20.
      elderValue = Mathf.RoundToInt(elderFloat);
      CatPatchServerSettings.ChallengeElderThornbackCount = elderValue;
      GUILayout.Label($"{elderValue}", GUILayout.Width(50f));
      GUILayout.EndHorizontal();
    }

    private static string FormatTrapName(string trapId) {
      switch (trapId) {
        case "spikestabber": return "Spike stabber";
        case "barbedwirefence": return "Barbed wire";
        // The switch is case-sensitive, so "CaveTicks" and "caveticks" get different labels.
        case "CaveTicks": return "Cave ticks A";
        case "caveticks": return "Cave ticks B";
        case "jumppad": return "Jump pad";
        case "soundcannon": return "Sound cannon";
        case "wallbiter": return "Wall biter";
        case "shadecrawler": return "Shade crawler";
        case "thornbackyoung": return "Thornback";
        case "overgrowntick": return "Overgrown tick";
        case "grabberplant": return "Grabber plant";
        case "skullcrusher": return "Skull crusher";
        case "turret": return "Turret";
        // Unlisted IDs get an upper-cased first letter, so "abc" becomes "Abc". Null or blank IDs
        // become "Unknown".
        default: return string.IsNullOrWhiteSpace(trapId) ? "Unknown" : char.ToUpperInvariant(trapId[0]) + trapId.Substring(1);
      }
    }

    private static bool ShouldShowMenuButton() {
      if (TryGetKrokMenuOpen()) return true;
      // Outside a host menu, the button shows only while there is no player camera, and an
      // exception also counts as show.
      try { return PlayerCamera.main == null; }
      catch { return true; }
    }

    private static GUIStyle CreateKrokStyleButton() {
      float menuScale = GetMenuScale();
      GUIStyle buttonStyle = new GUIStyle(GUI.skin.button) {
        fontSize = Mathf.RoundToInt(14f * menuScale), fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter };
      try { InvokeKrokStaticMethod("UIBullshit", "_GUI_SetButtonSkinTexture", buttonStyle, true); }
      catch {}
      return buttonStyle;
    }

    private static float GetMenuScale() {
      // A non-float result or any failure gives a scale of 1. Otherwise the result is clamped to
      // between 0.5 and 3.
      try { object? result = InvokeKrokStaticMethod("UIMainMenu", "GetMenuUIScale"); if (result is float scale) return Mathf.Clamp(scale, 0.5f, 3f); }
      catch {}
      return 1f;
    }

    /// <summary>
    /// Three checks run in order and the first true one wins. The reflection fallback counts only a
    /// returned bool that is true.
    /// </summary>
    private static bool TryGetKrokMenuOpen() {
      try { if (UIBullshit.IsAnyMenuOpen()) return true; }
      catch {}
      try { if (UIMainMenu.mainmenu_open) return true; }
      catch {}
      try { object? result = InvokeKrokStaticMethod("UIMainMenu", "IsOpen"); return result is bool open && open; }
      catch { return false; }
    }

    private static object? InvokeKrokStaticMethod(string typeName, string methodName, params object[] args) {
      Type? type = FindKrokType(typeName);
      if (type == null) return null;
      // Matches static methods, public or not. It returns null if the type or method is missing,
      // while exceptions from Invoke propagate to callers, which catch them.
      System.Reflection.MethodInfo? method = type.GetMethod(methodName, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
      if (method == null) return null;
      return method.Invoke(null, args);
    }

    private static Type? FindKrokType(string typeName) {
      System.Reflection.Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
      foreach (System.Reflection.Assembly assembly in assemblies) {
        // Each assembly is tried first with the namespace-qualified name and then with the bare
        // name, and the first match in assembly order wins.
        Type? type = assembly.GetType("KrokoshaCasualtiesMP." + typeName);
        if (type != null) return type;
        type = assembly.GetType(typeName);
        if (type != null) return type;
      }
      return null;
    }
  }
}
