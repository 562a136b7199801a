// Stand-in for the game's minigames (the close-up repairs of limbs).
using System;
using System.Collections.Generic;
using UnityEngine;

public class MinigameBase : MonoBehaviour
{
    public static MinigameBase main;

    public Minigame currentMinigame;
    public GameObject spawnedMiniGame;
    public Limb currentLimb;
    public GameObject shrapnelMinigame;
    public GameObject syringeMinigame;

    private void Awake()
    {
        main = this;
        Minigame.game = this;
    }

    /// <summary>Opens a minigame (one of the prefabs above) on a limb.</summary>
    public void StartMinigame(GameObject prefab, Limb limb)
    {
        currentLimb = limb;
        spawnedMiniGame = Instantiate(prefab, transform);
        spawnedMiniGame.SetActive(true);
        currentMinigame = spawnedMiniGame.GetComponent<Minigame>();
    }

    public void EndMinigame()
    {
        Destroy(spawnedMiniGame);
        spawnedMiniGame = null;
        currentMinigame = null;
        currentLimb = null;
    }
}

public class Minigame : MonoBehaviour
{
    public static MinigameBase game;
}

/// <summary>Pulling shrapnel out: one piece (a child) shows per shrapnel; a piece dragged up to y 35 is out.</summary>
public class ShrapnelMinigame : Minigame
{
    private List<RectTransform> objects;
    private Limb limb;

    private void Start()
    {
        limb = game.currentLimb;
        objects = new List<RectTransform>();
        foreach (Transform piece in transform)
        {
            objects.Add((RectTransform)piece);
        }
        for (int i = 0; i < objects.Count - limb.shrapnel; i++)
        {
            objects[i].gameObject.SetActive(false);
        }
    }

    private void Update()
    {
        int inLimb = 0;
        foreach (RectTransform piece in objects)
        {
            if (piece.gameObject.activeSelf && piece.anchoredPosition.y < 35f) inLimb++;
        }
        limb.shrapnel = inLimb;
    }
}

/// <summary>A shot into a limb; a needle that breaks off stays in it.</summary>
public class SyringeMinigame : Minigame
{
    public bool needleBroken;
    private Limb limb;

    private void Start()
    {
        limb = game.currentLimb;
    }

    private void Update()
    {
        if (needleBroken)
        {
            limb.shrapnel = Math.Max(limb.shrapnel, 1);
            needleBroken = false;
        }
    }
}
