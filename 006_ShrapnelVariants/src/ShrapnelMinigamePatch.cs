/*
 * Adapts the game's shrapnel-removal minigame to the rolled pieces. After Start, a postfix copies
 * piece objects until there is one per shrapnel, scatters the visible pieces, gives each the
 * sprite of its recorded category and stores piece-category pairs in SessionVisuals. After each
 * Update, a second postfix writes the categories of pieces still below the removal line back to
 * ShrapnelState. Start must run first, because Update does nothing for an instance without a
 * stored session.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ShrapnelVariants
{
	[HarmonyPatch(typeof(ShrapnelMinigame), "Start")]
	internal static class ShrapnelMinigameStartPatch
	{
		/// <summary>
		/// Keyed by minigame instance. An entry is removed once the limb's shrapnel reaches zero, or
		/// at the next start once its minigame was closed and destroyed.
		/// </summary>
		internal static readonly Dictionary<ShrapnelMinigame, List<(RectTransform, ShrapnelVisualCategory)>> SessionVisuals = new Dictionary<ShrapnelMinigame, List<(RectTransform, ShrapnelVisualCategory)>>();

		private static readonly AccessTools.FieldRef<ShrapnelMinigame, List<RectTransform>> ObjectsRef = AccessTools.FieldRefAccess<ShrapnelMinigame, List<RectTransform>>("objects");

		private static readonly AccessTools.FieldRef<ShrapnelMinigame, Limb> LimbRef = AccessTools.FieldRefAccess<ShrapnelMinigame, Limb>("limb");

		private static void Postfix(ShrapnelMinigame __instance)
		{
			if (!Minigame.game?.spawnedMiniGame)
			{
				return;
			}
			Limb limb = LimbRef(__instance);
			List<RectTransform> objects = ObjectsRef(__instance);
			if (limb == null || objects == null || objects.Count == 0)
			{
				return;
			}
			// These counts are taken before any copies exist, so they describe the game's own
			// pieces. Hidden pieces sit at the front of the list: with 3 pieces and 2 shrapnel,
			// index 0 is hidden and indexes 1 and 2 are visible.
			int templateCount = objects.Count;
			int templateVisibleCount = Math.Min(templateCount, limb.shrapnel);
			int templateHiddenCount = Math.Max(0, templateCount - templateVisibleCount);
			// With more shrapnel than pieces, copies are appended and every piece is visible: 3
			// pieces and 5 shrapnel give 5 visible and 0 hidden.
			EnsureAllPiecesExist(objects, limb.shrapnel);
			int visibleCount = Math.Min(objects.Count, limb.shrapnel);
			int hiddenCount = Math.Max(0, objects.Count - visibleCount);
			RedistributeVisiblePieces(objects, hiddenCount, visibleCount, templateHiddenCount, templateVisibleCount);
			// GetVisuals returns exactly visibleCount categories, so the index i - hiddenCount
			// stays in range.
			List<ShrapnelVisualCategory> categories = ShrapnelState.GetVisuals(limb, visibleCount);
			List<(RectTransform, ShrapnelVisualCategory)> session = new List<(RectTransform, ShrapnelVisualCategory)>(visibleCount);
			for (int i = hiddenCount; i < objects.Count; i++)
			{
				Image image = objects[i].GetComponent<Image>();
				if (image)
				{
					ShrapnelVisualCategory category = categories[i - hiddenCount];
					image.sprite = ShrapnelState.ResolveSprite(category, image.sprite);
					session.Add((objects[i], category));
				}
			}
			// Keys are copied first because entries are removed during the loop; the Unity null
			// check finds minigames that were destroyed.
			foreach (ShrapnelMinigame closed in new List<ShrapnelMinigame>(SessionVisuals.Keys))
			{
				if (!closed)
				{
					SessionVisuals.Remove(closed);
				}
			}
			SessionVisuals[__instance] = session;
		}

		/// <summary>
		/// Copies the original pieces in turn: with 3 originals and a target of 5, the fourth piece
		/// copies piece 0 and the fifth copies piece 1. Each copy takes its template's sibling
		/// index, which puts it just before the template in drawing order, and lands within 20
		/// units of it.
		/// </summary>
		private static void EnsureAllPiecesExist(List<RectTransform> objects, int targetCount)
		{
			if (targetCount <= objects.Count)
			{
				return;
			}
			int templateCount = objects.Count;
			while (objects.Count < targetCount)
			{
				RectTransform template = objects[objects.Count % templateCount];
				GameObject copy = UnityEngine.Object.Instantiate(template.gameObject, template.parent);
				copy.name = string.Format("{0}_extra_{1}", template.gameObject.name, objects.Count);
				RectTransform copyTransform = copy.GetComponent<RectTransform>();
				copyTransform.SetSiblingIndex(template.GetSiblingIndex());
				copyTransform.position = template.position + (Vector3)(UnityEngine.Random.insideUnitCircle * 20f);
				copyTransform.localScale = template.localScale;
				objects.Add(copyTransform);
			}
		}

		/// <summary>
		/// Places each visible piece at random inside the box around the game's own visible pieces,
		/// widened by 15 horizontally and 10 vertically. Copies come after the originals in the
		/// list, so the box measures only originals.
		/// </summary>
		private static void RedistributeVisiblePieces(List<RectTransform> objects, int hiddenCount, int visibleCount, int templateHiddenCount, int templateVisibleCount)
		{
			if (visibleCount <= 0 || templateVisibleCount <= 0)
			{
				return;
			}
			float minX = float.MaxValue;
			float maxX = float.MinValue;
			float minY = float.MaxValue;
			float maxY = float.MinValue;
			for (int i = templateHiddenCount; i < templateHiddenCount + templateVisibleCount; i++)
			{
				Vector2 position = objects[i].anchoredPosition;
				minX = Mathf.Min(minX, position.x);
				maxX = Mathf.Max(maxX, position.x);
				minY = Mathf.Min(minY, position.y);
				maxY = Mathf.Max(maxY, position.y);
			}
			float paddingX = 15f;
			float paddingY = 10f;
			float left = minX - paddingX;
			float right = maxX + paddingX;
			float bottom = minY - paddingY;
			float top = maxY + paddingY;
			for (int i = hiddenCount; i < hiddenCount + visibleCount; i++)
			{
				objects[i].anchoredPosition = new Vector2(UnityEngine.Random.Range(left, right), UnityEngine.Random.Range(bottom, top));
			}
		}
	}

	[HarmonyPatch(typeof(ShrapnelMinigame), "Update")]
	internal static class ShrapnelMinigameUpdatePatch
	{
		private static readonly AccessTools.FieldRef<ShrapnelMinigame, List<RectTransform>> ObjectsRef = AccessTools.FieldRefAccess<ShrapnelMinigame, List<RectTransform>>("objects");

		private static readonly AccessTools.FieldRef<ShrapnelMinigame, Limb> LimbRef = AccessTools.FieldRefAccess<ShrapnelMinigame, Limb>("limb");

		/// <summary>
		/// Pieces whose anchored y is 35 or more are left out, so the stored list shrinks as pieces
		/// leave; the entry is dropped once the limb has no shrapnel.
		/// </summary>
		private static void Postfix(ShrapnelMinigame __instance)
		{
			Limb limb = LimbRef(__instance);
			List<RectTransform> objects = ObjectsRef(__instance);
			if (!limb || objects == null || !ShrapnelMinigameStartPatch.SessionVisuals.TryGetValue(__instance, out List<(RectTransform, ShrapnelVisualCategory)> session))
			{
				return;
			}
			List<ShrapnelVisualCategory> remaining = new List<ShrapnelVisualCategory>(Math.Max(0, limb.shrapnel));
			for (int i = 0; i < session.Count; i++)
			{
				RectTransform piece = session[i].Item1;
				if (piece && piece.anchoredPosition.y < 35f)
				{
					remaining.Add(session[i].Item2);
				}
			}
			ShrapnelState.SetVisuals(limb, remaining);
			if (limb.shrapnel == 0)
			{
				ShrapnelMinigameStartPatch.SessionVisuals.Remove(__instance);
			}
		}
	}
}
