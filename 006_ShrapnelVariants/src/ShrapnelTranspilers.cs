/*
 * Rewrites the IL of game methods so that stores to Limb.shrapnel call ShrapnelHooks instead. Each
 * rewrite acts on its first match only, edits the instructions in place and stops; with no match,
 * the method is returned unchanged. Instructions are edited rather than replaced where possible,
 * so any labels on them stay valid.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ShrapnelVariants
{
	internal static class ShrapnelTranspilers
	{
		private static readonly FieldInfo LimbShrapnelField = AccessTools.Field(typeof(Limb), "shrapnel");

		private static readonly MethodInfo LimbHasShrapnelGetter = AccessTools.PropertyGetter(typeof(Limb), "hasShrapnel");

		private static readonly MethodInfo MathMaxMethod = AccessTools.Method(typeof(Math), "Max", new Type[] { typeof(int), typeof(int) });

		/// <summary>
		/// Matches a store of the constant 5. The constant becomes a no-op and the store becomes a
		/// call, so the limb already on the stack is the helper's only argument.
		/// </summary>
		public static IEnumerable<CodeInstruction> ReplaceFixedAssignment(IEnumerable<CodeInstruction> instructions, string helperName)
		{
			List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
			MethodInfo helper = AccessTools.Method(typeof(ShrapnelHooks), helperName);
			for (int i = 1; i < codes.Count; i++)
			{
				if (IsShrapnelStore(codes[i]) && LoadsInt(codes[i - 1], 5))
				{
					codes[i - 1].opcode = OpCodes.Nop;
					codes[i - 1].operand = null;
					codes[i].opcode = OpCodes.Call;
					codes[i].operand = helper;
					break;
				}
			}
			return codes;
		}

		/// <summary>
		/// Only stores preceded by a constant 5 count: the first one calls the first helper, the
		/// next one calls the second, and any other shrapnel stores are skipped.
		/// </summary>
		public static IEnumerable<CodeInstruction> ReplaceSequentialAssignments(IEnumerable<CodeInstruction> instructions, string firstHelperName, string secondHelperName)
		{
			List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
			MethodInfo firstHelper = AccessTools.Method(typeof(ShrapnelHooks), firstHelperName);
			MethodInfo secondHelper = AccessTools.Method(typeof(ShrapnelHooks), secondHelperName);
			bool firstReplaced = false;
			for (int i = 1; i < codes.Count; i++)
			{
				if (!IsShrapnelStore(codes[i]))
				{
					continue;
				}
				if (LoadsInt(codes[i - 1], 5) && !firstReplaced)
				{
					codes[i - 1].opcode = OpCodes.Nop;
					codes[i - 1].operand = null;
					codes[i].opcode = OpCodes.Call;
					codes[i].operand = firstHelper;
					firstReplaced = true;
				}
				else if (LoadsInt(codes[i - 1], 5))
				{
					// Keeps the 5 as the ignored middle argument and pushes this object's explosion
					// parameters after it, so the stack becomes limb, 5, parameters, matching the
					// helper's parameters.
					codes.InsertRange(i, new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(CustomItemBehaviour), "explosionParams")) });
					// The two inserted instructions push the original store to index i + 2.
					codes[i + 2].opcode = OpCodes.Call;
					codes[i + 2].operand = secondHelper;
					break;
				}
			}
			return codes;
		}

		/// <summary>
		/// Before the Math.Max call, the stack holds the limb and both arguments. The call becomes
		/// a pop and a second pop is inserted after it, which leaves the limb for the helper that
		/// replaces the store.
		/// </summary>
		public static IEnumerable<CodeInstruction> ReplaceSyringeAssignment(IEnumerable<CodeInstruction> instructions)
		{
			List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
			MethodInfo helper = AccessTools.Method(typeof(ShrapnelHooks), "AddSyringe");
			for (int i = 0; i < codes.Count - 1; i++)
			{
				if (CallsMethod(codes[i], MathMaxMethod) && IsShrapnelStore(codes[i + 1]))
				{
					codes[i].opcode = OpCodes.Pop;
					codes[i].operand = null;
					codes.Insert(i + 1, new CodeInstruction(OpCodes.Pop));
					codes[i + 2].opcode = OpCodes.Call;
					codes[i + 2].operand = helper;
					break;
				}
			}
			return codes;
		}

		/// <summary>
		/// Replaces everything from the instruction before the first hasShrapnel call through the
		/// next shrapnel store. The replacement is that instruction again, a constant 0 for the
		/// ignored argument, the method's first argument as the explosion parameters, and a call to
		/// AddExplosion. When no store follows, the method is left unchanged.
		/// </summary>
		public static IEnumerable<CodeInstruction> ReplaceExplosionBlock(IEnumerable<CodeInstruction> instructions)
		{
			List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
			MethodInfo helper = AccessTools.Method(typeof(ShrapnelHooks), "AddExplosion");
			for (int i = 1; i < codes.Count; i++)
			{
				if (!CallsMethod(codes[i], LimbHasShrapnelGetter))
				{
					continue;
				}
				int start = i - 1;
				int end = -1;
				for (int j = i + 1; j < codes.Count; j++)
				{
					if (IsShrapnelStore(codes[j]))
					{
						end = j;
						break;
					}
				}
				if (end < 0)
				{
					break;
				}
				List<CodeInstruction> replacement = new List<CodeInstruction>
				{
					CloneWithoutLabels(codes[start]),
					new CodeInstruction(OpCodes.Ldc_I4_0),
					new CodeInstruction(OpCodes.Ldarg_0),
					new CodeInstruction(OpCodes.Call, helper)
				};
				// The labels of the removed first instruction move to its copy, so branches into
				// the block still land on it.
				replacement[0].labels.AddRange(codes[start].labels);
				codes.RemoveRange(start, end - start + 1);
				codes.InsertRange(start, replacement);
				break;
			}
			return codes;
		}

		private static CodeInstruction CloneWithoutLabels(CodeInstruction instruction)
		{
			return new CodeInstruction(instruction.opcode, instruction.operand);
		}

		/// <summary>
		/// Accepts both call and callvirt, since either can invoke the method.
		/// </summary>
		private static bool CallsMethod(CodeInstruction instruction, MethodInfo method)
		{
			if (instruction.opcode != OpCodes.Callvirt && instruction.opcode != OpCodes.Call)
			{
				return false;
			}
			return Equals(instruction.operand, method);
		}

		private static bool IsShrapnelStore(CodeInstruction instruction)
		{
			return instruction.opcode == OpCodes.Stfld && Equals(instruction.operand, LimbShrapnelField);
		}

		/// <summary>
		/// Checks every IL form of an int constant: the short opcodes for -1 to 8, ldc.i4.s with an
		/// sbyte operand, and ldc.i4 with an int operand.
		/// </summary>
		private static bool LoadsInt(CodeInstruction instruction, int value)
		{
			if (instruction.opcode == OpCodes.Ldc_I4_M1)
			{
				return value == -1;
			}
			if (instruction.opcode == OpCodes.Ldc_I4_0)
			{
				return value == 0;
			}
			if (instruction.opcode == OpCodes.Ldc_I4_1)
			{
				return value == 1;
			}
			if (instruction.opcode == OpCodes.Ldc_I4_2)
			{
				return value == 2;
			}
			if (instruction.opcode == OpCodes.Ldc_I4_3)
			{
				return value == 3;
			}
			if (instruction.opcode == OpCodes.Ldc_I4_4)
			{
				return value == 4;
			}
			if (instruction.opcode == OpCodes.Ldc_I4_5)
			{
				return value == 5;
			}
			if (instruction.opcode == OpCodes.Ldc_I4_6)
			{
				return value == 6;
			}
			if (instruction.opcode == OpCodes.Ldc_I4_7)
			{
				return value == 7;
			}
			if (instruction.opcode == OpCodes.Ldc_I4_8)
			{
				return value == 8;
			}
			if (instruction.opcode == OpCodes.Ldc_I4_S)
			{
				return (sbyte)instruction.operand == value;
			}
			return instruction.opcode == OpCodes.Ldc_I4 && (int)instruction.operand == value;
		}
	}
}
