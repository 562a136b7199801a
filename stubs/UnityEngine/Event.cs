// Stand-in for the Unity engine's GUI events: each frame's OnGUI pass sees one event, made from
// that frame's input: a mouse button going down or up, a key going down, the scroll wheel, or
// else a repaint. The mouse position is in GUI space (y down), local to the group being drawn.
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Used = 12, ContextClick = 16
    }

    public sealed class Event
    {
        private Vector2 screenMouse;

        public static Event current { get; set; }

        public EventType type { get; set; }

        public int button { get; set; }

        public KeyCode keyCode { get; set; }

        public Vector2 delta { get; set; }

        public Vector2 mousePosition
        {
            get => GUIUtility.ScreenToGUIPoint(screenMouse);
            set => screenMouse = GUIUtility.GUIToScreenPoint(value);
        }

        public void Use() => type = EventType.Used;

        internal static void BeginFrame()
        {
            var e = new Event { type = EventType.Repaint, screenMouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) };
            for (int b = 0; b < 3 && e.type == EventType.Repaint; b++)
            {
                if (Input.GetMouseButtonDown(b)) e.type = EventType.MouseDown;
                else if (Input.GetMouseButtonUp(b)) e.type = EventType.MouseUp;
                e.button = b;
            }
            if (e.type == EventType.Repaint) e.button = 0;
            if (e.type == EventType.Repaint && Input.anyKeyDown)
            {
                e.type = EventType.KeyDown;
                e.keyCode = Input.FirstKeyDown();
            }
            if (e.type == EventType.Repaint && Input.mouseScrollDelta != Vector2.zero)
            {
                e.type = EventType.ScrollWheel;
                // Positive y scrolls down, the opposite of Input.mouseScrollDelta.
                e.delta = Input.mouseScrollDelta * -1f;
            }
            current = e;
        }
    }
}
