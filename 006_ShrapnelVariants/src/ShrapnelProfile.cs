/*
 * Describes one shrapnel source as an inclusive count range plus a weighted list of categories,
 * and rolls both with Unity's random generator; ShrapnelProfiles holds the fixed profile for each
 * source.
 */
namespace ShrapnelVariants
{
	internal sealed class ShrapnelProfile
	{
		public ShrapnelProfile(int minCountInclusive, int maxCountInclusive, params (ShrapnelVisualCategory, float)[] distribution)
		{
			MinCountInclusive = minCountInclusive;
			MaxCountInclusive = maxCountInclusive;
			Distribution = distribution;
		}

		public int MinCountInclusive { get; }

		public int MaxCountInclusive { get; }

		public (ShrapnelVisualCategory, float)[] Distribution { get; }

		/// <summary>
		/// Unity's integer Range excludes its maximum, hence the +1: a range of 4 to 5 calls
		/// Range(4, 6), which returns 4 or 5.
		/// </summary>
		public int RollCount()
		{
			return UnityEngine.Random.Range(MinCountInclusive, MaxCountInclusive + 1);
		}

		/// <summary>
		/// Adds up weights in order until the total reaches the roll: for the mine profile, a roll
		/// of 0.85 passes Metal at 0.8 and lands on Wood at 1.0. The last entry is taken whatever
		/// the roll, so thirds that sum slightly below 1 still match; Wood is returned only for an
		/// empty list.
		/// </summary>
		public ShrapnelVisualCategory RollCategory()
		{
			float roll = UnityEngine.Random.value;
			float cumulative = 0f;
			for (int i = 0; i < Distribution.Length; i++)
			{
				cumulative += Distribution[i].Item2;
				if (roll <= cumulative || i == Distribution.Length - 1)
				{
					return Distribution[i].Item1;
				}
			}
			return ShrapnelVisualCategory.Wood;
		}
	}

	internal static class ShrapnelProfiles
	{
		public static readonly ShrapnelProfile GroundGlass = new ShrapnelProfile(3, 5, (ShrapnelVisualCategory.Glass, 1f));

		public static readonly ShrapnelProfile Lightbulb = new ShrapnelProfile(2, 4, (ShrapnelVisualCategory.Glass, 1f));

		public static readonly ShrapnelProfile Bullet = new ShrapnelProfile(4, 5, (ShrapnelVisualCategory.Metal, 1f));

		public static readonly ShrapnelProfile MineExplosion = new ShrapnelProfile(4, 5, (ShrapnelVisualCategory.Metal, 0.8f), (ShrapnelVisualCategory.Wood, 0.2f));

		public static readonly ShrapnelProfile DynamiteExplosion = new ShrapnelProfile(4, 5, (ShrapnelVisualCategory.Wood, 1f));

		public static readonly ShrapnelProfile TurretExplosion = new ShrapnelProfile(4, 5, (ShrapnelVisualCategory.Metal, 0.9f), (ShrapnelVisualCategory.Wood, 0.1f));

		public static readonly ShrapnelProfile GenericExplosion = new ShrapnelProfile(4, 5, (ShrapnelVisualCategory.Wood, 1f / 3f), (ShrapnelVisualCategory.Glass, 1f / 3f), (ShrapnelVisualCategory.Metal, 1f / 3f));

		public static readonly ShrapnelProfile Syringe = new ShrapnelProfile(1, 1, (ShrapnelVisualCategory.Metal, 1f));
	}
}
