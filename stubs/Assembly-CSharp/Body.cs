// Stand-in for the game's creature body: the state that the plugins read and change.
using UnityEngine;

public class Body : MonoBehaviour
{
    public bool alive = true;
    public Talker talker;
    public bool conscious = true;
    /// <summary>Time left of eating (or another busy action); counts down each frame.</summary>
    public float eatTime;
    public bool specialCrying;

    private void Update()
    {
        if (eatTime > 0f) eatTime = Mathf.Max(0f, eatTime - Time.deltaTime);
    }

    /// <summary>Blows the body up, as the game does when a player quits from the pause menu.</summary>
    public void SelfDestruct()
    {
        alive = false;
        Debug.Log(name + " self-destructed");
    }
}
