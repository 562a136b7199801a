/*
 * Keeps, for each limb, a list with one visual category per shrapnel piece, in order. Hooks append
 * to it as shrapnel is added, and the minigame patch reads it to pick sprites and writes back what
 * remains. Missing entries are filled with random categories.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ShrapnelVariants
{
	internal static class ShrapnelState
	{
		private static readonly Dictionary<Limb, List<ShrapnelVisualCategory>> CategoriesByLimb = new Dictionary<Limb, List<ShrapnelVisualCategory>>();

		/// <summary>
		/// Raises limb.shrapnel and appends the same number of rolled categories, keeping the list
		/// in step with the count.
		/// </summary>
		public static void ApplyProfile(Limb limb, ShrapnelProfile profile)
		{
			if (!limb)
			{
				return;
			}
			int count = profile.RollCount();
			limb.shrapnel += count;
			List<ShrapnelVisualCategory> categories = GetOrCreateList(limb);
			for (int i = 0; i < count; i++)
			{
				categories.Add(profile.RollCategory());
			}
		}

		/// <summary>
		/// Drops categories from the end down to count; a count of zero or less removes the limb's
		/// entry.
		/// </summary>
		public static void TrimToCount(Limb limb, int count)
		{
			if (!limb)
			{
				return;
			}
			if (count <= 0)
			{
				CategoriesByLimb.Remove(limb);
				return;
			}
			if (!CategoriesByLimb.TryGetValue(limb, out List<ShrapnelVisualCategory> categories))
			{
				return;
			}
			if (categories.Count > count)
			{
				categories.RemoveRange(count, categories.Count - count);
			}
			if (categories.Count == 0)
			{
				CategoriesByLimb.Remove(limb);
			}
		}

		public static void SetVisuals(Limb limb, List<ShrapnelVisualCategory> categories)
		{
			if (!limb)
			{
				return;
			}
			if (categories == null || categories.Count == 0)
			{
				CategoriesByLimb.Remove(limb);
				return;
			}
			// Stores a copy, so later changes to the caller's list do not reach the stored list.
			CategoriesByLimb[limb] = new List<ShrapnelVisualCategory>(categories);
		}

		/// <summary>
		/// Pads the stored list with random categories, or cuts it from the end, until it holds
		/// exactly count entries, then returns a copy. The stored list itself is changed.
		/// </summary>
		public static List<ShrapnelVisualCategory> GetVisuals(Limb limb, int count)
		{
			if (!limb)
			{
				return new List<ShrapnelVisualCategory>(count);
			}
			List<ShrapnelVisualCategory> categories = GetOrCreateList(limb);
			while (categories.Count < count)
			{
				categories.Add(ChooseFallbackCategory());
			}
			if (categories.Count > count)
			{
				categories.RemoveRange(count, categories.Count - count);
			}
			return new List<ShrapnelVisualCategory>(categories);
		}

		public static Sprite ResolveSprite(ShrapnelVisualCategory category, Sprite original)
		{
			switch (category)
			{
			case ShrapnelVisualCategory.Metal:
				if (!Plugin.MetalSprite)
				{
					return original;
				}
				return Plugin.MetalSprite;
			case ShrapnelVisualCategory.Glass:
				if (!Plugin.GlassSprite)
				{
					return original;
				}
				return Plugin.GlassSprite;
			case ShrapnelVisualCategory.Wood:
				return original;
			default:
				return original;
			}
		}

		private static List<ShrapnelVisualCategory> GetOrCreateList(Limb limb)
		{
			if (!CategoriesByLimb.TryGetValue(limb, out List<ShrapnelVisualCategory> categories))
			{
				categories = new List<ShrapnelVisualCategory>();
				CategoriesByLimb[limb] = categories;
			}
			return categories;
		}

		/// <summary>
		/// Range(0, 3) yields 0, 1 or 2 with equal odds, so each category is picked a third of the
		/// time.
		/// </summary>
		private static ShrapnelVisualCategory ChooseFallbackCategory()
		{
			switch (UnityEngine.Random.Range(0, 3))
			{
			case 1:
				return ShrapnelVisualCategory.Metal;
			case 2:
				return ShrapnelVisualCategory.Glass;
			default:
				return ShrapnelVisualCategory.Wood;
			}
		}
	}
}
