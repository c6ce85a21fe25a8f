/*
 * Multiplies the multiplier of each outgoing damage whose key contains "Spirit" by about 1.4815
 * while the player holds a Desair item. Together with the game's own ×1.35, this gives about ×2.0
 * (1.35 × 1.4815 ≈ 2.0). Init and Tick keep the shared _holds flag in step with the inventory and
 * make sure both handlers are hooked onto the current player object. OnGiveDamage does the
 * scaling. OnGaveDamageCheck runs only when the Diag setting is on and logs how the multipliers
 * changed. The handlers are attached once per player object, so holding several copies never
 * applies the factor twice.
 */
using System;
using Characters;
using Characters.Gear.Items;

namespace ZalmeZo
{
    // 预兆「迪塞尔」：持有时精灵伤害再 ×1.4815，与原版 +35% 相乘合计 ×2.0（+100%）
    internal static class DesairSpiritPowerMod
    {
        private const string Prefab = "Desair";
        private const string SpiritKey = "Spirit";
        private const float OriginalFactor = 1.35f;
        private const float TotalFactor = 2f;
        /// <summary>
        /// Chosen so that 1.35 × 1.4814814 = 2.0 within float precision; a different total means
        /// recomputing this as total / 1.35 and changing FactorText and TotalText to match.
        /// </summary>
        private const float Factor = 1.4814814f;     // = 2.0 / 1.35
        private const string FactorText = "1.4815";
        private const string TotalText = "2.0";

        /// <summary>
        /// The character currently carrying both handlers; compared by reference, so a replaced
        /// player object triggers a resubscribe.
        /// </summary>
        private static Character _subscribed;
        /// <summary>
        /// The on/off switch read by both handlers; Init sets it on equip, and each Tick overwrites
        /// it from the inventory check.
        /// </summary>
        private static bool _holds;
        private static bool _multiLogged;
        /// <summary>
        /// Log quotas: _logged caps the always-on damage lines at 3, _diag caps extra Diag lines at
        /// 10, and _gaveLogged caps the ratio check at 3; all three are reset when a new player
        /// object is subscribed.
        /// </summary>
        private static int _diag;
        private static int _logged;
        private static int _gaveLogged;
        private static bool _numDiag;

        internal static void Init(Item item)
        {
            try
            {
                string name = item != null ? (item.name ?? "") : "";
                // The "already active" note prints once per held period, because _multiLogged is
                // cleared only when Tick sees the item go from not held to held.
                if (name.IndexOf(Prefab, StringComparison.OrdinalIgnoreCase) >= 0 && _holds && !_multiLogged)
                {
                    _multiLogged = true;
                    D.Line("[DESAIR] 已有迪塞尔在生效 → 再次装备不叠加（仍为合计 ×" + TotalText + "）");
                }
                // Set here as well as in Tick, so the bonus applies from the moment of equip
                // instead of from the next Tick.
                _holds = true;
                D.Line("[DESAIR] 已装备预兆：迪塞尔 → 精灵伤害合计 ×" + TotalText + "（+100%）生效（原版 +35% × 本模组 ×"
                    + FactorText + " = ×" + TotalText + "）");
                Character player = Patch_ManeOfBeastKing._player;
                if (player != null) EnsureSubscribed(player);
            }
            catch (Exception e) { D.Err("DesairSpiritPowerMod.Init 异常: " + e.Message); }
        }

        internal static void Tick()
        {
            try
            {
                Character player = Patch_ManeOfBeastKing._player;
                if (player == null) return;
                bool holds = GearMod.PlayerHoldsPrefab(Prefab);
                // Cached each Tick so the per-hit diagnostic handler reads a plain bool.
                _numDiag = GearMod.Diag != null && GearMod.Diag.Value;
                if (holds != _holds)
                {
                    _holds = holds;
                    if (holds) _multiLogged = false;
                    D.Line(holds
                        ? "[DESAIR] 检测到持有迪塞尔 → 精灵伤害合计 ×" + TotalText + "（+100%）生效"
                        : "[DESAIR] 未持有迪塞尔 → 精灵伤害加成已停用");
                }
                EnsureSubscribed(player);
            }
            catch (Exception e) { GearMod.TickError("DesairSpiritPower", e); }
        }

