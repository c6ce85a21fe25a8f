/*
 * Makes the ChosenHerosCirclet instance apply its buff whenever its owner takes damage. A postfix
 * on OnAttach subscribes a per-instance Hook to the owner's health.onTookDamage event and records
 * it in _hooks. A prefix on OnDetach unsubscribes that same delegate and removes the entry. When
 * the owner takes positive damage and the instance reports canUse, the hook invokes the private
 * parameterless AttachBuff through reflection. Pairing attach and detach through _hooks keeps at
 * most one listener per instance.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using Characters;
using Instance = Characters.Abilities.Items.ChosenHerosCirclet.Instance;

namespace ZalmeZo
{
    // ============================================================
    // 主人公头环：改为「受到伤害就触发」。
    //
    // 做法：Instance.OnAttach（技能上身）后缀往角色 health.onTookDamage 挂监听，
    // OnDetach（卸装）前缀解绑；受到大于 0 的伤害且 canUse 时，
    // 反射调用 AttachBuff() 挂上不屈效果。
    // ============================================================
    internal static class Patch_Circlet_DamageTrigger
    {
        /// <summary>
        /// Resolved in Install and used by Hook.OnTookDamage without a null check; the patches are
        /// only applied when this lookup succeeded.
        /// </summary>
        private static MethodInfo _attachBuff;
        private static int _triggers;

        /// <summary>
        /// All five lookups must succeed before either patch is applied, so the damage listener is
        /// never installed without the detach cleanup that removes it.
        /// </summary>
        internal static void Install(Harmony h)
        {
            var t = typeof(Instance);
            try
            {
                var attach = AccessTools.Method(t, "OnAttach");
                var detach = AccessTools.Method(t, "OnDetach");
                _attachBuff = AccessTools.Method(t, "AttachBuff");
                var attachPost = AccessTools.Method(typeof(Patch_Circlet_DamageTrigger), nameof(AttachPostfix));
                var detachPre = AccessTools.Method(typeof(Patch_Circlet_DamageTrigger), nameof(DetachPrefix));
                if (attach == null || detach == null || _attachBuff == null || attachPost == null || detachPre == null)
                {
                    D.Warn("[CIRCLET] 补丁目标缺失（OnAttach=" + (attach != null) + " OnDetach=" + (detach != null) + " AttachBuff=" + (_attachBuff != null) + "）→ 「受伤触发」不可用");
                    return;
                }
                h.Patch(attach, postfix: new HarmonyMethod(attachPost));
                h.Patch(detach, prefix: new HarmonyMethod(detachPre));
                D.Line("[CIRCLET][PATCHED] ChosenHerosCirclet.Instance::OnAttach/OnDetach（受到伤害就触发不屈）");
            }
            catch (Exception e) { D.Err("[CIRCLET] Install 异常: " + e.Message); }
        }

        // OnAttach 后缀：挂载受击监听
        private static void AttachPostfix(Instance __instance)
        {
            try
            {
                if (__instance == null || __instance.owner == null || __instance.owner.health == null) return;
                // 若已挂过（重复上身），先卸掉旧监听再挂新的
                Hook old;
                // If OnAttach runs again for the same instance, the previous delegate is removed
                // from the owner recorded at that time, which may differ from the current owner,
                // before a new one is added. Without this, each hit would call AttachBuff once per
                // stale listener.
                if (_hooks.TryGetValue(__instance, out old))
                {
                    if (old != null && old.owner != null)
                    {
                        try { old.owner.health.onTookDamage -= old.del; } catch { }
                    }
                    _hooks.Remove(__instance);
                }
                var hook = new Hook();
                hook.inst = __instance;
                hook.owner = __instance.owner;
                // The delegate and its owner are stored together, so detach unsubscribes from the
                // same character's event that was subscribed here, even if the instance's owner
                // has changed since.
                hook.del = hook.OnTookDamage;
                __instance.owner.health.onTookDamage += hook.del;
                _hooks[__instance] = hook;
                D.Line("[CIRCLET] 已挂「受到伤害就触发」监听（当前登记 " + _hooks.Count + " 件）");
            }
            catch (Exception e) { GearMod.TickError("Circlet.Attach", e); }
        }

        // OnDetach 前缀：解绑监听（防止产生重复监听）
        private static void DetachPrefix(Instance __instance)
        {
            try
            {
                if (__instance == null) return;
                Hook hook;
                // An instance with no registered hook is left untouched, and the original OnDetach
                // still runs afterwards.
                if (!_hooks.TryGetValue(__instance, out hook)) return;
                if (hook != null && hook.owner != null)
                {
                    // Errors while unsubscribing are swallowed so that the entry is still removed
                    // from _hooks.
                    try { hook.owner.health.onTookDamage -= hook.del; } catch { }
                }
                _hooks.Remove(__instance);
            }
            catch (Exception e) { GearMod.TickError("Circlet.Detach", e); }
        }

        // 记录当前活动监听（Instance 引用 → 挂载委托，供卸载时解绑）
        private static readonly Dictionary<object, Hook> _hooks = new Dictionary<object, Hook>();

        // 单头环监听：持有技能实例 + 角色 + 委托
        private sealed class Hook
        {
            internal Instance inst;
            internal Character owner;
            /// <summary>
            /// The exact delegate added to onTookDamage, kept so that -= removes that subscription.
            /// </summary>
            internal TookDamageDelegate del;

            // 受击触发：dealt>0 且 canUse 时调用 AttachBuff
            internal void OnTookDamage(in Damage original, in Damage took, double dealt)
            {
                try
                {
                    // dealt is the amount actually applied; a hit with dealt 0.0, or anything
                    // negative, returns here without triggering.
                    if (inst == null || dealt <= 0d) return; // 伤害过滤：只有真实受击(>0)才触发
                    // The trigger rate is bounded by the instance's own canUse state rather than
                    // by how often the owner is hit.
                    if (!inst.canUse) return;
                    // AttachBuff 无参，反射调用
                    _attachBuff.Invoke(inst, null);
                    _triggers++;
                    // _triggers is static and shared by all hooks; logging covers the first five
                    // triggers and then every twentieth.
                    if (_triggers <= 5 || (_triggers % 20) == 0)
                        D.Line("[CIRCLET] 受伤触发不屈（累计 " + _triggers + " 次，本次伤害 " + dealt.ToString("0.#") + "）");
                }
                catch (Exception e) { GearMod.TickError("Circlet.TookDamage", e); }
            }
        }
    }
}
