/*
 * Receives the calls that the transpilers put in place of the game's shrapnel stores. Each call
 * adds a rolled number of pieces to the limb through ShrapnelState; explosions first roll their
 * chance and then pick a profile from the call stack.
 */
using System.Diagnostics;
using System.Reflection;

namespace ShrapnelVariants
{
	internal static class ShrapnelHooks
	{
		public static void AddGroundGlass(Limb limb)
		{
			ShrapnelState.ApplyProfile(limb, ShrapnelProfiles.GroundGlass);
		}

		public static void AddLightbulb(Limb limb)
		{
			ShrapnelState.ApplyProfile(limb, ShrapnelProfiles.Lightbulb);
		}

		public static void AddBullet(Limb limb)
		{
			ShrapnelState.ApplyProfile(limb, ShrapnelProfiles.Bullet);
		}

		public static void AddSyringe(Limb limb)
		{
			ShrapnelState.ApplyProfile(limb, ShrapnelProfiles.Syringe);
		}

		/// <summary>
		/// The int parameter only absorbs the constant the original store had pushed, which keeps
		/// the stack shape. Shrapnel is added only when Random.value falls below shrapnelChance, so
		/// a chance of 0.25 adds it about one time in four.
		/// </summary>
		public static void AddExplosion(Limb limb, int ignoredOriginalAssignment, ExplosionParams param)
		{
			if (!limb || param == null || param.shrapnelChance <= 0f)
			{
				return;
			}
			if (UnityEngine.Random.value >= param.shrapnelChance)
			{
				return;
			}
			ShrapnelState.ApplyProfile(limb, ResolveExplosionProfile());
		}

		/// <summary>
		/// Walks frames from the innermost outward and returns the profile of the first known
		/// caller, matched by type and method name. With no match it uses the mixed generic
		/// profile.
		/// </summary>
		private static ShrapnelProfile ResolveExplosionProfile()
		{
			StackTrace stackTrace = new StackTrace();
			for (int i = 0; i < stackTrace.FrameCount; i++)
			{
				MethodBase method = stackTrace.GetFrame(i)?.GetMethod();
				if (method == null)
				{
					continue;
				}
				string typeName = method.DeclaringType?.Name;
				string methodName = method.Name;
				if (typeName == "MineScript" && (methodName == "Update" || methodName == "OnDestroy"))
				{
					return ShrapnelProfiles.MineExplosion;
				}
				if (typeName == "CustomItemBehaviour" && methodName == "DynamiteExplode")
				{
					return ShrapnelProfiles.DynamiteExplosion;
				}
				if (typeName == "TurretScript" && methodName == "Update")
				{
					return ShrapnelProfiles.TurretExplosion;
				}
			}
			return ShrapnelProfiles.GenericExplosion;
		}
	}
}
