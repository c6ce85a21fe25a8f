/*
 * Keeps one Stat.Values entry on the current player while a LughLightSpirit item is held: a
 * Percent SpiritAttackCooldownSpeed value of 2.0. _values and _owner record which character's stat
 * holds that entry. Tick removes the entry once the item is gone and moves it when the player
 * object changes; otherwise it reapplies it through AttachOrUpdateValues. Attach will not build a
 * second entry for the same owner, so extra copies do not stack.
 */
using System;
using Characters;
using Characters.Gear.Items;

namespace ZalmeZo
{
    // 光之精灵露：持有时所有精灵出手速度 ×2（多件不叠加）
    internal static class LughLightSpiritMod
    {
        private const string Prefab = "LughLightSpirit";
        private const double SpeedFactor = 2.0;

        /// <summary>
        /// Non-null only while attached; paired with _owner so Detach knows whose stat to remove it
        /// from.
        /// </summary>
        private static Stat.Values _values;
        private static Character _owner;
        private static bool _holds;
        private static bool _multiLogged;

        internal static void Init(Item item)
        {
            try
            {
                Character p = Patch_ManeOfBeastKing._player;
                if (p == null || p.stat == null) return;
                Attach(p);
            }
            catch (Exception e) { D.Err("LughLightSpiritMod.Init 异常: " + e.Message); }
        }

        internal static void Tick()
        {
            try
            {
                Character p = Patch_ManeOfBeastKing._player;
                if (!GearMod.PlayerHoldsPrefab(Prefab))
                {
                    if (_values != null) Detach();
                    if (_holds)
                    {
                        _holds = false;
                        D.Line("[LUGH] 未持有光之精灵露 → 精灵出手速度恢复正常");
                    }
                    return;
                }
                if (p == null || p.stat == null) return;
                // A changed player object gets a fresh entry, removed from the old owner first.
                if (_values == null || !ReferenceEquals(p, _owner))
                {
                    Detach();
                    Attach(p);
                }
                else
                    p.stat.AttachOrUpdateValues(_values);
            }
            catch (Exception e) { GearMod.TickError(Prefab, e); }
        }

        private static void Attach(Character p)
        {
            // 已挂在同一玩家身上：只刷新，不叠加
            if (_values != null && p.stat != null && ReferenceEquals(p, _owner))
            {
                p.stat.AttachOrUpdateValues(_values);
                if (!_multiLogged)
                {
                    _multiLogged = true;
                    // Printed once per attached entry; a new Attach for another owner clears
                    // _multiLogged again.
                    D.Line("[LUGH] 已有光之精灵露在生效 → 再次装备不叠加（仍为 ×" + SpeedFactor + "）");
                }
                return;
            }
            Detach();
            _values = new Stat.Values(new[] {
                new Stat.Value(Stat.Category.Percent, Stat.Kind.SpiritAttackCooldownSpeed, SpeedFactor),
            });
            _owner = p;
            _holds = true;
            _multiLogged = false;
            p.stat.AttachOrUpdateValues(_values);
            // Forces a recompute so GetFinal reports the value with this entry included; -1 in the
            // log means the read failed.
            p.stat.UpdateIfNecessary();
            double final;
            try { final = p.stat.GetFinal(Stat.Kind.SpiritAttackCooldownSpeed); }
            catch { final = -1.0; }
            D.Line("[LUGH] 光之精灵露已装备 → 所有精灵出手更快（实际生效倍率 ×" + final.ToString("0.###")
                + "，1.0=原版 / 2.0=间隔减半；出现 4.0 说明有重复挂载）");
        }

        private static void Detach()
        {
            try
            {
                if (_owner != null && _owner.stat != null && _values != null)
                    _owner.stat.DetachValues(_values);
            }
            catch { }
            // Cleared even when DetachValues throws, so the next Attach always builds a new entry.
            _values = null;
            _owner = null;
        }
    }
}
