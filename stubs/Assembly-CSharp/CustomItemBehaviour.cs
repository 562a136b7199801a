// Stand-in for the game's item behaviours: light bulbs that break and dynamite that goes off, in a
// limb's hand (the item is a child of the limb) or in the world.
using UnityEngine;

public class CustomItemBehaviour : MonoBehaviour
{
    public bool lit;
    public float fuse = 3f;
    public ExplosionParams explosionParams = new ExplosionParams();

    private void Update()
    {
        Item item = GetComponent<Item>();
        Limb holder = GetComponentInParent<Limb>();
        if (item.id == "lightbulb" && item.condition <= 0f)
        {
            // A bulb that breaks in the hand leaves its glass there.
            if (holder != null)
            {
                holder.shrapnel = 5;
            }
            Destroy(gameObject);
        }
        else if (item.id == "dynamite" && lit)
        {
            fuse -= Time.deltaTime;
            if (fuse > 0f)
            {
                return;
            }
            // Dynamite that goes off in the hand fills the hand; elsewhere it blows up around it.
            if (holder != null)
            {
                holder.shrapnel = 5;
                Destroy(gameObject);
            }
            else
            {
                DynamiteExplode();
            }
        }
    }

    public void DynamiteExplode()
    {
        explosionParams.position = transform.position;
        WorldGeneration.CreateExplosion(explosionParams);
        Destroy(gameObject);
    }
}
