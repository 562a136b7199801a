// Stand-in for the game's body sounds: the pain sounds of a body.
using UnityEngine;

public class PantSound : MonoBehaviour
{
    public AudioClip[] painSounds = new AudioClip[0];

    private Body body;

    private void Awake()
    {
        body = GetComponent<Body>();
    }
}
