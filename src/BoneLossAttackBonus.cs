/*
 * Turns bone currency spent while the BoneShield upgrade is held into a physical and magic attack
 * bonus. A Harmony postfix on UpgradeObject.Attach records the game's running bone outcome as a
 * starting point. Tick, driven from outside, compares the live outcome against that point,
 * rewrites the shared Bonus values in place and keeps one BoneLossAbility on the current player.
 * That ability attaches Bonus to the player's stat and feeds its icon from Stacks and Progress, so
 * the icon and the bonus read the same counter. Unequipping, a new run or a player change takes
 * the ability off through Drop.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Gear.Upgrades;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    /// <summary>
    /// 骨盾的攻击加成：
    ///
    ///   ① 累计损失 = 游戏原生统计（Data.GameData.Currency.bone.outcome）减去装上骨盾那一刻的值，
    ///      所有碎骨消耗都计入（骨盾抵挡、商店、其他花费）；每 3 个叠一层，无上限。
    ///
    ///   ② 每层 物攻 / 魔攻 +1%（PercentPoint 加算），由挂在玩家身上的图标能力（BoneLossAbility）带着；
    ///      图标精灵取自碎骨粒子，层数 = 叠层数，填充条 = 当前层进度。
    ///
    ///   ③ 卸下清零、重装重新计数（UpgradeObject.Attach 后缀记起点）；新的一局清零（OnNewRun）。
    /// </summary>
    internal static class BoneLossAttackBonus
    {
        /// <summary>
        /// Lost bones per stack. Stacks divides by it and Progress takes the remainder, so 7 lost
        /// bones give 2 stacks and a third of a bar.
        /// </summary>
        internal const int BonesPerStack = 3;
        /// <summary>
        /// Tick multiplies this by the stack count: 2 stacks write 0.02 into both Bonus values.
        /// </summary>
        internal const double BonusPerStack = 0.01;     // 每层 +1%

        /// <summary>
        /// While false, Lost and Stacks report 0 whatever the outcome counter says. The Attach
        /// postfix sets it, or the first Tick that finds the shield held.
        /// </summary>
        private static bool _armed;                        // 持有骨盾、起点已记
        /// <summary>
        /// Outcome value at the moment counting started. Lost subtracts it, so bones spent before
        /// the shield was equipped never count.
        /// </summary>
        private static int _base;                          // 装上时的 bone.outcome
        /// <summary>
        /// Player the ability was last added to. Tick compares it by reference, so a new player
        /// object gets the ability only after Drop removes it from the old one.
        /// </summary>
        private static Character _owner;                   // 已挂图标（加成）的玩家
        /// <summary>
        /// One ability object, created lazily and reused across players and re-equips.
        /// </summary>
        private static BoneLossAbility _ability;
        private static Sprite _icon;
        /// <summary>
        /// Stack count at the last Tick, used only to notice when the count changes.
        /// </summary>
        private static int _lastStacks;
        /// <summary>
        /// Shared counter that caps warnings from both the postfix and Tick at two in total.
        /// </summary>
        private static int _warned;

        /// <summary>每层加成；数值由 Tick 按层数改写，由 BoneLossAbility 挂到玩家的 stat 上。</summary>
        internal static readonly Stat.Values Bonus = new Stat.Values(
            new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.PhysicalAttackDamage, 0.0),
            new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage, 0.0));

        /// <summary>
        /// Looks up the UpgradeObject.Attach(Character) overload and the private postfix by
        /// reflection, and patches only when both are found. Without the patch, Tick still arms
        /// itself when it finds the shield held.
        /// </summary>
        internal static void Install(Harmony h)
        {
            try
            {
                var mAttach = AccessTools.Method(typeof(UpgradeObject), "Attach", new[] { typeof(Character) });
                var post = typeof(BoneLossAttackBonus).GetMethod("AttachPostfix", BindingFlags.Static | BindingFlags.NonPublic);
                if (mAttach == null || post == null)
                {
                    D.Err("[BONE] 缺件 —— 骨盾攻击加成未安装（m=" + (mAttach != null) + ", post=" + (post != null) + "）");
                    return;
                }
                h.Patch(mAttach, postfix: new HarmonyMethod(post));
                D.Line("[PATCHED] UpgradeObject::Attach —— 骨盾：每损失 " + BonesPerStack + " 个碎骨 物攻/魔攻 +1%（装上时开始计数）");
            }
            catch (Exception e) { D.Err("[BONE] 安装失败：" + e); }
        }

        /// <summary>装上骨盾：从此刻的 bone.outcome 重新计数。</summary>
        private static void AttachPostfix(UpgradeObject __instance)
        {
            try
            {
                if (__instance == null) return;
                string n = __instance.name;
                // Any upgrade whose object name contains BoneShield (ordinal, case-sensitive)
                // counts, so attaching the shield again also restarts the count at zero.
                if (string.IsNullOrEmpty(n) || n.IndexOf("BoneShield", StringComparison.Ordinal) < 0) return;
                _armed = true;
                // Taking the outcome now makes the next Lost 0. Resetting _lastStacks keeps Tick
                // from treating the drop back to 0 as a change.
                _base = Spent();
                _lastStacks = 0;
                D.Line("[BONE] 装上骨盾 → 碎骨损失从 0 开始计数（当前累计消耗 " + _base + "）");
            }
            catch (Exception e) { if (_warned++ < 2) D.Warn("[BONE] AttachPostfix 异常：" + e.Message); }
        }

        // ------------------------------------------------------------ ① 累计损失（游戏原生）

        private static int Spent()
        {
            // Any failure reading the game's counter yields 0. In Lost that can make the
            // difference negative, which the Math.Max there clamps.
            try { return Data.GameData.Currency.bone.outcome; } catch { return 0; }
        }

        internal static int Lost()
        {
            // Clamped at 0, so a counter below the base never yields negative stacks.
            return _armed ? Math.Max(0, Spent() - _base) : 0;
        }

        internal static int Stacks()
        {
            return Lost() / BonesPerStack;
        }

        internal static float Progress()
        {
            // Fraction of the next stack already paid. With 7 lost, 7 % 3 = 1, so the icon fill is
            // 1/3, about 0.33.
            return (float)(Lost() % BonesPerStack) / BonesPerStack;
        }

        /// <summary>新的一局：层数与起点清零，加成摘掉。</summary>
        internal static void OnNewRun()
        {
            try
            {
                // Disarming means the next Tick that finds the shield held takes a fresh base from
                // the outcome at that moment.
                _armed = false;
                _lastStacks = 0;
                Drop();
                D.Line("[BONE] 新的一局 → 碎骨损失计数清零");
            }
            catch { }
        }

        // ------------------------------------------------------------ ② 图标（取自碎骨粒子）

        internal static Sprite Icon()
        {
            // A sprite, once found, is cached for good. While any step yields null, the lookup
            // runs again on the next call.
            if (_icon != null) return _icon;
            try
            {
                var rs = GameResources.CommonResource.instance;
                if (rs == null) return null;
                var particle = rs.GetCurrencyParticle(Data.GameData.Currency.Type.Bone);
                if (particle == null) return null;
                // Inactive children are included, and the first SpriteRenderer found supplies the
                // sprite.
                var sr = particle.GetComponentInChildren<SpriteRenderer>(true);
                if (sr != null) _icon = sr.sprite;
            }
            catch { }
            return _icon;
        }

        // ------------------------------------------------------------ ③ 每秒同步

        internal static void Tick()
        {
            try
            {
                var p = Patch_ManeOfBeastKing._player;
                // Holding is checked on every call, so unequipping is noticed at the next Tick
                // even without a detach hook.
                if (!UpgradeAgingTime.Holds(p, "BoneShield"))
                {
                    if (_armed)
                    {
                        _armed = false;
                        _lastStacks = 0;
                        D.Line("[BONE] 卸下骨盾 → 攻击加成清零");
                    }
                    // Runs on every Tick without the shield and does nothing once _owner is null.
                    Drop();
                    return;
                }
                // 没经过 Attach 就已持有（例如读档）：从现在开始计数
                if (!_armed) { _armed = true; _base = Spent(); }

                // Values are written into the shared Bonus before the ability is ensured, so a
                // freshly attached ability carries the current count. Example: base 40 and outcome
                // 52 give 12 lost, 4 stacks, 0.04 on both kinds.
                int n = Stacks();
                Bonus.values[0].value = n * BonusPerStack;
                Bonus.values[1].value = n * BonusPerStack;
                // The ability is removed from a previous player object first, so only one player
                // ever holds the bonus.
                if (!ReferenceEquals(_owner, p)) Drop();
                if (_ability == null)
                {
                    _ability = new BoneLossAbility();
                    _ability.duration = float.PositiveInfinity;
                    _ability.defaultIcon = Icon();
                }
                // GetInstance keeps the same ability from being added twice. SetNeedUpdate is then
                // called on every Tick, after the values were rewritten in place.
                if (p.ability != null && p.ability.GetInstance(_ability) == null) p.ability.Add(_ability);
                _owner = p;
                if (p.stat != null) p.stat.SetNeedUpdate();

                if (n != _lastStacks)
                {
                    bool up = n > _lastStacks;
                    _lastStacks = n;
                    // Only increases are reported, and only for stacks 1 to 5 and each multiple of
                    // 5 after that: stack 7 is silent, stack 10 is not.
                    if (up && (n <= 5 || n % 5 == 0))
                        D.Line("[BONE] 骨盾期间累计损失 " + Lost() + " 碎骨 → 物攻/魔攻 +" + n + "%");
                }
            }
            catch (Exception e)
            {
                if (_warned++ < 2) D.Warn("[BONE] Tick 异常：" + e.Message);
            }
        }

        /// <summary>从上一个玩家身上摘掉图标（加成随之摘掉）。</summary>
        private static void Drop()
        {
            // Needs both an owner and an ability. A failed removal is swallowed, and _owner is
            // cleared either way, so the next Tick adds the ability again.
            if (_owner != null && _ability != null)
            {
                try { if (_owner.ability != null) _owner.ability.Remove(_ability); } catch { }
            }
            _owner = null;
        }
    }

    /// <summary>
    /// 骨盾加成载体：挂上时把 BoneLossAttackBonus.Bonus 挂到玩家 stat，摘下时摘掉；
    /// 图标显示层数（iconStacks）与当前层进度（iconFillAmount）。
    /// </summary>
    internal sealed class BoneLossAbility : Characters.Abilities.Ability
    {
        /// <summary>
        /// Each owner gets its own Instance, while all instances share the static Bonus and
        /// counters.
        /// </summary>
        public override Characters.Abilities.IAbilityInstance CreateInstance(Character owner)
        {
            return new Instance(owner, this);
        }

        internal sealed class Instance : Characters.Abilities.IAbilityInstance
        {
            private readonly Character _owner;
            private readonly Characters.Abilities.IAbility _ability;
            internal Instance(Character owner, Characters.Abilities.IAbility ability)
            { _owner = owner; _ability = ability; }

            public Character owner => _owner;
            public Characters.Abilities.IAbility ability => _ability;
            public float remainTime { get; set; }
            public bool attached { get; private set; }

            /// <summary>
            /// Icon, fill and stacks are read from the static counters on each access, so they
            /// follow Tick without being pushed.
            /// </summary>
            public Sprite icon => BoneLossAttackBonus.Icon();
            public float iconFillAmount => BoneLossAttackBonus.Progress();
            public bool iconFillInversed => false;
            public bool iconFillFlipped => false;
            public int iconStacks => BoneLossAttackBonus.Stacks();
            /// <summary>
            /// The instance never expires and UpdateTime does nothing, so it stays until Drop
            /// removes the ability.
            /// </summary>
            public bool expired => false;

            public void UpdateTime(float deltaTime) { }
            public void Refresh() { }
            public void Attach()
            {
                attached = true;
                // Attaches the same shared Bonus object that Tick rewrites; Detach removes that
                // same object.
                if (_owner != null && _owner.stat != null) _owner.stat.AttachOrUpdateValues(BoneLossAttackBonus.Bonus);
            }
            public void Detach()
            {
                attached = false;
                if (_owner != null && _owner.stat != null) _owner.stat.DetachValues(BoneLossAttackBonus.Bonus);
            }
        }
    }
}
