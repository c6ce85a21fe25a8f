/*
 * Adjusts the spear weapons whose object names contain Skeleton_Spear, with extra effects for the
 * _3 and _4 names. A Harmony prefix on ByAbility.Run runs the decorator's _onDetached operations
 * directly and skips the original Run, but only while a spear is held and the ByAbility's
 * StatBonus carries one specific stat entry. Tick, run each frame, keeps a dash-distance stat and
 * an onGiveDamage handler on the player that raises dash damage. It also lengthens the weapon's
 * 1.3 ModifyDamage buff to two seconds and, for _4, adds a gauge multiplier once per instance.
 * When neither weapon is held, DetachSwapPerm removes the stat and handler; the per-instance
 * caches are emptied wholesale once they pass a size limit.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    internal static class Patch_SpearVanguard
    {
        /// <summary>
        /// Entry added to the _4 weapon's gauge multiplier sum under _gaugeKey.
        /// </summary>
        private const float GaugeExtra = 2f;
        /// <summary>
        /// Taken from the first qualifying ByAbility's runtime type and reused for every later
        /// instance.
        /// </summary>
        private static FieldInfo _fOnDetached; // ByAbility._onDetached
        internal const float DashBuffDuration = 2f; // 疾驰命中 +30% 段 ModifyDamage 的新时长（原 0.5 秒）
        private const float DashBuffPercent = 1.3f; // 要延长的 buff：「伤害增加 30%」的 ModifyDamage（_damagePercent=1.3）
        private static FieldInfo _fDmgPercent; // ModifyDamage._damagePercent
        internal const float DashPermExtra = 0.5f; // 技能替换效果 +50%（疾驰距离 DashDistance +0.5），常驻
        internal const float DashDamageAdd = 0.5f;  // 疾驰攻击伤害加成基础值（先锋队 +50%；先锋队长另加 +50%）
        /// <summary>
        /// _dist is the stat block attached to _distOwner, _dashDamage is the bonus
        /// OnDashGiveDamage reads, and _dmgSub is the player whose onGiveDamage holds the handler.
        /// </summary>
        private static Characters.Stat.Values _dist;
        private static Characters.Character _distOwner;
        private static float _dashDamage;
        private static Characters.Character _dmgSub;

        // ── ByAbility 前缀安装 + 疾驰判定 ────────────────────────────
        internal static void Install(HarmonyLib.Harmony h)
        {
            try
            {
                Type at = HarmonyLib.AccessTools.TypeByName("Characters.Operations.Decorator.ByAbility");
                // The type is looked up by name, so if it is absent m stays null and the patch is
                // skipped with an error.
                MethodInfo m = at != null ? HarmonyLib.AccessTools.Method(at, "Run", new[] { typeof(Character) }) : null;
                // The prefix takes the instance as object, so it needs no compile-time reference
                // to the ByAbility type.
                MethodInfo pre = HarmonyLib.AccessTools.Method(typeof(Patch_SpearVanguard), nameof(ForceEvasionBranch), new[] { typeof(object), typeof(Character) });
                if (m == null || pre == null) { D.Err("[SPEAR] 找不到 ByAbility::Run —— 疾驰无敌帧修复未安装"); return; }
                h.Patch(m, prefix: new HarmonyMethod(pre));
                D.Line("[SPEAR][PATCHED] ByAbility::Run（继续突进 buff 期间疾驰保留无敌帧）");
            }
            catch (Exception e) { D.Err("[SPEAR] 安装失败: " + e); }
        }

        // 疾驰缓存：instanceID → 是否先锋队（StatBonus 含 +2.5%Evasion 的那份 ByAbility）
        private static readonly HashSet<int> _evaOk = new HashSet<int>();
        /// <summary>
        /// Negative results are cached too, so the reflection walk runs at most once per instance
        /// until the sets are cleared.
        /// </summary>
        private static readonly HashSet<int> _evaNo = new HashSet<int>();
        // 方法反查缓存（省每次 AccessTools.Method 的比较 + 分配）
        private static readonly Dictionary<Type, MethodInfo> _runOf = new Dictionary<Type, MethodInfo>(8);
        /// <summary>
        /// A shared Invoke argument array avoids an allocation per call; it is nulled after each
        /// call so it does not keep the player referenced.
        /// </summary>
        private static readonly object[] _argBuf = new object[1];

        // Owner 调用 Run 前检查：Owner 持先锋队 + 这份 ByAbility 确实带「闪避时 buff」语义 → 强制未 buff 分支
        private static readonly Dictionary<int, byte> _spearOf = new Dictionary<int, byte>(8);

        private static bool IsSpearFamily(Weapon w)
        {
            if (w == null || w.gameObject == null) return false;
            int id = w.GetInstanceID();
            // Results are cached by instance ID as 1 or 0; any name containing Skeleton_Spear
            // counts, so both _3 and _4 pass, and the cache is emptied once it holds more than 64
            // entries.
            if (_spearOf.TryGetValue(id, out byte cv)) return cv == 1;
            string n = w.gameObject.name;
            bool sp = !string.IsNullOrEmpty(n) && n.IndexOf("Skeleton_Spear", StringComparison.Ordinal) >= 0;
            if (_spearOf.Count > 64) _spearOf.Clear();
            _spearOf[id] = (byte)(sp ? 1 : 0);
            return sp;
        }

        private static bool IsEndlessRushCheck(object byAbility)
        {
            if (byAbility == null) return false;
            // The cast sits outside the try, so a non-Unity instance throws into
            // ForceEvasionBranch's catch, which lets the original Run proceed.
            int id = ((UnityEngine.Object)byAbility).GetInstanceID();
            if (_evaOk.Contains(id)) return true;
            if (_evaNo.Contains(id)) return false;
            bool ok = false;
            try
            {
                // Walks ByAbility._ability, then AbilityComponent.ability, then StatBonus._stat; a
                // single entry with kindIndex 23 and a value within 0.01 of 2.5 is enough, e.g.
                // 2.505 matches and 2.6 does not.
                FieldInfo fAb = byAbility.GetType().GetField("_ability", BindingFlags.Instance | BindingFlags.NonPublic);
                object ab = fAb != null ? fAb.GetValue(byAbility) : null;
                if (ab != null)
                {
                    PropertyInfo pAbility = typeof(AbilityComponent).GetProperty("ability");
                    object inner = pAbility != null ? pAbility.GetValue(ab, null) : null;
                    if (inner != null && inner.GetType().Name == "StatBonus")
                    {
                        FieldInfo fStat = inner.GetType().GetField("_stat", BindingFlags.Instance | BindingFlags.NonPublic);
                        if (fStat != null && fStat.FieldType == typeof(Characters.Stat.Values))
                        {
                            Characters.Stat.Values sv = (Characters.Stat.Values)fStat.GetValue(inner);
                            if (sv != null && sv.values != null)
                            {
                                bool ev = false;
                                for (int k = 0; k < sv.values.Length; k++)
                                {
                                    Characters.Stat.Value vv = sv.values[k];
                                    if (vv.kindIndex == 23 && Mathf.Abs((float)vv.value - 2.5f) < 0.01f) ev = true;
                                }
                                ok = ev; // 黄色 StatBonus：额外 +50% 敏捷 + 额外 +5% 跳跃 + 额外 +2.5% 闪避
                            }
                        }
                    }
                }
            }
            catch (Exception) { ok = false; }
            // Both sets are cleared together once their combined size passes 256, and then the
            // current result is recorded.
            if (_evaOk.Count + _evaNo.Count > 256) { _evaOk.Clear(); _evaNo.Clear(); }
            (ok ? _evaOk : _evaNo).Add(id);
            return ok;
        }

        /// <summary>
        /// Returning false skips the original Run; every early exit and the catch return true, so
        /// the original runs unchanged in those cases.
        /// </summary>
        private static bool ForceEvasionBranch(object __instance, Character owner)
        {
            try
            {
                if (owner == null || owner.playerComponents == null) return true;
                if (__instance == null) return true;
                if (!IsSpearFamily(Dominator.CurrentWeapon(owner))) return true;
                if (!IsEndlessRushCheck(__instance)) return true;
                if (_fOnDetached == null)
                {
                    _fOnDetached = __instance.GetType().GetField("_onDetached", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (_fOnDetached == null) return true;
                }
                object onDetachedA = _fOnDetached.GetValue(__instance); // OperationInfos/Function → 直接 Run（真 InOrder 会连撞 _running=true 而静默）
                if (onDetachedA == null) return true;
                Type ta = onDetachedA.GetType();
                MethodInfo run;
                // Lookups are cached per runtime type, including a null result; a null entry makes
                // this and every later call fall back to the original Run.
                if (!_runOf.TryGetValue(ta, out run))
                {
                    run = HarmonyLib.AccessTools.Method(ta, "Run", new[] { typeof(Character) });
                    if (_runOf.Count > 32) _runOf.Clear();
                    _runOf[ta] = run;
                    if (run == null) return true;
                }
                if (run == null) return true;
                _argBuf[0] = owner;
                try { run.Invoke(onDetachedA, _argBuf); } finally { _argBuf[0] = null; }
                if (D.Once("spear_evasion")) D.Line("[SPEAR] 继续突进 buff 期间疾驰：保留无敌帧（强制未buff分支，" + owner.name + "）");
                return false; // 跳过 OnAttachedFunc / RemainAliveOnDash / StatBonus+2.5%
            }
            catch (Exception e) { if (D.Once("spear_eva_err")) D.Err("[SPEAR] ByAbility 前缀异常：" + e.Message); return true; }
        }

        // ── 帧 Tick：衍生（持武器期每帧幂等，兼容跨重生 / 热重载），每武器一次性 buff ─────
        internal static void Tick()
        {
            try
            {
                Character p = Dominator.LastPlayer;
                if (p == null || p.playerComponents == null || p.stat == null) { DetachSwapPerm(); return; }
                Weapon w = Dominator.CurrentWeapon(p);
                string n = (w != null && w.gameObject != null) ? w.gameObject.name : null;
                bool is3 = !string.IsNullOrEmpty(n) && n.IndexOf("Skeleton_Spear_3", StringComparison.Ordinal) >= 0; // 先锋队（担当）
                bool is4 = !string.IsNullOrEmpty(n) && n.IndexOf("Skeleton_Spear_4", StringComparison.Ordinal) >= 0; // 先锋队长（队长等级×3）
                if (!is3 && !is4) { DetachSwapPerm(); return; }
                // The _4 weapon gets a 1.0 dash damage bonus and _3 gets 0.5; because is4 is
                // tested first, a name containing both gets 1.0.
                EnsureSwapPerm(p, is4 ? 1.0f : 0.5f);
                EnsureBuffDuration(w);
                EnsureBuffed(w, n, is3, is4);
            }
            catch (Exception e) { if (D.Once("spear_tick_err")) D.Err("[SPEAR] Tick 异常：" + e.Message); }
        }

        /// <summary>
        /// IDs of weapon instances already scanned, recorded whether or not a matching buff was
        /// found.
        /// </summary>
        private static readonly HashSet<int> _dashBuffDone = new HashSet<int>();
        private static readonly Dictionary<Type, FieldInfo> _fCompOf = new Dictionary<Type, FieldInfo>(8);

        // 疾驰命中 +30% 的 buff：把那段 ModifyDamage(_damagePercent=1.3) 的 duration 延长到 2 秒（原 0.5 秒）
        private static void EnsureBuffDuration(Weapon w)
        {
            if (w == null || w.gameObject == null) return;
            int id = w.GetInstanceID();
            if (_dashBuffDone.Contains(id)) return;
            // Searches children, including inactive ones, because the attachers can sit anywhere
            // under the weapon.
            AbilityAttacher[] atts = w.GetComponentsInChildren<AbilityAttacher>(true);
            if (atts == null || atts.Length == 0) return;
            int hit = 0;
            for (int i = 0; i < atts.Length; i++)
            {
                AbilityAttacher att = atts[i];
                if (att == null) continue;
                FieldInfo fc = CompFieldOf(att.GetType()); // _abilityComponent 在基类 AbilityAttacher 里 → 沿基类链找
                if (fc == null) continue;
                AbilityComponent ac = fc.GetValue(att) as AbilityComponent;
                if (ac == null) continue;
                Ability ab = ac.ability as Ability;
                // The ability type is matched by its exact name, so a subclass with a different
                // name is skipped.
                if (ab == null || ab.GetType().Name != "ModifyDamage") continue;
                // Resolved from the first ModifyDamage seen and reused for all later ones.
                if (_fDmgPercent == null) _fDmgPercent = HarmonyLib.AccessTools.Field(ab.GetType(), "_damagePercent");
                if (_fDmgPercent == null) continue;
                object pv = _fDmgPercent.GetValue(ab);
                if (!(pv is float)) continue;
                float pc = (float)pv;
                // e.g. a _damagePercent of 1.3 passes, while 1.5 is skipped.
                if (Math.Abs(pc - DashBuffPercent) > 0.01f) continue; // 只改「伤害 +30%」的疾驰 buff，别的 ModifyDamage 不动
                if (Math.Abs(ab.duration - DashBuffDuration) < 0.01f) continue; // 已改过
                float orig = ab.duration;
                ab.duration = DashBuffDuration; // 仅影响本实例（本武器）；新 Attach 的容器才按字段实例化，别的武器 / 变体不受影响
                hit++;
                D.Line("[SPEAR] 疾驰命中 +30% 的 buff 时长 " + orig.ToString("0.##") + " → " + DashBuffDuration.ToString("0.##") + " 秒（" + w.gameObject.name + "）");
            }
            // The ID is recorded even when nothing matched, so the scan is not repeated and the
            // miss message is logged once.
            if (_dashBuffDone.Count > 64) _dashBuffDone.Clear();
            _dashBuffDone.Add(id);
            if (hit == 0 && D.Once("spear_buffdur_miss"))
                D.Line("[SPEAR] 未找到「_damagePercent=1.3 的 ModifyDamage」—— 疾驰 buff 时长保持原版 0.5 秒");
        }

        // 沿类型继承链找 _abilityComponent（AbilityAttacher 基类声明的 protected 字段）
        private static FieldInfo CompFieldOf(Type t)
        {
            FieldInfo f;
            if (_fCompOf.TryGetValue(t, out f)) return f;
            // Looks on the concrete type first and then on each base type; a null result is cached
            // as well.
            for (Type c = t; c != null && f == null; c = c.BaseType)
                f = c.GetField("_abilityComponent", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (_fCompOf.Count > 64) _fCompOf.Clear();
            _fCompOf[t] = f;
            return f;
        }

        // 技能替换效果 +50%（疾驰距离）+ 疾驰攻击伤害加成，挂载在 Player 身上随持武器出现
        private static void EnsureSwapPerm(Character p, float dashDmg)
        {
            // A new Values block is built when none exists or the player changed; DetachSwapPerm
            // also removes the damage handler and zeroes _dashDamage, so both are set up again
            // below.
            if (_dist == null || p != _distOwner)
            {
                DetachSwapPerm();
                // A PercentPoint DashDistance value of 0.5, reported as +50% in the log.
                _dist = new Characters.Stat.Values(new[] { new Characters.Stat.Value(Characters.Stat.Category.PercentPoint, Characters.Stat.Kind.DashDistance, (double)DashPermExtra) });
                _distOwner = p;
                p.stat.AttachOrUpdateValues(_dist);
                p.stat.UpdateIfNecessary();
                D.Line("[SPEAR] 替换效果常驻：疾驰距离 +50% 已挂载（" + p.name + "）");
            }
            else p.stat.AttachOrUpdateValues(_dist); // 幂等

            // The handler follows the current player: it is removed from the previous one before
            // being added to p.
            if (!ReferenceEquals(_dmgSub, p))
            {
                if (_dmgSub != null)
                {
                    try { _dmgSub.onGiveDamage.Remove(OnDashGiveDamage); } catch { }
                }
                _dmgSub = p;
                p.onGiveDamage.Add(0, OnDashGiveDamage); // 加成额由 Tick 每帧经 EnsureSwapPerm 更新
            }
            // Logs only when the bonus changes; switching from _3 to _4 moves it from 0.5 to 1.0,
            // and because 1.0 exceeds 0.51 the log names the leader variant.
            if (_dashDamage != dashDmg)
            {
                _dashDamage = dashDmg;
                if (dashDmg > 0f) D.Line("[SPEAR] 替换效果常驻：疾驰攻击伤害 +" + (int)(dashDmg * 100) + "% 生效（" + (dashDmg > DashDamageAdd + 0.01f ? "先锋队长：替换效果 +50% + 追加 +50%" : "先锋队：追加 +50%") + "）");
            }
        }

        private static void DetachSwapPerm()
        {
            // With this at zero, OnDashGiveDamage changes nothing even if the handler is still
            // registered.
            _dashDamage = 0f;
            if (_dist != null)
            {
                try { if (_distOwner != null && _distOwner.stat != null) _distOwner.stat.DetachValues(_dist); } catch { }
                _dist = null; _distOwner = null;
            }
            if (_dmgSub != null)
            {
                try { _dmgSub.onGiveDamage.Remove(OnDashGiveDamage); } catch { }
                _dmgSub = null;
            }
        }

        // 疾驰 = MotionType.Dash，系数直接加到游戏自己的倍率通路里（multiplier += ，基础 ×1 再加 +DashDamageAdd）
        private static bool OnDashGiveDamage(Characters.ITarget target, ref Characters.Damage damage)
        {
            float add = _dashDamage; // 先锋队 0.5；先锋队长 1.0（替换效果 +50% + 追加 +50%）
            if (add <= 0f) { return false; }
            // Only Dash-type hits are changed; other hits pass through untouched.
            if (damage.motionType != Characters.Damage.MotionType.Dash) { return false; }
            // For a dash hit with multiplier 1, this gives 1.5 with _3 and 2.0 with _4.
            damage.multiplier += add;
            // Every path returns false, including after the damage has been changed.
            return false;
        }

        // 每武器一次性：先锋队长能量获取 ×3（基础 ×1 + 这份 ×2）
        private static readonly HashSet<int> _done = new HashSet<int>();
        private static readonly object _gaugeKey = new object(); // Sum<float> 的唯一键（独立实例）

        private static void EnsureBuffed(Weapon w, string n, bool is3, bool is4)
        {
            if (w == null || n == null) return;
            if (!is3 && !is4) return;
            int id = w.GetInstanceID();
            if (_done.Count > 64) _done.Clear();
            // HashSet.Add returns false for an ID already present, so each instance is handled
            // once while it stays in the set.
            if (!_done.Add(id)) return; // 每武器实例只挂一次
            // _3 weapons are recorded in the set but get no gauge change.
            if (is4)
            {
                ValueGauge g = w.gauge as ValueGauge;
                if (g != null && g.multiplier != null) g.multiplier.AddOrUpdate(_gaugeKey, GaugeExtra);
                if (D.Once("spear_gauged_" + n)) D.Line("[SPEAR] " + n + "：能量获取 ×3（+200%）");
            }
        }
    }
}
