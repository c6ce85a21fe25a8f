// Stand-in for the Unity engine (not the real engine): UnityEngine.EventSystems, UnityEngine.UI.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    /// <summary>The first enabled EventSystem becomes current; it clears current when disabled.</summary>
    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        GameObject m_selected;

        /// <summary>
        /// Only stores the object, unlike Unity, which also sends deselect and select events to the
        /// old and new selection.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) { m_selected = selected; }

        protected virtual void OnEnable() { if (current == null) current = this; }

        protected virtual void OnDisable() { if (ReferenceEquals(current, this)) current = null; }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public float fillAmount { get; set; } = 1f;
    }

    public class Text : Graphic
    {
        public virtual string text { get; set; } = "";
    }

    public struct Navigation
    {
        [Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
    }

    public class Button : Selectable
    {
    }
}
