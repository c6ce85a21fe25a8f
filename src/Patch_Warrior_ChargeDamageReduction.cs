using System;
using System.Collections.Generic;
using Characters;
using Characters.Actions;
using Characters.Gear.Weapons;
using static Characters.Stat;
using HarmonyLib;
using Level;
using Services;
using Singletons;
using UnityEngine;
using Motion = Characters.Actions.Motion;
namespace ZalmeZo {
	/// <summary>
	/// While a Warrior weapon is in a charging motion, attaches a 0.5 percent TakingDamage stat
	/// value and runs the "Charging" motion four times faster. The stat value is detached once
	/// charging ends.
	/// </summary>
	internal static class Patch_Warrior_ChargeDamageReduction {
		internal const float Factor = 0.5f;

		internal const float SpeedMultiplier = 4f;

		private static HarmonyLib.AccessTools.FieldRef<Motion, float> _runSpeedRef;

		private static int _speedLog;

		private static Character _owner;

		private static Weapon _w;

		private static bool _isWarrior;

		private static bool _attached;

		private static Values _buff;

		private static float _acc;

		private static int _log;

		private static int _err;

		/// <summary>
		/// Called once per frame with dt in seconds. IsWarrior runs again only when the weapon
		/// reference changes or after 1 s has accumulated.
		/// </summary>
		internal static void FrameUpdate(float dt)
		{
			try
			{
				Character character = Player();
				if (character == null)
				{
					// With no player, the weapon is forgotten too, so the next player is evaluated
					// from scratch.
					Reset();
					_w = null;
					_isWarrior = false;
					return;
				}
				Weapon weapon = Dominator.CurrentWeapon(character);
				_acc += dt;
				if ((object)weapon != (object)_w || _acc >= 1f)
				{
					_acc = 0f;
					_w = weapon;
					_isWarrior = IsWarrior(weapon);
				}
				if (_isWarrior && IsCharging(character))
				{
					Attach(character);
					BoostSpeeds(character);
				}
				else
				{
					Reset();
				}
			}
			catch (Exception ex)
			{
				if (_err++ < 3)
				{
					D.Err("[WDR] Tick 异常：" + ex.Message);
				}
			}
		}

		private static void Attach(Character p)
		{
			// On a change of character, the buff is detached from the previous owner first, so the
			// single _buff sits on at most one stat.
			if ((object)_owner != p)
			{
				Reset();
				_owner = p;
				if (D.Once("wdr_on"))
				{
					D.Line("[WDR] 勇士蓄力减伤已接管：受到伤害 x0.5（属性面板「受到伤害」应显示 x0.50）");
				}
			}
			// _attached keeps the same Values from being attached twice during one charge. _buff
			// is created once and reused.
			if (!_attached && p.stat != null)
			{
				if (_buff == null)
				{
					_buff = new Values(new Value[] { new Value(Category.Percent, Kind.TakingDamage, Factor) });
				}
				p.stat.AttachValues(_buff);
				p.stat.UpdateIfNecessary();
				_attached = true;
				if (_log++ < 6)
				{
					D.Line("[WDR] 蓄力中 → 受到伤害 x0.5（" + p.name + " / " + WeaponName() + "）");
				}
			}
		}

		private static void Reset()
		{
			// Detach errors are swallowed and _attached is cleared regardless. Each recorded base
			// speed is put back before _base is cleared, so the next charge reads the base again.
			if (_attached && _owner != null)
			{
				try
				{
					if (_owner.stat != null)
					{
						_owner.stat.DetachValues(_buff);
						_owner.stat.UpdateIfNecessary();
					}
				}
				catch
				{
				}
				_attached = false;
			}
			_owner = null;
			foreach (KeyValuePair<Motion, float> kv in _base) if (kv.Key != null) SetRunSpeed(kv.Key, kv.Value);
			_base.Clear();
		}

		private static string WeaponName()
		{
			try
			{
				return (_w != null && _w.gameObject != null) ? _w.gameObject.name : "?";
			}
			catch
			{
				return "?";
			}
		}

