/*
 * Adds a stun chance on basic hits for the player holding the armour named by Prefab, by keeping
 * one handler on the player's onGaveDamage event. Init sets the held flag when the item is
 * equipped, and Tick recomputes it from the inventory. Both go through Sync, which moves or
 * removes the subscription so that it follows the current player object. OnBasicHitStun checks the
 * held flag, the hit's motion type, the player's shield and the victim, then rolls once per owned
 * piece.
 */
using System;
using Characters;
using Characters.Gear.Items;

namespace ZalmeZo
{
    /// <summary>
    /// 天选战士的护甲：玩家身上有护盾时，普攻命中敌人，每件护甲独立 20% 概率令其眩晕
    /// （订阅 onGaveDamage；眩晕用 StunInjector 预制的 ApplyInfo(Kind.Stun)）。
    /// </summary>
    internal static class WarriorsArmorMod
    {
        private const string Prefab = "TheChosenWarriorsArmor";
        internal const int StunChance = 20;

        /// <summary>
        /// The character currently subscribed, or null. Sync compares against it so the handler is
        /// never added twice.
        /// </summary>
        private static Character _sub;
        private static bool _holds;
        private static int _stuns;
        private static bool _warned;

        internal static void Init(Item item)
        {
            try
            {
                // Set without checking the inventory. The next Tick corrects it from
                // PlayerHoldsPrefab.
                _holds = true;
                D.Line("[WARRIOR] 已装备天选战士的护甲 → 有护盾时普攻命中，每件独立 " + StunChance + "% 眩晕");
                var p = Patch_ManeOfBeastKing._player;
                if (p != null) Sync(p, true);
            }
            catch (Exception e) { D.Err("WarriorsArmorMod.Init 异常: " + e.Message); }
        }

        internal static void Tick()
        {
            try
            {
                _holds = GearMod.PlayerHoldsPrefab(Prefab);
                var p = Patch_ManeOfBeastKing._player;
                if (p != null) Sync(p, _holds);
            }
            catch (Exception e) { GearMod.TickError(Prefab, e); }
        }

        /// <summary>
        /// Keeps at most one onGaveDamage subscription, on the current player while the armour is
        /// held.
        /// </summary>
        private static void Sync(Character p, bool hold)
        {
            // Already subscribed to this player, so nothing changes and no duplicate handler is
            // added.
            if (hold && ReferenceEquals(_sub, p)) return;
            // Any old subscription, whether on another player or one that must now be dropped, is
            // removed first. The removal is guarded so that a destroyed character does not stop
            // the reset.
            if (_sub != null)
            {
                try { _sub.onGaveDamage -= OnBasicHitStun; } catch { }
                _sub = null;
            }
            if (!hold) return;
            p.onGaveDamage += OnBasicHitStun;
            _sub = p;
            D.Line("[WARRIOR] 已订阅普攻命中事件（有护盾时每件 " + StunChance + "% 眩晕）");
        }

        private static void OnBasicHitStun(ITarget target, in Damage originalDamage, in Damage gaveDamage, double damageDealt)
        {
            try
            {
                if (!_holds || _sub == null) return;
                if (gaveDamage.motionType != Damage.MotionType.Basic) return;
                // Stuns only while the player's shield value is above zero.
                if (_sub.health == null || _sub.health.shield <= 0) return;
                Character victim = target?.character;
                // Player victims are skipped, so only non-player targets are stunned.
                if (victim == null || victim.type == Character.Type.Player) return;

                // Holding the armour with no ledger entry still counts as one piece.
                int n = GearBuffLedger.CountOf(Prefab);
                if (n < 1) n = 1;
                bool stun = false;
                // Rolls stop at the first success, so with n pieces the chance of a stun is 1 -
                // 0.8^n. Example: two pieces give 1 - 0.64 = 36%.
                for (int i = 0; i < n && !stun; i++) stun = MMMaths.PercentChance(StunChance);
                if (!stun) return;
                // A rejected status is not counted.
                if (!_sub.GiveStatus(victim, StunInjector.StunInfo)) return;
                _stuns++;
                // The per-stun line appears only when the diagnostic option is on.
                if (GearMod.Diag != null && GearMod.Diag.Value)
                    D.Line("[WARRIOR] 普攻眩晕 " + victim.name + "（" + n + " 件，累计 " + _stuns + " 次）");
            }
            catch (Exception e)
            {
                if (!_warned) { _warned = true; D.Warn("[WARRIOR] 眩晕判定异常: " + e.Message); }
            }
        }
    }
}
