/*
 * Adds two rows to the pause menu's settings panel: an on/off switch for the whole mod and a
 * three-step monster health row. Init reads the switch from the BepInEx config, and
 * InstallSettingsRow hooks the panel's Awake. After each Awake, AfterSettingsAwake clones the
 * _showTimer row, strips its localizers, fills in texts, value and callback, and stacks the copies
 * below two reset buttons. Choosing a value on the switch row goes through Set, which saves the
 * config and calls Plugin.ApplyToggle only when the state really changes. The static fields hold
 * the rows built for the latest panel, so a later Awake can tell whether they still belong to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UI.Pause;
using UnityEngine;
using UnityEngine.UI;

namespace ZalmeZo
{
    /// <summary>
    /// MOD 总开关。
    ///
    /// 开（默认）：全部改动生效。
    /// 关：所有补丁不生效 —— 游戏回到原版。
    ///
    /// 入口：
    ///   ① 配置文件里的 ModEnabled（启动时读取）；
    ///   ② 暂停菜单 → 设置 → 「MOD 总开关」滑动行：克隆 _showTimer 那一行，
    ///      挂在暂停设置面板 UI.Pause.Settings 上（Harmony 挂 Awake postfix），
    ///      位置按 _resetData / _resetCutsceneData 两个按钮的行距往下排；
    ///      另有一行「怪物血量」档位。
    /// 克隆行里的本地化组件会被移除，防止文字被改回。
    /// </summary>
    internal static class ModToggle
    {
        /// <summary>
        /// Section and Key together name the config entry, so renaming either makes Bind create a
        /// fresh entry with the default true.
        /// </summary>
        private const string Section = "全局";
        private const string Key = "ModEnabled";

        /// <summary>MOD 总开关行的显示文字。</summary>
        internal const string Label = "MOD 总开关";

        /// <summary>怪物血量档位行的显示文字。</summary>
        internal const string HpLabel = "怪物血量";

        /// <summary>
        /// Stays null if Bind threw, and Set then skips writing and saving.
        /// </summary>
        private static ConfigEntry<bool> _entry;
        private static GameObject _row;      // 克隆出来的「MOD 总开关」设置行
        private static TMP_Text _rowLabel;   // 行标签（「MOD 总开关」）TMP_Text
        private static Selection _rowSel;    // 行的滑动选择组件

        private static GameObject _hpRow;    // 克隆出来的「怪物血量」设置行
        private static TMP_Text _hpLabel;    // 「怪物血量」行标 TMP_Text
        private static Selection _hpSel;     // 「怪物血量」行滑动选择组件

        /// <summary>
        /// One counter shared by Set, StripLocalizers, CreateRow and PlaceBelow, so after three
        /// failures in total those places stop logging.
        /// </summary>
        private static int _errLog;          // 日志限流
        private static int _awakeLog;        // Settings::Awake 日志计数（只记前 5 次）

        /// <summary>
        /// Starts true, so code that reads it before Init runs, or after a failed bind, sees the
        /// mod as on.
        /// </summary>
        internal static bool On { get; private set; } = true; // 当前是否开启

        /// <summary>
        /// 绑定配置项并读出当前值。绑定失败时按「开」处理。
        /// </summary>
        internal static void Init(ConfigFile config)
        {
            try
            {
                // The default true applies only when the config file has no value for this key
                // yet.
                _entry = config.Bind(Section, Key, true,
                    "本 MOD 总开关（头骨加强）。关 = 所有改动都不生效，游戏回到原版；开 = 全部生效。\n" +
                    "也可以在游戏内 暂停菜单 → 设置 → 「MOD 总开关」里切换（切换立即生效，\n" +
                    "改配置文件则需要重启游戏才读到）。");
                // Read once here, so later edits to the file are not picked up until the next
                // Init.
                On = _entry.Value;
            }
            catch (Exception e)
            {
                On = true;// 绑定 cfg 项失败：按开处理
                D.Err("[MOD开关] 配置绑定失败（按开处理）：" + e.Message);
            }
        }

        // ============================================================
        //  切换入口
        // ============================================================

        /// <summary>
        /// 切换总开关：写入配置并保存，状态真正改变时调用 Plugin.ApplyToggle，立即生效。
        /// </summary>
        internal static void Set(bool on)
        {
            // 写入配置并保存
            try
            { if (_entry != null) _entry.Value = on; _entry?.ConfigFile.Save(); }
            catch (Exception e) { if (_errLog++ < 3) D.Err("[MOD开关] 写入配置失败：" + e.Message); }

            // 状态没变就不重复应用
            if (on == On)
            {
                // The config was already written above, so a repeated choice still saves the file
                // but skips ApplyToggle.
                D.Line("[MOD开关] 设置里点了「" + (on ? "开" : "关") + "」，但当前已经是这个状态 —— 无需切换");
                return;
            }
            // On is updated before ApplyToggle runs, so anything that reads On during that call
            // already sees the new state.
            On = on;

            Plugin.ApplyToggle(on);
            D.Line("[MOD开关] 设置里切换 → " + (on ? "开" : "关") + "（已" + (on ? "重新挂上全部补丁" : "卸下全部补丁")
                 + "，立即生效）");
        }

        // ============================================================
        //  暂停设置面板里的设置行
        // ============================================================

        /// <summary>给 UI.Pause.Settings.Awake 挂 postfix，用来加入设置行。</summary>
        internal static void InstallSettingsRow(Harmony h)
        {
            try
            {
                // Awake is looked up by name through AccessTools because it is not called from
                // this code directly, and a null result stops the install instead of throwing in
                // Patch.
                var awake = AccessTools.Method(typeof(Settings), "Awake");// 设置面板：void Awake()
                var postAfterAwake = AccessTools.Method(typeof(ModToggle), nameof(AfterSettingsAwake));
                if (awake == null || postAfterAwake == null)
                {
                    D.Err("[MOD开关] 找不到 UI.Pause.Settings::Awake —— 设置里的开关行未安装");
                    return;
                }
                // The postfix runs after every Awake of any Settings instance, which is why
                // AfterSettingsAwake checks whether its rows already belong to that instance.
                h.Patch(awake, postfix: new HarmonyMethod(postAfterAwake));
                D.Line("[MOD开关][PATCHED] UI.Pause.Settings::Awake（暂停菜单里的「MOD 总开关」行）");
            }
            catch (Exception e) { D.Err("[MOD开关] 设置面板挂载失败：" + e); }
        }

        // ============================================================
        //  递归清理克隆体带的本地化组件
        //  TextLocalizer / TextLocalizerByMode 会把 text 写回成原来的本地化文字。
        //  Destroy 它们 → 文字保留我们设置的内容。
        // ============================================================

        /// <summary>递归移除克隆行里的本地化组件。</summary>
        private static void StripLocalizers(GameObject row)
        {
            try
            {
                // Passing true includes inactive children, so localizers on hidden parts of the
                // clone are removed too.
                var mbs = row.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = 0; i < mbs.Length; i++)
                {
                    var mb = mbs[i];
                    if (mb == null) continue;
                    // Matching is by the exact runtime type name, so a component of a subclass
                    // with a different name is not removed.
                    string tn = mb.GetType().Name;   // 取真实类型名
                    if (tn == "TextLocalizer" || tn == "TextLocalizerByMode")
                        UnityEngine.Object.Destroy(mb);
                }
            }
            catch (Exception e) { if (_errLog++ < 3) D.Err("[MOD开关] 清理本地化组件失败：" + e.Message); }
        }

        /// <summary>
        /// 设置面板 Awake 之后：两行都已挂在这个面板下就不动；否则销毁旧行，
        /// 以 _showTimer 为模板补建缺少的「MOD 总开关」/「怪物血量」行，
        /// 位置按 _resetData 与 _resetCutsceneData 的行距往下排。
        /// </summary>
        private static void AfterSettingsAwake(Settings __instance)
        {
            try
            {
                if (__instance == null) return;
                bool okLock = Alive(_row, __instance);
                bool okHp = Alive(_hpRow, __instance);
                if (okLock && okHp) return; // 两行都在：不重复
                if (_awakeLog < 5) { _awakeLog++; D.Line("[MOD开关] Settings::Awake #" + _awakeLog + "（面板 id=" + __instance.GetInstanceID() + " / 总开关行=" + okLock + " / 怪物血量行=" + okHp + "）→ 补建缺少的行"); }

                // 行不在这个面板下 → 销毁旧的，重新建
                if (!okLock) { if (_row != null && _row.transform != null) UnityEngine.Object.Destroy(_row); _row = null; }
                // A stored row that is missing from this panel is destroyed and its reference
                // cleared before a replacement is built, so only one live copy of each row is
                // kept.
                if (!okHp) { if (_hpRow != null && _hpRow.transform != null) UnityEngine.Object.Destroy(_hpRow); _hpRow = null; }

                // _showTimer, _resetData and _resetCutsceneData are read through reflection, and a
                // missing one (null) stops the build with a logged error.
                Selection template = Field<Selection>(__instance, "_showTimer");
                if (template == null) { D.Err("[MOD开关] 设置行模板 _showTimer 找不到，开关无法显示"); return; }
                Button resetData = Field<Button>(__instance, "_resetData");
                Button resetCutscene = Field<Button>(__instance, "_resetCutsceneData");
                if (resetData == null || resetCutscene == null) { D.Err("[MOD开关] 左栏锚点按钮（_resetData / _resetCutsceneData）找不到，开关无法定位"); return; }
                RectTransform rt1 = resetData.GetComponent<RectTransform>();
                RectTransform rt2 = resetCutscene.GetComponent<RectTransform>();
                if (rt1 == null || rt2 == null) return;
                // Vertical step between the two buttons in world space. If _resetData is at y=500
                // and _resetCutsceneData at y=440, rowH is -60, so each further step goes 60 units
                // down.
                float rowH = rt2.position.y - rt1.position.y;

                if (!okLock)
                {
                    // The index maps to the [off, on] order from OffOnTexts: On gives 1, and the
                    // callback treats only index 1 as on.
                    if (CreateRow(__instance, template, "ModToggleRow", Label, OffOnTexts(), On ? 1 : 0,
                        v => Set(v == 1), resetData, rt1, rt2, rowH, 1,
                        out GameObject r, out TMP_Text dlbl, out Selection s))
                    {
                        _row = r; _rowLabel = dlbl; _rowSel = s;
                        RectTransform rowRt = r.GetComponent<RectTransform>();
                        D.Line("[MOD开关] 暂停设置里已加入「MOD 总开关」行（当前 = " + (On ? "开" : "关") + "，切换立即生效" + (rowRt != null ? "，位置 " + rowRt.position.x.ToString("0") + "," + rowRt.position.y.ToString("0") : "") + "）");
                    }
                }
                if (!okHp)
                {
                    // If the switch row exists under this panel, the health row goes two steps
                    // below the second button. Otherwise it takes the first slot.
                    int hpSteps = Alive(_row, __instance) ? 2 : 1;
                    // This overload passes hpRow=true, so the row's ModToggleRowSync restores the
                    // health label and gear index rather than the switch state.
                    if (CreateRow(__instance, template, "ModHpRow", HpLabel, HpTexts(), HpIndex,
                        v => MonsterHealthMod.SetGearIndex(v), resetData, rt1, rt2, rowH, hpSteps, true,
                        out GameObject r2, out TMP_Text hlbl, out Selection hs2))
                    {
                        _hpRow = r2; _hpLabel = hlbl; _hpSel = hs2;
                        D.Line("[MOD开关] 暂停设置里已加入「怪物血量」行（当前 = " + HpTexts()[HpIndex] + "，切换立即生效）");
                    }
                }
            }
            catch (Exception e) { D.Err("[MOD开关] 设置行生成失败：" + e); }
        }

        /// <summary>行是否已挂在这个设置面板实例下</summary>
        private static bool Alive(GameObject row, Settings inst)
        {
            // Unity's overloaded == makes a destroyed row compare equal to null, so a row that
            // died with an older panel counts as not alive, just like one parented elsewhere.
            return row != null && row.transform != null && inst != null && row.transform.parent == inst.transform;
        }

        /// <summary>
        /// 克隆 _showTimer 行，移除本地化组件，设置选项文字、当前值、回调和标签，
        /// 再按 steps 个行距放到锚点下方，并挂上 ModToggleRowSync。
        /// </summary>
        private static bool CreateRow(Settings inst, Selection template, string name, string labelText,
            List<string> texts, int value, Action<int> onChanged,
            Button anchor1, RectTransform a1, RectTransform a2, float rowH, int steps,
            out GameObject rowOut, out TMP_Text labelOut, out Selection selOut)
        { return CreateRow(inst, template, name, labelText, texts, value, onChanged, anchor1, a1, a2, rowH, steps, false, out rowOut, out labelOut, out selOut); }

        /// <summary>
        /// Returns false and leaves all outputs null when the clone lacks a Selection or anything
        /// throws. A partly built row is destroyed in both cases.
        /// </summary>
        private static bool CreateRow(Settings inst, Selection template, string name, string labelText,
            List<string> texts, int value, Action<int> onChanged,
            Button anchor1, RectTransform a1, RectTransform a2, float rowH, int steps, bool hpRow,
            out GameObject rowOut, out TMP_Text labelOut, out Selection selOut)
        {
            rowOut = null; labelOut = null; selOut = null;
            GameObject row = null;
            try
            {
                // worldPositionStays is false, and parenting to the panel's own transform is what
                // Alive later checks.
                row = UnityEngine.Object.Instantiate(template.gameObject, inst.transform, false);
                row.name = name;
                StripLocalizers(row);   // 先移除内置本地化器（防 text 被回写）
                if (!row.activeSelf) row.SetActive(true);

                var sel = row.GetComponent<Selection>();
                if (sel == null) { D.Err("[MOD开关] 克隆出来的行没有 Selection 组件（" + name + "）"); UnityEngine.Object.Destroy(row); return false; }
                // The label is chosen before any text is replaced, so whichever text in the
                // template is longest receives labelText.
                TMP_Text label = LongestLabel(row.transform);
                // 夹 value 做索引越界保护
                if (value < 0) value = 0;
                // Clamps the index. With three texts, 5 becomes 2 and -1 becomes 0. An empty list
                // still ends at -1.
                if (value >= texts.Count) value = texts.Count - 1;
                // SetTexts + SetValueWithoutNotify —— 初始化时不触发回调
                sel.SetTexts(texts);
                // Set without notify so the initial value does not call onChanged, which for the
                // switch row would run Set.
                sel.SetValueWithoutNotify(value);
                // The callback is attached only after the initial value is set, and it is added to
                // whatever handlers the clone already carries.
                sel.onValueChanged += onChanged;

                // 设置行标签（行中文字最长的 TMP_Text）
                if (label != null) label.text = labelText;

                // Placement runs after the label text is set but does not depend on it, since it
                // only moves the row by the label's current position.
                PlaceBelow(row, label, anchor1, a1, a2, rowH, steps);
                try
                {
                    // Attached last. A failure here keeps the row but it will not resync its label
                    // and value when re-enabled.
                    var sync = row.AddComponent<ModToggleRowSync>();
                    sync.label = label; sync.sel = sel; sync.hpRow = hpRow;
                }
                catch (Exception e) { if (_errLog++ < 3) D.Err("[MOD开关] 行同步组件挂载失败：" + e.Message); }
                rowOut = row; labelOut = label; selOut = sel;
                return true;
            }
            catch (Exception e) { D.Err("[MOD开关] 生成设置行失败（" + name + "）：" + e); if (row != null) UnityEngine.Object.Destroy(row); return false; }
        }

        /// <summary>当前怪物血量档位的索引（0..2），对应倍率 1 / 2 / 3</summary>
        private static int HpIndex
        {
            get
            {
                // A null Scale counts as 1. The value is clamped to 1..3 before the shift, so a
                // Scale of 5 gives index 2 ("×3") and 0 gives index 0.
                int v = MonsterHealthMod.Scale != null ? MonsterHealthMod.Scale.Value : 1;
                if (v < 1) v = 1; if (v > 3) v = 3;
                return v - 1;
            }
        }

        /// <summary>「怪物血量」档位文字</summary>
        private static List<string> HpTexts()
        {
            return new List<string>() { "原版", "×2", "×3" };
        }

        /// <summary>
        /// 把行移到锚点下方 steps 个行距处；能找到双方标签时按标签对齐 x，否则直接用锚点 x。
        /// </summary>
        private static void PlaceBelow(GameObject row, TMP_Text label, Button anchor, RectTransform a1, RectTransform a2, float rowH, int steps)
        {
            try
            {
                RectTransform rowRt = row.GetComponent<RectTransform>();
                if (rowRt == null) return;
                RectTransform labelRt = label != null ? label.GetComponent<RectTransform>() : null;
                // 锚点所在面板里文字最长的标签，用来对齐 x
                TMP_Text anchorLabel = LongestLabel(anchor.transform.parent);
                RectTransform anchorLabelRt = anchorLabel != null ? anchorLabel.GetComponent<RectTransform>() : null;
                // Values below 1 are raised to 1, so the row never lands on or above the second
                // anchor button.
                if (steps < 1) steps = 1;

                // 目标 y = 第二个锚点再往下 steps 个行距
                float targetY = a2.position.y + rowH * steps;

                // Shifting the whole row by the label's offset moves the label to the anchor
                // label's x and to targetY, and the rest of the row keeps its layout around it.
                if (labelRt != null && anchorLabelRt != null)
                {
                    // 平移量：x 对齐锚点标签，y 对齐目标行
                    var delta = new Vector3(anchorLabelRt.position.x - labelRt.position.x, targetY - labelRt.position.y, 0f);
                    rowRt.position += delta;
                }
                else
                {
                    // 找不到标签：直接放到锚点 x、目标 y
                    rowRt.position = new Vector3(a2.position.x, targetY, a2.position.z);
                }
            }
            catch (Exception e) { if (_errLog++ < 3) D.Err("[MOD开关] 开关行定位失败：" + e.Message); }
        }

        /// <summary>返回 parent 下文字最长的 TMP_Text；没有则返回 null。</summary>
        private static TMP_Text LongestLabel(Transform parent)
        {
            if (parent == null) return null;
            TMP_Text best = null;
            var tmps = parent.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < tmps.Length; i++)
            {
                var t = tmps[i]; if (t == null) continue;
                int len = t.text != null ? t.text.Length : 0;
                int bl = best != null && best.text != null ? best.text.Length : -1;
                // Only a strictly longer text replaces the current best, so on a tie the first one
                // found wins. A text that is null counts as length 0, so the first element can
                // still be picked.
                if (best == null || len > bl) best = t;
            }
            return best;
        }

        /// <summary>
        /// 开关选项文字，顺序 [关, 开]；优先取游戏的本地化文字，取不到用内置文字。
        /// </summary>
        private static List<string> OffOnTexts()
        {
            try
            {
                // Both keys are fetched in one call, and fewer than two results fall back to the
                // built-in pair so the [off, on] indexing stays valid.
                var arr = GameResources.Localization.GetLocalizedStrings("label/pause/settings/off", "label/pause/settings/on");
                if (arr != null && arr.Length >= 2) return new List<string>(arr);
            }
            catch { /* 取不到就用内置文字 */ }
            return new List<string> { "关", "开" };
        }

        private static T Field<T>(object inst, string name) where T : class
        {
            try
            {
                var f = AccessTools.Field(inst.GetType(), name);
                // A missing field, a value of another type, or any reflection error all give null,
                // which the callers check.
                return f != null ? f.GetValue(inst) as T : null;
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// 设置行每次启用时校正标签文字和当前值。
    /// </summary>
    internal sealed class ModToggleRowSync : MonoBehaviour
    {
        internal TMP_Text label;
        internal Selection sel;
        internal bool hpRow; // false = MOD 总开关 / true = 怪物血量
        private static int _err;
        /// <summary>
        /// Runs each time the row becomes active, so text and value match the current On state and
        /// gear index even if they changed while the panel was hidden. No callback fires during
        /// this.
        /// </summary>
        private void OnEnable()
        {
            try
            {
                if (label != null) label.text = hpRow ? "怪物血量" : "MOD 总开关";
                if (sel != null) sel.SetValueWithoutNotify(hpRow ? MonsterHealthMod.GearIndex : (ModToggle.On ? 1 : 0));
            }
            catch (Exception e) { if (_err++ < 3) D.Err("[MOD开关] 行 OnEnable 校正失败：" + e.Message); }
        }
    }
}
