/*
 * Grants inscription levels for configured gear and turns each granted key's inscription count
 * into a percent-point stat buff. Register raises the key's bonusCount, records the grant in a
 * per-owner, per-key St entry, refreshes synergy and calls Sync. Unregister takes one level back,
 * then either resyncs or detaches the buff and drops the entry. Sync rebuilds the buff only when
 * the inscription count has changed since its last run, and Tick repeats Sync for every tracked
 * owner and key. All of this state lives in the static _map.
 */
using System;
using System.Collections.Generic;
using Characters;
using Characters.Gear.Items;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Player;
using Services;
using UnityEngine;
namespace ZalmeZo
{
    internal static class InscriptionMod
    {
        internal static BepInEx.Configuration.ConfigEntry<double> PerStack;
        internal static BepInEx.Configuration.ConfigEntry<int> MaxStacks;
        /// <summary>
        /// Keyed by owner and then by inscription key. GetSt creates entries on demand; Unregister
        /// removes them, and Tick removes owners that are gone.
        /// </summary>
        private static readonly Dictionary<Character, Dictionary<Inscription.Key, St>> _map = new Dictionary<Character, Dictionary<Inscription.Key, St>>();
        private sealed class St
        {
            /// <summary>
            /// Total bonusCount levels this mod has added to the key, one per registered item, so
            /// Unregister can take back one of these per unequipped item.
            /// </summary>
            internal int Granted;
            /// <summary>
            /// The values currently attached to the owner's stat for this key, kept so Sync and
            /// Unregister can detach exactly them.
            /// </summary>
            internal Stat.Values Buff;
            internal Stat.Kind StatKind;
            /// <summary>
            /// The ins.count that Sync last built a buff for; -1 forces a rebuild on the next Sync
            /// unless the count itself is -1.
            /// </summary>
            internal int LastCount = -1;
        }
        private static St GetSt(Character owner, Inscription.Key key)
        {
            Dictionary<Inscription.Key, St> d;
            if (!_map.TryGetValue(owner, out d)) { d = new Dictionary<Inscription.Key, St>(); _map[owner] = d; }
            St s;
            if (!d.TryGetValue(key, out s)) { s = new St(); d[key] = s; }
            return s;
        }
        internal static Inventory GetInventory(Character owner)
        {
            // Returns null for a null owner, for missing player components, or when reading them
            // throws.
            if (owner == null) return null;
            try
            {
                PlayerComponents pc = owner.playerComponents;
                return pc == null ? null : pc.inventory;
            }
			catch
			{ }
            return null;
        }
        // 装备即获得 1 个刻印层（写入 synergy.inscriptions[key].bonusCount）
        internal static void Register(Item item, Character owner, GearRule rule)
        {
            if (owner == null || rule == null || !rule.InscriptionMod) return;
            try
            {
                Inventory inv = GetInventory(owner);
                if (inv == null || inv.synergy == null) return;
                Inscription ins;
                // Any exception from the key lookup ends registration before anything is changed.
                try { ins = inv.synergy.inscriptions[rule.InscriptionKey]; } catch { return; }
                if (ins == null) return;
                St st = GetSt(owner, rule.InscriptionKey);
                st.StatKind = rule.InscriptionStatKind;
                // bonusCount is raised and Granted matched before UpdateSynergy, so the logged
                // ins.count and the following Sync already see this level.
                ins.bonusCount++;
                st.Granted++;
                st.LastCount = -1;
                try { inv.UpdateSynergy(); } catch { }
                D.Line("[INSCR] " + rule.Names[0] + " → " + rule.InscriptionName + "刻印 +1（装备后合计 " + ins.count + "）");
                Sync(owner, rule.InscriptionKey, st);
                DumpSnapshot(owner);
            }
			catch (Exception e)
			{ D.Warn("[INSCR] Register 异常: " + e.Message); }
        }
        internal static void Unregister(Item item, Character owner, GearRule rule)
        {
            if (owner == null || rule == null || !rule.InscriptionMod) return;
            try
            {
                Inventory inv = GetInventory(owner);
                if (inv != null && inv.synergy != null)
                {
                    Inscription ins = null; try { ins = inv.synergy.inscriptions[rule.InscriptionKey]; } catch { }
                    if (ins != null)
                    {
                        St st;
                        // 只退回本 MOD 添加的层数，不影响技能原有等级（UpdateSynergy 会刷新技能等级）
                        Dictionary<Inscription.Key, St> mapDict;
                        // One level recorded as granted is taken back per unequip, clamped at zero.
                        // Without a record, a single level is taken back, and only if one exists.
                        if (_map.TryGetValue(owner, out mapDict) && mapDict.TryGetValue(rule.InscriptionKey, out st) && st.Granted > 0)
                        {
                            if (ins.bonusCount > 0) ins.bonusCount--;
                            st.Granted--;
                        }
                        else if (ins.bonusCount > 0) ins.bonusCount--;
                        // Synergy is refreshed after the level is taken back, in the same way as
                        // in Register.
                        try { inv.UpdateSynergy(); } catch { }
                    }
                }
                Dictionary<Inscription.Key, St> dict;
                if (_map.TryGetValue(owner, out dict))
                {
                    St st;
                    // If this owner still holds levels from other items for the key, the buff is
                    // rebuilt for the new count. Otherwise the buff is detached and the key's
                    // record dropped, and the owner is dropped too once it has no keys left.
                    if (dict.TryGetValue(rule.InscriptionKey, out st) && st.Granted > 0)
                    {
                        st.LastCount = -1;
                        Sync(owner, rule.InscriptionKey, st);
                    }
                    else if (st != null)
                    {
                        if (st.Buff != null)
                        {
                            try { owner.stat.DetachValues(st.Buff); }
							catch
							{ }
                            st.Buff = null;
                        }
                        dict.Remove(rule.InscriptionKey);
                        D.Line("[INSCR] " + rule.Names[0] + " 卸下 → 撤销 " + rule.InscriptionName + "刻印加成与攻击力 buff");
                    }
                    if (dict.Count == 0) _map.Remove(owner);
                }
            }
            catch (Exception e) { D.Warn("[INSCR] Unregister 异常: " + e.Message); }
        }
        // 列出当前持有的刻印（诊断开启时列出全部刻印）
        private static void DumpSnapshot(Character owner)
        {
            try
            {
                Inventory inv = GetInventory(owner);
                if (inv == null || inv.synergy == null) return;
                System.Collections.ObjectModel.ReadOnlyCollection<Inscription.Key> keys = null;
                try { keys = Inscription.keys; } catch { }
                if (keys == null) return;
                // With diagnostics on, every key except None is listed; otherwise only keys with a
                // nonzero count. Key names are padded to 14 characters, left-aligned.
                bool all = GearMod.Diag != null && GearMod.Diag.Value;
                for (int i = 0; i < keys.Count; i++)
                {
                    Inscription.Key k = keys[i];
                    if (k == Inscription.Key.None) continue;
                    Inscription ins = null;
                    try { ins = inv.synergy.inscriptions[k]; } catch { }
                    string name = null;
                    try { name = GameResources.Localization.GetLocalizedString("synergy/key/" + k + "/name"); } catch { }
                    int c = ins == null ? 0 : ins.count;
                    int bc = ins == null ? 0 : ins.bonusCount;
                    if (all || c > 0) D.Line("[INSCR]" + (all ? "[ALL] " : "[SNAP] ") + string.Format("{0,-14}", k) + " = "
                        + (string.IsNullOrEmpty(name) ? "?" : name) + (c > 0 ? "  持有x" + c + (bc > 0 ? "(bonus+" + bc + ")" : "") : ""));
                }
            }
            catch { }
        }
        private static void Sync(Character owner, Inscription.Key key, St st)
        {
            try
            {
                Inventory inv = GetInventory(owner);
                if (inv == null || inv.synergy == null) return;
                Inscription ins;
                try { ins = inv.synergy.inscriptions[key]; } catch { return; }
                if (ins == null) return;
                int count = ins.count;
                // Returning on an unchanged count stops each Tick from detaching and reattaching
                // the same buff.
                if (count == st.LastCount) return;
                st.LastCount = count;

                Stat stat = owner.stat;
                if (stat == null) return;
                // The previous buff is detached before a new one is built, so at most one buff per
                // key is attached.
                if (st.Buff != null) { try { stat.DetachValues(st.Buff); } catch { } st.Buff = null; }

                // 本 key 的百分点加成（PerStack × 刻印数，最多 MaxStacks 层）
                double ppPerStack = PerStack != null ? PerStack.Value : 0.2;
                int maxStacks = MaxStacks != null ? MaxStacks.Value : 6;
                if (maxStacks < 0) maxStacks = 0;
                // Worked example: PerStack 0.2, MaxStacks 6 and a count of 8 give 6 stacks and pp
                // 1.2, logged as +120%; a count of 3 gives 0.6. A negative MaxStacks is treated as
                // 0, which gives no buff.
                int stacks = count < 0 ? 0 : (count > maxStacks ? maxStacks : count);
                float pp = (float)(ppPerStack * stacks);
                // With pp of zero or no stat kind set, the old buff stays removed and nothing new
                // is attached.
                if (pp > 0f && st.StatKind != null)
                {
                    Stat.Values vals = new Stat.Values(new[] { new Stat.Value(Stat.Category.PercentPoint, st.StatKind, pp) });
                    stat.AttachValues(vals); st.Buff = vals;
                }
                D.Line("[INSCR] " + key + " 刻印 x" + count + " → " + (st.StatKind != null ? st.StatKind.ToString() : "?") + " +" + (pp * 100.0).ToString("0.##") + "%");
            }
            catch (Exception e) { D.Warn("[INSCR] Sync 异常: " + e.Message); }
        }
        internal static void Tick()
        {
            // Owners that are null or have no stat are collected during the loop and removed after
            // it, because the dictionary cannot change while it is enumerated.
            if (_map.Count == 0) return;
            List<Character> stale = null;
            foreach (KeyValuePair<Character, Dictionary<Inscription.Key, St>> kv in _map)
            {
                Character c = kv.Key;
                if (c == null || c.stat == null) { (stale ?? (stale = new List<Character>())).Add(c); continue; }
                foreach (KeyValuePair<Inscription.Key, St> k in kv.Value) Sync(c, k.Key, k.Value);
            }
            if (stale != null) for (int i = 0; i < stale.Count; i++) _map.Remove(stale[i]);
        }
    }
}
