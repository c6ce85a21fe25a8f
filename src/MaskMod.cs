/*
 * Turns critical chance above 100% into extra critical damage for owners wearing one or more
 * copies of a tracked item. Register and Unregister keep a per-owner copy count in _map and call
 * Tick, which rebuilds each owner's buff from current stats. The buff is removed when the count
 * reaches zero or the owner is gone.
 */
using System;
using System.Collections.Generic;
using Characters;
using Characters.Gear.Items;
namespace ZalmeZo
{
    internal static class MaskMod
    {
        internal static BepInEx.Configuration.ConfigEntry<double> Ratio;
        private static readonly Dictionary<Character, St> _map = new Dictionary<Character, St>();
        private static int _logs;
        /// <summary>
        /// LastPP starts at double.MinValue, so the first computed value always counts as a change.
        /// </summary>
        private sealed class St { internal Stat.Values Buff; internal int Count; internal double LastPP = double.MinValue; }
        internal static void Register(Item item, Character owner, GearRule rule)
        {
            if (owner == null || owner.stat == null) return;
            St st; if (!_map.TryGetValue(owner, out st)) { st = new St(); _map[owner] = st; }
            st.Count++;
            D.Line("[MASK] 已注册 " + owner.name + "（" + rule.Names[0] + "，当前 " + st.Count + " 件）");
            Tick();
        }
        internal static void Unregister(Item item, Character owner)
        {
            if (owner == null) return;
            // An owner with no record is ignored. When the count reaches zero, the entry is
            // removed and its buff detached.
            St st; if (!_map.TryGetValue(owner, out st)) return;
            st.Count--;
            if (st.Count > 0) { D.Line("[MASK] 注销 1 件（剩 " + st.Count + " 件，效果降级保留）"); Tick(); return; }
            _map.Remove(owner);
            Detach(owner, st);
            D.Line("[MASK] 已全部注销并摘除暴伤 buff");
        }
        private static void Detach(Character owner, St st)
        {
            if (st.Buff == null) return;
            try { owner.stat.DetachValues(st.Buff); }
			catch
			{ } st.Buff = null;
        }
        internal static void Tick()
        {
            if (_map.Count == 0) return;
            double k = Ratio != null ? Ratio.Value : 1.0;
            List<Character> stale = null;
            foreach (KeyValuePair<Character, St> kv in _map)
            {
                Character owner = kv.Key;
                St st = kv.Value;
                Stat stat = null; try { stat = owner.stat; } catch { }
                bool ok = owner != null && stat != null;
                // An owner whose object is inactive in the hierarchy is treated like a missing
                // one: after the loop its buff is detached and its entry, count included, is
                // dropped.
                if (ok) { try { ok = owner.gameObject != null && owner.gameObject.activeInHierarchy; } catch { } }
                if (!ok) { (stale ?? (stale = new List<Character>())).Add(owner); continue; }
                try
                {
                    // The item's own buff is detached and stats updated before reading, so the
                    // values read do not include its previous bonus.
                    Detach(owner, st);
                    stat.UpdateIfNecessary();
                    double ccPP = stat.GetFinal(Stat.Kind.CriticalChance) - 1.0;
                    if (ccPP < 0) ccPP = 0;
                    double cdCur = stat.GetFinal(Stat.Kind.CriticalDamage);
                    double addPP = ccPP * k * st.Count;
                    double cdNow = stat.GetPercent(Stat.Kind.CriticalDamage);
                    // Worked example: final critical chance 1.3 gives ccPP 0.3; Ratio 1 and 2
                    // copies give addPP 0.6; a CriticalDamage percent of 1.5 turns that into dsPP
                    // 0.4. At a percent of 0.001 or less, nothing is added.
                    double dsPP = cdNow > 1e-3 ? (addPP / cdNow) : 0.0;
                    Stat.Values vals = new Stat.Values(new[] { new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.CriticalDamage, (float)dsPP) });
                    stat.AttachValues(vals);
                    st.Buff = vals;
                    if (Math.Abs(dsPP - st.LastPP) > 5e-4)
                    {
                        st.LastPP = dsPP;
                        // Only the first three changes are logged unless diagnostics are on. A
                        // change means a shift of more than 0.0005.
                        if (_logs < 3 || (GearMod.Diag != null && GearMod.Diag.Value))
                        {
                            _logs++;
                            D.Line("[MASK] 暴击率 " + (ccPP * 100.0).ToString("0.#") + "% → 暴伤 +" + (addPP * 100.0).ToString("0.#")
                                + (st.Count > 1 ? "（" + st.Count + " 件叠加）" : "") + "（暴伤 " + (cdCur * 100.0).ToString("0") + "% → " + ((cdCur + addPP) * 100.0).ToString("0") + "%）");
                        }
                    }
                }
                catch (Exception e) { D.Warn("[MASK] Tick 异常: " + e.Message); }
            }
            if (stale != null)
            {
                for (int i = 0; i < stale.Count; i++)
                {
                    St st; if (_map.TryGetValue(stale[i], out st)) Detach(stale[i], st);
                    _map.Remove(stale[i]);
                }
            }
        }
    }
}
