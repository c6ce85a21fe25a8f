/*
 * Grants a timed physical attack bonus each time a stomp action ends while the player holds a
 * Minotaurus_3 weapon. Tick is fed frame time: it closes the window by time and, about once per
 * second, rereads the weapon, subscribes to the character's onEndAction, and caches the stomp
 * Action found among its actions. OnEndAction tests each finished action against that cache or the
 * Stomp type and name. Activate then adds one shared StatBonus and sets its remaining time to the
 * window length. Active reports whether the window is open, and Player here is also used by the
 * HighWarlock patch.
 */
using System;
using System.Collections.Generic;
using Characters;
using Characters.Actions;
using Characters.Abilities;
using Characters.Abilities.CharacterStat;
using Characters.Gear.Weapons;
using UnityEngine;
using Action = Characters.Actions.Action;

namespace ZalmeZo
{
    /// <summary>
    /// 牛头怪3世 ➜ 「暴怒」增幅：
    ///   - 装备 Minotaurus_3 时订阅 character.onEndAction；
    ///   - 「大地粉碎」（Action.type == Stomp，名字含 Stomp）释放完毕后，
    ///     把自建 StatBonus（duration=秒）交给 character.ability.Add(IAbility) → 引擎自行计时/清除；
    ///   - 窗口内物理攻击力增幅 AttackBoost；
    ///   - 图标优先取 GearResource.GetSkillIcon，取不到再用当前武器 SkillInfo 的贴图。
    /// </summary>
    internal static class Patch_Minotaurus_RampageBuff
    {
        /// <summary>状态持续时间（秒）。</summary>
        internal const float DurationSec = 10f;
        /// <summary>物理攻击力增幅。0.2 = 增加 20%（即 1→1.2 倍）。</summary>
        internal const float AttackBoost = 0.2f;

        /// <summary>
        /// Changed only by Bind and Unbind; Activate returns without a buff when it is null.
        /// </summary>
        private static Character _owner;      // 本次 引擎 Add 用的角色
        private static Weapon _w;             // 按武器变化才重新解析「大地粉碎」根
        /// <summary>
        /// Zero means no window. Each activation restarts it, so a stomp ending at t=50 keeps
        /// Active true until t=60.
        /// </summary>
        private static float _until;          // 当前窗口结束时间（Time.time）
        private static bool _armed;           // 当前武器是不是 Minotaurus_3
        private static bool _subscribed;
        /// <summary>
        /// Cleared when the weapon changes or is not Minotaurus_3, and filled by Tick's search or
        /// by the first matching end event.
        /// </summary>
        private static Action _stomp;          // 当前武器「大地粉碎」根 Action 的缓存
        private static StatBonus _buff;
        private static Sprite _icon;
        private static int _log;
        private static int _err;
        /// <summary>
        /// Caps the stomp-found log line at 3 occurrences.
        /// </summary>
        private static int _logStomp;

        internal static bool Active { get { return _until > 0f && Time.time < _until; } }

        /// <summary>关卡失去掌控时摘除。关卡内换牛头怪3世时由 Tick 自己处理。</summary>
        internal static void ForceDetach()
        {
            // Removal below uses Player() rather than _owner, because Unbind has just cleared
            // _owner.
            _until = 0f; _armed = false; _w = null; _stomp = null;
            Unbind();
            if (_buff != null)
            {
                Character owner = Player();
                if (owner != null && owner.ability != null)
                {
                    try { owner.ability.Remove(_buff); }
                    catch { }
                }
            }
        }

