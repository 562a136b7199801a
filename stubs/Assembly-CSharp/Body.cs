// Stand-in for the game's creature body: the state that the plugins read and change.
using UnityEngine;

public class Body : MonoBehaviour
{
    public bool alive = true;
    public Talker talker;

    /// <summary>Blows the body up, as the game does when a player quits from the pause menu.</summary>
    public void SelfDestruct()
    {
        alive = false;
        Debug.Log(name + " self-destructed");
    }
}
