/*
 * Gives one extra trash enemy the chest-carrying ability on a map where a treasure reward is
 * attached while the player holds the slime chest item. OnAttachReward only records a request for
 * the current map (by Map instance ID) and reads the ability object out of the Treasure. Tick,
 * polled repeatedly, scans the map's enemies at most every 0.25 s. It adds that same ability to
 * the first live, active, non-flying trash mob not already carrying one. All state is static:
 * _wanted and _wantMapId mark the pending map, and _doneMapId stops a second addition on a map.
 */
using System;
using Characters;
using Characters.Abilities;
using Characters.Gear.Synergy.Inscriptions;
using Level;
using UnityEngine;

namespace SkulCustomItems
{
    internal static class SlimeExtraChest
    {
        /// <summary>
        /// Both values are in Time.time seconds: how often Tick scans, and how long a request waits
        /// for a candidate to become active.
        /// </summary>
        const float TickInterval = 0.25f;
        const float PendingTimeout = 15f;

        static System.Reflection.FieldInfo _fHasChest;
        /// <summary>
        /// The ability read from the most recent Treasure. Tick adds this same instance, and
        /// CarriesChest compares against it by reference.
        /// </summary>
        static Characters.Abilities.IAbility _hasChest;

        static float _nextTick;
        static bool _wanted;
        static int _wantMapId;
        static float _wantAt;
        static int _doneMapId;
        /// <summary>
        /// _logCount caps success logs at 8. _err caps error logs at 3 and is shared by
        /// OnAttachReward and Tick.
        /// </summary>
        static int _logCount;
        static int _err;

        internal static void OnAttachReward(Treasure treasure)
        {
            try
            {
                if (treasure == null) return;
                if (!SlimeChestCopy.PlayerHasOne()) return;  // 不持本物品不作用
                // Treasures without a keyword, or with a keyword step below 1, trigger nothing.
                if (treasure.keyword == null || treasure.keyword.step < 1) return;

                Map map = Map.Instance;
                if (map == null) return;
                int id = map.GetInstanceID();
                // A map that already got its extra carrier is skipped, and so is a map whose
                // request is still pending.
                if (id == _doneMapId) return;       // 本图已加过
                if (_wanted && id == _wantMapId) return;

                // The field lookup is cached, but its value is read again from each treasure.
                if (_fHasChest == null)
                    _fHasChest = typeof(Treasure).GetField("_hasChest",
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.NonPublic);
                _hasChest = _fHasChest != null
                    ? _fHasChest.GetValue(treasure) as IAbility : null;
                if (_hasChest == null)
                {
                    if (D.DiagOn)
                        D.Warn("[史莱姆的宝箱] 取不到 Treasure._hasChest，额外持宝敌人不生效");
                    return;
                }

                // Records only the map and the time. The enemy is picked later in Tick, where any
                // carrier already present is skipped through CarriesChest.
                _wanted = true;
                _wantMapId = id;
                _wantAt = Time.time;
                if (D.DiagOn)
                    D.Info("[史莱姆的宝箱] 本图登记额外持宝敌人（等原版先挑完）");
            }
            catch (Exception e)
            {
                if (_err++ < 3) D.Err("[史莱姆的宝箱] 额外持宝登记失败: " + e);
            }
        }

        internal static void Tick()
        {
            // Does nothing without a pending request and scans at most once per interval. A scan
            // at 3.1 s sets the next one to 3.35 s.
            if (!_wanted) return;
            float now = Time.time;
            if (now < _nextTick) return;
            _nextTick = now + TickInterval;

            try
            {
                Map map = Map.Instance;
                // A map change drops the request without marking the map done.
                if (map == null || map.GetInstanceID() != _wantMapId)
                {
                    _wanted = false;
                    return;
                }

                Character target = null;
                bool anyCandidate = false;
                var list = map.waveContainer != null
                    ? map.waveContainer.GetAllEnemies() : null;
                if (list != null)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        Character c = list[i];
                        // Dead, non-trash, wall or flying enemies and current carriers are
                        // skipped. Any enemy passing these checks counts as a candidate even while
                        // inactive, which keeps the request waiting. The first live and active one
                        // is chosen.
                        if (!IsEligible(c)) continue;
                        if (c.ability == null) continue;
                        if (CarriesChest(c)) continue;     // 已持宝：被原版挑中的那位
                        anyCandidate = true;
                        if (c.liveAndActive) { target = c; break; }
                    }
                }