        private static float _acc = 1f;
        internal static void Tick(float dt)
        {
            try
            {
                // ① 收尾计时
                if (_until > 0f && Time.time >= _until)
                {
                    // Only the timer is cleared here; this branch does not remove the StatBonus.
                    // The log adds a warning when Patch_Minotaurus_RampageStun.Hits is not above
                    // zero.
                    _until = 0f;
                    if (_log++ < 10)
                        D.Line("[MINO-BUFF] 大地粉碎增幅结束（" + DurationSec.ToString() + "s）"
                            + (Patch_Minotaurus_RampageStun.Hits > 0 ? "" : " ⚠ 窗口内没有命中过 ApplyStatus"));
                }

                // ② 每秒检查一次装备（Weapon.gameObject.name 形如 Minotaurus_3(Clone)）
                _acc += dt;
                // The weapon check runs about once per second of accumulated dt, and any fraction
                // past a second is dropped.
                if (_acc < 1f) return;
                _acc = 0f;
                Character p = Player();
                Weapon cur = p != null ? Dominator.CurrentWeapon(p) : null;
                _armed = IsMinotaurus3(cur);

                if (!_armed)
                {
                    // An open window is closed early by removing the bonus. The subscription is
                    // kept, so a later stomp end goes through OnEndAction's own weapon recheck
                    // because _armed is false.
                    if (_until > 0f)
                    {
                        _until = 0f;
                        if (p != null && p.ability != null && _buff != null)
                        {
                            try { p.ability.Remove(_buff); }
                            catch { }
                        }
                        if (_log++ < 10) D.Line("[MINO-BUFF] 已离开牛头怪3世 → 增幅窗口关闭");
                    }
                    _stomp = null;
                    return;
                }

                // A different weapon instance invalidates the cached stomp action.
                if (!ReferenceEquals(cur, _w)) { _w = cur; _stomp = null; }
                Bind(p);
                if (_stomp == null)
                {
                    // When no stomp action is found, the search runs again on the next per-second
                    // check.
                    _stomp = FindStompAction(p);
                    if (_stomp != null && _logStomp++ < 3)
                        D.Line("[MINO-BUFF] 大地粉碎 action = " + (_stomp.gameObject != null ? _stomp.gameObject.name : "?") + "（type=" + _stomp.type.ToString() + "）→ 以它结束作为 10 秒窗口起点");
                }
            }
            catch (Exception e)
            {
                if (_err++ < 3) D.Err("[MINO-BUFF] Tick 异常：" + e.Message);
            }
        }

        // ================== 订阅 / 事件 ==================

        private static void Bind(Character p)
        {
            if (p == null) return;
            // Same character and already subscribed: return at once so the handler is not added
            // twice.
            if (ReferenceEquals(p, _owner) && _subscribed) return;
            Unbind();
            _owner = p;
            try { p.onEndAction += OnEndAction; _subscribed = true; }
            catch (Exception e) { if (_err++ < 3) D.Err("[MINO-BUFF] 订阅 onEndAction 失败：" + e.Message); }
        }

        private static void Unbind()
        {
            if (_subscribed && _owner != null)
            {
                try { _owner.onEndAction -= OnEndAction; }
                catch { }
            }
            _subscribed = false; _owner = null;
        }

        private static void OnEndAction(Action a)
        {
            try
            {
                if (a == null) return;
                // The stomp test comes before the armed check, so other actions return quickly.
                if (!IsStompAction(a)) return;
                if (!_armed)
                {
                    // 没走 Tick（例如刚进关卡），补一次角色/武器判定
                    Character p = _owner != null ? _owner : Player();
                    if (p == null) return;
                    Bind(p);
                    _armed = IsMinotaurus3(_w = Dominator.CurrentWeapon(p));
                    if (!_armed) return;
                }
                // When Tick has not cached a stomp action yet, the first one that matched is kept.
                if (_stomp == null) _stomp = a;
                Activate(a);
            }
            catch (Exception e)
            {
                if (_err++ < 3) D.Err("[MINO-BUFF] 触发异常：" + e.Message);
            }
        }

        /// <summary>判定这个 action 是不是「大地粉碎」：就是缓存的根动作，或类型=Stomp 且名字含 Stomp。</summary>
        private static bool IsStompAction(Action a)
        {
            if (_stomp != null && ReferenceEquals(a, _stomp)) return true;
            if (a.type != Action.Type.Stomp) return false;
            GameObject go = a.gameObject;
            string n = go != null ? go.name : null;
            if (string.IsNullOrEmpty(n)) return false;
            return n.IndexOf("PowerStomp", StringComparison.Ordinal) >= 0
                || n.IndexOf("Stomp", StringComparison.OrdinalIgnoreCase) >= 0;   // 兜底
        }

        private static void Activate(Action a)
        {
            Character p = _owner;
            if (p == null) return;
            // Each activation restarts the window, so a second stomp ending at t=55 inside a
            // window opened at t=50 moves its end to t=65.
            _until = Time.time + DurationSec;
                        if (_buff == null)
            {
                // Percent with 1 + 0.2 = 1.2 gives the 1.2× physical attack multiplier described
                // on AttackBoost.
                _buff = new StatBonus(new Stat.Values(new Stat.Value(Stat.Category.Percent, Stat.Kind.PhysicalAttackDamage, 1d + AttackBoost)));
                _buff.duration = DurationSec;
            }
            // The icon is looked up again on later activations while it is still missing.
            if (_buff.defaultIcon == null) _buff.defaultIcon = FindIcon(p);
            // Add is also called when the bonus is already present. Setting the instance's
            // remainTime afterwards makes the countdown start over from this stomp.
            p.ability.Add(_buff);
                        // 让引擎从现在起按 10 秒倒计时
            IAbilityInstance ins = p.ability.GetInstance(_buff);
            if (ins != null) ins.remainTime = DurationSec;

            if (_log++ < 10)
                D.Line("[MINO-BUFF] 大地粉碎触发（" + (a != null && a.gameObject != null ? a.gameObject.name : "?") + "）：10 秒内 地震眩晕 10%→20%、物理攻击力增幅 " + (AttackBoost * 100f).ToString("0") + "%"
                    + (_buff.defaultIcon == null ? "，⚠ 无图标（HUD 不显示）" : "，图标 " + _buff.defaultIcon.name));
        }

