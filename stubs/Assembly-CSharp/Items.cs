// Stand-in for the game's items and containers: a container's items are its direct children, in
// load order.
using UnityEngine;

public class Item : MonoBehaviour
{
    public string id;
    public float condition = 1f;
    public ItemInfo Stats;
}

public class ItemInfo
{
    public string[] tags = new string[0];

    public string[] GetTags() => tags;
}

public class Container : MonoBehaviour
{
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
