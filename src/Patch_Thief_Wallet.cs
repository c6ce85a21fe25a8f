/*
 * Turns the game's running total of spent gold into stacks that raise a thief player's outgoing
 * damage and show as a buff icon. Consumed reads the total, and Stacks and Progress derive the
 * stack count and the fraction toward the next stack. The icon and the damage both read these
 * values live rather than storing them. Tick must be called repeatedly: it moves the onGiveDamage
 * subscription to whichever character Patch_ManeOfBeastKing._player holds, adds or removes the
 * icon ability through SyncIcon, and logs stack increases.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    /// <summary>
    /// 小偷「钱包」：
    ///
    ///   ① 累计消耗 = 游戏原生统计（Data.GameData.Currency.gold.outcome），每 2000 金币叠一层。
    ///
    ///   ② 图标：给玩家挂一个不产生效果的能力（ThiefWalletAbility），精灵取自金币粒子；
    ///      填充条 = 当前层进度，层数 = 叠层数。
    ///
    ///   ③ 伤害：小偷时通过 onGiveDamage 回调把伤害乘以 `1 + 0.01×层`。
    /// </summary>
    internal static class Patch_Thief_Wallet
    {
        internal const double GoldPerStack = 2000.0;
        internal const double BonusPerStack = 0.01;     // 每层 +1%

        /// <summary>
        /// The character that currently holds the OnGiveDamage subscription, compared by reference
        /// in Tick.
        /// </summary>
        private static Characters.Character _sub;          // 已挂回调的玩家（换角色需重挂）
        private static Characters.Character _iconOwner;    // 已挂图标的玩家
        /// <summary>
        /// A single ability object shared by every character it is added to, created on first need.
        /// </summary>
        private static ThiefWalletAbility _ability;
        private static Sprite _icon;                       // 金币粒子精灵缓存
        /// <summary>
        /// The stack count Tick last saw, used only to decide when to log.
        /// </summary>
        private static int _lastStacks = 0;
        private static bool _loggedIcon;
        private static int _warned;

        // ------------------------------------------------------------ ① 累计消耗（游戏原生）

        /// <summary>
        /// 累计消耗 = 游戏原生 `gold.outcome`。
        /// </summary>
        internal static int Consumed()
        {
            // The total is truncated to int. Any exception yields 0, which makes Stacks and
            // Progress 0 as well.
            try { return (int)Data.GameData.Currency.gold.outcome; } catch { return 0; }
        }

        internal static int Stacks()
        {
            int c = Consumed();
            // Counts whole stacks only; for example, 4500 spent gives 2 stacks.
            return c <= 0 ? 0 : (int)(c / GoldPerStack);
        }

        internal static float Progress()
        {
            int c = Consumed();
            // The fraction toward the next stack; for example, 4500 gives 500 / 2000 = 0.25, and
            // exactly 4000 gives 0.
            return c <= 0 ? 0f : (float)((c % GoldPerStack) / GoldPerStack);
        }

        internal static void OnNewRun()
        {
            // 消耗统计由游戏自己归零，我们只清层数追踪
            try { _lastStacks = 0; D.Line("[THF] 新的一局 → 累计消耗由游戏 outcome 归零"); } catch { }
        }

        internal static bool IsThief(Characters.Character p)
        {
            try
            {
                var w = Dominator.CurrentWeapon(p);
                if (w == null || string.IsNullOrEmpty(w.name)) return false;
                // An ordinal substring match on "Thief", so every Thief_n weapon counts; no weapon
                // or an empty name gives false.
                return w.name.IndexOf("Thief", StringComparison.Ordinal) >= 0;
            }
            catch { return false; }
        }

        // ------------------------------------------------------------ ② 图标（取自金币粒子）

        internal static Sprite Icon()
        {
            // 首次取到后缓存，不再重复查找粒子
            if (_icon != null) return _icon;
            // A failed lookup leaves _icon null without caching the failure, so the next call
            // searches again.
            try
            {
                var rs = GameResources.CommonResource.instance;
                if (rs == null) return null;
                var particle = rs.GetCurrencyParticle(Data.GameData.Currency.Type.Gold);      // 金币粒子本体
                if (particle == null) return null;
                // Inactive children are included, and the first SpriteRenderer found supplies the
                // sprite.
                var sr = particle.GetComponentInChildren<SpriteRenderer>(true);
                if (sr != null) _icon = sr.sprite;
            }
            catch { }
            return _icon;
        }

        // ------------------------------------------------------------ ③ 伤害 + 挂载

        internal static void Tick()
        {
            try
            {
                // 换角色时重挂回调
                var p = Patch_ManeOfBeastKing._player;
                // Unsubscribes the previous character before subscribing the new one, so only one
                // character holds the handler at a time.
                if (!ReferenceEquals(_sub, p))
                {
                    // Failures here are swallowed, and _sub is updated regardless, so a failed Add
                    // is not retried for the same character.
                    if (_sub != null) { try { _sub.onGiveDamage.Remove(OnGiveDamage); } catch { } }
                    if (p != null) { try { p.onGiveDamage.Add(0, OnGiveDamage); } catch { } }
                    _sub = p;
                }

                SyncIcon(p);

                int n = Stacks();
                if (n != _lastStacks)
                {
                    bool up = n > _lastStacks;
                    _lastStacks = n;
                    // Only increases are logged, and above 5 only every fifth stack: 6 to 9 stay
                    // silent and 10 is logged.
                    if (up && (n <= 5 || n % 5 == 0))
                        D.Line("[THF] 本存档累计消耗 " + Consumed() + " 金币 → 对敌伤害 +" + n + "%");
                }
            }
            catch (Exception e)
            {
                // Only the first two failures reach D.Warn; the counter is shared with SyncIcon.
                if (_warned++ < 2) D.Warn("[THF] Tick 异常：" + e.Message);
            }
        }

        private static void SyncIcon(Characters.Character p)
        {
            // The icon is wanted only for a living character holding a thief weapon.
            bool want = p != null && p.health != null && !p.health.dead && IsThief(p);
            if (!want)
            {
                // Takes the ability off the last character it was added to once the player is
                // null, dead, or no longer holds a thief weapon.
                if (_iconOwner != null && _ability != null)
                {
                    try { if (_iconOwner.ability != null) _iconOwner.ability.Remove(_ability); } catch { }
                }
                _iconOwner = null;
                return;
            }
            if (_ability == null)
            {
                // Infinite duration, combined with an instance whose expired is always false,
                // keeps the icon up until SyncIcon removes it.
                _ability = new ThiefWalletAbility();
                _ability.duration = float.PositiveInfinity;
                // This may be null if the sprite is not available yet. The instance's icon
                // property calls Icon() on every read, so the icon can still appear later.
                _ability.defaultIcon = Icon();
            }
            try
            {
                // The GetInstance check keeps the ability from being added again on every Tick.
                if (p.ability != null && p.ability.GetInstance(_ability) == null) p.ability.Add(_ability);
                _iconOwner = p;
                if (!_loggedIcon) { _loggedIcon = true; D.Line("[THF] 图标已挂载（精灵=" + (_icon != null ? _icon.name : "<取不到，只生效数值>") + "）"); }
            }
            catch (Exception e) { if (_warned++ < 2) D.Warn("[THF] 图标挂载失败：" + e.Message); }
        }

        private static bool OnGiveDamage(Characters.ITarget target, ref Characters.Damage damage)
        {
            try
            {
                int n = Stacks();
                if (n <= 0) return false;
                var p = Patch_ManeOfBeastKing._player;
                if (p == null || !IsThief(p)) return false;
                // Multiplies the existing percentMultiplier rather than replacing it; for example,
                // 3 stacks give ×1.03.
                damage.percentMultiplier *= (1.0 + n * BonusPerStack);
            }
            catch { }
            // Returns false whether or not the damage was changed.
            return false;
        }
    }

    /// <summary>
    /// 钱包图标载体：实例本身不产生任何效果，只提供图标、进度（iconFillAmount）与层数（iconStacks）。
    /// </summary>
    internal sealed class ThiefWalletAbility : Characters.Abilities.Ability
    {
        public override Characters.Abilities.IAbilityInstance CreateInstance(Characters.Character owner)
        {
            return new Instance(owner, this);
        }

        /// <summary>
        /// Holds no wallet state of its own: icon, fill and stack count are read from
        /// Patch_Thief_Wallet on each access. UpdateTime and Refresh do nothing and expired is
        /// always false, so the instance lasts until the ability is removed. remainTime is stored
        /// but not read here.
        /// </summary>
        internal sealed class Instance : Characters.Abilities.IAbilityInstance
        {
            private readonly Characters.Character _owner;
            private readonly Characters.Abilities.IAbility _ability;
            internal Instance(Characters.Character owner, Characters.Abilities.IAbility ability)
            { _owner = owner; _ability = ability; }

            public Characters.Character owner => _owner;
            public Characters.Abilities.IAbility ability => _ability;
            public float remainTime { get; set; }
            public bool attached { get; private set; }

            public Sprite icon => Patch_Thief_Wallet.Icon();
            public float iconFillAmount => Patch_Thief_Wallet.Progress();
            public bool iconFillInversed => false;
            public bool iconFillFlipped => false;
            public int iconStacks => Patch_Thief_Wallet.Stacks();
            public bool expired => false;

            public void UpdateTime(float deltaTime) { }
            public void Refresh() { }
            public void Attach() { attached = true; }
            public void Detach() { attached = false; }
        }
    }
}
