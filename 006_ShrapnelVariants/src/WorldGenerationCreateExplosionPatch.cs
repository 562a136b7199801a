/*
 * Replaces the shrapnel block of the world's explosion routine with a chance roll whose profile is
 * picked from the call stack.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace ShrapnelVariants
{
	[HarmonyPatch(typeof(WorldGeneration), "CreateExplosion")]
	internal static class WorldGenerationCreateExplosionPatch
	{
		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		{
			return ShrapnelTranspilers.ReplaceExplosionBlock(instructions);
		}
	}
}
