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
    // 1) Tick（每秒）：持大巫妖（名字以 "ArchLich" 开头）时找到名字含 "Seal" 的动作，
    //    冷却改成 40 秒、1 段的时间型冷却（原来的充能条不再需要）；
    //    冷却中按自己的 40 秒计时把 remainTime / stacks 钉回去，游戏的冷却加速追不上；到点补满。
    // 2) Action::ConsumeCooldownIfNeeded 前缀：封印起手时由这里开 40 秒计时并拦截原版消耗。
    // ==========================================================
    internal static class Patch_ArchLich_SealRework
    {
        internal const float CooldownSec = 40f;

        private static int _sealId;          // 正在计时的封印动作（instance id）
        private static float _readyAt;       // 可再次使用的游戏时间；0 = 不在冷却
        private static Weapon _w;
        private static Action _seal;
        private static int _log;

        internal static void Install(Harmony h)
        {
            try
            {
                var tgt = AccessTools.Method(typeof(Action), "ConsumeCooldownIfNeeded", Type.EmptyTypes);
                var pre = AccessTools.Method(typeof(Patch_ArchLich_SealRework), nameof(ConsumePrefix));
                if (tgt == null || pre == null)
                {
                    D.Err("[SEAL] 找不到 Action::ConsumeCooldownIfNeeded —— 封印固定冷却未安装");
                    return;
                }
                h.Patch(tgt, prefix: new HarmonyMethod(pre));
                D.Line("[SEAL][PATCHED] Action::ConsumeCooldownIfNeeded（大巫妖封印：固定 " + CooldownSec + " 秒冷却，不吃冷却加速，无需充能）");
            }
            catch (Exception e) { D.Err("[SEAL] Install 异常: " + e); }
        }

        // 封印起手：开 40 秒计时，不走原版消耗（原版会扣充能 / 按加速后的冷却算）。
        private static bool ConsumePrefix(Action __instance)
        {
            try
            {
                if (!IsSeal(__instance)) return true;
                CooldownSerializer cd = __instance.cooldown;
                if (cd == null) return true;
                MakeFixed(cd);
                _sealId = __instance.GetInstanceID();
                _readyAt = Time.time + CooldownSec;
                cd.time.stacks = 0;
                cd.time.remainTime = CooldownSec;
                if (_log < 5) { _log++; D.Line("[SEAL] 封印施放 → 固定冷却 " + CooldownSec + " 秒"); }
                return false;
            }
            catch (Exception e) { if (D.Once("seal_pre")) D.Err("[SEAL] 前缀异常: " + e); return true; }
        }

        // 每秒：持大巫妖时把封印改成固定冷却，并按自己的计时钉住冷却进度。
        internal static void Tick()
        {
            try
            {
                Character p = Dominator.LastPlayer;
                Weapon w = Dominator.CurrentWeapon(p);
                if (w == null || !w.name.StartsWith("ArchLich", StringComparison.Ordinal)) { _w = null; _seal = null; return; }
                if (w != _w || _seal == null)
                {
                    _w = w;
                    _seal = FindSeal(w);
                    if (_seal == null) return;
                }
                CooldownSerializer cd = _seal.cooldown;
                if (cd == null) return;
                MakeFixed(cd);
                if (_readyAt <= 0f || _seal.GetInstanceID() != _sealId) return;
                Characters.Cooldowns.Time t = cd.time;
                float left = _readyAt - Time.time;
                if (left > 0f)
                {
                    // 冷却加速让原版提前转好时，这里按真实剩余时间钉回去。
                    t.stacks = 0;
                    t.remainTime = left;
                }
                else
                {
                    t.stacks = t.maxStack;
                    t.remainTime = 0f;
                    _readyAt = 0f;
                    if (_log < 10) { _log++; D.Line("[SEAL] 封印冷却结束（固定 " + CooldownSec + " 秒）"); }
                }
            }
            catch (Exception ex) { GearMod.TickError("ArchLichSeal", ex); }
        }

        // 冷却改成 40 秒、1 段的时间型（充能型冷却 → 无需充能）。
        private static void MakeFixed(CooldownSerializer cd)
        {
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
            foreach (Action a in w.GetComponentsInChildren<Action>(true))
                if (a != null && a.name.IndexOf("Seal", StringComparison.Ordinal) >= 0) return a;
            return null;
        }
    }
}
