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

    public enum SleepQuality { BAD, GOOD }

    public bool sleeping;
    public bool standing = true;
    public GameObject currentClimbable;
    public float attackCooldown;
    public float eyeCloseTime;
    public SleepQuality? forcedSleepQuality;
    public float happiness;
    public float heartRate = 70f;
    public float temperature = 37f;
    public float bloodOxygen = 100f;
    public float brainHealth = 100f;
    public float consciousness = 100f;
    public Limb[] limbs = new Limb[0];
    public Rigidbody2D rb;
    public Vector2 targetLookPos;
    /// <summary>The items in the body's hands, by slot.</summary>
    public Item[] heldItems = new Item[2];
    public System.Collections.Generic.List<Item> wornItems = new System.Collections.Generic.List<Item>();
    private float timeRagdolled;

    /// <summary>The game's own checks each frame: failed vitals kill, no consciousness knocks out,
    /// and a ragdolled body stands up again once its time is over.</summary>
    private void LateUpdate()
    {
        if (alive && (heartRate <= 0f || brainHealth <= 0f || bloodOxygen <= 0f || temperature >= 60f)) alive = false;
        if (consciousness <= 0f) conscious = false;
        if (!alive) conscious = false;
        eyeCloseTime = Mathf.Max(0f, eyeCloseTime - Time.deltaTime);
        attackCooldown = Mathf.Max(0f, attackCooldown - Time.deltaTime);
        if (timeRagdolled > 0f)
        {
            timeRagdolled = Mathf.Max(0f, timeRagdolled - Time.deltaTime);
            if (timeRagdolled <= 0f && alive && conscious) standing = true;
        }
    }

    public void SetVelocity(Vector2 velocity)
    {
        if (rb != null) rb.velocity = velocity;
    }

    /// <summary>The body goes limp and falls over for a second at least.</summary>
    public void Ragdoll()
    {
        standing = false;
        timeRagdolled = Mathf.Max(timeRagdolled, 1f);
    }

    public int? FirstEmptySlot()
    {
        for (int i = 0; i < heldItems.Length; i++) if (heldItems[i] == null) return i;
        return null;
    }

    public void PickUpItem(Item item, int slot, bool playSound)
    {
        heldItems[slot] = item;
        item.transform.SetParent(transform);
        item.transform.localPosition = Vector3.zero;
    }

    /// <summary>Picks the item up into the first free hand; with both hands full it stays where it is.</summary>
    public void AutoPickUpItem(Item item)
    {
        int? slot = FirstEmptySlot();
        if (slot.HasValue) PickUpItem(item, slot.Value, true);
    }

    public void WearWearable(Item item)
    {
        wornItems.Add(item);
        item.transform.SetParent(transform);
        item.transform.localPosition = Vector3.zero;
    }

    /// <summary>Blows the body up, as the game does when a player quits from the pause menu.</summary>
    public void SelfDestruct()
    {
        alive = false;
        Debug.Log(name + " self-destructed");
    }
}
