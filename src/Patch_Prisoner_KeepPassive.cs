/*
 * Keeps the removeOnSwapWeapon buffs alive when the player swaps away from a weapon whose name
 * starts with Prisoner, and removes them later once that weapon is no longer equipped. The
 * ChangeWeapon prefix and postfix bracket the swap with _swapping and record the weapon being left
 * in _leaving. While that flag is set, the prefix on CharacterAbilityManager.Remove(IAbility)
 * decides for each removal whether to skip it, and records skipped buffs in _kept. Tick, called
 * with the frame time, checks _kept about once a second and carries out the deferred removals.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Abilities;
using Characters.Gear.Weapons;
using Characters.Player;
using HarmonyLib;

namespace ZalmeZo
{
    /// <summary>
    /// 囚犯：替换头骨时卷轴 buff 保留（仿 Patch_Gambler_KeepChips）。
    ///
    /// 换武器（WeaponInventory.ChangeWeapon）时游戏会把 removeOnSwapWeapon 的能力逐个
    /// CharacterAbilityManager.Remove 掉。从囚犯头骨换走的那一下，这些 buff（卷轴 buff）跳过移除并记下来；
    /// 之后的换武器也不摘记下的 buff。囚犯头骨真正不在身上（不再是装备状态）时，Tick 才真正移除。
    /// </summary>
    internal static class Patch_Prisoner_KeepPassive
    {
        private const string WeaponPrefix = "Prisoner";

        /// <summary>
        /// One deferred removal: the manager that held the buff, the buff itself, and the Prisoner
        /// weapon it was kept for.
        /// </summary>
        private sealed class Kept
        {
            public CharacterAbilityManager manager;
            public IAbility ability;
            public Weapon prisoner;
        }

        private static readonly List<Kept> _kept = new List<Kept>();
        /// <summary>
        /// True only between SwapPrefix and SwapPostfix; removals outside a swap are never
        /// intercepted.
        /// </summary>
        private static bool _swapping;
        private static Weapon _leaving;
        /// <summary>
        /// Sums Tick's dt, so _kept is scanned at most about once per second.
        /// </summary>
        private static float _tickAcc;
        private static int _logKeep;
        private static int _dropLog;

        internal static void Install(Harmony h)
        {
            try
            {
                MethodInfo change = AccessTools.Method(typeof(WeaponInventory), "ChangeWeapon", new[] { typeof(int) });
                MethodInfo remove = AccessTools.Method(typeof(CharacterAbilityManager), "Remove", new[] { typeof(IAbility) });
                MethodInfo swapPre = AccessTools.Method(typeof(Patch_Prisoner_KeepPassive), nameof(SwapPrefix));
                MethodInfo swapPost = AccessTools.Method(typeof(Patch_Prisoner_KeepPassive), nameof(SwapPostfix));
                MethodInfo keepPre = AccessTools.Method(typeof(Patch_Prisoner_KeepPassive), nameof(KeepPrefix));
                if (change == null || remove == null || swapPre == null || swapPost == null || keepPre == null)
                {
                    D.Err("[PRSN] 缺件 —— 卷轴 buff 保留未安装（change=" + (change != null) + ", remove=" + (remove != null)
                        + ", pre=" + (swapPre != null) + ", post=" + (swapPost != null) + ", keep=" + (keepPre != null) + "）");
                    return;
                }
                h.Patch(change, new HarmonyMethod(swapPre), new HarmonyMethod(swapPost));
                h.Patch(remove, new HarmonyMethod(keepPre));
                D.Line("[PRSN][PATCHED] WeaponInventory::ChangeWeapon + CharacterAbilityManager::Remove（囚犯：替换头骨时卷轴 buff 保留）");
            }
            catch (Exception e) { D.Err("[PRSN] Install 异常: " + e); }
        }

        /// <summary>换武器开始：记下是否正从囚犯头骨换走。</summary>
        private static void SwapPrefix(WeaponInventory __instance)
        {
            // The flag is set before the try, so even when reading the current weapon throws, the
            // call still counts as a swap with nothing being left.
            _swapping = true;
            _leaving = null;
            try
            {
                Weapon cur = __instance != null ? __instance.current : null;
                if (IsPrisoner(cur)) _leaving = cur;
            }
            catch (Exception e) { if (D.Once("prsn_swap")) D.Err("[PRSN] SwapPrefix 异常: " + e); }
        }

        private static void SwapPostfix()
        {
            // Cleared after every swap, so later Remove calls go through normally.
            _swapping = false;
            _leaving = null;
        }

        /// <summary>
        /// Returning false skips the removal. Only removals during a swap are looked at: a buff
        /// already kept stays, and a removeOnSwapWeapon buff is kept when the swap leaves the
        /// Prisoner. Everything else, and any exception, falls through to the normal removal.
        /// </summary>
        private static bool KeepPrefix(CharacterAbilityManager __instance, IAbility ability)
        {
            try
            {
                if (!_swapping || __instance == null || ability == null) return true;
                // A buff already in _kept is skipped again on any later swap, whether or not that
                // swap leaves a Prisoner.
                if (IndexOf(__instance, ability) >= 0) return false;
                if (_leaving == null || !ability.removeOnSwapWeapon) return true;
                // Only buffs the manager currently holds an instance of are recorded.
                if (__instance.GetInstance(ability) == null) return true;
                // When 17 entries are held the oldest is dropped before the add, so the list never
                // exceeds 17; after that neither KeepPrefix nor Tick refers to the dropped entry.
                if (_kept.Count > 16) _kept.RemoveAt(0);
                _kept.Add(new Kept { manager = __instance, ability = ability, prisoner = _leaving });
                if (_logKeep++ < 8) D.Line("[PRSN] 换走囚犯：卷轴 buff 保留（" + ability.GetType().Name + "）");
                return false;
            }
            catch (Exception e)
            {
                if (D.Once("prsn_keep")) D.Err("[PRSN] KeepPrefix 异常: " + e);
                return true;
            }
        }

        /// <summary>
        /// At most once per accumulated second. An entry whose buff is gone or detached is dropped;
        /// one whose Prisoner is still equipped is kept; otherwise the buff is really removed now.
        /// The loop walks backwards because entries are removed while iterating.
        /// </summary>
        internal static void Tick(float dt)
        {
            if (_kept.Count == 0) return;
            _tickAcc += dt;
            if (_tickAcc < 1f) return;
            _tickAcc = 0f;
            for (int i = _kept.Count - 1; i >= 0; i--)
            {
                Kept k = _kept[i];
                try
                {
                    // A missing manager counts as a missing instance, so the entry is simply
                    // dropped.
                    IAbilityInstance inst = k.manager == null ? null : k.manager.GetInstance(k.ability);
                    if (inst == null || !inst.attached)
                    {
                        _kept.RemoveAt(i);
                        continue;
                    }
                    // Still equipped: the entry stays for the next scan.
                    if (k.prisoner != null && k.prisoner.state == Characters.Gear.Gear.State.Equipped) continue;
                    AbilityInstance instance = inst as AbilityInstance;
                    // This calls the Remove(AbilityInstance) overload, not the Remove(IAbility)
                    // one that KeepPrefix is attached to.
                    if (instance != null) k.manager.Remove(instance);
                    _kept.RemoveAt(i);
                    if (_dropLog++ < 8) D.Line("[PRSN] 囚犯头骨已不在身上 → 卷轴 buff 移除");
                }
                catch (Exception e)
                {
                    // A failing entry is discarded, so one bad entry cannot throw again on every
                    // scan.
                    _kept.RemoveAt(i);
                    if (D.Once("prsn_tick")) D.Err("[PRSN] Tick 异常: " + e);
                }
            }
        }

        private static int IndexOf(CharacterAbilityManager manager, IAbility ability)
        {
            for (int i = 0; i < _kept.Count; i++)
            {
                if (_kept[i].manager == manager && _kept[i].ability == ability) return i;
            }
            return -1;
        }

        /// <summary>武器物体名以 Prisoner 开头（囚犯各形态）。</summary>
        private static bool IsPrisoner(Weapon w)
        {
            if (w == null) return false;
            string n = w.name;
            return !string.IsNullOrEmpty(n) && n.StartsWith(WeaponPrefix, StringComparison.Ordinal);
        }
    }
}
