/*
 * Adjusts three weapons at runtime: two bow variants and two Minotaurus behaviours. For the bow, a
 * tick runs once a second or on a weapon swap. It picks a tier from the weapon's prefab name and
 * attaches a flat crit-chance bonus to the player's Stat. It zeroes the distance crit fields of
 * ModifyDamageByDistance through reflection and keeps the old values so ForceDetach can write them
 * back. For tier 3 it turns crit chance above 100% into a capped crit damage bonus. The Minotaurus
 * parts add Harmony prefixes that keep the gauge, and strip AirAndGroundConstraint entries from
 * the stomp action, keeping the old array for restore. All state is static, so only one player and
 * weapon are tracked at a time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Weapons.Minotaurus;
using Characters.Actions;
using Characters.Actions.Constraints;
using Characters.Gear.Weapons;
using Level;
using Services;
using Singletons;
using UnityEngine;
using Action = Characters.Actions.Action;

namespace ZalmeZo {
    /// <summary>
    /// 弓箭大师 / 狙击手 暴击重做：
    ///   原版「近/远距离暴击率」清零，改成「暴击率常驻 +50%」
    ///   （Stat.AttachValues 叠加，随切武器挂卸，换别的武器马上消失）。
    ///   狙击手「暴击封顶后的暴击率 → 转化为暴击伤害（上限 +50%）」：溢出部分 ×2 折算暴伤，封顶钳 0.5。
    ///   原版距离暴击：Weapon._abilityAttacher / _passiveAbilityAttacher → AbilityComponent._ability
    ///   → ModifyDamageByDistance.additionalCriticalChance / _additionalCriticalDamagePercentMultiplier 反射归零；
    ///   attacher 取不到时用 Character.ability 列表兜底。
    /// </summary>
    internal static class Patch_Hunter_CritRework {
        /// <summary>
        /// Used only in UpdateCritToDamage, where the product is then clamped by OverCap for the
        /// current tier.
        /// </summary>
        private const double GainPerOverflow = 2.0;  // 每 1% 溢出暴击率 → +2% 暴伤
        /// <summary>
        /// Clear stops recording once 16 entries exist but still zeroes further instances, so
        /// RestoreOriginals writes back at most 16.
        /// </summary>
        private const int MaxOrig = 16;              // 最多记录的原值实例数

        /// <summary>
        /// Indexed by the value from Tier, which returns only 0, 2 or 3, so index 1 is never read;
        /// both bow tiers get +0.5 crit chance.
        /// </summary>
        private static readonly float[] CritBonus = new float[] { 0f, 0f, 0.5f, 0.5f };
        /// <summary>
        /// Only tier 3 has a nonzero cap, so UpdateCritToDamage returns early for tier 2.
        /// </summary>
        private static readonly float[] OverCap = new float[] { 0f, 0f, 0f, 0.5f };

        /// <summary>
        /// _owner, _stat and _tier describe which Stat the buffs are attached to; DetachBuffs
        /// clears all three together.
        /// </summary>
        private static Character _owner;
        private static Stat _stat;
        /// <summary>
        /// Last weapon seen by FrameUpdate; a change triggers an immediate pass that bypasses the
        /// one-second throttle.
        /// </summary>
        private static Weapon _w;
        /// <summary>
        /// Set even when NeutralizeOriginal found nothing, so a weapon is scanned only once until
        /// ForceDetach resets this.
        /// </summary>
        private static Weapon _neutralized; // 原版距离暴击已按当前武器清过哪把（反射触底，只做一次）
        private static int _tier;
        /// <summary>
        /// The exact Values objects that were attached are kept, because DetachValues is given the
        /// same instance to remove.
        /// </summary>
        private static Stat.Values _critBuff;
        private static Stat.Values _cdBuff;
        /// <summary>
        /// Seconds since the last full pass; _log limits error output to the first three failures
        /// across FrameUpdate and NeutralizeOriginal.
        /// </summary>
        private static float _acc;
        private static int _log;

        // 原版「按距离加暴击」两个字段的字段信息（动态装配，缺件则降级）
        private static FieldInfo _fCc;
        /// <summary>
        /// Both fields are resolved lazily on the first NeutralizeOriginal call; RestoreOriginals
        /// does nothing while either is null.
        /// </summary>
        private static FieldInfo _fCd;
        /// <summary>
        /// One cleared ability instance with the crit chance and crit damage values it held before
        /// being zeroed.
        /// </summary>
        private sealed class Orig { internal ModifyDamageByDistance Ab; internal float Cc, Cd; }
        private static readonly List<Orig> _origs = new List<Orig>();
        private static FieldInfo _fAtMain;
        private static FieldInfo _fAtPassive;
        /// <summary>
        /// Cached "components" property of the attacher container type; CollectAttachers
        /// re-resolves it when the container type differs.
        /// </summary>
        private static PropertyInfo _pComps;
        /// <summary>
        /// MinValue is a sentinel that can never be within 0.0005 of a real result, so the next
        /// conversion pass always reattaches.
        /// </summary>
        private static double _lastPP = double.MinValue;
        /// <summary>
        /// Caches per attacher type, including null results, so types lacking _abilityComponent are
        /// not reflected on again.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo> _compFields = new Dictionary<Type, FieldInfo>();

        /// <summary>
        /// Order matters: player check, throttle, tier check, base buff, neutralizing, then
        /// conversion, which reads the Stat after the base buff is attached.
        /// </summary>
        internal static void FrameUpdate(float dt) {
            try {
                Character p = Player();
                if (p == null) { ForceDetach(); return; }
                Weapon w = Dominator.CurrentWeapon(p);
                bool swapped = w != _w;
                _acc += dt;
                // With 60 fps frames of about 0.016 s, roughly 63 frames pass before the next full
                // pass unless the weapon changes.
                if (!swapped && _acc < 1f) return;
                _acc = 0f; _w = w;

                int tier = Tier(w);

                // Leaving the bow detaches the Stat buffs only; the zeroed ability fields stay
                // zeroed until ForceDetach restores them.
                if (tier == 0) {
                    // 不是弓箭大师 / 狙击手：摘除常驻暴击率再走（切走即失效的要求）
                    if (_tier != 0) { DetachBuffs(); D.Line("[HCRIT] 已离开弓箭大师 / 狙击手 → 常驻暴击率已摘除"); }
                    return;
                }

                Stat stat = p.stat;
                if (stat == null) return;
                // A swap from Hunter_2 to Hunter_3 changes _tier, so the old +50% is detached
                // before the new one is attached and the bonus never stacks.
                if (!ReferenceEquals(_owner, p) || _tier != tier || !ReferenceEquals(_stat, stat)) {
                    DetachBuffs();
                    _owner = p; _tier = tier; _stat = stat;
                    _critBuff = new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.CriticalChance, CritBonus[tier]));
                    stat.AttachValues(_critBuff);
                    _lastPP = double.MinValue;
                    D.Line("[HCRIT] " + (tier == 2 ? "弓箭大师" : "狙击手") + "：常驻暴击率 +" + (CritBonus[tier] * 100f).ToString("0") + "%" +
                           (tier == 3 ? "，溢出转暴伤上限 +" + (OverCap[tier] * 100f).ToString("0") + "%" : ""));
                }

                // 原版「按距离加暴击」每换一把武器清一次（反射归零）
                if (!ReferenceEquals(w, _neutralized)) {
                    NeutralizeOriginal(w, p);
                    _neutralized = w;
                }

                // Runs on every throttled pass so that crit chance gained from other sources keeps
                // the conversion current.
                if (tier == 3) UpdateCritToDamage();
            } catch (Exception ex) {
                if (_log++ < 3) D.Err("[HCRIT] 异常：" + ex.Message);
            }
        }

        /// <summary>
        /// Clears _w and _neutralized so the next FrameUpdate treats the weapon as new, then writes
        /// the saved distance crit values back.
        /// </summary>
        internal static void ForceDetach() {
            DetachBuffs();
            _w = null; _neutralized = null;
            RestoreOriginals();
        }

        /// <summary>
        /// Detaches from the Stat the buffs were attached to, not from whatever the player holds
        /// now; a failing detach is ignored and the references are dropped anyway.
        /// </summary>
        private static void DetachBuffs() {
            Stat s = _stat;
            if (s != null) {
                if (_cdBuff != null) { try { s.DetachValues(_cdBuff); } catch { } }
                if (_critBuff != null) { try { s.DetachValues(_critBuff); } catch { } }
            }
            _cdBuff = null; _critBuff = null; _stat = null; _owner = null;
            _tier = 0; _lastPP = double.MinValue;
        }

        /// <summary>
        /// Worked example: a final crit chance of 2.2 gives cc 1.2 and over 0.2, so g is 0.4, under
        /// the 0.5 cap. A final value of 2.4 gives g 0.8, clamped to 0.5.
        /// </summary>
        private static void UpdateCritToDamage() {
            Stat s = _stat;
            if (s == null || _tier < 2) return;
            double cap = OverCap[_tier];
            if (cap <= 0) return;
            // Recomputes pending changes so GetFinal reflects the crit buff attached earlier in
            // the same pass.
            s.UpdateIfNecessary();
            double cc = s.GetFinal(Stat.Kind.CriticalChance) - 1.0;    // 暴击率（100% = 1）
            double over = cc - 1.0;                                    // 暴击率高于 100% 的部分
            if (over < 0) over = 0;
            double g = over * GainPerOverflow;                         // 每 1% 溢出 → 2% 暴伤
            if (g > cap) g = cap;
            double baseCd = s.GetPercent(Stat.Kind.CriticalDamage);    // 暴击伤害原始 PP
            // The attached percent point is g divided by the base crit damage percent, for example
            // 0.4 / 2.0 = 0.2. A base near zero yields 0, and no buff is attached.
            double need = baseCd > 0.001 ? g / baseCd : 0.0;
            if (Math.Abs(need - _lastPP) < 0.0005) return;             // 终值没变 → 不动 Stat 字典
            _lastPP = need;
            // Removing the previous conversion buff before attaching the new one keeps at most one
            // on the Stat.
            if (_cdBuff != null) { try { s.DetachValues(_cdBuff); } catch { } _cdBuff = null; }
            if (need > 0.0005) { var v = new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.CriticalDamage, (float)need));
                                 s.AttachValues(v); _cdBuff = v; }
            D.Line("[HCRIT] 暴击率 " + (cc * 100.0).ToString("0.#") + "%（溢出 " + (over * 100.0).ToString("0.#") + "% ×" +
                   GainPerOverflow.ToString("0.#") + "）→ 暴伤 +" + (g * 100.0).ToString("0.#") + "%（上限 +" + (cap * 100.0).ToString("0") + "%）");
        }

        /// <summary>
        /// Looks in the weapon's two attacher containers first, then in child components, then in
        /// the character's ability list, stopping at the first source that clears something.
        /// </summary>
        private static void NeutralizeOriginal(Weapon w, Character p) {
            if (w == null) return;
            if (_fCc == null) {
                Type mt = typeof(ModifyDamageByDistance);
                _fCc = mt.GetField("additionalCriticalChance", BindingFlags.Instance | BindingFlags.NonPublic);
                _fCd = mt.GetField("_additionalCriticalDamagePercentMultiplier", BindingFlags.Instance | BindingFlags.NonPublic);
                // On missing fields _fCc stays null, so lookup is retried on the next weapon; the
                // caller still marks this weapon as handled.
                if (_fCc == null || _fCd == null) { if (_log++ < 3) D.Err("[HCRIT] 反射缺件（cc=" + (_fCc != null) + ", cd=" + (_fCd != null) + "）→ 原版距离暴击没清掉"); return; }
            }

            int cleared = 0;
            // 武器的技能在 Weapon._abilityAttacher（主动）/ _passiveAbilityAttacher（常驻）上，
            // 经 components 属性取 attacher → AbilityComponent._ability
            var attachers = new List<AbilityAttacher>();
            if (_fAtMain == null) {
                _fAtMain = typeof(Weapon).GetField("_abilityAttacher", BindingFlags.Instance | BindingFlags.NonPublic);
                _fAtPassive = typeof(Weapon).GetField("_passiveAbilityAttacher", BindingFlags.Instance | BindingFlags.NonPublic);
                // After this error the null FieldInfo makes CollectAttachers return at once, so
                // the child-component fallback below is used.
                if (_fAtMain == null || _fAtPassive == null) { if (_log++ < 3) D.Err("[HCRIT] Weapon 上找不到 attacher 容器（main=" + (_fAtMain != null) + ", passive=" + (_fAtPassive != null) + "）"); }
            }
            CollectAttachers(w, _fAtMain, attachers);
            CollectAttachers(w, _fAtPassive, attachers);
            // 散落兜底：技能直接挂在子物体上
            if (attachers.Count == 0) { try { AbilityAttacher[] aas = w.GetComponentsInChildren<AbilityAttacher>(true); if (aas != null) attachers.AddRange(aas); } catch { } }
            for (int i = 0; i < attachers.Count; i++) {
                AbilityAttacher aa = attachers[i];
                if (aa == null) continue;
                Type t = aa.GetType();
                FieldInfo fc;
                if (!_compFields.TryGetValue(t, out fc)) { fc = t.GetField("_abilityComponent", BindingFlags.Instance | BindingFlags.NonPublic); _compFields[t] = fc; }
                if (fc == null) continue;
                ModifyDamageByDistance mdd = null;
                // A failure reading one attacher skips only that attacher.
                try { AbilityComponent ac = fc.GetValue(aa) as AbilityComponent; if (ac != null) mdd = ac.ability as ModifyDamageByDistance; } catch { continue; }
                if (mdd != null && Clear(mdd)) cleared++;
            }
            // 主池兜底：attacher 里没清到 → 直接扫角色的能力列表
            if (cleared == 0 && p != null) {
                try {
                    CharacterAbilityManager cam = p.ability;
                    if (cam != null) {
                        for (int i = 0; i < cam.Count; i++) {
                            ModifyDamageByDistance m = cam[i] != null ? cam[i].ability as ModifyDamageByDistance : null;
                            if (m != null && Clear(m)) cleared++;
                        }
                    }
                } catch { }
                if (cleared > 0) D.Warn("[HCRIT] prefab attacher 没取到，已用角色能力列表兜底清零");
            }
            // This warning also fires when every matching ability was already zeroed, since those
            // do not count as cleared.
            if (cleared == 0) D.Warn("[HCRIT] 未找到原版「按距离加暴击」能力（可能 prefab 结构变了）");
        }

        /// <summary>
        /// Reads the container object from the weapon field, then its public "components" array;
        /// any reflection failure leaves the list unchanged.
        /// </summary>
        private static void CollectAttachers(Weapon w, FieldInfo f, List<AbilityAttacher> into) {
            if (w == null || f == null) return;
            object ra; try { ra = f.GetValue(w); } catch { return; } if (ra == null) return;
            try {
                Type t = ra.GetType();
                if (_pComps == null || _pComps.DeclaringType != t) _pComps = t.GetProperty("components", BindingFlags.Instance | BindingFlags.Public);
                if (_pComps == null) return;
                AbilityAttacher[] arr = _pComps.GetValue(ra, null) as AbilityAttacher[];
                if (arr != null) into.AddRange(arr);
            } catch { }
        }

        /// <summary>
        /// Returns true only when it changed a nonzero pair. Already-zero instances are neither
        /// recorded nor counted, so one instance is never recorded twice with zeros.
        /// </summary>
        private static bool Clear(ModifyDamageByDistance m) {
            float cc, cd;
            try { cc = (float)_fCc.GetValue(m); cd = (float)_fCd.GetValue(m); } catch { return false; }
            if (cc == 0f && cd == 0f) return false;
            // The values are recorded before zeroing, so a later failure in SetValue still leaves
            // the original available for restore.
            if (_origs.Count < MaxOrig) _origs.Add(new Orig { Ab = m, Cc = cc, Cd = cd });
            try { _fCc.SetValue(m, 0f); _fCd.SetValue(m, 0f); } catch { return false; }
            D.Line("[HCRIT] 原版「按距离加暴击」已清零（原值 暴击率 " + cc.ToString("0.##") + " / 暴伤 " + cd.ToString("0.##") + "）");
            return true;
        }

        /// <summary>
        /// Every recorded entry is attempted; failures are skipped silently, n counts only
        /// successful write-backs, and the list is emptied in every case.
        /// </summary>
        private static void RestoreOriginals() {
            if (_fCc == null || _fCd == null || _origs.Count == 0) { _origs.Clear(); return; }
            int n = 0;
            for (int i = 0; i < _origs.Count; i++) { try { _fCc.SetValue(_origs[i].Ab, _origs[i].Cc); _fCd.SetValue(_origs[i].Ab, _origs[i].Cd); n++; } catch { } }
            _origs.Clear();
            D.Line("[HCRIT] 已把原版距离暴击写回 " + n + " 个能力实例");
        }

        private static int Tier(Weapon w) {
            if (w == null || w.gameObject == null) return 0;
            string nm = w.gameObject.name; if (string.IsNullOrEmpty(nm)) return 0;
            // Instantiated objects carry a "(Clone)" suffix, so "Hunter_3(Clone)" is trimmed to
            // "Hunter_3" and maps to tier 3.
            int ix = nm.IndexOf("(Clone)", StringComparison.Ordinal);
            if (ix >= 0) nm = nm.Substring(0, ix).Trim();
            if (nm == "Hunter_2") return 2;
            if (nm == "Hunter_3") return 3;
            return 0;
        }

        /// <summary>
        /// Returns null when the service, level manager or player is missing, or when any access
        /// throws.
        /// </summary>
        private static Character Player() { try { Service s = Singleton<Service>.Instance; LevelManager lm = s != null ? s.levelManager : null; return lm != null ? lm.player : null; } catch { return null; } }
    }

    /// <summary>
    /// 牛头怪：MinotaurusPassive.UpdateTime 不再随时间清空气力；
    /// 攻击落空（StopRecodingAttacks 时未命中）后的那次 ResetStack 被跳过，能量条保留。
    /// </summary>
    internal static class Patch_Minotaurus_GaugeKeep {
        /// <summary>
        /// Null when the _attacked field could not be bound; in that case the StopRecodingAttacks
        /// and ResetStack prefixes are not installed.
        /// </summary>
        private static HarmonyLib.AccessTools.FieldRef<MinotaurusPassive, bool> _attackedRef;
        /// <summary>
        /// Handoff from StopPrefix to the next ResetPrefix call: which instance stopped recording,
        /// and whether its following reset should be skipped.
        /// </summary>
        private static MinotaurusPassive _stopOwner;
        private static bool _keepThisTime;
        private static bool _logged;

        /// <summary>
        /// All three targets and the three prefix methods must resolve, or nothing is patched. The
        /// UpdateTime patch is applied first and stays in place even if the _attacked accessor
        /// fails.
        /// </summary>
        internal static void Install(HarmonyLib.Harmony h) {
            try {
                Type mt = typeof(MinotaurusPassive);
                MethodInfo ut = HarmonyLib.AccessTools.Method(mt, "UpdateTime", new Type[] { typeof(float) });
                MethodInfo stop = HarmonyLib.AccessTools.Method(mt, "StopRecodingAttacks", Type.EmptyTypes);
                MethodInfo reset = HarmonyLib.AccessTools.Method(mt, "ResetStack", Type.EmptyTypes);
                MethodInfo mp = HarmonyLib.AccessTools.Method(typeof(Patch_Minotaurus_GaugeKeep), "Prefix");
                MethodInfo mps = HarmonyLib.AccessTools.Method(typeof(Patch_Minotaurus_GaugeKeep), "StopPrefix");
                MethodInfo mpr = HarmonyLib.AccessTools.Method(typeof(Patch_Minotaurus_GaugeKeep), "ResetPrefix");
                if (ut == null || stop == null || reset == null || mp == null || mps == null || mpr == null) {
                    D.Err("[MINO-GAUGE] 目标缺失（UpdateTime=" + (ut != null) + " StopRecodingAttacks=" + (stop != null) + " ResetStack=" + (reset != null) + "）→ 地震蓄能仍会消失");
                    return;
                }
                h.Patch(ut, prefix: new HarmonyLib.HarmonyMethod(mp));
                D.Line("[MINO-GAUGE][PATCHED] MinotaurusPassive::UpdateTime（地震蓄能不再随时间清零）");
                try { _attackedRef = HarmonyLib.AccessTools.FieldRefAccess<MinotaurusPassive, bool>("_attacked"); }
                catch (Exception atEx) { D.Err("[MINO-GAUGE] _attacked 字段未找到 → 攻击落空仍会清空: " + atEx.Message); }
                if (_attackedRef != null) {
                    h.Patch(stop, prefix: new HarmonyLib.HarmonyMethod(mps));
                    h.Patch(reset, prefix: new HarmonyLib.HarmonyMethod(mpr));
                    D.Line("[MINO-GAUGE][PATCHED] MinotaurusPassive::StopRecodingAttacks / ResetStack（这一刀没打出地震也不再清空能量条）");
                }
            } catch (Exception ex) { D.Err("[MINO-GAUGE] Install 异常: " + ex.Message); }
        }

        /// <summary>
        /// A Harmony prefix returning false skips the original, so UpdateTime never runs while the
        /// mod is enabled; a null setting counts as enabled, and an exception lets the original
        /// run.
        /// </summary>
        private static bool Prefix() { try { if (GearMod.Enabled != null && !GearMod.Enabled.Value) return true; return false; } catch { return true; } }

        /// <summary>
        /// Always lets the original run and only records state. A failed read of _attacked is
        /// treated as a hit, so the following reset proceeds.
        /// </summary>
        private static bool StopPrefix(MinotaurusPassive __instance) {
            try {
                if (GearMod.Enabled != null && !GearMod.Enabled.Value) return true;
                if (__instance == null || _attackedRef == null) return true;
                bool atk = false; try { atk = _attackedRef(__instance); } catch { atk = true; }
                _stopOwner = __instance; _keepThisTime = !atk;
            } catch { }
            return true;
        }

        private static bool ResetPrefix(MinotaurusPassive __instance) {
            try {
                if (GearMod.Enabled != null && !GearMod.Enabled.Value) return true;
                if (__instance == null) return true;
                // The flag is cleared before skipping, so only the first reset after a missed
                // swing is suppressed; later resets on the same instance run normally.
                if (_keepThisTime && ReferenceEquals(_stopOwner, __instance)) {
                    _keepThisTime = false;
                    if (!_logged) { _logged = true; D.Line("[MINO-GAUGE] 这一刀没打出地震伤害 → 能量条保留（原版会整条清空）"); }
                    return false;
                }
            } catch { }
            return true;
        }
    }

    /// <summary>
    /// 牛头怪3：大地粉碎（PowerStomp = Stomp_PowerStomp）原版带 Air&amp;Ground 限制
    /// → 移除该限制，地面按 ↓+攻击 即可释放（仍需气力满 3 层）。
    /// </summary>
    internal static class Patch_Minotaurus_StompOnGround {
        private static Weapon _w;
        private static float _acc;
        private static int _log;
        /// <summary>
        /// The action whose constraint array was replaced, together with the original array, which
        /// ForceDetach writes back.
        /// </summary>
        private static Action _patched;
        private static Constraint[] _orig;
        private static FieldInfo _fCons;
        private static FieldInfo _fComps;

        internal static void Tick(float dt) {
            try {
                Character p = Player();
                Weapon w = p != null ? Dominator.CurrentWeapon(p) : null;
                bool swapped = w != _w;
                _acc += dt;
                // The same throttle as the bow tick: a full pass once a second unless the current
                // weapon changed.
                if (!swapped && _acc < 1.0f) return;
                _acc = 0f;
                _w = w;
                // _w is updated before this return so that losing the player or weapon still
                // counts as a swap on the next tick.
                if (p == null || w == null) return;
                if (!IsMinotaurus3(w)) return;                      // 仅牛头怪3世动刀

                // 切手切武器后脚本重建 → _patched 对象可能已销毁：失效就允许重打
                if (_patched != null && _patched.gameObject != null) return;

                Action stomp = FindPowerStomp(p);
                if (stomp == null) return;
                if (RemoveAirRequirement(stomp))
                    D.Line("[MINO] 牛头怪3世：大地粉碎已取消「必须滞空」→ 地面按 ↓ + 攻击 即可释放（仍需气力满 3 层）");
            } catch (Exception ex) { if (_log++ < 3) D.Err("[MINO] 大地粉碎地面化异常：" + ex.Message); }
        }

        /// <summary>
        /// Puts the original array back into the patched action's constraint container, then resets
        /// all tracking so the next Tick scans again.
        /// </summary>
        internal static void ForceDetach() {
            if (_patched != null && _orig != null) {
                try {
                    object cons = _fCons != null ? _fCons.GetValue(_patched) : null;
                    if (cons != null && _fComps != null) _fComps.SetValue(cons, _orig);
                } catch { }
            }
            _patched = null; _orig = null; _w = null; _acc = 0f;
        }

        private static bool IsMinotaurus3(Weapon w) {
            if (w == null || w.gameObject == null) return false;
            string nm = w.gameObject.name; if (string.IsNullOrEmpty(nm)) return false;
            int ix = nm.IndexOf("(Clone)", StringComparison.Ordinal);
            if (ix >= 0) nm = nm.Substring(0, ix).Trim();
            return nm == "Minotaurus_3";
        }

        /// <summary>
        /// Returns the first attack skill whose object name contains "PowerStomp" (case-sensitive),
        /// as in "Stomp_PowerStomp". Otherwise it returns the first whose name contains "stomp" in
        /// any case, or null.
        /// </summary>
        private static Action FindPowerStomp(Character p) {
            List<Action> actions = p.actions;
            if (actions == null) return null;
            Action anyStomp = null;
            for (int i = 0; i < actions.Count; i++) {
                Action ac = actions[i];
                if (ac == null || ac.type != Action.Type.AttackSkill) continue;
                GameObject go = ac.gameObject; if (go == null) continue;
                string nm = go.name; if (string.IsNullOrEmpty(nm)) continue;
                if (nm.IndexOf("PowerStomp", StringComparison.Ordinal) >= 0) return ac;
                if (anyStomp == null && nm.IndexOf("Stomp", StringComparison.OrdinalIgnoreCase) >= 0) anyStomp = ac;
            }
            return anyStomp;
        }

        /// <summary>
        /// Reflects Action._constraints and its _components array once. It returns true only after
        /// writing a shorter array into the same constraint container.
        /// </summary>
        private static bool RemoveAirRequirement(Action act) {
            if (_fCons == null) {
                _fCons = typeof(Action).GetField("_constraints", BindingFlags.Instance | BindingFlags.NonPublic);
                _fComps = _fCons != null ? _fCons.FieldType.GetField("_components", BindingFlags.Instance | BindingFlags.NonPublic) : null;
                if (_fCons == null || _fComps == null) {
                    if (_log++ < 3) D.Err("[MINO] 反射缺件（constraints=" + (_fCons != null) + ", components=" + (_fComps != null) + "）→ 大地粉碎仍需滞空");
                    return false;
                }
            }
            object cons = _fCons.GetValue(act);
            if (cons == null) return false;
            Constraint[] comps = _fComps.GetValue(cons) as Constraint[];
            if (comps == null || comps.Length == 0) return false;

            int drop = 0;
            // Counting first sizes the new list and lets the method return without touching
            // actions that have no such constraint.
            for (int i = 0; i < comps.Length; i++) if (comps[i] is AirAndGroundConstraint) drop++;
            if (drop == 0) return false;               // 没有滞空限制 → 不改（别的 Stomp 变体保持原样）

            var kept = new List<Constraint>(comps.Length - drop);
            for (int i = 0; i < comps.Length; i++) {
                Constraint c = comps[i];
                if (c is AirAndGroundConstraint) continue;
                kept.Add(c);
            }
            // The original array and action are stored before the write, so ForceDetach can undo
            // it even if later code throws.
            _orig = comps; _patched = act;
            _fComps.SetValue(cons, kept.ToArray());    // 写回去掉滞空限制的新数组，原数组留作还原
            return true;
        }

        private static Character Player() { try { Services.Service s = Singletons.Singleton<Services.Service>.Instance; Level.LevelManager lm = s != null ? s.levelManager : null; return lm != null ? lm.player : null; } catch { return null; } }
    }
}
