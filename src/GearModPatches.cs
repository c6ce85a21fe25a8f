/*
 * Harmony patches that link GearMod and its modules to game events. Around ItemInventory.EquipAt
 * the prefix rewrites the item's fields and the postfix registers its buffs; Item.OnDropped
 * detaches them again. PoolObject.Spawn marks Bible projectiles, registers cursed-ember and
 * feather spawns, and AttachAbility.Run applies the Bible slow to targets of marked operations.
 * Health.TakeDamage feeds several damage hooks and a Diag line. The InstantAttack patch opens a
 * window, counted by GenieMinionCritFx._depth, in which any damage taken is treated as minion
 * damage; critical hits in it replay the player's critical effect.
 */
using System;
using System.Reflection;
using Characters;
using Characters.Gear.Items;
using Characters.Operations;
using Characters.Operations.Attack;
using Characters.Player;
using HarmonyLib;
using UnityEngine;

namespace ZalmeZo
{
    // 装备物品时应用配置的字段覆盖，并挂上状态
    [HarmonyPatch(typeof(ItemInventory), nameof(ItemInventory.EquipAt))]
    static class Patch_ItemInventory_EquipAt
    {
        // 装上之前应用配置
        [HarmonyPrefix]
        static void Prefix(Item item)
        {
            // Runs before EquipAt itself, so the field rewrites are in place before the original
            // method runs.
            try
            {
                if (item == null) return;
                if (GearMod.Enabled == null || !GearMod.Enabled.Value) return;
                GearMod.ApplyFieldOverrides(item);
            }
            catch (Exception e)
            {
                // Exceptions are reported with their full text and swallowed, so the original
                // EquipAt still runs.
                D.Err("EquipAt Prefix 异常：\n" + e);
            }
        }

        [HarmonyPostfix]
        static void Postfix(Item item)
        {
            // After EquipAt: registers the rule's buffs and refreshes the switches, guarded the
            // same way as the prefix.
            try
            {
                if (item == null) return;
                if (GearMod.Enabled == null || !GearMod.Enabled.Value) return;
                GearMod.OnEquipped(item);
            }
            catch (Exception e)
            {
                D.Err("EquipAt 异常：\n" + e);
            }
        }
    }

    // 物品掉到地上（OnDropped）时撤销该物品发的全部 buff。
    [HarmonyPatch(typeof(Item), nameof(Item.OnDropped))]
    static class Patch_Item_OnDropped
    {
        static void Postfix(Item __instance)
        {
            try
            {
                if (__instance == null) return;
                if (GearMod.Enabled == null || !GearMod.Enabled.Value) return;
                // Removes every buff the ledger holds for this item; "OnDropped" is passed along
                // as a label.
                GearBuffLedger.Detach(__instance, "OnDropped");
            }
            catch (Exception e) { D.Err("OnDropped 异常：\n" + e); }
        }
    }

    // AttachAbility.Run 完成后：若此 op 属于 Spawn 时已标记的天罚投射，对目标施加延缓。
    [HarmonyPatch(typeof(Characters.Operations.AttachAbility), nameof(Characters.Operations.AttachAbility.Run), new Type[] { typeof(Character), typeof(Character) })]
    static class Patch_OpsAttachAbility_Run
    {
        static void Postfix(Characters.Operations.AttachAbility __instance, Character target)
        {
            // Checks run cheapest first: no tracked templates, unbound slow settings or an
            // unmarked operation each end the call without applying anything.
            try
            {
                if (target == null) return;
                if (GearMod.Enabled == null || !GearMod.Enabled.Value) return;

                // 延缓圣经：检查此AttachAbility是否是被我们跟踪的天罚投射（Spawn时已标记）。
                if (BibleMod.WorshipTemplates.Count == 0) return;
                if (BibleMod.SlowMult == null || BibleMod.SlowSeconds == null) return;
                if (!BibleSlow.IsOpMarked(__instance)) return; // 不是我们Spawn时标记的投射，不延缓

                // 是：施加延缓
                BibleSlow.Apply(target);
            }
            catch (Exception e) { D.Warn("OpsAttachAbility Postfix 异常: " + e.Message); }
        }
    }

