// Stand-in for the game's items and containers: a container's items are its direct children, in
// load order.
using UnityEngine;

public class Item : MonoBehaviour
{
    public string id;
    public float condition = 1f;
    public ItemInfo Stats;
    /// <summary>The item's own storage, when it is a container (a medkit, a belt).</summary>
    public Container container;
}

public class ItemInfo
{
    public string[] tags = new string[0];
    public bool wearable;

    public string[] GetTags() => tags;
}

public class Container : MonoBehaviour
{
    public int capacity = 10;

    /// <summary>Whether there is room for one more item.</summary>
    public bool CanHoldItem(Item item)
    {
        return item != null && transform.childCount < capacity;
    }

    /// <summary>Takes the item out of the container, into the given parent (or the world root).</summary>
    public void UnloadItem(Item item, Transform newParent)
    {
        item.transform.SetParent(newParent);
    }

    /// <summary>Puts the item into the container after those already loaded.</summary>
    public void LoadItem(Item item)
    {
        item.transform.SetParent(transform);
    }
}

public class AmmoScript : MonoBehaviour
{
    public int rounds;
    public int maxRounds = 12;
}

public class GunScript : MonoBehaviour
{
    public AmmoScript loadedMag;

    /// <summary>Puts the magazine into the gun.</summary>
    public void LoadMag(AmmoScript mag)
    {
        loadedMag = mag;
        mag.transform.SetParent(transform);
    }
}
