/*
 * Rewrites the syringe minigame's update so its Math.Max shrapnel store becomes one added metal
 * piece.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace ShrapnelVariants
{
	[HarmonyPatch(typeof(SyringeMinigame), "Update")]
	internal static class SyringeMinigamePatch
	{
		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		{
			return ShrapnelTranspilers.ReplaceSyringeAssignment(instructions);
		}
	}
}
