/*
 * Rewrites the turret's shot so its fixed store of 5 shrapnel becomes a rolled count of metal
 * pieces.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace ShrapnelVariants
{
	[HarmonyPatch(typeof(TurretScript), "Shoot")]
	internal static class TurretShootPatch
	{
		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		{
			return ShrapnelTranspilers.ReplaceFixedAssignment(instructions, "AddBullet");
		}
	}
}
