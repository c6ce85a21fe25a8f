/*
 * Sets the "IlSeom" skill's remaining cooldown to 0.1s when the "ilseom" ModifyDamageByMarkCount
 * ability hits a target that holds a full stack of its mark. The prefix on the nested
 * Instance.OnGiveDamage records the stack count, the damage multiplier and the expected full-stack
 * multiplier. It passes them to the postfix through Harmony's __state. After the original has run,
 * the postfix treats the hit as effective if the stacks dropped or the percent multiplier grew by
 * about the expected factor. Only then does it search the owner's current weapon for the skill and
 * change its timer.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Cooldowns;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using Characters.Marks;
using Characters.Operations.Gauge;
using Characters.Player;
using HarmonyLib;
using UnityEngine;
namespace ZalmeZo {
	internal static class Patch_Samurai_IlseomCooldownReset {
		/// <summary>
		/// Written straight into remainTime, so the cooldown finishes almost at once instead of
		/// being cleared.
		/// </summary>
		private const float RemainTime = 0.1f;

		private sealed class Snapshot {
			public Character owner;

			public Character target;

			public MarkInfo mark;

			public float before;

			public bool full;

			/// <summary>
			/// The damage percent multiplier before the original ran, used as the denominator for
			/// the postfix ratio.
			/// </summary>
			public double pctBefore;

			/// <summary>
			/// The _damagePercents entry at index maxStack, or 1 when that entry cannot be read. A
			/// value of 1 turns off the postfix "grew" test, which needs more than 1.01.
			/// </summary>
			public float expectedMul;
		}

		private static FieldInfo _fMark;

		private static FieldInfo _fKey;

		/// <summary>
		/// Optional: Install checks only _mark and _key, and Prefix handles this field being null.
		/// </summary>
		private static FieldInfo _fPercents;

		/// <summary>
		/// Ordinal comparisons are used, so the two keys differ in case. The first matches the
		/// ability's _key and the second matches SkillInfo.key.
		/// </summary>
		private const string DamageKey = "ilseom";

		private const string SkillKey = "IlSeom";

		private static int _log;

		private static int _err;

		internal static void Install(Harmony h)
		{
			try
			{
				Type instanceType = AccessTools.Inner(typeof(ModifyDamageByMarkCount), "Instance");
				if (instanceType == null)
				{
					D.Err("[ILCD] 找不到 ModifyDamageByMarkCount+Instance —— 一闪冷却重置未安装");
					return;
				}
				// MakeByRefType is needed to match the ref Damage parameter.
				MethodInfo onGiveDamage = AccessTools.Method(instanceType, "OnGiveDamage", new Type[2]
				{
				typeof(Characters.ITarget),
				typeof(Damage).MakeByRefType()
				}, null);
				if (onGiveDamage == null)
				{
					D.Err("[ILCD] 找不到 Instance::OnGiveDamage(ITarget, ref Damage) —— 未安装");
					return;
				}
				_fMark = AccessTools.Field(typeof(ModifyDamageByMarkCount), "_mark");
				_fKey = AccessTools.Field(typeof(ModifyDamageByMarkCount), "_key");
				_fPercents = AccessTools.Field(typeof(ModifyDamageByMarkCount), "_damagePercents");
				if (_fMark == null || _fKey == null)
				{
					D.Err("[ILCD] 反射取不到 _mark / _key —— 未安装");
					return;
				}
				h.Patch(onGiveDamage, new HarmonyMethod(AccessTools.Method(typeof(Patch_Samurai_IlseomCooldownReset), "Prefix", null, null)), new HarmonyMethod(AccessTools.Method(typeof(Patch_Samurai_IlseomCooldownReset), "Postfix", null, null)), null, null, null);
				D.Line("[ILCD][PATCHED] ModifyDamageByMarkCount+Instance::OnGiveDamage（普通武士一闪命中满印记敌人 → 重置一闪冷却）");
			}
			catch (Exception ex)
			{
				D.Err("[ILCD] Install 异常: " + ex);
			}
		}

		/// <summary>
		/// __state is set to null first, so any early return or exception leaves the postfix
		/// nothing to act on. __instance is typed as object because the nested Instance type is
		/// only reached by reflection.
		/// </summary>
		private static void Prefix(object __instance, ITarget target, ref Damage damage, out Snapshot __state)
		{
			__state = null;
			try
			{
				if (__instance == null || target == null)
				{
					return;
				}
				AbilityInstance abilityInstance = __instance as AbilityInstance;
				if (abilityInstance == null)
				{
					return;
				}
				ModifyDamageByMarkCount modifyDamageByMarkCount = abilityInstance.ability as ModifyDamageByMarkCount;
				if (modifyDamageByMarkCount == null)
				{
					return;
				}
				string key = _fKey.GetValue(modifyDamageByMarkCount) as string;
				if (key == null || key != "ilseom")
				{
					return;
				}
				MarkInfo markInfo = _fMark.GetValue(modifyDamageByMarkCount) as MarkInfo;
				if (markInfo == null || markInfo.maxStack <= 0)
				{
					return;
				}
				Character character = target.character;
				if (character == null || character.mark == null)
				{
					return;
				}
				// Example: maxStack 3 with percents {1, 1.2, 1.5, 2}. The length of 4 is greater
				// than 3, so mul is 2. With only three entries, mul stays 1.
				float mul = 1f;
				if (_fPercents != null)
				{
					float[] percents = _fPercents.GetValue(modifyDamageByMarkCount) as float[];
					if (percents != null && percents.Length > markInfo.maxStack)
					{
						mul = percents[markInfo.maxStack];
					}
				}
				float stack = character.mark.GetStack(markInfo);
				__state = new Snapshot {
					owner = abilityInstance.owner,
					target = character,
					mark = markInfo,
					before = stack,
					full = (stack >= (float)markInfo.maxStack),
					pctBefore = damage.percentMultiplier,
					expectedMul = mul
				};
			}
			catch (Exception ex)
			{
				if (_err++ < 3)
				{
					D.Err("[ILCD] Prefix 异常: " + ex.Message);
				}
			}
		}

		private static void Postfix(object __instance, Snapshot __state, ref Damage damage)
		{
			// Only hits that found a full stack go on to the checks below.
			if (__state == null || !__state.full)
			{
				return;
			}
			try
			{
				if (__state.target == null || __state.target.mark == null || __state.mark == null)
				{
					return;
				}
				float stack = __state.target.mark.GetStack(__state.mark);
				// Example: pctBefore 1.0 and afterwards 2.0 give a ratio of 2. With expectedMul 2,
				// the threshold is 1.96, so grew is true. A pctBefore of 0 gives a ratio of 1.
				double ratio = (__state.pctBefore > 0.0) ? (damage.percentMultiplier / __state.pctBefore) : 1.0;
				// True when the original used up stacks on this hit.
				bool removed = stack < __state.before;
				bool grew = __state.expectedMul > 1.01f && ratio >= (double)__state.expectedMul * 0.98;
				if (removed || grew)
				{
					ResetIlseomCooldown(__state.owner, __state.mark.maxStack);
				}
			}
			catch (Exception ex)
			{
				if (_err++ < 3)
				{
					D.Err("[ILCD] Postfix 异常: " + ex.Message);
				}
			}
		}

		/// <summary>
		/// Goes through the current weapon's skills in order. It sets the first "IlSeom" skill that
		/// has a time-based cooldown and then stops, and it skips matching skills that use other
		/// cooldown types. maxStack appears only in the log line.
		/// </summary>
		private static void ResetIlseomCooldown(Character owner, int maxStack)
		{
			if (owner == null)
			{
				return;
			}
			PlayerComponents playerComponents = owner.playerComponents;
			if (playerComponents == null || playerComponents.inventory == null || playerComponents.inventory.weapon == null)
			{
				return;
			}
			Weapon weapon = playerComponents.inventory.weapon.current;
			if (weapon == null || weapon.currentSkills == null)
			{
				return;
			}
			for (int i = 0; i < weapon.currentSkills.Count; i++)
			{
				SkillInfo skillInfo = weapon.currentSkills[i];
				if (!(skillInfo == null) && !(skillInfo.key != "IlSeom"))
				{
					Characters.Actions.Action action = skillInfo.action;
					if (action == null)
					{
						continue;
					}
					CooldownSerializer cooldown = action.cooldown;
					if (cooldown != null && cooldown.type == CooldownSerializer.Type.Time && cooldown.time != null)
					{
						cooldown.time.remainTime = RemainTime;
						// Caps this message at 10 lines in total.
						if (_log < 10)
						{
							_log++;
							D.Line("[ILCD] 一闪命中印记满（" + maxStack + " 层）的敌人 → 剩余冷却重置为 " + RemainTime + "s");
						}
						break;
					}
				}
			}
		}
	}
}
