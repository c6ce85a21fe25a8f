/*
 * Contains three gear hooks. GearBuffLedger records, per Item, which character got which rule's
 * Stat.Values. It undoes exactly those when the item is removed or its object is gone, and after
 * each change it rebuilds the gold gain multiplier from the sum of all recorded GoldBonus values.
 * BoneOfSpeedMod uses reflection to scale an ability's _baseDamage by 1.5, once per ability
 * instance. SylphidsWingMod sets _adaptiveForce on the projectiles reachable from the item's
 * operations. It also keeps an airborne PercentPoint attack buff sized by copy count: Tick
 * attaches and re-owns it, and after that AirUpdate switches it between 0 and the full value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using HarmonyLib;
using Characters;
using Characters.Abilities;
using Characters.Abilities.Items;
using Characters.Gear.Items;
using Characters.Player;
using Characters.Projectiles;
using Characters.Operations.Attack;
using Data;

namespace ZalmeZo
{
    // ------------------------------------------------------------
    // 装备 buff 记录：挂上谁、挂了什么，卸下时精确摘除
    // ------------------------------------------------------------
    internal static class GearBuffLedger
    {
        /// <summary>
        /// One record per first Attach of an item: the owner the buff went to, the exact
        /// Stat.Values instance (null for rules without MakeBuff) and the rule, so Detach can
        /// remove that same instance later.
        /// </summary>
        private sealed class Entry
        {
            internal Character Owner;
            internal Stat.Values Buff;
            internal GearRule Rule;
        }

        /// <summary>
        /// Keyed by item instance. An empty list can stay under an item when Attach returns early;
        /// the next Attach then takes the first-time path again.
        /// </summary>
        private static readonly Dictionary<Item, List<Entry>> _attached =
            new Dictionary<Item, List<Entry>>();

        internal static void Attach(Item item, Character owner, GearRule rule)
        {
            if (item == null || owner == null || rule == null) return;

            List<Entry> list;
            if (!_attached.TryGetValue(item, out list))
            {
                list = new List<Entry>();
                _attached[item] = list;
            }

            // 幂等：同一件装备可能被多次调用
            if (list.Count > 0)
            {
                // 重复装备时把已被摘掉的 buff 补挂回来，并刷新归属
                if (rule.MakeBuff != null)
                {
                    // A non-empty list means the item was already processed: only buffs missing
                    // from the stat are re-attached and given the new owner, and no entry is
                    // added.
                    Stat own = owner.stat;
                    if (own == null) return;
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i].Buff != null && !own.Contains(list[i].Buff))
                        {
                            try { own.AttachValues(list[i].Buff); }
                            catch (Exception e) { _ = e; }
                            list[i].Owner = owner;
                        }
                    }
                    D.Line("[GEAR] " + rule.Names[0] + " 重复装备，幂等补挂");
                }
                // On this repeat path MaskMod gets only Tick, not a second Register; the gold
                // multiplier is still rebuilt.
                if (rule.MaskMod) MaskMod.Tick();
                RecomputeGold();
                return;
            }

            if (rule.MakeBuff != null)
            {
                Stat own = owner.stat;
                if (own == null) return;
                // A fresh Stat.Values per first attach; if the stat already contains it, nothing
                // is recorded and the gold multiplier is not rebuilt.
                Stat.Values buff = rule.MakeBuff();
                if (buff == null) return;
                // 已经挂着就不重复放
                if (own.Contains(buff)) return;

                own.AttachValues(buff);
                list.Add(new Entry { Owner = owner, Buff = buff, Rule = rule });
                D.Line("[GEAR] " + rule.Names[0] + " -> 已挂  (" + GearMod.DescOf(rule) + ")");
                LogStatSnapshot(owner, "挂载后");
            }
            else
            {
                // Rules without a buff still get an entry, so CountOf, the gold sum and the
                // MaskMod/InscriptionMod unregistering in Detach can see them.
                list.Add(new Entry { Owner = owner, Buff = null, Rule = rule });
                D.Line("[GEAR] " + rule.Names[0] + " -> 已生效  (" + GearMod.DescOf(rule) + ")");
                if (rule.MaskMod) MaskMod.Register(item, owner, rule);
                if (rule.InscriptionMod) InscriptionMod.Register(item, owner, rule);
            }
            RecomputeGold();
        }

        // 所有已记录规则的 GoldBonus 之和 → 重建金币倍率
        // （Sum<double> 按 key 一键置换，重算时重写这一项即可）
        private static readonly object GoldKey = new object();
        /// <summary>
        /// Rebuilt from scratch rather than adjusted; e.g. entries with GoldBonus 0.1 and 0.25 sum
        /// to 0.35, logged as "+35%". With a single GoldKey, AddOrUpdate replaces the previous
        /// total instead of adding to it, and a total of 0 removes the key. Each entry counts, so
        /// two items under the same rule add its bonus twice.
        /// </summary>
        private static void RecomputeGold()
        {
            try
            {
                double sum = 0.0;
                foreach (KeyValuePair<Item, List<Entry>> kv in _attached)
                    for (int i = 0; i < kv.Value.Count; i++)
                    {
                        GearRule r = kv.Value[i].Rule;
                        if (r != null && r.GoldBonus > 0) sum += r.GoldBonus;
                    }
                GameData.Currency gold = GameData.Currency.gold;
                if (gold == null) return;
                if (sum > 0)
                {
                    gold.multiplier.AddOrUpdate(GoldKey, sum);
                    D.Line("[GEAR] 金币获取倍率 +" + (sum * 100.0).ToString("0") + "%");
                }
                else gold.multiplier.Remove(GoldKey);
            }
            catch (Exception e) { D.Warn("金币倍率更新失败: " + e.Message); }
        }

        // 当前已记录的、规则首名为 prefabName 的条目数（已销毁的装备不计）
        internal static int CountOf(string prefabName)
        {
            // Counts entries, not distinct items, matching the rule's first name
            // case-insensitively; e.g. two SylphidsWing items each recorded once give 2.
            if (string.IsNullOrEmpty(prefabName)) return 0;
            if (_attached.Count == 0) return 0;
            int n = 0;
            foreach (KeyValuePair<Item, List<Entry>> kv in _attached)
            {
                // This null test is what leaves destroyed items out of the count.
                if (kv.Key == null) continue;
                List<Entry> list = kv.Value;
                for (int i = 0; i < list.Count; i++)
                {
                    GearRule r = list[i].Rule;
                    if (r == null || r.Names == null || r.Names.Length == 0) continue;
                    if (string.Equals(r.Names[0], prefabName, StringComparison.OrdinalIgnoreCase)) n++;
                }
            }
            return n;
        }

        internal static void Detach(Item item, string why)
        {
            if (item == null) return;
            List<Entry> list;
            if (!_attached.TryGetValue(item, out list)) return;
            // Removed before the loop, so a later Attach for the same item takes the first-time
            // path.
            _attached.Remove(item);

            string itemName = null;
            try { itemName = item.name; } catch (Exception e) { _ = e; }
            for (int i = 0; i < list.Count; i++)
            {
                Character owner = list[i].Owner;
                Stat.Values buff = list[i].Buff;
                // Mask and inscription registrations are undone even for entries that have no
                // buff.
                if (list[i].Rule != null && list[i].Rule.MaskMod && owner != null)
                    MaskMod.Unregister(item, owner);
                if (list[i].Rule != null && list[i].Rule.InscriptionMod && owner != null)
                    InscriptionMod.Unregister(item, owner, list[i].Rule);
                if (owner == null || buff == null) continue;
                Stat s = null;
                try { s = owner.stat; } catch (Exception e) { _ = e; }
                if (s == null) continue;
                if (!s.Contains(buff)) continue;   // 可能已被别人摘掉 / 没挂上
                try { s.DetachValues(buff); }
                catch (Exception e) { _ = e; }
                D.Line("[GEAR] buff 已摘除  (" + why + ")  item=" + (itemName ?? "?"));
            }
            list.Clear();
            RecomputeGold();
        }

        internal static void LogStatSnapshot(Character c, string label)
        {
            try
            {
                // Reads five final stat values; any failure becomes a warning instead of an
                // exception.
                if (c == null || c.stat == null) return;
                Stat s = c.stat;
                D.Line("[STAT] " + label
                    + "  物攻=" + s.GetFinal(Stat.Kind.PhysicalAttackDamage).ToString("0.00")
                    + "  魔攻=" + s.GetFinal(Stat.Kind.MagicAttackDamage).ToString("0.00")
                    + "  攻击伤害=" + s.GetFinal(Stat.Kind.AttackDamage).ToString("0.00")
                    + "  暴击率=" + s.GetFinal(Stat.Kind.CriticalChance).ToString("0.000")
                    + "  暴击伤害=" + s.GetFinal(Stat.Kind.CriticalDamage).ToString("0.00"));
            }
            catch (Exception e) { D.Warn("STAT 快照失败: " + e.Message); }
        }

        // 防御性清理：账目里记录了、但装备已被销毁的条目
        internal static void CleanupDestroyed()
        {
            if (_attached.Count == 0) return;
            // Dead keys are collected first and removed afterwards, because removing from a
            // Dictionary while enumerating it throws.
            List<Item> dead = null;
            foreach (KeyValuePair<Item, List<Entry>> kv in _attached)
            {
                Item it = kv.Key;
                if (it == null)
                {
                    if (dead == null) dead = new List<Item>();
                    dead.Add(it);
                }
            }
            if (dead == null) return;
            for (int i = 0; i < dead.Count; i++)
            {
                // Repeats Detach's undo steps for each dead item but logs one summary line instead
                // of one per buff.
                List<Entry> list = _attached[dead[i]];
                _attached.Remove(dead[i]);
                for (int k = 0; k < list.Count; k++)
                {
                    Character owner = list[k].Owner;
                    Stat.Values buff = list[k].Buff;
                    if (list[k].Rule != null && list[k].Rule.MaskMod && owner != null)
                        MaskMod.Unregister(dead[i], owner);
                    if (list[k].Rule != null && list[k].Rule.InscriptionMod && owner != null)
                        InscriptionMod.Unregister(dead[i], owner, list[k].Rule);
                    if (owner == null || buff == null) continue;
                    Stat s = null;
                    try { s = owner.stat; } catch (Exception e) { _ = e; }
                    if (s == null) continue;
                    if (s.Contains(buff))
                    {
                        try { s.DetachValues(buff); } catch (Exception e) { _ = e; }
                    }
                }
                list.Clear();
            }
            D.Line("[GEAR] 清理 " + dead.Count + " 个已销毁装备的账目");
            RecomputeGold();
        }
    }


    // 骸骨、速度！：把能力的 _baseDamage ×1.5（每个能力实例只改一次）
    internal static class BoneOfSpeedMod
    {
        private const double Multiplier = 1.5;

        /// <summary>
        /// Weak keys record which abilities were scaled without keeping them alive, so calling Init
        /// again for the same item does not multiply by 1.5 twice.
        /// </summary>
        private static readonly ConditionalWeakTable<object, object> _boosted =
            new ConditionalWeakTable<object, object>();

        // 已 boost 过的 _baseDamage 实例数（只用于日志）
        private static int _count;

        internal static void Init(Item item)
        {
            try
            {
                if (item == null) return;
                MonoBehaviour[] comps = null;
                try { comps = item.GetComponentsInChildren<MonoBehaviour>(true); }
                catch (Exception e) { _ = e; return; }
                if (comps == null) return;
                for (int i = 0; i < comps.Length; i++)
                {
                    MonoBehaviour mb = comps[i];
                    if (mb == null) continue;
                    Type ct = mb.GetType();
                    // Components are matched by type name string, and their _ability is read by
                    // reflection.
                    if (ct.Name != "BoneOfSpeedComponent") continue;
                    FieldInfo aff = FindField(ct, "_ability");
                    if (aff == null) continue;
                    object abl = aff.GetValue(mb);
                    if (abl == null) continue;
                    object _;
                    if (_boosted.TryGetValue(abl, out _)) continue;   // 已改过，跳过
                    // Recorded before the field is read, so an ability whose _baseDamage is
                    // missing or not a double is not retried later.
                    _boosted.Add(abl, abl);

                    FieldInfo bf = FindField(abl.GetType(), "_baseDamage");
                    if (bf == null) continue;
                    object dv = bf.GetValue(abl);
                    if (!(dv is double)) continue;
                    double old = (double)dv;
                    // E.g. a _baseDamage of 20 becomes 30; the value is written back only when the
                    // field holds a double.
                    double now = old * Multiplier;
                    bf.SetValue(abl, now);
                    _count++;
                    D.Line("[BONESPEED] _baseDamage " + old + " -> " + now
                        + " (x" + Multiplier + ", #" + _count + ")");
                }
            }
            catch (Exception e2) { D.Err("BoneOfSpeedMod.Init 异常: " + e2.Message); }
        }

        private static FieldInfo FindField(Type type, string name)
        {
            // 从具体子类一路往上找到能读到该字段的那一层
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                // Needed because GetField with NonPublic does not return private fields declared
                // on base classes, so each level up to object is searched.
                FieldInfo f = t.GetField(name,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) return f;
            }
            return null;
        }
    }

    // 希尔菲德之翼：风刃弹体改为自适应伤害（按物/魔攻较高者）＋ 空中按件数加物理/魔法攻击力
    internal static class SylphidsWingMod
    {
        /// <summary>
        /// Total of distinct projectiles seen across all Init calls; only used in log lines.
        /// </summary>
        private static int _count;
        private static FieldInfo _adaptiveField;
        /// <summary>
        /// Instance IDs of projectiles already counted, so _count and the per-projectile log line
        /// cover each projectile once even if Init runs again.
        /// </summary>
        private static readonly HashSet<int> _marked = new HashSet<int>();

        // 空中加成常量
        private const string AirPrefab = "SylphidsWing";
        private const float PerPiecePp = 0.5f;            // 每件 +0.5（PercentPoint），仅空中生效
        private const float AirCheckInterval = 0.05f;     // 50ms 检测一次「是否空中」
        private static Stat.Values _airStat;              // 空中 buff,按 _airOwner 挂卸
        private static Character _airOwner;               // 空中 buff 当前挂在哪个 player 身上
        private static bool _airAttached;
        private static bool _airInAir;                    // 当前是否空中(AirUpdate 内更新)
        private static float _airAcc;
        private static int _airCopies;
        /// <summary>
        /// Starts at one copy's worth and is set by RefreshCopies to PerPiecePp × count.
        /// </summary>
        private static float _airPp = 0.5f;

        // ---- 弹体：只改被引用的 projectile 的 _adaptiveForce ----
        internal static void Init(Item item)
        {
            try
            {
                if (item == null) return;
                AbilityComponent[] comps = item.GetComponentsInChildren<AbilityComponent>(true);
                if (comps == null) return;
                for (int i = 0; i < comps.Length; i++)
                {
                    AbilityComponent comp = comps[i];
                    if (comp == null) continue;
                    SylphidsWing sw = comp.ability as SylphidsWing;
                    if (sw == null) continue;

                    // Walks the _operations tree of each SylphidsWing ability found under the
                    // item.
                    int p1 = MarkProjectiles(ReadField(sw, "_operations"), 0);
                    D.Line("[SYLPHID] 风刃弹体自适应属性处理完成：本件 " + p1 + " 个（累计 " + _count + "）");
                }
            }
            catch (Exception e) { D.Err("SylphidsWingMod.Init 异常: " + e.Message); }
        }

        private static int MarkProjectiles(object subcomponents, int depth)
        {
            // Depths 0 to 3 are searched, four levels in all; each element of _components may
            // carry a FireProjectile in _operation and nested operations in _operations.
            if (subcomponents == null || depth > 3) return 0;
            IEnumerable seq = ReadField(subcomponents, "_components") as IEnumerable;
            if (seq == null) return 0;
            int n = 0;
            foreach (object sc in seq)
            {
                if (sc == null) continue;
                FireProjectile fp = ReadField(sc, "_operation") as FireProjectile;
                if (fp != null)
                {
                    Projectile pj = ReadField(fp, "_projectile") as Projectile;
                    if (pj != null && TryMark(pj))
                        n++;
                }
                object children = ReadField(sc, "_operations");      // 递归子操作
                if (children != null)
                    n += MarkProjectiles(children, depth + 1);
            }
            return n;
        }

        // 把这颗弹体的 _adaptiveForce 置为 true；缓存 FieldInfo
        private static bool TryMark(Projectile proj)
        {
            int id;
            try { id = proj.GetInstanceID(); }
            catch { return false; }

            FieldInfo f = _adaptiveField;
            if (f == null)
            {
                // Looked up once and kept in _adaptiveField for later calls.
                f = AccessTools.Field(typeof(Projectile), "_adaptiveForce");
                _adaptiveField = f;
            }
            if (f == null) { D.Warn("[SYLPHID] 找不到 Projectile._adaptiveForce"); return false; }

            object cur = f.GetValue(proj);
            // A null or non-bool value counts as off and is overwritten with true.
            bool wasOn = (cur is bool) && (bool)cur;
            if (!wasOn)
            {
                try { f.SetValue(proj, true); }
                catch (Exception e) { D.Warn("[SYLPHID] 写 _adaptiveForce 失败: " + e.Message); return false; }
            }

            if (_marked.Add(id))
            {
                _count++;
                D.Line("[SYLPHID] 弹体 '" + SafeName(proj) + "' _adaptiveForce: "
                    + (wasOn ? "本来就是 true" : "false -> true")
                    + "（伤害按物/魔攻较高者计算）");
            }
            // True only when this call changed the field from false to true, so Init's per-item
            // count leaves out projectiles that were already adaptive.
            return !wasOn;
        }

        // ---- 空中加成：挂载 + 落地/起飞检测 ----

        // 装备数量/所有者变化时刷新当前 buff（数值+归属）；空中时的实际数值由 AirUpdate 切换
        internal static void Tick()
        {
            try
            {
                Character p = Patch_ManeOfBeastKing._player;
                bool holds = GearMod.PlayerHoldsPrefab(AirPrefab);
                // Runs before any detach. DetachAir resets _airCopies to 0, so after an owner
                // change the count is rebuilt on the following Tick.
                if (holds) RefreshCopies();

                if (_airAttached)
                {
                    if (!holds || p == null || p != _airOwner)
                        DetachAir();
                }
                if (!_airAttached)
                {
                    if (!holds || p == null || p.stat == null || p.movement == null) return;
                    AttachAir(p);
                }
                else
                    _airOwner.stat.AttachOrUpdateValues(_airStat);
            }
            catch (Exception e) { GearMod.TickError("SylphidsWing.Air", e); }
        }

        // 每 50ms 采样一次落地状态，变了才写数值
        internal static void AirUpdate(float dt)
        {
            if (!_airAttached) return;
            _airAcc += dt;
            if (_airAcc < AirCheckInterval) return;
            // Reset to zero rather than reduced by the interval, so overshoot is dropped and
            // checks stay at least 50 ms apart.
            _airAcc = 0f;
            Character p = _airOwner;
            if (p == null || p.stat == null || p.movement == null) return;
            bool inAir = !p.movement.isGrounded;
            // Only a switch between grounded and airborne writes a value: airborne sets the
            // copy-based bonus, grounded sets 0.
            if (inAir == _airInAir) return;
            _airInAir = inAir;
            SetAirBonus(inAir ? _airPp : 0f);
        }

        // 当前件数：账本 → 背包扫描兜底 → 1
        private static void RefreshCopies()
        {
            int n = GearBuffLedger.CountOf(AirPrefab);
            // Falls back to an inventory scan when the ledger has no entries, and to 1 when the
            // item is held but nothing is counted; e.g. 3 copies give _airPp 1.5, logged as
            // "+150%".
            if (n < 1) { n = CountHeldInInventory(); if (n < 1) n = 1; }
            if (n == _airCopies) return;
            _airCopies = n;
            _airPp = PerPiecePp * n;
            // While airborne the new amount is written at once; on the ground it waits for the
            // next take-off seen by AirUpdate.
            if (_airAttached && _airInAir) SetAirBonus(_airPp);
            D.Line("[SYLPHID] 希尔菲德之翼 " + n + " 件 → 空中物理/魔法攻击力 +" + (_airPp * 100f).ToString("0.#") + "%");
        }

        // 扫描背包中名字为 SylphidsWing / SylphidsWing(...) 的物品数
        private static int CountHeldInInventory()
        {
            try
            {
                Character p = Patch_ManeOfBeastKing._player;
                if (p == null || p.playerComponents == null) return 0;
                Inventory inv = p.playerComponents.inventory;
                if (inv == null || inv.item == null || inv.item.items == null) return 0;
                List<Item> list = inv.item.items;
                int prefabLen = AirPrefab.Length;
                int n = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    Item it = list[i];
                    if (it == null) continue;
                    string nm; try { nm = it.name; } catch { continue; }
                    if (nm == null || nm.Length < prefabLen) continue;
                    // Matches the exact name or the name followed by "(": "SylphidsWing(Clone)"
                    // counts, "SylphidsWingX" does not.
                    if (string.CompareOrdinal(nm, 0, AirPrefab, 0, prefabLen) != 0) continue;
                    if (nm.Length == prefabLen || nm[prefabLen] == '(') n++;  // "SylphidsWing" / "SylphidsWing(Clone)"
                }
                return n;
            }
            catch { return 0; }
        }

        private static void AttachAir(Character p)
        {
            // Both values start at 0 with _airInAir false, so the bonus appears only once
            // AirUpdate first sees the owner airborne.
            _airStat = new Stat.Values(new[] {
                new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.PhysicalAttackDamage, 0.0),
                new Stat.Value(Stat.Category.PercentPoint, Stat.Kind.MagicAttackDamage, 0.0),
            });
            _airOwner = p;
            _airAttached = true;
            _airInAir = false;
            _airAcc = 0f;
            p.stat.AttachOrUpdateValues(_airStat);
            D.Line("[SYLPHID] 空中加成已挂：" + _airCopies + " 件 → 物理/魔法攻击力 +"
                + (_airPp * 100f).ToString("0.#") + "%（当前 isGrounded=" + p.movement.isGrounded + "）");
        }

        private static void DetachAir()
        {
            try
            {
                if (_airOwner != null && _airOwner.stat != null && _airStat != null)
                    _airOwner.stat.DetachValues(_airStat);
            }
            catch { /* owner 已销毁 */ }
            // State is cleared even if DetachValues threw, so a later AttachAir starts from a new
            // Stat.Values.
            _airStat = null;
            _airOwner = null;
            _airAttached = false;
            _airInAir = false;
            _airAcc = 0f;
            _airCopies = 0;
        }

        // 直接改数值，只有数值变了才标记重算
        private static void SetAirBonus(float pp)
        {
            try
            {
                if (_airStat == null || _airOwner == null || _airOwner.stat == null) return;
                Stat.Value[] vs = _airStat.values;
                if (vs == null) return;
                bool changed = false;
                for (int i = 0; i < vs.Length; i++)
                {
                    if (vs[i] == null) continue;
                    // Stat.Value entries are edited in place. With double.Epsilon this is an
                    // exact-equality test, and SetNeedUpdate is called only when some value
                    // actually changed.
                    if (Math.Abs(vs[i].value - pp) <= double.Epsilon) continue;
                    vs[i].value = pp;
                    changed = true;
                }
                if (changed) _airOwner.stat.SetNeedUpdate();
            }
            catch (Exception e) { GearMod.TickError("SylphidsWing.AirSet", e); }
        }

        private static string SafeName(object o)
        {
            // Any argument that is not a UnityEngine.Object, or a failed name read, gives "?".
            try { return ((UnityEngine.Object)o).name; }
            catch { return "?"; }
        }

        // 从具体类型一路往上找字段并读值；找不到或读失败返回 null
        private static object ReadField(object obj, string name)
        {
            // Same hierarchy walk as FindField, but it returns the value and turns a missing field
            // or a failed read into null, which every caller treats as "nothing here".
            if (obj == null) return null;
            for (Type t = obj.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                FieldInfo f = t.GetField(name,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null)
                {
                    try { return f.GetValue(obj); }
                    catch { return null; }
                }
            }
            return null;
        }
    }
}
