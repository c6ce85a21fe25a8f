/*
 * Harmony prefix on Repeater.Run(Character) that replaces the Living Armor 2 swap energy gain with
 * one direct gauge set. It acts only when the repeater sits under a "Switch" transform and repeats
 * an AddGaugeValue whose gauge object is named LivingArmor_2. Before setting the gauge, it reads
 * swap and full state from Patch_LivingArmor2_StableFreeSkill. Afterward, it has the attacher
 * re-check the gauge, opens a free skill if the gauge ended full, and zeroes the repeater's
 * _times. It always returns true, so the original Run still executes with that count.
 */
using System;
using System.Reflection;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using Characters.Operations;
using Characters.Operations.Decorator;
using Characters.Operations.Gauge;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZalmeZo
{
	internal static class Patch_LivingArmor2_SwapInstantEnergy
	{
		internal const float Gain = 100f;

		/// <summary>
		/// Private fields reached by lazily created by-ref accessors, so _times can be assigned in
		/// place.
		/// </summary>
		private static AccessTools.FieldRef<Repeater, int> _timesRef;

		private static AccessTools.FieldRef<Repeater, CharacterOperation> _toRepeatRef;

		private static AccessTools.FieldRef<AddGaugeValue, ValueGauge> _gaugeOfAddRef;

		private static int _log;

		private static int _err;

		internal static bool Prefix(Repeater __instance)
		{
			try
			{
				if (__instance == null)
				{
					return true;
				}
				if (!UnderSwitch(__instance.transform))
				{
					return true;
				}
				if (_toRepeatRef == null)
				{
					_toRepeatRef = AccessTools.FieldRefAccess<Repeater, CharacterOperation>("_toRepeat");
				}
				// Any repeated operation other than AddGaugeValue leaves Run untouched.
				AddGaugeValue add = _toRepeatRef(__instance) as AddGaugeValue;
				if (add == null)
				{
					return true;
				}
				if (_gaugeOfAddRef == null)
				{
					_gaugeOfAddRef = AccessTools.FieldRefAccess<AddGaugeValue, ValueGauge>("_gaugeWithValue");
				}
				ValueGauge gauge = _gaugeOfAddRef(add);
				if (gauge == null || gauge.gameObject == null)
				{
					return true;
				}
				if (!IsLivingArmor2(gauge.gameObject.name))
				{
					return true;
				}
				if (_timesRef == null)
				{
					_timesRef = AccessTools.FieldRefAccess<Repeater, int>("_times");
				}
				// NotifySwap must come first, so the swap-grace checks in the other patch treat
				// the following weapon change as part of the swap.
				Patch_LivingArmor2_StableFreeSkill.NotifySwap();
				float currentValue = gauge.currentValue;
				// ConsumeStableAtSwap clears its flag, so it is read exactly once per swap.
				bool stable = Patch_LivingArmor2_StableFreeSkill.ConsumeStableAtSwap() || Patch_LivingArmor2_StableFreeSkill.LastFull;
				// A stable gauge stays at max; otherwise the gain is capped. For example, with max
				// 200, 40 becomes 140 and 150 becomes 200.
				float target = (stable ? gauge.maxValue : Mathf.Min(gauge.maxValue, currentValue + Gain));
				gauge.Set(target);
				try
				{
					Weapon weapon = gauge.GetComponentInParent<Weapon>();
					if (weapon != null)
					{
						Patch_LivingArmor2_StableFreeSkill.ForceStableCheck(weapon, gauge);
					}
				}
				catch
				{
				}
				// Reaching max, whether directly or through the cap, arms the free first skill in
				// the other patch.
				if (target >= gauge.maxValue)
				{
					Patch_LivingArmor2_StableFreeSkill.ArmFromSwap();
				}
				// Zeroing the repeat count happens after the gauge is set, so the original Run
				// still executes afterward but with a count of zero.
				_timesRef(__instance) = 0;
				if (_log++ < 12)
				{
					D.Dbg("[LA2S] 替换回能" + (stable ? "（替换前为稳定态 → 保持满）" : "一次性 +" + Gain.ToString("0")) + "（" + currentValue.ToString("0.#") + " → " + target.ToString("0.#") + " / " + gauge.maxValue.ToString("0") + "）" + ((target >= gauge.maxValue) ? "，已补满第二格" : ""));
				}
				return true;
			}
			catch (Exception ex)
			{
				if (_err++ < 3)
				{
					D.Err("[LA2S] 异常：" + ex.Message);
				}
				return true;
			}
		}

		private static bool IsLivingArmor2(string n)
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
			return n == "LivingArmor_2";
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
				// Targets the Run overload that takes a Character; if it or Prefix is not found,
				// nothing is patched.
				MethodInfo run = AccessTools.Method(typeof(Repeater), "Run", new Type[1] { typeof(Characters.Character) }, null);
				MethodInfo pre = typeof(Patch_LivingArmor2_SwapInstantEnergy).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic);
				if (run == null || pre == null)
				{
					D.Err("[LA2S] 缺件 —— 替换立即回能未安装（run=" + (run != null) + ", pre=" + (pre != null) + "）");
					return;
				}
				h.Patch(run, new HarmonyMethod(pre), null, null, null, null);
				D.Line("[PATCHED] Decorator.Repeater::Run —— 灵魂骑士替换回能改为一次性 +100");
			}
			catch (Exception ex)
			{
				D.Err("[LA2S] 安装失败：" + ex);
			}
		}
	}
}
