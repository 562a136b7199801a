// Stand-in for the game's player camera: it holds the local player's body and open menus, and its
// Update runs the input handling as the game's does.
using UnityEngine;
using UnityEngine.SceneManagement;

public class PlayerCamera : MonoBehaviour
{
    public static PlayerCamera main;

    public Body body;
    public Container currentContainer;
    public Item dragItem;
    public GameObject tradeMenu;
    public GameObject craftingPanel;

    private void Awake()
    {
        main = this;
    }

    private void Update()
    {
        HandleInput();
    }

    public void HandleInput()
    {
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
