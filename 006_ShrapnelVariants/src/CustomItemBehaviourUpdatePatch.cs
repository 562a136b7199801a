using System.Collections.Generic;
using HarmonyLib;

namespace ShrapnelVariants
{
	[HarmonyPatch(typeof(CustomItemBehaviour), "Update")]
	internal static class CustomItemBehaviourUpdatePatch
	{
		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		{
			// The first literal-5 store becomes the light-bulb roll; the second, a dynamite
			// explosion, becomes the explosion roll with this object's explosion parameters.
			return ShrapnelTranspilers.ReplaceSequentialAssignments(instructions, "AddLightbulb", "AddExplosion");
		}
	}
}
