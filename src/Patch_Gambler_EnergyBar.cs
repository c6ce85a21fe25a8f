/*
 * Tracks a per-run energy value fed by the Gambler's chip gauge and draws it in the HUD's gauge
 * bar. A Harmony postfix on AddGaugeValue.Run turns each positive chip increment into energy at 10
 * per chip until 100, which switches to a buff phase. OnBoostUsed, called from
 * Patch_Gambler_CritForce, drains 10 per use and returns to charging at zero. A postfix on the
 * passive's UpdateTime stamps lastSeen and pushes the bar each frame, while Tick hands the bar
 * back to the HUD once those updates stop for over three seconds. One static State holds owner,
 * energy and phase, and the ResetGame prefix discards it and also resets other modules' per-run
 * state.
 */
using BepInEx;
using Characters.Abilities.Weapons.Gambler;
using Characters.Operations.Gauge;
using Characters.Gear.Weapons.Gauges;
using HarmonyLib;
using Level;
using System;
using System.Reflection;
using Characters;
using UnityEngine;
using UI;
using UI.Hud;


namespace ZalmeZo
{
    /// <summary>
    /// Gambler 能量 / buff
    ///
    /// 观察 AddGaugeValue::Run 拿到赌徒筹码条的名义增量，只读，不碰战斗判定。
    ///
    /// 阶段：
    ///   ① 积累：每 1 枚筹码 +10 能量
    ///   ② 满 100 → 之后 10 次技能或替换必定大成功（每次施放或替换激活大成功 -10，由 Patch_Gambler_CritForce 调用）
    ///      必定大成功期间筹码能量积累被锁死
    ///
    /// 能量条挂在 UpdateTime 后每帧刷新；接管 HUD 血条下方那条，赌徒不再活跃时交还原版。
    /// </summary>
    internal static class Patch_Gambler_EnergyBar
    {
        /// <summary>
        /// Ten chips fill the bar: an increment of 3 adds 30. EnergyMax / EnergyPerUse gives the 10
        /// buff uses shown in the BIG text and the logs.
        /// </summary>
        internal const float EnergyPerChip = 10f;
        internal const float EnergyMax = 100f;
        // 每次技能或替换激活大成功扣除的能量
        internal const float EnergyPerUse = 10f;

        // ──────────── 状态 ────────────
        private static State _st;
        /// <summary>
        /// Shared counter passed by reference to GamblerChips.Want, which gates every informational
        /// log line in this class.
        /// </summary>
        private static int _log;

        /// <summary>
        /// Seconds without an UpdateTime postfix after which Tick treats the Gambler as inactive
        /// and gives the HUD bar back.
        /// </summary>
        private const float StaleSeconds = 3f;
        /// <summary>
        /// Set once Tick has restored the bar, so it does not restore every tick. ResetPrefix and a
        /// later SyncBar takeover clear it.
        /// </summary>
        private static bool _barDetached;

        private static EnergyGauge _gauge;
        /// <summary>
        /// Set after a failed creation, so EnsureGauge does not retry and log every frame; the bar
        /// then stays stock for the session.
        /// </summary>
        private static bool _gaugeFailed;

        /// <summary>
        /// The HUD's own GaugeBar, read by reflection once and cached. Its gauge field is switched
        /// between the custom gauge and the HUD's gauge.
        /// </summary>
        private static GaugeBar _bar;
        private static FieldInfo _fHudBar;
        private static MethodInfo _mUpdateGauge;
        /// <summary>
        /// Private fields of AddGaugeValue read in AddGaugePostfix. The chip patch is installed
        /// only if both resolve.
        /// </summary>
        private static FieldInfo _fAmount;
        private static FieldInfo _fGaugeWithValue;

        private static readonly Color ChargeColor = new Color(0.66f, 0.38f, 0.96f); // 紫
        private static readonly Color BuffColor   = new Color(1f, 0.82f, 0.28f);    // 金

        // 阶段常量
        private const int PhaseCharging = 0; // 积累中
        /// <summary>
        /// Buff phase: energy no longer grows from chips and only drains through OnBoostUsed.
        /// </summary>
        private const int PhaseBuff = 1;     // 必定大成功

        /// <summary>
        /// owner is the last Character passed to Get. energy stays within 0..100. lastSeen is the
        /// Time.time of the last UpdateTime postfix. lastTextKey caches which text was drawn, so
        /// the string is rebuilt only on change.
        /// </summary>
        private sealed class State
        {
            internal Character owner;
            internal float energy;
            internal int phase;
            internal float lastSeen;
            internal int lastTextKey = -1;
        }