		private static bool IsWarrior(Weapon w)
		{
			if (w == null || w.gameObject == null)
			{
				return false;
			}
			string name = w.gameObject.name;
			if (string.IsNullOrEmpty(name))
			{
				return false;
			}
			// Strips Unity's "(Clone)" suffix; only these three exact names count.
			int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
			if (clone >= 0)
			{
				name = name.Substring(0, clone).Trim();
			}
			return name == "Warrior" || name == "Warrior_2" || name == "Warrior_3";
		}

		private static bool IsCharging(Character p)
		{
			try
			{
				Motion motion = p.motion;
				if (motion == null)
				{
					return false;
				}
				GameObject gameObject = motion.gameObject;
				string name = (gameObject != null) ? gameObject.name : null;
				if (string.IsNullOrEmpty(name))
				{
					return false;
				}
				// Damage reduction covers Anticipation, Charging and Charged motions. The speed
				// boost applies only to Charging (see IsChargingMotion).
				return name.StartsWith("Anticipation", StringComparison.Ordinal) || name.StartsWith("Charging", StringComparison.Ordinal) || name.StartsWith("Charged", StringComparison.Ordinal);
			}
			catch
			{
				return false;
			}
		}

		private static bool IsChargingMotion(Motion m)
		{
			if (m == null)
			{
				return false;
			}
			GameObject gameObject = m.gameObject;
			string name = (gameObject != null) ? gameObject.name : null;
			return !string.IsNullOrEmpty(name) && name.StartsWith("Charging", StringComparison.Ordinal);
		}

		private static float GetRunSpeed(Motion m)
		{
			// The field accessor is built on first use and cached.
			if (_runSpeedRef == null)
			{
				_runSpeedRef = AccessTools.FieldRefAccess<Motion, float>("_runSpeed");
			}
			return _runSpeedRef(m);
		}

		private static void SetRunSpeed(Motion m, float v)
		{
			if (_runSpeedRef == null)
			{
				_runSpeedRef = AccessTools.FieldRefAccess<Motion, float>("_runSpeed");
			}
			_runSpeedRef(m) = v;
		}

		private static void BoostSpeeds(Character p)
		{
			Motion motion = p.motion;
			if (!IsChargingMotion(motion))
			{
				return;
			}
			// The base speed is recorded the first time each motion is seen; values of 0.01 or
			// below are skipped.
			if (!_base.TryGetValue(motion, out var value))
			{
				value = GetRunSpeed(motion);
				if (value <= 0.01f)
				{
					return;
				}
				_base[motion] = value;
			}
			float target = value * SpeedMultiplier;
			// Already within 1% of the target, so the animation isn't replayed every frame. For
			// example, base 2 gives target 8, and 7.92 or more skips.
			if (GetRunSpeed(motion) >= target * 0.99f)
			{
				return;
			}
			SetRunSpeed(motion, target);
			try
			{
				CharacterAnimationController animationController = p.animationController;
				if (animationController != null && !motion.stay && motion.length > 0f)
				{
					// Replays the animation scaled to the new speed. For example, length 1.2 with
					// target 8 passes 0.15.
					animationController.Play(motion.animationInfo, motion.length / target, target);
				}
			}
			catch
			{
			}
			if (_speedLog++ < 6)
			{
				D.Dbg("[WCS] 蓄力段 ×" + SpeedMultiplier.ToString("0.#") + "（+300%）（" + value.ToString("0.##") + " → " + target.ToString("0.##") + "，motion " + motion.gameObject.name + "）");
			}
		}

		private static Character Player()
		{
			try
			{
				Service service = Singleton<Service>.Instance;
				LevelManager level = (service != null) ? service.levelManager : null;
				return (level != null) ? level.player : null;
			}
			catch
			{
				return null;
			}
		}

		private static readonly Dictionary<Motion, float> _base = new Dictionary<Motion, float>(4);
	}
}
