using System;
using System.Reflection;
using Characters.Gear.Weapons;
using Characters.Operations.Attack;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    // 木乃伊激光枪：光束穿透一整排。
    //
    // 改写点：SweepAttack::Awake 的 Postfix。挂在木乃伊武器（名字以 "Mummy" 开头）下、
    // 祖先链上名字含 "Laser" 的 SweepAttack，把判定器的 _maxHits 改成 0（不限命中数），
    // 光束范围里的敌人全部吃到伤害。其他武器下的 SweepAttack 不动。
    internal static class Patch_Mummy_LaserPierce
    {
        private static FieldInfo _fDetector, _fMaxHits;

        internal static void Install(Harmony h)
        {
            try
            {
                MethodInfo mAwake = AccessTools.Method(typeof(SweepAttack), "Awake");
                MethodInfo pPost = AccessTools.Method(typeof(Patch_Mummy_LaserPierce), nameof(Postfix));
                _fDetector = AccessTools.Field(typeof(SweepAttack), "_collisionDetector");
                _fMaxHits = _fDetector != null ? AccessTools.Field(_fDetector.FieldType, "_maxHits") : null;
                if (mAwake == null || pPost == null || _fMaxHits == null)
                {
                    D.Err("[MUMMY-LASER] 缺件 —— 激光穿透未安装（awake=" + (mAwake != null) + ", maxHits=" + (_fMaxHits != null) + "）");
                    return;
                }
                h.Patch(mAwake, postfix: new HarmonyMethod(pPost));
                D.Line("[MUMMY-LASER][PATCHED] SweepAttack::Awake（木乃伊激光枪：光束穿透一整排）");
            }
            catch (Exception e) { D.Err("[MUMMY-LASER] Install 异常: " + e); }
        }

        private static void Postfix(SweepAttack __instance)
        {
            if (__instance == null) return;
            try
            {
                Weapon w = __instance.GetComponentInParent<Weapon>();
                if (w == null || !w.name.StartsWith("Mummy", StringComparison.Ordinal)) return;
                // 从自身往上找到武器为止，路上要有名字含 "Laser" 的节点。
                bool laser = false;
                for (Transform t = __instance.transform; t != null && t != w.transform; t = t.parent)
                {
                    if (t.name.IndexOf("Laser", StringComparison.OrdinalIgnoreCase) >= 0) { laser = true; break; }
                }
                if (!laser) return;
                object detector = _fDetector.GetValue(__instance);
                if (detector == null || (int)_fMaxHits.GetValue(detector) == 0) return;
                int old = (int)_fMaxHits.GetValue(detector);
                _fMaxHits.SetValue(detector, 0);
                if (D.Once("mummy_laser_" + __instance.GetInstanceID())) D.Line("[MUMMY-LASER] 激光光束命中上限 " + old + " → 不限（穿透一整排）：" + __instance.name);
            }
            catch (Exception e) { if (D.Once("mummy_laser_err")) D.Err("[MUMMY-LASER] 异常：" + e.Message); }
        }
    }
}