        // ──────────── 安装 ────────────
        internal static void Install(Harmony h)
        {
            try
            {
                Type t = typeof(GamblerPassive.Instance);

                MethodInfo update = AccessTools.Method(t, "UpdateTime", new Type[] { typeof(float) });
                MethodInfo upd = AccessTools.Method(typeof(Patch_Gambler_EnergyBar), "Postfix", new Type[] { t, typeof(float) });
                // Returning here also skips the chip and reset patches, so nothing in this class
                // is hooked when UpdateTime cannot be found.
                if (update == null || upd == null)
                {
                    D.Err("[ENERGY] 找不到 GamblerPassive.Instance::UpdateTime(float) —— 能量条未安装");
                    return;
                }
                h.Patch(update, postfix: new HarmonyMethod(upd));
                D.Line("[ENERGY][PATCHED] GamblerPassive.Instance::UpdateTime（每帧刷能量条 + 心跳）");

                // AddGaugeValue::Run 后读 _amount：赌徒筹码条每次名义增量 N → 能量 +N×10
                {
                    MethodInfo run = AccessTools.Method(typeof(AddGaugeValue), "Run", Type.EmptyTypes);
                    MethodInfo runPost = AccessTools.Method(typeof(Patch_Gambler_EnergyBar), "AddGaugePostfix", new Type[] { typeof(AddGaugeValue) });
                    Type tAdd = typeof(AddGaugeValue);
                    _fAmount = AccessTools.Field(tAdd, "_amount");
                    _fGaugeWithValue = AccessTools.Field(tAdd, "_gaugeWithValue");
                    // All four lookups must succeed, because AddGaugePostfix dereferences both
                    // fields without checking them.
                    if (run != null && runPost != null && _fAmount != null && _fGaugeWithValue != null)
                    {
                        h.Patch(run, postfix: new HarmonyMethod(runPost));
                        D.Line("[ENERGY][PATCHED] AddGaugeValue::Run（筹码 +N 名义增量 → 能量 +" + EnergyPerChip
                               + "N / 满 " + EnergyMax + " → 每次技能或替换 -" + EnergyPerUse
                               + "，共 " + (int)(EnergyMax / EnergyPerUse) + " 次必定大成功）");
                    }
                    else
                        D.Err("[ENERGY] AddGaugeValue::Run 或 _amount/_gaugeWithValue 缺失 —— 筹码满 7 枚后能量会卡在 70");
                }
                

                // 新的一局 / 回城（LevelManager.ResetGame）→ 能量清零；lastTextKey 重置让首帧必重绘。
                // 换章节 / Boss 二阶段换实例 **不**清零——换实例的续接在 Get() 里处理
                {
                    // Both ResetGame overloads get the same prefix, and either one alone is
                    // enough. A second run finds _st already null, so energy is cleared only once.
                    MethodInfo a = AccessTools.Method(typeof(LevelManager), "ResetGame", Type.EmptyTypes);
                    MethodInfo b = AccessTools.Method(typeof(LevelManager), "ResetGame", new Type[] { typeof(Chapter.Type) });
                    MethodInfo pre = AccessTools.Method(typeof(Patch_Gambler_EnergyBar), "ResetPrefix");
                    int n = 0;
                    if (a != null && pre != null) { h.Patch(a, prefix: new HarmonyMethod(pre)); n++; }
                    if (b != null && pre != null) { h.Patch(b, prefix: new HarmonyMethod(pre)); n++; }
                    if (n > 0) D.Line("[ENERGY][PATCHED] LevelManager::ResetGame ×" + n + "（新的一局/回城 → 能量清零；换章节 / Boss 二阶段不清）");
                    else D.Err("[ENERGY] 找不到 Level.LevelManager::ResetGame —— 新开一局会沿用上一局能量");
                }
            }
            catch (Exception e) { D.Err("[ENERGY] 安装失败: " + e); }
        }

