/*
 * Turns a half mark stack from a swap sweep into a full stack. The prefix on
 * AddMarkStack.Run(Character) acts only when the operation's _count is about 0.5 and it can link
 * the operation to a SweepAttack whose HitInfo motion type is Swap. It then writes 1 back into the
 * operation instance itself. That change stays on the instance, so every later Run on that
 * instance adds 1 and the 0.5 check no longer matches.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Operations;
using Characters.Operations.Attack;
using HarmonyLib;
using UnityEngine;
namespace ZalmeZo {
	internal static class Patch_Samurai2_SwapSlashMark {
		private const float Half = 0.5f;

		private const float Full = 1f;

		/// <summary>
		/// Read and written as a boxed float, so the field must really be a float.
		/// </summary>
		private static FieldInfo _fCount;

		private static int _log;

		private static int _err;

		internal static void Install(Harmony h)
		{
			try
			{
				_fCount = AccessTools.Field(typeof(AddMarkStack), "_count");
				if (_fCount == null)
				{
					D.Err("[S2MARK] 取不到 AddMarkStack._count —— 替换斩击印记未安装");
					return;
				}
				MethodInfo run = AccessTools.Method(typeof(AddMarkStack), "Run", new Type[1] { typeof(Character) }, null);
				if (run == null)
				{
					D.Err("[S2MARK] 找不到 AddMarkStack::Run(Character) —— 未安装");
					return;
				}
				h.Patch(run, new HarmonyMethod(AccessTools.Method(typeof(Patch_Samurai2_SwapSlashMark), "Prefix", null, null)), null, null, null, null);
				D.Line("[S2MARK][PATCHED] Operations.AddMarkStack::Run（真·武士替换斩击每刀 → 印记 0.5 抬到 1 层）");
			}
			catch (Exception ex)
			{
				D.Err("[S2MARK] Install 异常: " + ex);
			}
		}

		private static void Prefix(AddMarkStack __instance)
		{
			try
			{
				if (__instance == null)
				{
					return;
				}
				// A tolerance of 0.01 matches 0.49 to 0.51. Counts such as 1 or 0.25 pass through
				// unchanged, and so does any instance that this prefix has already raised.
				if (Math.Abs((float)_fCount.GetValue(__instance) - Half) > 0.01f)
				{
					return;
				}
				OperationRunner operationRunner = FindSwapRunner(__instance);
				if (operationRunner == null)
				{
					return;
				}
				// Because this runs as a prefix, the original Run already uses the new count on
				// this same hit.
				_fCount.SetValue(__instance, 1f);
				if (_log++ < 5)
				{
					D.Dbg("[S2MARK] 替换斩击命中（实体 " + operationRunner.name + "）→ 印记由 0.5 抬到 1 层（已写回该操作实例，之后每刀 +1）");
				}
			}
			catch (Exception ex)
			{
				if (_err++ < 3)
				{
					D.Err("[S2MARK] Prefix 异常: " + ex.Message);
				}
			}
		}

		/// <summary>
		/// Requires an OperationRunner ancestor. If a SweepAttack is itself an ancestor of op, that
		/// sweep alone decides the result. Otherwise it scans every SweepAttack under the runner,
		/// inactive ones included, and accepts the runner if any of them is a Swap.
		/// </summary>
		private static OperationRunner FindSwapRunner(AddMarkStack op)
		{
			OperationRunner runner = op.GetComponentInParent<OperationRunner>();
			if (runner == null)
			{
				return null;
			}
			SweepAttack sweep = op.GetComponentInParent<SweepAttack>();
			if (sweep != null)
			{
				if (!IsSwap(sweep))
				{
					return null;
				}
				return runner;
			}
			SweepAttack[] sweeps = runner.GetComponentsInChildren<SweepAttack>(true);
			foreach (SweepAttack sweepAttack in sweeps)
			{
				if (IsSwap(sweepAttack))
				{
					return runner;
				}
			}
			return null;
		}

		private static bool IsSwap(SweepAttack sweep)
		{
			if (sweep == null)
			{
				return false;
			}
			HitInfo hitInfo = sweep.hitInfo;
			return hitInfo != null && hitInfo.motionType == Damage.MotionType.Swap;
		}
	}
}
