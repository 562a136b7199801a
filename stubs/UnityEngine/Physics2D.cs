// Stand-in for the Unity engine's 2D physics: bodies keep the velocity they are given; box
// colliders on named layers answer raycasts.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Raycasts here test each collider's axis-aligned bounds, which for a box ignore the
    /// transform's scale and rotation and are zero-sized for other collider types, whereas Unity
    /// hits each collider's true, transformed shape.
    /// </summary>
    public class Rigidbody2D : Component
    {
        public Vector2 velocity { get; set; }
        public float angularVelocity { get; set; }
    }

    public class Collider2D : Behaviour
    {
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        public Vector2 offset { get; set; }

        public override Bounds bounds => new Bounds((Vector2)transform.position + offset, size);
    }

    public struct RaycastHit2D
    {
        public Vector2 point { get; internal set; }
        public float distance { get; internal set; }
        public Collider2D collider { get; internal set; }

        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public struct LayerMask
    {
        private static readonly List<string> names = new List<string> { "Default" };

        /// <summary>The layer's index; a name not seen before is given the next free one.</summary>
        public static int NameToLayer(string layerName)
        {
            // Unity returns -1 for a name that is not a defined layer; this stub registers the
            // name instead.
            int i = names.IndexOf(layerName);
            if (i >= 0) return i;
            names.Add(layerName);
            return names.Count - 1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) mask |= 1 << NameToLayer(n);
            return mask;
        }
    }

    public static class Physics2D
    {
        /// <summary>The nearest enabled collider on a layer of the mask that the ray enters within distance.</summary>
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = ~0)
        {
            var best = new RaycastHit2D();
            Vector2 dir = direction.normalized;
            foreach (Collider2D c in Object.FindObjectsOfType<Collider2D>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                Bounds b = c.bounds;
                if (!Enter(origin.x, dir.x, b.min.x, b.max.x, out float tx0, out float tx1)) continue;
                if (!Enter(origin.y, dir.y, b.min.y, b.max.y, out float ty0, out float ty1)) continue;
                float t0 = Mathf.Max(Mathf.Max(tx0, ty0), 0f), t1 = Mathf.Min(tx1, ty1);
                if (t0 > t1 || t0 > distance || (best.collider != null && t0 >= best.distance)) continue;
                best = new RaycastHit2D { point = origin + dir * t0, distance = t0, collider = c };
            }
            return best;
        }

        private static bool Enter(float o, float d, float min, float max, out float t0, out float t1)
        {
            if (Mathf.Abs(d) < 1e-9f)
            {
                t0 = float.NegativeInfinity;
                t1 = float.PositiveInfinity;
                return o >= min && o <= max;
            }
            float a = (min - o) / d, b = (max - o) / d;
            t0 = Mathf.Min(a, b);
            t1 = Mathf.Max(a, b);
            return true;
        }
    }
}
