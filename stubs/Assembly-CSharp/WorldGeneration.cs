// Stand-in for the game's world generator: the map's size and the world's own UI.
using UnityEngine;

public class WorldGeneration : MonoBehaviour
{
    public static WorldGeneration world;

    public float height = 1000f;
    public float halfHeight = 500f;
    public GameObject savePanel;

    private void Awake()
    {
        world = this;
    }
}
