/*
 * Makes the first skill used while the Living Armor 2 second energy bar is full cost no energy,
 * and refreshes that skill's cooldown instead. FrameUpdate must be driven each frame. It finds the
 * player, hooks the player's action-start event, follows the current weapon's ValueGauge and
 * counts transitions between full and not full in _cycle. The Harmony prefix on
 * LivingArmorPassive.Expire reads that shared static state and chooses whether to skip Expire.
 * _armed and a _freeCycle that differs from _cycle both mean a free use is still open.
 * OnGaugeChanged also bumps _cycle whenever the gauge crosses full. The swap patch in the sibling
 * file calls NotifySwap, ConsumeStableAtSwap, LastFull, ForceStableCheck and ArmFromSwap. Clear
 * resets everything when no player exists.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Abilities.Customs;
using Characters.Actions;
using Characters.Cooldowns;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using HarmonyLib;
using Level;
using Services;
using Singletons;
using UnityEngine;
using Action = Characters.Actions.Action;
using Object = UnityEngine.Object;
using Time = UnityEngine.Time;
using Gauge = Characters.Gear.Weapons.Gauges.Gauge;

namespace ZalmeZo
{
	internal static class Patch_LivingArmor2_StableFreeSkill
	{
		private static AccessTools.FieldRef<LivingArmorPassive, ValueGauge> _gaugeRef;

		private static AccessTools.FieldRef<LivingArmorPassive, SkillInfo[]> _skillsRef;

		/// <summary>
		/// Last weapon seen, compared by plain reference to detect a weapon or form change.
		/// </summary>
		private static Weapon _w;

		private static ValueGauge _g;

		/// <summary>
		/// Energy on the previous frame; comparing it with the current value finds the frame on
		/// which the gauge reaches or leaves full.
		/// </summary>
		private static float _prev;

		/// <summary>
		/// Set when the gauge becomes full or by ArmFromSwap; the next full-energy Expire uses it
		/// up.
		/// </summary>
		private static bool _armed;

		private static bool _lastFull;

		/// <summary>
		/// Bumped on every full/not-full transition and after each paid Expire; a free Expire is
		/// allowed whenever _freeCycle differs from it.
		/// </summary>
		private static int _cycle;

		/// <summary>
		/// -1 never equals _cycle while _cycle stays non-negative, so this value means the free use
		/// is still open.
		/// </summary>
		private static int _freeCycle = -1;

		private static ValueGauge _expireG;

		/// <summary>
		/// -999 keeps the elapsed-time checks large until a real timestamp is stored.
		/// </summary>
		private static float _fullAt = -999f;

		private static float _freeAt = -999f;

		private static ValueGauge _subG;

		private static Action _lastSkill;

		private static float _lastSkillAt = -999f;

		private static float _swapAt = -999f;

		private static int _logCd;

		private static int _logPress;

		private static int _logGrace;

		private const float FillGrace = 0.4f;

		/// <summary>
		/// A weapon change within this many seconds of a swap does not disarm the free skill.
		/// </summary>
		private const float SwapGrace = 2.5f;

		private static Character _hooked;

		private static bool _stableAtSwap;

		private static float _swapStartAt = -999f;

		private static float _stableCheckAt = -999f;

		private static int _logStart;

		private static MethodInfo _onGaugeChanged;

		private static int _logForce;

		private static int _logFull;

		private static int _logFree;

		private static int _logFix;

		private static int _logW;

		private static int _logE;

		private static int _hb;

		private static int _err;

		internal static void FrameUpdate(float dt)
		{
			try
			{
				Character player = Player();
				if (player == null)
				{
					Clear();
					return;
				}
				EnsureHooked(player);
				Weapon weapon = Dominator.CurrentWeapon(player);
				// The object casts bypass UnityEngine.Object's overloaded ==, so a destroyed
				// weapon still counts as the same reference.
				if ((object)weapon != (object)_w)
				{
					Weapon oldWeapon = _w;
					_g = null;
					_w = weapon;
					if (weapon == null || !IsLivingArmor2(weapon))
					{
						_prev = 0f;
						// Outside the swap grace, leaving LivingArmor_2 drops _armed and
						// _lastFull. Inside it, they survive the form change.
						if (Time.unscaledTime - _swapAt > SwapGrace)
						{
							_armed = false;
							_lastFull = false;
						}
					}
					else
					{
						try
						{
							_g = weapon.GetComponentInChildren<ValueGauge>(true);
						}
						catch
						{
							_g = null;
						}
						Subscribe(_g);
						if (_g != null)
						{
							// On first entry (no earlier weapon), _prev takes the current energy,
							// so a gauge that is already full is not counted as a fresh fill. On a
							// form change _prev is 0, so a full gauge counts as just filled on the
							// next step.
							_prev = (oldWeapon == null) ? _g.currentValue : 0f;
							if (_logW++ < 12)
							{
								D.Dbg("[LA2W] 武器变化（" + ((oldWeapon == null) ? "进场" : "换形态") + "）→ 能量 " + _g.currentValue.ToString("0") + " / " + _g.maxValue.ToString("0") + "，_prev 设为 " + _prev.ToString("0") + "，armed=" + _armed.ToString());
							}
						}
					}
				}
				// Everything below needs the second bar; without it only a heartbeat branch runs,
				// once every 300 frames.
				if (_g == null || !((Gauge)_g).secondBar)
				{
					if (_hb++ % 300 == 0)
					{
						D.Dbg("[LA2D] 心跳：g=" + ((_g != null) ? "有" : "空") + " secondBar=" + ((_g != null) ? ((Gauge)_g).secondBar.ToString() : "-") + " w=" + ((weapon != null) ? weapon.name : "null"));
					}
					return;
				}
				float energy = _g.currentValue;
				float maxValue = _g.maxValue;
				// For 3 seconds after a swap, while energy is above 0.5, the attacher is asked to
				// re-check the gauge at most every 0.2 seconds.
				if ((double)Time.unscaledTime - (double)_swapAt < 3.0 && (double)energy > 0.5 && (double)Time.unscaledTime - (double)_stableCheckAt > 0.2)
				{
					_stableCheckAt = Time.unscaledTime;
					ForceStableCheck(weapon, _g);
				}
				// Snaps a value just below max to max, for example 99.995 of 100 becomes 100, so
				// the 0.001 full tests elsewhere accept it.
				if ((double)energy >= (double)maxValue - 0.01 && energy < maxValue)
				{
					if (_logFix++ < 8)
					{
						D.Dbg("[LA2F] 能量浮点尾巴补正：" + energy.ToString("0.###") + " → " + maxValue.ToString("0") + "（否则 isMax/attacher 都不认满）");
					}
					_g.Set(maxValue);
					energy = maxValue;
				}
				// Below full: disarms, and bumps _cycle only on the frame the gauge leaves full.
				if (energy < maxValue - 0.001f)
				{
					_armed = false;
					if (_prev >= maxValue - 0.001f)
					{
						_cycle++;
					}
					_prev = energy;
				}
				else
				{
					_lastFull = true;
					// Rising from below full to full arms the free skill, opens a new cycle and
					// starts the 0.4-second grace window used by Prefix.
					if (_prev < maxValue - 0.001f)
					{
						_armed = true;
						_cycle++;
						_fullAt = Time.unscaledTime;
						if (_logFull++ < 8)
						{
							D.Dbg("[LA2] 灵魂之火叠满第二格 → 本次稳定态首个技能不消耗能量（" + energy.ToString("0") + " / " + maxValue.ToString("0") + "）");
						}
					}
					_prev = energy;
				}
			}
			catch (Exception ex)
			{
				if (_err++ < 3)
				{
					D.Err("[LA2] Tick 异常：" + ex.Message);
				}
			}
		}

		/// <summary>
		/// Returning false skips the original Expire, which is how the energy cost is avoided;
		/// returning true lets it run.
		/// </summary>
		internal static bool Prefix(LivingArmorPassive __instance)
		{
			try
			{
				if (__instance == null)
				{
					return true;
				}
				if (_gaugeRef == null)
				{
					_gaugeRef = AccessTools.FieldRefAccess<LivingArmorPassive, ValueGauge>("_gauge");
				}
				ValueGauge gauge = _gaugeRef(__instance);
				if (gauge == null || !((Gauge)gauge).secondBar)
				{
					return true;
				}
				float currentValue = gauge.currentValue;
				float maxValue = gauge.maxValue;
				bool full = (double)currentValue >= (double)maxValue - 0.001;
				// A gauge instance not seen before resets the free use and, if that gauge is
				// already full, restarts the grace window.
				if ((object)gauge != (object)_expireG)
				{
					_expireG = gauge;
					_freeCycle = -1;
					Subscribe(gauge);
					if (full)
					{
						_fullAt = Time.unscaledTime;
					}
				}
				// True within 0.4 seconds of the gauge becoming full or being armed.
				bool justFull = (double)Time.unscaledTime - (double)_fullAt < 0.4000000059604645;
				if (_logE++ < 60)
				{
					D.Dbg("[LA2E] Expire：能量 " + currentValue.ToString("0.#") + " / " + maxValue.ToString("0") + "，armed=" + _armed.ToString() + "，周期 " + _cycle.ToString() + "/免费于 " + _freeCycle.ToString() + "，刚叠满=" + justFull.ToString() + "，距替换 " + (Time.unscaledTime - _swapAt).ToString("0.00") + "s");
				}
				// Not full: Expire runs normally, and the new cycle reopens the free use for the
				// next fill.
				if (!full)
				{
					_cycle++;
					_armed = false;
					_lastFull = false;
					return true;
				}
				// Just filled: Expire is skipped and the cooldown refreshed, but _armed and
				// _freeCycle stay as they are, so the free use is still open afterward.
				if (justFull)
				{
					if (_logGrace++ < 12)
					{
						D.Dbg("[LA2G] 刚叠满宽限 → 这次 Expire 不扣能量、也不消耗免费机会（" + currentValue.ToString("0") + " / " + maxValue.ToString("0") + "）");
					}
					RefreshSkillCooldown(__instance);
					return false;
				}
				// Marking _freeCycle equal to _cycle closes the free use until the next transition
				// bumps _cycle.
				if (_armed || _freeCycle != _cycle)
				{
					_armed = false;
					_freeCycle = _cycle;
					_freeAt = Time.unscaledTime;
					if (_logFree++ < 8)
					{
						D.Dbg("[LA2] 稳定态首个技能 → 不消耗能量（" + currentValue.ToString("0") + " / " + maxValue.ToString("0") + "，周期 " + _cycle + "）");
					}
					RefreshSkillCooldown(__instance);
					return false;
				}
				// Any Expire within 0.25 seconds after the free one is also skipped.
				if ((double)Time.unscaledTime - (double)_freeAt < 0.25)
				{
					return false;
				}
				// Paid Expire; bumping _cycle makes _freeCycle differ again, so a later Expire
				// that still finds the gauge full qualifies as free.
				_cycle++;
				_lastFull = false;
				if (_logPress++ < 8)
				{
					D.Dbg("[LA2] 稳定态第二个技能 → 正常扣能量（" + currentValue.ToString("0") + " / " + maxValue.ToString("0") + "，周期 " + _cycle + "）");
				}
				return true;
			}
			catch (Exception ex)
			{
				if (_err++ < 3)
				{
					D.Err("[LA2] Expire 异常：" + ex.Message);
				}
				return true;
			}
		}

		/// <summary>
		/// Picks the skill whose action started within the last 0.6 seconds. Failing that, it picks
		/// the first enhanced skill still short of its max stacks. It then zeroes that skill's
		/// remaining cooldown; with no suitable skill it does nothing.
		/// </summary>
		private static void RefreshSkillCooldown(LivingArmorPassive inst)
		{
			try
			{
				Action skill = null;
				if (_lastSkill != null && (double)Time.unscaledTime - (double)_lastSkillAt < 0.6)
				{
					skill = _lastSkill;
				}
				if (skill == null)
				{
					skill = FirstCoolingSkill(inst);
				}
				if (skill == null)
				{
					return;
				}
				CooldownSerializer cooldown = skill.cooldown;
				if (cooldown == null || cooldown.time == null)
				{
					return;
				}
				float remainTime = cooldown.time.remainTime;
				cooldown.time.remainTime = 0f;
				if (_logCd++ < 12)
				{
					D.Dbg("[LA2R] 稳定态首个技能 → 刷新冷却（" + skill.name + "：" + remainTime.ToString("0.00") + "s → 0，可用次数 " + cooldown.time.stacks + "/" + cooldown.time.maxStack + "）");
				}
			}
			catch (Exception ex)
			{
				if (_err++ < 3)
				{
					D.Err("[LA2R] 刷新冷却异常：" + ex.Message);
				}
			}
		}

		/// <summary>
		/// Walks _enhancedSkills in order and returns the first action whose cooldown stacks are
		/// below maxStack, or null.
		/// </summary>
		private static Action FirstCoolingSkill(LivingArmorPassive inst)
		{
			try
			{
				if (inst == null)
				{
					return null;
				}
				if (_skillsRef == null)
				{
					_skillsRef = AccessTools.FieldRefAccess<LivingArmorPassive, SkillInfo[]>("_enhancedSkills");
				}
				SkillInfo[] skills = _skillsRef(inst);
				if (skills == null)
				{
					return null;
				}
				for (int i = 0; i < skills.Length; i++)
				{
					SkillInfo info = skills[i];
					if (info == null || info.action == null)
					{
						continue;
					}
					CooldownSerializer cooldown = info.action.cooldown;
					if (cooldown != null && cooldown.time != null && cooldown.time.stacks < cooldown.time.maxStack)
					{
						return info.action;
					}
				}
			}
			catch (Exception ex)
			{
				if (_err++ < 3)
				{
					D.Err("[LA2R] 找冷却技能异常：" + ex.Message);
				}
			}
			return null;
		}

		/// <summary>
		/// Keeps exactly one gauge subscribed: it detaches the handler from the previous gauge,
		/// then attaches it to the new one. A gauge that is already full on subscribe opens a new
		/// cycle with the free use and grace window reset.
		/// </summary>
		private static void Subscribe(ValueGauge g)
		{
			try
			{
				if ((object)g == (object)_subG)
				{
					return;
				}
				if (_subG != null)
				{
					_subG.onChanged -= OnGaugeChanged;
				}
				_subG = g;
				if (!(g == null))
				{
					g.onChanged += OnGaugeChanged;
					if ((double)g.currentValue >= (double)g.maxValue - 0.001)
					{
						_cycle++;
						_fullAt = Time.unscaledTime;
						_freeCycle = -1;
					}
				}
			}
			catch (Exception ex)
			{
				if (_err++ < 3)
				{
					D.Err("[LA2] 订阅能量条异常：" + ex.Message);
				}
			}
		}

		/// <summary>
		/// Tracks full-state changes reported by the subscribed gauge itself, including changes
		/// that happen between frames; changes within the same state do nothing.
		/// </summary>
		private static void OnGaugeChanged(float oldValue, float newValue)
		{
			try
			{
				ValueGauge subG = _subG;
				if (subG == null)
				{
					return;
				}
				float maxValue = subG.maxValue;
				bool nowFull = (double)newValue >= (double)maxValue - 0.001;
				bool wasFull = (double)oldValue >= (double)maxValue - 0.001;
				if (nowFull && !wasFull)
				{
					_cycle++;
					_fullAt = Time.unscaledTime;
				}
				else if (!nowFull && wasFull)
				{
					_cycle++;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Unhooks the player event and the gauge handler and returns all per-run state to its
		/// initial values, so a new player starts fresh.
		/// </summary>
		private static void Clear()
		{
			try
			{
				if (_hooked != null)
				{
					_hooked.onStartAction -= OnStartAction;
				}
			}
			catch
			{
			}
			_hooked = null;
			_w = null;
			_g = null;
			_prev = 0f;
			_armed = false;
			_lastFull = false;
			_stableAtSwap = false;
			_cycle = 0;
			_freeCycle = -1;
			_expireG = null;
			_fullAt = -999f;
			_freeAt = -999f;
			_lastSkill = null;
			_lastSkillAt = -999f;
			Subscribe(null);
		}

		/// <summary>
		/// True once the gauge has been seen full; it is cleared by an Expire that finds the gauge
		/// not full, by a paid Expire, or by leaving the weapon outside the swap grace.
		/// </summary>
		internal static bool LastFull => _lastFull;

		/// <summary>
		/// One-shot read: the flag is cleared on every call, and it counts only within 5 seconds of
		/// the swap starting.
		/// </summary>
		internal static bool ConsumeStableAtSwap()
		{
			bool result = _stableAtSwap && (double)Time.unscaledTime - (double)_swapStartAt < 5.0;
			_stableAtSwap = false;
			return result;
		}

		/// <summary>
		/// Records the latest Skill action for RefreshSkillCooldown. For Swap actions, it stamps
		/// the swap time and notes whether the second bar was full just before the swap.
		/// </summary>
		private static void OnStartAction(Action a)
		{
			try
			{
				if (a == null)
				{
					return;
				}
				if (a.type == Action.Type.Skill)
				{
					_lastSkill = a;
					_lastSkillAt = Time.unscaledTime;
				}
				if (a.type != Action.Type.Swap)
				{
					return;
				}
				_swapAt = Time.unscaledTime;
				_swapStartAt = _swapAt;
				ValueGauge gauge = _g;
				Weapon weapon = Dominator.CurrentWeapon(Player());
				// If FrameUpdate has no gauge cached, the current weapon's gauge is looked up
				// directly.
				if (gauge == null && weapon != null)
				{
					try
					{
						gauge = weapon.GetComponentInChildren<ValueGauge>(true);
					}
					catch
					{
						gauge = null;
					}
				}
				_stableAtSwap = gauge != null && ((Gauge)gauge).secondBar && (double)gauge.currentValue >= (double)gauge.maxValue - 0.001;
				if (_logStart++ < 12)
				{
					D.Dbg("[LA2T] 替换动作开始：能量 " + ((gauge != null) ? (gauge.currentValue.ToString("0.#") + " / " + gauge.maxValue.ToString("0")) : "?") + "，稳定态=" + _stableAtSwap);
				}
			}
			catch (Exception ex)
			{
				if (_err++ < 3)
				{
					D.Err("[LA2T] onStartAction 异常：" + ex.Message);
				}
			}
		}

		/// <summary>
		/// Moves the action-start handler to a new player, so it is never attached twice to the
		/// same character.
		/// </summary>
		private static void EnsureHooked(Character p)
		{
			if ((object)_hooked == (object)p)
			{
				return;
			}
			try
			{
				if (_hooked != null)
				{
					_hooked.onStartAction -= OnStartAction;
				}
			}
			catch
			{
			}
			_hooked = p;
			try
			{
				if (p != null)
				{
					p.onStartAction += OnStartAction;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Calls the attacher's private OnGaugeValueChanged(0, current) through reflection, as if
		/// the gauge had just risen from zero, so the attacher re-evaluates the current energy. It
		/// does nothing when the weapon, gauge, attacher or method is missing.
		/// </summary>
		internal static void ForceStableCheck(Weapon w, ValueGauge g)
		{
			try
			{
				if (w == null || g == null)
				{
					return;
				}
				LivingArmor2PassiveAttacher attacher;
				try
				{
					attacher = w.GetComponentInChildren<LivingArmor2PassiveAttacher>(true);
				}
				catch
				{
					attacher = null;
				}
				if (!(attacher == null))
				{
					if (_onGaugeChanged == null)
					{
						_onGaugeChanged = AccessTools.Method(typeof(LivingArmor2PassiveAttacher), "OnGaugeValueChanged", new Type[2]
						{
							typeof(float),
							typeof(float)
						}, null);
					}
					if (!(_onGaugeChanged == null))
					{
						_onGaugeChanged.Invoke(attacher, new object[2] { 0f, g.currentValue });
						if (_logForce++ < 12)
						{
							D.Dbg("[LA2C] 主动让 attacher 判定稳定态：能量 " + g.currentValue.ToString("0.#") + " / " + g.maxValue.ToString("0"));
						}
					}
				}
			}
			catch (Exception ex)
			{
				if (_err++ < 3)
				{
					D.Err("[LA2C] attacher 判定异常：" + ex.Message);
				}
			}
		}

		internal static void NotifySwap()
		{
			_swapAt = Time.unscaledTime;
		}

		/// <summary>
		/// Opens a free use directly: it arms, clears _freeCycle and restarts the 0.4-second grace
		/// window.
		/// </summary>
		internal static void ArmFromSwap()
		{
			_armed = true;
			_freeCycle = -1;
			_fullAt = Time.unscaledTime;
			if (_logFull++ < 12)
			{
				D.Dbg("[LA2] 替换补满第二格 → 本次稳定态首个技能不消耗能量");
			}
		}

		/// <summary>
		/// Same clone-suffix stripping as the gauge name check; only the exact name LivingArmor_2
		/// matches.
		/// </summary>
		private static bool IsLivingArmor2(Weapon w)
		{
			try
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
				int idx = name.IndexOf("(Clone)", StringComparison.Ordinal);
				if (idx >= 0)
				{
					name = name.Substring(0, idx).Trim();
				}
				return name == "LivingArmor_2";
			}
			catch
			{
				return false;
			}
		}

		internal static void Install(Harmony h)
		{
			try
			{
				// If the parameterless Expire or Prefix is not found, nothing is patched.
				MethodInfo expire = AccessTools.Method(typeof(LivingArmorPassive), "Expire", Type.EmptyTypes, null);
				MethodInfo pre = typeof(Patch_LivingArmor2_StableFreeSkill).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic);
				if (expire == null || pre == null)
				{
					D.Err("[LA2] 缺件 —— 稳定态首技能免能量未安装（expire=" + (expire != null) + ", pre=" + (pre != null) + "）");
					return;
				}
				h.Patch(expire, new HarmonyMethod(pre), null, null, null, null);
				D.Line("[PATCHED] LivingArmorPassive::Expire —— 灵魂骑士稳定态首个技能不消耗能量");
			}
			catch (Exception ex)
			{
				D.Err("[LA2] 安装失败：" + ex);
			}
		}

		private static Character Player()
		{
			try
			{
				Service service = Singleton<Service>.Instance;
				LevelManager level = ((service != null) ? service.levelManager : null);
				return (level != null) ? level.player : null;
			}
			catch
			{
				return null;
			}
		}
	}
}
