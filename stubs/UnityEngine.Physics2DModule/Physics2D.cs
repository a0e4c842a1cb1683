// Stand-in for Unity's Physics2D queries: computed over every enabled Collider2D on an active object,
// each asked through OverlapPoint and StandInCast (a box by default), filtered by the layer mask.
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
            Candidates(layerMask).FirstOrDefault(c => c.OverlapPoint(point));

        /// <summary>The first collider along the segment from start to end (one that holds start is hit at start).</summary>
        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask)
        {
            RaycastHit2D best = default;
            float bestT = float.MaxValue;
            Vector2 d = end - start;
            foreach (Collider2D c in Candidates(layerMask))
            {
                if (c.StandInCast(start, d, out float t) && t < bestT)
                {
                    bestT = t;
                    best = new RaycastHit2D { collider = c, point = start + d * t };
                }
            }
            return best;
        }

        private static System.Collections.Generic.IEnumerable<Collider2D> Candidates(int layerMask) =>
            Object.FindObjectsOfType<Collider2D>().Where(c => c.isActiveAndEnabled && (layerMask & (1 << c.gameObject.layer)) != 0);
    }
}
