// Stand-in for Unity's physics (UnityEngine): colliders with their shapes, rigidbodies moved in the fixed step, queries and contacts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezePosition = 14,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112, FreezeAll = 126
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float separation { get; internal set; }
        public Collider thisCollider { get; internal set; }
        public Collider otherCollider { get; internal set; }
    }

    public class Collision
    {
        internal ContactPoint[] contactList = new ContactPoint[0];
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider?.attachedRigidbody;
        public GameObject gameObject => collider?.gameObject;
        public Transform transform => collider?.transform;
        public Vector3 relativeVelocity { get; internal set; }
        public Vector3 impulse { get; internal set; }
        public int contactCount => contactList.Length;
        public ContactPoint[] contacts => contactList;
        public ContactPoint GetContact(int index) => contactList[index];
    }

    /// <summary>
    /// Empty here, so no friction or bounciness can be set; contacts in Physics.Push use a fixed
    /// 10% friction instead. Unity's PhysicMaterial carries friction and bounciness that the solver
    /// uses.
    /// </summary>
    public class PhysicMaterial : Object
    {
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public float maxAngularVelocity { get; set; } = 7f;
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        /// <summary>As Unity: worked out from the enabled solid colliders on this body, by volume, until a script sets it.</summary>
        public Vector3 centerOfMass { get => centerOfMassSet ?? AutomaticCenterOfMass(); set => centerOfMassSet = value; }
        Vector3? centerOfMassSet;
        Vector3 AutomaticCenterOfMass()
        {
            Vector3 sum = Vector3.zero;
            float total = 0f;
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (!c.Active || c.isTrigger || c.attachedRigidbody != this) continue;
                Bounds b = c.bounds;
                float volume = Math.Max(b.size.x * b.size.y * b.size.z, 1e-6f);
                sum += b.center * volume;
                total += volume;
            }
            return total > 0f ? transform.InverseTransformPoint(sum / total) : Vector3.zero;
        }
        internal Vector3 force, torque;
        internal bool sleeping;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        /// <summary>
        /// Nothing in this stub puts a body to sleep except Sleep(): Physics.Simulate never reads
        /// or sets the flag. Unity puts a body to sleep on its own once it comes to rest.
        /// </summary>
        public bool IsSleeping() => sleeping;
        public void Sleep() { sleeping = true; velocity = angularVelocity = Vector3.zero; }

        public void AddForce(Vector3 f) => AddForce(f, ForceMode.Force);
        public void AddForce(float x, float y, float z) => AddForce(new Vector3(x, y, z), ForceMode.Force);
        public void AddForce(Vector3 f, ForceMode mode)
        {
            if (isKinematic) return;
            sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: force += f / Math.Max(mass, 1e-4f); break;
                case ForceMode.Acceleration: force += f; break;
                case ForceMode.Impulse: velocity += f / Math.Max(mass, 1e-4f); break;
                case ForceMode.VelocityChange: velocity += f; break;
            }
        }
        public void AddTorque(Vector3 t) => AddTorque(t, ForceMode.Force);
        public void AddTorque(Vector3 t, ForceMode mode)
        {
            if (isKinematic) return;
            switch (mode)
            {
                // Torque is divided by mass here. Unity divides torque by the body's inertia
                // tensor, so the spin a given torque produces differs from Unity's.
                case ForceMode.Force: torque += t / Math.Max(mass, 1e-4f); break;
                case ForceMode.Acceleration: torque += t; break;
                case ForceMode.Impulse: angularVelocity += t / Math.Max(mass, 1e-4f); break;
                case ForceMode.VelocityChange: angularVelocity += t; break;
            }
        }
        public void AddExplosionForce(float explosionForce, Vector3 at, float radius, float upwards = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 d = worldCenterOfMass - at;
            float dist = d.magnitude;
            if (radius > 0f && dist > radius) return;
            float falloff = radius > 0f ? 1f - dist / radius : 1f;
            // Adding the upwards term to the direction tilts the push upward. Unity instead lowers
            // the explosion centre by that amount. The force also acts at the centre of mass, so
            // an explosion never spins the body here, unlike Unity, which applies it at a position
            // and can add torque.
            Vector3 dir = (dist > 1e-4f ? d / dist : Vector3.up) + Vector3.up * upwards;
            AddForce(dir.normalized * explosionForce * falloff, mode);
        }
    }

    public class Collider : Component
    {
        bool enabledFlag = true;
        public bool enabled { get => enabledFlag; set => enabledFlag = value; }
        public bool isTrigger { get; set; }
        public PhysicMaterial material { get; set; }
        /// <summary>
        /// Both properties share one field, so reading material gives the shared object itself. In
        /// Unity, reading material returns a copy made for this collider.
        /// </summary>
        public PhysicMaterial sharedMaterial { get => material; set => material = value; }
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    var rb = t.gameObject.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }
        internal bool Active => enabledFlag && !destroyed && gameObject != null && gameObject.activeInHierarchy;
        internal virtual Shape GetShape() => Shape.Box(transform.position, transform.rotation, Abs(transform.lossyScale) * 0.5f);
        internal void Removed() => Physics.ForgetContacts(this);
        public Bounds bounds => GetShape().Bounds();
        public Vector3 ClosestPoint(Vector3 p) => GetShape().Closest(p);
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            if (!GetShape().Raycast(ray.origin, ray.direction, maxDistance, out float d, out Vector3 n)) return false;
            hit = new RaycastHit { collider = this, distance = d, point = ray.origin + ray.direction * d, normal = n };
            return true;
        }
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Shape GetShape() =>
            Shape.Box(transform.TransformPoint(center), transform.rotation, Vector3.Scale(Abs(transform.lossyScale), size) * 0.5f);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Shape GetShape()
        {
            Vector3 s = Abs(transform.lossyScale);
            return Shape.Capsule(transform.TransformPoint(center), transform.TransformPoint(center), radius * Math.Max(s.x, Math.Max(s.y, s.z)));
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0 = x, 1 = y, 2 = z.</summary>
        public int direction { get; set; } = 1;
        internal override Shape GetShape()
        {
            Vector3 s = Abs(transform.lossyScale);
            float axisScale = s[direction];
            float r = radius * Math.Max(s[(direction + 1) % 3], s[(direction + 2) % 3]);
            float half = Math.Max(0f, height * axisScale * 0.5f - r);
            Vector3 axis = Vector3.zero;
            axis[direction] = 1f;
            Vector3 c = transform.TransformPoint(center), a = transform.rotation * axis;
            return Shape.Capsule(c - a * half, c + a * half, r);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Shape GetShape()
        {
            // Only the mesh's bounding box is used, so a mesh collider acts as an oriented box
            // whether or not convex is set. Unity collides against the mesh triangles, or against
            // their convex hull when convex is set.
            Bounds b = sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
            return Shape.Box(transform.TransformPoint(b.center), transform.rotation, Vector3.Scale(Abs(transform.lossyScale), b.extents));
        }
    }

    /// <summary>A terrain's collider; the stand-in has no terrain, only the type.</summary>
    public class TerrainCollider : Collider { }

    /// <summary>A wheel's collider, as a sphere of its radius.</summary>
    public class WheelCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Shape GetShape() => Shape.Capsule(transform.TransformPoint(center), transform.TransformPoint(center), radius * Math.Abs(transform.lossyScale.y));
    }

    /// <summary>A collider's world shape: an oriented box, or a capsule (a sphere has both ends at one point).</summary>
    internal struct Shape
    {
        public bool box;
        public Vector3 center, half, a, b;
        public Quaternion rot;
        public float radius;

        public static Shape Box(Vector3 c, Quaternion r, Vector3 h) => new Shape { box = true, center = c, rot = r, half = h };
        public static Shape Capsule(Vector3 a, Vector3 b, float r) => new Shape { a = a, b = b, radius = r, center = (a + b) * 0.5f };

        public Bounds Bounds()
        {
            if (!box)
            {
                var bb = new Bounds(a, Vector3.zero);
                bb.Encapsulate(b);
                bb.Expand(radius * 2f);
                return bb;
            }
            Vector3 x = rot * new Vector3(half.x, 0, 0), y = rot * new Vector3(0, half.y, 0), z = rot * new Vector3(0, 0, half.z);
            Vector3 e = new Vector3(Math.Abs(x.x) + Math.Abs(y.x) + Math.Abs(z.x), Math.Abs(x.y) + Math.Abs(y.y) + Math.Abs(z.y), Math.Abs(x.z) + Math.Abs(y.z) + Math.Abs(z.z));
            return new Bounds(center, e * 2f);
        }

        public Vector3 Closest(Vector3 p)
        {
            if (!box)
            {
                Vector3 s = ClosestOnSegment(a, b, p), d = p - s;
                return d.magnitude <= radius ? p : s + d.normalized * radius;
            }
            Vector3 l = Quaternion.Inverse(rot) * (p - center);
            l = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
            return center + rot * l;
        }

        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = ab.sqrMagnitude;
            return l < 1e-10f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        /// <summary>The shape grown by r: a box gets wider halves, a capsule a wider radius.</summary>
        public Shape Grown(float r) { Shape s = this; if (box) s.half += Vector3.one * r; else s.radius += r; return s; }

        public bool Raycast(Vector3 o, Vector3 d, float max, out float dist, out Vector3 normal)
        {
            dist = 0f;
            normal = Vector3.up;
            if (box)
            {
                Quaternion inv = Quaternion.Inverse(rot);
                Vector3 lo = inv * (o - center), ld = inv * d;
                float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
                int axis = -1;
                float sign = 1f;
                for (int i = 0; i < 3; i++)
                {
                    if (Math.Abs(ld[i]) < 1e-9f)
                    {
                        if (lo[i] < -half[i] || lo[i] > half[i]) return false;
                        continue;
                    }
                    float t1 = (-half[i] - lo[i]) / ld[i], t2 = (half[i] - lo[i]) / ld[i];
                    float s = -1f;
                    if (t1 > t2) { float t = t1; t1 = t2; t2 = t; s = 1f; }
                    if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                    if (t2 < tmax) tmax = t2;
                    if (tmin > tmax) return false;
                }
                if (tmax < 0f) return false;
                // A ray that starts inside the box counts as a hit at distance 0 with the normal
                // opposite the ray. The capsule branch does the same. Unity's raycasts do not
                // detect a collider that contains the ray's origin.
                if (tmin < 0f) { dist = 0f; normal = -d; return true; }
                if (tmin > max) return false;
                dist = tmin;
                Vector3 n = Vector3.zero;
                if (axis >= 0) n[axis] = sign;
                normal = rot * n;
                return true;
            }
            // Capsule: the nearest of the swept cylinder and the two end spheres.
            float best = float.PositiveInfinity;
            Vector3 bestN = Vector3.up;
            foreach (Vector3 c in new[] { a, b })
            {
                Vector3 oc = o - c;
                float bq = Vector3.Dot(oc, d), cq = oc.sqrMagnitude - radius * radius;
                if (cq <= 0f) { dist = 0f; normal = -d; return true; }
                float disc = bq * bq - cq;
                if (disc < 0f) continue;
                float t = -bq - (float)Math.Sqrt(disc);
                if (t >= 0f && t < best) { best = t; bestN = (o + d * t - c).normalized; }
            }
            Vector3 axisV = b - a;
            float len = axisV.magnitude;
            if (len > 1e-6f)
            {
                Vector3 u = axisV / len;
                Vector3 dp = d - u * Vector3.Dot(d, u), op = (o - a) - u * Vector3.Dot(o - a, u);
                float qa = dp.sqrMagnitude, qb = 2f * Vector3.Dot(dp, op), qc = op.sqrMagnitude - radius * radius;
                if (qa > 1e-12f)
                {
                    float disc = qb * qb - 4f * qa * qc;
                    if (disc >= 0f)
                    {
                        float t = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
                        float along = Vector3.Dot(o + d * t - a, u);
                        if (qc <= 0f && along >= 0f && along <= len) { dist = 0f; normal = -d; return true; }
                        if (t >= 0f && along >= 0f && along <= len && t < best)
                        {
                            best = t;
                            Vector3 p = o + d * t;
                            bestN = (p - (a + u * along)).normalized;
                        }
                    }
                }
            }
            if (best > max) return false;
            dist = best;
            normal = bestN;
            return true;
        }

        /// <summary>The direction and depth that move this shape out of the other; false if they are apart.</summary>
        public bool Penetration(Shape other, out Vector3 dir, out float depth)
        {
            dir = Vector3.up;
            depth = 0f;
            if (!box && !other.box)
            {
                SegmentClosest(a, b, other.a, other.b, out Vector3 p, out Vector3 q);
                Vector3 d = p - q;
                float m = d.magnitude, r = radius + other.radius;
                if (m >= r) return false;
                dir = m > 1e-6f ? d / m : Vector3.up;
                depth = r - m;
                return true;
            }
            if (box && other.box) return BoxBox(other, out dir, out depth);
            Shape bx = box ? this : other, cap = box ? other : this;
            // The capsule's point nearest the box, then the sphere there against the box.
            Vector3 s = ClosestOnSegment(cap.a, cap.b, bx.center);
            for (int i = 0; i < 4; i++) s = ClosestOnSegment(cap.a, cap.b, bx.Closest(s));
            Vector3 c = bx.Closest(s), diff = s - c;
            float dist = diff.magnitude;
            Vector3 n;
            float dep;
            if (dist > 1e-5f)
            {
                if (dist >= cap.radius) return false;
                n = diff / dist;
                dep = cap.radius - dist;
            }
            else
            {
                Vector3 l = Quaternion.Inverse(bx.rot) * (s - bx.center);
                int axis = 0;
                float least = float.PositiveInfinity;
                for (int i = 0; i < 3; i++) { float room = bx.half[i] - Math.Abs(l[i]); if (room < least) { least = room; axis = i; } }
                Vector3 ln = Vector3.zero;
                ln[axis] = l[axis] >= 0f ? 1f : -1f;
                n = bx.rot * ln;
                dep = least + cap.radius;
            }
            // n points from the box to the capsule.
            dir = box ? -n : n;
            depth = dep;
            return true;
        }

        bool BoxBox(Shape o, out Vector3 dir, out float depth)
        {
            dir = Vector3.up;
            depth = float.PositiveInfinity;
            Vector3[] axes =
            {
                rot * Vector3.right, rot * Vector3.up, rot * Vector3.forward,
                o.rot * Vector3.right, o.rot * Vector3.up, o.rot * Vector3.forward
            };
            Vector3 t = center - o.center;
            foreach (Vector3 ax in axes)
            {
                float ra = Project(ax), rb = o.Project(ax), dist = Vector3.Dot(t, ax);
                float overlap = ra + rb - Math.Abs(dist);
                if (overlap <= 0f) return false;
                if (overlap < depth) { depth = overlap; dir = dist >= 0f ? ax : -ax; }
            }
            return true;
        }

        float Project(Vector3 axis) =>
            Math.Abs(Vector3.Dot(rot * new Vector3(half.x, 0, 0), axis)) +
            Math.Abs(Vector3.Dot(rot * new Vector3(0, half.y, 0), axis)) +
            Math.Abs(Vector3.Dot(rot * new Vector3(0, 0, half.z), axis));

        public static void SegmentClosest(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = d1.sqrMagnitude, e = d2.sqrMagnitude, f = Vector3.Dot(d2, r);
            float s, t;
            if (a < 1e-10f && e < 1e-10f) { c1 = p1; c2 = p2; return; }
            if (a < 1e-10f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e < 1e-10f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float bb = Vector3.Dot(d1, d2), denom = a * e - bb * bb;
                    s = denom > 1e-10f ? Mathf.Clamp01((bb * f - c * e) / denom) : 0f;
                    t = (bb * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((bb - c) / a); }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int IgnoreRaycastLayer = 4;
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        static readonly HashSet<(Collider, Collider)> ignoredPairs = new HashSet<(Collider, Collider)>();
        static readonly HashSet<int> ignoredLayers = new HashSet<int>();
        static Dictionary<(Collider, Collider), bool> contacts = new Dictionary<(Collider, Collider), bool>();

        /// <summary>
        /// Empty body: every query and step in this stub reads shapes straight from the transforms,
        /// so there is nothing to sync.
        /// </summary>
        public static void SyncTransforms() { }
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) { ignoredPairs.Add((a, b)); ignoredPairs.Add((b, a)); }
            else { ignoredPairs.Remove((a, b)); ignoredPairs.Remove((b, a)); }
        }
        public static void IgnoreLayerCollision(int a, int b, bool ignore = true)
        {
            if (ignore) { ignoredLayers.Add(a * 32 + b); ignoredLayers.Add(b * 32 + a); }
            else { ignoredLayers.Remove(a * 32 + b); ignoredLayers.Remove(b * 32 + a); }
        }
        public static bool GetIgnoreLayerCollision(int a, int b) => ignoredLayers.Contains(a * 32 + b);

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (c.Active && (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger)) yield return c;
        }

        // --- rays and casts ---------------------------------------------------------------

        static List<RaycastHit> Cast(Vector3 origin, Vector3 dir, float radius, float max, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (dir.sqrMagnitude < 1e-12f) return hits;
            dir = dir.normalized;
            foreach (Collider c in Candidates(mask, q))
            {
                Shape s = c.GetShape();
                if (radius > 0f) s = s.Grown(radius);
                if (s.Raycast(origin, dir, max, out float d, out Vector3 n))
                {
                    Vector3 p = origin + dir * d;
                    hits.Add(new RaycastHit { collider = c, distance = d, normal = n, point = radius > 0f ? p - n * radius : p });
                }
            }
            // Hits are sorted nearest first, so RaycastAll and the NonAlloc fills come back in
            // distance order. Unity does not guarantee any order for these results.
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }
        static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }
        static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, q).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            First(Cast(origin, direction, 0f, maxDistance, layerMask, q), out hit);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            First(Cast(ray.origin, ray.direction, 0f, maxDistance, layerMask, q), out hit);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, (end - start).magnitude, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hit, (end - start).magnitude, layerMask, q);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, q).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(ray.origin, ray.direction, 0f, maxDistance, layerMask, q).ToArray();
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(origin, direction, 0f, maxDistance, layerMask, q), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(ray.origin, ray.direction, 0f, maxDistance, layerMask, q), results);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, radius, maxDistance, layerMask, q).ToArray();
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(origin, direction, radius, maxDistance, layerMask, q), results);
        /// <summary>
        /// Orientation is ignored, and the box is swept as a sphere whose radius is the largest
        /// half extent. Unity sweeps the oriented box itself.
        /// </summary>
        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(center, direction, Math.Max(halfExtents.x, Math.Max(halfExtents.y, halfExtents.z)), maxDistance, layerMask, q), results);

        // --- overlaps ---------------------------------------------------------------------

        static Collider[] Overlap(Shape probe, int mask, QueryTriggerInteraction q) =>
            Candidates(mask, q).Where(c => probe.Penetration(c.GetShape(), out _, out _)).ToArray();
        static int Fill(Collider[] found, Collider[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Overlap(Shape.Capsule(position, position, radius), layerMask, q);
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapSphere(position, radius, layerMask, q), results);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) => OverlapBox(center, halfExtents, Quaternion.identity);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Overlap(Shape.Box(center, orientation, halfExtents), layerMask, q);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results) => OverlapBoxNonAlloc(center, halfExtents, results, Quaternion.identity);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapBox(center, halfExtents, orientation, mask, q), results);
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Overlap(Shape.Capsule(point0, point1, radius), layerMask, q);
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapCapsule(point0, point1, radius, layerMask, q), results);

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            Shape a = Posed(colliderA, positionA, rotationA), b = Posed(colliderB, positionB, rotationB);
            return a.Penetration(b, out direction, out distance);
        }
        /// <summary>The collider's shape as if its transform stood at the given pose.</summary>
        static Shape Posed(Collider c, Vector3 position, Quaternion rotation)
        {
            Shape s = c.GetShape();
            Quaternion delta = rotation * Quaternion.Inverse(c.transform.rotation);
            Vector3 pivot = c.transform.position;
            Vector3 Move(Vector3 p) => position + delta * (p - pivot);
            s.center = Move(s.center);
            s.a = Move(s.a);
            s.b = Move(s.b);
            s.rot = delta * s.rot;
            return s;
        }

        // --- simulation -------------------------------------------------------------------

        internal static void ForgetContacts(Collider c)
        {
            foreach (var key in contacts.Keys.Where(k => k.Item1 == c || k.Item2 == c).ToArray()) contacts.Remove(key);
        }

        /// <summary>One fixed step: forces and gravity, motion, then contacts pushed apart and reported.</summary>
        public static void Simulate(float dt)
        {
            Rigidbody[] bodies = Object.FindObjectsOfType<Rigidbody>();
            foreach (Rigidbody rb in bodies)
            {
                if (rb.isKinematic) { rb.force = rb.torque = Vector3.zero; continue; }
                Vector3 v = rb.velocity + rb.force * dt + (rb.useGravity ? gravity * dt : Vector3.zero);
                Vector3 w = rb.angularVelocity + rb.torque * dt;
                rb.force = rb.torque = Vector3.zero;
                v *= 1f / (1f + rb.drag * dt);
                w *= 1f / (1f + rb.angularDrag * dt);
                if (w.magnitude > rb.maxAngularVelocity) w = w.normalized * rb.maxAngularVelocity;
                RigidbodyConstraints k = rb.constraints;
                if ((k & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
                if ((k & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
                if ((k & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
                if ((k & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
                if ((k & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
                if ((k & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
                rb.velocity = v;
                rb.angularVelocity = w;
                rb.transform.position += v * dt;
                if (w.sqrMagnitude > 1e-10f)
                    rb.transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * rb.transform.rotation;
            }
            Resolve();
        }

        static void Resolve()
        {
            Collider[] all = Object.FindObjectsOfType<Collider>().Where(c => c.Active).ToArray();
            var shapes = new Shape[all.Length];
            var boxes = new Bounds[all.Length];
            var owners = new Rigidbody[all.Length];
            for (int i = 0; i < all.Length; i++)
            {
                shapes[i] = all[i].GetShape();
                boxes[i] = shapes[i].Bounds();
                owners[i] = all[i].attachedRigidbody;
            }
            var now = new Dictionary<(Collider, Collider), bool>();
            for (int i = 0; i < all.Length; i++)
                for (int j = i + 1; j < all.Length; j++)
                {
                    Rigidbody ra = owners[i], rb = owners[j];
                    bool da = ra != null && !ra.isKinematic, db = rb != null && !rb.isKinematic;
                    if (ra == rb || (ra == null && rb == null) || !boxes[i].Intersects(boxes[j])) continue;
                    Collider a = all[i], b = all[j];
                    if (ignoredPairs.Contains((a, b)) || ignoredLayers.Contains(a.gameObject.layer * 32 + b.gameObject.layer)) continue;
                    if (!shapes[i].Penetration(shapes[j], out Vector3 n, out float depth)) continue;
                    bool trigger = a.isTrigger || b.isTrigger;
                    now[(a, b)] = trigger;
                    // A pair with one kinematic body and one collider without a rigidbody still
                    // gets OnCollision messages here, though neither is pushed. In Unity,
                    // collision messages need at least one non-kinematic rigidbody.
                    if (trigger || !(ra?.detectCollisions ?? true) || !(rb?.detectCollisions ?? true)) continue;
                    // n moves a out of b.
                    float share = da && db ? 0.5f : 1f;
                    if (da) Push(ra, n, depth * share);
                    if (db) Push(rb, -n, depth * share);
                }
            Report(now);
        }

        static void Push(Rigidbody body, Vector3 n, float depth)
        {
            body.transform.position += n * depth;
            Vector3 v = body.velocity;
            float into = Vector3.Dot(v, n);
            if (into < 0f) v -= n * into;
            // Friction against what it rests on.
            if (n.y > 0.5f) { Vector3 flat = new Vector3(v.x, 0f, v.z); v -= flat * 0.1f; }
            body.velocity = v;
            // The same friction turns against a spin about the upward axis.
            if (n.y > 0.5f) body.angularVelocity -= new Vector3(0f, body.angularVelocity.y * 0.1f, 0f);
        }

        static void Report(Dictionary<(Collider, Collider), bool> now)
        {
            Dictionary<(Collider, Collider), bool> before = contacts;
            contacts = now;
            foreach (var pair in now)
            {
                bool was = before.ContainsKey(pair.Key);
                Send(pair.Key.Item1, pair.Key.Item2, pair.Value, was ? "Stay" : "Enter");
            }
            foreach (var pair in before)
                if (!now.ContainsKey(pair.Key) && pair.Key.Item1 != null && pair.Key.Item2 != null)
                    Send(pair.Key.Item1, pair.Key.Item2, pair.Value, "Exit");
        }

        static void Send(Collider a, Collider b, bool trigger, string phase)
        {
            foreach ((Collider self, Collider other) in new[] { (a, b), (b, a) })
            {
                var targets = new HashSet<GameObject> { self.gameObject };
                Rigidbody body = self.attachedRigidbody;
                if (body != null) targets.Add(body.gameObject);
                foreach (GameObject go in targets)
                    foreach (MonoBehaviour m in go.GetComponents<MonoBehaviour>())
                    {
                        if (!m.isActiveAndEnabled) continue;
                        if (trigger) Engine.CallMessage(m, "OnTrigger" + phase, other);
                        else
                        {
                            Vector3 point = other.ClosestPoint(self.bounds.center);
                            // Each collision here has a single contact point, taken from bounds
                            // centres, and impulse is left at zero. Unity reports the real contact
                            // points and the total impulse.
                            var c = new Collision
                            {
                                collider = other,
                                relativeVelocity = (body?.velocity ?? Vector3.zero) - (other.attachedRigidbody?.velocity ?? Vector3.zero),
                                contactList = new[] { new ContactPoint { point = point, normal = (self.bounds.center - point).normalized, thisCollider = self, otherCollider = other } }
                            };
                            Engine.CallMessage(m, "OnCollision" + phase, c);
                        }
                    }
            }
        }
    }
}