        private static void ResetPrefix()
        {
            try
            {
                // 新开一局：其他模块的每局状态也在这里清零，放赌徒分支之前
                UpgradeBigEaterMod.OnNewRun();
                UpgradeLastPresentMod.OnNewRun();
                Patch_Thief_Wallet.OnNewRun();
                BoneLossAttackBonus.OnNewRun();
                if (_st == null) return; // 还没进过赌徒局 → 无事可做
                D.Line("[ENERGY] 新的一局 / 回城（LevelManager.ResetGame）→ 能量清零（原 " + ((int)_st.energy) + "/" + (int)EnergyMax + "）");
                _st = null;             // 重建时 lastTextKey=-1 → 首帧重绘
                // Clearing the flag lets Tick detach the bar again for the next run.
                _barDetached = false;
            }
            catch (Exception e)
            {
                if (D.Once("energy_reset")) D.Err("[ENERGY] ResetPrefix 异常: " + e);
            }
        }

        // ──────────── 主逻辑（挂在 UpdateTime 后）────────────
        private static void Postfix(GamblerPassive.Instance __instance, float __0)
        {
            try
            {
                if (__instance == null) return;
                Character owner = __instance.owner;
                if (owner == null) return;
                State st = Get(owner);
                // Refreshing lastSeen every frame keeps Tick from treating the Gambler as gone.
                st.lastSeen = Time.time;
                SyncBar(st);
            }
            catch (Exception e)
            {
                if (D.Once("energy_post")) D.Err("[ENERGY] Postfix 异常: " + e);
            }
        }

        private static void AddGaugePostfix(AddGaugeValue __instance)
        {
            try
            {
                if (__instance == null) return;
                // The field is unboxed as float, so it must hold a float or the cast throws into
                // the catch below.
                float amount = (float)_fAmount.GetValue(__instance);
                if (amount <= 0f) return;                              // 0 / 负增量不算
                ValueGauge gauge = _fGaugeWithValue.GetValue(__instance) as ValueGauge;
                if (gauge == null) return;
                Character c = gauge.GetComponentInParent<Character>();
                if (c == null) return;
                // Only the chip gauge of the character that owns this gauge counts. AddGaugeValue
                // runs on any other gauge are ignored.
                if (!ReferenceEquals(GamblerChips.Of(c), gauge)) return; // 只管赌徒 chips 条
                // The cast truncates, so an increment of 1.9 counts as one chip.
                OnChipsGained(c, (int)amount);
            }
            catch (Exception e)
            {
                if (D.Once("energy_gain")) D.Err("[ENERGY] 筹码增量异常: " + e);
            }
        }

        // ──────────── 能量增量 ────────────
        // 每枚新筹码 +10；满 100 进入必定大成功阶段，期间不再累加
        internal static void OnChipsGained(Character owner, int amount)
        {
            if (owner == null || amount <= 0) return;
            State st = Get(owner);
            // Chips gained during the buff phase are dropped, not banked for later.
            if (st.phase != PhaseCharging) return;             // 必定大成功期间不累加
            // For example, energy 90 plus 3 chips gives 120. That is clamped to 100 and switches
            // to the buff phase, and the surplus 20 is lost.
            st.energy += amount * EnergyPerChip;
            if (st.energy >= EnergyMax)
            {
                st.energy = EnergyMax;
                st.phase = PhaseBuff;
                if (GamblerChips.Want(ref _log, 12))
                    D.Line("[ENERGY] 能量满 " + EnergyMax + " → 之后 " + (int)(EnergyMax / EnergyPerUse) + " 次技能/替换必定大成功");
            }
            else if (GamblerChips.Want(ref _log, 12))
                D.Line("[ENERGY] 获得 " + amount + " 枚筹码 → 能量 " + ((int)st.energy) + "/" + (int)EnergyMax);
        }

        // ──────────── 必定大成功激活时扣能量。由 Patch_Gambler_CritForce 调用 ────────────
        internal static void OnBoostUsed(Character owner)
        {
            try
            {
                // Find never creates state, so a boost before any Gambler frame, or one by a
                // different owner, does nothing.
                State st = Find(owner);
                if (st == null || st.phase != PhaseBuff) return;
                st.energy -= EnergyPerUse;
                // From 100, ten uses step down through 90…10 to 0. The 0.01 margin absorbs float
                // drift, so the tenth use always ends the phase.
                if (st.energy <= 0.01f)
                {
                    st.energy = 0f;
                    st.phase = PhaseCharging;
                    if (GamblerChips.Want(ref _log, 12))
                        D.Line("[ENERGY] 充能用尽 → 退出必定大成功，重新积累筹码能量");
                }
            }
            catch (Exception e)
            {
                if (D.Once("energy_used")) D.Err("[ENERGY] OnBoostUsed 异常: " + e);
            }
        }

