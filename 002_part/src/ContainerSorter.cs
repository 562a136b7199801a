/*
 * Reorders the items directly parented under the player camera's open container. TrySort collects
 * the child Item components and orders them by a tool rank, then a joined tag key, then id, then
 * descending condition, then their original position. If that order differs from the current one,
 * every item is unloaded and then reloaded in the new order, after which the camera's container
 * view is refreshed and a sound plays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static class ContainerSorter
{
	/// <summary>
	/// Cutting tools rank 0 and sort first; ids are matched ordinally, so case must match exactly.
	/// </summary>
	private static readonly HashSet<string> CuttingToolIds = new HashSet<string>(StringComparer.Ordinal)
	{
		"claws",
		"machete",
		"titaniummachete",
		"crudecleaver",
		"sickle",
		"woodsickle",
		"plasmacutter",
		"flimsyknife"
	};

	private static readonly HashSet<string> HammeringToolIds = new HashSet<string>(StringComparer.Ordinal)
	{
		"wrench",
		"makeshiftwrench",
		"sledgehammer"
	};

	private static readonly HashSet<string> MultiToolIds = new HashSet<string>(StringComparer.Ordinal)
	{
		"titaniummultitool"
	};

	public static void TrySort(PlayerCamera camera)
	{
		Container container = camera.currentContainer;
		if (container == null)
		{
			return;
		}

		List<Item> currentItems = GetDirectContainerItems(container);
		// Zero or one item has nothing to reorder.
		if (currentItems.Count <= 1)
		{
			AutoSortPlugin.Log("Skipped sort: container has " + currentItems.Count + " sortable item(s).");
			return;
		}

		// Example: a machete (rank 0) sorts before a wrench (1), which sorts before
		// titaniummultitool (2) and any unlisted item (3); two items with the same rank, tag key
		// and id put the higher condition first, and full ties keep their current relative order.
		List<Item> sortedItems = currentItems
			.Select((item, index) => new IndexedItem(item, index))
			.OrderBy(entry => GetToolPriority(entry.Item))
			.ThenBy(entry => BuildTagGroupKey(entry.Item), StringComparer.Ordinal)
			.ThenBy(entry => entry.Item.id ?? string.Empty, StringComparer.Ordinal)
			.ThenByDescending(entry => entry.Item.condition)
			.ThenBy(entry => entry.OriginalIndex)
			.Select(entry => entry.Item)
			.ToList();

		// Returning here avoids the unload, reload, view refresh and sound when nothing would
		// move.
		if (HasSameOrder(currentItems, sortedItems))
		{
			AutoSortPlugin.Log("Skipped sort: container is already ordered.");
			return;
		}

		AutoSortPlugin.Log("Sorting " + currentItems.Count + " items in container '" + container.name + "'.");

		// Every item is unloaded before any is reloaded, so the reload pass follows sortedItems
		// order from start to end.
		foreach (Item item in currentItems)
		{
			container.UnloadItem(item, null);
		}

		foreach (Item item in sortedItems)
		{
			container.LoadItem(item);
		}

		camera.RepopulateContainer();
		camera.PlayBackpackSound();
	}

	/// <summary>
	/// Only immediate children of the container's transform are read, in sibling order, and
	/// children without an Item component are skipped.
	/// </summary>
	private static List<Item> GetDirectContainerItems(Container container)
	{
		List<Item> items = new List<Item>(container.transform.childCount);

		for (int i = 0; i < container.transform.childCount; i++)
		{
			Transform child = container.transform.GetChild(i);
			if (child == null)
			{
				continue;
			}

			Item item = child.GetComponent<Item>();
			if (item != null)
			{
				items.Add(item);
			}
		}

		return items;
	}

	/// <summary>
	/// A null item or empty id ranks 3, the same as any item not in the three tool sets.
	/// </summary>
	private static int GetToolPriority(Item item)
	{
		string itemId = item?.id;
		if (string.IsNullOrEmpty(itemId))
		{
			return 3;
		}

		if (CuttingToolIds.Contains(itemId))
		{
			return 0;
		}

		if (HammeringToolIds.Contains(itemId))
		{
			return 1;
		}

		if (MultiToolIds.Contains(itemId))
		{
			return 2;
		}

		return 3;
	}

	/// <summary>
	/// Example: tags " wood", "tool" and "" give "tool|wood", since blank tags are dropped and the
	/// rest are trimmed and sorted ordinally; items without stats or tags get the empty key and
	/// sort first within their rank.
	/// </summary>
	private static string BuildTagGroupKey(Item item)
	{
		ItemInfo itemStats = item?.Stats;
		if (itemStats == null)
		{
			return string.Empty;
		}

		string[] tags = itemStats.GetTags();
		if (tags == null || tags.Length == 0)
		{
			return string.Empty;
		}

		return string.Join("|", tags
			.Where(tag => !string.IsNullOrWhiteSpace(tag))
			.Select(tag => tag.Trim())
			.OrderBy(tag => tag, StringComparer.Ordinal));
	}

	/// <summary>
	/// Compares position by position, so the same items in a different order count as changed.
	/// </summary>
	private static bool HasSameOrder(IReadOnlyList<Item> current, IReadOnlyList<Item> sorted)
	{
		if (current.Count != sorted.Count)
		{
			return false;
		}

		for (int i = 0; i < current.Count; i++)
		{
			if (current[i] != sorted[i])
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Pairs each item with its position before sorting, giving the final tiebreak.
	/// </summary>
	private readonly struct IndexedItem
	{
		public IndexedItem(Item item, int originalIndex)
		{
			Item = item;
			OriginalIndex = originalIndex;
		}

		public Item Item { get; }

		public int OriginalIndex { get; }
	}
}
