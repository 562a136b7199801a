// Stand-in for the game's liquids: the registry of liquid types by id, each with what drinking it
// does to a body; and the mindwipe it can cause.
using System;
using System.Collections.Generic;
using UnityEngine;

public class LiquidType
{
    public string id;
    /// <summary>Runs when a body drinks the liquid: the amount, then the body.</summary>
    public Action<float, Body> onDrink;
}

public static class Liquids
{
    public static Dictionary<string, LiquidType> Registry = new Dictionary<string, LiquidType>
    {
        ["mindwipe"] = new LiquidType
        {
            id = "mindwipe",
            onDrink = (amount, body) =>
            {
                if (!body.GetComponent<MindwipeScript>()) body.gameObject.AddComponent<MindwipeScript>();
            }
        }
    };
}

/// <summary>Marks a body under mindwipe.</summary>
public class MindwipeScript : MonoBehaviour
{
}
