/*
 * Modifies the CursedLiveEmbers item in two ways. Tick counts held copies through GearBuffLedger
 * and GearMod, keeps Armed and _burnCount current, and attaches or detaches OnSkillHitBurn on the
 * player's onGaveDamage. It then calls Recompute, which turns the Arson inscription count into the
 * cached multiplier _mult, but only when that count changes. OnSpawn writes _mult into every
 * SweepAttack hitInfo on a spawned object. OnSkillHitBurn rolls a stacked chance on each skill hit
 * against a non-barrel enemy and gives that enemy Burn on success.
 */
using System;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Operations;
using Characters.Operations.Attack;

namespace ZalmeZo
{
    /// <summary>
    /// 余烬残骸（CursedLiveEmbers）：
    /// 1) 扩散体生成时，把其上所有 SweepAttack 的 hitInfo.damageMultiplier 写为
    ///    3.75 × (1 + 放火刻印件数 × 50%)，加成上限 200%。
    /// 2) 技能命中敌人时，按 10%（多件按独立掷骰折算）概率赋予火伤。
    /// </summary>
    internal static class CursedLiveEmbersMod
    {
        internal const string Prefab = "CursedLiveEmbers";

        // 倍率随放火刻印件数线性成长（基础 ×3.75、每件放火刻印 +50%、上限 200%）。
        private const float BaseMultiplier = 3.75f;

        /// <summary>每件放火刻印的加成。</summary>
        private const float PerPiece = 0.5f;

        /// <summary>加成上限（200%）。</summary>
        private const float MaxBonus = 2.0f;

        /// <summary>技能命中赋予火伤的单件概率（百分比）。</summary>
        private const int BurnChance = 10;

        // ---------- 修饰器 ----------
        internal static bool Armed;              // 装备持有态
        private static bool _warnedNoSweep;
        private static bool _warnedSpawn;
        /// <summary>
        /// A value of -1 means no multiplier has been computed yet. Init resets it so the next
        /// Recompute runs even when the Arson count is unchanged, and OnSpawn uses it to detect
        /// that nothing was computed.
        /// </summary>
        private static int _lastCount = -1;
        private static float _mult = BaseMultiplier;
        private static int _logged;

        // ---------- 刻印「点燃」 ----------
        private static Characters.Character _burnSub;
        /// <summary>
        /// Created lazily by BurnInfo and then reused for every burn attempt.
        /// </summary>
        private static Characters.CharacterStatus.ApplyInfo _burn;
        private static int _burnProcs;
        private static bool _burnWarned;
        private static int _burnCount;           // 持有件数，由 Tick 维护

        internal static void Init(Characters.Gear.Items.Item item)
        {
            try
            {
                Armed = true;
                _lastCount = -1;
                Recompute();
            }
            catch (Exception ex) { D.Err("CursedLiveEmbersMod.Init 异常: " + ex.Message); }
        }

        internal static void Tick()
        {
            try
            {
                // The ledger count is used first. When it is zero but PlayerHoldsPrefab still
                // finds the item, one copy is assumed so _burnCount agrees with Armed.
                int c = GearBuffLedger.CountOf(Prefab);
                Armed = (c > 0) || GearMod.PlayerHoldsPrefab(Prefab);
                if (Armed && c <= 0) c = 1;
                _burnCount = c;
                // Runs before the Armed check so that losing the item also detaches the damage
                // handler.
                SyncBurnSub(Armed);
                if (!Armed) return;
                Recompute();
            }
            catch (Exception ex) { GearMod.TickError(Prefab, ex); }
        }

        private static void Recompute()
        {
            int count = ArsonCount();
            // Skips all work while the Arson count is stable, so a call from every Tick costs only
            // the inscription lookup.
            if (count == _lastCount) return;
            _lastCount = count;

            float bonus = BonusOf(count);
            // Example: 2 Arson pieces give a bonus of 1.0, so _mult = 3.75 × 2 = 7.5. Five pieces
            // would give 2.5, which is capped to 2.0, so _mult = 11.25.
            _mult = BaseMultiplier * (1f + bonus);
            D.Line("[EMBER] 放火刻印 " + count + " 件 → 扩散魔法伤害 +"
                   + (bonus * 100f).ToString("0.#") + "%（倍率 " + BaseMultiplier + " → " + _mult.ToString("0.###") + "）");
        }

        private static float BonusOf(int count)
        {
            if (count <= 0) return 0f;
            float b = count * PerPiece;          // 1 → +50%，2 → +100%，3 → +150%
            return b > MaxBonus ? MaxBonus : b;  // 上限 200%
        }

        /// <summary>当前放火刻印件数：player.playerComponents.inventory.synergy.inscriptions[Arson].count。</summary>
        private static int ArsonCount()
        {
            try
            {
                Characters.Character pl = Patch_ManeOfBeastKing._player;
                // Any missing link on the way to the Arson inscription, or any exception while
                // reading it, counts as zero pieces. That leaves the base multiplier of 3.75.
                if (pl == null || pl.playerComponents == null) return 0;
                var inv = pl.playerComponents.inventory;
                if (inv == null || inv.synergy == null || inv.synergy.inscriptions == null) return 0;
                Inscription ins = inv.synergy.inscriptions[Inscription.Key.Arson];
                return ins == null ? 0 : ins.count;
            }
            catch { return 0; }
        }

        // ---- 技能命中赋予火伤：订阅玩家 Character.onGaveDamage ----
        private static Characters.CharacterStatus.ApplyInfo BurnInfo
        {
            get
            {
                if (_burn == null) _burn = new Characters.CharacterStatus.ApplyInfo(Characters.CharacterStatus.Kind.Burn);
                return _burn;
            }
        }

