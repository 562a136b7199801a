// Stand-in for the game's world generator: the map's size, the world's own UI and its explosions.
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

    /// <summary>Blows up at the given place: a limb in reach that has no shrapnel yet may get some.</summary>
    public static void CreateExplosion(ExplosionParams param)
    {
        foreach (Limb limb in FindObjectsOfType<Limb>())
        {
            if (Vector2.Distance(limb.transform.position, param.position) > param.radius) continue;
            if (!limb.hasShrapnel && Random.value < param.shrapnelChance)
            {
                limb.shrapnel = 5;
            }
        }
    }
}

public class ExplosionParams
{
    public Vector2 position;
    public float radius = 3f;
    public float shrapnelChance = 0.5f;
}
