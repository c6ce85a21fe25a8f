/*
 * Puts the Seal action of a weapon whose name starts with ArchLich on a fixed 40 second time
 * cooldown with one charge, counted by its own real-time clock instead of the game's cooldown
 * rate. The TryStart prefix converts the cooldown and pins it, the postfix starts the clock after
 * a successful start, and Tick repeats the conversion and pinning every second for the held
 * weapon. All three share _sealId and _readyAt, so only one seal instance is timed at a time, and
 * Pin is the only place that writes stacks and remaining time.
 */
using System;
using Characters;
using Characters.Cooldowns;
using Characters.Gear.Weapons;
using HarmonyLib;
using Action = Characters.Actions.Action;
using Time = UnityEngine.Time;

namespace ZalmeZo
{
    // ==========================================================
    // 大巫妖「封印」：40 秒固定冷却（不吃冷却加速），无需充能
    // 1) Action::TryStart 前后缀：封印（武器名以 "ArchLich" 开头、动作名含 "Seal"）起手前
    //    把冷却改成 40 秒、1 段的时间型（原来的充能条不再需要），并按自己的计时钉住冷却；
    //    起手成功后开 40 秒计时。
    // 2) Tick（每秒）：持大巫妖时同样改冷却并钉住进度，游戏的冷却加速追不上；到点补满。
    // ==========================================================
    internal static class Patch_ArchLich_SealRework
    {
        internal const float CooldownSec = 40f;

        private static int _sealId;          // 正在计时的封印动作（instance id）
        private static float _readyAt;       // 可再次使用的游戏时间；0 = 不在冷却
        /// <summary>
        /// _w and _seal cache the held weapon and its seal, so Tick searches the children again
        /// only when the weapon changes.
        /// </summary>
        private static Weapon _w;
        private static Action _seal;
        private static int _log;

        internal static void Install(Harmony h)
        {
            try
            {
                var tgt = AccessTools.Method(typeof(Action), "TryStart", Type.EmptyTypes);
                var pre = AccessTools.Method(typeof(Patch_ArchLich_SealRework), nameof(StartPrefix));
                var post = AccessTools.Method(typeof(Patch_ArchLich_SealRework), nameof(StartPostfix));
                if (tgt == null || pre == null || post == null)
                {
                    D.Err("[SEAL] 找不到 Action::TryStart —— 封印固定冷却未安装");
                    return;
                }
                h.Patch(tgt, new HarmonyMethod(pre), new HarmonyMethod(post));
                D.Line("[SEAL][PATCHED] Action::TryStart（大巫妖封印：固定 " + CooldownSec + " 秒冷却，不吃冷却加速，无需充能）");
            }
            catch (Exception e) { D.Err("[SEAL] Install 异常: " + e); }
        }

        // 起手前：冷却改成固定型，计时中则按真实剩余时间钉住（可否使用由原版按此判断）。
        private static void StartPrefix(Action __instance)
        {
            try
            {
                if (!IsSeal(__instance) || __instance.cooldown == null) return;
                MakeFixed(__instance.cooldown);
                Pin(__instance);
            }
            catch (Exception e) { if (D.Once("seal_pre")) D.Err("[SEAL] 前缀异常: " + e); }
        }

        // 起手成功：开 40 秒计时。
        private static void StartPostfix(Action __instance, bool __result)
        {
            try
            {
                if (!__result || !IsSeal(__instance) || __instance.cooldown == null) return;
                _sealId = __instance.GetInstanceID();
                // Example: a cast at Time.time 100 sets _readyAt to 140; a later cast of another
                // seal instance replaces _sealId and restarts the clock.
                _readyAt = Time.time + CooldownSec;
                // Pinning at once sets stacks to 0 and the remaining time to 40 s from this clock
                // in the same call.
                Pin(__instance);
                if (_log < 5) { _log++; D.Line("[SEAL] 封印施放 → 固定冷却 " + CooldownSec + " 秒"); }
            }
            catch (Exception e) { if (D.Once("seal_post")) D.Err("[SEAL] 后缀异常: " + e); }
        }

        // 每秒：持大巫妖时把封印改成固定冷却，并按自己的计时钉住冷却进度。
        internal static void Tick()
        {
            try
            {
                Character p = Dominator.LastPlayer;
                Weapon w = Dominator.CurrentWeapon(p);
                // Leaving the weapon clears only the cache; _readyAt keeps running in real time,
                // so on return Pin either continues the count or fills the charge.
                if (w == null || !w.name.StartsWith("ArchLich", StringComparison.Ordinal)) { _w = null; _seal = null; return; }
                if (w != _w || _seal == null)
                {
                    _w = w;
                    _seal = FindSeal(w);
                    if (_seal == null) return;
                }
                if (_seal.cooldown == null) return;
                MakeFixed(_seal.cooldown);
                Pin(_seal);
            }
            catch (Exception ex) { GearMod.TickError("ArchLichSeal", ex); }
        }

        // 计时中：stacks 0、remainTime = 真实剩余（冷却加速让原版提前转好时钉回去）；到点：补满并结束计时。
        private static void Pin(Action seal)
        {
            // Does nothing unless a clock is running and this is the instance it was started for.
            if (_readyAt <= 0f || seal.GetInstanceID() != _sealId) return;
            Characters.Cooldowns.Time t = seal.cooldown.time;
            // Example: _readyAt 140 at Time.time 125 gives left 15, so stacks become 0 and
            // remainTime 15 each time this runs, undoing any faster progress.
            float left = _readyAt - Time.time;
            if (left > 0f)
            {
                t.stacks = 0;
                t.remainTime = left;
                return;
            }
            // Once the time is up the charge is filled to maxStack, which MakeFixed sets to 1, and
            // _readyAt returns to 0 so later calls leave early.
            t.stacks = t.maxStack;
            t.remainTime = 0f;
            _readyAt = 0f;
            if (_log < 10) { _log++; D.Line("[SEAL] 封印冷却结束（固定 " + CooldownSec + " 秒）"); }
        }

        // 冷却改成 40 秒、1 段的时间型（充能型冷却 → 无需充能）。
        private static void MakeFixed(CooldownSerializer cd)
        {
            // A cooldown that is already time type with 40 s and one stack is left as is, so
            // repeated calls from TryStart and Tick change nothing.
            if (cd.type == CooldownSerializer.Type.Time && cd.time.cooldownTime == CooldownSec && cd.time.maxStack == 1) return;
            CooldownSerializer.Type old = cd.type;
            cd.type = CooldownSerializer.Type.Time;
            cd.time.cooldownTime = CooldownSec;
            cd.time.maxStack = 1;
            if (cd.time.stacks > 1) cd.time.stacks = 1;
            if (D.Once("seal_fixed")) D.Line("[SEAL] 封印冷却 " + old + " → 固定 " + CooldownSec + " 秒（无需充能）");
        }

        private static bool IsSeal(Action a)
        {
            if (a == null || a.name.IndexOf("Seal", StringComparison.Ordinal) < 0) return false;
            Weapon w = a.GetComponentInParent<Weapon>();
            return w != null && w.name.StartsWith("ArchLich", StringComparison.Ordinal);
        }

        private static Action FindSeal(Weapon w)
        {
            // The true argument includes inactive children; the first action with Seal in its name
            // wins.
            foreach (Action a in w.GetComponentsInChildren<Action>(true))
                if (a != null && a.name.IndexOf("Seal", StringComparison.Ordinal) >= 0) return a;
            return null;
        }
    }
}
