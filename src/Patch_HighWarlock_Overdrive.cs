/*
 * Runs a two-cast sequence of Abyss skills while the player holds a HighWarlock weapon, and shows
 * its state through three StatBonus entries on the character's ability list. Tick is fed frame
 * time. On every call it expires the cooldown and the second-cast window, and about once per
 * second it rereads the weapon to arm, bind, or strip everything. The bound character's action
 * events drive the sequence: the first Abyss start grants haste and resets that skill's timed
 * cooldown, a repeat start renews haste, and the repeat's end settles into a fixed cooldown. All
 * state is static and outlives scenes, so Bind compares character instances and discards flags
 * left by an earlier one, and ForceDetach clears everything.
 */
using System;
using Characters;
using Characters.Abilities;
using Characters.Abilities.CharacterStat;
using Characters.Gear.Weapons;
using UnityEngine;
using Action = Characters.Actions.Action;

namespace ZalmeZo
{
    /// <summary>
    /// 高等术士（HighWarlock / HighWarlock_2）➜「乘胜追击」：
    ///
    /// 规则：
    ///   · 激活 = 装备本族头骨；ForceDetach / 离开本族头骨会把所有相关挂件清光。
    ///   · 第一次释放 Abyss 技能（AbyssOrb / AbyssLaser / AbyssMeteor / AbyssSpike）：
    ///     蓄力速度 +3000%（HasteSec 秒），且本次冷却归零。第一次放完就摘掉加速。
    ///   · 同一个技能再放一次：续挂加速；放完后进入 40 秒固定冷却（扇形图标）。
    ///   · PhaseTimeout 秒内没放第二次 = 作废，图标回常亮。
    ///   · 冷却外且装备本族头骨时显示常亮「就绪」图标。
    /// </summary>
    internal static class Patch_HighWarlock_Overdrive
    {
        /// <summary>蓄力速度增幅（记录显示时 ×100 → %）。</summary>
        internal const float HasteValue = 30f;                   // → +3000% 蓄力速度
        /// <summary>冷却秒数（供描述/记录引用）。</summary>
        internal const float CooldownSec = 40f;
        /// <summary>
        /// Serves as the haste bonus duration and is written into its instance's remaining time on
        /// every StartHaste call, so each qualifying start gets a fresh 8 seconds.
        /// </summary>
        private const float HasteSec = 8f;          // 单技能蓄力加速持续时间
        /// <summary>
        /// Each qualifying start sets _phaseUntil to Time.time + 20, so a first cast started at
        /// t=100 needs its repeat to start before t=120, or Tick abandons the sequence.
        /// </summary>
        private const float PhaseTimeout = 20f;     // 第二次释放的时限

        /// <summary>
        /// The character whose action events are subscribed and whose ability list the Start/Remove
        /// methods use; when it is null they fall back to Player().
        /// </summary>
        private static Character _owner;     // 这次我们挂 / 绑定用的角色
        private static Character _boundFor;  // 记住 _readyOn/_cdOn 这两个状态位真正对应的角色。
        //  关卡/房间切换时 Character 会被重建，但 static 状态位跨场景存活 ——
        //  同一角色实例 ⇒ 维持幂等；换实例 ⇒ 状态位清零、强制重挂。
        private static Weapon _w;
        /// <summary>
        /// Set by Tick's weapon check and, when false, rechecked in OnStartAction; after a cooldown
        /// or timeout it decides whether the ready icon comes back.
        /// </summary>
        private static bool _armed;
        private static bool _subscribed;

        // 序列槽位
        private static Action _first;        // 第一个放出的 Abyss 技能 Action
        /// <summary>
        /// Only the test _casts &gt;= 2 matters: the first start sets 1, every repeat start of the
        /// same action adds one, and a cancel drops 2 or more back to 1.
        /// </summary>
        private static int _casts;           // 当前已放过的次数（0/1/2）
        private static float _phaseUntil;    // 第二次释放时限（Time.time）
        /// <summary>
        /// Zero means no cooldown; otherwise an absolute Time.time deadline that Tick checks and
        /// StartCd uses to work out the icon's remaining seconds.
        /// </summary>
        private static float _cdUntil;       // 冷却结束时间（Time.time）

