// Stand-in for the game's world generator: the map's size, the world's own UI and its explosions.
using UnityEngine;

public class WorldGeneration : MonoBehaviour
{
    public static WorldGeneration world;

    public float height = 1000f;
    public float halfHeight = 500f;
    public GameObject savePanel;

    public const float CHUNKSIZE = 20f;
    public int chunkWidth = 10;
    public int chunkHeight = 50;
    public float halfWidth = 100f;
    public bool generatingWorld;
    public bool instantiatingWorld;
    /// <summary>Seconds since the layer finished generating; counts up each frame.</summary>
    public float timeSinceFinishedGeneration;
    public int totalTraveled;
    public int biomeDepth;
    public int amountOfLayers = 1;

    private void Update()
    {
        if (!generatingWorld && !instantiatingWorld) timeSinceFinishedGeneration += Time.deltaTime;
    }

    /// <summary>Places between minPerChunk and maxPerChunk copies of the prefab (a fraction is a
    /// chance of one more) at random points of every chunk, offset up by yOffset give or take
    /// yOffsetDeviation, turned by up to randomRotation degrees and mirrored at random when asked.</summary>
    public void DistributeEntities(GameObject prefab, float minPerChunk, float maxPerChunk, float yOffset, float randomRotation, float yOffsetDeviation, bool alignToGround, bool randomFlip, Transform parent, bool isTrap, Vector2 direction, bool onCeiling)
    {
        for (int cx = 0; cx < chunkWidth; cx++)
        {
            for (int cy = 0; cy < chunkHeight; cy++)
            {
                float amount = Random.Range(minPerChunk, maxPerChunk);
                int count = Mathf.FloorToInt(amount) + (Random.value < amount - Mathf.Floor(amount) ? 1 : 0);
                for (int i = 0; i < count; i++)
                {
                    var position = new Vector3(
                        -halfWidth + (cx + Random.value) * CHUNKSIZE,
                        -halfHeight + (cy + Random.value) * CHUNKSIZE + yOffset + Random.Range(-yOffsetDeviation, yOffsetDeviation), 0f);
                    GameObject copy = Instantiate(prefab, position, Quaternion.Euler(0f, 0f, Random.Range(-randomRotation, randomRotation)), parent);
                    copy.SetActive(true);
                    if (randomFlip && Random.value < 0.5f) copy.transform.localScale = new Vector3(-1f, 1f, 1f);
                }
            }
        }
    }

    private void Awake()
    {
        world = this;
    }

    /// <summary>Blows up at the given place: a limb in reach is burnt (skin) and, if it has no shrapnel yet, may get some.</summary>
    public static void CreateExplosion(ExplosionParams param)
    {
        foreach (Limb limb in FindObjectsOfType<Limb>())
        {
            if (Vector2.Distance(limb.transform.position, param.position) > param.radius) continue;
            limb.skinHealth = Mathf.Max(0f, limb.skinHealth - 50f);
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
