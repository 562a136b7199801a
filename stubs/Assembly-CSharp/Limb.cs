// Stand-in for the game's limbs: a body part with its injuries.
using UnityEngine;

public class Limb : MonoBehaviour
{
    public bool isArm;
    public bool dismembered;
    public string fullName;
    public float skinHealth = 100f;
    public float muscleHealth = 100f;
    public float pain;
    public bool broken;
    public Rigidbody2D rb;

    /// <summary>The limb comes off the body.</summary>
    public void Dismember()
    {
        dismembered = true;
        transform.SetParent(null);
    }

    public void BreakBone()
    {
        broken = true;
        pain += 50f;
    }

    public int shrapnel;

    public bool hasShrapnel => shrapnel > 0;
}
