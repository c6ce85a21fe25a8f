// Stand-in for the Unity engine (not the real engine): Collider2D, CircleCollider2D, Physics2D, RaycastHit2D. There is no physics.
namespace UnityEngine
{
    public class Collider2D : Behaviour
    {
        /// <summary>World-space bounds; a plain Collider2D has an empty box at its position.</summary>
        public Bounds bounds { get { return GetBounds(); } }

        internal virtual Bounds GetBounds() { return new Bounds(transform.position, Vector3.zero); }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;

        internal override Bounds GetBounds()
        {
            Vector3 s = transform.lossyScale;
            float r = radius * System.Math.Max(System.Math.Abs(s.x), System.Math.Abs(s.y));
            return new Bounds(transform.position, new Vector3(2f * r, 2f * r, 0f));
        }
    }

    public struct RaycastHit2D
    {
        public Vector2 point { get; set; }
        public Collider2D collider { get; set; }
    }

    public static class Physics2D
    {
        /// <summary>Always a miss (collider null): the stand-in has no physics.</summary>
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = -5)
        {
            return default(RaycastHit2D);
        }
    }
}

namespace UnityEngine
{
    public struct ContactFilter2D
    {
        public LayerMask layerMask;
        public bool useLayerMask;
    }
}
