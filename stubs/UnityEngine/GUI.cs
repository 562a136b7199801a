// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUILayout, GUIUtility, GUILayoutUtility,
// Screen): it draws nothing. Each control's text and screen rect are kept for the frame, and
// controls answer injected input (not Unity APIs): GUI.Click presses a button by its
// text, and GUI.Type fills the text field drawn after a given text. GUILayout places controls one
// after another in simple rows and columns.
// The textures drawn in the frame are kept too (GUI.ShownTextures, not Unity).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Screen
    {
        /// <summary>
        /// These are settable and fixed at 1920x1080 unless a caller changes them; Unity's are
        /// read-only and give the real window size.
        /// </summary>
        public static int width { get; set; } = 1920;

        public static int height { get; set; } = 1080;
    }

    public enum ScaleMode { StretchToFill, ScaleToFit = 2 }

    public static partial class GUI
    {
        /// <summary>A control drawn in the frame: its text and its rect on screen.</summary>
        public readonly struct Drawn
        {
            public readonly string Text;
            public readonly Rect ScreenRect;

            public Drawn(string text, Rect screenRect)
            {
                Text = text;
                ScreenRect = screenRect;
            }
        }

        private static List<Drawn> drawing = new List<Drawn>();
        private static List<Texture> drawingTextures = new List<Texture>();
        private static string clickText;
        private static int clickOccurrence;
        private static int clickSeen;
        private static string clickPending;
        private static int clickPendingOccurrence;
        private static Vector2? clickPoint;
        private static string typeAfter;
        private static string typeText;
        private static bool typeArmed;
        private static (string after, string text)? typePending;
        internal static readonly Stack<Vector2> offsets = new Stack<Vector2>();

        /// <summary>Not Unity: what the last finished frame drew (windows, boxes, labels, buttons, fields).</summary>
        public static IReadOnlyList<Drawn> Shown { get; private set; } = new List<Drawn>();

        /// <summary>Not Unity: the textures the last finished frame drew, in order.</summary>
        public static IReadOnlyList<Texture> ShownTextures { get; private set; } = new List<Texture>();

        /// <summary>Not Unity: in the next frame, the button with this text (the nth one, from 0) is clicked;
        /// a click aimed at a plain label goes to the textless button drawn over it.</summary>
        public static void Click(string text, int occurrence = 0)
        {
            clickPending = text;
            clickPendingOccurrence = occurrence;
        }

        /// <summary>Not Unity: in the next frame, the first text field drawn after a control with the text 'after' returns text.</summary>
        public static void Type(string after, string text) => typePending = (after, text);

        /// <summary>Not Unity: true when the last finished frame drew a control with this text.</summary>
        public static bool IsShown(string text) => Shown.Any(d => d.Text == text);

        /// <summary>
        /// The skin, colors and depth only hold what is set; nothing is drawn, so they change no
        /// output.
        /// </summary>
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static bool changed { get; set; }

        internal static void BeginFrame()
        {
            drawing = new List<Drawn>();
            drawingTextures = new List<Texture>();
            offsets.Clear();
            offsets.Push(Vector2.zero);
            GUILayout.Reset();
            clickText = clickPending;
            clickOccurrence = clickPendingOccurrence;
            clickPending = null;
            clickSeen = 0;
            clickPoint = null;
            typeAfter = typePending?.after;
            typeText = typePending?.text;
            typePending = null;
            typeArmed = false;
            Event.BeginFrame();
        }

        internal static void EndFrame()
        {
            Shown = drawing;
            ShownTextures = drawingTextures;
            clickText = null;
            typeAfter = null;
            Event.current = null;
        }

        internal static Rect ToScreen(Rect r) => new Rect(r.x + offsets.Peek().x, r.y + offsets.Peek().y, r.width, r.height);

        /// <summary>Records a control; true when the aimed click hits it.</summary>
        private static bool Record(Rect position, string text, bool clickable)
        {
            Rect screen = ToScreen(position);
            text = text ?? "";
            drawing.Add(new Drawn(text, screen));
            if (typeAfter != null && text == typeAfter) typeArmed = true;
            if (clickText == null) return false;
            if (text == clickText && clickSeen++ == clickOccurrence)
            {
                if (!clickable) clickPoint = screen.center;
                else if (enabled) return Consume();
            }
            return clickable && text == "" && clickPoint.HasValue && enabled && screen.Contains(clickPoint.Value) && Consume();
        }

        private static bool Consume()
        {
            clickText = null;
            clickPoint = null;
            changed = true;
            return true;
        }

        private static string Typed(Rect position, string text)
        {
            Record(position, text, false);
            if (!typeArmed || !enabled) return text;
            typeArmed = false;
            typeAfter = null;
            changed = true;
            return typeText;
        }

        public static void Label(Rect position, string text) => Record(position, text, false);
        /// <summary>
        /// Here and in the styled overloads below, the style is ignored; Unity draws with it.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record(position, text, false);
        public static void Label(Rect position, Texture image) => Record(position, "", false);

        public static void Box(Rect position, string text) => Record(position, text, false);
        public static void Box(Rect position, string text, GUIStyle style) => Record(position, text, false);
        public static void Box(Rect position, GUIContent content) => Record(position, content?.text, false);

        /// <summary>
        /// Real mouse input never presses a button here: only a click aimed with GUI.Click returns
        /// true, whereas Unity answers the mouse.
        /// </summary>
        public static bool Button(Rect position, string text) => Record(position, text, true);
        public static bool Button(Rect position, string text, GUIStyle style) => Record(position, text, true);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Record(position, content?.text, true);

        /// <summary>
        /// Keys never edit a field here; only GUI.Type changes what it returns, whereas Unity takes
        /// the keyboard's input.
        /// </summary>
        public static string TextField(Rect position, string text) => Typed(position, text);
        public static string TextArea(Rect position, string text, GUIStyle style) => Typed(position, text);

        /// <summary>
        /// Always returns the value it is given: the slider can't be dragged here, unlike Unity.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => value;

        /// <summary>
        /// Draws nothing and ignores the scale mode, blending and texture coordinates; only the
        /// texture is recorded for ShownTextures.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) => drawingTextures.Add(image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => drawingTextures.Add(image);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) => drawingTextures.Add(image);

        public delegate void WindowFunction(int id);

        /// <summary>Draws the window's title and runs its contents at once, in the window's own coordinates.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Record(clientRect, text, false);
            BeginGroup(clientRect);
            GUILayout.BeginWindow(new Rect(6f, 20f, clientRect.width - 12f, clientRect.height - 26f));
            try
            {
                func(id);
            }
            finally
            {
                GUILayout.EndWindow();
                EndGroup();
            }
            // Returns the rect it was given, as windows can't be dragged here; Unity returns the
            // rect after any drag.
            return clientRect;
        }

        /// <summary>
        /// Empty here, so windows never move; Unity lets the user drag the window by this area.
        /// </summary>
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }

        public static void BeginGroup(Rect position) => offsets.Push(ToScreen(position).position);

        public static void EndGroup()
        {
            if (offsets.Count > 1) offsets.Pop();
        }

        /// <summary>
        /// The scrollbar flags are ignored, no scrollbars are drawn and nothing is clipped to the
        /// view, unlike Unity.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            // The wheel over the view scrolls it 20 px a step, within its content.
            Event e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && position.Contains(e.mousePosition))
            {
                scrollPosition.y = Mathf.Clamp(scrollPosition.y + e.delta.y * 20f, 0f, Mathf.Max(0f, viewRect.height - position.height));
                e.Use();
            }
            offsets.Push(ToScreen(position).position - scrollPosition);
            return scrollPosition;
        }

        public static void EndScrollView() => EndGroup();
    }

    public static class GUIUtility
    {
        public static Rect GUIToScreenRect(Rect guiRect) => GUI.ToScreen(guiRect);

        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => guiPoint + GUI.offsets.Peek();

        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => screenPoint - GUI.offsets.Peek();
    }

    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, MinHeight, ExpandWidth, ExpandHeight }

        internal readonly Kind kind;
        internal readonly float value;

        internal GUILayoutOption(Kind kind, float value)
        {
            this.kind = kind;
            this.value = value;
        }
    }

    public static class GUILayout
    {
        private const float Spacing = 4f;

        /// <summary>A column or row that places its controls one after another.</summary>
        private sealed class Group
        {
            public Rect area;
            public bool horizontal;
            public float cursor;
            public float thickness;
            public bool pushedOffset;
            public bool window;
        }

        private static readonly Stack<Group> groups = new Stack<Group>();

        internal static void Reset()
        {
            groups.Clear();
            groups.Push(new Group { area = new Rect(0f, 0f, Screen.width, Screen.height) });
        }

        private static float? Option(GUILayoutOption[] options, GUILayoutOption.Kind kind) =>
            options?.LastOrDefault(o => o.kind == kind)?.value;

        internal static Rect Place(float width, float height, GUILayoutOption[] options)
        {
            Group g = groups.Peek();
            float w = Option(options, GUILayoutOption.Kind.Width) ?? (g.horizontal ? width : g.area.width);
            float h = Option(options, GUILayoutOption.Kind.Height) ?? Mathf.Max(height, Option(options, GUILayoutOption.Kind.MinHeight) ?? 0f);
            Rect r = g.horizontal
                ? new Rect(g.area.x + g.cursor, g.area.y, w, h)
                : new Rect(g.area.x, g.area.y + g.cursor, w, h);
            g.cursor += (g.horizontal ? w : h) + Spacing;
            g.thickness = Mathf.Max(g.thickness, g.horizontal ? h : w);
            return r;
        }

        private static Rect PlaceText(string text, GUIStyle style, GUILayoutOption[] options)
        {
            Vector2 size = (style ?? GUI.skin.label).CalcSize(new GUIContent(text));
            return Place(size.x, size.y, options);
        }

        private static void BeginGroup(bool horizontal, GUILayoutOption[] options)
        {
            Group parent = groups.Peek();
            // Only a Height option is read, and only when the parent is a column; Unity applies
            // all options given to a group.
            float height = Option(options, GUILayoutOption.Kind.Height) ?? 0f;
            var area = parent.horizontal
                ? new Rect(parent.area.x + parent.cursor, parent.area.y, 0f, parent.area.height)
                : new Rect(parent.area.x, parent.area.y + parent.cursor, parent.area.width, height);
            groups.Push(new Group { area = area, horizontal = horizontal });
        }

        private static void EndGroup()
        {
            if (groups.Count <= 1) return;
            Group g = groups.Pop();
            if (g.pushedOffset) GUI.EndGroup();
            float used = Mathf.Max(0f, g.cursor - Spacing);
            float along = g.horizontal ? g.thickness : used;
            float across = g.horizontal ? used : g.thickness;
            if (!g.horizontal && g.area.height > along && !g.pushedOffset) along = g.area.height;
            Group parent = groups.Peek();
            parent.cursor += (parent.horizontal ? across : along) + Spacing;
            parent.thickness = Mathf.Max(parent.thickness, parent.horizontal ? along : across);
        }

        internal static void BeginWindow(Rect contents) => groups.Push(new Group { area = contents, window = true });

        internal static void EndWindow()
        {
            while (groups.Count > 1 && !groups.Pop().window) { }
        }

        public static void BeginArea(Rect screenRect)
        {
            GUI.BeginGroup(screenRect);
            groups.Push(new Group { area = new Rect(0f, 0f, screenRect.width, screenRect.height), pushedOffset = true });
        }

        public static void EndArea()
        {
            if (groups.Count <= 1) return;
            groups.Pop();
            GUI.EndGroup();
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) => BeginGroup(true, options);
        public static void EndHorizontal() => EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => BeginGroup(false, options);
        public static void EndVertical() => EndGroup();

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) =>
            BeginScrollView(scrollPosition, false, false, GUIStyle.none, GUIStyle.none, options);

        /// <summary>The view's contents are a column, moved up by the scroll position.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
        {
            Group parent = groups.Peek();
            var origin = new Rect(parent.horizontal ? parent.area.x + parent.cursor : parent.area.x, parent.horizontal ? parent.area.y : parent.area.y + parent.cursor, 0f, 0f);
            GUI.BeginGroup(new Rect(origin.x - scrollPosition.x, origin.y - scrollPosition.y, 0f, 0f));
            groups.Push(new Group { area = new Rect(0f, 0f, parent.horizontal ? 200f : parent.area.width, 0f), pushedOffset = true });
            return scrollPosition;
        }

        public static void EndScrollView() => EndGroup();

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Label(PlaceText(text, null, options), text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(PlaceText(text, style, options), text, style);
        public static void Label(Texture image, params GUILayoutOption[] options) => GUI.Label(Place(image == null ? 0f : image.width, image == null ? 0f : image.height, options), image);

        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(PlaceText(text, GUI.skin.button, options), text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(PlaceText(text, style, options), text, style);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            GUI.HorizontalSlider(Place(100f, 12f, options), value, leftValue, rightValue);

        public static void Space(float pixels)
        {
            Group g = groups.Peek();
            g.cursor += pixels;
        }

        /// <summary>
        /// Empty here, so nothing is pushed to a group's end as Unity's flexible space does.
        /// </summary>
        public static void FlexibleSpace() { }

        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Kind.MinHeight, minHeight);
        /// <summary>
        /// Place never reads ExpandWidth or ExpandHeight, so these options have no effect here.
        /// </summary>
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1f : 0f);
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GUILayout.Place(width, height, options);
    }
}
