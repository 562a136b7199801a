/*
 * Rewrites the ground-glass collision handler so its fixed store of 5 shrapnel becomes a rolled
 * glass count on the limb.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace ShrapnelVariants
{
	[HarmonyPatch(typeof(GroundGlass), "OnCollisionEnter2D")]
	internal static class GroundGlassPatch
	{
		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		{
			return ShrapnelTranspilers.ReplaceFixedAssignment(instructions, "AddGroundGlass");
		}
	}
}
