/*
 * Makes a player character invulnerable and immune to push while it performs a motion whose
 * action's GameObject name contains "JinguRush", but only when the current weapon's name contains
 * StoneMonkey_3 or StoneMonkey_4. Install hooks Character.DoMotion(Motion, float) with a prefix
 * and a postfix, and hooks Character.CancelAction with a postfix. The prefix records each
 * qualifying motion in the owner's _active set and subscribes to that motion's end and cancel
 * events. On the owner's first such motion it attaches _key to invulnerable and applies super
 * armor, and _attached tracks this. A motion's end or cancel removes it from the set, and the
 * owner is released only when the set becomes empty. Starting any other motion, or CancelAction,
 * releases the owner at once, and Tick restores ignorePush for armor entries whose owner is no
 * longer in _attached.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using Characters;
using Characters.Actions;
using Characters.Gear.Weapons;
using Characters.Movements;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    // 金箍棒（JinguRush）无敌模块。
    //   主路径：Character::DoMotion 挂 Pre（金箍棒动作开无敌 + 霸体，并订阅 motion 的 onEnd/onCancel）
    //          + Post（其它动作开始时解除）；辅助：Character::CancelAction，被打断时解除。
    //   每个 owner 维护一张 active motion 表（GetInstanceID → HashSet<motionId>），
    //   表空时才在 OnMotionEnd 里解除无敌与霸体。
    //   仅处理 playerComponents != null 的角色，且当前武器名含 StoneMonkey_3 / StoneMonkey_4。
    internal static class Patch_JinguRush_Invincible
    {
        /// <summary>
        /// When this entry exists and is true, each hook writes a diagnostic line with the motion
        /// description and the owner's current active count.
        /// </summary>
        internal static ConfigEntry<bool> Diag;
        /// <summary>
        /// The same instance is passed to invulnerable.Attach and to every Detach call, so attach
        /// and release must always use this object.
        /// </summary>
        private static readonly object _key = new object();
        /// <summary>
        /// Holds the instance IDs of owners that currently have _key attached. HashSet.Add
        /// returning true is what limits Attach and ApplySuperArmor to once per activation.
        /// </summary>
        private static readonly HashSet<int> _attached = new HashSet<int>();
        // 金箍棒识别缓存：motion GetInstanceID → 是否 JinguRush 动作（按 action 的 gameObject 名字匹配）
        private static readonly HashSet<int> _mk = new HashSet<int>();   // 已判定为金箍棒
        /// <summary>
        /// This negative cache is cleared once it grows past 8192 entries, while _mk is never
        /// trimmed.
        /// </summary>
        private static readonly HashSet<int> _no = new HashSet<int>();   // 已判定为非金箍棒
        // 当前金箍棒 active motion id 表 owner GetInstanceID → HashSet<motionId>，
        //   反映「同一 owner 下多个 JinguRush 动作」的引用计数。
        private static readonly Dictionary<int, HashSet<int>> _active = new Dictionary<int, HashSet<int>>();
        // 已订阅 onEnd/onCancel 的 motion id 集，防止 DoMotion(Pre) 多次触发时
        //   反复 += 同一 handler；超过 512 条时整体清空。
        private static readonly Dictionary<int, (System.Action OnEnd, System.Action OnCancel)> _endSubs
            = new Dictionary<int, (System.Action, System.Action)>();

        /// <summary>
        /// All three handlers and both targets are looked up before anything is patched, so a
        /// missing one returns early with nothing hooked. Any exception is caught and logged.
        /// </summary>
        internal static void Install(Harmony h)
        {
            try
            {
                var dmPre  = AccessTools.Method(typeof(Patch_JinguRush_Invincible), nameof(DoMotionPrefix));
                var dmPost = AccessTools.Method(typeof(Patch_JinguRush_Invincible), nameof(DoMotionPostfix));
                var cnPost = AccessTools.Method(typeof(Patch_JinguRush_Invincible), nameof(CancelPostfix));
                if (dmPre == null || dmPost == null || cnPost == null)
                {
                    D.Err("[JINGU] 找不到 Prefix/Postfix —— 金箍棒无敌未安装"); return;
                }
                // The explicit (Motion, float) parameter list selects that overload of DoMotion.
                var miDoMotion  = AccessTools.Method(typeof(Character), nameof(Character.DoMotion), new[] { typeof(Motion), typeof(float) });
                var miCancel = AccessTools.Method(typeof(Character), nameof(Character.CancelAction));
                if (miDoMotion == null || miCancel == null)
                {
                    D.Err("[JINGU] 找不到 DoMotion/CancelAction —— 金箍棒无敌未安装"); return;
                }
                h.Patch(miDoMotion, prefix: new HarmonyMethod(dmPre), postfix: new HarmonyMethod(dmPost));
                h.Patch(miCancel,   postfix: new HarmonyMethod(cnPost));
                D.Line("[JINGU][PATCHED] Character::DoMotion(Pre+Post) + CancelAction（奇门遁甲·金箍棒释放期间无敌）");
            }
            catch (Exception e) { D.Err("[JINGU] 安装失败: " + e); }
        }
        /// <summary>
        /// The result is cached by the motion's instance ID, so the name lookup runs at most once
        /// per motion until _no is cleared. A motion is treated as Jingu when its action's
        /// GameObject name contains "JinguRush", ignoring case. An exception during the lookup
        /// counts as a "no", and that answer is cached.
        /// </summary>
        private static bool IsJinguMotion(Motion motion)
        {
            if (motion == null) return false;
            int mid = motion.GetInstanceID();
            if (_mk.Contains(mid)) return true;
            if (_no.Contains(mid)) return false;
            bool isJ = false;
            // Casting to Component and comparing with null uses Unity's null check, so a destroyed
            // action yields no name and classifies as non-Jingu.
            try { var a = motion.action; if (a != null) { var rs = (a as Component) != null ? a.gameObject : null; var nm = rs != null ? rs.name : null; isJ = !string.IsNullOrEmpty(nm) && nm.IndexOf("JinguRush", StringComparison.OrdinalIgnoreCase) >= 0; } }
            catch { isJ = false; }
            if (isJ) _mk.Add(mid); else { if (_no.Count > 8192) _no.Clear(); _no.Add(mid); }
            return isJ;
        }

        /// <summary>
        /// Runs before DoMotion, and only for player characters. The steps go in order: classify
        /// the motion, check the weapon, register the motion ID, subscribe the end handlers, then
        /// attach once per activation.
        /// </summary>
        private static void DoMotionPrefix(Character __instance, Motion motion)
        {
            if (__instance == null || __instance.playerComponents == null) return;
            try
            {
                if (!IsJinguMotion(motion)) return;
                var w = Dominator.CurrentWeapon(__instance);
                if (w == null) return;
                var wname = w.name;
                // The weapon-name test is ordinal and case-sensitive, unlike the case-insensitive
                // motion-name test.
                if (string.IsNullOrEmpty(wname) || (wname.IndexOf("StoneMonkey_3", StringComparison.Ordinal) < 0 && wname.IndexOf("StoneMonkey_4", StringComparison.Ordinal) < 0)) return;
                var id = __instance.GetInstanceID();
                HashSet<int> set;
                if (!_active.TryGetValue(id, out set)) { set = new HashSet<int>(); _active[id] = set; }
                // The set is keyed by motion ID, so starting the same motion again does not raise
                // the count.
                set.Add(motion.GetInstanceID());
                SubscribeEnd(motion);
                // Suppose motions A and B both start: A's start adds the owner and attaches, while
                // B's Add returns false, so nothing is attached twice.
                if (_attached.Add(id))
                {
                    __instance.invulnerable.Attach(_key);
                    ApplySuperArmor(__instance);
                    if (D.Once("jingu_inv_on")) D.Line("[JINGU] 金箍棒释放：无敌 ON（" + __instance.name + "）");
                }
                if (Diag != null && Diag.Value)
                    D.Line("[JINGU-D] DoMotion+ " + Describe(motion) + " active=" + set.Count);
            }
            catch (Exception e) { if (D.Once("jingu_err")) D.Err("[JINGU] Prefix 异常：" + e.Message); }
        }
        /// <summary>
        /// Runs after DoMotion. A Jingu motion returns early so that the prefix's registration
        /// stands. Any other motion ends the state and drops the owner's whole set, even if Jingu
        /// motions are still registered.
        /// </summary>
        private static void DoMotionPostfix(Character __instance, Motion motion)
        {
            if (__instance == null || __instance.playerComponents == null) return;
            try
            {
                if (IsJinguMotion(motion)) return;            // 非金箍棒的动作（平A/技能/跳等）
                var id = __instance.GetInstanceID();
                if (Diag != null && Diag.Value)
                {
                    HashSet<int> s;
                    D.Line("[JINGU-D] DoMotion-" + Describe(motion) + " active=" + (_active.TryGetValue(id, out s) ? s.Count : 0));
                }
                if (_attached.Contains(id))
                {
                    __instance.invulnerable.Detach(_key);
                    RemoveSuperArmor(__instance);
                    _attached.Remove(id);
                    if (D.Once("jingu_inv_off")) D.Line("[JINGU] 金箍棒结束：无敌 OFF");
                }
                // Dropping the entry discards pending motion IDs, so a later OnMotionEnd for them
                // finds no set and changes nothing.
                _active.Remove(id);
            }
            catch (Exception e) { if (D.Once("jingu_err")) D.Err("[JINGU] 异常：" + e.Message); }
        }
        /// <summary>
        /// Clears the owner's state whatever motion is running. Because the detach is gated by
        /// _attached.Remove, a cancel while inactive only removes the _active entry.
        /// </summary>
        private static void CancelPostfix(Character __instance)
        {
            if (__instance == null || __instance.playerComponents == null) return;
            try
            {
                var id = __instance.GetInstanceID();
                if (Diag != null && Diag.Value)
                    D.Line("[JINGU-D] CancelAction attached=" + _attached.Contains(id) + " " + (__instance.motion != null ? Describe(__instance.motion) : "motion=null"));
                // 被打断（平A/技能取消/受击）：清 active 表 + 解除无敌 + 摘霸体
                _active.Remove(id);
                if (_attached.Remove(id))
                {
                    __instance.invulnerable.Detach(_key);
                    RemoveSuperArmor(__instance);
                    if (D.Once("jingu_inv_cancel")) D.Line("[JINGU] 金箍棒被打断：无敌 OFF");
                }
            }
            catch (Exception e) { if (D.Once("jingu_err2")) D.Err("[JINGU] Cancel 异常：" + e.Message); }
        }
        /// <summary>
        /// Subscribes one pair of handlers per motion ID, and both handlers call OnMotionEnd with
        /// the captured motion.
        /// </summary>
        private static void SubscribeEnd(Motion motion)
        {
            int key = motion.GetInstanceID();
            if (_endSubs.ContainsKey(key)) return;
            System.Action fOnEnd = () => OnMotionEnd(motion);
            System.Action fOnCancel = () => OnMotionEnd(motion);
            motion.onEnd    += fOnEnd;
            motion.onCancel += fOnCancel;
            _endSubs[key] = (fOnEnd, fOnCancel);
            // After a clear, a motion seen again gets a second pair of handlers. A repeated
            // OnMotionEnd then finds s.Remove(mid) false and changes nothing.
            if (_endSubs.Count > 512) _endSubs.Clear();
        }
        /// <summary>
        /// Handles both onEnd and onCancel. For example, with a set of {A, B}, A ending leaves {B}
        /// and the owner stays invulnerable; then B ending empties the set, removes the entry and
        /// detaches.
        /// </summary>
        private static void OnMotionEnd(Motion motion)
        {
            try
            {
                // The owner is read only when action is non-null, which matches the guard further
                // down.
                var owner = motion != null && motion.action != null ? motion.owner : null;
                if (Diag != null && Diag.Value)
                {
                    int ac = -1;
                    HashSet<int> set;
                    if (owner != null && owner.playerComponents != null && _active.TryGetValue(owner.GetInstanceID(), out set)) ac = set.Count;
                    D.Line("[JINGU-D] MotionEnd " + (motion != null ? Describe(motion) : "null") + " owner=" + (owner != null ? owner.name : "?") + " active=" + ac);
                }
                if (motion == null || motion.action == null) return;
                if (owner == null || owner.playerComponents == null) return;
                int oid = owner.GetInstanceID();
                int mid = motion.GetInstanceID();
                HashSet<int> s;
                // If the motion is unknown or was already removed, s.Remove returns false and the
                // state is left untouched.
                if (_active.TryGetValue(oid, out s) && s.Remove(mid) && s.Count == 0)
                {
                    _active.Remove(oid);
                    if (_attached.Remove(oid))
                    {
                        owner.invulnerable.Detach(_key);
                        RemoveSuperArmor(owner);
                        if (D.Once("jingu_inv_end")) D.Line("[JINGU] 金箍棒动作结束：无敌 OFF（" + owner.name + "）");
                    }
                }
            }
            catch (Exception e) { if (D.Once("jingu_err3")) D.Err("[JINGU] OnMotionEnd 异常：" + e.Message); }
        }
        // 霸体：把 movement.baseConfig 的 ignorePush 置 True，不吃击退；解除时还原原值。
        //   ignorePush 通过反射寻址。
        private static readonly FieldInfo _fIgnorePush = typeof(Characters.Movements.Movement.Config).GetField("ignorePush", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Keyed by character ID, each entry holds the character, the exact Config object that was
        /// modified and its prior ignorePush value. Restoring therefore writes back to that same
        /// object even if baseConfig is replaced later.
        /// </summary>
        private static readonly Dictionary<int, (Character ch, Movement.Config cfg, bool orig)> _armor = new Dictionary<int, (Character, Movement.Config, bool)>();
        /// <summary>
        /// Does nothing if the field was not found, if there is no baseConfig, or if an entry
        /// already exists. The existing-entry check keeps the first saved value, so a second apply
        /// can't record true as the original.
        /// </summary>
        private static void ApplySuperArmor(Character ch)
        {
            try
            {
                if (ch == null || _fIgnorePush == null) return;
                var mv = ch.movement;
                var cfg = mv != null ? mv.baseConfig : null;
                if (cfg == null) { if (D.Once("jingu_armor_nocfg")) D.Err("[JINGU] 霸体：取不到 baseConfig"); return; }
                var id = ch.GetInstanceID();
                if (_armor.ContainsKey(id)) return;
                // For example, if the original is false, it is set to true and false is stored;
                // RemoveSuperArmor later writes false back.
                bool orig = (bool)_fIgnorePush.GetValue(cfg);
                _fIgnorePush.SetValue(cfg, true);
                _armor[id] = (ch, cfg, orig);
                if (D.Once("jingu_armor_on")) D.Line("[JINGU] 霸体 ON（ignorePush: " + orig + " → True）");
            }
            catch (Exception e) { if (D.Once("jingu_armor_err")) D.Err("[JINGU] 霸体挂载异常：" + e.Message); }
        }
        /// <summary>
        /// Does nothing for a character without a saved entry. The entry is removed before the
        /// write-back, so a failing write is not retried.
        /// </summary>
        private static void RemoveSuperArmor(Character ch)
        {
            try
            {
                if (ch == null || _fIgnorePush == null) return;
                var id = ch.GetInstanceID();
                (Character ch, Movement.Config cfg, bool orig) t;
                if (!_armor.TryGetValue(id, out t)) return;
                _armor.Remove(id);
                if (t.cfg != null) _fIgnorePush.SetValue(t.cfg, t.orig);
                if (D.Once("jingu_armor_off")) D.Line("[JINGU] 霸体 OFF（ignorePush → " + t.orig + "）");
            }
            catch (Exception e) { if (D.Once("jingu_armor_err2")) D.Err("[JINGU] 霸体解除异常：" + e.Message); }
        }

        // 逐帧 Tick 兜底：解除已不在金箍棒释放中、或角色已销毁的霸体残留。
        internal static void Tick()
        {
            if (_armor.Count == 0) return;
            try
            {
                // Characters are collected first because RemoveSuperArmor removes entries from
                // _armor, and that cannot happen while _armor is being enumerated.
                List<Character> dead = null;
                foreach (var kv in _armor)
                {
                    var ch = kv.Value.ch;
                    // An entry is stale when its ID is no longer in _attached or its stored
                    // character compares equal to null under Unity's check.
                    if (!_attached.Contains(kv.Key) || ch == null) { if (dead == null) dead = new List<Character>(); dead.Add(ch); }
                }
                if (dead == null) return;
                for (int i = 0; i < dead.Count; i++) RemoveSuperArmor(dead[i]);
                if (D.Once("jingu_armor_stale")) D.Line("[JINGU] 霸体兜底解除 " + dead.Count + " 个残留");
            }
            catch (Exception e) { if (D.Once("jingu_tick_err")) D.Err("[JINGU] Tick 异常：" + e.Message); }
        }

        /// <summary>
        /// Builds a one-line summary of the motion's GameObject, key, action type, stay flag and
        /// length; any exception returns "motion[?]" instead.
        /// </summary>
        private static string Describe(Motion m)
        {
            try
            {
                var a = m.action;
                var rs = (m as Component) != null ? m.gameObject : null;
                return string.Format("motion[go={0} key={1} act={2} stay={3} len={4:0.00}]",
                    rs != null ? rs.name : "?", m.key, a != null ? a.GetType().Name : "null", m.stay, m.length);
            }
            catch { return "motion[?]"; }
        }
    }
}