        // ================== 取值 ==================

        /// <summary>遍历 character.actions 找「大地粉碎」根动作：Stomp 类型中优先名字含 PowerStomp，其次名字含 Stomp 的第一个。</summary>
        private static Action FindStompAction(Character p)
        {
            List<Action> list = p != null ? p.actions : null;
            if (list == null) return null;
            Action fallback = null;
            // Only Stomp-type actions with a named object count. The first name containing
            // "PowerStomp" wins at once; otherwise the first containing "stomp" in any case is
            // kept. For [Stomp_A, PowerStomp] the result is PowerStomp; without it, Stomp_A.
            for (int i = 0; i < list.Count; i++)
            {
                Action a = list[i];
                if (a == null) continue;
                if (a.type != Action.Type.Stomp) continue;
                GameObject go = a.gameObject;
                if (go == null) continue;
                string n = go.name;
                if (string.IsNullOrEmpty(n)) continue;
                if (n.IndexOf("PowerStomp", StringComparison.Ordinal) >= 0) return a;
                if (fallback == null && n.IndexOf("Stomp", StringComparison.OrdinalIgnoreCase) >= 0) fallback = a;
            }
            return fallback;
        }

        /// <summary>图标：GearResource.GetSkillIcon("CowStamp_3"/"CowStamp_2"/"BluntStrike_3"/"BluntStrike_2") 优先，兜底当前武器 SkillInfo 的贴图。</summary>
        private static Sprite FindIcon(Character p)
        {
            // Resource icons are tried first, in the order shown. Failing that, the first skill of
            // the current weapon that yields a sprite is used, and the result is cached.
            if (_icon != null) return _icon;
            try
            {
                GameResources.GearResource gr = GameResources.GearResource.instance;
                if (gr != null)
                {
                    Sprite s = gr.GetSkillIcon("CowStamp_3");
                    if (s == null) s = gr.GetSkillIcon("CowStamp_2");
                    if (s == null) s = gr.GetSkillIcon("BluntStrike_3");
                    if (s == null) s = gr.GetSkillIcon("BluntStrike_2");
                    if (s != null) { _icon = s; return s; }
                }
                Weapon w = Dominator.CurrentWeapon(p);
                SkillInfo[] skills = w != null ? w.skills : null;
                if (skills != null)
                {
                    for (int i = 0; i < skills.Length; i++)
                    {
                        SkillInfo info = skills[i];
                        if (info == null) continue;
                        // The skill's cached icon is preferred; GetIcon is called only when it is
                        // null.
                        Sprite s = info.cachedIcon != null ? info.cachedIcon : info.GetIcon();
                        if (s != null) { _icon = s; break; }
                    }
                }
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[MINO-BUFF] 图标获取失败：" + e.Message); }
            return _icon;
        }

        // ================== 装备识别 / 关卡角色 ==================

        /// <summary>prefab 实例名可能带 "(Clone)"。</summary>
        private static bool IsMinotaurus3(Weapon w)
        {
            if (w == null || w.gameObject == null) return false;
            string n = w.gameObject.name;
            if (string.IsNullOrEmpty(n)) return false;
            // "Minotaurus_3(Clone)" is cut and trimmed to "Minotaurus_3"; only that exact name
            // counts.
            int c = n.IndexOf("(Clone)", StringComparison.Ordinal);
            if (c >= 0) n = n.Substring(0, c).Trim();
            return n == "Minotaurus_3";
        }

        /// <summary>当前关卡的玩家角色（取不到时返回 null）。</summary>
        internal static Character Player()
        {
            try
            {
                // Any exception while reaching the service or level manager returns null, which
                // callers treat as no player.
                Services.Service svc = Singletons.Singleton<Services.Service>.Instance;
                Level.LevelManager lm = svc != null ? svc.levelManager : null;
                return lm != null ? lm.player : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
