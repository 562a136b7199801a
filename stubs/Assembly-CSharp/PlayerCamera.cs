// Stand-in for the game's player camera: it holds the local player's body and open menus, and its
// Update runs the input handling as the game's does.
using UnityEngine;
using UnityEngine.SceneManagement;

public class PlayerCamera : MonoBehaviour
{
    public enum UISoundType { Click }

    public static PlayerCamera main;

    public Body body;
    public Container currentContainer;
    public Item dragItem;
    public GameObject tradeMenu;
    public GameObject craftingPanel;
    public RectTransform radialMenu;

    private void Awake()
    {
        main = this;
    }

    private void Update()
    {
        HandleInput();
        HandleRadialMenu();
        HandleTradeMenu();
    }

    public void HandleInput()
    {
    }

    /// <summary>Places the radial menu over the player's body on screen.</summary>
    public void HandleRadialMenu()
    {
        if (radialMenu != null && body != null) radialMenu.anchoredPosition = body.transform.position - transform.position;
    }

    /// <summary>While the trade menu is open, places the radial menu it shares over the player's body.</summary>
    public void HandleTradeMenu()
    {
        if (radialMenu != null && body != null && tradeMenu != null && tradeMenu.activeInHierarchy) radialMenu.anchoredPosition = body.transform.position - transform.position;
    }

    /// <summary>Redraws the open container's slots from its items.</summary>
    public void RepopulateContainer()
    {
        if (currentContainer != null) Debug.Log("Container view repopulated: " + currentContainer.name);
    }

    public void PlayBackpackSound()
    {
        Sound.Play(null, transform.position, false, true);
    }

    public void ToMainMenu()
    {
        Debug.Log("Leaving the world for the main menu");
        SceneManager.LoadScene("MainMenu");
    }
}
