// Stand-in for the multiplayer mod's menus (IMGUI): the main menu and its side panel with the
// players, drawn each frame while a menu is open, on a 1920x1080 layout scaled to the screen.
using System.Linq;
using UnityEngine;

namespace KrokoshaCasualtiesMP
{
    public static class UIMainMenu
    {
        public const float PANEL_SIZE_X = 350f;
        public const float PANEL_SIZE_Y = 750f;
        public const int menutab_directconnect = 0;
        public const int menutab_settings = 1;

        public static bool mainmenu_open;
        public static int current_tab;
        private static int _CONNECTIONSECONDPANEL_TOOLBAR;

        public static bool IsOpen() => mainmenu_open;

        public static void SetOpen(bool open) => mainmenu_open = open;

        public static float GetMenuUIScale() => Screen.height / 1080f;

        /// <summary>The panel at the left: the mode and the connected players.</summary>
        public static void _GUI_DrawSideMenuWithPlayerList()
        {
            Rect panel = UIBullshit.ScaleRect(0f, 540f - PANEL_SIZE_Y * 0.5f, PANEL_SIZE_X, PANEL_SIZE_Y, KrokoshaCasualtiesUtils.Util.IsInWorld());
            float opacity = 1f, gray = 1f;
            UIBullshit._GUI_9SlicePanel(ref panel, ref opacity, ref gray, true, UIBullshit.unscaled_uiBlockNano);
            float line = 30f * GetMenuUIScale();
            string key = KrokoshaScavMultiplayer.is_server ? "netmode_host" : "netmode_client";
            bool had = false;
            GUI.Label(new Rect(panel.x, panel.y, panel.width, line), Lang.Get(ref key, ref had));
            float y = panel.y + line;
            foreach (NetPlayer player in NetPlayer.ClientIdToPlayerDict.Values.OrderBy(p => p.clientId.id))
            {
                GUI.Label(new Rect(panel.x, y, panel.width, line), player.clientId + ": " + player.playername);
                y += line;
            }
        }
    }

    public class UIBullshit : MonoBehaviour
    {
        public static Texture2D unscaled_uiBlockNano = new Texture2D(16, 16);
        public static float uiBlockNanoBorderSize = 8f;
        /// <summary>Whether the cursor is over a menu this frame.</summary>
        public static bool cursor_over_ui;

        public static bool IsAnyMenuOpen() => UIMainMenu.mainmenu_open;

        /// <summary>The mouse in GUI space (y down from the top).</summary>
        public static Vector2 GetCursorPosInGUI() => new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);

        public static bool CheckCursorOverlap(ref Rect rect)
        {
            bool over = rect.Contains(GetCursorPosInGUI());
            cursor_over_ui |= over;
            return over;
        }

        public static Rect ScaleRect(float x, float y, float width, float height, bool a)
        {
            float s = UIMainMenu.GetMenuUIScale();
            return new Rect(x * s, y * s, width * s, height * s);
        }

        public static void _GUI_9SlicePanel(ref Rect rect, ref float opacity, ref float gray, bool a, Texture2D texture)
        {
            Color previous = GUI.color;
            GUI.color = new Color(gray, gray, gray, opacity);
            GUI.DrawTexture(rect, texture);
            GUI.color = previous;
        }

        public static void _GUI_SetButtonSkinTexture(GUIStyle style, bool a)
        {
            style.normal.background = style.hover.background = style.active.background = unscaled_uiBlockNano;
        }

        private void Update()
        {
            cursor_over_ui = false;
        }

        private void OnGUI()
        {
            if (IsAnyMenuOpen()) __GUI__AllTheMenus();
        }

        public void __GUI__AllTheMenus()
        {
            UIMainMenu._GUI_DrawSideMenuWithPlayerList();
        }
    }
}
