// Stand-in for UnityEngine's physics (Collider kinds, CharacterController, Rigidbody, RaycastHit, Physics):
// no simulation. Casts and overlaps test the world-space bounding box of every enabled collider on an
// active GameObject (a ray tests a BoxCollider's own turned box), honouring layer masks; Rigidbody calls
// change only what they directly set.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Answers physics queries from box geometry. Candidates keeps the enabled colliders on active
    /// objects that match the layer mask and trigger setting. Sweep tests each one through SweepOne
    /// and sorts the hits by distance, and the single-hit casts take the nearest. No body moves
    /// between calls, and every shape except a BoxCollider hit by a ray is tested as its world box.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] bool m_IsTrigger;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>The world-space box around the collider's shape.</summary>
        public Bounds bounds => WorldBox();
        internal virtual Bounds WorldBox() => PlainBounds.ToWorld(transform, LocalBox());
        internal virtual Bounds LocalBox() => new Bounds(Vector3.zero, Vector3.zero);
        /// <summary>
        /// Gives the nearest point on the world box, so for spheres, capsules and meshes it can lie
        /// off the surface point Unity would return.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !gameObject.activeInHierarchy) return false;
            return Physics.SweepOne(this, ray.origin, ray.direction, Vector3.zero, maxDistance, false, out hitInfo);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox() => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBox() => new Bounds(center, Vector3.one * (2f * radius));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0, 1, 2 = along X, Y, Z.</summary>
        public int direction { get; set; } = 1;
        internal override Bounds LocalBox() => CapsuleBox(center, radius, height, direction);
        internal static Bounds CapsuleBox(Vector3 center, float radius, float height, int direction)
        {
            var size = Vector3.one * (2f * radius);
            size[direction] = Math.Max(height, 2f * radius);
            return new Bounds(center, size);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBox() => sharedMesh != null ? sharedMesh.bounds : base.LocalBox();
    }

    /// <summary>Move adds the motion to the transform's position; nothing blocks it.</summary>
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 velocity { get; private set; }
        internal override Bounds LocalBox() => CapsuleCollider.CapsuleBox(center, radius, height, 1);
        // The controller's capsule stays upright whatever the transform's rotation (a first-person body
        // pitched with the view does not tilt it).
        internal override Bounds WorldBox() => new Bounds(transform.position + center, LocalBox().size);
        public CollisionFlags Move(Vector3 motion)
        {
            transform.position = transform.position + motion;
            velocity = Time.deltaTime > 0 ? motion / Time.deltaTime : Vector3.zero;
            // Always CollisionFlags.None, where Unity reports which sides of the capsule touched
            // something during the move.
            return CollisionFlags.None;
        }
    }

    /// <summary>Keeps its values; AddForce changes velocity, MovePosition/MoveRotation set the transform. Nothing integrates.</summary>
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool isKinematic { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        /// <summary>
        /// Velocity changes at once, where Unity queues the force and applies it in the next
        /// physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: velocity += force * (Time.fixedDeltaTime / mass); break;
                case ForceMode.Acceleration: velocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: velocity += force / mass; break;
                case ForceMode.VelocityChange: velocity += force; break;
            }
        }
        /// <summary>
        /// Sets the transform at once, where Unity moves the body during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal int m_TriangleIndex;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        /// <summary>-1: no mesh triangles are tested.</summary>
        public int triangleIndex => m_TriangleIndex;
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        /// <summary>The hit rigidbody's transform, else the collider's.</summary>
        public Transform transform
        {
            get
            {
                var rb = rigidbody;
                if (rb != null) return rb.transform;
                return m_Collider != null ? m_Collider.transform : null;
            }
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                yield return c;
            }
        }

        /// <summary>
        /// Sweeps a box of half size `expand` (zero for a ray) from origin along direction against the
        /// collider's world box. A start inside the box counts only when includeStart (distance 0, point
        /// zero, normal against the sweep), as Unity's *CastAll report it.
        /// </summary>
        internal static bool SweepOne(Collider c, Vector3 origin, Vector3 direction, Vector3 expand, float maxDistance, bool includeStart, out RaycastHit hit)
        {
            // A ray against a box collider tests the box itself, in the collider's own space, as Unity
            // does (a turned machine's box is not its larger world bounds).
            if (c is BoxCollider && expand == Vector3.zero && direction != Vector3.zero)
            {
                var t = c.transform;
                Vector3 o = t.InverseTransformPoint(origin), d = t.InverseTransformDirection(direction.normalized);
                var b0 = c.LocalBox();
                bool inside0 = o.x >= b0.min.x && o.x <= b0.max.x && o.y >= b0.min.y && o.y <= b0.max.y && o.z >= b0.min.z && o.z <= b0.max.z;
                if (inside0 && !includeStart) { hit = default; return false; }
                if (!inside0)
                {
                    Vector3 ls = t.lossyScale;
                    Vector3 dl = new Vector3(d.x / ls.x, d.y / ls.y, d.z / ls.z);
                    if (!SweepBox(b0, o, dl, Vector3.zero, float.PositiveInfinity, false, c, out hit)) return false;
                    Vector3 p = t.TransformPoint(hit.point);
                    float dist = (p - origin).magnitude;
                    if (dist > maxDistance) { hit = default; return false; }
                    hit = new RaycastHit { m_Collider = c, m_TriangleIndex = -1, point = p, normal = t.TransformDirection(hit.normal).normalized, distance = dist };
                    return true;
                }
            }
            return SweepBox(c.bounds, origin, direction, expand, maxDistance, includeStart, c, out hit);
        }

        static bool SweepBox(Bounds b, Vector3 origin, Vector3 direction, Vector3 expand, float maxDistance, bool includeStart, Collider c, out RaycastHit hit)
        {
            hit = default;
            b.extents += expand;
            var dir = direction.normalized;
            Vector3 min = b.min, max = b.max;
            bool inside = origin.x >= min.x && origin.x <= max.x && origin.y >= min.y && origin.y <= max.y && origin.z >= min.z && origin.z <= max.z;
            if (inside)
            {
                if (!includeStart) return false;
                hit = new RaycastHit { m_Collider = c, m_TriangleIndex = -1, point = Vector3.zero, normal = -dir, distance = 0f };
                return true;
            }
            if (dir == Vector3.zero) return false;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-12f)
                {
                    if (origin[i] < min[i] || origin[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - origin[i]) / dir[i], t2 = (max[i] - origin[i]) / dir[i];
                if (t1 > t2) { var s = t1; t1 = t2; t2 = s; }
                if (t1 > tmin) { tmin = t1; axis = i; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0 || tmin > maxDistance) return false;
            var n = Vector3.zero;
            n[axis] = dir[axis] > 0 ? -1f : 1f;
            var p = origin + dir * tmin;
            p[axis] += n[axis] * -expand[axis];
            hit = new RaycastHit { m_Collider = c, m_TriangleIndex = -1, point = p, normal = n, distance = tmin };
            return true;
        }

        static RaycastHit[] Sweep(Vector3 origin, Vector3 direction, Vector3 expand, float maxDistance, int layerMask, QueryTriggerInteraction q, bool includeStart)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, q))
                if (SweepOne(c, origin, direction, expand, maxDistance, includeStart, out var h)) hits.Add(h);
            // Hits come back sorted nearest first, where Unity's RaycastAll and SphereCastAll give
            // no guaranteed order.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        static bool Nearest(RaycastHit[] hits, out RaycastHit hit)
        {
            hit = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(Sweep(origin, direction, Vector3.zero, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(ray.origin, ray.direction, Vector3.zero, maxDistance, layerMask, queryTriggerInteraction, false);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, direction, Vector3.zero, maxDistance, layerMask, queryTriggerInteraction, false);

        public static bool SphereCast(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>
        /// The sphere is swept as a cube of half size radius, so it can report hits near box
        /// corners where Unity's sphere would pass by.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(Sweep(origin, direction, Vector3.one * radius, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(ray.origin, ray.direction, Vector3.one * radius, maxDistance, layerMask, queryTriggerInteraction, true);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, direction, Vector3.one * radius, maxDistance, layerMask, queryTriggerInteraction, true);

        /// <summary>The oriented box is swept as the world-axis box around it.</summary>
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo)
            => BoxCast(center, halfExtents, direction, out hitInfo, Quaternion.identity);
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 ax = orientation * new Vector3(halfExtents.x, 0, 0), ay = orientation * new Vector3(0, halfExtents.y, 0), az = orientation * new Vector3(0, 0, halfExtents.z);
            var ext = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return Nearest(Sweep(center, direction, ext, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        }

        /// <summary>Colliders whose world box comes within radius of position.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<Collider>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (c.bounds.SqrDistance(position) <= radius * radius) list.Add(c);
            return list.ToArray();
        }
    }
}