    // PoolObject.Spawn 完成后：计数；给天罚投射打标记，登记诅咒投射，转发辉光风暴羽毛的 spawn。
    [HarmonyPatch(typeof(PoolObject), nameof(PoolObject.Spawn), new Type[] { typeof(bool) })]
    static class Patch_PoolObject_Spawn
    {
        // Perf 计数 0 = PoolObject.Spawn（所有对象类型）。
        // 辉光风暴 = RavenLordsFeather（按 gameObject 名称匹配，在 Spawn 处）
        static void Postfix(PoolObject __instance, PoolObject __result)
        {
            try
            {
                // Perf counter 0 counts every spawn, before the null and Enabled checks.
                Perf.Inc(0);
                if (__result == null) return;
                if (GearMod.Enabled == null || !GearMod.Enabled.Value) return;

                // Bible marking needs the spawning template itself to be one of the tracked
                // WorshipTemplates; the Count test skips the Contains lookup when none are
                // tracked.
                bool bibleArmed = BibleMod.WorshipTemplates.Count > 0 && BibleMod.WorshipTemplates.Contains(__instance);
                // Vortex handling needs the feather held and an interval above 1, the same cut-off
                // as the rule's "off" text. The swap notice below needs only the feather held.
                bool ravenRapidfire = RavenStorm.Armed && RavenStorm.Every != null && RavenStorm.Every.Value > 1;
                bool ravenDirty = RavenStorm.Armed;
                bool cursedArmed = CursedLiveEmbersMod.Armed;
                // Nothing armed: leave before touching the spawned object.
                if (!bibleArmed && !ravenRapidfire && !ravenDirty && !cursedArmed) return;

                // 注意: __instance 常是 prefab/池模板,
                //   必须标记实际投射实例 __result.gameObject
                UnityEngine.GameObject spawned = __result.gameObject;
                if (bibleArmed)
                {
                    BibleSlow.MarkOpsFor(spawned);
                    if (GearMod.Diag != null && GearMod.Diag.Value)
                        D.Line("[BIBLE] 天罚投射物已标记: " + spawned.name + "（延缓激活）");
                }

                // 诅咒投射（CursedLiveEmbers）Spawn 时登记。
                if (cursedArmed && spawned != null
                    && spawned.name.StartsWith("CursedLiveEmbers", StringComparison.Ordinal))
                    CursedLiveEmbersMod.OnSpawn(spawned);

                // Every feather spawn while the feather is held notifies
                // Patch_RavenLord_EssenceMagic, whatever the interval setting.
                if (ravenDirty && spawned != null
                    && spawned.name.StartsWith("RavenLordsFeather", StringComparison.Ordinal))
                    Patch_RavenLord_EssenceMagic.OnFeatherSwap();

                // The remaining steps concern only the vortex interval.
                if (!ravenRapidfire) return;

                // 空值或不以 "RavenLordsFeather" 开头的 gameObject.name → 忽略。
                if (spawned == null) return;
                if (!spawned.name.StartsWith("RavenLordsFeather", StringComparison.Ordinal)) return;

                // Passes the spawned instance (__result), not the template.
                RavenStorm.OnVortexSpawn(__result);
            }
            catch (Exception e) { D.Warn("PoolObject.Spawn Postfix 异常: " + e.Message); }
        }
    }

    // ---- TakeDamage 钩子 + 诊断 (诊断默认关闭) ----------------------------
    // dealtDamage = 实际扣血。
    [HarmonyPatch]
    static class Patch_Health_TakeDamage_Diag
    {
        static MethodBase TargetMethod()
        {
            // Selects the TakeDamage overload that takes a Damage and a double, both by reference;
            // Harmony patches whatever method this returns.
            return typeof(Characters.Health).GetMethod("TakeDamage", BindingFlags.Instance | BindingFlags.Public, null,
                new Type[] { typeof(Characters.Damage).MakeByRefType(), typeof(double).MakeByRefType() }, null);
        }