        private static void SyncBar(State st)
        {
            // Without the HUD bar nothing is drawn. The gauge is created only after the bar is
            // found.
            if (!EnsureBar()) return;
            EnsureGauge();
            if (_gauge == null) return;

            bool buff = st.phase == PhaseBuff;
            // In the buff phase the fill shrinks as uses are spent: 70 energy fills 70%.
            float pct = Mathf.Clamp01(st.energy / EnergyMax); // BIG 阶段随消耗缩回
            Color col = buff ? BuffColor : ChargeColor;

            // The key joins phase and whole energy: charging at 70 gives 70, buff at 70 gives
            // 100070. A change in either redraws the text, and a lastTextKey of -1 forces the
            // first draw.
            int key = (buff ? 100000 : 0) + (int)st.energy;
            if (key != st.lastTextKey)
            {
                st.lastTextKey = key;
                if (buff)
                {
                    // 剩余必定大成功次数 = ceil(energy / 10)
                    int left = Mathf.CeilToInt(st.energy / EnergyPerUse);
                    _gauge.SetText("BIG " + left + " / " + (int)(EnergyMax / EnergyPerUse));
                }
                else
                    _gauge.SetText(((int)st.energy) + " / " + (int)EnergyMax);
            }

            _gauge.Render(pct, col);

            // If the HUD has put its own gauge back, this takes the bar over again each frame and
            // clears _barDetached so Tick can restore later.
            if (!ReferenceEquals(_bar.gauge, _gauge))
            {
                _bar.gauge = _gauge;      // 接管原版条（不动原版 ValueGauge）
                _barDetached = false;
                if (GamblerChips.Want(ref _log, 12))
                    D.Line("[ENERGY] 能量条已接管 HUD 武器能量条（血条下方那条）");
            }
        }

        private static bool EnsureBar()
        {
            // Once found, the cached bar is reused without reading the HUD again.
            if (_bar != null) return true;
            try
            {
                var sc = Scenes.Scene<Scenes.GameBase>.instance;
                if (sc == null) return false;
                var ui = sc.uiManager;
                if (ui == null) return false;
                var hdu = ui.headupDisplay;
                if (hdu == null) return false;
                if (_fHudBar == null) _fHudBar = AccessTools.Field(typeof(HeadupDisplay), "_gaugeBar");
                if (_fHudBar == null) return false;
                _bar = _fHudBar.GetValue(hdu) as GaugeBar;
                return _bar != null;
            }
            catch (Exception e)
            {
                if (D.Once("energy_bar")) D.Err("[ENERGY] 取 GaugeBar 异常: " + e);
                return false;
            }
        }

        private static void EnsureGauge()
        {
            // Returns at once when the gauge exists or creation has failed, so this is cheap to
            // call every frame.
            if (_gauge != null || _gaugeFailed) return;
            try
            {
                // The object is created inactive so the component's Awake and OnEnable wait until
                // the GaugeInfo fields and maxValue are set. It is hidden and survives scene
                // loads.
                var go = new GameObject("[MOD] GamblerEnergyGauge");
                go.SetActive(false);
                go.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(go);

                var g = go.AddComponent<EnergyGauge>();
                FillGaugeInfo(g, "_baseBarGaugeColor");
                FillGaugeInfo(g, "_scoundBarGaugeColor");
                g.maxValue = EnergyMax;
                go.SetActive(true);

                g.Render(0f, ChargeColor);
                g.SetText("0 / " + (int)EnergyMax);
                _gauge = g;
                D.Line("[ENERGY] 已创建能量条 gauge（接管原版 GaugeBar：血条下方那条）");
            }
            catch (Exception e)
            {
                _gaugeFailed = true;
                D.Err("[ENERGY] 创建能量条 gauge 失败: " + e);
            }
        }

        /// <summary>
        /// Puts a default-constructed Gauge.GaugeInfo into a base ValueGauge field only when that
        /// field is still null. A field found already set is left as it is.
        /// </summary>
        private static void FillGaugeInfo(EnergyGauge g, string field)
        {
            try
            {
                var f = AccessTools.Field(typeof(ValueGauge), field);
                if (f == null || f.GetValue(g) != null) return;
                f.SetValue(g, Activator.CreateInstance(typeof(Gauge.GaugeInfo)));
            }
            catch (Exception e)
            {
                if (D.Once("energy_gaugeinfo")) D.Err("[ENERGY] 补 GaugeInfo 异常: " + e);
            }
        }