                // The target is checked again right before the ability is added.
                if (target != null && !CarriesChest(target))
                {
                    target.ability.Add(_hasChest);
                    // Marking the map done blocks further attempts there, even if another treasure
                    // calls OnAttachReward.
                    _doneMapId = _wantMapId;
                    _wanted = false;
                    if (_logCount < 8)
                    {
                        _logCount++;
                        D.Info("[史莱姆的宝箱] 额外持宝敌人：「" + SafeName(target)
                               + "」→ 击破会掉宝物箱");
                    }
                }
                else if (!anyCandidate)
                {
                    // 杂兵一只没有（这一层敌人全是精英/BOSS）—— 再怎么等也没有
                    _doneMapId = _wantMapId;
                    _wanted = false;
                    if (D.DiagOn)
                        D.Info("[史莱姆的宝箱] 本图没有第二个可持宝的杂兵，跳过");
                }
                else if (now - _wantAt > PendingTimeout)
                {
                    // A timeout clears the request but not _doneMapId, so a later OnAttachReward
                    // on the same map can register again. Example: a request registered at 10 s
                    // with no active candidate times out on the first scan after 25 s.
                    _wanted = false;
                    if (D.DiagOn)
                        D.Info("[史莱姆的宝箱] 等敌人激活超时（"
                               + PendingTimeout + "s），本图不再加");
                }
            }
            catch (Exception e)
            {
                // Any failure cancels the pending request.
                _wanted = false;
                if (_err++ < 3) D.Err("[史莱姆的宝箱] 额外持宝挂载失败: " + e);
            }
        }

        // 杂兵：不飞、不贴墙；boss/精英不算「杂兵」
        static bool IsEligible(Character c)
        {
            // Eligible means non-null, alive, of type TrashMob and not flying.
            if (c == null || c.health == null || c.health.dead) return false;
            if (c.type != Characters.Character.Type.TrashMob) return false;
            return !IsFlying(c);
        }

        static System.Reflection.FieldInfo _fMoveType;

        static bool IsFlying(Character c)
        {
            try
            {
                Characters.Movements.Movement mv = c != null ? c.movement : null;
                if (mv == null || mv.baseConfig == null) return false;
                if (_fMoveType == null)
                    _fMoveType = typeof(Characters.Movements.Movement.Config).GetField(
                        "type",
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic);
                // A missing field, a null value or any exception counts as not flying, so the
                // enemy stays eligible.
                if (_fMoveType == null) return false;
                object mt = _fMoveType.GetValue(mv.baseConfig);
                if (mt == null) return false;
                // Convert.ToInt32 turns the boxed enum value returned by reflection into its
                // number.
                int v = Convert.ToInt32(mt);
                return v == 2 || v == 3;      // wall / fly
            }
            catch { return false; }
        }

        // 本能力只取登记一次的那个实例引用 · 名字兜底防重登记
        static bool CarriesChest(Character c)
        {
            try
            {
                if (c == null || c.ability == null) return false;
                // Matches either the registered instance by reference or any ability whose type
                // name contains "HasChest". A carrier holding a different instance is therefore
                // also recognised.
                int n = c.ability.Count;
                for (int i = 0; i < n; i++)
                {
                    IAbilityInstance ai = c.ability[i];
                    if (ai == null) continue;
                    IAbility ab = ai.ability;
                    if (ab == null) continue;
                    if (ab == _hasChest) return true;
                    if (ab.GetType().Name.IndexOf("HasChest",
                            StringComparison.Ordinal) >= 0) return true;
                }
            }
            catch { }
            return false;
        }

        static string SafeName(Character c)
        {
            try
            {
                string n = c.name;
                if (string.IsNullOrEmpty(n)) return "?";
                // "Goblin (Clone)" becomes "Goblin". A name that starts with "(Clone)" (k == 0) is
                // kept whole, and a null or empty name gives "?".
                int k = n.IndexOf("(Clone)", StringComparison.Ordinal);
                return k > 0 ? n.Substring(0, k).TrimEnd() : n;
            }
            catch { return "?"; }
        }
    }
}
