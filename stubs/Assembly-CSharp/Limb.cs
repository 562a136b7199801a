// Stand-in for the game's limbs: a body part with its injuries.
using UnityEngine;

public class Limb : MonoBehaviour
{
    public Body body;
    public int shrapnel;

    public bool hasShrapnel => shrapnel > 0;
}