        // 挂件
        private static StatBonus _haste;     // 蓄力速度加速，固定 HasteSec 秒
        /// <summary>
        /// A zero-value ChargingSpeed bonus that exists only to carry the cooldown icon; _ready
        /// below works the same way for the ready icon.
        /// </summary>
        private static StatBonus _cd;        // 冷却图标（扇形 + 剩余秒数）
        private static StatBonus _ready;     // 「就绪」常亮图标
        /// <summary>
        /// These flags make StartReady and StartCd do nothing when already shown, so Tick can call
        /// them every second; Bind clears them for a new character instance.
        /// </summary>
        private static bool _readyOn;        // 就绪图标当前有没有挂上去
        private static bool _cdOn;           // 冷却图标当前有没有挂上去
        // 图标
        private static Sprite _icon;
        /// <summary>
        /// Both counters are shared by all log calls here, capping output at 10 info lines and 3
        /// error lines in total.
        /// </summary>
        private static int _log;
        private static int _err;

        internal static void Tick(float dt)
        {
            // Exceptions are caught and counted here so they do not reach Tick's caller.
            try
            {
                // ① 冷却结束 → 摘 40 秒扇形图标、恢复常亮（只有武器还是本族时才恢复）
                if (_cdUntil > 0f && Time.time >= _cdUntil)
                {
                    // Clearing _cdUntil first makes this branch run once. The ready icon returns
                    // only while armed; while unarmed the per-second check keeps every icon off.
                    _cdUntil = 0f;
                    RemoveCd();
                    if (_armed) StartReady();
                    if (_log++ < 10) D.Line("[HW-OVER] 40 秒冷却结束 → 效果重新可用" + (_armed ? "（图标转常亮）" : "（当前不在本族头骨，图标不显示）"));
                }

                // ② 时限到了还没放第二次 = 作废，撤掉加速（_cdUntil 还是 0，所以图标回常亮）
                if (_first != null && _phaseUntil > 0f && Time.time >= _phaseUntil)
                {
                    _first = null;
                    _casts = 0;
                    _phaseUntil = 0f;
                    RemoveHaste();
                    if (_armed) StartReady();
                    if (_log++ < 10) D.Line("[HW-OVER] 第二次释放超时 → 效果取消（未进入 40 秒冷却，图标回常亮）");
                }

                // ③ 每秒重读武器
                _acc += dt;
                // The weapon check below runs about once per second of accumulated dt. _acc resets
                // to zero rather than subtracting 1, so any fraction past one second is dropped.
                if (_acc < 1f) return;
                _acc = 0f;
                Character p = Player();
                Weapon cur = p != null ? Dominator.CurrentWeapon(p) : null;
                _armed = IsHighWarlock(cur);

                if (!_armed)
                {
                    // 离开本族头骨 → 加速摘掉 + 清掉连放状态
                    if (_first != null)
                    {
                        _first = null;
                        _casts = 0;
                        _phaseUntil = 0f;
                        RemoveHaste();
                        if (_log++ < 10) D.Line("[HW-OVER] 已离开本族头骨 → 连放状态清空（40 秒冷却照常计时）");
                    }
                    // These removals run even when no sequence was open. _cdUntil is left alone,
                    // so a cooldown keeps counting while another weapon is held and step ① still
                    // ends it on time.
                    RemoveHaste();
                    RemoveCd();
                    RemoveReady();
                    // Without the subscription, no action events arrive until Tick sees a
                    // HighWarlock weapon again and rebinds.
                    Unbind();
                    return;
                }

                // 还在武器上 → 挂住动作事件，保证图标
                if (!ReferenceEquals(cur, _w)) { _w = cur; ResetPhase(); }
                Bind(p);
                // Exactly one of the two icons is requested; since the Start methods return early
                // once shown, this call mostly does nothing.
                if (_cdUntil > 0f) StartCd();
                else StartReady();
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[HW-OVER] Tick 异常：" + e.Message); }
        }

        /// <summary>
        /// Abandons the sequence and its haste without touching the cooldown or icons.
        /// </summary>
        private static void ResetPhase()
        {
            _first = null; _casts = 0; _phaseUntil = 0f;
            RemoveHaste();
        }

        /// <summary>
        /// Unlike Tick's unarmed branch, this also forgets a running cooldown. Removal happens
        /// before Unbind so the Remove methods still target _owner instead of falling back to
        /// Player(). Clearing _boundFor makes the next Bind treat any character as new.
        /// </summary>
        internal static void ForceDetach()
        {
            _first = null; _casts = 0; _phaseUntil = 0f; _cdUntil = 0f;
            _armed = false; _w = null; _boundFor = null;
            RemoveHaste();
            RemoveCd();
            RemoveReady();
            Unbind();
        }

        // ================== 订阅 ==================

        private static void Bind(Character p)
        {
            if (p == null) return;
            // Same character and already subscribed: return at once, so the per-second call
            // neither repeats work nor subscribes twice.
            if (ReferenceEquals(p, _owner) && _subscribed) return;

            // 角色换实例 → 上一份的状态位必须作废，否则会一直锁在「已挂」。
            if (!ReferenceEquals(p, _boundFor))
            {
                _boundFor = p;
                // The flags are cleared without removing anything, because the bonuses they
                // tracked sat on the old instance's ability list.
                _readyOn = false;
                _cdOn = false;
                // The sequence and cooldown are dropped as well, since they were counted for the
                // old character; Tick then shows the ready icon.
                _first = null; _casts = 0; _phaseUntil = 0f; _cdUntil = 0f;
            }

            // Handlers on a previous owner are removed before subscribing to the new one.
            Unbind();
            _owner = p;
            try
            {
                p.onStartAction += OnStartAction;
                p.onEndAction += OnEndAction;
                p.onCancelAction += OnCancelAction;
                // Set only after all three subscriptions succeed. Because the early return needs
                // this flag, Bind tries again on its next call after a failure.
                _subscribed = true;
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[HW-OVER] 订阅动作事件失败：" + e.Message); }
        }

        private static void Unbind()
        {
            if (_subscribed && _owner != null)
            {
                // Each unsubscription is wrapped separately so one failure does not skip the
                // others.
                try { _owner.onStartAction -= OnStartAction; } catch { }
                try { _owner.onEndAction -= OnEndAction; } catch { }
                try { _owner.onCancelAction -= OnCancelAction; } catch { }
            }
            _subscribed = false; _owner = null;
        }

        // ================== 事件 ==================

        private static void OnStartAction(Action a)
        {
            try
            {
                if (a == null) return;
                // When not yet armed, the weapon is checked here on the spot; a changed weapon
                // instance abandons the sequence before _w is replaced.
                if (!_armed)
                {
                    Character p = _owner != null ? _owner : Player();
                    if (p == null) return;
                    Bind(p);
                    Weapon cw = Dominator.CurrentWeapon(p);
                    if (!ReferenceEquals(cw, _w)) ResetPhase();
                    _w = cw;
                    _armed = IsHighWarlock(cw);
                    if (!_armed) return;
                }
                if (!IsWarlockSkill(a)) return;

                // 冷却中 → 技能按下只是普通释放，不给蓄力加速/图标
                if (_cdUntil > 0f && Time.time < _cdUntil) return;

                if (_first == null)
                {
                    // Any Abyss skill can open the sequence, and it is remembered by reference.
                    // Only this first start resets that skill's timed cooldown.
                    _first = a; _casts = 1;
                    _phaseUntil = Time.time + PhaseTimeout;
                    StartHaste();
                    RefreshCooldown(a);
                    if (_log++ < 10) D.Line("[HW-OVER] 第一次释放 " + Name(a) + " → 蓄力速度 +" + (HasteValue * 100f).ToString("0") + "%，冷却已刷新（再放一次进入 " + CooldownSec.ToString("0") + " 秒冷却）");
                }
                else if (ReferenceEquals(a, _first))
                {
                    _casts++;
                    // The repeat pushes the timeout forward another 20 seconds, so step ② does not
                    // cancel it while it is still being cast.
                    _phaseUntil = Time.time + PhaseTimeout;
                    StartHaste();
                    if (_log++ < 10) D.Line("[HW-OVER] 第二次释放 " + Name(a) + "（仍为 +" + (HasteValue * 100f).ToString("0") + "% 蓄力速度）");
                }
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[HW-OVER] onStartAction 异常：" + e.Message); }
        }

        private static void OnEndAction(Action a)
        {
            try
            {
                if (a == null || _first == null) return;
                if (!ReferenceEquals(a, _first)) return;
                // The end of a cast counted as a repeat settles into the fixed cooldown. The end
                // of the first cast only removes haste and leaves the sequence open.
                if (_casts >= 2) { Settle(a); return; }
                // 第一次放完 → 摘掉蓄力加速
                RemoveHaste();
                if (_log++ < 10) D.Line("[HW-OVER] 第一次 " + Name(a) + " 放完 → 摘掉蓄力加速（不延续到下一个技能）");
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[HW-OVER] onEndAction 异常：" + e.Message); }
        }

        private static void OnCancelAction(Action a)
        {
            try
            {
                if (a == null || _first == null) return;
                if (!ReferenceEquals(a, _first)) return;
                RemoveHaste();
                // A cancelled repeat drops back to one cast, so the next start of the same action
                // counts as the repeat again. A cancelled first cast only loses its haste.
                if (_casts >= 2) _casts = 1;
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[HW-OVER] onCancelAction 异常：" + e.Message); }
        }

        /// <summary>第二次放完 → 进入 40 秒固定冷却。</summary>
        private static void Settle(Action a)
        {
            _first = null; _casts = 0; _phaseUntil = 0f;
            RemoveHaste();
            RemoveReady();            // 进入扇形图标后把就绪图标摘掉
            // _cdUntil is set before StartCd so the icon's remaining time comes out as the full 40
            // seconds.
            _cdUntil = Time.time + CooldownSec;
            StartCd();
            if (_log++ < 10) D.Line("[HW-OVER] 第二次 " + Name(a) + " 放完 → 进入 " + CooldownSec.ToString("0") + " 秒固定冷却" + (_cd == null || _cd.defaultIcon == null ? "，⚠ 无图标（HUD 不显示）" : "，图标 " + _cd.defaultIcon.name));
        }

        // ================== 挂件 / 图标 ==================

        /// <summary>挂 / 续 蓄力加速，并把剩余时间重置为 HasteSec。</summary>
        private static void StartHaste()
        {
            Character p = _owner != null ? _owner : Player();
            if (p == null || p.ability == null) return;
            // The bonus object is built once and added again on every call. Remaining time is then
            // reset on its instance, so a renewal restarts the 8-second count; if no instance is
            // found, it is left as Add set it.
            if (_haste == null)
            {
                _haste = new StatBonus(new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.ChargingSpeed, 30)));
                _haste.duration = HasteSec;
                _haste.defaultIcon = null;            // 不显示图标
            }
            try
            {
                p.ability.Add(_haste);
                IAbilityInstance ins = p.ability.GetInstance(_haste);
                if (ins != null) ins.remainTime = HasteSec;
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[HW-OVER] 挂蓄力加速失败：" + e.Message); }
        }

        private static void RemoveHaste()
        {
            // Nothing exists to remove before the first StartHaste has built the bonus.
            if (_haste == null) return;
            Character p = _owner != null ? _owner : Player();
            if (p == null || p.ability == null) return;
            try { p.ability.Remove(_haste); }
            catch { }
        }

        /// <summary>40 秒固定冷却图标（扇形，剩余秒数）。挂了就不动，直到冷却结束才摘。</summary>
        private static void StartCd()
        {
            // Once shown, the icon is not touched again until RemoveCd, so the per-second StartCd
            // calls from Tick cannot restart its countdown.
            if (_cdOn) return;
            Character p = _owner != null ? _owner : Player();
            if (p == null || p.ability == null) return;
            if (_cd == null)
            {
                _cd = new StatBonus(new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.ChargingSpeed, 0)));
                _cd.duration = CooldownSec;
                _cd.iconFillInversed = true;          // 显示的是冷却倒计时扇形
            }
            if (_cd.defaultIcon == null) _cd.defaultIcon = FindIcon();
            try
            {
                p.ability.Add(_cd);
                // The flag follows whether the ability list really holds the bonus, so a rejected
                // Add is retried on the next Tick.
                _cdOn = p.ability.Contains(_cd);
                if (!_cdOn) return;
                IAbilityInstance ins = p.ability.GetInstance(_cd);
                if (ins != null)
                {
                    // Remaining time comes from _cdUntil and is clamped to 0.05–40. Returning to
                    // the weapon with 12.3 s of cooldown left re-adds the icon at 12.3; a zero
                    // _cdUntil gives the full 40.
                    float left = _cdUntil > 0f ? (_cdUntil - Time.time) : CooldownSec;
                    if (left < 0.05f) left = 0.05f;
                    if (left > CooldownSec) left = CooldownSec;
                    ins.remainTime = left;
                }
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[HW-OVER] 挂 40 秒冷却失败：" + e.Message); }
        }

        private static void RemoveCd()
        {
            // The flag is cleared before the null and player checks, so it reads false even when
            // removal cannot be attempted.
            if (!_cdOn) return; _cdOn = false;
            if (_cd == null) return;
            Character p = _owner != null ? _owner : Player();
            if (p == null || p.ability == null) return;
            try { p.ability.Remove(_cd); }
            catch { }
        }

        /// <summary>就绪常亮图标（无限持续时间 = 不倒计时）。</summary>
        private static void StartReady()
        {
            // Works like StartCd's flag: added once, and _readyOn is true only if the list then
            // contains the bonus.
            if (_readyOn) return;
            Character p = _owner != null ? _owner : Player();
            if (p == null || p.ability == null) return;
            if (_ready == null)
            {
                _ready = new StatBonus(new Stat.Values(new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.ChargingSpeed, 0)));
                _ready.duration = float.PositiveInfinity;
                _ready.defaultIcon = FindIcon();
            }
            // The icon lookup is retried on later calls while it is still missing.
            if (_ready.defaultIcon == null) _ready.defaultIcon = FindIcon();
            try { p.ability.Add(_ready); _readyOn = p.ability.Contains(_ready); }
            catch (Exception e) { if (_err++ < 3) D.Err("[HW-OVER] 挂就绪图标失败：" + e.Message); }
        }

        private static void RemoveReady()
        {
            if (!_readyOn) return; _readyOn = false;
            if (_ready == null) return;
            Character p = _owner != null ? _owner : Player();
            if (p == null || p.ability == null) return;
            try { p.ability.Remove(_ready); }
            catch { }
        }

        /// <summary>把这个技能的时间型冷却减少 100%，即本次冷却归零。</summary>
        private static void RefreshCooldown(Action a)
        {
            try
            {
                Characters.Cooldowns.CooldownSerializer cdSer = a.cooldown;
                // Other cooldown types, or a missing serializer, return with the cooldown
                // unchanged.
                if (cdSer == null || cdSer.type != Characters.Cooldowns.CooldownSerializer.Type.Time) return;
                Characters.Cooldowns.Time timeObj = cdSer.time;
                if (timeObj == null) return;
                timeObj.ReduceCooldownPercent(1f);
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[HW-OVER] 刷新冷却失败：" + e.Message); }
        }

        // ================== 判定 ==================

        /// <summary>Action.Type.Normal 且名字含 AbyssOrb / AbyssLaser / AbyssMeteor / AbyssSpike 之一。</summary>
        private static bool IsWarlockSkill(Action a)
        {
            // Only Normal-type actions qualify. Names match by ordinal, case-sensitive substring,
            // so extra text around a skill name still counts.
            if (a.type != Action.Type.Normal) return false;
            UnityEngine.GameObject go = a.gameObject;
            if (go == null) return false;
            string n = go.name;
            if (string.IsNullOrEmpty(n)) return false;
            return n.IndexOf("AbyssOrb", StringComparison.Ordinal) >= 0
                || n.IndexOf("AbyssLaser", StringComparison.Ordinal) >= 0
                || n.IndexOf("AbyssMeteor", StringComparison.Ordinal) >= 0
                || n.IndexOf("AbyssSpike", StringComparison.Ordinal) >= 0;
        }

        /// <summary>HighWarlock / HighWarlock_2。prefab 实例名可能带 "(Clone)"。</summary>
        private static bool IsHighWarlock(Weapon w)
        {
            if (w == null || w.gameObject == null) return false;
            string n = w.gameObject.name;
            if (string.IsNullOrEmpty(n)) return false;
            // The name is cut at "(Clone)" and trimmed, so "HighWarlock_2(Clone)" becomes
            // "HighWarlock_2" and matches exactly, while "HighWarlock_3" does not.
            int c = n.IndexOf("(Clone)", StringComparison.Ordinal);
            if (c >= 0) n = n.Substring(0, c).Trim();
            return n == "HighWarlock" || n == "HighWarlock_2";
        }

        private static string Name(Action a)
        {
            return a != null && a.gameObject != null ? a.gameObject.name : "?";
        }

        /// <summary>图标：经 GearResource.GetSkillIcon 依次取 AbyssMeteor / AbyssOrb / AbyssLaser / AbyssSpike。</summary>
        private static Sprite FindIcon()
        {
            // The first sprite found is cached for good. If all four lookups fail, null is
            // returned and the search runs again next time.
            if (_icon != null) return _icon;
            try
            {
                GameResources.GearResource gr = GameResources.GearResource.instance;
                if (gr != null)
                {
                    Sprite s = gr.GetSkillIcon("AbyssMeteor");
                    if (s == null) s = gr.GetSkillIcon("AbyssOrb");
                    if (s == null) s = gr.GetSkillIcon("AbyssLaser");
                    if (s == null) s = gr.GetSkillIcon("AbyssSpike");
                    if (s != null) { _icon = s; return s; }
                }
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[HW-OVER] 图标获取失败：" + e.Message); }
            return _icon;
        }

        /// <summary>当前关卡的玩家角色。</summary>
        private static Character Player()
        {
            // Uses the same player lookup as the Minotaurus patch.
            return Patch_Minotaurus_RampageBuff.Player();
        }

        /// <summary>
        /// Starts at 1 so the first Tick passes the once-per-second gate right away.
        /// </summary>
        private static float _acc = 1f;
    }
}
