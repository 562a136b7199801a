// Stand-in for the game's pause menu and its quit button.
using UnityEngine;
using UnityEngine.UI;

public class PauseHandler : MonoBehaviour
{
    public static bool paused;

    public Sprite exitSprite;
    public Image quitButton;
    public int timesQuitPressed;

    public static void TogglePause()
    {
        paused = !paused;
    }

    private void Start()
    {
        timesQuitPressed = 0;
    }

    /// <summary>The game's own quit: it counts the press and blows up the player's body before leaving.</summary>
    public void TryQuit()
    {
        timesQuitPressed++;
        if (PlayerCamera.main != null && PlayerCamera.main.body != null) PlayerCamera.main.body.SelfDestruct();
        PlayerCamera.main.ToMainMenu();
    }
}

public class UITooltip : MonoBehaviour
{
    public string tipName;
    public string tipDesc;
    public bool skipLocale;
}
