/*
 * Raises the damage the player deals to burning targets by 10% while the ChestOfFlames prefab is
 * held. Init and Tick call EnsureSubscribed, which keeps one OnGiveDamage handler attached to
 * whichever Character Patch_ManeOfBeastKing._player currently refers to. Tick also re-reads
 * possession each call and stores it in _holds. The handler checks _holds before it scales
 * Damage.percentMultiplier.
 */
using System;
using UnityEngine;
using Characters.Gear.Items;

namespace ZalmeZo
{
    /// <summary>
    /// 火焰之柜 —— 对处于火伤状态的目标伤害 ×(1 + 10%)。
    /// 事件驱动：订阅玩家的 Character.onGiveDamage，在回调里改 Damage.percentMultiplier；
    /// 不持有火焰之柜时回调直接返回。
    /// </summary>
    internal static class ChestOfFlamesMod
    {
        private const string Prefab = "ChestOfFlames";
        private const double Bonus = 0.1;

        /// <summary>
        /// The character that currently carries the handler. It is compared by reference, so a new
        /// player instance triggers a resubscribe.
        /// </summary>
        private static Characters.Character _subscribed;
        private static bool _holds;
        /// <summary>
        /// _logged counts every time the damage line is written but only lets the first three
        /// through on its own. _diag adds up to ten more while GearMod.Diag is on. Both restart at
        /// zero on each new subscription.
        /// </summary>
        private static int _diag, _logged;
        private static bool _warned;

        internal static void Init(Item item)
        {
            try
            {
                // Set before PlayerHoldsPrefab has been asked, so the bonus applies at once. The
                // next Tick overwrites it with the actual possession check.
                _holds = true;
                D.Line("[FLAME] 已装备火焰之柜 → 对处于火伤状态的敌人 +10% 生效");
                var pl = Patch_ManeOfBeastKing._player;
                if (pl != null) EnsureSubscribed(pl);
            }
            catch (Exception ex) { D.Err("ChestOfFlamesMod.Init 异常: " + ex.Message); }
        }

        internal static void Tick()
        {
            try
            {
                var pl = Patch_ManeOfBeastKing._player;
                if (pl == null) return;

                bool holds = GearMod.PlayerHoldsPrefab(Prefab);
                // Only a change of possession enters this branch, so repeated Ticks in the same
                // state do nothing here.
                if (holds != _holds)
                {
                    _holds = holds;
                    D.Line(holds ? "[FLAME] 检测到持有火焰之柜 → 对火伤目标 +10% 生效"
                                 : "[FLAME] 未持有火焰之柜 → 对火伤目标的加成已停用");
                }
                EnsureSubscribed(pl);
            }
            catch (Exception ex) { GearMod.TickError(Prefab, ex); }
        }

        /// <summary>
        /// 玩家实例换了就接新订阅、放掉旧的（场景切换时会换）。
        /// 订阅本身常驻，真正的门控在回调里按 _holds 查 —— 这样持有/失去装备
        /// 都不用重跑订阅。
        /// </summary>
        private static void EnsureSubscribed(Characters.Character player)
        {
            if (ReferenceEquals(_subscribed, player)) return;

            // The previous player's handler is removed first. Any exception from Remove is
            // swallowed so the new subscription still happens.
            if (_subscribed != null)
            {
                try { _subscribed.onGiveDamage.Remove(OnGiveDamage); } catch { }
            }
            player.onGiveDamage.Add(0, OnGiveDamage);
            _subscribed = player;
            _diag = 0;
            _logged = 0;
            D.Line("[FLAME] 已订阅造成伤害事件：对处于火伤状态的敌人造成的伤害 +10%");
        }

        private static bool OnGiveDamage(Characters.ITarget target, ref Characters.Damage damage)
        {
            try
            {
                if (!_holds) return false;

                Characters.Character ch = target != null ? target.character : null;
                if (ch == null) return false;

                Characters.CharacterStatus status = ch.status;
                if (status == null) return false;

                // 仅对处于火伤状态的目标生效
                if (!status.IsApplying(Characters.CharacterStatus.Kind.Burn)) return false;

                // Multiplies rather than assigns, so it stacks with multipliers already on the
                // damage: a percentMultiplier of 1.2 becomes 1.32.
                damage.percentMultiplier *= 1.0 + Bonus;

                bool once = (_logged < 3);
                bool diagOn = (GearMod.Diag != null && GearMod.Diag.Value && _diag < 10);
                if (once || diagOn)
                {
                    _logged++;
                    if (diagOn) _diag++;
                    D.Line("[FLAME][DMG] 火伤目标 " + ch.name + " 的伤害(" + damage.motionType
                           + ") percentMultiplier ×" + (1.0 + Bonus).ToString("0.####")
                           + "（第 " + _logged + " 次）");
                }
                return false;
            }
            catch (Exception ex)
            {
                // _warned lets the D.Warn call run for the first exception only; later ones just
                // return false.
                if (!_warned) { _warned = true; D.Warn("[FLAME] OnGiveDamage 异常: " + ex.Message); }
                return false;
            }
        }
    }
}
