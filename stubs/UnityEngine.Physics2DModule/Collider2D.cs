// Stand-in for Unity's 2D colliders (UnityEngine.Physics2DModule): Collider2D and BoxCollider2D as
// axis-aligned boxes placed by their transform's position and scale (a collider of another shape
// overrides OverlapPoint and StandInCast).
namespace UnityEngine
{
    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }

        public Vector2 offset { get; set; }

        /// <summary>The world-space box the collider covers (a bare Collider2D covers just its position).</summary>
        public virtual Bounds bounds => new Bounds(transform.TransformPoint(offset), Vector3.zero);

        /// <summary>Whether the collider covers the point (here: its bounds box).</summary>
        public virtual bool OverlapPoint(Vector2 point)
        {
            Bounds b = bounds;
            return point.x >= b.min.x && point.x <= b.max.x && point.y >= b.min.y && point.y <= b.max.y;
        }

        /// <summary>Where the segment from start by delta first enters the collider, as a fraction of it (its bounds box here).</summary>
        public virtual bool StandInCast(Vector2 start, Vector2 delta, out float fraction)
        {
            Bounds b = bounds;
            // Slab test: the part of the segment (t in 0..1) inside the box on both axes.
            float tMin = 0f, tMax = 1f;
            fraction = 0f;
            if (!Clip(start.x, delta.x, b.min.x, b.max.x, ref tMin, ref tMax) || !Clip(start.y, delta.y, b.min.y, b.max.y, ref tMin, ref tMax))
                return false;
            fraction = tMin;
            return true;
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
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                Vector3 worldSize = new Vector3(Mathf.Abs(size.x * scale.x), Mathf.Abs(size.y * scale.y), 0f);
                return new Bounds(transform.TransformPoint(offset), worldSize);
            }
        }
    }
}
