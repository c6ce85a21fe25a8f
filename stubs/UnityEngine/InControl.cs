// Stand-in for the Unity engine (not the real engine): InControl's PlayerAction.
using System.Collections.Generic;
using UnityEngine;

namespace InControl
{
    /// <summary>
    /// State is set by the caller with the stand-in-only SetPressed; a press edge (WasPressed)
    /// lasts until the end of the next StandIn.Step.
    /// </summary>
    public class PlayerAction
    {
        static readonly List<PlayerAction> s_withEdges = new List<PlayerAction>();

        int m_pressedUntil = -1;

        public PlayerAction(string name) { Name = name; }

        public string Name { get; private set; }
        public bool IsPressed { get; private set; }
        public bool WasPressed { get { return m_pressedUntil >= 0; } }

        // ---- stand-in only ----
        public void SetPressed(bool pressed)
        {
            if (pressed == IsPressed) return;
            IsPressed = pressed;
            if (pressed) m_pressedUntil = Time.frameCount + 1;
            if (!s_withEdges.Contains(this)) s_withEdges.Add(this);
        }

        internal static void EndFrame(bool clearAll)
        {
            foreach (PlayerAction a in s_withEdges.ToArray())
            {
                if (clearAll || a.m_pressedUntil <= Time.frameCount) a.m_pressedUntil = -1;
                if (a.m_pressedUntil < 0) s_withEdges.Remove(a);
            }
        }
    }
}
