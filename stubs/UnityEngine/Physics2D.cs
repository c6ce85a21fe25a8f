// Stand-in for the Unity engine (not the real engine): Collider2D, CircleCollider2D, Physics2D, RaycastHit2D. No bodies or contacts: a ray cast meets colliders by their shapes.
namespace UnityEngine
{
    public class Collider2D : Behaviour
    {
        /// <summary>World-space bounds; a plain Collider2D has an empty box at its position.</summary>
        public Bounds bounds { get { return GetBounds(); } }

        internal virtual Bounds GetBounds() { return new Bounds(transform.position, Vector3.zero); }

        /// <summary>Where a ray (unit direction) first meets the collider, as a distance along it; 0 when it starts inside.</summary>
        internal virtual bool Cast(Vector2 origin, Vector2 direction, out float distance)
        {
            Bounds b = bounds;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            distance = 0f;
            for (int axis = 0; axis < 2; axis++)
            {
                float o = axis == 0 ? origin.x : origin.y, d = axis == 0 ? direction.x : direction.y;
                float lo = axis == 0 ? b.min.x : b.min.y, hi = axis == 0 ? b.max.x : b.max.y;
                if (d == 0f) { if (o < lo || o > hi) return false; continue; }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                near = System.Math.Max(near, System.Math.Min(t1, t2));
                far = System.Math.Min(far, System.Math.Max(t1, t2));
            }
            if (far < 0f || near > far) return false;
            distance = System.Math.Max(0f, near);
            return true;
        }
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

        internal override bool Cast(Vector2 origin, Vector2 direction, out float distance)
        {
            Vector3 s = transform.lossyScale;
            float r = radius * System.Math.Max(System.Math.Abs(s.x), System.Math.Abs(s.y));
            Vector2 m = origin - (Vector2)transform.position;
            float b = m.x * direction.x + m.y * direction.y, c = m.x * m.x + m.y * m.y - r * r;
            distance = 0f;
            if (c <= 0f) return true;
            float disc = b * b - c;
            if (b > 0f || disc < 0f) return false;
            distance = -b - (float)System.Math.Sqrt(disc);
            return true;
        }
    }

    public struct RaycastHit2D
    {
        public Vector2 point { get; set; }
        public Collider2D collider { get; set; }
    }

    public static class Physics2D
    {
        /// <summary>The nearest enabled collider on the mask's layers within distance along the ray; a miss has a null collider.</summary>
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = -5)
        {
            RaycastHit2D hit = default(RaycastHit2D);
            Vector2 d = direction.normalized;
            foreach (Collider2D c in Object.FindObjectsOfType<Collider2D>())
            {
                float t;
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0 || !c.Cast(origin, d, out t) || t > distance) continue;
                distance = t;
                hit = new RaycastHit2D { point = origin + d * t, collider = c };
            }
            return hit;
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
