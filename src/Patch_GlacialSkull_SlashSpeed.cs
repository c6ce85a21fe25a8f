using System;
using Characters.Actions;
using UnityEngine;
using Action = Characters.Actions.Action;

namespace ZalmeZo
{
    // glacial_skull_3 武器的「划破冰河」(GlacierSlash) 动作出手速度 ×1.5。
    // 只改 action.extraSpeedMultiplier，不改伤害。每把武器实例最多查找 3 次。
    internal static class Patch_GlacialSkull_SlashSpeed
    {
        /// <summary>
        /// Values above 1 speed the action up. Only extraSpeedMultiplier is written; damage is
        /// never touched.
        /// </summary>
        private const float Mult = 1.5f;

        private static Action _act;
        private static int _weaponId;
        private static int _tries;
        private static int _log;

        internal static void Tick(Characters.Character p)
        {
            try
            {
                Characters.Gear.Weapons.Weapon w = null;
                try { w = p.playerComponents.inventory.weapon.current; } catch { return; }
                if (w == null || w.gameObject == null) { return; }

                string n = w.name;
                if (string.IsNullOrEmpty(n) ||
                    n.IndexOf("GlacialSkull_3", StringComparison.OrdinalIgnoreCase) < 0) { return; }

                int id = w.gameObject.GetInstanceID();
                // A different weapon instance resets the cached action and the search budget. So a
                // new copy of the same weapon gets searched again.
                if (id != _weaponId)
                {
                    _weaponId = id;
                    _tries = 0;
                    _act = null;
                }
                // The multiplier is written once per instance. It is not reapplied on later ticks.
                if (_act != null) { return; }
                // A weapon without the action is searched at most 3 times. That avoids a hierarchy
                // walk on every tick.
                if (_tries >= 3) { return; }
                _tries++;

                _act = FindSlash(w.gameObject);
                if (_act == null)
                {
                    // _log is shared by both messages. Failures are logged while it is under 4 and
                    // successes while it is under 6.
                    if (_log++ < 4)
                    {
                        D.Line("[GLACIAL] 划破冰河提速：当前武器没有 GlacierSlash 动作（" + n + "）");
                    }
                    return;
                }

                _act.extraSpeedMultiplier = Mult;
                if (_log++ < 6)
                {
                    D.Line("[GLACIAL] 划破冰河出手速度 ×" + Mult.ToString("F1")
                        + "（" + _act.gameObject.name + " / " + n + "）");
                }
            }
            catch { }
        }

        private static Action FindSlash(GameObject root)
        {
            try
            {
                if (root == null) { return null; }
                // Passing true includes inactive children, so an action on a disabled object is
                // still found.
                Action[] acts = root.GetComponentsInChildren<Action>(true);
                if (acts == null) { return null; }
                for (int i = 0; i < acts.Length; i++)
                {
                    Action a = acts[i];
                    if (a == null || a.gameObject == null) { continue; }
                    // This is a case-insensitive substring match. The first match in hierarchy
                    // order wins.
                    if (a.gameObject.name.IndexOf("GlacierSlash", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return a;
                    }
                }
            }
            catch { }
            return null;
        }
    }
}