        static void Postfix(Characters.Health __instance, ref Characters.Damage damage, ref double dealtDamage)
        {
            try
            {
                // Perf counter 5 counts TakeDamage calls. This patch does not consult
                // GearMod.Enabled: the hooks below run on every call, and only the output further
                // down depends on Diag.
                Perf.Inc(5);
                // 受击钩子：先于诊断日志。
                Patch_UnbreakablePride_PillarBurn.OnPlayerHurt(__instance, ref damage, dealtDamage);
                UpgradeLastPresentMod.OnHealthTakeDamage(__instance, ref damage, dealtDamage);
                // 分身暴击的特效补播。
                GenieMinionCritFx.OnTakeDamage(__instance, ref damage);
                if (GearMod.Diag == null || !GearMod.Diag.Value) return;
                Characters.Character atk = null;
                try { atk = damage.attacker.character; } catch {}
                // Only damage whose attacker character has playerComponents is printed.
                if (atk == null || atk.playerComponents == null) return; // 只看发自玩家的伤害
                if (damage.@null) return;
                // The overall crit multiplier is the product of the flat and percent parts; e.g.
                // 1.5 × 1.2 = 1.8.
                double totalCritMult = damage.criticalDamageMultiplier * damage.criticalDamagePercentMultiplier;
                D.Line("[DMGD] " + (damage.critical ? "暴击" : "白字")
                    + "  白字=" + damage.@base.ToString("0.##")
                    + "  综合倍率x" + (damage.multiplier * damage.percentMultiplier).ToString("0.###")
                    + "  暴伤倍率=" + totalCritMult.ToString("0.###")
                    + "  → 伤害=" + damage.amount.ToString("0.##")
                    + "（实扣=" + dealtDamage.ToString("0.##") + "）"
                    + "  暴击率=" + (damage.criticalChance * 100.0).ToString("0.#") + "%");
            }
            catch {}
        }
    }

    // ---- 分身暴击兜底（数值 ok，特效缺失）-----------------------------------
    // 分身（Genie / FairyLamp / FairySword）的 InstantAttack：Run 期间记下分身根名，
    // 并把非 Melee 的攻击类型改为 Melee。

    [HarmonyPatch(typeof(Characters.Operations.Attack.InstantAttack), "Run")]
    static class Patch_MinionCrit_InstantAttack
    {
        /// <summary>
        /// HitInfo reflection fields, resolved on the first minion attack and shared by all later
        /// calls.
        /// </summary>
        static FieldInfo _fHi, _fTy;
        static void Prefix(InstantAttack __instance, Character owner, ref bool __state)
        {
            // __state tells the postfix whether this Run pushed a minion root, so Pop happens
            // exactly once for each Push.
            __state = false;
            try
            {
                if (__instance == null) return;
                __state = GenieMinionCritFx.IsMinionObj(__instance.transform);
                if (!__state) return;
                string root = GenieMinionCritFx.RootName(__instance.transform);
                // From here until the postfix, any damage that reaches OnTakeDamage counts as
                // minion damage tagged with this root.
                GenieMinionCritFx.Push(root);
                if (GenieMinionCritFx.NoteRun(root))
                    D.Line("[MC] Run 命中分身: 根=" + root
                        + " owner=" + (owner == null ? "null" : owner.name)
                        + " type=" + GenieMinionCritFx.HitTypeOf(__instance));
                if (_fHi == null)
                {
                    _fHi = AccessTools.Field(typeof(InstantAttack), "_hitInfo");
                    _fTy = AccessTools.Field(typeof(Characters.Operations.HitInfo), "_type");
                }
                if (_fHi == null || _fTy == null) return;
                // If HitInfo is a value type, GetValue returns a boxed copy. The attack type is
                // written into that box, and the box is then stored back into the attack. For a
                // reference type the second write stores the same object again.
                object boxed = _fHi.GetValue(__instance);
                var hi = (Characters.Operations.HitInfo)boxed;
                string mt = hi.attackType.ToString() + "/" + hi.motionType.ToString();
                // 已是 Melee 的分身攻击不改。
                if (hi.attackType == Characters.Damage.AttackType.Melee) return;
                _fTy.SetValue(boxed, Characters.Damage.AttackType.Melee);
                _fHi.SetValue(__instance, boxed);
                // Only the first 6 retypings produce a line.
                if (GenieMinionCritFx.NoteTypeFix())
                    D.Line("[MC] 分身 InstantAttack: " + mt + " → Melee/" + hi.motionType.ToString());
            }
            catch {}
        }
        static void Postfix(bool __state)
        {
            if (__state) GenieMinionCritFx.Pop();
        }
    }

