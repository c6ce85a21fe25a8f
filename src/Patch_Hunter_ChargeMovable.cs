/*
 * Lets the player move during the charge-up motions of the hunter weapons by detaching the player
 * from the movement blocker every qualifying frame. FrameUpdate, called with the frame time,
 * re-evaluates the weapon identity when the weapon reference changes or once a second has
 * accumulated. It then calls AllowMove while a basic-attack or skill motion's object name begins
 * with Anticipation, Charging or Charged. ForceDetach clears the cached state and attaches the
 * blocker again if the current motion still blocks movement.
 */
using System;
using Characters;
using Characters.Actions;
using Characters.Gear.Weapons;
using Level;
using Services;
using Singletons;
using UnityEngine;

namespace ZalmeZo
{
    // 弓箭手：蓄力段可移动 —— 普攻 / 技能的前摇（Anticipation*）、蓄力（Charging*）、蓄满（Charged*）Motion
    // 作者设了 blockMovement，角色释放时原地不动直到放箭落定。本模块每帧检测 ——
    // 所持武器 = 弓箭手 且 玩家正处于以上任一 Motion → movement.blocked.Detach(player)。
    // ForceDetach：放弃接管时，若当前 Motion 仍阻挡移动则 Attach 回去。
    internal static class Patch_Hunter_ChargeMovable
    {
        /// <summary>
        /// Set by AllowMove and cleared by Reset; it decides which player ForceDetach restores.
        /// </summary>
        private static Character _owner;   // 当前被 Detach 的控制器
        private static Weapon _w;          // 缓存（省每帧 GetComponentInChildren）
        private static bool _isHunter;
        /// <summary>
        /// Accumulates dt, so the hunter check is redone at least every second even when the weapon
        /// reference stays the same.
        /// </summary>
        private static float _acc;         // 武器身份缓存重采样计时
        private static int _log;
        internal static void FrameUpdate(float dt)
        {
            try
            {
                Character p = Player();
                if (p == null) { Reset(); return; }
                Weapon w = Dominator.CurrentWeapon(p);
                _acc += dt;
                if (!ReferenceEquals(w, _w) || _acc >= 1f)
                {
                    _acc = 0f;
                    _w = w;
                    _isHunter = IsHunter(w);
                }
                // Reset only forgets the owner and does not call Attach; restoring the block
                // happens only in ForceDetach.
                if (_isHunter && IsCharging(p)) AllowMove(p);
                else Reset();
            }
            catch (Exception e) { if (_log++ < 3) D.Err("[HUNTER] 蓄力可移动异常：" + e.Message); }
        }

        private static void AllowMove(Character p)
        {
            if (p.movement == null) return;
            if (!ReferenceEquals(_owner, p))
            {
                _owner = p;
                if (D.Once("hunter_move_on")) D.Line("[HUNTER] 蓄力可移动已接管：" + p.name + "（普攻 / 技能的前摇 + 蓄力段 + 蓄满待命都可移动）");
            }
            // Detach is repeated on every qualifying frame rather than once per charge.
            p.movement.blocked.Detach(p);
        }

        internal static void ForceDetach()
        {
            Character p = _owner;
            _owner = null;
            _w = null;
            _isHunter = false;
            if (p == null) return;
            try
            {
                Characters.Actions.Motion motion = p.motion;
                // The block is restored only for a motion that both blocks movement and has a
                // positive length.
                if (motion != null && p.movement != null && motion.blockMovement && motion.length > 0f) p.movement.blocked.Attach(p);
            }
            catch { }
        }

        private static void Reset()
        {
            _owner = null;
        }

        private static bool IsCharging(Character p)
        {
            try
            {
                Characters.Actions.Motion m = p.motion;
                if (m == null) return false;
                Characters.Actions.Action a = m.action;
                if (a == null) return false;
                Characters.Actions.Action.Type t = a.type;
                // 覆盖：普攻 / 技能
                // 名称覆盖：前摇（Anticipation*）/ 蓄力中（Charging*）/ 蓄满（Charged*）
                if (t != Characters.Actions.Action.Type.BasicAttack && t != Characters.Actions.Action.Type.Skill) return false;
                GameObject go = m.gameObject;
                string n = go != null ? go.name : null;
                if (string.IsNullOrEmpty(n)) return false;
                return n.StartsWith("Anticipation", StringComparison.Ordinal)
                    || n.StartsWith("Charging", StringComparison.Ordinal)
                    || n.StartsWith("Charged", StringComparison.Ordinal);
            }
            catch { return false; }
        }

        private static bool IsHunter(Weapon w)
        {
            if (w == null || w.gameObject == null) return false;
            string n = w.gameObject.name;
            if (string.IsNullOrEmpty(n)) return false;
            // A "(Clone)" suffix is stripped first, so "Hunter_2(Clone)" matches but "Hunter_4"
            // does not.
            int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
            if (i >= 0) n = n.Substring(0, i).Trim();
            return n == "Hunter" || n == "Hunter_2" || n == "Hunter_3";
        }

        private static Character Player()
        {
            try
            {
                // Any exception or missing service or level manager yields null, which makes
                // FrameUpdate reset.
                Service s = Singleton<Service>.Instance;
                var lm = s != null ? s.levelManager : null;
                return lm != null ? lm.player : null;
            }
            catch { return null; }
        }
    }
}
