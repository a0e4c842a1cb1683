// Stand-in for Unity's 2D colliders (UnityEngine.Physics2DModule): Collider2D and BoxCollider2D as
// axis-aligned boxes placed by their transform's position and scale.
namespace UnityEngine
{
    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }

        public Vector2 offset { get; set; }

        /// <summary>The world-space box the collider covers (a bare Collider2D covers just its position).</summary>
        public virtual Bounds bounds => new Bounds(transform.TransformPoint(offset), Vector3.zero);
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