        /// <summary>多件独立掷骰折算的概率：1 − (1 − p)^n。</summary>
        private static int StackedChance(int per, int n)
        {
            // Zero or one copy both return the single-copy chance unchanged.
            if (n <= 1) return per;
            // The chance that at least one of n independent rolls succeeds, rounded to a whole
            // percent. With per = 10 and n = 2, 1 − 0.9² = 0.19 gives 19; with n = 3, 0.271 gives
            // 27.
            int v = (int)Math.Round((1.0 - Math.Pow(1.0 - per / 100.0, n)) * 100.0);
            return v > 100 ? 100 : v;
        }

        private static void SyncBurnSub(bool hold)
        {
            try
            {
                Characters.Character pl = Patch_ManeOfBeastKing._player;
                if (pl == null) return;
                // Not holding the item detaches from whichever player was subscribed, even if that
                // is a different instance from the current player.
                if (!hold)
                {
                    if (_burnSub != null)
                    {
                        try { _burnSub.onGaveDamage -= OnSkillHitBurn; } catch { }
                        _burnSub = null;
                    }
                    return;
                }
                // If the same player is already subscribed there is nothing to do. A new player
                // instance replaces the old subscription.
                if (ReferenceEquals(_burnSub, pl)) return;
                if (_burnSub != null)
                {
                    try { _burnSub.onGaveDamage -= OnSkillHitBurn; } catch { }
                }
                pl.onGaveDamage += OnSkillHitBurn;
                _burnSub = pl;
                D.Line("[EMBER] 已订阅技能命中事件（命中敌人 10% 概率赋予火伤）");
            }
            catch (Exception ex)
            {
                if (!_burnWarned) { _burnWarned = true; D.Warn("[EMBER] 订阅技能事件失败: " + ex.Message); }
            }
        }

        private static void OnSkillHitBurn(Characters.ITarget target, in Characters.Damage originalDamage, in Characters.Damage gaveDamage, double damageDealt)
        {
            try
            {
                if (!Armed) return;

                // ---- 过滤：玩家技能命中，且目标是有效敌人 ----
                if (gaveDamage.motionType != Characters.Damage.MotionType.Skill) return;
                Characters.Character t = target != null ? target.character : null;
                if (t == null) return;
                // Barrels and the player itself are excluded, so only other characters can be set
                // burning.
                if (t.type == Characters.Character.Type.Barrel) return;
                Characters.Character self = Patch_ManeOfBeastKing._player;
                if (self == null || ReferenceEquals(t, self)) return;

                // ---- 掷骰 ----
                int p = StackedChance(BurnChance, _burnCount);
                if (!MMMaths.PercentChance(p)) return;
                // _burnProcs advances only when the roll passes and GiveStatus reports success.
                if (!self.GiveStatus(t, BurnInfo)) return;

                _burnProcs++;
                if (GearMod.Diag != null && GearMod.Diag.Value)
                    D.Line("[EMBER] 技能点燃命中 " + t.name + "（" + p + "%，" + _burnCount + " 件，累计 " + _burnProcs + " 次）");
            }
            catch (Exception ex)
            {
                if (!_burnWarned) { _burnWarned = true; D.Warn("[EMBER] 点燃判定异常: " + ex.Message); }
            }
        }

        /// <summary>扩散体生成后：把实例上所有 SweepAttack 组件的 hitInfo.damageMultiplier 写为当前倍率。
        /// 尚未算过倍率时先补算。</summary>
        internal static void OnSpawn(UnityEngine.GameObject go)
        {
            try
            {
                if (go == null) return;

                // Covers a spawn that happens before Init or Tick has produced a multiplier.
                // Otherwise the _mult cached at the last count change is used as is.
                bool neededRecompute = (_lastCount < 0);
                if (neededRecompute) Recompute();

                SweepAttack[] sweeps;
                try
                {
                    // The true argument includes inactive children, so components on disabled
                    // parts of the spawned object are updated as well.
                    sweeps = go.GetComponentsInChildren<SweepAttack>(true);
                }
                catch (Exception ex)
                {
                    if (!_warnedSpawn) { _warnedSpawn = true; D.Warn("[EMBER] 遍历扩散体失败: " + ex.Message); }
                    return;
                }
                if (sweeps == null || sweeps.Length == 0)
                {
                    if (!_warnedNoSweep) { _warnedNoSweep = true; D.Warn("[EMBER] 扩散体上找不到 SweepAttack 组件"); }
                    return;
                }

                int n = 0;
                for (int i = 0; i < sweeps.Length; i++)
                {
                    SweepAttack s = sweeps[i];
                    if (s == null) continue;
                    HitInfo info = null;
                    try { info = s.hitInfo; } catch { info = null; }
                    if (info == null) continue;
                    // 写入当前倍率
                    info.damageMultiplier = _mult;
                    n++;
                }

                // This branch runs for the first three spawns, and after that only while
                // GearMod.Diag is on.
                if (_logged < 3 || (GearMod.Diag != null && GearMod.Diag.Value))
                {
                    if (_logged < 3) _logged++;
                    D.Line("[EMBER] 扩散体倍率写为 ×" + _mult.ToString("0.###")
                           + "（" + n + " 个 SweepAttack，" + go.name + "）");
                }
            }
            catch (Exception ex) { D.Warn("[EMBER] OnSpawn 异常: " + ex.Message); }
        }
    }

}
