using System;
using Characters;
using UnityEngine;

namespace ZalmeZo
{
    // 携带传说精华时持续给玩家挂属性乘子：按精华名扫描玩家子物体（Balrog 看变身武器），
    // 带着就 AttachOrUpdateValues，卸下就 DetachValues。每 0.5 秒检查一次，被清掉则重挂。
    internal static class Patch_EssenceCarryStat
    {
        /// <summary>
        /// A non-null Buff means this class attached it to _owner and still tracks it.
        /// </summary>
        private sealed class Entry
        {
            internal readonly string Key;
            internal readonly Stat.Kind Kind;
            internal readonly double Mult;
            internal readonly string Tag;
            internal readonly string What;
            // true → 按变身武器名判定，而不是扫描玩家子物体。
            internal readonly bool Polymorph;
            internal Stat.Values Buff;

            internal Entry(string key, Stat.Kind kind, double mult, string tag, string what, bool polymorph = false)
            {
                Key = key; Kind = kind; Mult = mult; Tag = tag; What = what; Polymorph = polymorph;
            }
        }

        // ArchDemon 魔攻 1.2 / ShadowKnight 物攻 1.2 / Suonisio 物攻·魔攻各 1.15 / Balrog 物攻 1.4（变身）。
        private static readonly Entry[] Entries =
        {
            new Entry("ArchDemon", Stat.Kind.MagicAttackDamage, 1.2, "ARCH-MAGIC", "魔法攻击力 ×1.2", false),
            new Entry("ShadowKnight", Stat.Kind.PhysicalAttackDamage, 1.2, "SK-PHYS", "物理攻击力 ×1.2", false),
            new Entry("Suonisio", Stat.Kind.PhysicalAttackDamage, 1.15, "SUONISIO", "物理攻击力 ×1.15", false),
            new Entry("Suonisio", Stat.Kind.MagicAttackDamage, 1.15, "SUONISIO", "魔法攻击力 ×1.15", false),
            new Entry("Balrog", Stat.Kind.PhysicalAttackDamage, 1.4, "BALROG-ATK", "物理攻击力 ×1.4", true),
        };

        private static Characters.Character _owner;
        private static float _nextScan;

        internal static void Tick(Characters.Character p)
        {
            try
            {
                float now = Time.unscaledTime;
                if (now < _nextScan) { return; }
                // Unscaled time keeps the 0.5 s check running even when timeScale is 0.
                _nextScan = now + 0.5f;

                // 玩家换了 → 从旧玩家卸下，所有条目重置。
                if (!ReferenceEquals(_owner, p))
                {
                    // DetachAll must run before the Buff fields are cleared. It reads them to
                    // remove the multipliers from the old player; clearing first would leave them
                    // attached there.
                    if (_owner != null) { DetachAll(_owner); }
                    _owner = p;
                    for (int i = 0; i < Entries.Length; i++) { Entries[i].Buff = null; }
                }

                for (int i = 0; i < Entries.Length; i++)
                {
                    Entry e = Entries[i];

                    // The Balrog entry checks the polymorph weapon name. All other entries search
                    // the player's child objects.
                    bool has = e.Polymorph
                        ? IsPolymorphed(p, e.Key)
                        : ScanChildren(p.transform, 0, e.Key);
                    if (has)
                    {
                        if (e.Buff == null)
                        {
                            // The multiplier is passed as is under Percent, for example 1.2 for
                            // ×1.2.
                            e.Buff = new Stat.Values(new Stat.Value(Stat.Category.Percent, e.Kind, e.Mult));

                            try { p.stat.AttachOrUpdateValues(e.Buff); }
                            catch { e.Buff = null; continue; }

                            D.Line("[" + e.Tag + "] 携带精华 → " + e.What + " 已挂");
                        }
                        else
                        {
                            bool attached = true;
                            // If Contains throws, attached stays true and no reattach happens on
                            // this check.
                            try { attached = p.stat.Contains(e.Buff); }
                            catch { }
                            if (!attached)
                            {
                                // 兜底重挂：属性被清空后照原参数重新挂上。
                                try { p.stat.AttachOrUpdateValues(e.Buff); }
                                catch { e.Buff = null; }

                                D.Line("[" + e.Tag + "] buff 被清空，已重挂 → " + e.What);
                            }
                        }
                    }
                    else if (e.Buff != null)
                    {
                        // Buff is cleared even if detaching throws. After that, this entry no
                        // longer tracks it.
                        try { p.stat.DetachValues(e.Buff); }
                        catch { }
                        e.Buff = null;

                        D.Line("[" + e.Tag + "] 卸下精华 → " + e.What + " 已移除");
                    }
                }
            }
            catch (Exception ex)
            {
                D.Err("[ESS-CARRY] Tick 异常: " + ex.Message);
            }
        }

        private static bool IsPolymorphed(Characters.Character p, string key)
        {
            try
            {
                if (p == null || p.playerComponents == null) { return false; }
                Characters.Player.WeaponInventory inv = null;
                try { inv = p.playerComponents.inventory.weapon; } catch { }
                if (inv == null) { return false; }
                string name = null;
                try
                {
                    Characters.Gear.Weapons.Weapon current = inv.polymorphWeapon;
                    if (current != null) { name = current.name; }
                }
                catch { }
                // If there is no polymorph weapon name, the name from polymorphOrCurrent is used.
                if (string.IsNullOrEmpty(name))
                {
                    try
                    {
                        Characters.Gear.Weapons.Weapon current = inv.polymorphOrCurrent;
                        if (current != null) { name = current.name; }
                    }
                    catch { }
                }
                if (string.IsNullOrEmpty(name)) { return false; }
                return name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        private static void DetachAll(Characters.Character old)
        {
            try
            {
                if (old == null || old.stat == null) { return; }
                for (int i = 0; i < Entries.Length; i++)
                {
                    Entry e = Entries[i];
                    if (e.Buff != null)
                    {
                        try { old.stat.DetachValues(e.Buff); } catch { }
                    }
                }
            }
            catch { }
        }

        private static bool ScanChildren(UnityEngine.Transform t, int depth, string key)
        {
            // The player root is included in the search, plus four levels below it.
            if (t == null || depth > 4) { return false; }

            string name;
            try { name = t.name; }
            catch { return false; }

            if (!string.IsNullOrEmpty(name))
            {
                if (name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0) { return true; }
            }

            int n;
            try { n = t.childCount; }
            catch { return false; }

            for (int i = 0; i < n; i++)
            {
                UnityEngine.Transform child = null;
                try { child = t.GetChild(i); }
                catch { child = null; }
                if (child == null) { continue; }

                if (ScanChildren(child, depth + 1, key)) { return true; }
            }
            return false;
        }
    }
}