    // 分身暴击命中时补播玩家暴击特效（时间缩放 + 晕影）。
    internal static class GenieMinionCritFx
    {
        /// <summary>
        /// Per-root output limits: NoteRun allows 4 lines per minion root name, NoteHit 10.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, int> _runByRoot = new System.Collections.Generic.Dictionary<string, int>();
        static readonly System.Collections.Generic.Dictionary<string, int> _hitByRoot = new System.Collections.Generic.Dictionary<string, int>();
        /// <summary>
        /// Instance-ID caches for the minion test and for root names. When either reaches CacheCap
        /// (2048) entries it is emptied in one go rather than trimmed.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int,bool> _minionCache = new System.Collections.Generic.Dictionary<int,bool>(256);
        static readonly System.Collections.Generic.Dictionary<int,string> _rootCache = new System.Collections.Generic.Dictionary<int,string>(256);
        const int CacheCap = 2048;
        static int _typeLog;
        static bool NoteHitLog() { return NoteHit(_curRoot ?? "?"); }
        static FieldInfo _fVig;
        static Characters.Player.PlayerCriticalEffect _pe;
        static Character _peOwner;
        /// <summary>
        /// Counts nested minion Runs; any value above 0 means the current damage is dealt from
        /// inside a minion attack.
        /// </summary>
        static int _depth;
        static int _total;
        static int _logM;   // 已记「命中分身对象」条数
        static int _logP;   // 已记「本体受击暴击」条数（最多 8 条）
        /// <summary>
        /// One shared budget for three messages: the two missing-effect warnings print while it is
        /// below 3, and the replay notice while it is below 10. Earlier warnings therefore use up
        /// part of the notice budget.
        /// </summary>
        static int _hit;
        static string _curRoot;   // 当前 Run 执行的最近分身根名；深度归零时清

        // 按分身根限流：每根最多记 4 条 Run 日志。
        internal static bool NoteRun(string root) {
            int c; _runByRoot.TryGetValue(root, out c);
            if (c >= 4) return false;
            _runByRoot[root] = c + 1; return true;
        }
        static bool NoteHit(string root) {
            int c; _hitByRoot.TryGetValue(root, out c);
            if (c >= 10) return false;
            _hitByRoot[root] = c + 1; return true;
        }

        // transform 上溯到顶层根名，按实例 ID 缓存。
        internal static string RootName(Transform t) {
            // Climbs at most 24 parents. An instance ID of 0, or a GetInstanceID that throws,
            // bypasses the cache.
            if (t == null) return "null";
            int id = 0;
            try { id = t.GetInstanceID(); } catch {}
            if (id != 0) { string c; if (_rootCache.TryGetValue(id, out c)) return c; }
            Transform p = t;
            for (int i = 0; i < 24 && p.parent != null; i++) p = p.parent;
            string nm = p.name ?? "?";
            if (id != 0) {
                if (_rootCache.Count >= CacheCap) _rootCache.Clear();
                _rootCache[id] = nm;
            }
            return nm;
        }
        internal static string HitTypeOf(InstantAttack oi) {
            try {
                // Resolves the field on every call and returns "?" on any failure.
                FieldInfo f = AccessTools.Field(typeof(InstantAttack), "_hitInfo");
                if (f == null) return "?";
                var hi = (Characters.Operations.HitInfo)f.GetValue(oi);
                return hi.attackType.ToString() + "/" + hi.motionType.ToString();
            } catch {}
            return "?";
        }
        /// <summary>
        /// True for the first 6 calls only.
        /// </summary>
        internal static bool NoteTypeFix() { return _typeLog++ < 6; }
        internal static void Push(string root) { _curRoot = root; _depth++; }
        internal static void Pop() {
            // Depth never drops below 0, and the root name is cleared once the outermost Run ends.
            if (_depth > 0) _depth--;
            if (_depth == 0) _curRoot = null; // 命中窗口关闭，顺手清
        }

        // 分身 = 目标 transform 自身或祖先名含 Genie / FairyLamp / FairySword。
        internal static bool IsMinionObj(Transform t) {
            if (t == null) return false;
            int id = 0;
            try { id = t.GetInstanceID(); } catch {}
            if (id != 0)
            {
                bool c;
                if (_minionCache.TryGetValue(id, out c)) return c;
            }
            bool result;
            {
                result = false;
                // Checks the transform itself and up to 23 ancestors, ignoring case. A child named
                // "Hitbox" under "FairyLamp_Spirit" therefore counts as a minion.
                for (int i = 0; i < 24 && t != null; i++, t = t.parent)
                {
                    string nm = t.name;
                    if (string.IsNullOrEmpty(nm)) continue;
                    if (nm.IndexOf("Genie", StringComparison.OrdinalIgnoreCase) >= 0) { result = true; break; }
                    if (nm.IndexOf("FairyLamp", StringComparison.OrdinalIgnoreCase) >= 0) { result = true; break; }
                    if (nm.IndexOf("FairySword", StringComparison.OrdinalIgnoreCase) >= 0) { result = true; break; }
                }
                if (id != 0)
                {
                    if (_minionCache.Count >= CacheCap) _minionCache.Clear();
                    _minionCache[id] = result;
                }
            }
            return result;
        }

