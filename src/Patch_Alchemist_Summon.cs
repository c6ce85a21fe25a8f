/*
 * Moves the Alchemist weapon's UnstableSummon skill out of the weapon's regular skill setup and
 * lets the player fire it by holding up while pressing attack. It also shows a HUD ability icon
 * for the summon. Install resolves private members and patches two methods: InitPrefix edits the
 * summon's SkillInfo before Weapon.InitializeSkills runs, and ProcessPrefix intercepts Attack
 * actions of player characters. ProcessPrefix finds the summon through FindSummon, keeps the icon
 * in step through SyncIcon and RevokeIcon, and when input and cooldown allow, starts the summon's
 * action and skips the attack. ModSummonIcon is both the ability factory and its instance, and it
 * recomputes its fill from the summon action's cooldown. Static frame stamps limit firing and icon
 * syncing to once per frame.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Characters;
using Characters.Actions;
using Characters.Abilities;
using Characters.Controllers;
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using HarmonyLib;

namespace ZalmeZo {
    // [玩法·A14] 炼金术士 不稳定召唤（UnstableSummon）：
    //   1) Weapon.InitializeSkills 前缀：去掉 SkillInfo._hasAlways 并把 _weight 置 0，召唤不再强制占技能槽；
    //   2) 释放方式改为「按住 向上 + 攻击」—— Action::Process 前缀先拦截，成功释放则跳过原攻击逻辑；
    //   3) Action.cooldown 不变（仍吃 75 槽）。
    //   HUD：运行时挂 Characters.Abilities.IAbility 逐帧显示「召唤技能本身的冷却进度」（1 - 满条比例）。
    //       挂点：Character.ability.Add；进度读本地 SkillInfo.action.cooldown.gauge.currentValue。
    internal static class Patch_Alchemist_Summon {
        /// <summary>
        /// The check is strictly greater than, so a direction.y of exactly 0.66 does not count as
        /// up.
        /// </summary>
        private const float UpThreshold = 0.66f; // 摇杆向上的死区

        /// <summary>
        /// These are resolved once in Install, and InitPrefix uses them without null checks. That
        /// works because Install patches nothing when either one is missing.
        /// </summary>
        private static FieldInfo _fHasAlways, _fWeight; // SkillInfo._hasAlways / _weight
        /// <summary>
        /// These counters cap how many log lines each path writes. _err is shared by the try/catch
        /// blocks of InitPrefix, ProcessPrefix and SyncIcon, so at most three errors are reported
        /// across all of them.
        /// </summary>
        private static int _slotLog, _summonLog, _err;

        /// <summary>
        /// The key is matched as an ordinal, case-sensitive substring, so any skill key that
        /// contains this text counts as the summon.
        /// </summary>
        private const string SummonKey = "UnstableSummon"; // 不稳定召唤 skill key

        // 召唤图标挂载
        private static ModSummonIcon _iconAbility;        // 当前挂载的召唤图标
        /// <summary>
        /// Limits the "icon attached" log to six lines.
        /// </summary>
        private static int _iconLog;

        // cooldown.gauge 反射（Cooldowns.Gauge._gauge → Gauges.ValueGauge，_requiredAmount）
        private static FieldInfo _fCdGauge, _fCdRequired;

        /// <summary>
        /// Six members are required. If any of them is missing, the method logs which ones are
        /// absent and returns before patching, so neither patch is applied on its own. The two
        /// cooldown-gauge fields are optional; without them, RefreshState falls back to the
        /// cooldown's canUse state.
        /// </summary>
        internal static void Install(Harmony h) {
            try {
                _fHasAlways = HarmonyLib.AccessTools.Field(typeof(SkillInfo), "_hasAlways");
                _fWeight = HarmonyLib.AccessTools.Field(typeof(SkillInfo), "_weight");
                // The type is looked up by name. If it is not found, both gauge fields stay null.
                Type tCdGauge = HarmonyLib.AccessTools.TypeByName("Characters.Cooldowns.Gauge");
                _fCdGauge = tCdGauge != null ? HarmonyLib.AccessTools.Field(tCdGauge, "_gauge") : null;
                _fCdRequired = tCdGauge != null ? HarmonyLib.AccessTools.Field(tCdGauge, "_requiredAmount") : null;
                MethodInfo init = HarmonyLib.AccessTools.Method(typeof(Weapon), "InitializeSkills");
                MethodInfo initPre = HarmonyLib.AccessTools.Method(typeof(Patch_Alchemist_Summon), "InitPrefix", new Type[] { typeof(Weapon) });
                MethodInfo proc = HarmonyLib.AccessTools.Method(typeof(Characters.Actions.Action), "Process");
                MethodInfo procPre = HarmonyLib.AccessTools.Method(typeof(Patch_Alchemist_Summon), "ProcessPrefix", new Type[] { typeof(Characters.Actions.Action) });
                if (_fHasAlways == null || _fWeight == null || init == null || initPre == null || proc == null || procPre == null) {
                    D.Err("[AL-SUMMON] 缺件 —— 不稳定召唤改槽/热键未生效（hasAlways=" + (_fHasAlways != null).ToString() + ", weight=" + (_fWeight != null).ToString() + ", init=" + (init != null).ToString() + ", initPre=" + (initPre != null).ToString() + ", proc=" + (proc != null).ToString() + ", procPre=" + (procPre != null).ToString() + "）");
                    return;
                }
                h.Patch(init, prefix: new HarmonyMethod(initPre));
                h.Patch(proc, prefix: new HarmonyMethod(procPre));
                D.Line("[AL-SUMMON][PATCHED] Weapon::InitializeSkills —— 2/3 形态的不稳定召唤不再强制占技能槽");
                D.Line("[AL-SUMMON][PATCHED] Action::Process —— 炼金 ↑ + 攻击 手动释放不稳定召唤");
            } catch (Exception e) { D.Err("[AL-SUMMON] Install 异常: " + e); }
        }

        // InitPrefix: 召唤不再强制占技能槽（_hasAlways=false，_weight=0）。
        private static void InitPrefix(Weapon __instance) {
            try {
                // Casting to UnityEngine.Object makes the comparison use Unity's overloaded ==,
                // which also treats destroyed objects as null.
                if ((UnityEngine.Object)__instance == null || (UnityEngine.Object)__instance.gameObject == null) return;
                string n = __instance.gameObject.name;
                // Only weapons whose GameObject name contains "Alchemist" are changed; every other
                // weapon returns before any field is touched.
                if (string.IsNullOrEmpty(n) || n.IndexOf("Alchemist", StringComparison.Ordinal) < 0) return;
                // Passing true also collects SkillInfo components on inactive children, so summon
                // skills on disabled objects are edited too.
                SkillInfo[] skills = __instance.GetComponentsInChildren<SkillInfo>(true);
                if (skills == null || skills.Length == 0) return;
                for (int i = 0; i < skills.Length; i++) {
                    SkillInfo s = skills[i];
                    if ((UnityEngine.Object)s == null) continue;
                    string k = s.key;
                    if (string.IsNullOrEmpty(k) || k.IndexOf(SummonKey, StringComparison.Ordinal) < 0) continue;
                    // This runs on every InitializeSkills call. Repeated calls write the same
                    // values again, and only the log counter changes.
                    _fHasAlways.SetValue(s, (object)false);
                    _fWeight.SetValue(s, (object)0);
                    if (_slotLog++ < 6) D.Line("[AL-SUMMON] " + k + "（" + n + "）已从强制技能槽移除，只保留 ↑ + 攻击 手动释放");
                }
            } catch (Exception e) { if (_err++ < 3) D.Err("[AL-SUMMON] InitPrefix 异常: " + e.Message); }
        }

        // 玩家手动 ↑+攻击 释放（同帧只释放一次）。
        private static bool ProcessPrefix(Characters.Actions.Action __instance) {
            // Returning true lets the original Action.Process run. Every exit other than a
            // successful summon, including the catch block, ends in true.
            try {
                if ((UnityEngine.Object)__instance == null) return true;
                if (__instance.type != Characters.Actions.Action.Type.Attack) return true; // 只关心「攻击」动作
                Character p = __instance.owner;
                if ((UnityEngine.Object)p == null || p.type != Character.Type.Player) return true;

                // A weapon that is not an Alchemist yields a null summon, and SyncIcon then
                // removes the HUD icon.
                Weapon w = Dominator.CurrentWeapon(p);
                if ((UnityEngine.Object)w == null || (UnityEngine.Object)w.gameObject == null) return true;
                SkillInfo summon2 = w.gameObject.name.IndexOf("Alchemist", StringComparison.Ordinal) >= 0 ? FindSummon(w) : null;
                // The icon is synced before the null check so that it is also removed for
                // non-Alchemist weapons. The HUD is only updated from here, that is, when a
                // player's Attack action is processed.
                SyncIcon(p, summon2);
                if ((UnityEngine.Object)summon2 == null) return true;
                // After a summon fires, every other Attack Process from a player carrying the
                // summon is suppressed for the rest of that frame, not only a second summon.
                if (_firedFrame == Time.frameCount) return false; // 同帧只发一次
                PlayerInput pi = p.GetComponent<PlayerInput>();
                if ((UnityEngine.Object)pi == null || pi.attack == null) return true;
                if (!pi.attack.WasPressed) return true;       // 只在「攻击」刚按下时
                if (pi.direction.y <= UpThreshold) return true; // 且摇杆向上
                if ((UnityEngine.Object)summon2.action == null) return true;
                // canUse is checked first so that a summon still on cooldown never reaches
                // TryStart and leaves the attack untouched.
                if (!summon2.action.canUse) return true;          // 召唤本身还在冷却
                // If TryStart returns false, execution falls through to return true, and the
                // normal attack still runs.
                if (summon2.action.TryStart()) {
                    _firedFrame = Time.frameCount;
                    if (_summonLog++ < 8) D.Line("[AL-SUMMON] ↑ + 攻击 → 手动释放「" + summon2.key + "」（消耗 75 槽）");
                    // ↑+攻击 占过了本次动作 → 跳过原 Attack 逻辑，避免攻击覆盖
                    return false;
                }
            } catch (Exception e) { if (_err++ < 3) D.Err("[AL-SUMMON] ProcessPrefix 异常: " + e.Message); }
            return true;
        }

        /// <summary>
        /// Scans the weapon's skills array, not its child components, and returns the first summon
        /// in array order. It returns null when the array is null or no key matches.
        /// </summary>
        private static SkillInfo FindSummon(Weapon w) {
            SkillInfo[] skills = w.skills;
            if (skills == null) return null;
            for (int i = 0; i < skills.Length; i++) {
                SkillInfo s = skills[i];
                if ((UnityEngine.Object)s == null) continue;
                string k = s.key;
                if (!string.IsNullOrEmpty(k) && k.IndexOf(SummonKey, StringComparison.Ordinal) >= 0) return s;
            }
            return null;
        }

        // ---- HUD 能量图标 ----

        // 每帧至多一次：有召唤则挂上/更新图标，没有则摘除。
        private static void SyncIcon(Character p, SkillInfo summon) {
            // The stamp is written before the try block, so a sync that throws is not retried
            // within the same frame.
            if (Time.frameCount == _iconFrame) return;
            _iconFrame = Time.frameCount;
            try {
                if ((UnityEngine.Object)p == null || (UnityEngine.Object)p.ability == null) return;
                if ((UnityEngine.Object)summon == null) { RevokeIcon(p); return; }
                Sprite icon = null;
                // cachedIcon is tried first and GetIcon is the fallback, with exceptions from both
                // swallowed. With no icon, the method returns and leaves any attached icon as it
                // is.
                try { icon = summon.cachedIcon; } catch {}
                if ((UnityEngine.Object)icon == null) {
                    try { icon = summon.GetIcon(); } catch {}
                }
                if ((UnityEngine.Object)icon == null) return;
                // Owner and skill are compared by reference. If both match, the existing ability
                // only gets its sprite refreshed instead of being re-created.
                if (_iconAbility != null && _iconAbility.IsAttached && (object)_iconAbility.Owner == (object)p && (object)_iconAbility.Skill == (object)summon) {
                    _iconAbility.SetIcon(icon);
                    return;
                }
                // The old icon is revoked before a new one is created, so only one ModSummonIcon
                // is tracked at a time.
                RevokeIcon(p);
                ModSummonIcon created = new ModSummonIcon(p, summon, icon);
                p.ability.Add((Characters.Abilities.IAbility)created);
                // The new icon is kept only if Add led to Attach. Otherwise it is dropped and
                // _iconAbility stays null, so the next synced frame tries again.
                if (created.IsAttached) {
                    _iconAbility = created;
                    if (_iconLog++ < 6) D.Line("[AL-SUMMON] HUD 图标已挂上（" + summon.key + " 能量进度）");
                }
            } catch (Exception e) { if (_err++ < 3) D.Err("[AL-SUMMON] SyncIcon 异常：" + e.Message); }
        }

        /// <summary>
        /// The static reference is cleared before calling Remove, so it is dropped even if Remove
        /// throws.
        /// </summary>
        private static void RevokeIcon(Character p) {
            ModSummonIcon old = _iconAbility;
            _iconAbility = null;
            if (old == null) return;
            try {
                if ((UnityEngine.Object)p != null && (UnityEngine.Object)p.ability != null) p.ability.Remove(old);
            } catch {}
        }

        // ---- IAbility 壳（逐帧刷新能量图标 _fill） ----
        // 自包含：实现 Characters.Abilities.IAbility（工厂）+ Characters.Abilities.IAbilityInstance（运行时）。
        // 状态刷新由 IAbilityInstance.UpdateTime 驱动：读本地 SkillInfo.action.cooldown.gauge 的满条比例，
        // 没冷却则填满，有则 1 - 进度。
        private static int _firedFrame = -1;
        /// <summary>
        /// Both stamps start at -1 so that frame 0 is not mistaken for a frame that was already
        /// handled.
        /// </summary>
        private static int _iconFrame = -1;
        // 工厂 CreateInstance(owner) 返回 this；图标精灵缓存于实例，由 SyncIcon 顺手刷新。
        internal sealed class ModSummonIcon : Characters.Abilities.IAbility, Characters.Abilities.IAbilityInstance {
            private readonly Character _owner;
            private readonly SkillInfo _skill;    // 召唤 skill
            private Sprite _icon;                 // 召唤 skill 自身的图（cachedIcon/GetIcon）
            private bool _attached;
            // 反射从 Cooldowns.Gauge 取本地「召唤 CD」进度（fill = 1 - ValueGauge.currentValue / requiredAmount）。
            private float _fill = 1f;

            internal ModSummonIcon(Character owner, SkillInfo skill, Sprite icon) {
                _owner = owner;
                _skill = skill;
                _icon = icon;
            }
            internal bool IsAttached { get { return _attached; } }
            internal Character Owner { get { return _owner; } }
            internal SkillInfo Skill { get { return _skill; } }
            internal void SetIcon(Sprite s) { if ((UnityEngine.Object)s != null) _icon = s; }

            // ---- IAbility（工厂端）----
            float Characters.Abilities.IAbility.duration { get { return float.PositiveInfinity; } }
            int Characters.Abilities.IAbility.iconPriority { get { return 91; } }
            bool Characters.Abilities.IAbility.removeOnSwapWeapon { get { return false; } }
            void Characters.Abilities.IAbility.Initialize() { }
            /// <summary>
            /// Returning this makes the factory and the runtime instance the same object, so each
            /// ModSummonIcon exists once in the ability list.
            /// </summary>
            Characters.Abilities.IAbilityInstance Characters.Abilities.IAbility.CreateInstance(Character owner) { return this; }

            // ---- IAbilityInstance ----
            Character Characters.Abilities.IAbilityInstance.owner { get { return _owner; } }
            Characters.Abilities.IAbility Characters.Abilities.IAbilityInstance.ability { get { return this; } }
            /// <summary>
            /// This auto-property stores whatever the ability system assigns; this class never
            /// reads it.
            /// </summary>
            float Characters.Abilities.IAbilityInstance.remainTime { get; set; }
            bool Characters.Abilities.IAbilityInstance.attached { get { return _attached; } }
            Sprite Characters.Abilities.IAbilityInstance.icon { get { return _icon; } }
            float Characters.Abilities.IAbilityInstance.iconFillAmount { get { return _fill; } }
            bool Characters.Abilities.IAbilityInstance.iconFillInversed { get { return false; } }
            bool Characters.Abilities.IAbilityInstance.iconFillFlipped { get { return false; } }
            int Characters.Abilities.IAbilityInstance.iconStacks { get { return 0; } }
            /// <summary>
            /// With expired always false and an infinite duration, the icon stays until RevokeIcon
            /// removes it.
            /// </summary>
            bool Characters.Abilities.IAbilityInstance.expired { get { return false; } }
            void Characters.Abilities.IAbilityInstance.UpdateTime(float deltaTime) { RefreshState(); }
            void Characters.Abilities.IAbilityInstance.Refresh() { RefreshState(); }
            void Characters.Abilities.IAbilityInstance.Attach() { _attached = true; RefreshState(); }
            /// <summary>
            /// Detach resets the fill to full, so a stale fill value is not kept.
            /// </summary>
            void Characters.Abilities.IAbilityInstance.Detach() { _attached = false; _fill = 1f; }

            // 逐帧：读召唤 CD 进度（gauge 型 fill = 1 - currentValue / requiredAmount；其它按可用态）
            private void RefreshState() {
                // Every failure path, including exceptions, leaves the fill at 1.
                float fill = 1f;
                try {
                    Characters.Actions.Action act = _skill != null ? _skill.action : null;
                    Characters.Cooldowns.CooldownSerializer cs = act != null ? act.cooldown : null;
                    if (cs == null) { fill = 1f; }
                    else if (cs.type == Characters.Cooldowns.CooldownSerializer.Type.Gauge && cs.gauge != null) {
                        // Example: a required amount of 100 and a currentValue of 25 give 1 - 0.25
                        // = 0.75.
                        object g = _fCdGauge != null ? _fCdGauge.GetValue(cs.gauge) : null;
                        ValueGauge vg = g as ValueGauge;
                        float required = _fCdRequired != null ? System.Convert.ToSingle(_fCdRequired.GetValue(cs.gauge)) : 0f;
                        if (vg != null && required > 0f) {
                            float cur = vg.currentValue;
                            // A NaN, infinite or negative current value is treated as 0, which
                            // gives a fill of 1.
                            if (float.IsNaN(cur) || float.IsInfinity(cur) || cur < 0f) cur = 0f;
                            fill = 1f - UnityEngine.Mathf.Clamp01(cur / required); // 满 = 就绪
                        } else {
                            // If the gauge or the required amount cannot be read, the fill is 0
                            // when the cooldown is usable and 1 when it is not.
                            fill = cs.canUse ? 0f : 1f;
                        }
                    } else {
                        fill = cs.canUse ? 0f : 1f; // 非 gauge 型用可用态
                    }
                } catch { fill = 1f; }
                _fill = UnityEngine.Mathf.Clamp01(fill);
            }
        }
    }
}
