/*
 * A prefix on SweepAttack.Run switches a Predation hit from Magic to Physical damage when a
 * Werewolf player performs it. The hit info and its private key and attribute fields are reached
 * by reflection. A capped set of instance ids lets later Runs of an already decided SweepAttack
 * return before any reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Gear.Weapons;
using Characters.Operations;
using Characters.Operations.Attack;
using static Characters.Damage;
using HarmonyLib;
using UnityEngine;
using Attribute = Characters.Damage.Attribute;

namespace ZalmeZo
{
    // 月狼 Predation（捕食）改物理傷害。
    //  - 在 SweepAttack.Run(owner) 前，若 _hitInfo 的 key 含 "Predation" 且屬性為 Magic，
    //    就把 HitInfo._attribute 改成 Physical；其他 SweepAttack 用例不受影響。
    //  - 只對月狼玩家生效，倍率不變。
    internal static class Patch_Werewolf_PredationPhysical
    {
        private static FieldInfo _fHitInfo;
        private static FieldInfo _fAttr;   // HitInfo._attribute (非 public)
        private static FieldInfo _fKey;    // HitInfo._key (非 public)
        /// <summary>
        /// Ids of SweepAttacks already decided. Mark stops adding at 512, after which new instances
        /// are inspected on every Run.
        /// </summary>
        private static readonly HashSet<int> _done = new HashSet<int>();
        private const int MemoCap = 512;

        internal static void Install(Harmony h)
        {
            try
            {
                Type st = typeof(SweepAttack);
                Type tHit = typeof(Characters.Operations.HitInfo);
                _fHitInfo = AccessTools.Field(st, "_hitInfo");
                _fAttr = AccessTools.Field(tHit, "_attribute");
                _fKey = AccessTools.Field(tHit, "_key");

                MethodInfo target = AccessTools.Method(st, "Run", new[] { typeof(Character) });
                MethodInfo pre = AccessTools.Method(typeof(Patch_Werewolf_PredationPhysical),
                    nameof(Prefix), new[] { st, typeof(Character) });
                if (target == null || pre == null || _fHitInfo == null || _fAttr == null || _fKey == null)
                {
                    D.Err("[WOLF] 缺件 —— 捕食改物理未安装（target=" + (target != null) +
                          ", pre=" + (pre != null) + ", f=" + (_fHitInfo != null) + "/" + (_fAttr != null) + "/" + (_fKey != null) + "）");
                    return;
                }
                h.Patch(target, prefix: new HarmonyMethod(pre));
                D.Line("[WOLF][PATCHED] SweepAttack::Run（捕食 Predation：魔法 → 物理）");
            }
            catch (Exception e) { D.Err("[WOLF] 捕食改物理 Install 异常: " + e); }
        }

        // 只在 _hitInfo 是 Predation 時改 attribute。
        // attacker 限定月狼玩家（owner 不是月狼就不動）。
        private static void Prefix(SweepAttack __instance, Character owner)
        {
            if (__instance == null || owner == null || _fHitInfo == null) return;
            int id = __instance.GetInstanceID();
            if (_done.Contains(id)) return;   // 每個實例只改一次
            try
            {
                object hitObj = _fHitInfo.GetValue(__instance);
                if (hitObj == null) return;
                string key = _fKey.GetValue(hitObj) as string;
                // Non-Predation attacks are never marked, so they pass through this lookup on each
                // Run.
                if (string.IsNullOrEmpty(key) || key.IndexOf("Predation", StringComparison.OrdinalIgnoreCase) < 0) return;
                object cur = _fAttr.GetValue(hitObj);
                if (!(cur is Attribute)) return;
                if ((Attribute)cur != Attribute.Magic)
                {
                    Mark(id); return;   // 已非 magic，不重複改
                }
                // Placed after the Magic check and without Mark, so an instance first run by a
                // non-Werewolf stays eligible for a later Werewolf run.
                if (!IsWerewolfPlayer(owner, __instance)) return;
                _fAttr.SetValue(hitObj, Attribute.Physical);
                Mark(id);
                if (D.Once("wolf_predation_physical"))
                    D.Line("[WOLF] 捕食伤害属性：魔法 → 物理（" + owner.name + "，倍率不变）");
            }
            catch (Exception e) { if (D.Once("wolf_predation_err")) D.Err("[WOLF] 捕食改属性异常: " + e.Message); }
        }

        /// <summary>
        /// Reaching the cap changes no results; it only means more reflection work per Run.
        /// </summary>
        private static void Mark(int id) { if (_done.Count < MemoCap) _done.Add(id); }

        /// <summary>
        /// Same player test as the Clown patches, but it looks for "WereWolf". playerComponents
        /// must be readable and non-null. Then the current weapon's name, or the name of src's
        /// transform or one of up to 7 of its parents, must contain the text, ignoring case.
        /// </summary>
        private static bool IsWerewolfPlayer(Character c, Component src)
        {
            try { if (c.playerComponents == null) return false; } catch { return false; }
            Weapon wp = Dominator.CurrentWeapon(c);
            if (wp != null && wp.name != null && wp.name.IndexOf("WereWolf", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            Transform cur = src != null ? src.transform : null;
            for (int i = 0; cur != null && i < 8; i++, cur = cur.parent)
                if (!string.IsNullOrEmpty(cur.name) && cur.name.IndexOf("WereWolf", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }
}
