// Stand-in for the game's traps: ground glass, mines and turrets, which hurt the limbs they meet.
using UnityEngine;

public class GroundGlass : MonoBehaviour
{
    /// <summary>A limb that touches the glass gets glass in it.</summary>
    private void OnCollisionEnter2D(Collision2D collision)
    {
        Limb limb = collision.gameObject.GetComponent<Limb>();
        if (limb != null)
        {
            limb.shrapnel = 5;
        }
    }
}

public class MineScript : MonoBehaviour
{
    public float triggerRange = 0.5f;
    public ExplosionParams explosion = new ExplosionParams();

    /// <summary>A limb within reach sets the mine off: it blows up and is gone.</summary>
    private void Update()
    {
        foreach (Limb limb in FindObjectsOfType<Limb>())
        {
            if (Vector2.Distance(limb.transform.position, transform.position) <= triggerRange)
            {
                explosion.position = transform.position;
                WorldGeneration.CreateExplosion(explosion);
                Destroy(gameObject);
                return;
            }
        }
    }
}

public class TurretScript : MonoBehaviour
{
    public Limb target;
    public float health = 100f;
    public float fireRate = 1f;
    public ExplosionParams explosion = new ExplosionParams();
    private float cooldown;

    /// <summary>Shoots at its target while it stands; once broken it blows up.</summary>
    private void Update()
    {
        if (health <= 0f)
        {
            explosion.position = transform.position;
            WorldGeneration.CreateExplosion(explosion);
            Destroy(gameObject);
            return;
        }
        cooldown -= Time.deltaTime;
        if (target != null && cooldown <= 0f)
        {
            cooldown = fireRate;
            Shoot();
        }
    }

    /// <summary>The bullet lodges in the target limb.</summary>
    public void Shoot()
    {
        target.shrapnel = 5;
    }
}
