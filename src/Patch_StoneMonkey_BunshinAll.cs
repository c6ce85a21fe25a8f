/*
 * Two static classes each expose a Tick that reads the player from Patch_ManeOfBeastKing._player,
 * caches that player's components in static fields, and clears those caches whenever the player
 * reference changes. Both act only on the frame the attack button is pressed while the direction's
 * y exceeds 0.66. For a weapon named with StoneMonkey_3 or StoneMonkey_4, the first class finds
 * the Passive_Bunshin action and runs its summon operations N times, where N is how many whole
 * per-group costs the weapon gauge holds, then charges the gauge for those N groups. For a weapon
 * named with Berserker, the second class removes half of current health. It then adds a 30-second
 * damage-taken stat bonus and a 40-second cooldown icon, and keeps a found 5-second attack-speed
 * buff topped up for 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Characters;
using Characters.Actions;
using Characters.Controllers;
using Characters.Abilities.CharacterStat;
using Characters.Gear.Weapons.Gauges;
using Characters.Operations;
using Characters.Operations.Fx;
using Characters.Operations.Summon;
using Characters.Player;
using UnityEngine;

namespace ZalmeZo
{
    // 石猴：↑＋攻擊 = 「全部分身」（Passive_Bunshin）。
    // 每按一次 ↑+攻擊，依目前蓄力條能量等比召喚「N 組」（N=floor(現能量/每組耗能)），
    // 每組 = 該動作裡全部的 SummonMinion 各跑一次，並從能量條扣 每組耗能×N。能量不足一組不召喚。
    static class Patch_StoneMonkey_BunshinAll
    {
        /// <summary>
        /// The press is ignored when direction.y is at or below this value, so a y of exactly 0.66
        /// does not count as up.
        /// </summary>
        const float UpThreshold = 0.66f;   // ↑ = direction.y > 0.66
        /// <summary>
        /// When the player differs from this cached value, every binding below is dropped so that
        /// no component of a previous character is reused.
        /// </summary>
        static Character _owner;
        static PlayerInput _input;
        static Characters.Actions.Action _action;            // Passive_Bunshin 那支
        /// <summary>
        /// An empty array and null both mean unbound; Tick skips the press in either case.
        /// </summary>
        static SummonMinion[] _summons = null;    // 該動作第一個 Motion 裡的所有 SummonMinion
        static SpawnEffect _fx = null;            // 同一 Motion 裡的第一個 SpawnEffect（召喚前補播）
        /// <summary>
        /// Bind overwrites this only with a positive _requiredAmount, so a non-positive or
        /// unreadable value keeps whatever cost was last stored, and nothing resets it on a player
        /// change.
        /// </summary>
        static float _cost = 20f;                 // 每「組」耗能（可由 CooldownSerializer._requiredAmount 覆蓋）
        const int LogLimit = 10;
        /// <summary>
        /// _log is shared by Tick and Bind messages up to LogLimit, while _errLog lets at most
        /// three exceptions through the catch handlers.
        /// </summary>
        static int _log = 0, _errLog = 0;

        // SummonMinion 的候選出生點；召喚前暫時隨機偏移，召喚後復原。
        static readonly FieldInfo _fSpawnPositions =
            typeof(SummonMinion).GetField("_spawnPositions", BindingFlags.NonPublic | BindingFlags.Instance);

        // Motion 自己的 _operationInfos（優先），以及 _operations（次選）
        static readonly FieldInfo _fMotionInfos = typeof(Characters.Actions.Motion).GetField("_operationInfos", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Either FieldInfo is null when its field is not found; OpsOf checks both before use and
        /// falls back to a child-component search.
        /// </summary>
        static readonly FieldInfo _fMotionOps = typeof(Characters.Actions.Motion).GetField("_operations", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Per call it checks the player, input and gauge, binds the action, computes the group
        /// count, runs the summons, and finally charges the gauge; any early return leaves the
        /// gauge untouched.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                Character p = Patch_ManeOfBeastKing._player;
                // With no player, all caches are cleared so nothing stale survives until the next
                // player appears.
                if (p == null) { _owner = null; _input = null; _action = null; _summons = null; _fx = null; return; }

                if (p != _owner) { _owner = p; _input = null; _action = null; _summons = null; _fx = null; }
                if (_input == null)
                {
                    _input = p.GetComponent<PlayerInput>();
                    if (_input == null) return;
                }

                // 只看攻擊鍵按下的那一幀，並要求方向鍵朝上
                InControl.PlayerAction atk = _input.attack;
                // WasPressed holds only on the press frame, so holding the button does not summon
                // again on later calls.
                if (atk == null || !atk.WasPressed) return;
                if (_input.direction.y <= UpThreshold) return;

                // A null gauge means the current weapon is not StoneMonkey_3 or StoneMonkey_4, so
                // other weapons never reach the binding work.
                Characters.Gear.Weapons.Gauges.ValueGauge g = GaugeOf(p);
                if (g == null) return;

                // Bind runs again on every qualifying press, so _summons, _fx and _cost always
                // come from the character's current action list.
                Bind(p);
                if (_action == null || _summons == null || _summons.Length == 0)
                {
                    if (_log < LogLimit)
                    {
                        _log++;
                        D.Line("[MONKEY-ALL] ↑+攻击 命中，但绑定不全：action=" + (_action != null ? _action.gameObject.name : "null")
                            + "，分身操作 " + (_summons != null ? _summons.Length : -1) + " 个 → 跳过");
                    }
                    return;
                }

                // Example: a gauge of 65 with cost 20 gives floor(3.25) = 3 groups; a gauge of 19
                // gives 0, and nothing is summoned or charged.
                int n = (int)Math.Floor(g.currentValue / _cost);     // 能量比例：N 組
                if (n <= 0) {
                    if (_log < LogLimit) {
                        _log++;
                        D.Line("[MONKEY-ALL] 能量 " + g.currentValue.ToString("F0") + " 不足 " + _cost.ToString() + "，不召唤");
                    }
                    return;
                }

                // This value is kept only for the log line after the charge.
                float before = g.currentValue;
                // The effect plays once per press, however many groups follow, and any exception
                // it throws is swallowed so the summons still run.
                if (_fx != null) { try { _fx.Run(p); } catch { } }
                int fired = 0;
                for (int gi = 0; gi < n; gi++)
                    for (int oi = 0; oi < _summons.Length; oi++)
                    {
                        SummonMinion o = _summons[oi];
                        if (o == null) continue;
                        // 召喚前把出生點隨機偏移（x ±1.2，y -0.15~0.45），召喚後復原
                        Transform[] sPos = null; Vector3[] savedPos = null;
                        try {
                            // If the field is missing or holds something other than Transform[],
                            // sPos stays null and the summon runs at its unchanged positions.
                            sPos = _fSpawnPositions != null ? _fSpawnPositions.GetValue(o) as Transform[] : null;
                            if (sPos != null && sPos.Length > 0) {
                                savedPos = new Vector3[sPos.Length];
                                for (int si = 0; si < sPos.Length; si++)
                                    if (sPos[si] != null) {
                                        savedPos[si] = sPos[si].position;
                                        float jx = UnityEngine.Random.Range(-1.2f, 1.2f);
                                        float jy = UnityEngine.Random.Range(-0.15f, 0.45f);
                                        // The offset is applied to the saved position and undone
                                        // after the run, so offsets never build up. Each group and
                                        // each operation draws fresh offsets, so repeated summons
                                        // land at different points.
                                        sPos[si].position = savedPos[si] + new Vector3(jx, jy, 0f);
                                    }
                            }
                        } catch { }
                        // fired counts one per spawn transform, or one when there is none, and is
                        // used only in the log. If Run throws, the finally block still restores
                        // positions, and the outer catch then skips the gauge charge.
                        try { o.Run(p); fired += (sPos != null && sPos.Length > 0) ? sPos.Length : 1; }
                        finally {
                            // This runs even when Run throws, so the shared spawn transforms
                            // always return to their saved positions.
                            if (sPos != null && savedPos != null)
                                for (int si = 0; si < sPos.Length; si++)
                                    if (sPos[si] != null) { try { sPos[si].position = savedPos[si]; } catch { } }
                        }
                    }
                // Example: with n = 3 and cost 20 this adds -60, so a gauge of 65 ends at 5.
                g.Add(-_cost * n);                 // 自己扣除蓄力能量（每組 -_cost）
                if (_log < LogLimit)
                {
                    _log++;
                    D.Line("[MONKEY-ALL] ↑+攻击：能量 " + before.ToString("F0") + " → 召唤 " + n + " 组（" + fired + " 个分身）"
                        + "，剩余 " + g.currentValue.ToString("F0"));
                }
            }
            catch (Exception e) { if (_errLog++ < 3) D.Err("[MONKEY-ALL] 异常: " + e); }
        }

        // 蓄力條 = 目前武器（名稱含 StoneMonkey_3 或 StoneMonkey_4）的 gauge
        static Characters.Gear.Weapons.Gauges.ValueGauge GaugeOf(Character p)
        {
            // The name is matched on the weapon's GameObject, and polymorphOrCurrent is read so
            // that a polymorphed weapon is the one checked.
            try {
                Characters.Player.WeaponInventory inv = p.playerComponents != null ? p.playerComponents.inventory.weapon : null;
                var w = inv != null ? inv.polymorphOrCurrent : null;
                if (w == null) return null;
                GameObject go = w != null ? w.gameObject : null;
                string gn = go != null ? go.name : null;
                // The first test ignores case, but the following test is ordinal, so a name must
                // spell StoneMonkey_3 or StoneMonkey_4 with exact case to pass.
                if (string.IsNullOrEmpty(gn) || gn.IndexOf("StoneMonkey", StringComparison.OrdinalIgnoreCase) < 0)
                    return null;                                   // 非石猴
                if (gn.IndexOf("StoneMonkey_3", StringComparison.Ordinal) < 0
                    && gn.IndexOf("StoneMonkey_4", StringComparison.Ordinal) < 0)
                    return null;
                // A gauge of any other type yields null through the as-cast, which Tick treats as
                // not a Stone Monkey weapon.
                return w.gauge as Characters.Gear.Weapons.Gauges.ValueGauge;
            } catch { return null; }
        }

        // Motion 的所有操作：先讀 _operationInfos，再讀 _operations.components，
        // 都拿不到時以 GetComponentsInChildren<CharacterOperation>(true) 兜底。
        static CharacterOperation[] OpsOf(Characters.Actions.Motion m)
        {
            try {
                // The _operationInfos array is tried first; the _operations object's public
                // components property is used only when that array is missing or empty.
                var arr = _fMotionInfos != null ? _fMotionInfos.GetValue(m) as Array : null;
                if (arr == null || arr.Length == 0)
                {
                    var all = _fMotionOps != null ? _fMotionOps.GetValue(m) : null;
                    if (all != null)
                    {
                        PropertyInfo pc = all.GetType().GetProperty("components", BindingFlags.Public | BindingFlags.Instance);
                        if (pc != null) arr = pc.GetValue(all) as Array;
                    }
                }
                if (arr == null || arr.Length == 0) return null;
                var ops = new List<CharacterOperation>(arr.Length);
                PropertyInfo po = null;
                for (int i = 0; i < arr.Length; i++)
                {
                    // Each element must expose a public operation property. It is looked up once
                    // from the first non-null element's type and reused; if that type lacks it,
                    // the loop stops.
                    object info = arr.GetValue(i);
                    if (info == null) continue;
                    if (po == null) po = info.GetType().GetProperty("operation", BindingFlags.Public | BindingFlags.Instance);
                    if (po == null) break;
                    CharacterOperation o = po.GetValue(info) as CharacterOperation;
                    if (o != null) ops.Add(o);
                }
                // When no operation was collected, execution falls through to the child search
                // below, which includes inactive children.
                if (ops.Count > 0) return ops.ToArray();
            } catch (Exception e) { if (D.Once("monkey_ops")) D.Err("[MONKEY-ALL] 读 operations 异常: " + e.Message); }
            // This path is also reached after an exception above, so a reflection failure still
            // yields the motion's child operations when the search succeeds.
            try { return m.GetComponentsInChildren<CharacterOperation>(true); } catch { return null; }
        }

        static void Bind(Character p)
        {
            // Clearing first means a failed or partial search leaves the bindings null or empty,
            // which makes Tick skip the press.
            _action = null; _summons = null; _fx = null;
            try
            {
                List<Characters.Actions.Action> acts = p.actions;
                if (acts == null) return;
                for (int i = 0; i < acts.Count; i++)
                {
                    Characters.Actions.Action a = acts[i];
                    if (a == null) continue;
                    GameObject go = a.gameObject;
                    // The first action whose name contains Passive_Bunshin is bound, and the loop
                    // returns after it, so later matches are ignored.
                    if (go == null || go.name.IndexOf("Passive_Bunshin", StringComparison.Ordinal) < 0) continue;
                    _action = a;
                    Characters.Actions.Motion[] ms = a.motions;
                    int nOps = 0;
                    // Only the first motion is inspected; operations in any later motion are never
                    // summoned.
                    if (ms != null && ms.Length > 0 && ms[0] != null)
                    {
                        var sl = new List<SummonMinion>();
                        CharacterOperation[] ops = OpsOf(ms[0]);
                        nOps = ops != null ? ops.Length : 0;
                        for (int oi = 0; oi < nOps; oi++) {
                            CharacterOperation o = ops[oi];
                            if (o == null) continue;
                            var sm = o as SummonMinion;
                            // Every SummonMinion is kept, in operation order, while only the first
                            // SpawnEffect seen is stored for playing before the summons.
                            if (sm != null) { sl.Add(sm); continue; }
                            if (_fx == null && o is SpawnEffect) _fx = (SpawnEffect)o;
                        }
                        // A motion with no summon operations leaves an empty array here rather
                        // than null.
                        _summons = sl.ToArray();
                    }
                    // 每組耗能 = 原版花費（CooldownSerializer._requiredAmount），取不到則維持原值
                    try {
                        // The value is unboxed as int; a field of another type makes the cast
                        // throw, the catch swallows it, and _cost keeps its old value.
                        FieldInfo f = typeof(Characters.Cooldowns.CooldownSerializer).GetField("_requiredAmount", BindingFlags.NonPublic | BindingFlags.Instance);
                        if (f != null && a.cooldown != null) {
                            int req = (int)f.GetValue(a.cooldown);
                            if (req > 0) _cost = req;
                        }
                    } catch { }
                    // This message counts against LogLimit only through the check; unlike Tick it
                    // does not increment _log.
                    if (_log < LogLimit && _summons != null)
                        D.Line("[MONKEY-ALL] 绑定 " + go.name + "：操作 " + nOps + " 个 / 分身 " + _summons.Length + " 个，每次耗能 " + _cost + (_fx != null ? "，特效已抓" : ""));
                    return;
                }
            }
            catch (Exception e) { if (_errLog++ < 3) D.Err("[MONKEY-ALL] 绑定异常: " + e); }
        }
    }

    // ====== Berserker：↑+攻擊 = 交出 50% 現在體力，30 秒內受傷 -50%（40 秒冷卻）======
    // 同時掛上原版 5 秒攻速 buff 並持續刷新到 30 秒，另掛一個冷卻圖示。
    static class Patch_Berserker_BloodPact
    {
        // 受傷 -50%
        static readonly Characters.Stat.Values _values =
            new Characters.Stat.Values(new Characters.Stat.Value[] { new Characters.Stat.Value(Characters.Stat.Category.Percent, Characters.Stat.Kind.TakingDamage, 0.5) });

        // 冷卻圖示用的空效果（移動速度 +0）
        static readonly Characters.Stat.Values _iconValues =
            new Characters.Stat.Values(new Characters.Stat.Value[] { new Characters.Stat.Value(Characters.Stat.Category.PercentPoint, Characters.Stat.Kind.MovementSpeed, 0f) });

        // 扣體力後即時刷新「按損失體力加成」的被動
        static readonly System.Reflection.MethodInfo _mLostHealthUpdate =
            typeof(Characters.Abilities.CharacterStat.StatPerLostHealth.Instance)
                .GetMethod("UpdateStat", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, Type.EmptyTypes, null);

        /// <summary>
        /// Same rule as in the Stone Monkey patch: direction.y must be strictly above 0.66.
        /// </summary>
        const float UpThreshold = 0.66f;       // ↑ = direction.y > 0.66
        /// <summary>
        /// Example: at 100 health a press removes 50, leaving 50.
        /// </summary>
        internal const float CostPercent = 0.5f;        // 按鍵花費：現在體力的 50%
        internal const float Duration = 30f;            // 減傷時效
        internal const float Cooldown = 40f;            // 冷卻
        const float AtkBuffDuration = 5f;

        static Character _owner;
        static PlayerInput _input;
        /// <summary>
        /// Handle to the cooldown icon attached to the player; UpdateIcon reattaches _icon whenever
        /// this is null or detached.
        /// </summary>
        static Characters.Abilities.IAbilityInstance _iconInst = null;
        /// <summary>
        /// Starts at 0, so the first press after a player change is never blocked by cooldown.
        /// </summary>
        static float _readyAt = 0f;            // Time.time >= _readyAt 才能發動
        static int _log = 0, _cdLog = 0, _errLog = 0;

        static Characters.Abilities.Ability _atkBuff;                 // 原版 5 秒攻速 StatBonus
        static Characters.Abilities.IAbilityInstance _atkSpeedInst = null;   // 掛在角色身上的攻速 buff 實例
        /// <summary>
        /// The attack-speed buff is refreshed until Time.time reaches this value, 30 seconds after
        /// a press.
        /// </summary>
        static float _atkBuffUntil = 0f;                              // 攻速 buff 到期時間

        /// <summary>
        /// int.MinValue cannot match a real instance ID here, so the first IsBerserker call always
        /// evaluates the weapon name.
        /// </summary>
        static int _wId = int.MinValue;
        static bool _wBerserker = false;

        /// <summary>
        /// The icon and attack-speed updates run on every call, before any input check, so they
        /// follow cooldown and weapon changes even when nothing is pressed.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                Character p = Patch_ManeOfBeastKing._player;
                if (p == null) { _owner = null; _input = null; _iconInst = null; return; }

                // A new player gets a fresh cooldown and loses the cached buff, icon handle and
                // weapon result of the previous one.
                if (p != _owner) { _owner = p; _input = null; _iconInst = null; _readyAt = 0f; _wId = int.MinValue; _atkBuff = null; _atkSpeedInst = null; _atkBuffUntil = 0f; }
                bool isBerserker = IsBerserker(p);
                UpdateIcon(p, isBerserker);
                UpdateAttackSpeedBuff(p, isBerserker);
                if (_input == null) { _input = p.GetComponent<PlayerInput>(); if (_input == null) return; }

                InControl.PlayerAction atk = _input.attack;
                if (atk == null || !atk.WasPressed) return;
                if (_input.direction.y <= UpThreshold) return;
                if (!isBerserker) return;

                // Example: a press 10 seconds after activation is refused with 30 seconds still to
                // wait.
                if (Time.time < _readyAt) { if (_cdLog++ < 3) D.Line("[BERSERK] ↑+攻击 冷却中，还需 " + (_readyAt - Time.time).ToString("F1") + " 秒"); return; }

                Characters.Health h = p.health;
                if (h == null) return;
                double cur = h.currentHealth;
                // At 2 or less the press does nothing and no cooldown starts.
                if (cur <= 2) { if (_log < 6) { _log++; D.Line("[BERSERK] 体力过低（" + cur.ToString("F0") + "），不发动"); } return; }

                double cost = cur * (double)CostPercent;               // 交出 50% 現在體力
                if (cur - cost < 1) cost = cur - 1;                    // 至少留 1
                // Health is taken before any buff is added, and the passives are refreshed right
                // after so they see the reduced value.
                h.TakeHealth(cost);
                RefreshLostHealthPassives(p);

                // The cooldown starts only after health has been paid, so refused presses never
                // consume it.
                _readyAt = Time.time + Cooldown;
                EnsureIcon(p);
                // The same static StatBonus instance is added on every use.
                p.ability.Add(_effect);                         // 受傷 -50% @ 30s
                _iconInst = p.ability.Add(_icon);              // 冷卻圖示 @ 40s
                // This is attempted after the icon is set up; when no matching buff exists, only
                // the damage reduction applies.
                StartAttackSpeedBuff(p);
                if (_log < 6) { _log++; D.Line("[BERSERK] ↑+攻击：扣体力 " + cost.ToString("F0") + "（剩 " + h.currentHealth.ToString("F0") + "/" + h.maximumHealth.ToString("F0") + "），受伤 -50% 持续 " + Duration.ToString() + "s，冷却 " + Cooldown.ToString() + "s" + (((Characters.Abilities.Ability)_icon).defaultIcon == null ? "，⚠ 无图标" : "，图标 " + ((Characters.Abilities.Ability)_icon).defaultIcon.name) + "，攻速 buff " + (_atkSpeedInst != null ? "常驻中" : "⚠ 未挂上")); }
            }
            catch (Exception e) { if (_errLog++ < 3) D.Err("[BERSERK] 异常: " + e); }
        }

        // 冷卻圖示：非 Berserker 時移除；否則保持掛著，剩餘時間 = 冷卻剩餘（至少 0.1 秒）
        static void UpdateIcon(Character p, bool isBerserker)
        {
            // Switching away from a Berserker weapon removes the icon at once, and the next
            // Berserker frame re-adds it.
            if (!isBerserker)
            {
                if (_iconInst != null) { p.ability.Remove(_icon); _iconInst = null; }
                return;
            }
            // While the player is not live and active, the icon is neither reattached nor retimed.
            if (!p.liveAndActive) return;
            if (_iconInst == null || !_iconInst.attached)
            {
                EnsureIcon(p);
                _iconInst = p.ability.Add(_icon);
                if (_iconInst == null) return;
            }
            float rem = _readyAt - Time.time;
            // The floor of 0.1 keeps the icon attached after the cooldown ends. Example: 12
            // seconds left shows 12, while -5 shows 0.1 on every call.
            _iconInst.remainTime = rem > 0.1f ? rem : 0.1f;
        }

        // 掛上原版攻速 buff，並記下 30 秒後到期
        static void StartAttackSpeedBuff(Character p)
        {
            // The buff is searched for once and cached until the player changes.
            if (_atkBuff == null) _atkBuff = FindAttackSpeedBuff(p);
            if (_atkBuff == null) { if (D.Once("berserk_atkbuff_none")) D.Err("[BERSERK] 没找到原版「受击攻速」buff，30 秒常驻不生效（减伤照常）"); return; }
            _atkSpeedInst = p.ability.Add(_atkBuff);
            // UpdateAttackSpeedBuff keeps the buff alive until this time; the buff's own timer
            // alone would end it after 5 seconds.
            _atkBuffUntil = Time.time + Duration;
        }
        // 每幀維持攻速 buff 直到到期；掉了就重掛，剩餘時間最多 4.9 秒
        static void UpdateAttackSpeedBuff(Character p, bool isBerserker)
        {
            // This does nothing until StartAttackSpeedBuff has attached an instance, so the buff
            // is maintained only after a press.
            if (_atkSpeedInst == null) return;
            // Leaving the Berserker weapon removes the buff and ends the 30-second window;
            // returning to the weapon does not restore it.
            if (!isBerserker) { if (_atkSpeedInst.attached) p.ability.Remove(_atkBuff); _atkSpeedInst = null; _atkBuffUntil = 0f; return; }
            float rem = _atkBuffUntil - Time.time;
            // Once the window has passed, tracking stops and the attached buff runs out on its own
            // timer.
            if (rem <= 0f) { _atkSpeedInst = null; _atkBuffUntil = 0f; return; }
            if (!p.liveAndActive) return;
            // A buff that has detached early is added again and checked, so the window survives
            // the buff being removed.
            if (_atkSpeedInst == null || !_atkSpeedInst.attached)
            {
                if (_atkBuff == null) _atkBuff = FindAttackSpeedBuff(p);
                if (_atkBuff == null) return;
                _atkSpeedInst = p.ability.Add(_atkBuff);
                if (_atkSpeedInst == null || !_atkSpeedInst.attached) { _atkSpeedInst = null; return; }
            }
            // Remaining time is capped just below the buff's own 5-second length. Example: 20
            // seconds left in the window sets 4.9, while 3 seconds left sets 3.
            float bd = 4.9f;
            _atkSpeedInst.remainTime = rem < bd ? rem : bd;
        }
        // 在角色的 AbilityComponent 中找 5 秒、帶 BasicAttackSpeed 的 StatBonus
        static Characters.Abilities.Ability FindAttackSpeedBuff(Character p)
        {
            try
            {
                // Inactive children are included, so buffs from components that are not currently
                // enabled can still match.
                Characters.Abilities.AbilityComponent[] acs = p.GetComponentsInChildren<Characters.Abilities.AbilityComponent>(true);
                if (acs == null) return null;
                for (int i = 0; i < acs.Length; i++)
                {
                    Characters.Abilities.Ability a = AbilityOf(acs[i]);
                    if (!(a is Characters.Abilities.CharacterStat.StatBonus)) continue;
                    // A duration within 0.1 of 5 seconds matches; the icon search below allows
                    // 0.5.
                    if (Math.Abs(a.duration - 5f) > 0.1f) continue;
                    var sv = StatOf(a);
                    if (!HasKind(sv, Characters.Stat.Kind.BasicAttackSpeed)) continue;
                    if (_log < 8) { _log++; D.Line("[BERSERK] 攻速 buff 命中：" + a.duration.ToString("F1") + " 秒 / 图标 " + (a.defaultIcon != null ? a.defaultIcon.name : "无")); }
                    return a;
                }
            }
            catch (Exception e) { if (D.Once("berserk_atkbuff_find")) D.Err("[BERSERK] 找攻速 buff 异常: " + e.Message); }
            return null;
        }

        static readonly System.Reflection.FieldInfo _mStatBonusStat =
            typeof(Characters.Abilities.CharacterStat.StatBonus).GetField("_stat", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        // 取某 Ability（StatBonus）的 Values；取不到 = null
        static Characters.Stat.Values StatOf(Characters.Abilities.Ability a)
        {
            // A null result makes HasKind return false, so abilities whose _stat cannot be read
            // never match a Kind test.
            if (a == null || _mStatBonusStat == null) return null;
            var sb = a as Characters.Abilities.CharacterStat.StatBonus;
            if (sb == null) return null;
            try { return _mStatBonusStat.GetValue(sb) as Characters.Stat.Values; } catch { return null; }
        }

        // 目前武器名稱含 Berserker 即為 Berserker（依武器 InstanceID 快取）
        static bool IsBerserker(Character p)
        {
            try
            {
                Characters.Player.WeaponInventory inv = p.playerComponents != null ? p.playerComponents.inventory.weapon : null;
                var w = inv != null ? inv.polymorphOrCurrent : null;
                if (w == null) return false;
                int id = w.GetInstanceID();
                // The name is checked only when the weapon instance changes, and the result is
                // cached in _wBerserker.
                if (id != _wId)
                {
                    _wId = id;
                    GameObject go = w.gameObject;
                    string gn = go != null ? go.name : null;
                    _wBerserker = !string.IsNullOrEmpty(gn) && gn.IndexOf("Berserker", StringComparison.OrdinalIgnoreCase) >= 0;
                }
                return _wBerserker;
            }
            catch { return false; }
        }

        // 對角色身上每個 StatPerLostHealth.Instance 呼叫 UpdateStat
        static void RefreshLostHealthPassives(Character p)
        {
            // If the UpdateStat method was not found, the refresh is skipped and those passives
            // update on their own schedule.
            if (_mLostHealthUpdate == null) return;
            try
            {
                Characters.CharacterAbilityManager mgr = p.ability;
                if (mgr == null) return;
                int refreshed = 0;
                // Every ability instance on the manager is walked, and each StatPerLostHealth
                // instance gets its parameterless UpdateStat call.
                for (int i = 0; i < mgr.Count; i++)
                {
                    Characters.Abilities.IAbilityInstance inst = mgr[i];
                    if (inst is Characters.Abilities.CharacterStat.StatPerLostHealth.Instance)
                    {
                        _mLostHealthUpdate.Invoke(inst, null);
                        refreshed++;
                    }
                }
                if (refreshed > 0 && _log < 6) { _log++; D.Line("[BERSERK] 已补刷「按损失体力加成」× " + refreshed + " 个实例"); }
            }
            catch (Exception e) { if (D.Once("berserk_lostrefresh")) D.Err("[BERSERK] 补刷损失体力加成异常: " + e.Message); }
        }

        // 冷卻圖示借用角色身上其他 StatBonus 的圖示，找不到再按名字找 Sprite
        static void EnsureIcon(Character p)
        {
            // Once a sprite has been set, later calls return immediately, so the search runs at
            // most until the first success.
            if (((Characters.Abilities.Ability)_icon).defaultIcon != null) return;
            try
            {
                Characters.Abilities.AbilityComponent[] acs = p.GetComponentsInChildren<Characters.Abilities.AbilityComponent>(true);
                if (acs != null)
                {
                    // ① 5 秒 StatBonus 且帶 PhysicalAttackDamage
                    Characters.Abilities.Ability best = null;
                    for (int i = 0; i < acs.Length; i++)
                    {
                        Characters.Abilities.Ability a = AbilityOf(acs[i]);
                        if (!(a is Characters.Abilities.CharacterStat.StatBonus)) continue;
                        // Matching allows a duration within 0.5 of 5 seconds, and the first
                        // StatBonus that also carries PhysicalAttackDamage wins.
                        if (Math.Abs(a.duration - 5f) > 0.5f) continue;
                        var sv = StatOf(a);
                        if (!HasKind(sv, Characters.Stat.Kind.PhysicalAttackDamage)) continue;
                        best = a; break;
                    }
                    // ② 任一 5 秒 StatBonus（排除攻速 buff）
                    if (best == null)
                        best = FindByDuration(acs, 5f, true);
                    // ③ 任一 10 秒 StatBonus
                    if (best == null)
                        best = FindByDuration(acs, 10f, false);
                    // The first successful step lends its icon, so a later step runs only when
                    // every earlier one found nothing.
                    if (best != null)
                    {
                        ((Characters.Abilities.Ability)_icon).defaultIcon = best.defaultIcon;
                        if (_log < 6) { _log++; D.Line("[BERSERK] 图标取自 " + best.duration.ToString("F0") + " 秒 StatBonus：" + best.defaultIcon.name + "（" + best.defaultIcon.rect.width.ToString() + "×" + best.defaultIcon.rect.height.ToString() + "）"); }
                        return;
                    }
                }
            }
            catch (Exception e) { if (D.Once("berserk_icon_ab")) D.Err("[BERSERK] 借图标异常: " + e.Message); }
            // ④ 按名字兜底：已載入 Sprite 中名稱含 Berserker 者
            Sprite byName = FindIconByName();
            // This step is reached when no StatBonus icon was found or when the component search
            // threw.
            if (byName != null)
            {
                ((Characters.Abilities.Ability)_icon).defaultIcon = byName;
                if (_log < 6) { _log++; D.Line("[BERSERK] 图标按名字兜底：" + byName.name + "（" + byName.rect.width.ToString() + "×" + byName.rect.height.ToString() + "）"); }
            }
            else if (D.Once("berserk_icon_none")) D.Err("[BERSERK] 没找到可用图标（HUD 不会显示，效果照常）");
        }

        // AbilityComponent → 其 Ability（沒有圖示 = null）
        static Characters.Abilities.Ability AbilityOf(Characters.Abilities.AbilityComponent ac)
        {
            // Abilities without an icon are reported as null, so every icon and buff search here
            // skips them.
            if (ac == null) return null;
            var a = ac.ability as Characters.Abilities.Ability;
            if (a == null || a.defaultIcon == null) return null;
            return a;
        }
        // 找 duration 相符的 StatBonus；excludeAttackSpeed=true 時排除攻速 buff
        static Characters.Abilities.Ability FindByDuration(Characters.Abilities.AbilityComponent[] acs, float duration, bool excludeAttackSpeed)
        {
            // Returns the first StatBonus whose duration is within 0.5 of the target, in component
            // order.
            for (int i = 0; i < acs.Length; i++)
            {
                Characters.Abilities.Ability a = AbilityOf(acs[i]);
                if (!(a is Characters.Abilities.CharacterStat.StatBonus)) continue;
                if (Math.Abs(a.duration - duration) > 0.5f) continue;
                if (excludeAttackSpeed && HasKind(StatOf(a), Characters.Stat.Kind.BasicAttackSpeed)) continue;
                return a;
            }
            return null;
        }
        // Values 中是否含指定的 Stat.Kind
        static bool HasKind(Characters.Stat.Values v, Characters.Stat.Kind kind)
        {
            if (v == null || v.values == null) return false;
            for (int k = 0; k < v.values.Length; k++)
            {
                Characters.Stat.Value val = v.values[k];
                // Matching compares kindIndex with the kind's index, so only the kind is checked;
                // category and value are ignored.
                if (val != null && val.kindIndex == kind.index) return true;
            }
            return false;
        }

        // 已載入 Sprite 中名稱含 Berserker、邊長 24~128 之間、面積最大者
        static Sprite FindIconByName()
        {
            try
            {
                // FindObjectsOfTypeAll also returns loaded assets that are not in any scene, so
                // sprites can be found without being shown.
                UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(typeof(Sprite));
                if (all == null) return null;
                Sprite best = null;
                for (int i = 0; i < all.Length; i++)
                {
                    Sprite s = all[i] as Sprite;
                    if (s == null) continue;
                    string n = s.name;
                    if (string.IsNullOrEmpty(n) || n.IndexOf("Berserker", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // Sprites outside 24 to 128 pixels on either side are skipped.
                    if (s.rect.width > 128f || s.rect.height > 128f || s.rect.width < 24f || s.rect.height < 24f) continue;
                    // Only a strictly larger area replaces the current best, so among equal areas
                    // the first one found is kept.
                    if (best != null && !(s.rect.width * s.rect.height > best.rect.width * best.rect.height)) continue;
                    best = s;
                }
                return best;
            }
            catch { return null; }
        }

        /// <summary>
        /// Static initializers run in textual order, and this field is declared after _values, so
        /// _values is already set when this instance is built. Moving it above _values would pass
        /// null.
        /// </summary>
        static readonly Characters.Abilities.CharacterStat.StatBonus _effect =
            new Characters.Abilities.CharacterStat.StatBonus(_values) { duration = Duration };
        /// <summary>
        /// This 40-second bonus carries a zero MovementSpeed value, and UpdateIcon overwrites its
        /// remaining time with the live cooldown on every call.
        /// </summary>
        static readonly Characters.Abilities.CharacterStat.StatBonus _icon =
            new Characters.Abilities.CharacterStat.StatBonus(_iconValues) { duration = Cooldown, iconFillInversed = true };
    }
}
