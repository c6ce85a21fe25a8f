/*
 * Harmony patches that retune several equipment effects while the game runs. Two patches on
 * Quintessence.Awake pick objects by name and rewrite private fields through reflection: one sets
 * a cooldown and ability durations, the other sets a promotion count. The raven patches hand
 * absorb counting, essence use and summon blocking to Patch_RavenLord_EssenceMagic. The pride
 * patches depend on Tick being called from outside: it copies Patch_ManeOfBeastKing._player and a
 * held flag into static fields, and the hit and hurt hooks stay idle until that has happened. The
 * imp patch passes a cooldown check from its prefix to its postfix, and the genie patches forward
 * to GenieDashCombo.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Characters;
using Characters.Gear.Quintessences;
using Characters.Abilities;
using Characters.Operations;
using Characters.Operations.Summon;

namespace ZalmeZo {

    // ---------------- 反巨魔精华：冷却 25 秒、生效 10 秒 ----------------
    [HarmonyPatch(typeof(Quintessence), "Awake")]
    static class Patch_TrollEssence {
        /// <summary>
        /// Matched against q.name either exactly or as a prefix followed by "(", so Unity clone
        /// names such as "Troll(Clone)" also qualify; every other quintessence is left untouched.
        /// </summary>
        const string NameKey = "Troll";
        const float CooldownNew = 25f;   // 冷却时间
        const float DurationNew = 10f;   // 生效时间

        /// <summary>
        /// Reflection handles are cached on first use. _fCdTime and _mGetTime come from the runtime
        /// type of the first cooldown object seen, so later instances are assumed to share that
        /// type.
        /// </summary>
        static FieldInfo _fCd, _fCdTime;
        static MethodInfo _mGetTime;
        /// <summary>
        /// One counter covers both success and failure messages, so at most six lines are printed
        /// in total.
        /// </summary>
        static int _log;

        /// <summary>
        /// Both hooks run the same full write, so the fields hold the new values before Awake runs
        /// and again after it, whatever Awake does to them in between.
        /// </summary>
        [HarmonyPrefix]  static void Prefix(Quintessence __instance)  { Apply(__instance, "Awake.Prefix"); }
        [HarmonyPostfix] static void Postfix(Quintessence __instance) { Apply(__instance, "Awake.Postfix"); }

        static void Apply(Quintessence q, string where) {
            try {
                if (q == null) return;
                string qName = null; try { qName = q.name; } catch { }
                if (string.IsNullOrEmpty(qName)) return;
                if (qName != NameKey && !qName.StartsWith("Troll(", StringComparison.Ordinal)) return;

                // ① 精华自身的冷却计时器（_cooldown → _cooldownTime）
                if (_fCd == null) _fCd = FieldUp(typeof(Quintessence), "_cooldown");
                // cd stays null when the _cooldown field is missing, which skips the whole timer
                // step.
                object cd = _fCd == null ? null : _fCd.GetValue(q);
                if (cd != null) {
                    if (_fCdTime == null) _fCdTime = FieldUp(cd.GetType(), "_cooldownTime");
                    if (_fCdTime != null) _fCdTime.SetValue(cd, CooldownNew);
                    // get_time is the getter method of a property named time. It is invoked
                    // reflectively, and any exception is swallowed so t simply stays null.
                    if (_mGetTime == null) _mGetTime = cd.GetType().GetMethod("get_time", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    object t = null; try { if (_mGetTime != null) t = _mGetTime.Invoke(cd, null); } catch { }
                    if (t != null) {
                        // These two lookups run on every call and are not cached like the fields
                        // above.
                        FieldInfo fCdMax = FieldUp(t.GetType(), "cooldownTime");   // 冷却最大时间
                        FieldInfo fRem   = FieldUp(t.GetType(), "remainTime");     // 剩余冷却时间
                        if (fCdMax != null) fCdMax.SetValue(t, CooldownNew);
                        // The remaining time is only ever lowered, never raised. For example,
                        // remainTime 40 becomes 25, remainTime 12 stays 12, and a non-float value
                        // is left alone.
                        if (fRem != null) { object cur = fRem.GetValue(t); if (cur is float && (float)cur > CooldownNew) fRem.SetValue(t, CooldownNew); }
                    }
                }

                // ② 精华子物体上的 Ability：把 _duration 设为生效时间
                int nAbl = 0;
                // includeInactive is true, so disabled children are changed too. Every ability
                // here that has a _duration field gets 10 seconds, whatever kind of ability it is.
                foreach (AbilityComponent acq in q.GetComponentsInChildren<AbilityComponent>(true)) {
                    if (acq == null) continue;
                    FieldInfo fA = FieldUp(acq.GetType(), "_ability");
                    object ab = fA == null ? null : fA.GetValue(acq);
                    if (ab == null) continue;
                    FieldInfo fD = FieldUp(ab.GetType(), "_duration");   // 生效时间（Ability 自身）
                    if (fD == null) continue;
                    fD.SetValue(ab, DurationNew); nAbl++;
                }
                // Post-increment means the line prints while _log is 0 through 5. After that the
                // counter keeps growing but nothing more is printed.
                if (_log++ < 6) D.Line("[TROLL] " + where + " 已应用：冷却 → " + CooldownNew.ToString("0") + " 秒，生效 → " + DurationNew.ToString("0") + " 秒（Ability " + nAbl + " 个）");
            } catch (Exception ex) {
                if (_log++ < 6) D.Err("[TROLL] 应用失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Walks from t up through its base types, using DeclaredOnly at each level, so private
        /// fields declared in a base class are found. Plain GetField does not return those. The
        /// walk stops before object and returns null when nothing is found or reflection throws.
        /// </summary>
        static FieldInfo FieldUp(Type t, string name) {
            try { for (; t != null && t != typeof(object); t = t.BaseType) {
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            } } catch { }
            return null;
        }
    }

    // ---------------- 矮人密酒：魔工学炮塔击杀 300 次 → 100 次 ----------------
    [HarmonyPatch(typeof(Quintessence), "Awake")]
    static class Patch_DwarfEssence {
        /// <summary>
        /// Name matching works the same way as in the troll patch, using "Dwarf" and "Dwarf(".
        /// </summary>
        const string NameKey = "Dwarf";
        const int PromoteNew = 100;

        static int _log;

        [HarmonyPrefix]  static void Prefix(Quintessence __instance)  { Apply(__instance, "Awake.Prefix"); }
        [HarmonyPostfix] static void Postfix(Quintessence __instance) { Apply(__instance, "Awake.Postfix"); }

        static void Apply(Quintessence q, string where) {
            try {
                if (q == null) return;
                string qName = null; try { qName = q.name; } catch { }
                if (string.IsNullOrEmpty(qName)) return;
                if (qName != NameKey && !qName.StartsWith("Dwarf(", StringComparison.Ordinal)) return;

                AbilityComponent[] comps = q.GetComponentsInChildren<AbilityComponent>(true);
                int hit = 0;
                for (int i = 0; i < comps.Length; i++) {
                    AbilityComponent ac = comps[i];
                    if (ac == null) continue;
                    FieldInfo fA = FieldUp(ac.GetType(), "_ability");
                    object ab = fA == null ? null : fA.GetValue(ac);
                    // Only abilities whose runtime type is Essences.Dwarf pass. A null ab fails
                    // the is test and is skipped as well.
                    if (!(ab is Characters.Abilities.Essences.Dwarf)) continue;
                    FieldInfo fP = FieldUp(ab.GetType(), "_attackCountToPromote");
                    if (fP == null) continue;
                    object cur = null; try { cur = fP.GetValue(ab); } catch { }
                    // The field is written only when the current value is not an int or differs
                    // from 100. hit still counts entries that already held 100.
                    if (!(cur is int) || (int)cur != PromoteNew) fP.SetValue(ab, PromoteNew);
                    hit++;
                }
                // Because && short-circuits, _log only advances when at least one Dwarf ability
                // was found.
                if (hit > 0 && _log++ < 6) D.Line("[DWARF] " + where + " 已应用：魔工学炮塔攻击敌人 " + PromoteNew + " 次即变成矮人王精华（原版 300 次）");
            } catch (Exception ex) {
                if (_log++ < 6) D.Err("[DWARF] 应用失败: " + ex.Message);
            }
        }

        static FieldInfo FieldUp(Type t, string name) {
            try { for (; t != null && t != typeof(object); t = t.BaseType) {
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            } } catch { }
            return null;
        }
    }

    // ---------------- 26) 猎鸦精华 -------------------------------
    //  A. 生成“可吸收物”时计数（按 Minion 原型）
    [HarmonyPatch(typeof(DespawnMinions), "Run")]
    static class Patch_RavenLord_AbsorbCounter {
        /// <summary>
        /// Runs before the original Run and only for owners with playerComponents. It swallows
        /// every exception, so the despawn itself always proceeds.
        /// </summary>
        static void Prefix(DespawnMinions __instance, Character owner) {
            try {
                if (__instance == null || owner == null) return;
                if (owner.playerComponents == null) return;
                Minion proto = Patch_RavenLord_EssenceMagic.KeyPrefabOf(__instance);
                if (proto == null) return;
                // KeyPrefabOf supplies the minion prototype used as the counting key; a null
                // prototype means nothing is counted.
                Patch_RavenLord_EssenceMagic.OnAbsorb(owner, proto);
            } catch { }
        }
    }
     // --- 26.4 监控精华是否被使用 ---
    [HarmonyPatch(typeof(Quintessence), "Use")]
    static class Patch_RavenLord_OnUse {
        /// <summary>
        /// Fires after every Quintessence.Use for any essence; OnEssenceUse does its own filtering.
        /// </summary>
        static void Postfix(Quintessence __instance) {
            try { Patch_RavenLord_EssenceMagic.OnEssenceUse(__instance); }
            catch (Exception ex) { D.Warn("[RAVEN] Use Postfix 异常: " + ex.Message); }
        }
    }
    //  B. 仅当猎鸦精华激活时，禁止“Summon”生成真正的召唤物
    [HarmonyPatch(typeof(SummonMinion), "Run")]
    static class Patch_RavenLord_NoSummon {
        /// <summary>
        /// Returning false from a Harmony prefix skips the original Run. An exception returns true,
        /// so the summon goes ahead as normal.
        /// </summary>
        static bool Prefix(SummonMinion __instance, Character owner) {
            try { return !Patch_RavenLord_EssenceMagic.SummonBlocked(Patch_RavenLord_EssenceMagic.MinionOf(__instance), owner); }
            catch { return true; }
        }
    }
    
    // ---------------- 08) 黯冕猎鹰精华：击杀黑暗角色时叠 2 层 ----------------
    [HarmonyPatch(typeof(Characters.Abilities.CharacterStat.StatBonusByKill.Instance), "AddStack")]
    static class Patch_Melanophobia_DoubleStack {
        static FieldInfo _fAbility, _fPerm, _fMax;
        static System.Reflection.PropertyInfo _pStacks;
        static System.Reflection.MethodInfo _mUpdate;
        static int _log;

        /// <summary>
        /// Runs after the original AddStack has already added its stack, then adds one more for
        /// permanent abilities that are below their cap.
        /// </summary>
        static void Postfix(object __instance) {
            try {
                if (__instance == null) return;
                Type it = __instance.GetType();
                if (_fAbility == null) _fAbility = FieldUp(it, "ability");
                if (_fAbility == null) return;
                object ability = _fAbility.GetValue(__instance);
                if (ability == null) return;

                // The field is looked up under exactly this name. A value that is missing, not a
                // bool, or false ends the patch, so abilities with a non-permanent setting are
                // unaffected.
                if (_fPerm == null) _fPerm = FieldUp(ability.GetType(), "_permanenet");
                if (_fPerm == null) return;
                object perm = _fPerm.GetValue(ability);
                if (!(perm is bool) || !(bool)perm) return;                          // 只动永久叠层能力

                if (_pStacks == null) _pStacks = it.GetProperty("stacks", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (_pStacks == null) return;
                // This is a direct cast, so a non-int value throws and is caught by the handler
                // below.
                int cur = (int)_pStacks.GetValue(__instance, null);

                if (_fMax == null) _fMax = FieldUp(ability.GetType(), "_maxStack");
                // If _maxStack cannot be found, 999 is used as the cap. For example, cur 7 with
                // max 10 becomes 8, while cur 10 gets no extra stack.
                int max = _fMax == null ? 999 : (int)_fMax.GetValue(ability);
                if (cur >= max) return;                                              // 到上限就不加了

                _pStacks.SetValue(__instance, cur + 1, null);                        // 再加 1 层 → 合计 2 层
                if (_mUpdate == null) _mUpdate = it.GetMethod("UpdateStack", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Setting the property alone does not refresh the bonus, so UpdateStack is invoked
                // when it can be found.
                if (_mUpdate != null) _mUpdate.Invoke(__instance, null);             // 刷新层数加成

                if (_log++ < 10) D.Line("[MELANO] 击杀黑暗敌人 → 叠 2 层（现 " + (cur + 1) + " / " + max + "）");
            } catch (Exception ex) { if (_log++ < 10) D.Warn("[MELANO] 加层失败: " + ex.Message); }
        }

        static FieldInfo FieldUp(Type t, string name) {
            try { for (; t != null && t != typeof(object); t = t.BaseType) {
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            } } catch { }
            return null;
        }
    }

    // ---------------- 69) 坚不可摧的傲气：火柱命中敌人赋予火伤 ----------------
    //  挂在 SweepAttack 的命中回调上，只处理根名含 UnbreakablePride 的火柱
    [HarmonyPatch(typeof(Characters.Operations.Attack.SweepAttack), "<Awake>g__onTargetHit|31_1")]
    static class Patch_UnbreakablePride_PillarBurn {
        /// <summary>
        /// _hitLog and _selfLog cap their messages at 10 and _hurtLog at 20. _warned allows a
        /// single warning shared by Tick and Postfix.
        /// </summary>
        static int _hitLog, _selfLog, _hurtLog;
        /// <summary>
        /// Holds the last result computed by Tick. Postfix and OnPlayerHurt do nothing while it is
        /// false, so no burn is applied until Tick has run.
        /// </summary>
        static bool _hold;
        static bool _warned;
        static Characters.Character _player;
        static Characters.CharacterStatus.ApplyInfo _burnInfo;                      // Kind.Burn
        /// <summary>
        /// Lazily creates a single Burn ApplyInfo, which is also shared with the small pillar
        /// patch.
        /// </summary>
        internal static Characters.CharacterStatus.ApplyInfo BurnInfo {
            get { if (_burnInfo == null) _burnInfo = new Characters.CharacterStatus.ApplyInfo(Characters.CharacterStatus.Kind.Burn); return _burnInfo; }
        }

        // 每帧检查是否持有
        internal static void Tick() {
            // The state change is logged only when the held state actually flips, not on every
            // call.
            try {
                Characters.Character p = Patch_ManeOfBeastKing._player; _player = p;
                bool h = p != null && HoldsPride(p);
                if (h != _hold) { _hold = h; D.Line(h ? "[PRIDE] 检测到持有不屈意志 → 火柱命中赋予火伤" : "[PRIDE] 未持有不屈意志 → 火柱火伤已停用"); }
            } catch (Exception ex) { if (!_warned) { _warned = true; D.Warn("[PRIDE] Tick 异常: " + ex.Message); } }
        }

        /// <summary>
        /// Returns true when any inventory item name contains "UnbreakablePride", ignoring case.
        /// Missing inventory parts or any exception give false.
        /// </summary>
        static bool HoldsPride(Characters.Character p) {
            try {
                if (p == null || p.playerComponents == null) return false;
                var inv = p.playerComponents.inventory;
                if (inv == null || inv.item == null || inv.item.items == null) return false;
                System.Collections.Generic.List<Characters.Gear.Items.Item> list = inv.item.items;
                for (int i = 0; i < list.Count; i++) {
                    Characters.Gear.Items.Item it = list[i];
                    if (it == null) continue;
                    string nm = it.name;
                    if (nm != null && nm.IndexOf("UnbreakablePride", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            } catch { }
            return false;
        }

        /// <summary>
        /// Runs after SweepAttack's hit callback and only acts on sweeps whose top transform name
        /// contains "UnbreakablePride".
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(Characters.Operations.Attack.SweepAttack __instance, object[] __args) {
            try {
                if (!_hold) return;
                if (__instance == null) return;
                Transform tr = __instance.transform;
                if (tr == null) return;
                Transform root = tr;                         // 顺着父级找根名
                // Climbs at most six parents. If the chain is deeper, the name checked belongs to
                // the sixth ancestor rather than the true root.
                for (int i = 0; i < 6 && root.parent != null; i++) root = root.parent;
                string rn = root == null ? null : root.name;
                if (string.IsNullOrEmpty(rn) || rn.IndexOf("UnbreakablePride", StringComparison.OrdinalIgnoreCase) < 0) return;

                // The hit target is read from the sixth callback argument. A shorter argument list
                // or a different type yields null, and the patch returns.
                Characters.Target ta = __args != null && __args.Length > 5 ? __args[5] as Characters.Target : null;
                if (ta == null) return;
                Characters.Character v = ta.character;
                if (v == null) return;

                // 柱子没伤害自己：命中玩家本人直接跳过（顺手日志确认）
                if (v.type == Characters.Character.Type.Player) {
                    // A hit on the player is logged up to ten times and never burns.
                    if (_selfLog < 10) { _selfLog++; D.Line("[PRIDE] 火柱命中了玩家本人（victim=" + v.name + "，root=" + rn + "）"); }
                    return;
                }
                // The attacker is the player cached by the last Tick, not the sweep's own owner.
                Characters.Character att = _player; if (att == null) return;
                if (att.GiveStatus(v, BurnInfo) && _hitLog < 10) { _hitLog++; D.Line("[PRIDE] 火柱命中 " + v.name + " → 已赋予火伤（root=" + rn + "）"); }
            } catch (Exception ex) { if (!_warned) { _warned = true; D.Warn("[PRIDE] Postfix 异常: " + ex.Message); } }
        }

        // ----- 受伤取证：玩家燃烧时受到的伤害 -----
        internal static void OnPlayerHurt(Characters.Health health, ref Characters.Damage damage, double dealt) {
            // Diagnostic only: records up to 20 damage events taken by the cached player while the
            // item is held and the player is burning.
            try {
                if (!_hold || _hurtLog >= 20) return;
                Characters.Character p = _player; if (p == null) return;
                Characters.CharacterHealth ch = null; try { ch = p.health; } catch { }
                // Compared as object references, so only damage landing on the cached player's own
                // health component passes.
                if (ch == null || (object)ch != (object)health) return;          // 只看玩家身上的

                string key = null; try { key = damage.key; } catch { }           // 伤害分类
                string root = "null";
                // Climbs at most eight parents of the attacker's transform. Any failure along the
                // way leaves the text "null".
                try { Transform t = damage.attacker.transform; if (t != null) { Transform r = t; for (int i = 0; i < 8 && r.parent != null; i++) r = r.parent; root = r.name; } } catch { }
                string who = "null"; try { Characters.Character att = damage.attacker.character; if (att != null) who = att.name; } catch { }
                bool burning = false; try { burning = p.status != null && p.status.IsApplying(Characters.CharacterStatus.Kind.Burn); } catch { }
                // Non-burning hits return before the counter increments, so they do not use up the
                // 20-entry budget.
                if (!burning) return;                                            // 只记玩家正燃烧时上身的那几跳
                _hurtLog++;
                D.Line("[PRIDEHURT] key=" + (key ?? "null") + " motion=" + damage.motionType + " attacker=" + who + " root=" + root + " 白字=" + damage.@base.ToString("0.##") + " 实扣=" + dealt.ToString("0.##") + " 玩家燃烧=" + burning);
            } catch { }
        }
    }

    // 小火柱（VictorBeacon）命中的敌人 → 按概率赋火伤（默认 50%）
    [HarmonyPatch(typeof(Characters.Abilities.Items.VictorBeacon), "Attack", new Type[] { typeof(Characters.Character) })]
    static class Patch_UnbreakablePride_SmallPillarBurn {
        static int _log;
        static bool _warned;

        [HarmonyPostfix]
        static void Postfix(Characters.Abilities.Items.VictorBeacon __instance, Characters.Character target) {
            try {
                if (target == null) return;
                if (target.type == Characters.Character.Type.Player) return;     // 柱子没伤害自己

                Characters.Character owner = null;                                // VictorBeacon._owner
                try {
                    // Resolved on every call rather than cached.
                    System.Reflection.FieldInfo fOwn = typeof(Characters.Abilities.Items.VictorBeacon).GetField("_owner", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    if (fOwn != null) owner = fOwn.GetValue(__instance) as Characters.Character;
                } catch { }
                // When the beacon has no readable owner, the shared player is used instead.
                if (owner == null) owner = Patch_ManeOfBeastKing._player;        // 兜底
                if (owner == null || owner.type != Characters.Character.Type.Player) return;   // 小火柱只由玩家触发

                // Defaults to 50 when the config entry is null or cannot be read.
                int ch = 50;
                try { if (PrideMod.SmallBurnChance != null) ch = PrideMod.SmallBurnChance.Value; } catch { }
                if (ch <= 0) return;
                // A chance of 0 or less never burns, 1 to 99 rolls MMMaths.PercentChance, and 100
                // or more always burns without rolling.
                if (ch < 100 && !MMMaths.PercentChance(ch)) return;             // 0~100 判定；100 = 必中，不掷骰

                if (owner.GiveStatus(target, Patch_UnbreakablePride_PillarBurn.BurnInfo) && _log < 10) {
                    _log++; D.Line("[PRIDE] 小火柱（点燃）命中 " + target.name + " → 已赋予火伤（" + ch + "%）");
                }
            } catch (Exception ex) { if (!_warned) { _warned = true; D.Warn("[PRIDE] 小火柱 Postfix 异常: " + ex.Message); } }
        }
    }

    // 小鬼精华的配置：火伤半径（cfg「装备 / ImpBurnRadius」，0 = 关）
    internal static class ImpEssenceMod {
        /// <summary>
        /// Stays null until bound elsewhere; readers then fall back to 2.5.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<float> Radius;
    }

    // 小鬼精华：使用时给玩家周围半径内（默认 2.5m）的敌人赋予火伤
    [HarmonyPatch(typeof(Quintessence), "Use")]
    static class Patch_ImpEssence_AoEBurn {
        static int _log, _skipLog;
        static bool _warned;
        static Characters.CharacterStatus.ApplyInfo _burn;
        /// <summary>
        /// Records whether the cooldown was usable before Use ran. Harmony passes __state from this
        /// prefix to the postfix of the same call. A null cooldown counts as usable, while an
        /// exception leaves __state false.
        /// </summary>
        [HarmonyPrefix] static void Prefix(Quintessence __instance, ref bool __state) {
            __state = false;
            try { if (__instance == null) return;
                Characters.Cooldowns.CooldownSerializer cs = __instance.cooldown;
                __state = cs == null || cs.canUse;   // 冷却可用
            } catch { }
        }
        [HarmonyPostfix]
        static void Postfix(Quintessence __instance, bool __state) {
            try {
                // This check comes before the imp check, so the skip message can appear for any
                // essence pressed on cooldown, at most three times.
                if (!__state) { if (_skipLog < 3) { _skipLog++; D.Line("[IMP] 精华冷却中按下 → 这次不赋火伤"); } return; }   // 冷却中 Use 被拒 → 不赋火伤
                if (__instance == null) return;
                if (!IsImpEssence(__instance)) return;
                Character owner = null;
                try { owner = ((Characters.Gear.Gear)__instance).owner; } catch { }       // 装备者
                if (owner == null) owner = Patch_ManeOfBeastKing._player;  // 兜底：本 Mod 仅处理玩家
                if (owner == null || owner.type != Characters.Character.Type.Player) return;   // 小鬼精华只针对玩家释放时生效
                if (owner.transform == null) return;
                // A radius of 0 or below turns the effect off.
                float r = 2.5f; try { if (ImpEssenceMod.Radius != null) r = ImpEssenceMod.Radius.Value; } catch { }  // 2.5m；0 = 关
                if (r <= 0f) return;
                if (_burn == null) _burn = new Characters.CharacterStatus.ApplyInfo(Characters.CharacterStatus.Kind.Burn);
                Vector2 pos = (Vector2)owner.transform.position;
                // Unity's FindObjectsOfType scans every active Character in the scene on each use.
                Character[] all = UnityEngine.Object.FindObjectsOfType<Character>();
                int n = 0;
                for (int i = 0; i < all.Length; i++) {
                    Character ch = all[i];
                    if (ch == null || ch == owner) continue;
                    if (ch.type == Characters.Character.Type.Player) continue;   // player
                    if (ch.type == Characters.Character.Type.PlayerMinion) continue;   // 玩家召唤物
                    if (ch.type == Characters.Character.Type.Trap) continue;   // trap
                    if (ch.type == Characters.Character.Type.Summoned) continue;   // summoned
                    CharacterHealth hp = null; try { hp = ch.health; } catch { }
                    // Characters with no health component or already dead are skipped.
                    if (hp == null || ((Health)hp).dead) continue;   // 已死
                    Transform t = ch.transform; if (t == null) continue;
                    // Distance is measured in 2D, ignoring z. With r = 2.5, an enemy 2 units away
                    // is burned and one 3 units away is not.
                    if (Vector2.Distance(pos, (Vector2)t.position) > r) continue;          // 半径内才算
                    bool ok = owner.GiveStatus(ch, _burn);
                    if (ok) n++;
                }
                // n counts only the characters for which GiveStatus reported success.
                if (_log < 10) { _log++; D.Line("[IMP] 使用小鬼精华 → 半径 " + r.ToString("0.#") + " 内 " + n + " 个敌人已赋予火伤"); }
            } catch (Exception ex) { if (!_warned) { _warned = true; D.Warn("[IMP] Postfix 异常: " + ex.Message); } }
        }
        static bool IsImpEssence(Quintessence q) {
            // 优先：displayNameKey 以 "/Imp/name" 结尾
            try {
                // The display name key is checked first, and a key ending in "/Imp/name" is
                // accepted regardless of case.
                string dn = null; try { dn = ((Characters.Gear.Gear)q).displayNameKey; } catch { }
                if (!string.IsNullOrEmpty(dn) && dn.EndsWith("/Imp/name", StringComparison.OrdinalIgnoreCase)) return true;
            } catch { }
            // 兜底：prefab 克隆名 "Imp" / "Imp (..)" / "Imp(..)"
            string nm = q.name;
            if (string.IsNullOrEmpty(nm)) return false;
            // The fallback accepts "Imp" exactly, or names starting "Imp (" or "Imp(". A name like
            // "Impaler" does not match.
            return nm.Equals("Imp", StringComparison.OrdinalIgnoreCase) ||
                   nm.StartsWith("Imp (", StringComparison.OrdinalIgnoreCase) ||
                   nm.StartsWith("Imp(", StringComparison.OrdinalIgnoreCase);
        }
    }

    // ---------------- 56) 神灯精灵：技能回响 ----------------
    //  A. Action.DoAction 之后交给 GenieDashCombo.SkillEcho 处理
    [HarmonyPatch(typeof(Characters.Actions.Action), "DoAction")]
    static class Patch_GenieSkill_Echo {
        /// <summary>
        /// Every Action.DoAction is forwarded after it completes; SkillEcho decides whether it is
        /// relevant.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(Characters.Actions.Action __instance) { GenieDashCombo.SkillEcho(__instance); }
    }

    //  B. 冲刺回响：SummonOperationRunner.Run 之前由 GenieDashCombo.DashEchoes 决定是否放行原逻辑
    [HarmonyPatch(typeof(Characters.Operations.Summon.SummonOperationRunner), "Run", new Type[] { typeof(Characters.Character) })]
    static class Patch_GenieDash_Echoes {
        // The returned bool is the prefix result, so false from DashEchoes skips the original Run.
        static bool Prefix(Characters.Operations.Summon.SummonOperationRunner __instance, Characters.Character owner) { return GenieDashCombo.DashEchoes(__instance, owner); }
    }
}
