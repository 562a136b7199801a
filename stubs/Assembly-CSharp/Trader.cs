// Stand-in for the game's trader: which of the trader characters it is.
using UnityEngine;

public class Trader : MonoBehaviour
{
    public int character;
}
