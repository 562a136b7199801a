// Stand-in for the game's minigames (the close-up repairs of limbs).
using UnityEngine;

public class MinigameBase : MonoBehaviour
{
    public static MinigameBase main;

    public Minigame currentMinigame;
    public GameObject spawnedMiniGame;

    private void Awake()
    {
        main = this;
    }
}

public class Minigame : MonoBehaviour
{
    public static MinigameBase game;
}
