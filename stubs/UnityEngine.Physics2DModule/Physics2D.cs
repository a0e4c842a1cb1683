// Stand-in for Unity's Physics2D queries: computed over every enabled Collider2D on an active object,
// each taken as its axis-aligned bounds box, filtered by the layer mask.
using System.Linq;

namespace UnityEngine
{
    public struct RaycastHit2D
    {
        public Collider2D collider { get; set; }

        public Vector2 point { get; set; }

        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public static class Physics2D
    {
        public static Collider2D OverlapPoint(Vector2 point, int layerMask) =>
            Candidates(layerMask).FirstOrDefault(c =>
            {
                Bounds b = c.bounds;
                return point.x >= b.min.x && point.x <= b.max.x && point.y >= b.min.y && point.y <= b.max.y;
            });

        /// <summary>The first collider along the segment from start to end (one that holds start is hit at start).</summary>
        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask)
        {
            RaycastHit2D best = default;
            float bestT = float.MaxValue;
            Vector2 d = end - start;
            foreach (Collider2D c in Candidates(layerMask))
            {
                Bounds b = c.bounds;
                // Slab test: the part of the segment (t in 0..1) inside the box on both axes.
                float tMin = 0f, tMax = 1f;
                if (!Clip(start.x, d.x, b.min.x, b.max.x, ref tMin, ref tMax)) continue;
                if (!Clip(start.y, d.y, b.min.y, b.max.y, ref tMin, ref tMax)) continue;
                if (tMin < bestT)
                {
                    bestT = tMin;
                    best = new RaycastHit2D { collider = c, point = start + d * tMin };
                }
            }
            return best;
        }

        private static bool Clip(float origin, float delta, float min, float max, ref float tMin, ref float tMax)
        {
            if (delta == 0f) return origin >= min && origin <= max;
            float t1 = (min - origin) / delta;
            float t2 = (max - origin) / delta;
            if (t1 > t2) (t1, t2) = (t2, t1);
            tMin = Mathf.Max(tMin, t1);
            tMax = Mathf.Min(tMax, t2);
            return tMin <= tMax;
        }

        private static System.Collections.Generic.IEnumerable<Collider2D> Candidates(int layerMask) =>
            Object.FindObjectsOfType<Collider2D>().Where(c => c.isActiveAndEnabled && (layerMask & (1 << c.gameObject.layer)) != 0);
    }
}
