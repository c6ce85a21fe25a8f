/*
 * Harmony patches for a game mod that change three things: the gambler weapon's chip passive, a
 * coin item that swaps A/B states, and a crit-damage buff for a decadence zone. For the gambler,
 * Prefix/Postfix around OnAttach carry the chip count across re-attachment. KeepPrefix blocks
 * CharacterAbilityManager.Remove while the weapon sits inactive in the other slot and records the
 * pair in _kept, and Tick later performs the real removal once the weapon is no longer equipped.
 * RefreshPostfix stores the passive's two timers and OnChangedPostfix writes them back within a
 * frame, so swapping back does not refill the timer window. The coin patches send player skill
 * starts to CoinOfExtinctionMod.OnSkillStart and gate OmenManaCycle's own Refresh behind
 * CoinOfExtinctionMod.AllowRefresh.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Items;
using Characters.Abilities.Weapons.Gambler;
using Characters.Cooldowns;
using Characters.Gear;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using Characters.Usables;
using UnityEngine;
using Action = Characters.Actions.Action;
using Time = UnityEngine.Time;

namespace ZalmeZo
{
	internal static class Patch_Gambler_KeepChips
	{
		/// <summary>
		/// Manager/passive pairs whose Remove was blocked by KeepPrefix. Remember adds to it
		/// without duplicates and caps its size, and Tick drains it.
		/// </summary>
		private static readonly List<KeyValuePair<CharacterAbilityManager, IAbility>> _kept = new List<KeyValuePair<CharacterAbilityManager, IAbility>>();
		/// <summary>
		/// Sum of Tick's dt values, so the body of Tick runs at most once per accumulated second.
		/// </summary>
		private static float _tickAcc;
		/// <summary>
		/// Reflected private timer fields of GamblerPassive.Instance, set in Install. While either
		/// one is null, RefreshPostfix takes no snapshot, so OnChangedPostfix never uses them.
		/// </summary>
		private static FieldInfo _fRemainHold;
		private static FieldInfo _fRemainReduce;
		/// <summary>
		/// Snapshot from RefreshPostfix that the next OnChangedPostfix consumes. _snapFrame starts
		/// at -9999 so the frame-distance check fails before any snapshot exists.
		/// </summary>
		private static AbilityInstance _snapInst;
		private static int _snapFrame = -9999;
		private static float _snapHold;
		private static float _snapReduce;
		/// <summary>
		/// Counters that limit repeated messages. _dropLog is capped at 8 directly in Tick, and the
		/// others are passed by reference to GamblerChips.Log together with the same 8.
		/// </summary>
		private static int _logKeep;
		private static int _logRestore;
		private static int _refreshLog;
		private static int _dropLog;
		private static int _logHold;
		internal static void Install(Harmony h)
		{
			try
			{
				Type instType = typeof(GamblerPassive.Instance);
				GamblerChips.Init();
				MethodInfo onAttach = AccessTools.Method(instType, "OnAttach", Type.EmptyTypes);
				MethodInfo pre = AccessTools.Method(typeof(Patch_Gambler_KeepChips), "Prefix", new Type[2]
				{
					typeof(AbilityInstance),
					typeof(float).MakeByRefType()
				});
				MethodInfo post = AccessTools.Method(typeof(Patch_Gambler_KeepChips), "Postfix", new Type[2]
				{
					typeof(AbilityInstance),
					typeof(float)
				});
				// The OnAttach snapshot is the prerequisite: if any part of it is missing, Install
				// returns here and none of the later patches are applied. The later patches each
				// fail on their own without stopping the rest.
				if (onAttach == null || pre == null || post == null || !GamblerChips.Init())
				{
					D.Err($"[CHIP] OnAttach 快照补丁缺件 —— 筹码保留未安装（onAttach={onAttach != null}, pre={pre != null}, post={post != null}, gauge={GamblerChips.Init()}）");
					return;
				}
				h.Patch(onAttach, new HarmonyMethod(pre), new HarmonyMethod(post));
				MethodInfo remove = AccessTools.Method(typeof(CharacterAbilityManager), "Remove", new Type[1] { typeof(IAbility) });
				MethodInfo keepPre = AccessTools.Method(typeof(Patch_Gambler_KeepChips), "KeepPrefix", new Type[2]
				{
					typeof(CharacterAbilityManager),
					typeof(IAbility)
				});
				if (remove != null && keepPre != null)
				{
					h.Patch(remove, new HarmonyMethod(keepPre), null);
				}
				else
				{
					D.Err("[CHIP] 找不到 CharacterAbilityManager::Remove(IAbility) 或 KeepPrefix —— 换槽保留未安装");
				}
				MethodInfo refresh = AccessTools.Method(typeof(AbilityInstance), "Refresh", Type.EmptyTypes);
				MethodInfo refreshPost = AccessTools.Method(typeof(Patch_Gambler_KeepChips), "RefreshPostfix", new Type[1] { typeof(AbilityInstance) });
				if (refresh != null && refreshPost != null)
				{
					h.Patch(refresh, null, new HarmonyMethod(refreshPost));
				}
				else
				{
					D.Err("[CHIP] 找不到 AbilityInstance::Refresh —— 换回快照未安装");
				}
				// These fields are also read by RefreshPostfix, so the Refresh patch installed
				// just above does nothing until they resolve.
				_fRemainHold = AccessTools.Field(instType, "_remainHoldTime");
				_fRemainReduce = AccessTools.Field(instType, "_remainReduceInterval");
				MethodInfo onChanged = AccessTools.Method(instType, "HandleOnChanged", new Type[2] { typeof(float), typeof(float) });
				MethodInfo changedPost = AccessTools.Method(typeof(Patch_Gambler_KeepChips), "OnChangedPostfix", new Type[2]
				{
					typeof(AbilityInstance),
					typeof(float)
				});
				if (onChanged != null && changedPost != null && _fRemainHold != null && _fRemainReduce != null)
				{
					h.Patch(onChanged, null, new HarmonyMethod(changedPost));
				}
				else
				{
					D.Err($"[CHIP] HandleOnChanged 补丁缺件 —— 换回来仍会刷新计时（changed={onChanged != null}, post={changedPost != null}, hold={_fRemainHold != null}, reduce={_fRemainReduce != null}）");
				}
				D.Line("[CHIP][PATCHED] 赌徒筹码：OnAttach 不清空 + 换槽保留图标与加成 + 换回续计时（+1 不续满）");
			}
			catch (Exception ex)
			{
				D.Err("[CHIP] Install 异常: " + ex);
			}
		}
		/// <summary>
		/// Returning false skips the original Remove, so the passive instance stays attached and
		/// its icon and stat bonus remain. It blocks only when the ability is a GamblerPassive with
		/// a gauge, the gauge has a Weapon whose GameObject is inactive, and the manager holds an
		/// instance of it. Every other case, including an exception, returns true and lets removal
		/// run.
		/// </summary>
		private static bool KeepPrefix(CharacterAbilityManager __instance, IAbility ability)
		{
			try
			{
				GamblerPassive passive = ability as GamblerPassive;
				if (passive == null)
				{
					return true;
				}
				ValueGauge gauge = GamblerChips.FromPassive(passive);
				if (gauge == null)
				{
					return true;
				}
				Weapon weapon = gauge.GetComponent<Weapon>();
				if (weapon == null || weapon.gameObject.activeSelf)
				{
					return true;
				}
				if (__instance.GetInstance(ability) == null)
				{
					return true;
				}
				// Tick re-checks this pair each second and removes it for real once the weapon is
				// no longer in the Equipped state.
				Remember(__instance, ability);
				GamblerChips.Log(ref _logKeep, 8, $"[CHIP] 换走赌徒：筹码 {(int)gauge.currentValue} 枚 + 图标 + 加成保留");
				return false;
			}
			catch (Exception ex)
			{
				if (D.Once("chip_keep"))
				{
					D.Err("[CHIP] KeepPrefix 异常: " + ex);
				}
				return true;
			}
		}
		/// <summary>
		/// Runs after Refresh on the gambler instance and records the remaining hold time, the
		/// reduce interval and the current frame. The gauge change that follows a swap-back then
		/// reaches OnChangedPostfix, which puts these values back.
		/// </summary>
		private static void RefreshPostfix(AbilityInstance __instance)
		{
			try
			{
				if (!(__instance is GamblerPassive.Instance) || _fRemainHold == null || _fRemainReduce == null)
				{
					return;
				}
				_snapInst = __instance;
				_snapHold = (float)_fRemainHold.GetValue(__instance);
				_snapReduce = (float)_fRemainReduce.GetValue(__instance);
				_snapFrame = Time.frameCount;
				ValueGauge gauge = GamblerChips.FromPassive(__instance.ability);
				GamblerChips.Log(ref _refreshLog, 8, $"[CHIP] 换回赌徒：筹码 {((gauge == null) ? 0 : ((int)gauge.currentValue))} 枚，保留计时延续（剩余 {_snapHold:0.0}s）");
			}
			catch (Exception ex)
			{
				if (D.Once("chip_refresh"))
				{
					D.Err("[CHIP] RefreshPostfix 异常: " + ex);
				}
			}
		}
		/// <summary>
		/// Acts only on the instance snapshotted by RefreshPostfix, and only within one frame of
		/// it. For a snapshot at frame 100, a change at frame 101 restores the timers, while frame
		/// 102 discards the snapshot.
		/// </summary>
		private static void OnChangedPostfix(AbilityInstance __instance, float newValue)
		{
			try
			{
				if (__instance != _snapInst)
				{
					return;
				}
				if (Time.frameCount - _snapFrame > 1)
				{
					_snapInst = null;
					return;
				}
				// The snapshot is cleared before restoring, so one Refresh allows at most one
				// restore.
				_snapInst = null;
				// A snapshotted hold of zero or less is not written back, so a window that had
				// already run out keeps whatever HandleOnChanged set.
				if (!(_snapHold <= 0f))
				{
					_fRemainHold.SetValue(__instance, _snapHold);
					_fRemainReduce.SetValue(__instance, _snapReduce);
					GamblerChips.Log(ref _logHold, 8, $"[CHIP] 换回时替换动作的 +1 不续满窗口（剩余 {_snapHold:0.0}s 继续倒计时，当前 {(int)newValue} 枚）");
				}
			}
			catch (Exception ex)
			{
				if (D.Once("chip_onchanged"))
				{
					D.Err("[CHIP] OnChangedPostfix 异常: " + ex);
				}
			}
		}
		/// <summary>
		/// Harmony hands __state from this prefix to Postfix. It holds the chip count before
		/// OnAttach runs, or 0 when there is no gauge or an error occurs.
		/// </summary>
		private static void Prefix(AbilityInstance __instance, out float __state)
		{
			__state = 0f;
			try
			{
				ValueGauge gauge = GaugeOf(__instance);
				if (gauge != null)
				{
					__state = gauge.currentValue;
				}
			}
			catch (Exception ex)
			{
				if (D.Once("chip_pre"))
				{
					D.Err("[CHIP] Prefix 异常: " + ex);
				}
			}
		}
		/// <summary>
		/// Restores the count only when it was positive and OnAttach left the gauge lower. A saved
		/// 5 with 0 after attach is set back to 5, while a current 6 is left alone.
		/// </summary>
		private static void Postfix(AbilityInstance __instance, float __state)
		{
			try
			{
				if (!(__state <= 0f))
				{
					ValueGauge gauge = GaugeOf(__instance);
					if (!(gauge == null || gauge.currentValue >= __state))
					{
						gauge.Set(__state);
						GamblerChips.Log(ref _logRestore, 8, $"[CHIP] 重新装备赌徒：筹码 {(int)__state} 枚已恢复（属性加成同步）");
					}
				}
			}
			catch (Exception ex)
			{
				if (D.Once("chip_post"))
				{
					D.Err("[CHIP] Postfix 异常: " + ex);
				}
			}
		}
		/// <summary>
		/// Called with frame time; the body runs once the accumulator reaches 1 and then resets it
		/// to 0, discarding the overshoot (1.03 becomes 0). The loop runs backwards so RemoveAt
		/// does not skip entries.
		/// </summary>
		internal static void Tick(float dt)
		{
			if (_kept.Count == 0)
			{
				return;
			}
			_tickAcc += dt;
			if (!(_tickAcc < 1f))
			{
				_tickAcc = 0f;
				for (int i = _kept.Count - 1; i >= 0; i--)
				{
					KeyValuePair<CharacterAbilityManager, IAbility> keep = _kept[i];
					try
					{
						IAbilityInstance inst = (keep.Key == null) ? null : keep.Key.GetInstance(keep.Value);
						// A null manager or an instance that is gone or detached has nothing left
						// to keep, so only the entry is dropped.
						if (inst == null || !inst.attached)
						{
							_kept.RemoveAt(i);
							continue;
						}
						Weapon weapon = WeaponOf(keep.Value);
						// A weapon that is equipped again keeps its entry, and the instance stays
						// attached.
						if (weapon != null && weapon.state == Gear.State.Equipped)
						{
							continue;
						}
						AbilityInstance instance = inst as AbilityInstance;
						if (instance != null)
						{
							// A weapon that is unequipped, or can no longer be found, gets its
							// instance removed through the manager now.
							keep.Key.Remove(instance);
						}
						_kept.RemoveAt(i);
						if (_dropLog < 8)
						{
							_dropLog++;
							D.Line("[CHIP] 赌徒已真正卸下 → 筹码加成与图标移除");
						}
					}
					catch (Exception ex)
					{
						// An entry that throws is dropped so it cannot fail every second.
						_kept.RemoveAt(i);
						if (D.Once("chip_tick"))
						{
							D.Err("[CHIP] Tick 异常: " + ex);
						}
					}
				}
			}
		}
		/// <summary>
		/// Skips pairs already present. With more than 8 entries the oldest is dropped before
		/// adding, so the list never exceeds 9.
		/// </summary>
		private static void Remember(CharacterAbilityManager mgr, IAbility ability)
		{
			for (int i = 0; i < _kept.Count; i++)
			{
				if (_kept[i].Key == mgr && _kept[i].Value == ability)
				{
					return;
				}
			}
			if (_kept.Count > 8)
			{
				_kept.RemoveAt(0);
			}
			_kept.Add(new KeyValuePair<CharacterAbilityManager, IAbility>(mgr, ability));
		}
		private static Weapon WeaponOf(IAbility ability)
		{
			ValueGauge gauge = GamblerChips.FromPassive(ability);
			return (gauge == null) ? null : gauge.GetComponent<Weapon>();
		}
		private static ValueGauge GaugeOf(AbilityInstance inst)
		{
			if (inst == null)
			{
				return null;
			}
			return GamblerChips.FromPassive(inst.ability);
		}
	}
	/// <summary>
	/// Both hooks share one Postfix, and each is installed independently; the count only decides
	/// which message is written.
	/// </summary>
	internal static class Patch_Coin_SkillStart
	{
		private static int _trace;
		internal static void Install(Harmony h)
		{
			try
			{
				MethodInfo post = AccessTools.Method(typeof(Patch_Coin_SkillStart), "Postfix");
				if (post == null)
				{
					D.Err("[COIN] Postfix 方法未找到 —— A/B 起手驱动未安装");
					return;
				}
				int count = 0;
				MethodInfo consume = AccessTools.Method(typeof(Action), "ConsumeCooldownIfNeeded");
				if (consume != null)
				{
					h.Patch(consume, null, new HarmonyMethod(post), null);
					count++;
				}
				else
				{
					D.Warn("[COIN] Action::ConsumeCooldownIfNeeded 未找到");
				}
				MethodInfo triggerStart = AccessTools.Method(typeof(Action), "TriggerStartManually");
				if (triggerStart != null)
				{
					h.Patch(triggerStart, null, new HarmonyMethod(post), null);
					count++;
				}
				else
				{
					D.Warn("[COIN] Action::TriggerStartManually 未找到");
				}
				if (count == 0)
				{
					D.Err("[COIN] 两个技能起手挂点都未找到 —— A/B 交替未安装");
				}
				else
				{
					D.Line($"[COIN][PATCHED] 技能起手挂点 {count}/2（驱动 A/B 翻转；B 态减伤由 _statOnB 自身提供）");
				}
			}
			catch (Exception ex)
			{
				D.Err("[COIN] Install 异常: " + ex.Message);
			}
		}
		private static void Postfix(Action __instance)
		{
			try
			{
				OnActionStart(__instance);
			}
			catch (Exception ex)
			{
				D.Warn("[COIN] SkillStart Postfix 异常: " + ex.Message);
			}
		}
		private static void OnActionStart(Action act)
		{
			if (act == null)
			{
				return;
			}
			Character owner = act.owner;
			CooldownSerializer cooldown = act.cooldown;
			Characters.Cooldowns.Time time = (cooldown == null) ? null : cooldown.time;
			// When diagnostics are on, the first 12 skill starts are traced whether or not they
			// pass the filter below.
			if (CoinOfExtinctionMod.DiagOn && _trace < 12 && act.type == Action.Type.Skill)
			{
				_trace++;
				D.Line("[COIN][TRACE] " + _trace + "/12 「" + act.name + "」 | owner=" + ((owner == null) ? "null" : (owner.name + "/" + owner.type.ToString())) + " | cd=" + ((cooldown == null) ? "null" : cooldown.type.ToString()) + " | stacks=" + ((time == null) ? "?" : (time.stacks + "/" + time.maxStack)) + " | " + CoinOfExtinctionMod.Describe(owner));
			}
			// Only skills owned by the player character with a time-based cooldown and a resolved
			// time object go on.
			if (act.type != Action.Type.Skill || owner == null || owner.type != Character.Type.Player || cooldown == null || cooldown.type != CooldownSerializer.Type.Time || time == null)
			{
				return;
			}
			// Starts where the stack count still equals maxStack are ignored. For example, with
			// maxStack 2, a count of 2 is skipped and a count of 1 reaches OnSkillStart.
			if (time.stacks == time.maxStack)
			{
				return;
			}
			CoinOfExtinctionMod.OnSkillStart(owner);
		}
	}
	internal static class Patch_Coin_Refresh
	{
		internal static void Install(Harmony h)
		{
			try
			{
				MethodInfo refresh = AccessTools.Method(typeof(OmenManaCycle.Instance), "Refresh");
				MethodInfo pre = AccessTools.Method(typeof(Patch_Coin_Refresh), "Prefix");
				if (refresh == null || pre == null)
				{
					D.Err("[COIN] OmenManaCycle+Instance::Refresh 未找到 —— 切换时机无法接管");
					return;
				}
				h.Patch(refresh, new HarmonyMethod(pre), null);
				D.Line("[COIN][PATCHED] OmenManaCycle+Instance::Refresh（原版翻转改由起手驱动）");
			}
			catch (Exception ex)
			{
				D.Err("[COIN] Refresh Patch 异常: " + ex.Message);
			}
		}
		/// <summary>
		/// Returning false skips OmenManaCycle.Instance.Refresh entirely, so
		/// CoinOfExtinctionMod.AllowRefresh decides whether the original flip runs.
		/// </summary>
		private static bool Prefix()
		{
			return CoinOfExtinctionMod.AllowRefresh;
		}
	}
	/// <summary>
	/// Adds a CriticalDamage PercentPoint value to the player while InZone holds, scaled by the
	/// number of DecadenceSword copies in GearBuffLedger. The value is rebuilt only when the count
	/// or the computed bonus changes, and is detached on leaving the zone or when the player object
	/// changes.
	/// </summary>
	internal static class DecadenceCritDamageMod
	{
		internal const double CritDamagePercentPoint = 0.3;
		/// <summary>
		/// A ModifyDamage whose _extraCriticalChance is at least this large counts as being inside
		/// the zone.
		/// </summary>
		private const float MustCritChance = 1E+06f;
		private static Character _owner;
		private static Stat.Values _buff;
		private static bool _inZone;
		private static FieldInfo _chanceField;
		private static int _transitions;
		private static bool _warned;
		private static int _count;
		/// <summary>
		/// Starts at MinValue so the first bonus comparison can never match.
		/// </summary>
		private static double _lastPP = double.MinValue;
		private static int _geoTicks;
		private static bool _byGeometry;
		internal static void Tick()
		{
			try
			{
				Character player = Patch_ManeOfBeastKing._player;
				if (player == null || player.stat == null)
				{
					return;
				}
				// DetachBuff works on the old _owner, so it must run before _owner is replaced.
				if (_owner != player)
				{
					DetachBuff();
					_owner = player;
					_inZone = false;
					_count = 0;
					_lastPP = double.MinValue;
					_byGeometry = false;
					_geoTicks = 0;
				}
				int owned = GearBuffLedger.CountOf("DecadenceSword");
				if (!InZone(player, owned > 0))
				{
					_byGeometry = false;
					if (_buff == null)
					{
						_inZone = false;
					}
					else
					{
						Stat stat = player.stat;
						double before = stat.GetFinal(Stat.Kind.CriticalDamage);
						DetachBuff();
						stat.UpdateIfNecessary();
						_inZone = false;
						_lastPP = double.MinValue;
						LogTransition("离开腐化区域", 0, before, stat.GetFinal(Stat.Kind.CriticalDamage));
						_count = 0;
					}
				}
				else
				{
					// The count is floored at 1, so a zone detected through ModifyDamage with no
					// sword owned still gives one unit.
					int count = ((owned < 1) ? 1 : owned);
					Stat stat = player.stat;
					double percent = stat.GetPercent(Stat.Kind.CriticalDamage);
					// The bonus is 0.3 per copy divided by the stat's current percent multiplier
					// when that is above 0.001. For count 2 and percent 1.5 this gives 0.4, and
					// with percent near 0 it is 0.6.
					double bonus = ((percent > 0.001) ? (0.3 * (double)count / percent) : (0.3 * (double)count));
					// Rebuilds only when the buff is missing, the zone was just entered, the count
					// changed, or the bonus moved by 0.0001 or more.
					if (!(_buff != null && _inZone && _count == count && Math.Abs(bonus - _lastPP) < 0.0001))
					{
						// The old buff is detached and stats updated before reading, so "before"
						// excludes it.
						DetachBuff();
						stat.UpdateIfNecessary();
						double final = stat.GetFinal(Stat.Kind.CriticalDamage);
						_buff = new Stat.Values(new Stat.Value[] { new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.CriticalDamage, (float)bonus) });
						stat.AttachValues(_buff);
						stat.UpdateIfNecessary();
						double after = stat.GetFinal(Stat.Kind.CriticalDamage);
						_lastPP = bonus;
						_count = count;
						_inZone = true;
						LogTransition((count > 1) ? ("进入腐化区域（" + count + " 件叠加）") : "进入腐化区域", count, final, after);
					}
				}
			}
			catch (Exception ex)
			{
				if (!_warned)
				{
					_warned = true;
					D.Warn("[DECADENCE] Tick 异常: " + ex.Message);
				}
			}
		}
		/// <summary>
		/// Only the first three transitions are written, unless CoinOfExtinctionMod.DiagOn is set.
		/// </summary>
		private static void LogTransition(string what, int count, double before, double after)
		{
			_transitions++;
			if (_transitions <= 3 || CoinOfExtinctionMod.DiagOn)
			{
				D.Line("[DECADENCE] " + what + " → 暴击伤害倍率 " + before.ToString("0.000") + " → " + after.ToString("0.000") + ((count > 1) ? ("（" + count + " 件 × +" + 0.3.ToString() + "）") : ""));
			}
		}
		/// <summary>
		/// Errors while detaching are swallowed and _buff is cleared anyway, so the next Tick
		/// builds a fresh one.
		/// </summary>
		private static void DetachBuff()
		{
			if (!(_owner == null) && _buff != null)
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
				_buff = null;
			}
		}
		/// <summary>
		/// Ability scan first: any ModifyDamage at or above MustCritChance counts. Geometry is
		/// tried only when a sword is owned, and then only on every 5th call (ticks 1 to 4 return
		/// false, tick 5 scans) unless the previous scan was positive, in which case it scans every
		/// call.
		/// </summary>
		private static bool InZone(Character owner, bool allowGeometry)
		{
			if (owner == null)
			{
				return false;
			}
			if (owner.ability != null)
			{
				if (_chanceField == null)
				{
					_chanceField = AccessTools.Field(typeof(ModifyDamage), "_extraCriticalChance");
				}
				if (_chanceField != null)
				{
					for (int i = 0; i < owner.ability.Count; i++)
					{
						if (owner.ability[i] is AbilityInstance { ability: var ability } && ability is ModifyDamage modifyDamage)
						{
							object value = _chanceField.GetValue(modifyDamage);
							if (value != null && Convert.ToSingle(value) >= MustCritChance)
							{
								return true;
							}
						}
					}
				}
			}
			if (!allowGeometry)
			{
				return false;
			}
			if (!_byGeometry && ++_geoTicks % 5 != 0)
			{
				return false;
			}
			return _byGeometry = InZoneByGeometry(owner);
		}
		/// <summary>
		/// Looks for EffectZone objects whose name contains "Decadence", ignoring case. Their box
		/// is the union of the sprite bounds, falling back to collider bounds when no sprite
		/// exists.
		/// </summary>
		private static bool InZoneByGeometry(Character owner)
		{
			try
			{
				Transform transform = owner.transform;
				if (transform == null)
				{
					return false;
				}
				Vector2 pos = transform.position;
				UnityEngine.Object[] zones = UnityEngine.Object.FindObjectsOfType(typeof(EffectZone));
				if (zones == null)
				{
					return false;
				}
				for (int i = 0; i < zones.Length; i++)
				{
					EffectZone zone = zones[i] as EffectZone;
					if (zone == null || zone.gameObject == null)
					{
						continue;
					}
					string name = zone.gameObject.name;
					if (name == null || name.IndexOf("Decadence", StringComparison.OrdinalIgnoreCase) < 0)
					{
						continue;
					}
					Bounds bounds = default(Bounds);
					bool hasBounds = false;
					SpriteRenderer[] sprites = zone.GetComponentsInChildren<SpriteRenderer>(true);
					for (int j = 0; j < sprites.Length; j++)
					{
						if (!(sprites[j] == null) && !(sprites[j].sprite == null))
						{
							if (!hasBounds)
							{
								bounds = sprites[j].bounds;
								hasBounds = true;
							}
							else
							{
								bounds.Encapsulate(sprites[j].bounds);
							}
						}
					}
					if (!hasBounds)
					{
						Collider2D[] colliders = zone.GetComponentsInChildren<Collider2D>(true);
						for (int j = 0; j < colliders.Length; j++)
						{
							if (!(colliders[j] == null))
							{
								if (!hasBounds)
								{
									bounds = colliders[j].bounds;
									hasBounds = true;
								}
								else
								{
									bounds.Encapsulate(colliders[j].bounds);
								}
							}
						}
					}
					// The player position may lie up to 0.2 outside the box horizontally, 1 below
					// it or 1.5 above it.
					if (hasBounds && pos.x >= bounds.min.x - 0.2f && pos.x <= bounds.max.x + 0.2f && pos.y >= bounds.min.y - 1f && pos.y <= bounds.max.y + 1.5f)
					{
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				if (!_warned)
				{
					_warned = true;
					D.Warn("[DECADENCE] 区域几何判定异常: " + ex.Message);
				}
			}
			return false;
		}
	}
}
