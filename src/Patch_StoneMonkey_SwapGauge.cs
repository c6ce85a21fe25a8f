/*
 * Adds 50 to a weapon's ValueGauge each time WeaponInventory.ChangeWeapon(int) leaves a weapon
 * current whose GameObject name contains "StoneMonkey", ignoring case. Install hooks the method
 * with a postfix, and leaves it unhooked if either method can't be found. Weapons with another
 * gauge type are left alone.
 */
using Characters.Gear.Weapons;
using Characters.Gear.Weapons.Gauges;
using Characters.Player;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    // 猴影替换机制：切进石猴武器时一次性补 50 点 ValueGauge，让『切进去 = 一次强化』。
    //   挂载点：WeaponInventory.ChangeWeapon(int) Postfix —— 取替换后的 current，名字含
    //   StoneMonkey 即加 50；反射找不到立刻停用，绝不影响正常换武器流程。
    internal static class Patch_StoneMonkey_SwapGauge
    {
        /// <summary>
        /// This amount is added on every qualifying switch; any cap at the maximum depends on
        /// ValueGauge.Add.
        /// </summary>
        private const float Amount = 50f;

        internal static void Install(Harmony h)
        {
            try
            {
                var mCh = AccessTools.Method(typeof(WeaponInventory), "ChangeWeapon", new[] { typeof(int) });
                var pCh = AccessTools.Method(typeof(Patch_StoneMonkey_SwapGauge), nameof(ChangeWeaponPostfix));
                if (mCh == null || pCh == null) { D.Err("[MONKEY] 找不到 WeaponInventory::ChangeWeapon —— 替换回能未安装"); return; }
                h.Patch(mCh, postfix: new HarmonyMethod(pCh));
                D.Line("[MONKEY][PATCHED] WeaponInventory::ChangeWeapon（石猴替换回能 +50）");
            }
            catch (System.Exception e) { D.Err("[MONKEY] 安装失败: " + e); }
        }

        /// <summary>
        /// Runs after the switch, so current is already the newly selected weapon.
        /// </summary>
        private static void ChangeWeaponPostfix(WeaponInventory __instance, int index)
        {
            try
            {
                var cur = (__instance != null) ? __instance.current : null;
                if (cur == null) return;                        // 没切出/没切回任何武器
                var go = (cur as Component) != null ? cur.gameObject : null;
                var nm = (go != null) ? go.name : null;
                if (string.IsNullOrEmpty(nm) || nm.IndexOf("StoneMonkey", System.StringComparison.OrdinalIgnoreCase) < 0) return;
                // The as-cast skips weapons whose gauge is missing or is not a ValueGauge.
                var vg = cur.gauge as ValueGauge;
                if (vg == null) return;
                vg.Add(Amount);
                if (D.Once("monkey_swap_gauge")) D.Line("[MONKEY] 替换进 " + nm + "：能量 +" + Amount + "（" + vg.currentValue + "/" + vg.maxValue + "）");
            }
            catch (System.Exception e) { if (D.Once("monkey_swap_err")) D.Err("[MONKEY] 替换回能异常：" + e.Message); }
        }
    }
}
