/*
 * Harmony prefix that raises one energy gain from 30 to 50 before AddGaugeValue.Run executes. It
 * applies only when three things hold: the operation's amount is 30, its gauge's object is named
 * LivingArmor, and the operation sits under a transform named "Switch". Install must be called
 * with a Harmony instance before anything changes. The field accessors are created on first use
 * and cached in static fields. The prefix writes the field in place, so a later Run on the same
 * instance reads 50, fails the 30 check and is not rewritten twice.
 */
using System;
using System.Reflection;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using Characters.Operations.Gauge;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZalmeZo
{
	internal static class Patch_LivingArmor1_SwapEnergy
	{
		internal const float Gain = 50f;

		/// <summary>
		/// Only amounts within 0.01 of this value are rewritten.
		/// </summary>
		private const float Origin = 30f;

		/// <summary>
		/// By-ref accessor to the private _amount field, so assigning through it changes the
		/// instance itself.
		/// </summary>
		private static AccessTools.FieldRef<AddGaugeValue, float> _amountRef;

		private static AccessTools.FieldRef<AddGaugeValue, ValueGauge> _gaugeRef;

		/// <summary>
		/// Counts replacements; the message branch below runs only for the first six.
		/// </summary>
		private static int _log;

		private static int _err;

		/// <summary>
		/// Returns void, so the original Run always executes afterward with whatever amount is left
		/// in the field.
		/// </summary>
		internal static void Prefix(AddGaugeValue __instance)
		{
			try
			{
				if (__instance == null)
				{
					return;
				}
				if (_amountRef == null)
				{
					_amountRef = AccessTools.FieldRefAccess<AddGaugeValue, float>("_amount");
				}
				// For example, 30.005 passes this check, but 50 (already rewritten) or 15 skips
				// the rewrite.
				if (!(Mathf.Abs(_amountRef(__instance) - Origin) > 0.01f))
				{
					if (_gaugeRef == null)
					{
						_gaugeRef = AccessTools.FieldRefAccess<AddGaugeValue, ValueGauge>("_gaugeWithValue");
					}
					ValueGauge gauge = _gaugeRef(__instance);
					if (!(gauge == null || gauge.gameObject == null) && IsLivingArmor1(gauge.gameObject.name) && UnderSwitch(__instance.transform))
					{
						_amountRef(__instance) = Gain;
						if (_log++ < 6)
						{
							D.Dbg("[LA1S] 替换回能 +30 → +" + Gain.ToString("0") + "（当前能量 " + gauge.currentValue.ToString("0") + " / " + gauge.maxValue.ToString("0") + "）");
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Exceptions are swallowed so Run still proceeds; only the first three reach the
				// error branch.
				if (_err++ < 3)
				{
					D.Err("[LA1S] 异常：" + ex.Message);
				}
			}
		}

		/// <summary>
		/// Unity names instantiated copies with a "(Clone)" suffix, so "LivingArmor(Clone)" becomes
		/// "LivingArmor" here; the exact comparison rejects "LivingArmor_2".
		/// </summary>
		private static bool IsLivingArmor1(string n)
		{
			if (string.IsNullOrEmpty(n))
			{
				return false;
			}
			int idx = n.IndexOf("(Clone)", StringComparison.Ordinal);
			if (idx >= 0)
			{
				n = n.Substring(0, idx).Trim();
			}
			return n == "LivingArmor";
		}

		/// <summary>
		/// Checks t itself plus at most 11 ancestors, stopping early at the root.
		/// </summary>
		private static bool UnderSwitch(Transform t)
		{
			for (int i = 0; i < 12 && t != null; i++, t = t.parent)
			{
				if (string.Equals(t.name, "Switch", StringComparison.Ordinal))
				{
					return true;
				}
			}
			return false;
		}

		internal static void Install(Harmony h)
		{
			try
			{
				// Targets the parameterless Run overload; if it or Prefix is not found, nothing is
				// patched.
				MethodInfo run = AccessTools.Method(typeof(AddGaugeValue), "Run", Type.EmptyTypes, null);
				MethodInfo pre = typeof(Patch_LivingArmor1_SwapEnergy).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic);
				if (run == null || pre == null)
				{
					D.Err("[LA1S] 缺件 —— 替换回能 +50 未安装（run=" + (run != null) + ", pre=" + (pre != null) + "）");
					return;
				}
				h.Patch(run, new HarmonyMethod(pre), null, null, null, null);
				D.Line("[PATCHED] AddGaugeValue::Run —— 灵魂武装替换回能 +30 → +50");
			}
			catch (Exception ex)
			{
				D.Err("[LA1S] 安装失败：" + ex);
			}
		}
	}
}
