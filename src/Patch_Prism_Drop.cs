/*
 * Spawns extra manatech parts whenever a DropManatechPart operation located under a transform
 * whose name contains MultidimensionalPrism runs. A prefix on Run checks that ancestry and ignores
 * repeat runs of the same operation within two seconds. It then reads the small and large part
 * prefabs and the cooldown reduction from a Manatech inscription ability by reflection. It spawns
 * one small part and, on a 30% roll, one large part above the operation. The Manatech ability is
 * cached statically, filled by Prewarm at equip time or lazily by the first prism run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using Characters;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Operations.Customs;
using Level;

namespace ZalmeZo
{
    // ============================================================
    // 多于元三棱镜额外掉落：每次棱镜爆炸额外掉 1 个小齿轮，
    // 并有 30% 概率额外掉 1 个大齿轮。
    //   掉落走的是 Customs.DropManatechPart.Run，
    //   前缀里用魔工学刻印能力上的掉落预设（对象池）生成额外齿轮，
    //   小齿轮的冷却减免取自刻印的 _cooldownReducingAmount。
    // 仅在多于元三棱镜的那一次爆炸生效（其它爆炸不动）。
    // ============================================================
    internal static class Patch_Prism_Drop
    {
        // 每次（通过棱镜爆炸产生的）掉落额外掉的小齿轮数
        private const int ExtraParts = 1;
        // 棱镜爆炸有 30% 概率额外掉 1 个大齿轮（单独一次抽签）
        private const float SuperPartChance = 0.3f;
        // 去重窗口（秒）：同一个掉落操作在这段时间内重复触发只执行一次
        private const float DedupWindow = 2f;

        // 从魔工学刻印能力上缓存的两个掉落预设（DroppedManatechPart / DroppedSuperManatechPart）
        private static Characters.Gear.Synergy.Inscriptions.Manatech _manatech;
        private static FieldInfo _manatechPartField;
        private static FieldInfo _superPartField;
        private static FieldInfo _reduceField;
        /// <summary>
        /// Maps each operation's instance ID to the unscaled time of its last handled run; entries
        /// are never removed, so the map grows by one per distinct operation.
        /// </summary>
        private static readonly Dictionary<int, float> _lastDrop = new Dictionary<int, float>();
        private static readonly List<int> _prismSeenOnce = new List<int>();
        /// <summary>
        /// Log counters: prism runs that spawned small parts, and large-part rolls that succeeded.
        /// </summary>
        private static int _drops, _superDrops;
        private static bool _noPrefabWarned; // 「拿不到刻印能力」日志只打一次

        /// <summary>
        /// The Run(Character) overload is tried first, with any method named Run as the fallback;
        /// Harmony fills the prefix's owner parameter by matching the original parameter name.
        /// </summary>
        internal static void Install(Harmony h)
        {
            try
            {
                var runM = AccessTools.Method(typeof(DropManatechPart), "Run", new Type[] { typeof(Character) })
                    ?? AccessTools.Method(typeof(DropManatechPart), "Run");
                if (runM == null)
                {
                    D.Warn("[PRISM] DropManatechPart.Run 未找到 -> 额外掉落未生效");
                    return;
                }
                h.Patch(runM,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(Patch_Prism_Drop), "RunPrefix")),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(Patch_Prism_Drop), "RunPostfix")));
                D.Line("[PRISM][PATCHED] " + runM.DeclaringType.FullName + "::" + runM.Name
                    + "（棱镜爆炸额外掉 " + ExtraParts + " 个小齿轮 + " + (SuperPartChance * 100f) + "% 概率额外掉 1 个大齿轮）");
            }
            catch (Exception e) { D.Warn("[PRISM] Install 异常: " + e.Message); }
        }

        /// <summary>
        /// Walks from the operation's own transform up through every parent and matches the name
        /// case-insensitively. Reaching the root without a match, or any exception, gives false.
        /// </summary>
        private static bool IsPrismOp(Component c)
        {
            try
            {
                for (Transform t = c.transform; t != null; t = t.parent)
                {
                    if (t.name != null && t.name.IndexOf("MultidimensionalPrism", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            catch { }
            return false;
        }

        // 前缀：用现成的掉落预设（DroppedManatechPart / DroppedSuperManatechPart）往身边 Spawn 额外掉落
        [HarmonyPrefix]
        private static void RunPrefix(DropManatechPart __instance, Character owner)
        {
            try
            {
                if (__instance == null) return;
                if (GearMod.Enabled == null || !GearMod.Enabled.Value) return;
                if (!IsPrismOp(__instance)) return;

                int id = 0;
                try { id = __instance.GetInstanceID(); } catch { }
                // Unscaled time keeps the two-second window in real time even when the game's time
                // scale is slowed or paused.
                float now = UnityEngine.Time.unscaledTime;
                // An ID of 0 means the lookup failed, and the debounce is skipped, so such runs
                // always drop.
                if (id != 0)
                {
                    float last;
                    // Example: runs of one operation at 10.0s and 11.5s differ by 1.5, so the
                    // second is ignored without updating the stamp. A third run at 12.1s is
                    // compared with 10.0, gives 2.1, and drops again.
                    if (_lastDrop.TryGetValue(id, out last) && (now - last) < DedupWindow) return;
                    _lastDrop[id] = now;
                }

                // Resolution is only retried while the cache is empty; once found, the same
                // Manatech object serves every later drop, whoever the owner is.
                if (_manatech == null)
                {
                    _manatech = ResolveManatech(owner);
                    if (_manatech == null)
                    {
                        if (!_noPrefabWarned)
                        {
                            _noPrefabWarned = true;
                            D.Warn("[PRISM] 拿不到魔工学刻印能力 -> 额外掉落未生效。棱镜自带魔工学刻印，正常不应出现；若持续出现请把日志发我。");
                        }
                        return;
                    }
                    D.Line("[PRISM] 已缓存魔工学刻印能力 '" + _manatech.name + "'");
                }

                // Either prefab may be missing; spawning continues as long as at least one is
                // present.
                var part = GetFieldValue(_manatech, ref _manatechPartField, "_manatechPart") as Level.DroppedManatechPart;
                var super = GetFieldValue(_manatech, ref _superPartField, "_superManatechPart") as Level.DroppedSuperManatechPart;
                if (part == null && super == null) return;

                float reduce = 0f;
                object rv = GetFieldValue(_manatech, ref _reduceField, "_cooldownReducingAmount");
                // Only a boxed float is accepted; any other type or a failed read leaves the
                // reduction at 0.
                if (rv is float) reduce = (float)rv;

                Vector3 pos = __instance.transform.position;
                if (part != null && part.poolObject != null)
                {
                    for (int i = 0; i < ExtraParts; i++)
                    {
                        // Each small part is lifted half a unit above the previous one. With
                        // ExtraParts 1, the part appears 0.5 above the operation, and the large
                        // part below goes a further 0.5 up, to 1.0. If no small part is spawned,
                        // the large part sits at 0.5.
                        pos.y += 0.5f;
                        GameObject go = part.poolObject.Spawn(pos, true).gameObject;
                        if (go == null) continue;
                        var comp = go.GetComponent<Level.DroppedManatechPart>();
                        // Each spawned part carries the inscription's configured cooldown
                        // reduction.
                        if (comp != null) comp.cooldownReducingAmount = reduce;
                    }
                    // Counts prism runs that spawned small parts, not the individual parts.
                    _drops++;
                }

                // 30% 概率额外掉 1 个大齿轮
                bool superDrop = false;
                // UnityEngine.Random.value is in the range 0 to 1, so this roll passes about 30%
                // of the time, independently of the small-part spawn.
                if (super != null && super.poolObject != null && UnityEngine.Random.value < SuperPartChance)
                {
                    Vector3 spos = pos;
                    spos.y += 0.5f;
                    superDrop = super.poolObject.Spawn(spos, true).gameObject != null;
                    // Incremented for every roll that reached Spawn; superDrop alone decides
                    // whether the log line mentions the large part.
                    _superDrops++;
                }

                D.Line("[PRISM] 棱镜额外掉落 " + ExtraParts + " 个小齿轮（减免 " + reduce + "s）"
                    + (superDrop ? " + 1 个大齿轮（核心，冷却清零）" : "")
                    + "  [小齿轮累计 " + _drops + " 次 / 大齿轮累计 " + _superDrops + " 个]");
            }
            catch (Exception e) { D.Warn("[PRISM] RunPrefix 异常: " + e.Message); }
        }

        /// <summary>
        /// Reads a Manatech field by name and stores the FieldInfo in the caller's ref slot, so
        /// each of the three fields is looked up once. The lookup is always made against the
        /// Manatech type, and any failure yields null.
        /// </summary>
        private static object GetFieldValue(object target, ref FieldInfo cache, string name)
        {
            try
            {
                if (target == null) return null;
                if (cache == null)
                    cache = AccessTools.Field(typeof(Characters.Gear.Synergy.Inscriptions.Manatech), name);
                if (cache == null) return null;
                return cache.GetValue(target);
            }
            catch { }
            return null;
        }

        // 装备时预热：装备饰品时解析一次魔工学刻印能力
        // （如果此刻还拿不到，首次爆炸时的 RunPrefix 会再解析一次兜底）
        internal static void Prewarm(Characters.Gear.Items.Item item)
        {
            // Only tries while nothing is cached. The item is cast to Gear to read its owner, and
            // a null owner falls back inside ResolveManatech.
            try
            {
                if (item == null) return;
                if (_manatech != null) return;
                Character owner = null;
                try { owner = ((Characters.Gear.Gear)item).owner; } catch { }
                var m = ResolveManatech(owner);
                if (m != null)
                {
                    _manatech = m;
                    D.Line("[PRISM] 多于元三棱镜已装备 → 预缓存魔工学刻印能力 '" + m.name + "'");
                }
                else
                    D.Line("[PRISM] 多于元三棱镜已装备，此刻尚未拿到魔工学刻印能力（刻印未结算完属正常，棱镜爆炸时会再试一次）");
            }
            catch (Exception e) { D.Warn("[PRISM] Prewarm 异常: " + e.Message); }
        }

        // 解析要用的「魔工学刻印」能力：先在角色身上找，找不到再全局搜一遍
        private static Characters.Gear.Synergy.Inscriptions.Manatech ResolveManatech(Character owner)
        {
            Character c = owner;
            // With no owner, the player character held by Patch_ManeOfBeastKing is searched
            // instead.
            if (c == null) c = Patch_ManeOfBeastKing._player;

            try
            {
                // First pass: the character's ability list, returning the first AbilityInstance
                // whose ability is a Manatech.
                if (c != null && c.ability != null)
                {
                    for (int i = 0; i < c.ability.Count; i++)
                    {
                        var inst = c.ability[i] as Characters.Abilities.AbilityInstance;
                        if (inst == null) continue;
                        var m = inst.ability as Characters.Gear.Synergy.Inscriptions.Manatech;
                        if (m != null) return m;
                    }
                }
            }
            catch { }

            try
            {
                // Second pass: FindObjectsOfTypeAll also returns loaded objects that are not
                // active in a scene, and the first Manatech found is taken.
                foreach (UnityEngine.Object o in UnityEngine.Resources.FindObjectsOfTypeAll(typeof(Characters.Gear.Synergy.Inscriptions.Manatech)))
                {
                    var m = o as Characters.Gear.Synergy.Inscriptions.Manatech;
                    if (m != null) return m;
                }
            }
            catch { }

            // A null result makes RunPrefix skip the extra drop and warn once.
            return null;
        }

        [HarmonyPostfix]
        private static void RunPostfix(DropManatechPart __instance) { }
    }
}
