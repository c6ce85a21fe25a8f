/*
 * Lifts the hit limit of sweep-attack collision detectors that belong to the laser of a weapon
 * whose name starts with Mummy. The prefix runs before every Detect(Character) call, checks the
 * owner's current weapon, then walks up from the detector's collider to that weapon's transform
 * looking for a node whose name contains Laser. On a match _maxHits is set to 0 and stays 0, so
 * later calls leave at the first field check.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Gear.Weapons;
using Characters.Operations.Attack;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    // 木乃伊激光枪：光束穿透一整排。
    //
    // 改写点：SweepAttack.CollisionDetector::Detect(Character) 的 Prefix。持木乃伊（名字以 "Mummy"
    // 开头）时，判定框挂在该武器下、且路径上有名字含 "Laser" 的节点的判定器，_maxHits 改成 0
    // （不限命中数），光束范围里的敌人全部吃到伤害。其他武器、其他判定不动。
    internal static class Patch_Mummy_LaserPierce
    {
        private static FieldInfo _fCollider, _fMaxHits;

        internal static void Install(Harmony h)
        {
            try
            {
                Type td = typeof(SweepAttack.CollisionDetector);
                MethodInfo mDetect = AccessTools.Method(td, "Detect", new Type[] { typeof(Character) });
                MethodInfo pPre = AccessTools.Method(typeof(Patch_Mummy_LaserPierce), nameof(Prefix));
                _fCollider = AccessTools.Field(td, "_collider");
                _fMaxHits = AccessTools.Field(td, "_maxHits");
                if (mDetect == null || pPre == null || _fCollider == null || _fMaxHits == null)
                {
                    D.Err("[MUMMY-LASER] 缺件 —— 激光穿透未安装（detect=" + (mDetect != null) + ", collider=" + (_fCollider != null) + ", maxHits=" + (_fMaxHits != null) + "）");
                    return;
                }
                h.Patch(mDetect, prefix: new HarmonyMethod(pPre));
                D.Line("[MUMMY-LASER][PATCHED] SweepAttack.CollisionDetector::Detect（木乃伊激光枪：光束穿透一整排）");
            }
            catch (Exception e) { D.Err("[MUMMY-LASER] Install 异常: " + e); }
        }

        private static void Prefix(SweepAttack.CollisionDetector __instance, Character owner)
        {
            try
            {
                if (__instance == null || owner == null) return;
                // Checked before the weapon lookup, so a detector already set to 0 costs only one
                // field read per call.
                if ((int)_fMaxHits.GetValue(__instance) == 0) return;   // 已不限
                Weapon w = Dominator.CurrentWeapon(owner);
                if (w == null || !w.name.StartsWith("Mummy", StringComparison.Ordinal)) return;
                Collider2D col = _fCollider.GetValue(__instance) as Collider2D;
                if (col == null) return;
                // 从判定框往上找到当前武器为止，路上要有名字含 "Laser" 的节点；走到根还没碰到武器 → 不是这把枪的。
                bool laser = false;
                Transform t = col.transform;
                // The weapon's own transform is never name-checked, because the loop stops on
                // reaching it.
                for (; t != null && t != w.transform; t = t.parent)
                {
                    if (!laser && t.name.IndexOf("Laser", StringComparison.OrdinalIgnoreCase) >= 0) laser = true;
                }
                // Example: a collider Hitbox under LaserBeam under the weapon ends with t at the
                // weapon and laser true; a collider outside the weapon ends with t null and is
                // skipped.
                if (!laser || t == null) return;
                int old = (int)_fMaxHits.GetValue(__instance);
                _fMaxHits.SetValue(__instance, 0);
                if (D.Once("mummy_laser_" + col.GetInstanceID())) D.Line("[MUMMY-LASER] 激光光束命中上限 " + old + " → 不限（穿透一整排）：" + col.name);
            }
            catch (Exception e) { if (D.Once("mummy_laser_err")) D.Err("[MUMMY-LASER] 异常：" + e.Message); }
        }
    }
}
