// Stand-in for the Unity engine's physics: Rigidbody (velocity, forces by ForceMode and mass, gravity),
// sphere, box and capsule colliders, Raycast, OverlapSphere, SphereCastNonAlloc, CapsuleCast and a sphere's ComputePenetration
// answered geometrically against enabled colliders; Physics.Simulate moves non-kinematic rigidbodies by their velocity, with no collision response.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezePosition = 14,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112, FreezeAll = 126
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public bool useGravity = true;
        public bool isKinematic;
        public bool detectCollisions = true;
        public float maxAngularVelocity = 7f;
        public RigidbodyConstraints constraints;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 centerOfMass;
        public Vector3 worldCenterOfMass { get { return transform.TransformPoint(centerOfMass); } }
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        public void MovePosition(Vector3 p) { transform.position = p; }
        public void MoveRotation(Quaternion r) { transform.rotation = r; }
        public void AddForce(Vector3 force) { AddForce(force, ForceMode.Force); }
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: velocity += force * Time.fixedDeltaTime / mass; break;
                case ForceMode.Acceleration: velocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: velocity += force / mass; break;
                default: velocity += force; break;
            }
        }
        public void AddForce(float x, float y, float z) { AddForce(new Vector3(x, y, z)); }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }
        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force) { AddForce(transform.TransformDirection(force), mode); }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { if (!isKinematic) angularVelocity += mode == ForceMode.Impulse || mode == ForceMode.Force ? torque / mass : torque; }
        public void AddExplosionForce(float force, Vector3 position, float radius, float upwards = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 d = transform.position - position;
            if (d.magnitude > radius) return;
            AddForce(d.normalized * force * (1f - d.magnitude / radius), mode);
        }
        public Vector3 GetPointVelocity(Vector3 worldPoint) { return velocity + Vector3.Cross(angularVelocity, worldPoint - transform.position); }
        public void Sleep() { velocity = Vector3.zero; angularVelocity = Vector3.zero; }
        public void WakeUp() { }
        public bool IsSleeping() { return velocity == Vector3.zero; }
    }

    public class Collider : Component
    {
        bool enabledValue = true;
        public bool enabled { get { return enabledValue; } set { enabledValue = value; } }
        public bool isTrigger;
        public PhysicMaterial material, sharedMaterial;
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
        public Bounds bounds { get { Vector3 e = Extents(); return new Bounds(transform.TransformPoint(LocalCenter()), e * 2f); } }
        internal virtual Vector3 LocalCenter() { return Vector3.zero; }
        internal virtual Vector3 Extents() { return Vector3.zero; }
        // Distance along the ray to the surface, or -1 when missed; normal out.
        internal virtual float Intersect(Vector3 origin, Vector3 dir, out Vector3 normal) { normal = Vector3.zero; return -1f; }
        internal virtual Vector3 Closest(Vector3 p) { return transform.position; }
        // For a point inside: the nearest point of the surface.
        internal virtual Vector3 NearestSurface(Vector3 p) { return transform.position; }
        public Vector3 ClosestPoint(Vector3 p) { return Closest(p); }
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = new RaycastHit();
            float d = Intersect(ray.origin, ray.direction.normalized, out Vector3 n);
            if (d < 0f || d > maxDistance) return false;
            hit = new RaycastHit { point = ray.origin + ray.direction.normalized * d, normal = n, distance = d, collider = this };
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Vector3 LocalCenter() { return center; }
        internal float WorldRadius() { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); }
        internal override Vector3 Extents() { float r = WorldRadius(); return new Vector3(r, r, r); }
        internal override float Intersect(Vector3 o, Vector3 d, out Vector3 normal)
        {
            return Geometry.RaySphere(o, d, transform.TransformPoint(center), WorldRadius(), out normal);
        }
        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 c = transform.TransformPoint(center), v = p - c;
            float r = WorldRadius();
            return v.magnitude <= r ? p : c + v.normalized * r;
        }
        internal override Vector3 NearestSurface(Vector3 p)
        {
            Vector3 c = transform.TransformPoint(center), v = p - c;
            return c + (v.sqrMagnitude > 1E-12f ? v.normalized : Vector3.up) * WorldRadius();
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Vector3 LocalCenter() { return center; }
        internal override Vector3 Extents() { return Vector3.Scale(size, transform.lossyScale) * 0.5f; }
        internal override float Intersect(Vector3 o, Vector3 d, out Vector3 normal)
        {
            Vector3 lo = transform.InverseTransformPoint(o) - center, ld = transform.InverseTransformVector(d);
            float len = ld.magnitude;
            float t = Geometry.RayBox(lo, ld / len, size * 0.5f, out Vector3 ln);
            normal = transform.TransformDirection(ln).normalized;
            if (t < 0f) return -1f;
            return Vector3.Distance(o, transform.TransformPoint(lo + center + ld / len * t));
        }
        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p) - center, h = size * 0.5f;
            l = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return transform.TransformPoint(l + center);
        }
        internal override Vector3 NearestSurface(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p) - center, h = size * 0.5f;
            int axis = 0;
            for (int i = 1; i < 3; i++) if (h[i] - Mathf.Abs(l[i]) < h[axis] - Mathf.Abs(l[axis])) axis = i;
            l[axis] = l[axis] < 0f ? -h[axis] : h[axis];
            return transform.TransformPoint(l + center);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;
        internal override Vector3 LocalCenter() { return center; }
        internal override Vector3 Extents() { Vector3 e = new Vector3(radius, radius, radius); e[direction] = height * 0.5f; return Vector3.Scale(e, transform.lossyScale); }
        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            r = radius * Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
            Vector3 axis = Vector3.zero; axis[direction] = 1f;
            float half = Mathf.Max(0f, height * 0.5f * Mathf.Abs(s[direction]) - r);
            Vector3 c = transform.TransformPoint(center), w = transform.TransformDirection(axis);
            a = c - w * half; b = c + w * half;
        }
        internal override float Intersect(Vector3 o, Vector3 d, out Vector3 normal)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return Geometry.RayCapsule(o, d, a, b, r, out normal);
        }
        internal override Vector3 Closest(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 q = Geometry.ClosestOnSegment(p, a, b), v = p - q;
            return v.magnitude <= r ? p : q + v.normalized * r;
        }
        internal override Vector3 NearestSurface(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 q = Geometry.ClosestOnSegment(p, a, b), v = p - q;
            return q + (v.sqrMagnitude > 1E-12f ? v.normalized : transform.right) * r;
        }
    }

    public class MeshCollider : Collider { public bool convex; public Mesh sharedMesh; }
    public class PhysicMaterial : Object { public float bounciness, dynamicFriction, staticFriction; }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float d) { return origin + direction * d; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform { get { return collider == null ? null : collider.transform; } }
        public Rigidbody rigidbody { get { return collider == null ? null : collider.attachedRigidbody; } }
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get { return extents * 2f; } set { extents = value * 0.5f; } }
        public Vector3 min { get { return center - extents; } }
        public Vector3 max { get { return center + extents; } }
        public bool Contains(Vector3 p) { Vector3 a = min, b = max; return p.x >= a.x && p.x <= b.x && p.y >= a.y && p.y <= b.y && p.z >= a.z && p.z <= b.z; }
        public void Encapsulate(Vector3 p) { Vector3 a = Vector3.Min(min, p), b = Vector3.Max(max, p); center = (a + b) * 0.5f; extents = (b - a) * 0.5f; }
    }

    public class Collision
    {
        public Collider collider;
        public Rigidbody rigidbody;
        public Vector3 relativeVelocity;
        public ContactPoint[] contacts = new ContactPoint[0];
        public GameObject gameObject { get { return collider == null ? null : collider.gameObject; } }
        public Transform transform { get { return collider == null ? null : collider.transform; } }
        public Vector3 impulse;
        public ContactPoint GetContact(int i) { return contacts[i]; }
        public int contactCount { get { return contacts.Length; } }
    }

    public struct ContactPoint
    {
        public Vector3 point, normal;
        public Collider thisCollider, otherCollider;
        public float separation;
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) { return m.value; }
        public static implicit operator LayerMask(int v) { return new LayerMask { value = v }; }
        public static int GetMask(params string[] names) { return ~0; }
        public static int NameToLayer(string name) { return 0; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        public const int AllLayers = ~0;
        public static bool autoSimulation { get; set; } = true;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

        static Physics() { Engine.AutoSimulate = Simulate; }

        public static void Simulate(float step)
        {
            foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>())
            {
                if (rb.isKinematic) continue;
                if (rb.useGravity) rb.velocity += gravity * step;
                if (rb.drag > 0f) rb.velocity *= Mathf.Clamp01(1f - rb.drag * step);
                rb.transform.position += rb.velocity * step;
                if (rb.angularVelocity.sqrMagnitude > 0f)
                    rb.transform.rotation = Quaternion.AngleAxis(rb.angularVelocity.magnitude * step * Mathf.Rad2Deg, rb.angularVelocity) * rb.transform.rotation;
            }
        }

        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
        {
            return Object.FindObjectsOfType<Collider>().Where(c => c.enabled && ((1 << c.gameObject.layer) & layerMask) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Colliders(layerMask, q))
                if (c.Raycast(new Ray(origin, direction), out RaycastHit h, maxDistance)) hits.Add(h);
            return hits.OrderBy(h => h.distance).ToArray();
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) { return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask); }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] all = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hit = all.FirstOrDefault();
            return all.Length > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) { return Raycast(origin, direction, out RaycastHit _, maxDistance, layerMask); }
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask, q); }
        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) { return Raycast(ray.origin, ray.direction, out RaycastHit _, maxDistance, layerMask); }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Colliders(layerMask, q).Where(c => (c.Closest(position) - position).magnitude <= radius).ToArray();
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] all = OverlapSphere(position, radius, layerMask, q);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }
        // A sphere swept along the ray, marched against each collider's closest point (the colliders are convex). As in
        // Unity, a collider the sphere overlaps at the start is reported at distance 0, with a zero point and the normal against the sweep.
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = direction.normalized;
            int n = 0;
            foreach (Collider c in Colliders(layerMask, q))
            {
                float t = 0f;
                for (int i = 0; i < 256 && t <= maxDistance && n < results.Length; i++)
                {
                    Vector3 p = origin + d * t, s = c.Closest(p);
                    float gap = (p - s).magnitude - radius;
                    if (gap < 1E-4f)
                    {
                        results[n++] = t == 0f ? new RaycastHit { normal = -d, collider = c } : new RaycastHit { point = s, normal = (p - s).normalized, distance = t, collider = c };
                        break;
                    }
                    t += gap;
                }
            }
            return n;
        }

        // A capsule swept along the direction reports the first collider it meets; one it overlaps at the start is
        // not reported, as in Unity.
        public static bool CapsuleCast(Vector3 p1, Vector3 p2, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = new RaycastHit();
            bool found = false;
            Vector3 d = direction.normalized;
            foreach (Collider c in Colliders(layerMask, q))
            {
                if (Geometry.SegmentDistance(c, p1, p2, out _, out _) <= radius) continue;
                for (float t = 0f; t <= maxDistance && (!found || t < hit.distance);)
                {
                    float gap = Geometry.SegmentDistance(c, p1 + d * t, p2 + d * t, out Vector3 onAxis, out Vector3 onCollider) - radius;
                    if (gap < 1E-4f)
                    {
                        hit = new RaycastHit { point = onCollider, normal = (onAxis - onCollider).normalized, distance = t, collider = c };
                        found = true;
                        break;
                    }
                    t += gap;
                }
            }
            return found;
        }

        // Answered for a sphere against any collider, at the colliders' positions moved to the given ones (rotations
        // as they are): the direction and distance that move the sphere out.
        public static bool ComputePenetration(Collider a, Vector3 pa, Quaternion ra, Collider b, Vector3 pb, Quaternion rb, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            if (!(a is SphereCollider s) || a == b) return false;
            Vector3 c = s.transform.TransformPoint(s.center) + (pa - a.transform.position) - (pb - b.transform.position);
            float r = s.WorldRadius();
            Vector3 v = c - b.Closest(c);
            if (v.sqrMagnitude > 1E-12f)
            {
                if (v.magnitude >= r) return false;
                direction = v.normalized; distance = r - v.magnitude;
                return true;
            }
            Vector3 exit = b.NearestSurface(c) - c;
            direction = exit.normalized; distance = exit.magnitude + r;
            return true;
        }

        // The other sweep reports no hit.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { hit = new RaycastHit(); return false; }
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { if (ignore) ignored.Add((a, b)); else ignored.Remove((a, b)); }
        public static bool GetIgnoreCollision(Collider a, Collider b) { return ignored.Contains((a, b)) || ignored.Contains((b, a)); }
    }

    static class Geometry
    {
        internal static float RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out Vector3 normal)
        {
            normal = Vector3.zero;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc > 0f && b > 0f) return -1f;
            float disc = b * b - cc;
            if (disc < 0f) return -1f;
            float t = Mathf.Max(0f, -b - Mathf.Sqrt(disc));
            normal = (o + d * t - c).normalized;
            return t;
        }

        internal static float RayBox(Vector3 o, Vector3 d, Vector3 h, out Vector3 normal)
        {
            normal = Vector3.zero;
            float tmin = 0f, tmax = float.MaxValue;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1E-8f) { if (o[i] < -h[i] || o[i] > h[i]) return -1f; continue; }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { float x = t1; t1 = t2; t2 = x; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) return -1f;
            }
            if (axis >= 0) normal[axis] = sign;
            return tmin;
        }

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float l = ab.sqrMagnitude;
            return l < 1E-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        // The least distance between a segment and a (convex) collider, with the closest points of each: the distance
        // to a convex shape is convex along the segment, so a ternary search finds it.
        internal static float SegmentDistance(Collider c, Vector3 a, Vector3 b, out Vector3 onSegment, out Vector3 onCollider)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                Vector3 p1 = Vector3.Lerp(a, b, m1), p2 = Vector3.Lerp(a, b, m2);
                if ((c.Closest(p1) - p1).magnitude <= (c.Closest(p2) - p2).magnitude) hi = m2; else lo = m1;
            }
            onSegment = Vector3.Lerp(a, b, (lo + hi) * 0.5f);
            onCollider = c.Closest(onSegment);
            return (onCollider - onSegment).magnitude;
        }

        internal static float RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out Vector3 normal)
        {
            // March the ray against the distance to the segment (a capsule is convex: the first crossing is the hit).
            normal = Vector3.zero;
            float t = 0f;
            for (int i = 0; i < 256 && t < 1E5f; i++)
            {
                Vector3 p = o + d * t, q = ClosestOnSegment(p, a, b);
                float dist = (p - q).magnitude - r;
                if (dist < 1E-4f) { normal = (p - q).normalized; return t; }
                t += dist;
            }
            return -1f;
        }
    }
}
