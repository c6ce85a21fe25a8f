/*
 * When a swap action belongs to a weapon whose GameObject name contains "Samurai", 200 points go
 * into that weapon's ValueGauge and a one-shot flag is armed. The next AddGaugeValue.Run that
 * targets that same gauge then adds its amount a second time, but only if the amount is positive
 * and the operation sits under a "Skills" transform. The prefix and postfix share state only
 * through the static _gauge and _pending fields. Install must run first so that the reflected
 * field handles exist before either patch can fire.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Actions;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using Characters.Operations.Gauge;
using HarmonyLib;
using UnityEngine;
using Motion = Characters.Actions.Motion;
namespace ZalmeZo {
	internal static class Patch_Samurai2_SwapEnergy {
		private const float Extra = 200f;

		/// <summary>
		/// Handles to private AddGaugeValue fields. Install returns before patching if either is
		/// null, so the postfix never runs without them.
		/// </summary>
		private static FieldInfo _fAmount;

		private static FieldInfo _fGaugeWithValue;

		/// <summary>
		/// The gauge that the last qualifying swap filled. The postfix doubles only gains aimed at
		/// this exact instance.
		/// </summary>
		private static ValueGauge _gauge;

		/// <summary>
		/// One-shot flag set on swap and cleared once it is spent. A second swap before any skill
		/// adds another 200 but still arms only one doubling.
		/// </summary>
		private static bool _pending;

		/// <summary>
		/// Shared by prefix and postfix, so together they print at most 8 debug lines.
		/// </summary>
		private static int _log;

		private static int _err;

		internal static void Install(Harmony h)
		{
			try
			{
				Type addGauge = typeof(AddGaugeValue);
				_fAmount = AccessTools.Field(addGauge, "_amount");
				_fGaugeWithValue = AccessTools.Field(addGauge, "_gaugeWithValue");
				if (_fAmount == null || _fGaugeWithValue == null)
				{
					D.Err("[S2EN] 取不到 AddGaugeValue._amount/_gaugeWithValue —— 未安装");
					return;
				}
				// Picks the DoAction overload by its exact parameter list, a single Motion.
				MethodInfo doAction = AccessTools.Method(typeof(Characters.Actions.Action), "DoAction", new Type[1] { typeof(Motion) }, null);
				MethodInfo pre = AccessTools.Method(typeof(Patch_Samurai2_SwapEnergy), "DoActionPrefix", null, null);
				if (doAction == null || pre == null)
				{
					D.Err("[S2EN] 找不到 Action::DoAction(Motion) —— 替换给能量未安装");
					return;
				}
				// The prefix is patched before Run is looked up. If Run is not found, swaps still
				// add energy but no doubling takes place.
				h.Patch(doAction, new HarmonyMethod(pre), null, null, null, null);
				MethodInfo run = AccessTools.Method(addGauge, "Run", new Type[0], null);
				MethodInfo post = AccessTools.Method(typeof(Patch_Samurai2_SwapEnergy), "AddGaugePostfix", null, null);
				if (run == null || post == null)
				{
					D.Err("[S2EN] 找不到 AddGaugeValue::Run() —— 能量翻倍未安装");
					return;
				}
				h.Patch(run, null, new HarmonyMethod(post), null, null, null);
				D.Line("[S2EN][PATCHED] Action::DoAction + AddGaugeValue::Run（真·武士替换 +" + Extra + " 能量 / 下次技能能量 ×2）");
			}
			catch (Exception ex)
			{
				D.Err("[S2EN] Install 异常: " + ex);
			}
		}

		private static void DoActionPrefix(Characters.Actions.Action __instance)
		{
			try
			{
				// Every DoAction(Motion) call passes through here, so every non-Swap action exits
				// at once.
				if (__instance == null || __instance.type != Characters.Actions.Action.Type.Swap)
				{
					return;
				}
				Weapon weapon = SamuraiWeaponOf(__instance);
				if (weapon == null)
				{
					return;
				}
				ValueGauge valueGauge = weapon.gauge as ValueGauge;
				if (valueGauge == null)
				{
					return;
				}
				// Read before Add only so the log line can show the before and after values.
				float currentValue = valueGauge.currentValue;
				valueGauge.Add(Extra);
				_gauge = valueGauge;
				_pending = true;
				if (_log++ < 8)
				{
					D.Dbg("[S2EN] 替换（" + __instance.gameObject.name + "）→ 能量 +" + Extra + "（" + (int)currentValue + " → " + (int)valueGauge.currentValue + " / " + (int)valueGauge.maxValue + "），下一次技能获得的能量 ×2");
				}
			}
			catch (Exception ex)
			{
				if (_err++ < 3)
				{
					D.Err("[S2EN] Prefix 异常: " + ex.Message);
				}
			}
		}

		private static void AddGaugePostfix(AddGaugeValue __instance)
		{
			try
			{
				// Runs after Run, so the original already added _amount; adding amount again doubles
				// it. For example, a skill gain of 30 becomes 60.
				if (!_pending || __instance == null)
				{
					return;
				}
				if (_gauge == null)
				{
					_pending = false;
					return;
				}
				ValueGauge valueGauge = _fGaugeWithValue.GetValue(__instance) as ValueGauge;
				// The casts to object force a reference comparison. A gain for another gauge
				// leaves _pending set so that a later matching call can still claim it.
				if (valueGauge == null || (object)valueGauge != (object)_gauge)
				{
					return;
				}
				float amount = (float)_fAmount.GetValue(__instance);
				// Zero or negative changes do not use up the pending bonus.
				if (amount <= 0f)
				{
					return;
				}
				if (!UnderSkills(__instance.transform))
				{
					return;
				}
				// Cleared before Add, so only one doubling follows each swap.
				_pending = false;
				valueGauge.Add(amount);
				if (_log++ < 8)
				{
					D.Dbg("[S2EN] 技能能量翻倍：+" + amount.ToString("0.#") + " → +" + (amount * 2f).ToString("0.#") + "（能量 " + (int)valueGauge.currentValue + " / " + (int)valueGauge.maxValue + "）");
				}
			}
			catch (Exception ex)
			{
				if (_err++ < 3)
				{
					D.Err("[S2EN] Postfix 异常: " + ex.Message);
				}
			}
		}

		/// <summary>
		/// Looks first for the nearest Weapon in the parent chain and otherwise falls back to the
		/// owning character's current weapon. It accepts the weapon only if its name contains
		/// "Samurai" in any letter case, so "samurai_2" passes.
		/// </summary>
		private static Weapon SamuraiWeaponOf(Component c)
		{
			Weapon weapon = c.GetComponentInParent<Weapon>();
			if (weapon == null)
			{
				Character owner = c.GetComponentInParent<Character>();
				if (owner != null && owner.playerComponents != null)
				{
					weapon = owner.playerComponents.inventory.weapon.current;
				}
			}
			if (weapon == null || weapon.gameObject == null)
			{
				return null;
			}
			string name = weapon.gameObject.name;
			if (string.IsNullOrEmpty(name) || name.IndexOf("Samurai", StringComparison.OrdinalIgnoreCase) < 0)
			{
				return null;
			}
			return weapon;
		}

		/// <summary>
		/// Checks t itself and then its ancestors, 12 transforms in all, for an exact
		/// case-sensitive "Skills" name.
		/// </summary>
		private static bool UnderSkills(Transform t)
		{
			for (int i = 0; i < 12 && t != null; i++, t = t.parent)
			{
				if (string.Equals(t.name, "Skills", StringComparison.Ordinal))
				{
					return true;
				}
			}
			return false;
		}
	}
}
