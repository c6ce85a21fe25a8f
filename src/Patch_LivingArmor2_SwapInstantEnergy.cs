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

		private static AccessTools.FieldRef<Repeater, int> _timesRef;

		private static AccessTools.FieldRef<Repeater, CharacterOperation> _toRepeatRef;

		private static AccessTools.FieldRef<AddGaugeValue, ValueGauge> _gaugeOfAddRef;

		private static int _log;

		private static int _err;

		internal static bool Prefix(Repeater __instance)
		{
			try
			{
				if ((Object)(object)__instance == (Object)null)
				{
					return true;
				}
				if (!UnderSwitch(((Component)__instance).transform))
				{
					return true;
				}
				if (_toRepeatRef == null)
				{
					_toRepeatRef = AccessTools.FieldRefAccess<Repeater, CharacterOperation>("_toRepeat");
				}
				AddGaugeValue val = _toRepeatRef(__instance) as AddGaugeValue;
				if ((Object)(object)val == (Object)null)
				{
					return true;
				}
				if (_gaugeOfAddRef == null)
				{
					_gaugeOfAddRef = AccessTools.FieldRefAccess<AddGaugeValue, ValueGauge>("_gaugeWithValue");
				}
				ValueGauge val2 = _gaugeOfAddRef(val);
				if ((Object)(object)val2 == (Object)null || (Object)(object)((Component)val2).gameObject == (Object)null)
				{
					return true;
				}
				if (!IsLivingArmor2(((Object)((Component)val2).gameObject).name))
				{
					return true;
				}
				if (_timesRef == null)
				{
					_timesRef = AccessTools.FieldRefAccess<Repeater, int>("_times");
				}
				Patch_LivingArmor2_StableFreeSkill.NotifySwap();
				float currentValue = val2.currentValue;
				bool flag = Patch_LivingArmor2_StableFreeSkill.ConsumeStableAtSwap() || Patch_LivingArmor2_StableFreeSkill.LastFull;
				float num = (flag ? val2.maxValue : Mathf.Min(val2.maxValue, currentValue + 100f));
				val2.Set(num);
				try
				{
					Weapon componentInParent = ((Component)val2).GetComponentInParent<Weapon>();
					if ((Object)(object)componentInParent != (Object)null)
					{
						Patch_LivingArmor2_StableFreeSkill.ForceStableCheck(componentInParent, val2);
					}
				}
				catch
				{
				}
				if (num >= val2.maxValue)
				{
					Patch_LivingArmor2_StableFreeSkill.ArmFromSwap();
				}
				_timesRef(__instance) = 0;
				if (_log++ < 12)
				{
					D.Dbg("[LA2S] 替换回能" + (flag ? "（替换前为稳定态 → 保持满）" : "一次性 +" + 100f.ToString("0")) + "（" + currentValue.ToString("0.#") + " → " + num.ToString("0.#") + " / " + val2.maxValue.ToString("0") + "）" + ((num >= val2.maxValue) ? "，已补满第二格" : ""));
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
			int num = n.IndexOf("(Clone)", StringComparison.Ordinal);
			if (num >= 0)
			{
				n = n.Substring(0, num).Trim();
			}
			return n == "LivingArmor_2";
		}

		private static bool UnderSwitch(Transform t)
		{
			for (int i = 0; i < 12 && (Object)(object)t != (Object)null; i++, t = t.parent)
			{
				if (string.Equals(((Object)t).name, "Switch", StringComparison.Ordinal))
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
				MethodInfo methodInfo = AccessTools.Method(typeof(Repeater), "Run", new Type[1] { typeof(Characters.Character) }, (Type[])null);
				MethodInfo method = typeof(Patch_LivingArmor2_SwapInstantEnergy).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic);
				if (methodInfo == (MethodInfo)null || method == (MethodInfo)null)
				{
					D.Err("[LA2S] 缺件 —— 替换立即回能未安装（run=" + (methodInfo != (MethodInfo)null) + ", pre=" + (method != (MethodInfo)null) + "）");
					return;
				}
				h.Patch((MethodBase)methodInfo, new HarmonyMethod(method), (HarmonyMethod)null, (HarmonyMethod)null, (HarmonyMethod)null, (HarmonyMethod)null);
				D.Line("[PATCHED] Decorator.Repeater::Run —— 灵魂骑士替换回能改为一次性 +100");
			}
			catch (Exception ex)
			{
				D.Err("[LA2S] 安装失败：" + ex);
			}
		}
	}
}
