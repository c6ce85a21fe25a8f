// Stand-in for the game (not the real game), written from the plug-in's callers.
using System.Collections.Generic;
using UnityEngine;

namespace Characters.Marks
{
    public partial class MarkInfo : ScriptableObject
    {
        public int maxStack;
    }

    // The marks a character carries, by kind.
    public partial class Mark : MonoBehaviour
    {
        private readonly Dictionary<MarkInfo, float> _stacks = new Dictionary<MarkInfo, float>();

        public float GetStack(MarkInfo mark)
        {
            float stack;
            return mark != null && _stacks.TryGetValue(mark, out stack) ? stack : 0f;
        }

        // Adds stacks, up to the mark's maxStack.
        public void AddStack(MarkInfo mark, float count)
        {
            if (mark == null) return;
            _stacks[mark] = Mathf.Min(GetStack(mark) + count, mark.maxStack);
        }

        public void ClearStack(MarkInfo mark)
        {
            if (mark != null) _stacks.Remove(mark);
        }
    }
}
