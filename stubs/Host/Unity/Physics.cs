/*
 * Stand-in for Unity's physics components: colliders whose world bounds and ClosestPoint are
 * computed from their transform (box, sphere, capsule exactly; a mesh collider as a point),
 * and Rigidbody, whose pose is its transform's and which HostLoop moves each fixed step.
 */
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// isTrigger here, like SphereCollider.center and CapsuleCollider.direction, has no setter
        /// and keeps its default. Unity lets all three be set.
        /// </summary>
        public bool isTrigger { get; }
        /// <summary>
        /// MeshCollider gets this zero-size box at the transform position. Unity's mesh collider
        /// bounds enclose the mesh.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        // A point inside gives itself back, as in Unity.
        public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        internal Vector3 BoxClosest(Vector3 p, Vector3 center, Vector3 size)
        {
            var l = transform.InverseTransformPoint(p) - center;
            var h = size * 0.5f;
            var c = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return transform.TransformPoint(center + c);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => transform.ToWorld(new Bounds(center, size));
        public override Vector3 ClosestPoint(Vector3 position) => BoxClosest(position, center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; }
        public float radius { get; set; } = 0.5f;
        private float WorldRadius
        {
            get { var s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); }
        }
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));
        public override Vector3 ClosestPoint(Vector3 position)
        {
            var c = transform.TransformPoint(center);
            var d = position - c;
            float r = WorldRadius;
            return d.magnitude <= r ? position : c + d.normalized * r;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; } = 1;   // 0 = X, 1 = Y, 2 = Z

        private void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            s = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            int d = Mathf.Clamp(direction, 0, 2);
            r = radius * Mathf.Max(s[(d + 1) % 3], s[(d + 2) % 3]);
            float half = Mathf.Max(0f, height * s[d] * 0.5f - r);
            var axis = Vector3.zero;
            axis[d] = 1f;
            axis = transform.rotation * axis;
            var c = transform.TransformPoint(center);
            a = c - axis * half;
            b = c + axis * half;
        }

        public override Bounds bounds
        {
            get
            {
                Segment(out var a, out var b, out float r);
                var box = new Bounds(a, Vector3.zero);
                box.Encapsulate(b);
                box.extents += Vector3.one * r;
                return box;
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Segment(out var a, out var b, out float r);
            var ab = b - a;
            float len = ab.sqrMagnitude;
            var s = len > 0f ? a + ab * Mathf.Clamp01(Vector3.Dot(position - a, ab) / len) : a;
            var d = position - s;
            return d.magnitude <= r ? position : s + d.normalized * r;
        }
    }

    public class MeshCollider : Collider
    {
        public bool convex { get; }
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation => transform.rotation;
        public Vector3 linearVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        /// <summary>
        /// centerOfMass stays zero, so worldCenterOfMass equals position. Unity computes it from
        /// the colliders and allows setting it.
        /// </summary>
        public Vector3 centerOfMass { get; }
        public Vector3 worldCenterOfMass => position + rotation * centerOfMass;
    }
}