        internal static void OnTakeDamage(Health health, ref Characters.Damage dmg)
        {
            try {
                if (dmg.@null) return;
                // _total numbers every non-null damage for the output tag, whether or not a line
                // is printed.
                int n = ++_total;
                bool inMinion = _depth > 0;
                // 只看 (a) 分身命中(每根限流10) + (b) 非分身情况下的本体受击暴击(限8)。
                bool countHit = inMinion ? NoteHitLog() : (dmg.critical && _logP < 8);
                if (countHit) {
                    if (inMinion) _logM++; else _logP++;
                    string target = "?";
                    try {
                        Character o = health == null ? null : health.owner;
                        if (o != null && o.gameObject != null) target = o.gameObject.name;
                    } catch {}
                    string atkT = "null";
                    try { if (dmg.attacker.transform != null) atkT = PathOf(dmg.attacker.transform); } catch {}
                    D.Line("[MC#" + n + (inMinion ? " 分身[" + (_curRoot ?? "?") + "]" : " 本体") + "] "
                        + "目标=" + target + " atkT=" + atkT
                        + " key=" + (dmg.key ?? "-") + " mt=" + dmg.motionType.ToString()
                        + " crit=" + dmg.critical + " can=" + dmg.canCritical
                        + " 率=" + (dmg.criticalChance * 100.0).ToString("0.#")
                        + "% 额=" + dmg.amount.ToString("0.##"));
                }
                // The effect is replayed only for a critical minion hit with a positive amount
                // while a player character is known.
                if (!inMinion) return;
                // 只处理分身的暴击
                if (!dmg.critical) return;
                if (dmg.amount <= 0) return;
                Character player = Patch_ManeOfBeastKing._player;
                if (player == null) return;
                // 缓存玩家的 PlayerCriticalEffect
                if (_pe == null || _peOwner != player) {
                    _peOwner = player;
                    _pe = player.GetComponent<Characters.Player.PlayerCriticalEffect>();
                    if (_pe == null) _pe = player.GetComponentInChildren<Characters.Player.PlayerCriticalEffect>(true);
                    if (_pe == null) {
                        foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(typeof(Characters.Player.PlayerCriticalEffect))) {
                            Characters.Player.PlayerCriticalEffect p = o as Characters.Player.PlayerCriticalEffect;
                            if (p == null) continue;
                            _pe = p; break;
                        }
                    }
                    if (_pe != null && _fVig == null) _fVig = AccessTools.Field(typeof(Characters.Player.PlayerCriticalEffect), "_vignette");
                }
                if (_pe == null) { if (_hit++ < 3) D.Warn("[MC] 玩家身上没有 PlayerCriticalEffect"); return; }
                // 1. 时间缩放 5x
                try { if (player.chronometer != null && player.chronometer.master != null) player.chronometer.master.AttachTimeScale(_pe, 5f, 0.1f); } catch {}
                // 2. 晕影
                try
                {
                    Characters.Operations.CharacterOperation vig = null;
                    // _vignette is read as a CharacterOperation and run on the player. A value of
                    // another type reads as null and takes the warning path.
                    if (_fVig != null) vig = _fVig.GetValue(_pe) as Characters.Operations.CharacterOperation;
                    if (vig != null) vig.Run(player);
                    else if (_hit++ < 3) D.Warn("[MC] _vignette 取不到");
                }
                catch {}
                if (_hit++ < 10) D.Line("[MC] 已补播暴击特效（分身）");
            }
            catch {}
        }

        static string PathOf(Transform t) {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Prepends up to six names, walking from t upward, so the result runs root-most first
            // with a leading slash; e.g. t = Weapon under Body gives "/Body/Weapon".
            for (int i = 0; i < 6 && t != null; i++, t = t.parent) sb.Insert(0, "/" + (t.name ?? "?"));
            return sb.ToString();
        }
    }
}
