/*
 * Every 0.1 s of unscaled time, finds the action named Transcendence on a Wizard_4 weapon that
 * isn't a Polymorph variant and refills its time-based cooldown. The weapon and action are cached
 * in _w and _act and searched for again only when the weapon instance changes or the action hasn't
 * been found yet. EnsureManaCap runs on each pass, enlarging the weapon's ValueGauge to 200 and
 * scaling the current mana by the same ratio.
 */
using Characters.Gear.Weapons.Gauges;
using UnityEngine;

namespace ZalmeZo
{
    /// <summary>
    /// 贤者（Wizard_4，不含变身武器）「超越」(Transcendence) 无 CD：
    /// 每 0.1s 把该动作时间型冷却的 remainTime 清零、stacks 补满；同时保证魔力条上限为 200。
    /// </summary>
    internal static class Patch_Sage_NoTranscendenceCooldown
    {
        private static Characters.Gear.Weapons.Weapon _w;
        private static Characters.Actions.Action _act;
        private static float _next;
        private static int _logFind, _logErr, _hb;

        internal static void Tick(float dt)
        {
            // Time.unscaledTime ignores Time.timeScale, so the refill keeps its cadence while the
            // game is slowed or paused.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.1f;
            try
            {
                var p = Player();
                if (p == null) { _w = null; _act = null; return; }
                var w = Dominator.CurrentWeapon(p);
                if (w == null) { _w = null; _act = null; return; }
                // 只认 Wizard_4，名字含 Polymorph 的变身武器不动
                if (string.IsNullOrEmpty(w.name) || !(w.name.IndexOf("Wizard_4", System.StringComparison.Ordinal) >= 0 && w.name.IndexOf("Polymorph", System.StringComparison.Ordinal) < 0))
                { _w = null; _act = null; return; }
                // A new weapon instance drops the cached action, which forces FindTranscendence to
                // run again for it.
                if (w != _w) { _w = w; _act = null; }
                EnsureManaCap(w);
                if (_act == null)
                {
                    _act = FindTranscendence(w);
                    if (_act == null)
                    {
                        // Only every hundredth failed lookup is reported; with the 0.1 s throttle,
                        // reports come at least about 10 s apart.
                        if (_hb++ % 100 == 0) D.Dbg("[SAGE] 未找到 Transcendence 动作（w=" + w.name + "）");
                        return;
                    }
                    if (_logFind++ < 4) D.Line("[SAGE] 捕获超越动作：" + _act.name + " / " + w.name);
                }
                var cs = _act.cooldown;
                if (cs == null) return;
                // Cooldowns of any other serializer type are left alone.
                if (cs.type != Characters.Cooldowns.CooldownSerializer.Type.Time) return;
                var t = cs.time;
                if (t == null) return;
                // Clearing remainTime and filling stacks each pass means every use finds the
                // action ready again within 0.1 s.
                if (t.remainTime > 0) t.remainTime = 0;
                if (t.stacks < t.maxStack) t.stacks = t.maxStack;
            }
            catch (System.Exception e) { if (_logErr++ < 3) D.Warn("[SAGE] Tick 异常：" + e.Message); }
        }

        private static void EnsureManaCap(Characters.Gear.Weapons.Weapon w)
        {
            try
            {
                var vg = w.gauge as ValueGauge;
                if (vg == null) return;
                // Half-unit tolerance so a gauge already at 200 is not rescaled on every pass.
                if (vg.maxValue >= 199.5f) return;   // 已是 200
                float oldMax = vg.maxValue, cur = vg.currentValue;
                vg.maxValue = 200f;
                // Example: old max 150 with 90 current gives 90 × (200 / 150) = 120; a
                // non-positive old max fills the gauge to 200.
                float nc = oldMax > 0 ? cur * (200f / oldMax) : 200f;   // 按比例保留当前魔力
                vg.Set(nc);
                D.Line("[SAGE] 兜底扩条 " + oldMax.ToString("0") + " → " + (200f).ToString("0") + "（当前 " + cur.ToString("0") + " → " + nc.ToString("0") + "）");
            }
            catch (System.Exception e) { if (_logErr++ < 3) D.Warn("[SAGE] EnsureManaCap 异常：" + e.Message); }
        }

        private static Characters.Character Player()
        {
            try { var c = Singletons.Singleton<Services.Service>.Instance; var lv = c != null ? c.levelManager : null; return lv != null ? lv.player : null; }
            catch { return null; }
        }

        private static Characters.Actions.Action FindTranscendence(Characters.Gear.Weapons.Weapon w)
        {
            try
            {
                // Passing true includes inactive children, so the action is found even while its
                // GameObject is disabled; the first exact name match is returned.
                foreach (var a in w.GetComponentsInChildren<Characters.Actions.Action>(true))
                    if (a != null && a.name == "Transcendence") return a;
            }
            catch { }
            return null;
        }
    }
}