        // 换了玩家对象才重新订阅造成伤害事件
        private static void EnsureSubscribed(Character player)
        {
            if (ReferenceEquals(_subscribed, player)) return;
            // Unhooks the previous character first so it stops receiving the bonus; failures there
            // are swallowed because that object may already be gone.
            if (_subscribed != null)
            {
                try { _subscribed.onGiveDamage.Remove(OnGiveDamage); } catch { }
                try { _subscribed.onGaveDamage -= OnGaveDamageCheck; } catch { }
            }
            player.onGiveDamage.Add(0, OnGiveDamage);
            player.onGaveDamage += OnGaveDamageCheck;
            _subscribed = player;
            _diag = 0;
            _logged = 0;
            _gaveLogged = 0;
            D.Line("[DESAIR] 已订阅造成伤害事件：持有迪塞尔时所有精灵伤害合计 ×" + TotalText
                + "（本模组 ×" + FactorText + "，与原版 +35% 相乘）");
        }

        // 诊断：核对 onGiveDamage 链前后的倍率（最多记 3 次）
        private static void OnGaveDamageCheck(ITarget target, in Damage originalDamage, in Damage tookDamage, double dealt)
        {
            try
            {
                if (!_numDiag) return;
                if (!_holds) return;
                if (_gaveLogged >= 3) return;
                string key = originalDamage.key;
                if (key == null || key.IndexOf(SpiritKey, StringComparison.OrdinalIgnoreCase) < 0) return;
                // Hits with the Fixed attribute are skipped. A before-product of zero is rejected
                // below, so the ratio never divides by zero.
                if (originalDamage.attribute.ToString() == "Fixed") return;
                if (originalDamage.amount <= 0.0) return;
                // Both values are the product of multiplier and percentMultiplier; e.g. before 1.0
                // × 1.0 and after 2.0 × 1.0 log a chain ratio of 2.
                double before = originalDamage.multiplier * originalDamage.percentMultiplier;
                double after = tookDamage.multiplier * tookDamage.percentMultiplier;
                if (before <= 0.0) return;
                _gaveLogged++;
                D.Line(string.Concat(new string[] {
                    "[DESAIR][NUM] 精灵伤害核对：base=", N(originalDamage.@base),
                    "，onGiveDamage 前 mult=", N(originalDamage.multiplier),
                    " pct=", N(originalDamage.percentMultiplier),
                    "（amount=", N(originalDamage.amount),
                    "） → 后 mult=", N(tookDamage.multiplier),
                    " pct=", N(tookDamage.percentMultiplier),
                    "（amount=", N(tookDamage.amount),
                    "） ║ onGiveDamage 链总倍率 = ", N(after / before),
                    "（只有本模组时应为 2.0；火焰之柜/残火等其它增幅会再乘上去）",
                    tookDamage.critical ? "，本次暴击（amount 比含暴击倍率）" : "",
                    "，实际掉血 ", N(dealt),
                }));
            }
            catch (Exception e) { GearMod.TickError("DesairSpiritPower.OnGaveDamage", e); }
        }

        private static string N(double v)
        {
            // Prints up to three decimals and drops trailing zeros: 1.4814814 prints as "1.481"
            // and 2.0 as "2".
            return v.ToString("0.###");
        }

        private static bool OnGiveDamage(ITarget target, ref Damage damage)
        {
            try
            {
                // Returns false on every path, including after an exception; its only effect is
                // the in-place change to damage through ref.
                if (!_holds) return false;
                string key = damage.key;
                if (key == null || key.IndexOf(SpiritKey, StringComparison.OrdinalIgnoreCase) < 0) return false;
                // Applied once per hit however many copies are held, since only one handler is
                // registered per player.
                damage.multiplier *= Factor;
                bool first = _logged < 3;
                // The first 3 scaled hits are always logged. With Diag on, up to 10 further hits
                // are also logged, and _logged counts both kinds, so its number keeps rising
                // across them.
                bool diag = GearMod.Diag != null && GearMod.Diag.Value && _diag < 10;
                if (first || diag)
                {
                    _logged++;
                    if (diag) _diag++;
                    D.Line("[DESAIR][DMG] 精灵伤害 ×" + FactorText + "（key=" + key
                        + "，" + damage.motionType.ToString()
                        + "，" + damage.attackType.ToString()
                        + "，第 " + _logged + " 次）");
                }
                return false;
            }
            catch (Exception e)
            {
                GearMod.TickError("DesairSpiritPower.OnGiveDamage", e);
                return false;
            }
        }
    }
}
