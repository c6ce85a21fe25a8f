/*
 * Counts action starts into a stack pool while DespairAndPain is held, and turns basic hits into a
 * timed slow on the enemy struck. Init and the per-second Tick both go through Sync, which keeps
 * exactly one pair of event subscriptions on the current player. OnStartAction raises the stacks
 * and OnGaveDamage reads them. All state is static, so any number of copies share one count and
 * one pair of handlers. Losing the item zeroes the stacks and unsubscribes.
 */
using System;
using Characters;
using Characters.Gear.Items;
using Action = Characters.Actions.Action;

namespace ZalmeZo
{
    /// <summary>
    /// 绝望痛苦：
    ///   · 普攻 / 跳跃攻击 / 技能 / 疾驰 起手各叠 1 层（订阅 onStartAction，打空也算），最多 20 层；
    ///   · 普攻命中敌人时，该敌人时间流速 -2%/层（经 chronometer.animation.AttachTimeScale，同一键：重复命中只刷新）；
    ///   · 多件不叠加：只有一份层数、一个回调。
    /// </summary>
    internal static class DespairAndPainMod
    {
        private const string Prefab = "DespairAndPain";
        internal const int MaxStacks = 20;
        internal const float SlowPerStack = 0.02f;
        /// <summary>
        /// How long one basic hit's slow lasts; each basic hit sets it again.
        /// </summary>
        internal const float SlowSeconds = 3f;

        /// <summary>
        /// Player currently subscribed, compared by reference in Sync.
        /// </summary>
        private static Character _sub;        // 已订阅的玩家
        private static bool _holds;
        /// <summary>
        /// Shared by both handlers. Reset for a new player or when the item is no longer held.
        /// </summary>
        private static int _stacks;
        private static int _log;
        private static int _warned;
        /// <summary>
        /// One key object for every slow, so a later hit on the same enemy reuses that key instead
        /// of adding a second slow.
        /// </summary>
        private static readonly object _timeKey = new object();

        internal static void Init(Item item)
        {
            try
            {
                // Set without checking the inventory. The next Tick corrects it from
                // PlayerHoldsPrefab.
                _holds = true;
                D.Line("[DESPAIR] 已装备绝望痛苦 → 普攻/跳跃攻击/技能/疾驰 叠层，普攻命中敌人时间流速 -" + (SlowPerStack * 100f).ToString("0") + "%/层（最多 " + MaxStacks + " 层）");
                var p = Patch_ManeOfBeastKing._player;
                if (p != null) Sync(p);
            }
            catch (Exception e) { D.Err("DespairAndPainMod.Init 异常: " + e.Message); }
        }

        internal static void Tick()
        {
            try
            {
                bool holds = GearMod.PlayerHoldsPrefab(Prefab);
                if (holds != _holds)
                {
                    _holds = holds;
                    D.Line(holds ? "[DESPAIR] 检测到持有绝望痛苦 → 叠层与减速生效" : "[DESPAIR] 未持有绝望痛苦 → 层数清零，减速停用");
                }
                // Unsubscribing here means the handlers stop firing altogether, not just stop
                // acting on _holds.
                if (!holds) { _stacks = 0; Unsubscribe(); return; }
                var p = Patch_ManeOfBeastKing._player;
                if (p != null) Sync(p);
            }
            catch (Exception e) { GearMod.TickError(Prefab, e); }
        }

        /// <summary>
        /// Keeps one subscription on the current player; a new player instance starts from 0
        /// stacks.
        /// </summary>
        private static void Sync(Character p)
        {
            // Already subscribed to this exact object: nothing changes and the stacks are kept.
            if (ReferenceEquals(p, _sub)) return;
            // Old handlers are removed first, so a previous player never keeps feeding the shared
            // stacks.
            Unsubscribe();
            p.onStartAction += OnStartAction;
            p.onGaveDamage += OnGaveDamage;
            _sub = p;
            _stacks = 0;
        }

        private static void Unsubscribe()
        {
            if (_sub != null)
            {
                try { _sub.onStartAction -= OnStartAction; } catch { }
                try { _sub.onGaveDamage -= OnGaveDamage; } catch { }
            }
            _sub = null;
        }

        private static void OnStartAction(Action a)
        {
            try
            {
                if (!_holds || a == null) return;
                Action.Type t = a.type;
                // Only these four action types count. The check runs when the action starts, so a
                // missed attack still adds a stack.
                if (t != Action.Type.BasicAttack && t != Action.Type.JumpAttack && t != Action.Type.Skill && t != Action.Type.Dash) return;
                // Capped at 20; further action starts change nothing.
                if (_stacks >= MaxStacks) return;
                _stacks++;
                if (_stacks == MaxStacks && _log++ < 3) D.Line("[DESPAIR] 层数已满 " + MaxStacks + " 层 → 普攻命中时间流速 -" + (MaxStacks * SlowPerStack * 100f).ToString("0") + "%");
            }
            catch (Exception e) { if (_warned++ < 3) D.Warn("[DESPAIR] 叠层异常: " + e.Message); }
        }

        private static void OnGaveDamage(ITarget target, in Damage originalDamage, in Damage gaveDamage, double damageDealt)
        {
            try
            {
                if (!_holds || _stacks <= 0) return;
                // Only basic-motion damage slows; skill hits leave the target alone even with
                // stacks.
                if (gaveDamage.motionType != Damage.MotionType.Basic) return;
                Character victim = target?.character;
                if (victim == null || victim.type == Character.Type.Player) return;
                // 1 − 0.02 × stacks: 5 stacks give 0.9 and the full 20 give 0.6, so the target
                // never drops below 0.6 of normal speed.
                float mult = 1f - SlowPerStack * _stacks;
                victim.chronometer.animation.AttachTimeScale(_timeKey, mult, SlowSeconds);
                if (GearMod.Diag != null && GearMod.Diag.Value)
                    D.Line("[DESPAIR] 普攻命中 " + victim.name + " → 时间x" + mult.ToString("0.##") + "（" + _stacks + " 层）");
            }
            catch (Exception e) { if (_warned++ < 3) D.Warn("[DESPAIR] 减速异常: " + e.Message); }
        }
    }
}