        private static void RestoreBar()
        {
            // Nothing to restore if the gauge or bar was never set up. The reference check below
            // also skips the case where the HUD already owns the bar.
            if (_gauge == null || _bar == null) return;
            try
            {
                if (!ReferenceEquals(_bar.gauge, _gauge)) return;
                var sc = Scenes.Scene<Scenes.GameBase>.instance;
                var hdu = (sc != null && sc.uiManager != null) ? sc.uiManager.headupDisplay : null;
                // Calling the HUD's UpdateGauge lets it reassign its own gauge. If that is not
                // possible, the bar is emptied rather than left showing stale energy.
                if (_mUpdateGauge == null) _mUpdateGauge = AccessTools.Method(typeof(HeadupDisplay), "UpdateGauge");
                if (hdu != null && _mUpdateGauge != null) _mUpdateGauge.Invoke(hdu, null);
                else _bar.gauge = null;
                if (GamblerChips.Want(ref _log, 12))
                    D.Line("[ENERGY] 已离开赌徒 → 能量条交还原版 HUD");
            }
            catch (Exception e) { GearMod.TickError("GamblerEnergy", e); }
        }

        // ──────────── 供 Patch_Gambler_DRE 判断 ────────────
        internal static bool IsBuffActive(Character c)
        {
            // Gives the same ownership rule as OnBoostUsed, so a different character reports no
            // buff.
            State st = Find(c);
            return st != null && st.phase == PhaseBuff;
        }

        // ──────────── 心跳 ────────────
        internal static void Tick()
        {
            // Does nothing before any Gambler state exists, and does nothing again once the bar
            // has been handed back.
            if (_st == null || _barDetached) return;
            if (Time.time - _st.lastSeen <= StaleSeconds) return;
            _barDetached = true;
            RestoreBar();
        }

        // ──────────── 工具 ────────────
        private static State Get(Character c)
        {
            // Created lazily on the first Gambler frame or chip gain, with lastSeen set so that
            // Tick does not detach at once.
            if (_st == null)
            {
                _st = new State();
                _st.lastTextKey = -1;
                _st.lastSeen = Time.time;
            }
            // A new Character instance keeps the current energy and phase. Only the text cache is
            // reset, so the bar redraws for the new owner.
            if (!ReferenceEquals(_st.owner, c))
            {
                // 玩家实例换了（换章节 / Boss 二阶段）：续接能量，别清零
                //（新一局 / 回城的清零在 ResetGame Prefix 里；这里只管实例切换）
                if (_st.energy > 0f && GamblerChips.Want(ref _log, 16))
                    D.Line("[ENERGY] 玩家实例重建 → 能量沿用 " + ((int)_st.energy) + "/" + (int)EnergyMax + "（换章节 / Boss 二阶段不再清零）");
                _st.owner = c;
                _st.lastTextKey = -1;
            }
            return _st;
        }

        private static State Find(Character c)
        {
            if (_st == null) return null;
            // Character is a Unity component, so == null is also true for a destroyed owner. After
            // the player is destroyed, any caller gets the state until Get rebinds it.
            if (_st.owner == null) return _st;          // 长命实例，沿用
            if (!ReferenceEquals(_st.owner, c)) return null;
            return _st;
        }

        // ──────────── 自建只读能量条 ────────────
        internal sealed class EnergyGauge : ValueGauge
        {
            /// <summary>
            /// Read-only values that the HUD's GaugeBar pulls through the overridden properties.
            /// Render and SetText are the only writers.
            /// </summary>
            private float _pct;
            private string _text = "";
            private Color _col = new Color(0.66f, 0.38f, 0.96f);

            public override float gaugePercent { get { return _pct; } }
            public override string displayText { get { return _text; } }
            public override Color barColor { get { return _col; } }

            internal void Render(float pct, Color col)
            {
                // Clamped again here, so callers other than SyncBar cannot push the fill outside
                // 0..1.
                _pct = pct < 0f ? 0f : (pct > 1f ? 1f : pct);
                _col = col;
                // defaultBarColor is updated along with barColor, so the base gauge's default
                // colour follows the current phase colour as well.
                defaultBarColor = col;
            }

            internal void SetText(string text) { _text = text; }
        }
    }
}
